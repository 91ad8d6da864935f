// Usage: mono Example.exe [URL] [APIKEY] [DATAURI...]
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Serilog;
using Serilog.Events;
using TelteFen.Tools;

/// <summary>
/// The logger's switch starts at Warning and the HTTP sink's own switch at Information, and an
/// event reaches the endpoint only if it passes both.
/// </summary>
class Example
{
    static void Main(string[] args)
    {
        string url = args.Length > 0 ? args[0] : BasicAuthenticatedHttpClient.URLs.AutoTicketSubmit;
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LoggerUtils.LogLevel(LogEventLevel.Warning))
            .Enrich.With(new UniqueTagEnricher())
            .WriteTo.Http(url, queueLimitBytes: null,
                levelSwitch: BasicAuthenticatedHttpClient.Utils.SDG_LogLevel(LogEventLevel.Information),
                httpClient: args.Length > 1 ? new BasicAuthenticatedHttpClient(args[1]) : new BasicAuthenticatedHttpClient())
            .CreateLogger();

        Log.Information("Dropped by the logger");
        // With the logger lowered to Information, the next Information event now passes both
        // switches.
        LoggerUtils.LogLevelChange.MinimumLevel = LogEventLevel.Information;
        Log.Information("Sent");
        // With the sink at Error, a Warning passes the logger but is dropped by the sink.
        BasicAuthenticatedHttpClient.Utils.SDG_LogLevelChange.MinimumLevel = LogEventLevel.Error;
        Log.Warning("Dropped by the sink");
        Log.Error("Sent");

        // The first two arguments are the URL and key, so the files are numbered from one: args[2]
        // becomes image1.jpg.
        for (int i = 2; i < args.Length; i++)
        {
            try
            {
                using (Image image = BasicAuthenticatedHttpClient.Utils.DataURI_Image(args[i]))
                {
                    string file = "image" + (i - 1) + ".jpg";
                    image.Save(file, BasicAuthenticatedHttpClient.Utils.GetEncoder(ImageFormat.Jpeg), null);
                    Console.WriteLine(file + ": " + image.Width + "x" + image.Height);
                }
            }
            catch (Exception e)
            {
                // Error passes both switches, so a failed URI is sent to the endpoint and the loop
                // moves on.
                Log.Error(e, "Data URI {Number} could not be saved as an image", i - 1);
            }
        }
        // Disposes the logger so the HTTP sink can send the events it still holds before the
        // process exits.
        Log.CloseAndFlush();
    }
}
