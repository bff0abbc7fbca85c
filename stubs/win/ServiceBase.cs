// Stand-in for the Windows service manager's answer to a service that stops itself. On
// Windows, ServiceBase.Stop reports the service stopped and the manager ends its process;
// under mono-service it only runs OnStop, and the host goes on waiting for a signal. So after
// the stop, this process sends itself the SIGTERM on which mono-service ends (running OnStop
// once more, which finds the core already stopped, and removing its lock file).
using System.Runtime.InteropServices;

namespace AdminIN
{
    internal abstract class ServiceBase : System.ServiceProcess.ServiceBase
    {
        [DllImport("libc", EntryPoint = "kill")]
        private static extern int Kill(int pid, int signal);

        public new void Stop()
        {
            base.Stop();
            // mono-service sets up its signal handlers only once OnStart has returned, and a
            // service may stop itself from within OnStart; before them, SIGTERM would end the
            // process without its lock file being removed.
            System.Threading.Thread.Sleep(1000);
            Kill(System.Diagnostics.Process.GetCurrentProcess().Id, 15);
        }
    }
}
