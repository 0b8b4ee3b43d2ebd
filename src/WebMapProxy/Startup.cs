/*
 * Sets up an ASP.NET Core proxy host. The whole configuration is bound to Settings, and it and its
 * Database and Servers parts are registered as singletons with the storage services. At startup a
 * log directory is resolved, a daily file log is added, and requests are handed to Handler through
 * ProxyKit.
 */
namespace WebMapProxy
{
    using System.IO;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;
    using ProxyKit;
    using Serilog;
    using WebMapProxy.DBLayer;

    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            this.Configuration = configuration;
        }

        internal IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            var settings = this.Configuration.Get<Settings>();
            services.AddSingleton(settings);
            services.AddSingleton(settings.Database);
            services.AddSingleton(settings.Servers);
            services.AddTransient<DBStorage>();
            services.AddSingleton<RedirectStorage>();
            // When Servers.Cache is true, HandlerCached is registered under Handler, so
            // RunProxy<Handler> resolves the caching variant.
            if (settings.Servers.Cache) services.AddSingleton<Handler, HandlerCached>(); else services.AddSingleton<Handler>();
            services.AddProxy();
        }

        public void Configure(IApplicationBuilder app, ILoggerFactory loggerFactory, IHostApplicationLifetime appLifetime)
        {
            var loggingTarget = this.Configuration.GetSection("Logging")?["Target"] ?? "~/Logs";
            if (loggingTarget.StartsWith("~"))
            {
                // Substring(2) drops "~/" or "~\", so "~/Logs" becomes "<assembly
                // directory>/Logs".
                loggingTarget = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), loggingTarget.Substring(2));
            }

            loggingTarget = System.Environment.ExpandEnvironmentVariables(loggingTarget);
            // {Date} gives one file per day, each capped at 1 GiB, with seven kept.
            loggerFactory.AddFile(Path.Combine(loggingTarget, "{Date}.log"), minimumLevel: LogLevel.Debug, levelOverrides: null, isJson: false, fileSizeLimitBytes: 1073741824L, retainedFileCountLimit: 7);
            // Flushes buffered Serilog events once the host has stopped.
            appLifetime.ApplicationStopped.Register(Log.CloseAndFlush);

            app.RunProxy<Handler>();
        }
    }
}
