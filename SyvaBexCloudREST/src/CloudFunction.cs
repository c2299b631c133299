using System.Collections.Generic;

namespace SyvaBex.Cloud.REST
{
    /// <summary>
    /// An export function of the cloud service, as EnumFunctions and EnumAllFunctions list it.
    /// Set the values of its Parameters with Parameter.SetValue before running it.
    /// </summary>
    public class CloudFunction
    {
        public string Name { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Category { get; internal set; }

        List<Parameter> parameters = new List<Parameter>();

        public Parameter[] Parameters
        {
            get
            {
                return this.parameters.ToArray();
            }
        }

        internal CloudFunction()
        {
        }

        internal void AddParameter(Parameter parameter)
        {
            this.parameters.Add(parameter);
        }
    }
}
