/*
 * Uses the base handler's routing and adds an in-memory cache of successful PNG and SVG responses.
 * The key joins the chosen upstream host, the request URL and its query string, so one path under
 * different organizations' hosts is stored separately. A hit is answered from memory with status
 * 200 and never reaches upstream; a miss is forwarded and, if it succeeds with an allowed type,
 * stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ProxyKit;

namespace WebMapProxy
{
  public class HandlerCached : Handler
  {
    private readonly ConcurrentDictionary<string, CacheItem> cache = new ConcurrentDictionary<string, CacheItem>();
    /// <summary>
    /// Compared against the full Content-Type text, so a value carrying parameters such as a
    /// charset does not match and is not cached.
    /// </summary>
    private readonly HashSet<string> allowedMimeTypes = new HashSet<string> { "image/png", "image/svg+xml" };

    public HandlerCached(RedirectStorage rs, SettingsServers settings, ILogger<Handler> logger) : base(rs, settings, logger) { }

    public override async Task<HttpResponseMessage> HandleProxyRequest(HttpContext context)
    {
      var url = context.Request.Scheme + "://" + context.Request.Host.ToString() + context.Request.Path;
      var path = context.Request.Path.ToString();

      var redirectInfo = getRedirectHost(context.Request);
      var cacheKey = redirectInfo.Host + " " + url + context.Request.QueryString;

      if (cache.TryGetValue(cacheKey, out var existItem))
      {
        logger.LogInformation("[{0} => {1}] [{2}] [{4}] {3}", redirectInfo.OrgId, redirectInfo.Host, context.Connection.RemoteIpAddress, url, "HIT");
        // Rebuilt only from the stored bytes and type; the upstream response's other headers are
        // not kept.
        var cachedContent = new ByteArrayContent(existItem.Data);
        cachedContent.Headers.ContentType = new MediaTypeHeaderValue(existItem.MimeType);
        cachedContent.Headers.ContentLength = existItem.Data.Length;
        return new HttpResponseMessage { Content = cachedContent, StatusCode = HttpStatusCode.OK };
      }
      var forwardContext = context.ForwardTo(redirectInfo.Host).AddXForwardedHeaders();
      var response = await forwardContext.Send();

      if (response.IsSuccessStatusCode)
      {
        var content = await response.Content.ReadAsByteArrayAsync();
        var mimeType = response.Content.Headers.ContentType?.ToString();
        if (allowedMimeTypes.Contains(mimeType))
        {
          // Both factories store a fresh item, so concurrent misses for one key end with whichever
          // write came last. Entries are only added or replaced in this class.
          cache.AddOrUpdate(cacheKey, key => new CacheItem(path, mimeType, content), (key, existingItem) => new CacheItem(path, mimeType, content));
          logger.LogInformation("[{0} => {1}] [{2}] [{4}] {3}", redirectInfo.OrgId, redirectInfo.Host, context.Connection.RemoteIpAddress, url, "MISS");
        }
        else
        {
          logger.LogInformation("[{0} => {1}] [{2}] [{4}] {3}", redirectInfo.OrgId, redirectInfo.Host, context.Connection.RemoteIpAddress, url, "DIRECT");
        }
      }
      return response;
    }
  }

  public class CacheItem
  {
    public readonly string Path;
    public readonly string MimeType;
    public readonly byte[] Data;
    public readonly DateTime Created = DateTime.UtcNow;

    internal CacheItem(string path, string mimeType, byte[] data)
    {
      this.Path = path;
      this.MimeType = mimeType;
      this.Data = data;
    }
  }
}
