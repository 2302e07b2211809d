using System.ServiceProcess;

namespace WelmeTec
{
    /// <summary>
    /// The agent as a Windows service: it serves requests from OnStart until OnStop.
    /// </summary>
    internal class NV4VService : ServiceBase
    {
        private ListenerServer server;

        public NV4VService()
        {
            ServiceName = "WelmeTec";
        }

        protected override void OnStart(string[] args)
        {
            server = new ListenerServer();
            server.Start();
        }

        protected override void OnStop()
        {
            server.Stop();
        }
    }
}
