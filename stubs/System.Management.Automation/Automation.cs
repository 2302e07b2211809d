// Stand-in for the PowerShell engine (System.Management.Automation): no PowerShell engine that runs
// on .NET Framework can be had here. A plain stand-in of the host program: it binds named parameters
// and runs compiled cmdlets, with only the types and members that the project calls. There is no
// script language: functions of imported modules are not commands here.
using System.Collections.Generic;

namespace System.Management.Automation
{
    public abstract class Cmdlet
    {
        internal List<object> Output = new List<object>();

        protected virtual void ProcessRecord()
        {
        }

        internal void Process()
        {
            ProcessRecord();
        }

        public void WriteObject(object sendToPipeline)
        {
            Output.Add(sendToPipeline);
        }

        /// <summary>
        /// Debug and warning text is dropped in this stub, while PowerShell writes it to the debug
        /// and warning streams.
        /// </summary>
        public void WriteDebug(string text)
        {
        }

        public void WriteWarning(string text)
        {
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; }
        public string NounName { get; }
        public string DefaultParameterSetName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParameterAttribute : Attribute
    {
        public int Position { get; set; }
        public bool Mandatory { get; set; }
        public string ParameterSetName { get; set; }
    }

    public static class VerbsCommon
    {
        public const string Find = "Find";
        public const string Remove = "Remove";
    }

    public static class VerbsData
    {
        public const string Convert = "Convert";
        public const string ConvertTo = "ConvertTo";
        public const string Update = "Update";
    }

    public struct SwitchParameter
    {
        public SwitchParameter(bool isPresent)
        {
            IsPresent = isPresent;
        }

        public bool IsPresent { get; }

        public static implicit operator bool(SwitchParameter switchParameter) => switchParameter.IsPresent;

        public static implicit operator SwitchParameter(bool value) => new SwitchParameter(value);
    }

    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; }

        public override string ToString() => BaseObject.ToString();
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException(string message) : base(message)
        {
        }
    }

    public class ParameterBindingException : RuntimeException
    {
        public ParameterBindingException(string message) : base(message)
        {
        }
    }

    public class CmdletInvocationException : RuntimeException
    {
        public CmdletInvocationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class PSSnapInException : RuntimeException
    {
        public PSSnapInException(string message) : base(message)
        {
        }
    }

    public class AuthorizationManager
    {
        public AuthorizationManager(string shellId)
        {
        }
    }
}

namespace System.Management.Automation.Provider
{
    public abstract class CmdletProvider
    {
    }
}
