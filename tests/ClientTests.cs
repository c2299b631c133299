/*
 * Runs the client against the server that the StandIn collection starts and checks sign-in,
 * stations and databases, function lists and parameters, export calls, downloads and the URL and
 * data events. The expected names, rows and bytes come from that server's data folder, and the
 * error texts come from the replies its Handle, Authorize and Export methods build. Most tests
 * first sign in through SignedIn, which leaves Main and Shop as the current station and database.
 */
using System.Collections.Generic;
using System.Linq;
using SyvaBex.Cloud.REST;
using Xunit;

namespace SyvaBex.Cloud.REST.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection share one StandIn instance and don't run in parallel
    /// with each other, so the proxy setting it makes holds for every test here.
    /// </summary>
    [Collection("StandIn")]
    public class ClientTests
    {
        /// <summary>
        /// The method is generic so that it returns the desktop client as its own type when
        /// DesktopServiceTests passes one in.
        /// </summary>
        internal static T SignedIn<T>(T client) where T : SyvaBexCloudClient
        {
            Assert.True(client.Authorize(StandIn.User, StandIn.Password));
            client.CurrentStation = "Main";
            client.CurrentDatabase = "Shop";
            return client;
        }

        [Fact]
        public void SignInWithUserAndPassword()
        {
            var client = new SyvaBexCloudClient();

            Assert.True(client.Authorize(StandIn.User, StandIn.Password));
            var token = client.Token;
            Assert.False(string.IsNullOrEmpty(token));
            // Signing in again reuses the stored user and password, and the server makes a new
            // GUID token on each sign-in, so the token changes.
            Assert.True(client.Authorize());
            Assert.NotEqual(token, client.Token);
            Assert.True(client.LastError.IsNoError);

            // The server answers a wrong password with "E:2" and a message line, which the client
            // turns into LastError.
            Assert.False(client.Authorize(StandIn.User, "wrong"));
            Assert.Equal((int)CloudResultCode.SecurityError, client.LastError.ErrorCode);
            Assert.Equal("Wrong user name or password", client.LastError.ErrorMessage);
        }

        [Fact]
        public void StationsAndDatabases()
        {
            var client = SignedIn(new SyvaBexCloudClient());

            Assert.Equal(new[] { "Main/Main shop", "Branch/Branch office" }, client.GetStations().Select(s => s.ToString()));
            // The server reads online state from the third column of stations.tsv, where only the
            // text "True" counts as online.
            Assert.True(client.IsStationOnline("Main"));
            Assert.False(client.IsStationOnline("Branch"));
            Assert.Equal(new[] { "Shop", "Warehouse" }, client.GetDatabases("Main"));
            // The server lists the database folders under data/Branch; finding none, it sends only
            // the header, so the list is empty.
            Assert.Empty(client.GetDatabases("Branch"));
        }

        [Fact]
        public void FunctionsAndTheirParameters()
        {
            var client = SignedIn(new SyvaBexCloudClient());

            // EnumFunctions keeps only rows whose fifth column is "True", so Stock is left out
            // here and GetFunction("Stock", false) gives null, while the flag true searches all
            // functions.
            Assert.Equal(new[] { "Customers", "Products" }, client.GetVisibleFunctions().Select(f => f.Name));
            Assert.Equal(new[] { "Stock", "Customers", "Products" }, client.GetAllFunctions().Select(f => f.Name));
            Assert.Null(client.GetFunction("Stock", false));
            Assert.Null(client.GetFunction("Unknown", true));
            var stock = client.GetFunction("Stock", true);
            Assert.Equal("Stock levels", stock.DisplayName);
            Assert.Equal("Inventory", stock.Category);
            var productID = Assert.Single(stock.Parameters);
            Assert.Equal("ProductID/int", productID.Name + "/" + productID.Type);
            // SetValue checks the value against the parameter's type: the string "2" and null are
            // refused for an int parameter, while the int 2 is accepted and reads back as "2".
            Assert.False(productID.SetValue("2"));
            Assert.False(productID.SetValue(null));
            Assert.True(productID.SetValue(2));
            Assert.Equal("2", productID.StringValue);
            var category = Assert.Single(client.GetFunction("Products", false).Parameters);
            Assert.False(category.SetValue(2));
            Assert.True(category.SetValue("Fruit"));
            Assert.Equal("Fruit", category.StringValue);

            // Signing in as another user replaces the token; the server hides functions whose
            // Users column doesn't name that user, which leaves only Products visible.
            Assert.True(client.Authorize("clerk", "counter"));
            Assert.Equal(new[] { "Products" }, client.GetVisibleFunctions().Select(f => f.Name));
        }

        [Fact]
        public void ExportFunctions()
        {
            var client = SignedIn(new SyvaBexCloudClient());
            var names = new[] { "Station", "Database" };
            var values = new[] { "Main", "Shop" };

            // Called with names and values, CallExportFunctionSync returns the raw reply text,
            // which starts with the header line.
            Assert.StartsWith("#H\tProductID(int)\tName(string)", client.CallExportFunctionSync("Products", names, values));
            Assert.Equal(3, client.ExportTableSync("Products", names, values).Rows.Length);
            Assert.Equal(2, client.ExportTableSync("EnumStations", (Parameter[])null).Rows.Length);
            var products = client.GetFunction("Products", false);
            // This call passes no station or database of its own, yet the server only answers when
            // its filter has both, so the client takes them from CurrentStation and
            // CurrentDatabase. The server then keeps the rows whose column named like the
            // parameter equals "Fruit".
            products.Parameters[0].SetValue("Fruit");
            var fruit = client.CallExportFunctionSync(products);
            Assert.Equal(new[] { "Apple", "Pear" }, fruit.Rows.Select(r => r["Name"].StringValue));
            // Cells are read by their column's type, so Price comes back as the decimal 1.25.
            Assert.Equal(1.25m, fruit["Price", 0].Value);

            // The server checks the token before it handles any call except Authorization2, so
            // every call fails with SecurityError.
            client.Token = "bad";
            Assert.False(client.ExportTableSync("Products", names, values).IsValid);
            Assert.Equal((int)CloudResultCode.SecurityError, client.LastError.ErrorCode);
            Assert.Equal("Invalid security token", client.LastError.ErrorMessage);
        }

        [Fact]
        public void Downloads()
        {
            var client = SignedIn(new SyvaBexCloudClient());
            // DataFile reads the same files from data/ that the server sends, so the downloads
            // must match them byte for byte.
            var product = StandIn.DataFile("Main/Shop/Product-1-0.png");
            var category = StandIn.DataFile("Main/Shop/Category-Fruit.png");
            var pdf = StandIn.DataFile("Main/Shop/Document-100.pdf");

            Assert.Equal(product, client.DownloadProductImageData("Main", "Shop", 1, 0));
            Assert.Equal(product, client.DownloadProductImageData(1, 0));
            Assert.Equal(category, client.DownloadCategoryImageData("Main", "Shop", "Fruit"));
            Assert.Equal(category, client.DownloadCategoryImageData("Fruit"));
            Assert.Equal(pdf, client.DownloadPDFData("Main", "Shop", 100));
            Assert.Equal(pdf, client.DownloadPDFData(100));
            Assert.True(client.LastError.IsNoError);

            // No file exists for document 999, so the server replies "E:1" with the file name in
            // the message.
            client.DownloadPDFData(999);
            Assert.Equal((int)CloudResultCode.UnknownError, client.LastError.ErrorCode);
            Assert.Equal("Document-999.pdf not found", client.LastError.ErrorMessage);
        }

        [Fact]
        public void EventsReportEachURLAndTheTextThatCameBack()
        {
            var client = SignedIn(new SyvaBexCloudClient());
            var urls = new List<string>();
            var data = new List<string>();
            client.URLEvent += (sender, e) => urls.Add(e.URL);
            client.DataEvent += (sender, e) => data.Add(e.UTF8Data);

            client.IsStationOnline("Branch");
            client.GetDatabases("Main");

            // securityToken always comes first in the query, and the filter is sent as name=value
            // pairs.
            Assert.Equal(new[]
            {
                SyvaBexCloudClient.URLBase + "IsStationOnline?securityToken=" + client.Token + "&station=Branch",
                SyvaBexCloudClient.URLBase + "Export?securityToken=" + client.Token + "&functionName=EnumDatabases&filter=Station=Main"
            }, urls);
            // DataEvent carries the reply text as it arrived, including the "#H" and "R" markers.
            Assert.Equal(new[] { "false", "#H\tDatabase(string)\nR\tShop\nR\tWarehouse\n" }, data);
        }
    }
}
