using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;

namespace WelmeTec
{
    /// <summary>
    /// Builds one PowerShell runspace with built-in cmdlets, install-folder modules and a snap-in,
    /// and runs single commands in it.
    /// </summary>
    internal class PSManager
    {
        public class InnerModuleCmdlet
        {
            public string Name { get; set; }
            public Type CmdletType { get; set; }
        }

        private static string   modulesFolder = "PowerShellModules";
        private static string   snapinName = "VMware.View.Broker";

        /// <summary>
        /// Each name here becomes a cmdlet in every session this manager builds, bound to the given
        /// type.
        /// </summary>
        private static InnerModuleCmdlet[]  cmdlets =
        {
                new InnerModuleCmdlet{ Name= "Find-DBRecords" , CmdletType = typeof (ViewAgentCommands.FindCommand)},
                new InnerModuleCmdlet{ Name= "Find-OneDBRecord" , CmdletType = typeof (ViewAgentCommands.FindOneCommand)},
                new InnerModuleCmdlet{ Name= "Find-DBRecordObjects" , CmdletType = typeof (ViewAgentCommands.FindCommandObject)},
                new InnerModuleCmdlet{ Name= "FindAndModify-DBRecords" , CmdletType = typeof (ViewAgentCommands.FindAndModifyCommand)},
                new InnerModuleCmdlet{ Name= "Update-DBRecord"  , CmdletType = typeof (ViewAgentCommands.UpdateCommand)},
                new InnerModuleCmdlet{ Name= "Insert-DBRecord" , CmdletType = typeof (ViewAgentCommands.InsertCommand)},
                new InnerModuleCmdlet{ Name= "Convert-HashToJSON" , CmdletType =
                                             typeof (ViewAgentCommands.ConvertHashToJSONCommand)},
                new InnerModuleCmdlet{ Name= "Convert-JSONToHash" , CmdletType =
                                             typeof (ViewAgentCommands.ConvertJSONToHashCommand)},
                new InnerModuleCmdlet{ Name= "Convert-ArrayTOJSON" , CmdletType =
                                             typeof (ViewAgentCommands.ConvertArrayToJSONCommand)},
                new InnerModuleCmdlet{ Name= "Convert-StringTOJSON" , CmdletType =
                                             typeof (ViewAgentCommands.ConvertStringToJSONCommand)},
                new InnerModuleCmdlet{ Name= "Remove-DBRecords" , CmdletType = typeof (ViewAgentCommands.RemoveCommand)},
                new InnerModuleCmdlet{ Name= "Drop-Collection" , CmdletType = typeof (ViewAgentCommands.DropCollectionCommand)},                
        };

        private InitialSessionState iss;

        private Runspace runspace;

        private Logger logger;

        public PSManager(Logger logger, AgentConfig config)
        {
            this.logger = logger;
            iss = InitialSessionState.CreateDefault();
            // Replaces the default authorization manager for this session, using the shell id
            // "NV4V".
            iss.AuthorizationManager = new AuthorizationManager("NV4V");
            RegisterModuleCmdlets(iss);

            string folder = Path.Combine(config.InstallDir, modulesFolder);
            DirectoryInfo di = new DirectoryInfo(folder);
            if (!di.Exists)
            {
                logger.Write("Can't find modules folder at " + folder);
                throw new Exception("Can't find modules folder at " + folder);
            }

            // Only *.psm1 files directly in the folder are found; subfolders are not searched.
            List<FileInfo>  modules = new List<FileInfo>(di.GetFiles("*.psm1"));

            int len = modules.Count;
            string[] files = new string[len];

            int i=0;
            logger.Write("Checking PS modules:");
            foreach (FileInfo fi in modules)
            {
                string path = fi.FullName;
                files[i++] = path;
                logger.Write("Module {0} found at {1}", fi.Name, path);
            }

            // An empty modules folder is not an error; the session then gets only the registered
            // cmdlets and the snap-in.
            if (len > 0)
            {
                iss.ImportPSModule(files);
            }

            PSSnapInException warn;

            logger.Write("Importing {0} snapin", snapinName);
            iss.ImportPSSnapIn(snapinName, out warn);

            // Any warning from the snap-in import aborts construction, even a non-fatal one, so no
            // runspace is opened without the snap-in.
            if (warn != null)
            {
                throw new Exception("Can't import " + snapinName + " snapin!");
            }

            logger.Write("Creating PowerShell runspace");
            runspace = RunspaceFactory.CreateRunspace(iss);
            logger.Write("Opening PowerShell runspace");
            runspace.Open();
            logger.Write("");
        }

        public void Close()
        {
            if (runspace != null)
            {
                runspace.Close();
            }
        }

        public string RunCommand(string cmd, Dictionary<string, string> args)
        {
            Collection<PSObject> results = null;

            string res = "";

            // A new pipeline is built and disposed per call while the one runspace is reused.
            using (Pipeline pipe = runspace.CreatePipeline())
            {
                Command command = new Command(cmd);

                // Every value is passed as a string, and each key must match a parameter name of
                // the command. args must not be null.
                foreach (string key in args.Keys)
                {
                    command.Parameters.Add(key, args[key]);
                }

                pipe.Commands.Add(command);

                results = pipe.Invoke();
                if (results != null)
                {                   
                    StringBuilder ret = new StringBuilder();
                    // Outputs are concatenated with no separator and null items are skipped, so
                    // outputs "a", null, "b" give "ab".
                    foreach (PSObject obj in results)
                    {
                        if (obj != null)
                        {
                            ret.Append(obj.ToString());
                        }
                    }

                    res = ret.ToString();
                }
            }

            return res;

        }

        private void RegisterModuleCmdlets(InitialSessionState iis)
        {
            String descr = null;
            foreach(InnerModuleCmdlet imc in cmdlets)
            {
                SessionStateCmdletEntry  cmd = new SessionStateCmdletEntry(imc.Name, imc.CmdletType, descr);
                iis.Commands.Add(cmd);
            }
        }
    }
}
