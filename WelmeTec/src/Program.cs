using System;
using System.ServiceProcess;

namespace WelmeTec
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                var ServicesToRun = new ServiceBase[] 
			    { 
				    new NV4VService()
			    };
                ServiceBase.Run(ServicesToRun);
            }
            else if (args.Length == 1)
            {
                InstallerService installer = new InstallerService("WelmeTec", typeof(NV4VService));

                switch (args[0])
                { 
                    case "-install":
                        installer.InstallService();

                        // Start the service 
                        installer.StartService();

                        return;
                       
                    case "-uninstall":
                        // Uninstall the service 
                        installer.StopService();
                        installer.UninstallService();

                        return;

                    case "-console":
                        ListenerServer server = new ListenerServer();
                        server.Start();
                        return;

                    default:
                        Console.WriteLine("Option {0} not supported", args[0]);
                        break;

                }
            }
        }
    }
}
