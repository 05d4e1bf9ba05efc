using System;
using System.Linq;
using System.Reflection;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace PelteNia.Tests
{
    // The Drainage Summary's column rules, through ExcelGeneration's private helpers.
    public class ExcelGenerationTests
    {
        static object Call(string name, params object[] args)
        {
            Type excel = typeof(CatalogCategoryItem).Assembly.GetType("PelteNia.ExcelGeneration");
            MethodInfo method = excel.GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method.Invoke(null, args);
        }

        [Theory]
        [InlineData("G", "H")]
        [InlineData("Z", "AA")]
        [InlineData("AZ", "BA")]
        public void GetNextColumn_steps_one_and_two_letter_columns(string column, string next)
        {
            Assert.Equal(next, Call("GetNextColumn", column));
        }

        [Fact]
        public void InsertCell_keeps_a_rows_cells_in_column_order()
        {
            var row = new Row { RowIndex = 5U };
            foreach (string reference in new[] { "AA5", "B5", "Z5", "A5", "AB5" })
                Call("InsertCell", reference, new Cell { CellReference = reference }, row);

            Assert.Equal(new[] { "A5", "B5", "Z5", "AA5", "AB5" }, row.Elements<Cell>().Select(c => c.CellReference.Value));
        }
    }
}
