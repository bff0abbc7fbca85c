/*
 * Creates, starts, stops, deletes and probes the AdminIN service through the service control
 * manager. Under the test switch it uses a marker file and Places.TestLog entries instead. Each
 * call opens its own manager and service handles and closes them in finally blocks. WithService
 * wraps that pattern for Start, StopAndWait and Delete, and it silently skips the action when the
 * service does not exist. Create also sets a description and restart-on-failure actions.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AdminIN
{
    /// <summary>The Windows service, handled through the service control manager: its own process under LocalSystem, starting automatically and restarted after a failure.</summary>
    internal static class ServiceControl
    {
        /// <summary>The service's executable is the installed copy of this program, started with --service.</summary>
        public static string ImagePath(string exe) { return "\"" + exe + "\" --service"; }

        /// <summary>
        /// This is the standard delete access right, requested only by Delete.
        /// </summary>
        private const uint DELETE = 0x00010000;

        public static bool Exists()
        {
            if (Places.Test) { return File.Exists(Places.ServiceMarker); }
            IntPtr manager = Native.OpenSCManagerW(null, null, Native.SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero) { return false; }
            try
            {
                IntPtr svc = Native.OpenServiceW(manager, "AdminIN", Native.SERVICE_QUERY_STATUS);
                // Any open failure other than "does not exist", such as access denied, counts as
                // existing, so the installer refuses instead of creating the service again. If the
                // manager itself cannot be opened, the method returns false.
                if (svc == IntPtr.Zero) { return Marshal.GetLastWin32Error() != Native.ERROR_SERVICE_DOES_NOT_EXIST; }
                Native.CloseServiceHandle(svc);
                return true;
            }
            finally { Native.CloseServiceHandle(manager); }
        }

        public static void Create(string exe)
        {
            string operand = ImagePath(exe);
            if (Places.Test)
            {
                // Under the test switch the marker file holds the image path, and its presence is
                // what Exists reports.
                Places.TestLog("create-service AdminIN | AdminIN - aide de Quadeno | " + operand + " | auto | LocalSystem");
                Directory.CreateDirectory(Path.GetDirectoryName(Places.ServiceMarker));
                File.WriteAllText(Places.ServiceMarker, operand + "\n", new UTF8Encoding(false));
                return;
            }
            IntPtr manager = Native.OpenSCManagerW(null, null, Native.SC_MANAGER_CONNECT | Native.SC_MANAGER_CREATE_SERVICE);
            if (manager == IntPtr.Zero) { throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenSCManager"); }
            try
            {
                // No account name is passed, so the service runs as LocalSystem. Only a failure
                // here or in OpenSCManager throws.
                IntPtr svc = Native.CreateServiceW(manager, "AdminIN", "AdminIN - aide de Quadeno",
                    Native.SERVICE_CHANGE_CONFIG | Native.SERVICE_QUERY_STATUS | Native.SERVICE_START, Native.SERVICE_WIN32_OWN_PROCESS,
                    Native.SERVICE_AUTO_START, Native.SERVICE_ERROR_NORMAL, operand,
                    null, IntPtr.Zero, null, null, null);
                if (svc == IntPtr.Zero) { throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateService"); }
                try
                {
                    Native.SERVICE_DESCRIPTION d = new Native.SERVICE_DESCRIPTION { lpDescription = "AdminIN : l'aide à distance de Quadeno, installée avec votre accord. / Quadeno's remote help, installed with your consent." };
                    // The result of this call and of the failure-actions call is not checked. A
                    // service left without its description or restart actions still counts as
                    // created.
                    Native.ChangeServiceDescription(svc, Native.SERVICE_CONFIG_DESCRIPTION, ref d);
                    // Restart after a minute, three times; the failure count is reset after a day.
                    int actionSize = Marshal.SizeOf(typeof(Native.SC_ACTION));
                    // The three SC_ACTION structs sit back to back in unmanaged memory, each at
                    // offset i * actionSize. The block is freed in finally once the configuration
                    // call has returned.
                    IntPtr actions = Marshal.AllocHGlobal(actionSize * 3);
                    try
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            Native.SC_ACTION a = new Native.SC_ACTION { Type = Native.SC_ACTION_RESTART, Delay = 60000 };
                            Marshal.StructureToPtr(a, actions + i * actionSize, false);
                        }
                        // dwResetPeriod is in seconds, so 86400 is one day, while each Delay is in
                        // milliseconds.
                        Native.SERVICE_FAILURE_ACTIONS f = new Native.SERVICE_FAILURE_ACTIONS { dwResetPeriod = 86400, cActions = 3, lpsaActions = actions };
                        Native.ChangeServiceFailureActions(svc, Native.SERVICE_CONFIG_FAILURE_ACTIONS, ref f);
                    }
                    finally { Marshal.FreeHGlobal(actions); }
                }
                finally { Native.CloseServiceHandle(svc); }
            }
            finally { Native.CloseServiceHandle(manager); }            
        }

        public static void Start()
        {
            if (Places.Test) { Places.TestLog("start-service AdminIN"); return; }
            WithService(Native.SERVICE_START, delegate(IntPtr svc)
            {
                // An already running service counts as success. A missing service makes
                // WithService skip this delegate, so Start then does nothing.
                if (Native.StartServiceW(svc, 0, IntPtr.Zero)) { return; }
                int err = Marshal.GetLastWin32Error();
                if (err != Native.ERROR_SERVICE_ALREADY_RUNNING) { throw new Win32Exception(err, "StartService"); }
            });
        }

        /// <summary>
        /// Returns false only when the deadline passes before the service reports stopped. A
        /// missing service or any exception leaves the result true.
        /// </summary>
        public static bool StopAndWait(int ms)
        {
            if (Places.Test) { Places.TestLog("stop-service AdminIN"); return true; }
            bool stopped = true;
            try
            {
                WithService(Native.SERVICE_STOP | Native.SERVICE_QUERY_STATUS, delegate(IntPtr svc)
                {
                    Native.SERVICE_STATUS status;
                    // The result of the stop request is ignored, and the polling loop decides the
                    // outcome.
                    Native.ControlService(svc, Native.SERVICE_CONTROL_STOP, out status);
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(ms);
                    while (true)
                    {
                        Native.SERVICE_STATUS_PROCESS now; int needed;
                        // A failed status query ends the wait as if the service had stopped. With
                        // ms = 10000 and 250 ms sleeps, the loop makes about 40 polls.
                        if (!Native.QueryServiceStatusEx(svc, 0, out now, Marshal.SizeOf(typeof(Native.SERVICE_STATUS_PROCESS)), out needed) || now.dwCurrentState == Native.SERVICE_STOPPED) { break; }
                        if (DateTime.UtcNow > deadline) { stopped = false; break; }
                        Thread.Sleep(250);
                    }
                });
            }
            catch (Exception) { }
            return stopped;
        }

        /// <summary>A service already marked for deletion counts as deleted.</summary>
        public static bool Delete()
        {
            if (Places.Test) { Places.TestLog("delete-service AdminIN"); try { File.Delete(Places.ServiceMarker); } catch (Exception) { } return true; }
            try
            {
                bool ok = false;
                // A missing service leaves ok false, because WithService never calls this
                // delegate.
                WithService(DELETE, delegate(IntPtr svc) { ok = Native.DeleteService(svc) || Marshal.GetLastWin32Error() == Native.ERROR_SERVICE_MARKED_FOR_DELETE; });
                return ok;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The manager is opened with connect access only, and the service with the access
        /// requested. A missing service returns without calling act, and any other open failure
        /// throws Win32Exception.
        /// </summary>
        private static void WithService(uint access, Action<IntPtr> act)
        {
            IntPtr manager = Native.OpenSCManagerW(null, null, Native.SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero) { throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenSCManager"); }
            try
            {
                IntPtr svc = Native.OpenServiceW(manager, "AdminIN", access);
                if (svc == IntPtr.Zero)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == Native.ERROR_SERVICE_DOES_NOT_EXIST) { return; }
                    throw new Win32Exception(err, "OpenService");
                }
                try { act(svc); }
                finally { Native.CloseServiceHandle(svc); }
            }
            finally { Native.CloseServiceHandle(manager); }
        }
    }
}
