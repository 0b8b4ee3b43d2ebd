/*
 * Forwards each incoming request to a host chosen per organization. The org id is taken from the
 * org-id cookie, else the AG-OrgId header, else the schemaId query value on /ServiceJSON paths.
 * RedirectStorage maps it to an organization whose service or regular host is used, with
 * settings.Default when nothing matches. The request is then sent through ProxyKit with
 * X-Forwarded headers and the client address in X-Forwarded-IP.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using DBLayer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using ProxyKit;

namespace WebMapProxy
{
    public class Handler : IProxyHandler
    {
        protected readonly RedirectStorage rs;
        protected readonly SettingsServers settings;
        protected readonly ILogger<Handler> logger;
        private static readonly FendeFen.Helpers.Encryptor encryptor = new FendeFen.Helpers.Encryptor();

        public Handler(RedirectStorage rs, SettingsServers settings, ILogger<Handler> logger)
        {
            this.rs = rs;
            this.logger = logger;
            this.settings = settings;
        }

        /// <summary>
        /// The prefix test ignores case; other paths, or a missing schemaId, return null, which
        /// leads the caller to the default host.
        /// </summary>
        private string getOrgForService(string path, IQueryCollection queryParams)
        {
            StringValues oid;
            if (!path.StartsWith(@"/ServiceJSON", true, CultureInfo.InvariantCulture)
               || queryParams == null || queryParams.Count == 0 || !queryParams.TryGetValue("schemaId", out oid)) return null;
            return oid;
        }

        protected class RedirectHostInfo
        {
            internal readonly string Host;
            internal readonly string OrgId;
            internal RedirectHostInfo(string host, string orgId)
            {
                Host = host; OrgId = orgId;
            }
        }

        protected RedirectHostInfo getRedirectHost(HttpRequest request)
        {
            string oid = request.Cookies["org-id"];
            if (string.IsNullOrEmpty(oid)) oid = request.Headers["AG-OrgId"].ToString();
            var isService = false;
            // isService is set whenever cookie and header are both empty, even if no schemaId is
            // found; a null id then matches nothing and the default host is used.
            if (string.IsNullOrEmpty(oid)) { oid = getOrgForService(request.Path, request.Query); isService = true; }

            var org = rs.GetRedirectHost(oid);
            var host = org != null ? (isService ? org.HostService : org.Host) : settings.Default;
            if (!host.StartsWith("http://", true, CultureInfo.InvariantCulture) &&
               !host.StartsWith("https://", true, CultureInfo.InvariantCulture)) host = "http://" + host;
            // OrgId is used for logging: the organization's ID when one matched, otherwise the raw
            // id, which may be null.
            return new RedirectHostInfo(host, org?.ID ?? oid);
        }

        public virtual Task<HttpResponseMessage> HandleProxyRequest(HttpContext context)
        {
            var url = context.Request.Scheme + "://" + context.Request.Host.ToString() + context.Request.Path;
            var redirectInfo = getRedirectHost(context.Request);
            logger.LogInformation("[{0}] [{1} => {2}] [{3}] {4}", context.Connection.RemoteIpAddress, redirectInfo.OrgId, redirectInfo.Host, context.Request.Method, url);
            var forwardContext = context.ForwardTo(redirectInfo.Host).AddXForwardedHeaders();
            forwardContext.UpstreamRequest.Headers.Add("X-Forwarded-IP", context.Connection.RemoteIpAddress?.ToString() ?? "");
            return forwardContext.Send();
        }
    }
}
