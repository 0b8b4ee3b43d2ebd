/*
 * Starts the proxy either as a console web host or as a Windows service. Service mode is chosen
 * unless a debugger is attached or --console is passed, and the flag is removed before the
 * arguments reach the host builder. Startup errors go to the Windows event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using DBLayer.Interfaces;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WebMapProxy
{
    class Program
    {
        static void Main(string[] args)
        {
            bool isService = !Debugger.IsAttached && !args.Any(c => c == @"--console");
            args = args.Where(p => p != @"--console").ToArray();
            // In service mode the working directory is moved to the executable's folder, so files
            // the host loads by relative path are found there.
            var exPath = isService ? Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) : Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(exPath);

            try
            {
                if (!isService) CreateWebHostBuilder(args).Build().Run();
                else ServiceBase.Run(new WMPService());
            }
            catch (Exception ex)
            {
                // Writes under source WebMapProxy with event id 1000 and prefers the inner
                // exception's message.
                EventLog.WriteEntry("WebMapProxy", string.Join(Environment.NewLine, new string[] { "Can't start WebMapProxy", "Path: "  + exPath, "Message: " + (ex.InnerException ?? ex).Message }),
                  EventLogEntryType.Error, 1000);
            }
        }

        internal static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
            WebHost.CreateDefaultBuilder(args)
            .UseKestrel(o =>
            {
                // 10485760 bytes is 10 MiB; the request buffer limit is set to the same size so
                // that a full body fits, and the 64000-byte request line allows long query
                // strings.
                o.Limits.MaxRequestBodySize = 10485760;
                o.Limits.MaxRequestHeaderCount = 128;
                o.Limits.MaxRequestBufferSize = o.Limits.MaxRequestBodySize;
                o.Limits.MaxRequestLineSize = 64000;

            })
            .UseStartup<Startup>();
    }
}
