// Stands in for the Windows Service Control Manager behind System.ServiceProcess.ServiceBase, which
// these machines lack; built in off Windows only. Run starts the service as the manager would, with
// no start parameters, keeps the process up until SIGTERM or Ctrl+C, then stops the service.
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
  public class ServiceBase
  {
    protected virtual void OnStart(string[] args) { }

    protected virtual void OnStop() { }

    protected virtual void OnPause() { }

    public static void Run(ServiceBase service)
    {
      using var stop = new ManualResetEventSlim();
      Action<PosixSignalContext> asked = context => { context.Cancel = true; stop.Set(); };
      using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, asked);
      using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, asked);
      service.OnStart(new string[0]);
      stop.Wait();
      service.OnStop();
    }
  }
}
