/*
 * Starts the built WebMapProxy executable as a child process, configured through environment
 * variables; in .NET configuration a double underscore stands for the ':' section separator, so
 * Servers__Default sets Servers:Default. With no arguments, the program must serve requests, exit
 * with code 0 on SIGTERM and write nothing to standard error. With or without --console, a port
 * already in use must be reported on standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace WebMapProxy.Tests
{
    // The built program, started as a user starts it.
    public class ServiceTests
    {
        /// <summary>
        /// Output is redirected so the test can read standard error, and the working directory is
        /// the test output folder holding the executable.
        /// </summary>
        private static Process Run(int port, string defaultHost, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "WebMapProxy"), args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            start.Environment["ASPNETCORE_URLS"] = "http://127.0.0.1:" + port;
            start.Environment["Servers__Default"] = defaultHost;
            start.Environment["Logging__Target"] = Proxy.TempDir();
            return Process.Start(start);
        }

        /// <summary>
        /// Binds port 0 to learn a free port, then releases it for the child to use.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task ServiceModeServesAndStopsOnSigterm()
        {
            await using var upstream = new Upstream();
            var port = FreePort();
            using var service = Run(port, upstream.Hosts[0]);
            // Standard output is drained so the child cannot block on a full pipe; standard error
            // is kept to check that it stays empty.
            _ = service.StandardOutput.ReadToEndAsync();
            var error = service.StandardError.ReadToEndAsync();
            using var client = new HttpClient();
            // HttpRequestException while the child is not yet listening turns into null, so
            // polling continues until the upstream's host comes back.
            await Proxy.Eventually(async () =>
            {
                try { return await client.GetStringAsync($"http://127.0.0.1:{port}/tile"); }
                catch (HttpRequestException) { return null; }
            }, upstream.Hosts[0]);

            // Sends SIGTERM through kill; the process must then stop by itself within 15 seconds.
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(15000));
            Assert.Equal(0, service.ExitCode);
            Assert.Equal("", await error);
        }

        /// <summary>
        /// InlineData() gives an empty array, so the program is started with no arguments; the
        /// other case adds --console.
        /// </summary>
        [Theory]
        [InlineData("--console")]
        [InlineData()]
        public async Task FailedStartIsReported(params string[] mode)
        {
            // Keeps the port bound so the child's attempt to listen on it fails.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            // The default host is never reached here, because the start fails first.
            using var proxy = Run(((IPEndPoint)taken.LocalEndpoint).Port, "127.0.0.1:1", mode);
            var error = proxy.StandardError.ReadToEndAsync();
            Assert.True(proxy.WaitForExit(30000));
            taken.Stop();
            // Expects the report in order: the start failure, a Path line, then a Message line;
            // (?i) makes the rest case-insensitive, so "Address already in use" also matches.
            Assert.Matches("Can't start WebMapProxy\\s+Path: .+\\s+Message: (?i).*address already in use", await error);
        }
    }
}
