/*
 * Checks Table.Parse and the members that read the result, using tab-separated text with a "#H"
 * header line of Name(type) columns followed by rows marked "R". It covers the inputs that make a
 * table invalid, typed cell values and the defaults of missing cells, FormatValue, and columns and
 * cells added after parsing.
 */
using System;
using SyvaBex.Cloud.REST;
using Xunit;

namespace SyvaBex.Cloud.REST.Tests
{
    public class TableTests
    {
        /// <summary>
        /// The Pear row has only two cells, so the tests also cover cells that are missing.
        /// </summary>
        internal const string Data =
            "#H\tName(string)\tCreated(datetime)\tQty(int)\tPrice(decimal)\tActive(bool)\n" +
            "R\tApple\t2026/01/02 03:04:05\t5\t1.25\tTrue\n" +
            "R\tPear\t2026/02/03 04:05:06\n";

        [Fact]
        public void ParseReadsColumnsAndRowsByIndexAndName()
        {
            var t = Table.Parse("Fruit", Data);

            Assert.True(t.IsValid);
            Assert.Equal("Fruit", t.Name);
            Assert.Equal(new[] { "Name", "Created", "Qty", "Price", "Active" }, t.ColumnNames);
            Assert.Equal(typeof(int), t.GetColumnByName("Qty").DataType);
            Assert.True(t.IsNumber("Qty"));
            Assert.True(t.IsNumber("Price"));
            Assert.False(t.IsNumber("Name"));
            Assert.Equal(2, t.Rows.Length);
            Assert.Equal(1, t.Rows[1].Index);
            Assert.Equal("Apple", t[0, 0].StringValue);
            Assert.Equal(5, t["Qty", 0].Value);
            Assert.Equal("Pear", t.Rows[1]["Name"].StringValue);
            // A missing cell's StringValue is empty, yet the row still has one cell for each of
            // the five columns.
            Assert.Equal("", t["Active", 1].StringValue);
            Assert.Equal(5, t.Rows[1].Cells.Length);
        }

        /// <summary>
        /// The cases are, in order: a wrong header marker, an unknown type, a column without a
        /// type, a header without columns, and a row with more cells than columns.
        /// </summary>
        [Theory]
        [InlineData("#X\tName(string)\nR\ta\n")]
        [InlineData("#H\tName(text)\nR\ta\n")]
        [InlineData("#H\tName\nR\ta\n")]
        [InlineData("#H\nR\ta\n")]
        [InlineData("#H\tName(string)\nR\ta\tb\n")]
        public void ParseOfBadInputIsInvalid(string data)
        {
            var t = Table.Parse("Bad", data);

            Assert.False(t.IsValid);
        }

        [Fact]
        public void CellsReadTypedValuesAndEmptyCellsTheirDefaults()
        {
            var t = Table.Parse("Fruit", Data);

            Assert.Equal(new object[] { "Apple", new DateTime(2026, 1, 2, 3, 4, 5), 5, 1.25m, true }, t.Rows[0].ItemArray);
            // Missing cells read as their type's default: 0, 0.00m and false.
            Assert.Equal(new object[] { "Pear", new DateTime(2026, 2, 3, 4, 5, 6), 0, 0.00m, false }, t.Rows[1].ItemArray);
            Assert.Equal("2026-01-02 03:04", t["Created", 0].FormatValue("yyyy-MM-dd HH:mm"));
            Assert.Equal("1.250", t["Price", 0].FormatValue("0.000"));
            // The int column keeps "5" under the format "0.00", and the string column ignores that
            // format, while date and decimal columns apply theirs.
            Assert.Equal("5", t["Qty", 0].FormatValue("0.00"));
            Assert.Equal("Apple", t["Name", 0].FormatValue("0.00"));
            Assert.Equal("True", t["Active", 0].FormatValue(null));
            // A row with no cells at all still reads DateTime.MinValue for a datetime column.
            Assert.Equal(DateTime.MinValue, Table.Parse("Short", "#H\tCreated(datetime)\nR\n")["Created", 0].Value);
        }

        [Fact]
        public void AddedColumnsAndCellsReadBackTyped()
        {
            var t = Table.Parse("Fruit", Data);
            Assert.Equal(5, t.Rows[0].ItemArray.Length);
            // Added columns go after the five parsed ones, so their values sit at ItemArray
            // indexes 5, 6 and 7.
            t.AddColumn("Count", "int");
            t.AddColumn("Paid", "bool");
            t.AddColumn("Rate", "decimal");
            foreach (var row in t.Rows)
            {
                row.AddCell("Count", 7);
                row.AddCell("Paid", true);
                row.AddCell("Rate", 0.5m);
            }

            Assert.Equal(8, t.Columns.Length);
            Assert.True(t.IsNumber("Count"));
            Assert.Equal(7, t.Rows[0]["Count"].Value);
            Assert.Equal(true, t.Rows[1]["Paid"].Value);
            Assert.Equal(0.5m, t["Rate", 1].Value);
            foreach (var row in t.Rows)
            {
                Assert.Equal(7, row.ItemArray[5]);
                Assert.Equal(true, row.ItemArray[6]);
                Assert.Equal(0.5m, row.ItemArray[7]);
            }
        }
    }
}
