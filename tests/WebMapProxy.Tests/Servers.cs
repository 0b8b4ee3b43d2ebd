/*
 * Test hosts shared by the proxy tests. Upstream runs an in-process Kestrel app on one or more
 * loopback ports; it records each request as a Seen and answers with a status and content type
 * chosen from the path, and a body holding the Host it was asked for. Proxy builds WebMapProxy
 * through Program.CreateWebHostBuilder on a free loopback port, with the test's arguments added
 * after the address. Static helpers make temp folders, read log files and poll a value until it
 * matches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace WebMapProxy.Tests
{
    /// <summary>
    /// Headers keeps one string per name; several values for one name are joined with commas by
    /// StringValues.ToString.
    /// </summary>
    public record Seen(string Method, string PathAndQuery, string Body, Dictionary<string, string> Headers);

    // A small upstream on 127.0.0.1 with one or more ports; it answers with the Host it was asked for.
    public sealed class Upstream : IAsyncDisposable
    {
        /// <summary>
        /// A concurrent queue, since Kestrel may run handlers on several threads; for requests sent
        /// one after another, queue order is send order.
        /// </summary>
        public readonly ConcurrentQueue<Seen> Requests = new ConcurrentQueue<Seen>();
        public readonly string[] Hosts;
        private readonly WebApplication app;

        public Upstream(int ports = 1)
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Port 0 lets the system pick a free port for each listener; the real ports are read
            // once the app has started.
            builder.WebHost.ConfigureKestrel(o => { for (var i = 0; i < ports; i++) o.Listen(IPAddress.Loopback, 0); });
            app = builder.Build();
            app.Run(async c =>
            {
                // The body is read to the end before recording, so a request without a body is
                // stored as "".
                var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
                Requests.Enqueue(new Seen(c.Request.Method, c.Request.Path + c.Request.QueryString, body, c.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString())));
                var path = c.Request.Path.Value;
                // The status looks only at the path, not the query: "missing" anywhere gives 404.
                // The type follows the extension, so "/missing.png" answers 404 with image/png.
                c.Response.StatusCode = path.Contains("missing") ? 404 : 200;
                c.Response.ContentType = path.EndsWith(".png") ? "image/png" : path.EndsWith(".svg") ? "image/svg+xml" : "text/html";
                await c.Response.WriteAsync(c.Request.Host.Value);
            });
            // Blocks until Kestrel is listening, so Urls holds the bound ports when Hosts is
            // filled.
            app.StartAsync().Wait();
            Hosts = app.Urls.Select(u => new Uri(u).Authority).ToArray();
        }

        public ValueTask DisposeAsync() => app.DisposeAsync();
    }

    // The proxy as Program builds it. Disposing stops it, as WMPService.OnStop does, and leaves its
    // services alive: RedirectStorage's thread may still make its first refresh after a short run.
    public sealed class Proxy : IDisposable
    {
        private readonly IWebHost host;
        public readonly Uri Url;

        public Proxy(params string[] args)
        {
            // The address comes before the test's arguments; port 0 picks a free port, and the
            // bound address is read back after Start.
            host = Program.CreateWebHostBuilder(new[] { "--urls", "http://127.0.0.1:0" }.Concat(args).ToArray()).Build();
            host.Start();
            Url = new Uri(host.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First());
        }

        public void Dispose() => host.StopAsync().Wait();

        /// <summary>
        /// FileShare.ReadWrite allows reading a log that the proxy still has open for writing; the
        /// contents of all files in the folder are joined.
        /// </summary>
        public static string ReadLogs(string folder) => string.Concat(Directory.GetFiles(folder).Select(f =>
            new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd()));

        /// <summary>
        /// Polls every 200 ms for up to 15 seconds until actual equals expected, then calls actual
        /// once more and asserts, so a timeout reports the last value seen.
        /// </summary>
        public static async Task Eventually<T>(Func<Task<T>> actual, T expected)
        {
            for (var end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end && !Equals(await actual(), expected);) await Task.Delay(200);
            Assert.Equal(expected, await actual());
        }

        /// <summary>
        /// Each call makes a new, uniquely named folder under the temp path.
        /// </summary>
        public static string TempDir() => Directory.CreateTempSubdirectory("wmp").FullName;
    }
}
