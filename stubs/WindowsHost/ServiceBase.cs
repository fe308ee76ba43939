// Stand-in for System.ServiceProcess.ServiceBase (package System.ServiceProcess.ServiceController),
// which only runs under the Windows service control manager. Elsewhere Run starts the service in the
// foreground, waits for Ctrl+C or SIGTERM, then stops it.
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        public static void Run(ServiceBase service)
        {
            using (var stopped = new ManualResetEventSlim())
            {
                Action<PosixSignalContext> stop = context =>
                {
                    context.Cancel = true;
                    stopped.Set();
                };
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
                {
                    service.OnStart(new string[0]);
                    stopped.Wait();
                }
                service.OnStop();
            }
        }
    }
}
