/*
 * Windows service wrapper that creates one RDPGuardThread when constructed and starts it in
 * OnStart. In OnStop it requests a stop and waits while the worker still reports running.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace TorriTra
{
    public class Service1 : ServiceBase
    {
        public const string SERVICE_NAME = "TorriTra RDPGuard";
        public const string SERVICE_DESC = "Monitors the EventLog to register RDP audit failures and block those IPs in the Windows Firewall";

        private AFenriMexThread _thread;

        public Service1()
        {
            ServiceName = SERVICE_NAME;
            _thread = new RDPGuard.RDPGuardThread();
        }

        protected override void OnStart(string[] args)
        {
            _thread.Start();
        }

        protected override void OnStop()
        {
            // Stop(true) blocks OnStop, polling every 100 ms until the worker clears Running after
            // its cleanup.
            _thread.Stop(true);
        }
    }
}
