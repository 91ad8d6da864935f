using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.Http;

namespace TelteFen.Tools
{
    public static class LoggerUtils
    {
        //this is a hidden function for setting the log-level
        static LoggingLevelSwitch _logLevelSwitch = null;
        /// <summary>
        /// Each call replaces the stored switch; LogLevelChange returns only the most recent one,
        /// and null before any call.
        /// </summary>
        public static LoggingLevelSwitch LogLevel(LogEventLevel _InitLogLevel)
        {
            _logLevelSwitch = new LoggingLevelSwitch(_InitLogLevel);
            return _logLevelSwitch;
        }
        public static LoggingLevelSwitch LogLevelChange { get => _logLevelSwitch; }
    }

    public class UniqueTagEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory pf)
        {
            // AddPropertyIfAbsent keeps a tag already present, so enriching the same event twice
            // does not change its id.
            logEvent.AddPropertyIfAbsent(pf.CreateProperty("UniqueIDTag_LogGeneration", System.Guid.NewGuid().ToString()));
        }
    }

    public class BasicAuthenticatedHttpClient : IHttpClient, System.IDisposable
    {
        public static class Utils
        {
            //this is a hidden function for setting the log-level
            static LoggingLevelSwitch _logLevelSwitch = null;
            /// <summary>
            /// Keeps its own switch, separate from the one in LoggerUtils; changing one does not
            /// affect the other.
            /// </summary>
            public static LoggingLevelSwitch SDG_LogLevel(LogEventLevel _InitLogLevel)
            {
                _logLevelSwitch = new LoggingLevelSwitch(_InitLogLevel);
                return _logLevelSwitch;
            }
            public static LoggingLevelSwitch SDG_LogLevelChange { get => _logLevelSwitch; }


            public static Image DataURI_Image(string dataURI)
            {
                // Only the text after the first comma is decoded; if the string does not match,
                // the data group is empty and FromBase64String yields no bytes, so Bitmap throws.
                // The stream stays open: the Bitmap may read from it for as long as it lives.
                System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(System.Convert.FromBase64String(Regex.Match(dataURI, @"data:image/(?<type>.+?),(?<data>.+)").Groups["data"].Value));
                return new Bitmap(memoryStream);
            }


            /// <summary>
            /// Returns null when no installed encoder matches the format, so callers must check
            /// before use.
            /// </summary>
            public static ImageCodecInfo GetEncoder(ImageFormat format)
            {
                ImageCodecInfo[] codecs = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();

                foreach (ImageCodecInfo codec in codecs)
                {
                    if (codec.FormatID == format.Guid)
                    {
                        return codec;
                    }
                }
                return null;
            }

        }
        public static class URLs
        {
            public const string AutoTicketSubmit = @"https://logbook.ticketservice.example/api/v1/AutoTicket/Submit";
        }

        private readonly HttpClient httpClient;
        /// <summary>
        /// This constructor adds no ApiKey header, so requests go out unauthenticated.
        /// </summary>
        public BasicAuthenticatedHttpClient()
        {
            httpClient = new HttpClient();
        }
        /// <summary>
        /// Basic HTTP authenticator for serilog
        /// </summary>
        public BasicAuthenticatedHttpClient(string apiKey)
        {
            // The key is also kept in a field because Configure sets the same header again from
            // it.
            this._apiKey = apiKey;
            httpClient = new HttpClient();
            //this is working without using custom BasicHttpAuth
            httpClient.DefaultRequestHeaders.Add("ApiKey", _apiKey);
        }
        string _apiKey = string.Empty;

        /// <summary>
        /// Configures the plugin with a special configuration.
        /// </summary>
        public void Configure(IConfiguration configuration)
        {
            //no need for a special configuration for this simple example
            httpClient.DefaultRequestHeaders.Remove("ApiKey");
            httpClient.DefaultRequestHeaders.Add("ApiKey", this._apiKey);
        }

        public async System.Threading.Tasks.Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream)
        {
            // A default token means the request cannot be cancelled from here.
            return await PostAsync(requestUri, contentStream, new CancellationToken());
        }

        public async System.Threading.Tasks.Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream, CancellationToken cancellationToken)
        {
            // Disposing the StreamContent disposes the caller's stream too, so the stream must not
            // be used after this call returns.
            using (StreamContent content = new StreamContent(contentStream))
            {
                content.Headers.Add("Content-Type", "application/json");
                return await httpClient.PostAsync(requestUri, content, cancellationToken).ConfigureAwait(false);
            }
        }

        public async System.Threading.Tasks.Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content)
        {
            //uses the Post Asynchronous function from our HttpClient
            return await httpClient.PostAsync(requestUri, content).ConfigureAwait(false);
        }

        public void Dispose()
        {
            httpClient?.Dispose();
        }
    }
}
