using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using ViewAgentCommands;
using WelmeTec;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A runspace built as PSManager builds it, from its own list of cmdlets, with ConvertTo-JSON
    /// (which PSManager does not register) registered the same way.
    /// </summary>
    public static class Shell
    {
        private static readonly Runspace runspace = Open();

        private static Runspace Open()
        {
            InitialSessionState iss = InitialSessionState.CreateDefault();
            var cmdlets = (PSManager.InnerModuleCmdlet[])typeof(PSManager)
                .GetField("cmdlets", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (PSManager.InnerModuleCmdlet cmdlet in cmdlets)
            {
                iss.Commands.Add(new SessionStateCmdletEntry(cmdlet.Name, cmdlet.CmdletType, null));
            }
            iss.Commands.Add(new SessionStateCmdletEntry("ConvertTo-JSON", typeof(TestCommand), null));

            Runspace opened = RunspaceFactory.CreateRunspace(iss);
            opened.Open();
            return opened;
        }

        // Runs one command with its named parameters given as name, value, ...; returns what it wrote.
        public static object[] Run(string name, params object[] parameters)
        {
            var command = new Command(name);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                command.Parameters.Add((string)parameters[i], parameters[i + 1]);
            }
            using (Pipeline pipe = runspace.CreatePipeline())
            {
                pipe.Commands.Add(command);
                return pipe.Invoke().Select(result => result.BaseObject).ToArray();
            }
        }

        public static object One(string name, params object[] parameters)
        {
            return Assert.Single(Run(name, parameters));
        }
    }
}
