/*
 * Checks that the desktop client turns export replies from the local server into DataTables with
 * typed columns, named after the function.
 */
using System;
using System.Linq;
using System.Data;
using SyvaBex.Cloud.REST;
using SyvaBex.Cloud.REST.Desktop;
using Xunit;

namespace SyvaBex.Cloud.REST.Tests
{
    [Collection("StandIn")]
    public class DesktopServiceTests
    {
        [Fact]
        public void ExportsAsDataTables()
        {
            var client = ClientTests.SignedIn(new SyvaBexCloudDesktopClient());

            var products = client.ExportDataTableSync("Products", new[] { "Station", "Database" }, new[] { "Main", "Shop" });
            Assert.Equal(3, products.Rows.Count);
            // The column's type comes from its "(datetime)" tag in the header, so the cell holds a
            // DateTime rather than text.
            Assert.Equal(typeof(DateTime), products.Columns["Updated"].DataType);
            Assert.Equal(new DateTime(2026, 11, 4, 9, 15, 0), products.Rows[2]["Updated"]);
            var stations = client.ExportDataTableSync("EnumStations", (Parameter[])null);
            Assert.Equal("EnumStations", stations.TableName);
            Assert.Equal(2, stations.Rows.Count);

            var stock = client.GetFunction("Stock", true);
            stock.Parameters[0].SetValue(3);
            // The server keeps the rows whose ProductID column equals "3"; there is one, and its
            // cells come back as ints.
            var rows = client.CallExportFunctionSync(stock).Rows.Cast<DataRow>();
            Assert.Equal(new object[] { 3, 125 }, Assert.Single(rows).ItemArray);
        }
    }
}
