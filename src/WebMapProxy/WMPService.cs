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
      // Not awaited, so OnStart returns to the service manager while Kestrel keeps serving.
      host.RunAsync();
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
