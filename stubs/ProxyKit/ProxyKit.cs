// Stands in for the ProxyKit package, which is not served here: only the members that
// WebMapProxy calls, forwarding for real with the framework's HttpClient.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace ProxyKit
{
    public interface IProxyHandler
    {
        Task<HttpResponseMessage> HandleProxyRequest(HttpContext context);
    }

    public class ForwardContext
    {
        private readonly HttpClient client;

        internal ForwardContext(HttpContext context, HttpRequestMessage upstreamRequest, HttpClient client)
        {
            HttpContext = context;
            UpstreamRequest = upstreamRequest;
            this.client = client;
        }

        public HttpContext HttpContext { get; }
        public HttpRequestMessage UpstreamRequest { get; }

        public ForwardContext AddXForwardedHeaders()
        {
            UpstreamRequest.Headers.TryAddWithoutValidation("X-Forwarded-For", HttpContext.Connection.RemoteIpAddress?.ToString());
            UpstreamRequest.Headers.TryAddWithoutValidation("X-Forwarded-Host", HttpContext.Request.Host.Value);
            UpstreamRequest.Headers.TryAddWithoutValidation("X-Forwarded-Proto", HttpContext.Request.Scheme);
            return this;
        }

        public Task<HttpResponseMessage> Send() =>
            client.SendAsync(UpstreamRequest, HttpCompletionOption.ResponseHeadersRead, HttpContext.RequestAborted);
    }

    public static class ProxyExtensions
    {
        public static IServiceCollection AddProxy(this IServiceCollection services) =>
            services.AddSingleton(new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false }));

        public static ForwardContext ForwardTo(this HttpContext context, string upstreamHost)
        {
            var request = context.Request;
            var upstream = new Uri(upstreamHost);
            var message = new HttpRequestMessage(new HttpMethod(request.Method),
                upstream.GetLeftPart(UriPartial.Authority) + request.Path.ToUriComponent() + request.QueryString.ToUriComponent());
            if (context.Features.Get<IHttpRequestBodyDetectionFeature>()?.CanHaveBody == true)
                message.Content = new StreamContent(request.Body);
            foreach (var header in request.Headers.Where(h => !h.Key.StartsWith("X-Forwarded-", StringComparison.OrdinalIgnoreCase)))
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
            message.Headers.Host = upstream.Authority;
            return new ForwardContext(context, message, context.RequestServices.GetRequiredService<HttpClient>());
        }

        public static void RunProxy<THandler>(this IApplicationBuilder app) where THandler : IProxyHandler
        {
            var handler = app.ApplicationServices.GetRequiredService<THandler>();
            app.Run(async context =>
            {
                using var response = await handler.HandleProxyRequest(context);
                context.Response.StatusCode = (int)response.StatusCode;
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                    context.Response.Headers[header.Key] = header.Value.ToArray();
                // Kestrel frames the body itself.
                context.Response.Headers.Remove("Transfer-Encoding");
                await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
            });
        }
    }
}
