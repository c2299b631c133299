using SyvaBex.Cloud.REST;
using System;
using System.Data;
using System.Linq;

namespace SyvaBex.Cloud.REST.Desktop
{
    /// <summary>
    /// An extensions of the SyvaBex.Cloud.REST.SyvaBexCloudClient for Microsoft desktop application
    /// It provides the Syncronous (blocking) Export to DataTable from the selected Function (CloudFunction)
    /// DOES NOT REQUIRE Microsoft.Win32 library reference but reference to System.Data is required
    /// </summary>
    public class SyvaBexCloudDesktopClient : SyvaBexCloudClient
    {
        public SyvaBexCloudDesktopClient() : base()
        {

        }


        /// <summary>
        /// Convert the REST response (SyvaBex.Cloud.REST.Table) 
        /// to the Microsoft defined in the System.Data name space DataTable 
        /// </summary>
        /// <param name="t">the SyvaBex Cloud Table</param>
        /// <returns>A Microsoft Data table</returns>
        public static DataTable Table2DataTable(Table t)
        {
            // The table keeps the source name even when invalid, so callers always get a non-null
            // DataTable whose name matches the request.
            DataTable dt = new DataTable(t.Name);
            // An invalid table yields a named DataTable with no columns and no rows rather than
            // null or an exception.
            if (!t.IsValid)
            {
                return dt;
            }
            foreach (Column c in t.Columns)
            {
                // Columns must exist before rows are added; DataRowCollection.Add matches
                // ItemArray values to columns by position.
                dt.Columns.Add(c.Name, c.DataType);
            }
            foreach (Row row in t.Rows)
            {
                // Each ItemArray must have no more values than there are columns and values
                // convertible to each column's DataType, or Add throws.
                dt.Rows.Add(row.ItemArray);
            }
            return dt;
        }

        /// <summary>
        /// Exports the execution results of the named function as Microsoft DataTable "synchronous"
        /// Blocking method
        /// Results are not cached in this method
        /// </summary>
        /// <param name="functionName">with the given name identifier</param>
        /// <param name="parameters">collection of parameters names</param>
        /// <param name="values">colection of values of each parameter</param>
        /// <returns>The SyvaBex Cloud Result Table as Microsoft DataTable</returns>
        public DataTable ExportDataTableSync(string functionName, string[] parameters, string[] values)
        {
            ClearLastError();
            Table t = ExportTableSync(functionName, parameters, values);
            return Table2DataTable(t);
        }

        /// <summary>
        /// Exports the execution results of the named function as Microsoft DataTable "synchronous"
        /// Blocking method
        /// Results are not cached in this method
        /// </summary>
        /// <param name="functionName">with the given name identifier</param>
        /// <param name="parameters">collection of parameters with two fields : name and value</param>
        /// <returns>The Result Table as Microsoft DataTable</returns>
        public DataTable ExportDataTableSync(string functionName, Parameter[] parameters)
        {
            ClearLastError();
            // Null parameters stay as null arrays, so the name/value overload receives null for
            // both rather than empty arrays.
            string[] parameterNames = null, parameterValues = null;
            if (parameters != null)
            {
                parameterNames = new string[parameters.Length];
                parameterValues = new string[parameters.Length];
                // Names and values are copied by index, keeping each name paired with its value at
                // the same position.
                for (int i = 0; i < parameterNames.Length; i++)
                {
                    parameterNames[i] = parameters[i].Name;
                    parameterValues[i] = parameters[i].StringValue;
                }
            }
            // The name/value overload clears the last error again; no call runs between the two
            // clears.
            return ExportDataTableSync(functionName, parameterNames, parameterValues);
        }

        /// <summary>
        /// Exports the execution results of the named function as  Microsoft DataTable "synchronous" 
        /// Blocking method
        /// Results are not cached in this method
        /// </summary>
        /// <param name="function">CloudFunction which is going to be executed</param>
        /// <returns>The SyvaBex Cloud Result Table</returns>
        public new DataTable CallExportFunctionSync(CloudFunction function)
        {
            ClearLastError();
            // The base result goes through the same conversion, so an invalid Table also comes
            // back as an empty named DataTable.
            Table t = base.CallExportFunctionSync(function);
            return Table2DataTable(t);
        }
    }
}
