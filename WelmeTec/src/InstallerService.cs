using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace WelmeTec
{
    /// <summary>
    /// Registers, starts, stops and removes the agent's service through the service control manager.
    /// Each step prints what it did, or the manager's refusal, and goes on.
    /// </summary>
    internal class InstallerService
    {
        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;
        private const int SERVICE_WIN32_OWN_PROCESS = 0x10;
        private const int SERVICE_AUTO_START = 2;
        private const int SERVICE_ERROR_NORMAL = 1;
        private const int SERVICE_CONTROL_STOP = 1;
        private const int SERVICE_STOPPED = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public int dwServiceType;
            public int dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName,
            int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpBinaryPathName,
            string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool StartService(IntPtr hService, int dwNumServiceArgs, string[] lpServiceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(IntPtr hService, int dwControl, ref SERVICE_STATUS lpServiceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS lpServiceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr hService);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        private readonly string serviceName;
        private readonly Type serviceType;

        public InstallerService(string serviceName, Type serviceType)
        {
            this.serviceName = serviceName;
            this.serviceType = serviceType;
        }

        public void InstallService()
        {
            string binaryPath = "\"" + serviceType.Assembly.Location + "\"";
            Run("installed", manager => CreateService(manager, serviceName, serviceName, SERVICE_ALL_ACCESS,
                SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, binaryPath,
                null, IntPtr.Zero, null, null, null), service => true);
        }

        public void StartService()
        {
            Run("started", OpenService, service => StartService(service, 0, null));
        }

        public void StopService()
        {
            Run("stopped", OpenService, service =>
            {
                SERVICE_STATUS status = new SERVICE_STATUS();
                if (!ControlService(service, SERVICE_CONTROL_STOP, ref status))
                {
                    return false;
                }
                for (int wait = 0; wait < 300 && QueryServiceStatus(service, ref status) &&
                                   status.dwCurrentState != SERVICE_STOPPED; wait++)
                {
                    Thread.Sleep(100);
                }
                return true;
            });
        }

        public void UninstallService()
        {
            Run("removed", OpenService, DeleteService);
        }

        private IntPtr OpenService(IntPtr manager)
        {
            return OpenService(manager, serviceName, SERVICE_ALL_ACCESS);
        }

        // Gets the service's handle from the manager, runs the step on it and prints the outcome.
        private void Run(string done, Func<IntPtr, IntPtr> getService, Func<IntPtr, bool> step)
        {
            IntPtr manager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            IntPtr service = manager == IntPtr.Zero ? IntPtr.Zero : getService(manager);
            bool succeeded = service != IntPtr.Zero && step(service);
            int error = Marshal.GetLastWin32Error();

            if (succeeded)
            {
                Console.WriteLine("Service {0} {1}", serviceName, done);
            }
            else
            {
                Console.WriteLine("Service {0} not {1}: {2}", serviceName, done, new Win32Exception(error).Message);
            }

            if (service != IntPtr.Zero)
            {
                CloseServiceHandle(service);
            }
            if (manager != IntPtr.Zero)
            {
                CloseServiceHandle(manager);
            }
        }
    }
}
