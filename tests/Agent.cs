using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The agents that the tests start share one port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the agent as the README does, its registry values (through MONO_REGISTRY_PATH) pointing
    /// it at port 18889 and at an install folder of the tests, and calls it over HTTP.
    /// </summary>
    public static class Agent
    {
        public const int Port = 18889;
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "agent-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelmeTec.exe");
        public static readonly string Credentials = Environment.GetEnvironmentVariable("WINAPI_STANDIN_USER") + ":" +
                                                    Environment.GetEnvironmentVariable("WINAPI_STANDIN_PASSWORD");

        static Agent()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "PowerShellModules"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("WINAPI_STANDIN_DIR", Path.Combine(Folder, "services"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dalredor"))
            {
                key.SetValue("ViewAgentPort", Port.ToString());
                key.SetValue("ViewAgentInstallDir", Folder);
            }
        }

        public static string Log => File.ReadAllText(Path.Combine(Folder, "agent.log"));

        // The agent's own lines go on to the test run's output unless redirected.
        public static Process Start(string program, string arguments, bool redirect = false)
        {
            return Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirect,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
        }

        // Runs WelmeTec.exe with the arguments to its end and returns what it printed.
        public static string Run(string arguments)
        {
            using (Process process = Start("mono", "\"" + Exe + "\" " + arguments, true))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // Sends the query with the given Authorization header (the stand-in's account by default).
        public static Tuple<HttpStatusCode, string> Get(string query, string authorization = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/?" + query);
            request.KeepAlive = false;
            request.Headers["Authorization"] = authorization ?? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Credentials));
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return Tuple.Create(response.StatusCode, new StreamReader(response.GetResponseStream()).ReadToEnd());
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return Tuple.Create(((HttpWebResponse)ex.Response).StatusCode, "");
            }
        }

        public static string Alive()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return Get("cmd=alive").Item2;
                }
                catch (WebException) when (attempt < 150)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public static bool Answers()
        {
            try
            {
                Get("cmd=alive");
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The agent in the console, as the README starts it, for the tests of one class.
    /// </summary>
    public sealed class ConsoleAgent : IDisposable
    {
        private readonly Process process = Agent.Start("mono", "\"" + Agent.Exe + "\" -console");

        public ConsoleAgent()
        {
            Agent.Alive();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
