// The library's example: signs in, lists the stations, databases and visible functions, runs the
// first function that has a parameter, with the value given, and saves a document's PDF.
// Usage: dotnet run --project example -- <user> <password> <parameter value> <document number>
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using SyvaBex.Cloud.REST.Desktop;

namespace SyvaBex.Cloud.REST.Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // With any other count of arguments the program prints the usage line and exits with
            // code 2, which keeps it apart from the 1 that Failed returns for a service error.
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: <user> <password> <parameter value> <document number>");
                return 2;
            }
            var client = new SyvaBexCloudDesktopClient();
            // Authorize reports failure by returning false and filling LastError, which Failed
            // then prints.
            if (!client.Authorize(args[0], args[1]))
            {
                return Failed(client);
            }
            var stations = client.GetStations();
            foreach (var station in stations)
            {
                Console.WriteLine("Station " + station.Station + " (" + station.Description + "): " +
                    (client.IsStationOnline(station.Station) ? "online" : "offline"));
            }
            // The first listed station becomes current, and the first of its databases becomes
            // current below; GetVisibleFunctions, the export call and DownloadPDFData(int) all
            // work on CurrentStation and CurrentDatabase.
            client.CurrentStation = stations[0].Station;
            var databases = client.GetDatabases(client.CurrentStation);
            Console.WriteLine("Databases of " + client.CurrentStation + ": " + string.Join(", ", databases));
            client.CurrentDatabase = databases[0];

            var functions = client.GetVisibleFunctions();
            foreach (var f in functions)
            {
                Console.WriteLine("Function " + f.Name + ": " + f.DisplayName + " (" + f.Category + ")");
            }
            // First throws InvalidOperationException when no visible function has a parameter.
            var function = functions.First(f => f.Parameters.Length > 0);
            var parameter = function.Parameters[0];
            // SetValue refuses a value of the wrong type, for example the string "2" for an int
            // parameter, so the text argument is first converted to the parameter's DataType with
            // invariant culture.
            parameter.SetValue(Convert.ChangeType(args[2], parameter.DataType, CultureInfo.InvariantCulture));
            var table = client.CallExportFunctionSync(function);
            Console.WriteLine(function.Name + " on " + client.CurrentStation + "/" + client.CurrentDatabase +
                " with " + parameter.Name + " = " + args[2] + ":");
            Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in table.Rows)
            {
                Console.WriteLine(string.Join("\t", row.ItemArray));
            }

            // On failure the download gives an empty array rather than throwing, so LastError
            // decides whether anything is written.
            var pdf = client.DownloadPDFData(int.Parse(args[3]));
            if (!client.LastError.IsNoError)
            {
                return Failed(client);
            }
            var file = "Document-" + args[3] + ".pdf";
            File.WriteAllBytes(file, pdf);
            Console.WriteLine("Saved " + file + " (" + pdf.Length + " bytes)");
            return 0;
        }

        /// <summary>
        /// Failed takes the base client type, so it accepts the desktop client as well.
        /// </summary>
        static int Failed(SyvaBexCloudClient client)
        {
            Console.WriteLine("Error " + client.LastError.ErrorCode + ": " + client.LastError.ErrorMessage);
            return 1;
        }
    }
}
