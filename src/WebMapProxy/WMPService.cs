using Microsoft.AspNetCore.Hosting;
using Serilog;

namespace WebMapProxy
{
  class WMPService : System.ServiceProcess.ServiceBase
  {
    IWebHost host;
    protected override void OnStart(string[] args)
    {
      base.OnStart(args);
      host = Program.CreateWebHostBuilder(args).Build();
      // Returns once Kestrel listens, which keeps serving; throws when it can't, so a failed start is reported.
      host.Start();
    }

    protected override void OnStop()
    {
      host.StopAsync().Wait();
      base.OnStop();
    }

    protected override void OnPause()
    {
      base.OnPause();
    }
  }
}
