// A stand-in for the SyvaBex cloud service at SyvaBexCloudClient.URLBase, which can't be had here:
// a small working replacement that serves what the client calls, from the files in data/ (read at
// each request), so that the library can run. It binds to loopback only:
//     dotnet run --project stubs/SyvaBexCloudServer -- --urls http://127.0.0.1:12902
// and the client reaches it through the standard HTTP proxy setting (http_proxy=http://127.0.0.1:12902).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SyvaBex.Cloud.REST.Stub
{
    public class Program
    {
        // The numbers of CloudResultCode in the library
        const int UnknownError = 1;
        const int SecurityError = 2;

        static readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();

        static string DataFolder
        {
            get
            {
                return Path.Combine(AppContext.BaseDirectory, "data");
            }
        }

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            app.MapGet("/SyvaBexFormsCloud/{call}", Handle);
            return app;
        }

        static Task Handle(HttpContext context)
        {
            var call = (string)context.GetRouteValue("call");
            var query = context.Request.Query;
            var reply = "";
            if (call == "Authorization2")
            {
                reply = Authorize(context.Request.Headers["Authorization"]);
            }
            else if (!tokens.ContainsKey(query["securityToken"].ToString()))
            {
                reply = Error(SecurityError, "Invalid security token");
            }
            else if (call == "Export")
            {
                reply = Export(query["functionName"], ParseFilter(context.Request.QueryString.Value), tokens[query["securityToken"]]);
            }
            else if (call == "IsStationOnline")
            {
                var station = FindRow(ReadTable(Path.Combine(DataFolder, "stations.tsv")), "Station", query["station"]);
                reply = ((station != null) && (station[2] == "True")) ? "true" : "false";
            }
            else
            {
                string file = null;
                if (call == "DownloadProductImage")
                {
                    file = "Product-" + query["productID"] + "-" + query["imageIndex"] + ".png";
                }
                else if (call == "DownloadCategoryImage")
                {
                    file = "Category-" + query["category"] + ".png";
                }
                else if (call == "DownloadDocumentPDF")
                {
                    file = "Document-" + query["documentID"] + ".pdf";
                }
                var path = Path.Combine(DataFolder, query["station"].ToString(), query["database"].ToString(), file ?? "");
                if (file == null || !File.Exists(path))
                {
                    return context.Response.WriteAsync(Error(UnknownError, (file ?? call) + " not found"));
                }
                var bytes = File.ReadAllBytes(path);
                return context.Response.Body.WriteAsync(bytes, 0, bytes.Length);
            }
            return context.Response.WriteAsync(reply);
        }

        static string Error(int code, string message)
        {
            return "E:" + code + "\n" + message;
        }

        static string Authorize(string header)
        {
            if (header != null && header.StartsWith("Basic "))
            {
                var userAndPassword = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
                var user = FindRow(ReadTable(Path.Combine(DataFolder, "users.tsv")), "User", userAndPassword[0]);
                if (user != null && userAndPassword.Length == 2 && user[1] == userAndPassword[1])
                {
                    var token = Guid.NewGuid().ToString("N");
                    tokens[token] = user[0];
                    return token;
                }
            }
            return Error(SecurityError, "Wrong user name or password");
        }

        // The client encodes each name and value of the filter on its own, so it is split before decoding
        static Dictionary<string, string> ParseFilter(string queryString)
        {
            var filter = new Dictionary<string, string>();
            foreach (var part in queryString.TrimStart('?').Split('&').Where(p => p.StartsWith("filter=")))
            {
                foreach (var pair in part.Substring(7).Split(';'))
                {
                    var i = pair.IndexOf('=');
                    if (i > 0)
                    {
                        filter[WebUtility.UrlDecode(pair.Substring(0, i))] = WebUtility.UrlDecode(pair.Substring(i + 1));
                    }
                }
            }
            return filter;
        }

        static string Export(string functionName, Dictionary<string, string> filter, string user)
        {
            if (functionName == "EnumStations")
            {
                return WriteTable(ReadTable(Path.Combine(DataFolder, "stations.tsv")), 2);
            }
            if (functionName == "EnumAllFunctions" || functionName == "EnumFunctions")
            {
                var functions = ReadTable(Path.Combine(DataFolder, "functions.tsv"));
                // A function with users in its Users column is listed for those users alone
                functions = functions.Where(r => r == functions[0] || r[5] == "" || r[5].Split(',').Contains(user)).ToList();
                if (functionName == "EnumFunctions")
                {
                    functions = functions.Where(r => r == functions[0] || r[4] == "True").ToList();
                }
                return WriteTable(functions, 4);
            }
            var station = filter.ContainsKey("Station") ? filter["Station"] : "";
            if (functionName == "EnumDatabases")
            {
                var databases = new List<string[]> { new[] { "Database(string)" } };
                var folder = Path.Combine(DataFolder, station);
                if (station != "" && Directory.Exists(folder))
                {
                    databases.AddRange(Directory.GetDirectories(folder).OrderBy(d => d).Select(d => new[] { Path.GetFileName(d) }));
                }
                return WriteTable(databases, 1);
            }
            var database = filter.ContainsKey("Database") ? filter["Database"] : "";
            var path = Path.Combine(DataFolder, station, database, functionName + ".tsv");
            if (station == "" || database == "" || !File.Exists(path))
            {
                return Error(UnknownError, "Function " + functionName + " not found on " + station + "/" + database);
            }
            var table = ReadTable(path);
            foreach (var f in filter.Where(f => f.Key != "Station" && f.Key != "Database" && f.Value != ""))
            {
                var column = Array.FindIndex(table[0], c => c.StartsWith(f.Key + "("));
                table = table.Where(r => r == table[0] || (column >= 0 && column < r.Length && r[column] == f.Value)).ToList();
            }
            return WriteTable(table, table[0].Length);
        }

        // A table file in the library's format: the "#H" line of Name(type) columns, then one line a row
        // whose first field is the row marker. Both are left out: the first array holds the columns.
        static List<string[]> ReadTable(string path)
        {
            return File.ReadAllLines(path).Where(l => l != "").Select(l => l.Split('\t').Skip(1).ToArray()).ToList();
        }

        static string[] FindRow(List<string[]> table, string column, string value)
        {
            var i = Array.FindIndex(table[0], c => c.StartsWith(column + "("));
            return table.Skip(1).FirstOrDefault(r => r[i] == value);
        }

        static string WriteTable(List<string[]> table, int columns)
        {
            var sb = new StringBuilder();
            foreach (var row in table)
            {
                sb.Append(row == table[0] ? "#H" : "R");
                foreach (var cell in row.Take(columns))
                {
                    sb.Append('\t').Append(cell);
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
