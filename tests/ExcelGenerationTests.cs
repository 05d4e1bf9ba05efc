/*
 * Tests the column rules of the Drainage Summary through private static methods of
 * ExcelGeneration, which it reaches by reflection because they are not public. It checks three
 * things: column letters step from Z to AA and from AZ to BA, cells are kept in column order when
 * added out of order, and summary formulas hold the expected sums and no leading equals sign.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace PelteNia.Tests
{
    // The Drainage Summary's column rules, through ExcelGeneration's private helpers.
    public class ExcelGenerationTests
    {
        /// <summary>
        /// Finds the method by its name and its number of arguments, so overloads with different
        /// counts can be told apart. Single throws if no method matches or if more than one does.
        /// </summary>
        static object Call(string name, params object[] args)
        {
            // The type is looked up in the assembly that defines CatalogCategoryItem, by its full
            // name.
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
            // Cells are added out of order. In plain string order AA5 would come before B5, so the
            // expected order shows that InsertCell compares columns by length first and then by
            // letter.
            foreach (string reference in new[] { "AA5", "B5", "Z5", "A5", "AB5" })
                Call("InsertCell", reference, new Cell { CellReference = reference }, row);

            Assert.Equal(new[] { "A5", "B5", "Z5", "AA5", "AB5" }, row.Elements<Cell>().Select(c => c.CellReference.Value));
        }

        [Fact]
        public void Sheet_and_final_summaries_store_formulas_without_an_equals_sign()
        {
            using (var document = SpreadsheetDocument.Create(new MemoryStream(), DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorksheetPart wsp = document.AddWorkbookPart().AddNewPart<WorksheetPart>();
                var columns = new Columns();
                var sd = new SheetData();
                wsp.Worksheet = new Worksheet(columns, sd);
                var sst = new SharedStringTable();
                Call("AddBlankRows", "H", 1U, sd, sst);

                // The second Drainage_n sheet: H is the remarks column, I the stop column.
                Call("FinishSheet", "H", "I", columns, sd, wsp, sst);
                Call("AddTotalsRow", "H", 3U, sd, wsp, sst);

                var formulas = sd.Descendants<Cell>().Where(c => c.CellFormula != null).ToDictionary(c => c.CellReference.Value, c => c.CellFormula.Text);
                Assert.Equal("SUM(G4:G55)", formulas["G56"]);
                Assert.Equal("SUM(Drainage_1!G4:G55, G4:G55)", formulas["G57"]);
            }
        }
    }
}
