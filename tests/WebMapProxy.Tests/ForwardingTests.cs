/*
 * Checks plain forwarding with no organization data. A GET and a POST must reach the host in
 * Servers:Default with method, path, query and body unchanged. The upstream status must come back
 * to the client as is, the forwarding headers must be added, and one log file per day must record
 * the requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace WebMapProxy.Tests
{
    public class ForwardingTests
    {
        [Fact]
        public async Task ForwardsToDefaultHostAndLogsTheRequests()
        {
            await using var upstream = new Upstream();
            var logs = Proxy.TempDir();
            using (var proxy = new Proxy("--Servers:Default=" + upstream.Hosts[0], "--Logging:Target=" + logs))
            using (var client = new HttpClient { BaseAddress = proxy.Url })
            {
                // The upstream answers with the Host it was asked for, so a body equal to Hosts[0]
                // shows the Host header was set to the upstream's authority.
                var get = await client.GetAsync("/maps/tile?x=1&y=2");
                Assert.Equal(HttpStatusCode.OK, get.StatusCode);
                Assert.Equal("text/html", get.Content.Headers.ContentType.MediaType);
                Assert.Equal(upstream.Hosts[0], await get.Content.ReadAsStringAsync());

                // "missing" in the path makes the upstream answer 404; the test expects the proxy
                // to pass it through unchanged.
                var post = await client.PostAsync("/missing/save?z=3", new StringContent("payload"));
                Assert.Equal(HttpStatusCode.NotFound, post.StatusCode);

                var seen = upstream.Requests.ToArray();
                // Requests are checked in the order the upstream queued them; a GET with no body
                // is recorded as an empty string.
                Assert.Equal(("GET", "/maps/tile?x=1&y=2", ""), (seen[0].Method, seen[0].PathAndQuery, seen[0].Body));
                Assert.Equal(("POST", "/missing/save?z=3", "payload"), (seen[1].Method, seen[1].PathAndQuery, seen[1].Body));
                Assert.Equal("127.0.0.1", seen[1].Headers["X-Forwarded-For"]);
                Assert.Equal(proxy.Url.Authority, seen[1].Headers["X-Forwarded-Host"]);
                Assert.Equal("http", seen[1].Headers["X-Forwarded-Proto"]);
                // X-Forwarded-IP is checked alongside the three standard X-Forwarded headers.
                Assert.Equal("127.0.0.1", seen[1].Headers["X-Forwarded-IP"]);
            }
            // Checked after the using block has stopped the proxy: exactly one file, named after
            // today's local date with a .log extension.
            var log = Assert.Single(Directory.GetFiles(logs));
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd") + ".log", Path.GetFileName(log));
            // Log lines may be written after the request has been answered, so this polls for up
            // to 15 seconds.
            await Proxy.Eventually(() => Task.FromResult(Proxy.ReadLogs(logs).Contains("/maps/tile")), true);
        }
    }
}
