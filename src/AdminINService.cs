/*
 * Hosts the engine as a Windows service. OnStart builds a ServiceCore and starts it, OnStop and
 * OnShutdown pass it to Stop with different values, and a callback handed to the core stops the
 * service through the normal ServiceBase path.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace AdminIN
{
    // ---------- le service Windows ----------------------------------------
    internal sealed class AdminINService : ServiceBase
    {
        private ServiceCore _core;

        public AdminINService()
        {
            ServiceName = "AdminIN";
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            // The callback starts Stop on a new background thread instead of the caller's thread.
            // IsBackground keeps that thread from holding the process open, and any exception from
            // Stop is swallowed.
            _core = new ServiceCore(false, delegate
            {
                // Fin demandée par le moteur : le service s'arrête par le
                // chemin normal, depuis un autre thread.
                new System.Threading.Thread(delegate()
                {
                    try { Stop(); } catch (Exception) { }
                })
                { IsBackground = true }
                    .Start();
            });
            _core.Start();
        }

        protected override void OnStop()
        {
            // Extra time is asked for first, as a best effort; if the request throws, the core is
            // still stopped.
            try { RequestAdditionalTime(30000); } catch (Exception) { }
            if (_core != null) _core.Stop(20000, false);
        }

        protected override void OnShutdown()
        {
            if (_core != null) _core.Stop(8000, true);
        }
    }
}
