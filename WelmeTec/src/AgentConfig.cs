using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace WelmeTec
{
    public sealed class AgentConfig
    {
        private static readonly AgentConfig config = new AgentConfig();

        private int port = 8889;
        private int threadCount = 5;
        private int maxLogFileSizeMB = 20;
        private string installationDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private bool needToAuthorize = true;
        private readonly string version;

        static AgentConfig()
        {
        }

        public static AgentConfig Instance
        {
            get 
            {
                return config; 
            }
        }

        AgentConfig()
        {
            GetRegistryValues("SOFTWARE\\Dalredor");
            GetRegistryValues("SOFTWARE\\WOW6432Node\\Dalredor");

            // Read the version number.
            var assembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();
            version = assemblyName.Version.ToString();
        }

        private void GetRegistryValues(string path)
        {
            RegistryKey rootKey = Registry.LocalMachine;
            RegistryKey key = rootKey.OpenSubKey(path);
            if (key != null)
            {
                object portValue = key.GetValue("ViewAgentPort");
                if (portValue != null)
                {
                    try
                    {
                        port = Int32.Parse((string)portValue);
                    }
                    catch
                    { 
                    }
                }

                object threadCountValue = key.GetValue("ViewAgentThreadCount");
                if (threadCountValue != null)
                {
                    try
                    {
                        threadCount = Int32.Parse((string)threadCountValue);
                        if (threadCount <= 0)
                        {
                            threadCount = 5;
                        }
                    }
                    catch
                    { 
                    }
                }

                object installDirValue = key.GetValue("ViewAgentInstallDir");
                if (installDirValue != null)
                {
                    installationDir = installDirValue.ToString();
                }

                object authorizeValue = key.GetValue("ViewAgentAuthorize");
                if (authorizeValue != null)
                {
                    try
                    {
                        needToAuthorize = Boolean.Parse(authorizeValue.ToString());
                    }
                    catch
                    {}
                }

                object logSizeValue = key.GetValue("MaxLogFileSizeMB");
                if (logSizeValue != null)
                {
                    try
                    {
                        maxLogFileSizeMB = Int32.Parse((string)logSizeValue);
                    }
                    catch{}
                }

                key.Close();
            }
            
        }

        public int Port 
        {
            get
            {
                return port;
            }
        }

        public string InstallDir
        {
            get
            {
                return installationDir;
            }
        }

        public bool NeedToAuthorize
        {
            get
            {
                return needToAuthorize;
            }
        }

        public string Version
        {
            get
            {
                return version;
            }
        }

        public int ThreadCount
        {
            get
            {
                return threadCount;
            }
        }

        public int MaxLogFileSizeMB
        {
            get
            {
                return maxLogFileSizeMB;
            }
        }
    }
}
