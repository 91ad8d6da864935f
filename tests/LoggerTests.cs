/*
 * Tests the logging helpers by making the test class its own Serilog sink, which gathers each
 * emitted event in a list for the facts to inspect. The level facts pass their starting level to
 * the switch factories, change it through the static members, and then check which events arrive.
 * The HTTP facts post to Receive, a one-request loopback listener, and check the headers and body.
 * The image facts decode a small PNG data URI and save a bitmap with the JPEG encoder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using TelteFen.Tools;
using Xunit;
using Utils = TelteFen.Tools.BasicAuthenticatedHttpClient.Utils;

public class LoggerTests : ILogEventSink
{
    /// <summary>
    /// xUnit creates a new instance for each fact, so this list holds only the running fact's
    /// events.
    /// </summary>
    readonly List<LogEvent> events = new List<LogEvent>();
    void ILogEventSink.Emit(LogEvent logEvent) => events.Add(logEvent);

    [Fact]
    public void LogLevelChangeLowersTheLoggersLevel()
    {
        var log = new LoggerConfiguration().MinimumLevel.ControlledBy(LoggerUtils.LogLevel(LogEventLevel.Warning)).WriteTo.Sink(this).CreateLogger();
        log.Information("dropped");
        LoggerUtils.LogLevelChange.MinimumLevel = LogEventLevel.Information;
        log.Information("kept");
        Assert.Equal("kept", Assert.Single(events).MessageTemplate.Text);
    }

    [Fact]
    public void SdgLogLevelFiltersItsSinkAloneAndLeavesTheOtherSwitch()
    {
        // A second sink with no switch of its own, which shows that Warnings still reach other
        // sinks while this one filters them.
        var all = new LoggerTests();
        var log = new LoggerConfiguration().MinimumLevel.ControlledBy(LoggerUtils.LogLevel(LogEventLevel.Information))
            .WriteTo.Sink(this, levelSwitch: Utils.SDG_LogLevel(LogEventLevel.Error)).WriteTo.Sink(all).CreateLogger();
        log.Warning("dropped here");
        // Only the sink switch moves, from Error to Warning, so the second Warning enters this
        // sink while the logger switch stays at Information.
        Utils.SDG_LogLevelChange.MinimumLevel = LogEventLevel.Warning;
        log.Warning("kept");
        Assert.Equal("kept", Assert.Single(events).MessageTemplate.Text);
        // The second sink gets both Warnings because its only filter is the logger's Information
        // level.
        Assert.Equal(2, all.events.Count);
        Assert.Equal(LogEventLevel.Information, LoggerUtils.LogLevelChange.MinimumLevel);
    }

    [Fact]
    public void EnricherTagsEachEventOnceWithItsOwnGuid()
    {
        var log = new LoggerConfiguration().Enrich.With(new UniqueTagEnricher()).WriteTo.Sink(this).CreateLogger();
        log.Information("one");
        log.Information("two");
        Func<int, string> tag = i => ((ScalarValue)events[i].Properties["UniqueIDTag_LogGeneration"]).Value.ToString();
        string first = tag(0);
        Assert.True(Guid.TryParse(first, out _));
        Assert.NotEqual(first, tag(1));
        // Writing the same, already tagged event again must keep its first tag rather than get a
        // new one.
        log.Write(events[0]);
        Assert.Equal(first, tag(2));
    }

    // Listens on a free port of 127.0.0.1 while send posts to it; returns the first request and its body.
    static async Task<(HttpListenerRequest, string)> Receive(Func<string, Task> send)
    {
        // Port 0 lets the system pick a free port, which is released at once so HttpListener can
        // bind it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string uri = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/Submit/";
        free.Stop();
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(uri);
            listener.Start();
            // GetContext blocks, so it runs on its own task, started before send posts. Closing
            // the response lets the sender's request complete.
            var received = Task.Run(() =>
            {
                var context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.Close();
                return (context.Request, body);
            });
            await send(uri);
            return await received;
        }
    }

    [Fact]
    public async Task HttpSinkPostsJsonWithTheApiKey()
    {
        var (request, body) = await Receive(async uri =>
        {
            // Disposing the logger at the end of the using makes the sink post the queued event
            // before send returns.
            using (var log = new LoggerConfiguration().WriteTo.Http(uri, queueLimitBytes: null, httpClient: new BasicAuthenticatedHttpClient("key"),
                configuration: new ConfigurationBuilder().Build()).CreateLogger())
                log.Information("Hello {Name}", "ticket");
        });
        Assert.Equal("application/json", request.ContentType);
        Assert.Equal("key", request.Headers["ApiKey"]);
        // The event's properties are written into the JSON body, so the Name argument appears as a
        // JSON pair.
        Assert.Contains("\"Name\":\"ticket\"", body);
    }

    [Fact]
    public async Task PostAsyncWithoutKeyPostsTheContentAsGiven()
    {
        var (request, body) = await Receive(uri => new BasicAuthenticatedHttpClient().PostAsync(uri, new StringContent("as given")));
        Assert.Null(request.Headers["ApiKey"]);
        Assert.Equal("as given", body);
    }

    [Fact]
    public void DataUriDecodesToItsImageAndOtherStringsThrow()
    {
        using (var bitmap = new Bitmap(3, 2))
        using (var png = new MemoryStream())
        {
            bitmap.Save(png, ImageFormat.Png);
            // The decoded image must keep the 3x2 size of the encoded PNG.
            using (Image image = Utils.DataURI_Image("data:image/png;base64," + Convert.ToBase64String(png.ToArray())))
                Assert.Equal(bitmap.Size, image.Size);
        }
        // .NET Framework throws as the Bitmap is made; Mono makes it but throws on its first use.
        Assert.Throws<ArgumentException>(() => Utils.DataURI_Image("no data uri").Size);
    }

    [Fact]
    public void GetEncoderFindsJpegAndNullForAFormatWithoutEncoder()
    {
        ImageCodecInfo jpeg = Utils.GetEncoder(ImageFormat.Jpeg);
        Assert.Equal("image/jpeg", jpeg.MimeType);
        using (var bitmap = new Bitmap(3, 2))
        using (var saved = new MemoryStream())
        {
            // Saving with the returned codec and reading the stream back shows that the codec
            // writes JPEG.
            bitmap.Save(saved, jpeg, null);
            saved.Position = 0;
            Assert.Equal(ImageFormat.Jpeg, Image.FromStream(saved).RawFormat);
        }
        // A format made from a new GUID matches no installed encoder, so the fact expects null
        // rather than an exception.
        Assert.Null(Utils.GetEncoder(new ImageFormat(Guid.NewGuid())));
    }
}
