using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceUnderMonoServiceServesUntilSigterm()
        {
            // With --no-daemon the service stays in the foreground, so this process is the service
            // itself.
            using (Process service = Agent.Start("mono-service", "--no-daemon \"" + Agent.Exe + "\""))
            {
                Assert.Equal("{\"success\":1, \"results\":1}", Agent.Alive());
                // Only the log written after the signal is searched for the stop message.
                int logged = Agent.Log.Length;
                Agent.Start("kill", "-TERM " + service.Id).WaitForExit();
                // The service gets 30 seconds to stop on SIGTERM.
                Assert.True(service.WaitForExit(30000));
                Assert.Contains("Stopping agent", Agent.Log.Substring(logged));
            }
        }

        [Fact]
        public void InstallStartsTheServiceAndUninstallRemovesIt()
        {
            string record = Path.Combine(Agent.Folder, "services", "WelmeTec.service");

            Assert.Equal("Service WelmeTec installed\nService WelmeTec started\n", Agent.Run("-install"));
            Assert.Equal("{\"success\":1, \"results\":1}", Agent.Alive());
            // Install records the quoted path of the executable in this file.
            Assert.Equal("\"" + Agent.Exe + "\"", File.ReadAllText(record));

            Assert.Equal("Service WelmeTec stopped\nService WelmeTec removed\n", Agent.Run("-uninstall"));
            Assert.False(File.Exists(record));
            Assert.False(Agent.Answers());

            // A second uninstall reports both steps as failed instead of throwing.
            Assert.Equal("Service WelmeTec not stopped: Service does not exist\n" +
                         "Service WelmeTec not removed: Service does not exist\n", Agent.Run("-uninstall"));
        }

        [Fact]
        public void UnknownOptionIsNotSupported()
        {
            Assert.Equal("Option -bogus not supported\n", Agent.Run("-bogus"));
        }
    }
}
