/*
 * Runs the proxy against one upstream with Servers:Cache on or off, asks for each path twice and
 * checks that both answers agree in status, media type and body. It then counts upstream hits per
 * path and query. With the cache on, each .png tile reaches the upstream once, and twice with it
 * off. The text/html page is fetched from the upstream every time. The 404 image is also fetched
 * every time, so the extra request after the loop brings it to three hits.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace WebMapProxy.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// Each case pairs the Servers:Cache value with the expected upstream hits per tile path:
        /// "true" gives 1 (second request served by the proxy), "false" gives 2.
        /// </summary>
        [Theory]
        [InlineData("true", 1)]
        [InlineData("false", 2)]
        public async Task KeepsImagesOnlyWhenCacheIsOn(string cache, int pngRequests)
        {
            await using var upstream = new Upstream();
            using var proxy = new Proxy("--Servers:Default=" + upstream.Hosts[0], "--Servers:Cache=" + cache, "--Logging:Target=" + Proxy.TempDir());
            using var client = new HttpClient { BaseAddress = proxy.Url };
            foreach (var path in new[] { "/tile.png", "/tile.png?z=2", "/page", "/missing.png" })
            {
                var first = await client.GetAsync(path);
                var second = await client.GetAsync(path);
                Assert.Equal(first.StatusCode, second.StatusCode);
                Assert.Equal(first.Content.Headers.ContentType.MediaType, second.Content.Headers.ContentType.MediaType);
                Assert.Equal(await first.Content.ReadAsStringAsync(), await second.Content.ReadAsStringAsync());
            }
            // This third request for /missing.png goes upstream in both cases, which is why the
            // count below is 3 whether the cache is on or off.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/missing.png")).StatusCode);
            // Keys are path plus query as the upstream received them, so "/tile.png" and
            // "/tile.png?z=2" are counted apart, showing the two requests are kept as separate
            // entries.
            var counts = upstream.Requests.GroupBy(r => r.PathAndQuery).ToDictionary(g => g.Key, g => g.Count());
            Assert.Equal(pngRequests, counts["/tile.png"]);
            Assert.Equal(pngRequests, counts["/tile.png?z=2"]);
            Assert.Equal(2, counts["/page"]);
            Assert.Equal(3, counts["/missing.png"]);
        }
    }
}
