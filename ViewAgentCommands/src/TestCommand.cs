/*
 * Serializes any value passed as Value into JSON through JSONSerializer and writes the text to the
 * pipeline. It also writes a warning naming the value's runtime type.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Management.Automation.Runspaces;

namespace ViewAgentCommands
{
    [Cmdlet(VerbsData.ConvertTo, "JSON")]
    public class TestCommand : PSCmdlet
    {
        #region Cmdlet Parameters
        [Parameter(Position = 1, Mandatory = false)]
        public object Value
        {
            get { return value; }
            set { this.value = value; }
        }
        #endregion
        #region Cmdlet Protected Methods
        protected override void ProcessRecord()
        {
            base.ProcessRecord();
            // Value is optional; without it the output is JSON null.
            Type valueType = value == null ? typeof(object) : value.GetType();
            // This warning is written on every call, not only when something fails.
            this.WriteWarning(string.Format("Parameter type is {0}", valueType.ToString()));

            var serializer = new JSONSerializer();
            // The runtime type is passed alongside the value so that the serializer sees the
            // actual type, not the declared object.
            this.WriteObject(serializer.SerializeObject(value,valueType,1));
        }
        #endregion
        #region Cmdlet Private fields
        private object value;
        #endregion
    }
}
