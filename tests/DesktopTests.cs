/*
 * Checks Table2DataTable on parsed text with no server: column types follow the header's types,
 * and an invalid table gives an empty DataTable that keeps its name.
 */
using System;
using SyvaBex.Cloud.REST;
using SyvaBex.Cloud.REST.Desktop;
using Xunit;

namespace SyvaBex.Cloud.REST.Tests
{
    public class DesktopTests
    {
        [Fact]
        public void Table2DataTableHasTypedColumnsAndTheRows()
        {
            var dt = SyvaBexCloudDesktopClient.Table2DataTable(Table.Parse("Fruit", TableTests.Data));

            Assert.Equal("Fruit", dt.TableName);
            Assert.Equal(5, dt.Columns.Count);
            Assert.Equal(typeof(DateTime), dt.Columns["Created"].DataType);
            Assert.Equal(typeof(decimal), dt.Columns["Price"].DataType);
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(1.25m, dt.Rows[0]["Price"]);
            // The Pear row has no Qty cell; the missing cell reads as the int default 0.
            Assert.Equal(0, dt.Rows[1]["Qty"]);
        }

        [Fact]
        public void InvalidTableGivesEmptyDataTableOfTheSameName()
        {
            var dt = SyvaBexCloudDesktopClient.Table2DataTable(Table.Parse("Bad", "not a table"));

            Assert.Equal("Bad", dt.TableName);
            Assert.Empty(dt.Columns);
            Assert.Empty(dt.Rows);
        }
    }
}
