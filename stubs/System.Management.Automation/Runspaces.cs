// Stand-in for the PowerShell engine's runspaces (see Automation.cs): a pipeline finds each command
// among the registered cmdlet entries, binds its named parameters and runs it, answering errors as
// RuntimeExceptions with PowerShell's messages.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace System.Management.Automation.Runspaces
{
    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault() => new InitialSessionState();

        public AuthorizationManager AuthorizationManager { get; set; }

        public Collection<SessionStateCmdletEntry> Commands { get; } = new Collection<SessionStateCmdletEntry>();

        public List<string> Modules { get; } = new List<string>();

        public void ImportPSModule(string[] name)
        {
            Modules.AddRange(name);
        }

        /// <summary>
        /// Nothing is loaded here and the warning is always null, while PowerShell loads the named
        /// snap-in.
        /// </summary>
        public void ImportPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
        }
    }

    public class SessionStateCmdletEntry
    {
        public SessionStateCmdletEntry(string name, Type implementingType, string helpFileName)
        {
            Name = name;
            ImplementingType = implementingType;
        }

        public string Name { get; }
        public Type ImplementingType { get; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState) => new Runspace(initialSessionState);
    }

    public class Runspace
    {
        internal readonly InitialSessionState SessionState;

        internal Runspace(InitialSessionState initialSessionState)
        {
            SessionState = initialSessionState;
        }

        public void Open()
        {
        }

        public void Close()
        {
        }

        public Pipeline CreatePipeline() => new Pipeline(this);
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public Collection<Command> Commands { get; } = new Collection<Command>();

        public Collection<PSObject> Invoke()
        {
            var results = new Collection<PSObject>();
            // Each command runs on its own and its output is appended; unlike a PowerShell
            // pipeline, nothing is passed from one command into the next.
            foreach (Command command in Commands)
            {
                foreach (object item in Run(command))
                {
                    results.Add(item == null ? null : new PSObject(item));
                }
            }
            return results;
        }

        private List<object> Run(Command command)
        {
            SessionStateCmdletEntry entry = runspace.SessionState.Commands.FirstOrDefault(
                e => string.Equals(e.Name, command.CommandText, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                throw new CommandNotFoundException(string.Format("The term '{0}' is not recognized as the name of a cmdlet, " +
                    "function, script file, or operable program.", command.CommandText));
            }

            var cmdlet = (Cmdlet)Activator.CreateInstance(entry.ImplementingType);
            List<PropertyInfo> parameters = entry.ImplementingType.GetProperties()
                .Where(p => p.IsDefined(typeof(ParameterAttribute), true)).ToList();
            var bound = new HashSet<PropertyInfo>();
            foreach (CommandParameter parameter in command.Parameters)
            {
                // Only whole names match here, while PowerShell also accepts an unambiguous prefix
                // of a parameter name.
                PropertyInfo property = parameters.FirstOrDefault(
                    p => string.Equals(p.Name, parameter.Name, StringComparison.OrdinalIgnoreCase));
                if (property == null)
                {
                    throw new ParameterBindingException(string.Format(
                        "A parameter cannot be found that matches parameter name '{0}'.", parameter.Name));
                }
                property.SetValue(cmdlet, ConvertValue(parameter.Value, property));
                bound.Add(property);
            }

            string[] missing = parameters.Where(p => !bound.Contains(p) && p.GetCustomAttribute<ParameterAttribute>().Mandatory)
                .Select(p => p.Name).ToArray();
            if (missing.Length > 0)
            {
                throw new ParameterBindingException("Cannot process command because of one or more missing mandatory " +
                    "parameters: " + string.Join(" ", missing) + ".");
            }

            try
            {
                cmdlet.Process();
            }
            catch (Exception ex) when (!(ex is RuntimeException))
            {
                throw new CmdletInvocationException(ex.Message, ex);
            }
            return cmdlet.Output;
        }

        // Converts a value as PowerShell does for the parameter types that the project's cmdlets take.
        private static object ConvertValue(object value, PropertyInfo property)
        {
            Type type = property.PropertyType;
            if (value == null ? !type.IsValueType : type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                return value.ToString();
            }
            if (type == typeof(SwitchParameter) && (value is bool || value is string))
            {
                return new SwitchParameter(value is bool ? (bool)value : ((string)value).Length > 0);
            }
            if (type == typeof(List<string>) && value is IEnumerable)
            {
                return value is string ? new List<string> { (string)value }
                    : ((IEnumerable)value).Cast<object>().Select(item => item?.ToString()).ToList();
            }
            throw new ParameterBindingException(string.Format("Cannot process argument transformation on parameter '{0}'. " +
                "Cannot convert the \"{1}\" value of type \"{2}\" to type \"{3}\".", property.Name, value,
                value?.GetType().FullName, type.FullName));
        }

        public void Dispose()
        {
        }
    }

    public class Command
    {
        public Command(string command)
        {
            CommandText = command;
        }

        public string CommandText { get; }

        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value)
        {
            Add(new CommandParameter(name, value));
        }
    }

    public class CommandParameter
    {
        public CommandParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }
}
