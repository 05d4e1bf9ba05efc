/*
 * Writes two kinds of .xlsx workbooks with the Open XML SDK from the structure, pipe and catalog
 * lists held on App. ExportAnalysis lays out three flat sheets: structures, pipes and detected
 * issues. ExportDrainage builds a quantity table whose columns come from GetLocations and whose
 * rows come two per categorized structure, split into Drainage_N sheets that use rows 4–55. Both
 * paths share one shared-string table per workbook: InsertCellString deduplicates text into it,
 * InsertCell keeps cells ordered within a row, and GetColumnWidths reads the finished cells back
 * to size columns. For drainage sheets the order is fixed: headers, data rows, blank fill, summary
 * row, merges, then widths, with the totals row added only to the final sheet.
 */
namespace PelteNia
{
	using DocumentFormat.OpenXml;
	using DocumentFormat.OpenXml.Packaging;
	using DocumentFormat.OpenXml.Spreadsheet;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using X = DocumentFormat.OpenXml.Spreadsheet;

	/// <summary>
	/// Builds the two drainage workbooks from App.structureItems, App.pipeItems and the catalog
	/// categories. Most steps inside an export are wrapped in empty catches, so a failure in one
	/// leaves that part of the sheet unfinished; any other failure reaches the caller.
	/// </summary>
	internal static class ExcelGeneration
	{
		/// <summary>
		/// Shared-string index of the empty string, kept as text for CellValue. SetEmptyIndex must
		/// run against the current workbook's table before either InsertEmptyCellString overload,
		/// because both write this value without looking it up; AddBlankCells calls it first.
		/// </summary>
		private static string emptyIndex = string.Empty;
		/// <summary>
		/// Creates the workbook at excelPath with the sheets Structures, Pipes and Issues. Each
		/// sheet uses cell format 2 for its header row and 4 for data, and each is sized only after
		/// its rows are written, because GetColumnWidths measures the cells already in the sheet.
		/// Exceptions not swallowed by the helpers leave the using block, which disposes the
		/// document, and are rethrown unchanged.
		/// </summary>
		public static void ExportAnalysis(string excelPath)
		{
			try
			{
				using (var document = SpreadsheetDocument.Create(excelPath, SpreadsheetDocumentType.Workbook))
				{
					WorkbookPart workbookpart = document.AddWorkbookPart();
					workbookpart.Workbook = new Workbook();
					var workbook = workbookpart.Workbook;
					// One shared-string table serves all three sheets, so a text repeated anywhere
					// in the workbook is stored once.
					var sstpart = workbookpart.AddNewPart<SharedStringTablePart>();
					var sst = new SharedStringTable();
					sstpart.SharedStringTable = sst;

					WorksheetPart wsp = workbookpart.AddNewPart<WorksheetPart>();
					wsp.Worksheet = new Worksheet();

					// StyleIndex values point into the lists built below by position: font 0 is
					// regular and font 1 bold, border 0 has no sides and border 1 a thin line on
					// all four, and five cell formats follow. Format 2 is bold, bordered and
					// vertically centered, format 3 is bold and bordered with text rotated 90
					// degrees, and format 4 is regular and bordered.
					WorkbookStylesPart stylesPart = workbookpart.AddNewPart<WorkbookStylesPart>();
					// The Ignorable attribute names prefixes, so each of them is declared as a
					// namespace right after.
					Stylesheet stylesheet = new Stylesheet { MCAttributes = new MarkupCompatibilityAttributes { Ignorable = "x14ac x16r2 xr" } };
					stylesPart.Stylesheet = stylesheet;
					stylesheet.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
					stylesheet.AddNamespaceDeclaration("x14ac", "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac");
					stylesheet.AddNamespaceDeclaration("x16r2", "http://schemas.microsoft.com/office/spreadsheetml/2015/02/main");
					stylesheet.AddNamespaceDeclaration("xr", "http://schemas.microsoft.com/office/spreadsheetml/2014/revision");

					//cols
					X.Columns columns = new X.Columns();
					wsp.Worksheet.Append(columns);

					//sheetDat
					SheetData sd = new SheetData();
					wsp.Worksheet.Append(sd);

					//fonts
					X.Fonts fonts1 = new X.Fonts() { Count = 1U, KnownFonts = true };
					stylesheet.Append(fonts1);
					//0
					X.Font font1 = new X.Font();
					fonts1.Append(font1);
					font1.FontName = new X.FontName() { Val = "Arial" };
					font1.FontSize = new X.FontSize() { Val = 9D };
					//1
					font1 = new X.Font();
					fonts1.Append(font1);
					font1.FontName = new X.FontName() { Val = "Arial" };
					font1.FontSize = new X.FontSize() { Val = 9D };
					font1.Bold = new X.Bold();

					//fills
					X.Fills fills1 = new X.Fills() { Count = 1U };
					stylesheet.Append(fills1);
					X.Fill fill1 = new X.Fill();
					fills1.Append(fill1);

					//borders
					X.Borders borders1 = new X.Borders() { Count = 1U };
					stylesheet.Append(borders1);
					X.Border border1 = new X.Border();
					borders1.Append(border1);
					border1 = new X.Border();
					borders1.Append(border1);
					border1.TopBorder = new X.TopBorder { Style = X.BorderStyleValues.Thin };
					border1.LeftBorder = new X.LeftBorder { Style = X.BorderStyleValues.Thin };
					border1.RightBorder = new X.RightBorder { Style = X.BorderStyleValues.Thin };
					border1.BottomBorder = new X.BottomBorder { Style = X.BorderStyleValues.Thin };

					//cellFormats
					X.CellFormats cellFormats1 = new X.CellFormats() { Count = 1U };
					stylesheet.Append(cellFormats1);
					//0
					X.CellFormat cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 0U;
					cf.FillId = 0U;
					cf.BorderId = 0U;
					//1
					cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 1U;
					cf.FillId = 0U;
					cf.BorderId = 1U;
					//2
					cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 1U;
					cf.FillId = 0U;
					cf.BorderId = 1U;
					cf.Alignment = new X.Alignment() { Vertical = X.VerticalAlignmentValues.Center };
					//3
					cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 1U;
					cf.FillId = 0U;
					cf.BorderId = 1U;
					cf.Alignment = new X.Alignment() { TextRotation = 90U };
					//4
					cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 0U;
					cf.FillId = 0U;
					cf.BorderId = 1U;

					// Each Sheet ties a name and SheetId to its worksheet part through the
					// relationship id returned by GetIdOfPart.
					Sheets sheets = workbook.AppendChild<Sheets>(new Sheets());
					X.Sheet sheet = new X.Sheet();
					sheet.Id = workbookpart.GetIdOfPart(wsp);
					sheet.SheetId = 1U;
					sheet.Name = "Structures";
					sheets.Append(sheet);

					// Row 1 is the header row at 20 points; CustomHeight makes that height take
					// effect.
					X.Row row = new X.Row();
					row.RowIndex = 1U;
					sd.Append(row);
					row.Height = 20;
					row.CustomHeight = true;
					InsertCellString("A1", "Name", row, 2U, sst);
					InsertCellString("B1", "Station", row, 2U, sst);
					InsertCellString("C1", "Side", row, 2U, sst);
					InsertCellString("D1", "Part Description", row, 2U, sst);
					InsertCellString("E1", "Part Size Name", row, 2U, sst);

					// Data rows start at 2 and rise by one per structure, so each reference is a
					// column letter plus lCur, e.g. "A2", "B2".
					uint lCur = 2U;
					foreach (var p in App.structureItems)
					{
						row = new X.Row();
						row.RowIndex = lCur;
						sd.Append(row);
						InsertCellString("A" + lCur, p.name, row, 4U, sst);
						InsertCellString("B" + lCur, p.station, row, 4U, sst);
						// side is a bool: true prints Right, false prints Left.
						InsertCellString("C" + lCur, p.side ? "Right" : "Left", row, 4U, sst);
						InsertCellString("D" + lCur, p.partDescription, row, 4U, sst);
						InsertCellString("E" + lCur, p.partSizeName, row, 4U, sst);
						lCur++;
					}
					// Measures columns A to E from row 1 on, which also creates their Column
					// entries with Min set to the 1-based position; the loop then reads each width
					// back by Min - 1, e.g. Min 3 (column C) takes widths[2].
					List<double> widths = GetColumnWidths("A", "E", 1, columns, wsp, sst);
					foreach (X.Column col in columns)
					{
						col.Width = widths[int.Parse(col.Min) - 1];
					}

					// The Pipes sheet repeats the Structures steps with a new part, Columns and
					// SheetData, so the variables are reassigned and the earlier sheet stays as
					// built.
					wsp = workbookpart.AddNewPart<WorksheetPart>();
					wsp.Worksheet = new Worksheet();
					columns = new X.Columns();
					wsp.Worksheet.Append(columns);
					sd = new SheetData();
					wsp.Worksheet.Append(sd);
					sheet = new X.Sheet();
					sheet.Id = workbookpart.GetIdOfPart(wsp);
					sheet.SheetId = 2U;
					sheet.Name = "Pipes";
					sheets.Append(sheet);

					row = new X.Row();
					row.RowIndex = 1U;
					sd.Append(row);
					row.Height = 20;
					row.CustomHeight = true;
					InsertCellString("A1", "Name", row, 2U, sst);
					InsertCellString("B1", "Shape", row, 2U, sst);
					InsertCellString("C1", "Diameter", row, 2U, sst);
					InsertCellString("D1", "Length", row, 2U, sst);
					InsertCellString("E1", "Type", row, 2U, sst);

					lCur = 2U;
					foreach (var p in App.pipeItems)
					{
						row = new X.Row();
						row.RowIndex = lCur;
						sd.Append(row);
						InsertCellString("A" + lCur, p.name, row, 4U, sst);
						// Only round pipes are told apart; every other shape is written as Other.
						InsertCellString("B" + lCur, p.isRound ? "Round" : "Other", row, 4U, sst);
						// Diameter and length go in as number cells; a double is rounded to a
						// whole number by the "F0" format, e.g. 17.6 becomes 18.
						InsertCellNumber("C" + lCur, p.diameter, row);
						InsertCellNumber("D" + lCur, p.length, row);
						InsertCellString("E" + lCur, p.partSizeName, row, 4U, sst);
						lCur++;
					}
					widths = GetColumnWidths("A", "E", 1, columns, wsp, sst);
					foreach (X.Column col in columns)
					{
						col.Width = widths[int.Parse(col.Min) - 1];
					}

					wsp = workbookpart.AddNewPart<WorksheetPart>();
					wsp.Worksheet = new Worksheet();
					columns = new X.Columns();
					wsp.Worksheet.Append(columns);
					sd = new SheetData();
					wsp.Worksheet.Append(sd);
					sheet = new X.Sheet();
					sheet.Id = workbookpart.GetIdOfPart(wsp);
					sheet.SheetId = 3U;
					sheet.Name = "Issues";
					sheets.Append(sheet);

					row = new X.Row();
					row.RowIndex = 1U;
					sd.Append(row);
					row.Height = 20;
					row.CustomHeight = true;
					InsertCellString("A1", "Issue", row, 2U, sst);
					InsertCellString("B1", "Item", row, 2U, sst);
					InsertCellString("C1", "Description", row, 2U, sst);

					// The detectors append in this order, which is the order of the rows: missing
					// pipe ends, structures without pipes, uncategorized structures, duplicate
					// structure names, duplicate pipe names. Each catches its own exception, so
					// one that throws stops adding rows at that point without affecting the
					// others.
					List<IssueRow> issueRows = new List<IssueRow>();

					GetUnattachedPipes(issueRows);
					GetUnattachedStructures(issueRows);
					GetUncatagorizedStructures(issueRows);
					GetDuplicateStructures(issueRows);
					GetDuplicatePipes(issueRows);

					lCur = 2U;
					foreach (IssueRow issueRow in issueRows)
					{
						row = new X.Row();
						row.RowIndex = lCur;
						sd.Append(row);
						InsertCellString("A" + lCur, issueRow.Issue, row, 4U, sst);
						InsertCellString("B" + lCur, issueRow.Item, row, 4U, sst);
						InsertCellString("C" + lCur, issueRow.Description, row, 4U, sst);
						lCur++;
					}
					// Issues has three columns, so widths are measured for A to C only.
					widths = GetColumnWidths("A", "C", 1, columns, wsp, sst);
					foreach (X.Column col in columns)
					{
						col.Width = widths[int.Parse(col.Min) - 1];
					}

					// Save writes the workbook part before the using block disposes the package.
					workbookpart.Workbook.Save();
				}
			}
			catch { throw; }
		}

		/// <summary>
		/// Adds a row for each pipe end whose structure name equals string.Empty, so a pipe with
		/// neither end attached gives two rows, start first. A null name does not equal
		/// string.Empty and gives no row.
		/// </summary>
		private static void GetUnattachedPipes(List<IssueRow> issueRows)
		{
			try
			{
				foreach (var pipeI in App.pipeItems)
				{
					if (pipeI.structureStartName == string.Empty)
					{
						IssueRow issueRow = new IssueRow();
						issueRow.Issue = "Missing Start Structure";
						issueRow.Item = pipeI.name;
						issueRow.Description = "The start of the pipe is not attached to a structure.";
						issueRows.Add(issueRow);
					}
					if (pipeI.structureEndName == string.Empty)
					{
						IssueRow issueRow = new IssueRow();
						issueRow.Issue = "Missing End Structure";
						issueRow.Item = pipeI.name;
						issueRow.Description = "The end of the pipe is not attached to a structure.";
						issueRows.Add(issueRow);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Reports each structure that no pipe names as its start or end. The lookup scans every
		/// pipe for each structure, so the work grows with structures times pipes.
		/// </summary>
		private static void GetUnattachedStructures(List<IssueRow> issueRows)
		{
			try
			{
				foreach (var si in App.structureItems)
				{
					if (App.pipeItems.Any(a => a.structureStartName == si.name || a.structureEndName == si.name))
						continue;
					IssueRow issueRow = new IssueRow();
					issueRow.Issue = "Missing Pipe";
					issueRow.Item = si.name;
					issueRow.Description = "The structure is not attached to a pipe.";
					issueRows.Add(issueRow);
				}
			}
			catch { }
		}

		/// <summary>
		/// Reports each structure whose found flag is false; ExportDrainage leaves these structures
		/// out of its quantity sheets.
		/// </summary>
		private static void GetUncatagorizedStructures(List<IssueRow> issueRows)
		{
			try
			{
				foreach (var si in App.structureItems.Where(a => !a.found))
				{
					IssueRow issueRow = new IssueRow();
					issueRow.Issue = "Uncatagorized Structure";
					issueRow.Item = si.name;
					issueRow.Description = "The structure was not found in the \"Settings.xml\" catagory list.";
					issueRows.Add(issueRow);
				}
			}
			catch { }
		}

		/// <summary>
		/// Collects each structure name that occurs more than once, in first-seen order, and emits
		/// one row per name however often it repeats: names A, B, A, A give a single row for A.
		/// Every name is counted against the whole list, so the work is quadratic in the number of
		/// structures.
		/// </summary>
		private static void GetDuplicateStructures(List<IssueRow> issueRows)
		{
			try
			{
				List<string> nameList = new List<string>();
				foreach (var si in App.structureItems)
				{
					if (App.structureItems.Count(a => a.name == si.name) == 1)
						continue;
					else if (!nameList.Contains(si.name)) nameList.Add(si.name);
				}
				foreach (string name in nameList)
				{
					IssueRow issueRow = new IssueRow();
					issueRow.Issue = "Duplicate Structure";
					issueRow.Item = name;
					issueRow.Description = "Multiple structures have the same name.";
					issueRows.Add(issueRow);
				}
			}
			catch { }
		}
		/// <summary>
		/// Same steps as GetDuplicateStructures, applied to pipe names.
		/// </summary>
		private static void GetDuplicatePipes(List<IssueRow> issueRows)
		{
			try
			{
				List<string> nameList = new List<string>();
				foreach (var pi in App.pipeItems)
				{
					if (App.pipeItems.Count(a => a.name == pi.name) == 1)
						continue;
					else if (!nameList.Contains(pi.name)) nameList.Add(pi.name);
				}
				foreach (string name in nameList)
				{
					IssueRow issueRow = new IssueRow();
					issueRow.Issue = "Duplicate Pipe";
					issueRow.Item = name;
					issueRow.Description = "Multiple pipes have the same name.";
					issueRows.Add(issueRow);
				}
			}
			catch { }
		}

		/// <summary>
		/// Holder for one Issues sheet row: the issue title, the item's name and a fixed
		/// description.
		/// </summary>
		public class IssueRow
		{
			public string Issue { get; set; }
			public string Item { get; set; }
			public string Description { get; set; }
		}

		/// <summary>
		/// Returns the zero-based position of text in the shared-string table, as a string, by a
		/// linear scan that compares InnerText. If the text is absent it is appended, and the index
		/// equals the number of items scanned, e.g. a table of 3 items returns "3". Any exception
		/// yields "0".
		/// </summary>
		private static string InsertString(string text, SharedStringTable sst)
		{
			try
			{
				int index = 0;
				foreach (SharedStringItem item in sst.Elements<SharedStringItem>())
				{
					if (item.InnerText == text)
					{
						return index.ToString();
					}
					index++;
				}
				sst.Append(new SharedStringItem(new Text(text)));
				return index.ToString();
			}
			catch { }
			return "0";
		}

		/// <summary>
		/// Builds a shared-string cell whose value is the index from InsertString and places it in
		/// column order. Failures are swallowed, so the cell is simply absent from the row.
		/// </summary>
		private static void InsertCellString(string cellReference, string text, X.Row row, uint styleIndex, SharedStringTable sst)
		{
			try
			{
				var cell = new Cell()
				{
					CellReference = cellReference,
					DataType = CellValues.SharedString,
					CellValue = new CellValue(InsertString(text, sst)),
					StyleIndex = styleIndex
				};
				InsertCell(cellReference, cell, row);
			}
			catch { }

		}
		/// <summary>
		/// Looks up, or appends, the empty string in sst and stores its index for the
		/// InsertEmptyCellString overloads.
		/// </summary>
		public static void SetEmptyIndex(SharedStringTable sst)
		{
			emptyIndex = InsertString(string.Empty, sst);
		}

		/// <summary>
		/// Adds an empty-text cell through InsertCell and returns it so the caller can chain later
		/// cells after it; returns null if anything throws.
		/// </summary>
		private static Cell InsertEmptyCellString(string cellReference, X.Row row, uint styleIndex, SharedStringTable sst)
		{
			try
			{
				var cell = new Cell()
				{
					CellReference = cellReference,
					DataType = CellValues.SharedString,
					CellValue = new CellValue(emptyIndex),
					StyleIndex = styleIndex
				};
				InsertCell(cellReference, cell, row);
				return cell;
			}
			catch { }
			return null;
		}
		/// <summary>
		/// Works like the overload above but places the new cell directly after cellPast instead of
		/// searching the row. This depends on the caller walking columns left to right, so that
		/// cellPast is the cell immediately before the new one.
		/// </summary>
		private static Cell InsertEmptyCellString(string cellReference, X.Row row, Cell cellPast, uint styleIndex, SharedStringTable sst)
		{
			try
			{
				var cell = new Cell()
				{
					CellReference = cellReference,
					DataType = CellValues.SharedString,
					CellValue = new CellValue(emptyIndex),
					StyleIndex = styleIndex
				};
				row.InsertAfter(cell, cellPast);
				return cell;
			}
			catch { }
			return null;
		}
		/// <summary>
		/// "F0" rounds to a whole number, e.g. 2.3 is written as "2".
		/// </summary>
		private static void InsertCellNumber(string cellReference, double value, X.Row row)
		{
			InsertCellNumber(cellReference, value.ToString("F0"), row);
		}

		private static void InsertCellNumber(string cellReference, int value, X.Row row)
		{
			InsertCellNumber(cellReference, value.ToString(), row);
		}

		/// <summary>
		/// Writes value unchanged into a numeric cell with format 4, so the string must already be
		/// a number the spreadsheet can read, as with the barrels text passed by ExportDrainage.
		/// </summary>
		private static void InsertCellNumber(string cellReference, string value, X.Row row)
		{
			try
			{
				var cell = new Cell()
				{
					CellReference = cellReference,
					DataType = CellValues.Number,
					CellValue = new CellValue(value),
					StyleIndex = 4U
				};
				InsertCell(cellReference, cell, row);
			}
			catch { }
		}

		/// <summary>
		/// Formula cells carry only the formula and no cached value; GetColumnWidths measures them
		/// as empty text.
		/// </summary>
		private static void InsertCellFormula(string cellReference, string formula, X.Row row)
		{
			try
			{
				var cell = new Cell()
				{
					CellReference = cellReference,
					DataType = CellValues.Number,
					StyleIndex = 4U,
					CellFormula = new CellFormula(formula)
				};
				InsertCell(cellReference, cell, row);
			}
			catch { }
		}

		/// <summary>
		/// Keeps cells in column order within one row by inserting before the first existing cell
		/// whose reference sorts after the new one. Within a row the digits match, so a shorter
		/// reference has fewer column letters: length is compared first, and text, ignoring case,
		/// only for equal lengths. "Z5" goes before "AA5" because 2 &lt; 3, and "C5" goes before
		/// "D5" by text. With no later cell, the new cell is appended.
		/// </summary>
		private static void InsertCell(string cellReference, Cell cell, X.Row row)
		{
			Cell refCell = null;
			foreach (Cell _cell in row.Elements<Cell>())
			{
				if (_cell.CellReference.Value.Length == cellReference.Length)
				{
					if (string.Compare(_cell.CellReference.Value, cellReference, true) > 0)
					{
						refCell = _cell;
						break;
					}
				}
				else if (_cell.CellReference.Value.Length > cellReference.Length)
				{
					refCell = _cell;
					break;
				}
			}
			if (refCell != null)
				row.InsertBefore(cell, refCell);
			else
				row.Append(cell);
		}

		/// <summary>
		/// Maps column keys to letters for the drainage sheets, starting at G and moving right with
		/// GetNextColumn. Each pipe diameter gets a round column and an other column, each tertiary
		/// filter of a non-end category gets one, each end category gets one per diameter, and six
		/// fixed columns end with remarks. Group keys point at the first column of their span. With
		/// diameters "15" and "18": roundDiameter15 is G, roundDiameter18 H, otherDiameter15 I,
		/// otherDiameter18 J, and the next group starts at K.
		/// </summary>
		private static Dictionary<string, string> GetLocations()
		{
			try
			{
				Dictionary<string, string> l = new Dictionary<string, string>();
				string curCol = "G";
				// diameter and roundDiameter both name G, the first pipe column, where the row-1
				// and row-2 headings go.
				l.Add("diameter", "G");
				l.Add("roundDiameter", curCol);
				foreach (string diameter in App.pipeDiameters)
				{
					l.Add("roundDiameter" + diameter, curCol);
					curCol = GetNextColumn(curCol);
				}
				l.Add("otherDiameter", curCol);
				foreach (string diameter in App.pipeDiameters)
				{
					l.Add("otherDiameter" + diameter, curCol);
					curCol = GetNextColumn(curCol);
				}
				// Only a tertiary advances the column, so a category's header key and each
				// secondary's key share the column of the first tertiary beneath them.
				foreach (CatalogCategoryItem catalogCategoryItem in App.catalogCategoryItems.Where(a => !a.end))
				{
					l.Add(catalogCategoryItem.header, curCol);
					foreach (CatalogFilterSecondary catalogFilterSecondary in catalogCategoryItem.catalogFilterSecondary)
					{
						l.Add(catalogCategoryItem.header + "|" + catalogFilterSecondary.header, curCol);
						foreach (CatalogFilterTertiary catalogFilterTertiary in catalogFilterSecondary.catalogFilterTertiary)
						{
							l.Add(catalogCategoryItem.header + "|" + catalogFilterSecondary.header + "|" + catalogFilterTertiary.header, curCol);
							curCol = GetNextColumn(curCol);
						}
					}
				}
				// End categories come after all non-end ones, whatever their order in the catalog
				// list.
				foreach (CatalogCategoryItem catalogCategoryItem in App.catalogCategoryItems.Where(a => a.end))
				{
					l.Add(catalogCategoryItem.header, curCol);
					foreach (string diameter in App.pipeDiameters)
					{
						l.Add(catalogCategoryItem.header + "|" + diameter, curCol);
						curCol = GetNextColumn(curCol);
					}
				}
				// Sod, the two concrete classes, steel and riprap take one column each; remarks
				// takes the next one and nothing advances past it, so it is the last column.
				l.Add("sod", curCol);
				curCol = GetNextColumn(curCol);
				l.Add("concrete1", curCol);
				curCol = GetNextColumn(curCol);
				l.Add("concrete2", curCol);
				curCol = GetNextColumn(curCol);
				l.Add("steel", curCol);
				curCol = GetNextColumn(curCol);
				l.Add("riprap", curCol);
				curCol = GetNextColumn(curCol);
				l.Add("remarks", curCol);
				return l;
			}
			catch { }
			return new Dictionary<string, string>();
		}

		/// <summary>
		/// Returns the column after oldColumn for one- or two-letter columns: "G" gives "H", "Z"
		/// gives "AA", "AZ" gives "BA". The character '0' marks that there is no first letter yet.
		/// An empty input throws inside and returns an empty string.
		/// </summary>
		private static string GetNextColumn(string oldColumn)
		{
			try
			{
				char firstLetter = '0';
				char secondLetter = '0';
				if (oldColumn.Length == 1)
					secondLetter = oldColumn[0];
				else
				{
					firstLetter = oldColumn[0];
					secondLetter = oldColumn[1];
				}

				if (secondLetter != 'Z')
				{
					secondLetter++;
				}
				else
				{
					secondLetter = 'A';
					if (firstLetter == '0')
						firstLetter = 'A';
					else
						firstLetter++;
				}

				if (firstLetter == '0')
					return secondLetter.ToString();

				return firstLetter.ToString() + secondLetter.ToString();
			}
			catch { }
			return string.Empty;
		}

		/// <summary>
		/// Overload for sheets without merges: an empty MergeCells means no cell is skipped.
		/// </summary>
		private static List<double> GetColumnWidths(string startCol, string endCol, int starRow, X.Columns columns, WorksheetPart wsp, SharedStringTable sst)
		{
			MergeCells mergeCells = new MergeCells();
			return GetColumnWidths(startCol, endCol, starRow, columns, mergeCells, wsp, sst);
		}

		/// <summary>
		/// Appends one Column per letter from startCol through endCol, numbered from 1 with a
		/// starting width of 5, and returns matching widths in the same order. Each cell from row
		/// starRow on contributes its text width and the widest wins; a column with no measured
		/// cell keeps 0. Cells that begin a merge are left out so merged header text does not widen
		/// a single column. Returns null if anything throws.
		/// </summary>
		private static List<double> GetColumnWidths(string startCol, string endCol, int starRow, X.Columns columns, MergeCells mergeCells, WorksheetPart wsp, SharedStringTable sst)
		{
			try
			{
				List<double> widths = new List<double>();
				// lastCol is one past endCol, so the loops include endCol.
				string lastCol = GetNextColumn(endCol);

				uint curCol = 1U;
				for (string col = startCol; col != lastCol; col = GetNextColumn(col))
				{
					columns.Append(new X.Column { Min = curCol, Max = curCol, Width = 5, CustomWidth = true });
					widths.Add(0);
					curCol++;
				}

				foreach (var rowCur in wsp.Worksheet.GetFirstChild<SheetData>().Elements<X.Row>())
				{
					if (rowCur.RowIndex < starRow)
						continue;

					int row = 0;
					for (string col = startCol; col != lastCol; col = GetNextColumn(col))
					{
						var cell = rowCur.Elements<Cell>().FirstOrDefault(a => a.CellReference == col + rowCur.RowIndex);
						if (cell != null)
						{
							if (!mergeCells.Elements<MergeCell>().Any(a => a.Reference.Value.StartsWith(col + rowCur.RowIndex)))
							{
								string cellText = string.Empty;
								// Cells with no DataType, and formula cells, count as empty text;
								// a shared-string cell's InnerText is its index into sst.
								if (cell.DataType == null || cell.CellFormula != null)
									cellText = string.Empty;
								else if (cell.DataType.Value == CellValues.SharedString)
									cellText = sst.ElementAt(int.Parse(cell.InnerText)).InnerText;
								else
									cellText = cell.InnerText;

								// Width in character units, (length × 7 + 15) / 7, cut down to a
								// multiple of 1/256. For 10 characters: 85 / 7 ≈ 12.1429, × 256 ≈
								// 3108.57, truncated to 3108, / 256 = 12.140625. Empty text gives
								// 2.140625.
								double textWidth = Math.Truncate((cellText.Length * 7D + 15) / 7 * 256) / 256;
								if (widths[row] < textWidth)
									widths[row] = textWidth;
							}
						}
						// row counts columns, not rows: it is the position in widths of the
						// current column.
						row++;
					}
				}
				return widths;
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Creates the quantity workbook at excelPath. Only structures with found set are written,
		/// each as a pair of rows from row 4. The pair that pushes the next free row past 54
		/// finishes the sheet and starts a new Drainage_N sheet, so each sheet holds up to 26
		/// structures in rows 4–55. The last sheet is padded to row 55, finished and given totals
		/// row 57. A key missing from the location map, such as a pipe diameter absent from
		/// App.pipeDiameters, throws here and reaches the caller.
		/// </summary>
		public static void ExportDrainage(string excelPath)
		{
			try
			{
				using (var document = SpreadsheetDocument.Create(excelPath, SpreadsheetDocumentType.Workbook))
				{
					WorkbookPart workbookpart = document.AddWorkbookPart();
					workbookpart.Workbook = new Workbook();
					var workbook = workbookpart.Workbook;
					var sstpart = workbookpart.AddNewPart<SharedStringTablePart>();
					var sst = new SharedStringTable();
					sstpart.SharedStringTable = sst;

					// This style table matches ExportAnalysis, so formats 2, 3 and 4 mean the same
					// here; only the font name differs.
					WorkbookStylesPart stylesPart = workbookpart.AddNewPart<WorkbookStylesPart>();
					Stylesheet stylesheet = new Stylesheet { MCAttributes = new MarkupCompatibilityAttributes { Ignorable = "x14ac x16r2 xr" } };
					stylesPart.Stylesheet = stylesheet;
					stylesheet.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
					stylesheet.AddNamespaceDeclaration("x14ac", "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac");
					stylesheet.AddNamespaceDeclaration("x16r2", "http://schemas.microsoft.com/office/spreadsheetml/2015/02/main");
					stylesheet.AddNamespaceDeclaration("xr", "http://schemas.microsoft.com/office/spreadsheetml/2014/revision");

					// Sheets is added before any worksheet because AddDrainageSheet appends a
					// Sheet to it for each page.
					Sheets sheets = workbook.AppendChild<Sheets>(new Sheets());

					//fonts
					X.Fonts fonts1 = new X.Fonts() { Count = 1U, KnownFonts = true };
					stylesheet.Append(fonts1);
					//0
					X.Font font1 = new X.Font();
					fonts1.Append(font1);
					font1.FontName = new X.FontName() { Val = "PELTELIN Mono Bold" };
					font1.FontSize = new X.FontSize() { Val = 9D };
					//1
					font1 = new X.Font();
					fonts1.Append(font1);
					font1.FontName = new X.FontName() { Val = "PELTELIN Mono Bold" };
					font1.FontSize = new X.FontSize() { Val = 9D };
					font1.Bold = new X.Bold();

					//fills
					X.Fills fills1 = new X.Fills() { Count = 1U };
					stylesheet.Append(fills1);
					X.Fill fill1 = new X.Fill();
					fills1.Append(fill1);

					//borders
					X.Borders borders1 = new X.Borders() { Count = 1U };
					stylesheet.Append(borders1);
					X.Border border1 = new X.Border();
					borders1.Append(border1);
					border1 = new X.Border();
					borders1.Append(border1);
					border1.TopBorder = new X.TopBorder { Style = X.BorderStyleValues.Thin };
					border1.LeftBorder = new X.LeftBorder { Style = X.BorderStyleValues.Thin };
					border1.RightBorder = new X.RightBorder { Style = X.BorderStyleValues.Thin };
					border1.BottomBorder = new X.BottomBorder { Style = X.BorderStyleValues.Thin };

					//cellFormats
					X.CellFormats cellFormats1 = new X.CellFormats() { Count = 1U };
					stylesheet.Append(cellFormats1);
					//0
					X.CellFormat cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 0U;
					cf.FillId = 0U;
					cf.BorderId = 0U;
					//1
					cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 1U;
					cf.FillId = 0U;
					cf.BorderId = 1U;
					//2
					cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 1U;
					cf.FillId = 0U;
					cf.BorderId = 1U;
					cf.Alignment = new X.Alignment() { Vertical = X.VerticalAlignmentValues.Center };
					//3
					cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 1U;
					cf.FillId = 0U;
					cf.BorderId = 1U;
					cf.Alignment = new X.Alignment() { TextRotation = 90U };
					//4
					cf = new X.CellFormat();
					cellFormats1.Append(cf);
					cf.NumberFormatId = 0U;
					cf.FontId = 0U;
					cf.FillId = 0U;
					cf.BorderId = 1U;

					// lastCol is the remarks column and stopCol the column after it. Loops that
					// run to lastCol leave remarks to be written separately, while loops that run
					// to stopCol include it.
					Dictionary<string, string> locations = GetLocations();
					string lastCol = locations["remarks"];
					string stopCol = GetNextColumn(lastCol);
					uint sheetId = 1U;

					X.Columns columns;
					SheetData sd;
					// Once incremented, sheetId is one past the newest sheet; AddTotalsRow relies
					// on this to count earlier sheets.
					WorksheetPart wsp = AddDrainageSheet(workbookpart, sheets, sheetId, locations, sst, out columns, out sd);
					sheetId++;

					// Rows 1–3 hold headers, so data starts at 4.
					uint rowIndex = 4U;
					foreach (var si in App.structureItems.Where(a => a.found))
					{
						// Only pipes that start at this structure are counted into its row.
						List<PipeItem> pipes = App.pipeItems.Where(a => a.structureStartName == si.name).ToList();
						string description = si.description;
						// The diameter comes from the first pipe starting at the structure. If
						// there is none, it comes from a pipe ending there. If neither exists it
						// stays 0, and no diameter column is counted.
						double diameter = 0;
						if (pipes.Count > 0)
							diameter = pipes[0].diameter;
						else
						{
							PipeItem endPipe = App.pipeItems.FirstOrDefault(a => a.structureEndName == si.name);
							if (endPipe != null)
								diameter = endPipe.diameter;
						}

						X.Row row = new X.Row() { RowIndex = rowIndex };
						sd.Append(row);
						// Each structure writes a row marked "P" with its data, then a row marked
						// "F" that is empty apart from that mark.
						InsertCellString("A" + rowIndex, "P", row, 4U, sst);
						InsertCellString("B" + rowIndex, si.name, row, 4U, sst);
						InsertCellString("C" + rowIndex, si.station, row, 4U, sst);
						// side true prints RT, false LT.
						InsertCellString("D" + rowIndex, si.side ? "RT" : "LT", row, 4U, sst);
						// barrels is text written unchanged as a number cell and skipped when
						// empty.
						if (si.barrels != string.Empty)
							InsertCellNumber("F" + rowIndex, si.barrels, row);

						// Lengths of starting pipes with the same shape and diameter are summed
						// into one cell, keyed by the full cell reference: two round pipes of
						// diameter 18 with lengths 30 and 12 give 42 in the roundDiameter18
						// column. The key uses the double diameter's default text, so 18.0 yields
						// "roundDiameter18", which must match an entry of App.pipeDiameters
						// exactly.
						Dictionary<string, int> lengths = new Dictionary<string, int>();
						foreach (PipeItem pipe in pipes)
						{
							string key = pipe.isRound ? "roundDiameter" : "otherDiameter";
							key = key + pipe.diameter;
							key = locations[key] + rowIndex;
							if (lengths.ContainsKey(key))
								lengths[key] += pipe.length;
							else
								lengths.Add(key, pipe.length);
							// The description gains ", PIPE" once per starting pipe, e.g. two
							// pipes turn X into "X, PIPE, PIPE".
							description += ", PIPE";
						}
						foreach (var kvp in lengths)
						{
							InsertCellNumber(kvp.Key, kvp.Value, row);
						}

						// A non-end structure puts a count of 1 in one category column: the
						// header's when secondary is empty, else the secondary's when tertiary is
						// empty, else the tertiary's.
						if (!si.end)
						{
							if (si.secondary == string.Empty)
								InsertCellNumber(locations[si.header] + rowIndex, 1, row);
							else if (si.tertiary == string.Empty)
								InsertCellNumber(locations[si.header + "|" + si.secondary] + rowIndex, 1, row);
							else
								InsertCellNumber(locations[si.header + "|" + si.secondary + "|" + si.tertiary] + rowIndex, 1, row);
						}
						else
						{
							// An end structure puts 1 in its category column for the diameter
							// found above. It writes cy, sy and lb into the columns named by
							// cyType, syType and lbType, which must be keys of the location map.
							// Zero amounts and empty types are skipped.
							if (diameter != 0)
								InsertCellNumber(locations[si.header + "|" + diameter] + rowIndex, 1, row);
							if (si.cyType != string.Empty && si.cy != 0)
								InsertCellNumber(locations[si.cyType] + rowIndex, si.cy, row);
							if (si.syType != string.Empty && si.sy != 0)
								InsertCellNumber(locations[si.syType] + rowIndex, si.sy, row);
							if (si.lbType != string.Empty && si.lb != 0)
								InsertCellNumber(locations[si.lbType] + rowIndex, si.lb, row);
						}
						// The description is written after the pipe loop so it includes the
						// appended PIPE text; remarks receives the alignment.
						InsertCellString("E" + rowIndex, description, row, 4U, sst);
						InsertCellString(lastCol + rowIndex, si.alignment, row, 4U, sst);
						rowIndex++;

						row = new X.Row() { RowIndex = rowIndex };
						sd.Append(row);
						InsertCellString("A" + rowIndex, "F", row, 4U, sst);
						// Fills B up to remarks with empty text, then remarks itself, so the F row
						// has bordered cells across the whole table.
						for (string col = "B"; col != lastCol; col = GetNextColumn(col))
						{
							InsertCellString(col + rowIndex, string.Empty, row, 4U, sst);
						}
						InsertCellString(lastCol + rowIndex, string.Empty, row, 4U, sst);
						rowIndex++;

						// A pair always ends on an odd row, so rowIndex is even here; 56 is the
						// first value past 54 and is reached after the 26th pair on a sheet.
						if (rowIndex > 54U)
						{
							// The full sheet gets its summary row 56, blank fill, merges and
							// widths before the next sheet starts; AddDrainageSheet writes the new
							// sheet's headers.
							FinishSheet(lastCol, stopCol, columns, sd, wsp, sst);
							wsp = AddDrainageSheet(workbookpart, sheets, sheetId, locations, sst, out columns, out sd);
							sheetId++;
							rowIndex = 4U;
						}
					}

					// The last sheet is padded with empty rows from rowIndex to 55, so
					// AddBlankCells and the summary formulas see a full grid. If the last
					// structure filled a sheet exactly, this sheet holds only headers and blank
					// rows.
					AddBlankRows(lastCol, rowIndex, sd, sst);
					FinishSheet(lastCol, stopCol, columns, sd, wsp, sst);
					// Totals go on the last sheet only, after FinishSheet, so that sheet's
					// MergeCells already exists.
					AddTotalsRow(lastCol, sheetId, sd, wsp, sst);

					workbookpart.Workbook.Save();
				}
			}
			catch { throw; }
		}

		/// <summary>
		/// Starts the worksheet Drainage_sheetId with its columns, its sheet data and the three
		/// header rows.
		/// </summary>
		private static WorksheetPart AddDrainageSheet(WorkbookPart workbookpart, Sheets sheets, uint sheetId, Dictionary<string, string> locations, SharedStringTable sst, out X.Columns columns, out SheetData sd)
		{
			WorksheetPart wsp = workbookpart.AddNewPart<WorksheetPart>();
			wsp.Worksheet = new Worksheet();
			columns = new X.Columns();
			wsp.Worksheet.Append(columns);
			sd = new SheetData();
			wsp.Worksheet.Append(sd);
			X.Sheet sheet = new X.Sheet();
			sheet.Id = workbookpart.GetIdOfPart(wsp);
			sheet.SheetId = sheetId;
			sheet.Name = "Drainage_" + sheetId;
			sheets.Append(sheet);
			AddHeaders(locations, sd, sst);
			return wsp;
		}

		/// <summary>
		/// Walks rows 1 to rowIndex and columns A up to stopCol, remarks included, adding an
		/// empty-text cell wherever one is missing. Each new cell goes right after the previous
		/// cell in the row, found or inserted, which keeps column order without searching the row.
		/// Every row in the range must exist, or First throws and the exception goes to the caller.
		/// </summary>
		private static void AddBlankCells(string stopCol, uint rowIndex, WorksheetPart wsp, SharedStringTable sst)
		{
			SetEmptyIndex(sst);
			for (uint curRow = 1U; curRow <= rowIndex; curRow++)
			{
				var row = wsp.Worksheet.GetFirstChild<SheetData>().Elements<X.Row>().First(a => a.RowIndex == curRow);
				var cell = row.Elements<Cell>().FirstOrDefault(a => a.CellReference == "A" + curRow);
				if (cell == null) cell = InsertEmptyCellString("A" + curRow, row, 4U, sst);
				for (string curCol = "B"; curCol != stopCol; curCol = GetNextColumn(curCol))
				{
					var newCell = row.Elements<Cell>().FirstOrDefault(a => a.CellReference == curCol + curRow);
					if (newCell != null) cell = newCell;
					else cell = InsertEmptyCellString(curCol + curRow, row, cell, 4U, sst);
				}
			}
		}
		/// <summary>
		/// Merges header blocks in rows 1–3, from A up to the column before lastCol. From each
		/// unused cell it grows right over empty cells whose row-1 cell is also empty (and, for row
		/// 3, whose row-2 cell is empty), then grows down while every cell of that width is empty
		/// and unused. Taken cells go into cells so blocks never overlap. A1 "QUANTITY" stops at B1
		/// "STR. NO.", then A2 and A3 are empty, giving A1:A3. A single cell gets no merge.
		/// </summary>
		private static void AddMergeCells(string lastCol, uint lastRow, MergeCells mergeCells, WorksheetPart wsp, SharedStringTable sst)
		{
			try
			{
				List<string> cells = new List<string>();
				for (int startRow = 1; startRow <= 3; startRow++)
				{
					var row = wsp.Worksheet.GetFirstChild<SheetData>().Elements<X.Row>().First(a => a.RowIndex == startRow);
					for (string startCol = "A"; startCol != lastCol; startCol = GetNextColumn(startCol))
					{
						string curCol;
						if (cells.Contains(startCol + startRow))
							continue;
						var cell = row.Elements<Cell>().First(a => a.CellReference == startCol + startRow);
						curCol = startCol;
						for (string col = GetNextColumn(startCol); col != lastCol; col = GetNextColumn(col))
						{
							if (cells.Contains(col + startRow))
								break;
							var cell_temp = row.Elements<Cell>().First(a => a.CellReference == col + startRow);
							// A cell to the right joins the block only if its text is empty; a
							// non-empty cell ends the block at curCol.
							if (cell_temp.DataType.Value == CellValues.SharedString && sst.ElementAt(int.Parse(cell_temp.InnerText)).InnerText == string.Empty)
							{
								// In rows 2 and 3 a cell joins only if the row-1 cell above it is
								// empty, so a lower block never runs under a separate row-1
								// heading.
								if (startRow >= 2)
								{
									var aRow = wsp.Worksheet.GetFirstChild<SheetData>().Elements<X.Row>().First(a => a.RowIndex == 1U);
									var topCell = aRow.Elements<Cell>().First(a => a.CellReference == col + 1);
									if (topCell.DataType.Value != CellValues.SharedString || sst.ElementAt(int.Parse(topCell.InnerText)).InnerText != string.Empty)
										break;
								}
								if (startRow == 3)
								{
									var aRow = wsp.Worksheet.GetFirstChild<SheetData>().Elements<X.Row>().First(a => a.RowIndex == 2U);
									var secondCell = aRow.Elements<Cell>().First(a => a.CellReference == col + 2);
									if (secondCell.DataType.Value != CellValues.SharedString || sst.ElementAt(int.Parse(secondCell.InnerText)).InnerText != string.Empty)
										break;
								}

								cells.Add(col + startRow);
								curCol = col;

							}
							else
							{
								break;
							}
						}

						// Vertical growth uses the width found above, startCol through curCol; a
						// lower row is taken only whole, and the first row that fails stops the
						// growth.
						int lastRowValid = startRow;
						string lastColValid = GetNextColumn(curCol);
						for (int vertRow = startRow + 1; vertRow <= 3; vertRow++)
						{
							bool found = false;
							List<string> validCells = new List<string>();
							for (string vertCol = startCol; vertCol != lastColValid; vertCol = GetNextColumn(vertCol))
							{
								if (cells.Contains(vertCol + vertRow))
								{
									found = false;
									break;
								}

								var c = wsp.Worksheet.GetFirstChild<SheetData>().Elements<X.Row>().First(a => a.RowIndex == vertRow).Elements<Cell>().First(a => a.CellReference == vertCol + vertRow);
								if (c.DataType.Value != CellValues.SharedString || sst.ElementAt(int.Parse(c.InnerText)).InnerText != string.Empty)
								{
									found = false;
									break;
								}

								validCells.Add(vertCol + vertRow);
								found = true;
							}
							if (found)
							{
								foreach (string validCell in validCells)
								{
									cells.Add(validCell);
								}
								lastRowValid = lastRowValid + 1;
							}
							else
								break;
						}



						if (curCol != startCol || lastRowValid != startRow)
						{
							mergeCells.Append(new MergeCell { Reference = startCol + startRow + ":" + curCol + lastRowValid });
						}
					}
				}

				// The remarks column lies outside the loop's range, so its three header cells are
				// merged here; row lastRow's label then spans A to F.
				mergeCells.Append(new MergeCell { Reference = lastCol + "1:" + lastCol + "3" });
				mergeCells.Append(new MergeCell { Reference = "A" + lastRow + ":F" + lastRow });
			}
			catch { }
		}
		/// <summary>
		/// Sets final widths for one drainage sheet. It starts from data widths measured from row
		/// 4, raises A–F to fixed minimums, then makes each header in rows 1–3 from G on fit its
		/// text, as length + 2. Unmerged headers widen their own column, and merged ones spread the
		/// missing width evenly over the columns they span. It runs after AddMergeCells, because
		/// the merges decide which pass handles each header.
		/// </summary>
		private static void SetColumnWidths(string lastCol, string stopCol, X.Columns columns, MergeCells mergeCells, WorksheetPart wsp, SharedStringTable sst)
		{
			try
			{
				var widths = GetColumnWidths("A", lastCol, 4, columns, mergeCells, wsp, sst);
				// Minimum widths for A–F, in order: 3, 10, 9, 6, 13 and 3.
				if (widths[0] < 3)
					widths[0] = 3;
				if (widths[1] < 10)
					widths[1] = 10;
				if (widths[2] < 9)
					widths[2] = 9;
				if (widths[3] < 6)
					widths[3] = 6;
				if (widths[4] < 13)
					widths[4] = 13;
				if (widths[5] < 3)
					widths[5] = 3;

				// column is the zero-based position in widths, so 6 is G.
				int column = 6;
				for (string startCol = "G"; startCol != stopCol; startCol = GetNextColumn(startCol))
				{
					for (int iRow = 1; iRow <= 3; iRow++)
					{
						var row = wsp.Worksheet.GetFirstChild<SheetData>().Elements<X.Row>().First(a => a.RowIndex == iRow);
						var cell = row.Elements<Cell>().First(a => a.CellReference == startCol + iRow);
						string cellText = sst.ElementAt(int.Parse(cell.InnerText)).InnerText;
						if (cellText == string.Empty)
							continue;

						double cellWidth = cellText.Length + 2;
						if (mergeCells.Elements<MergeCell>().Any(a => a.Reference.Value.StartsWith(startCol + iRow)))
							continue;

						// Only the shortfall is added, so a narrower column ends at exactly the
						// text width.
						double colWidth = widths[column];
						if (colWidth > cellWidth)
							continue;
						widths[column] += cellWidth - colWidth;
					}
					column++;
				}

				column = 6;
				for (string startCol = "G"; startCol != stopCol; startCol = GetNextColumn(startCol))
				{
					for (int iRow = 1; iRow <= 3; iRow++)
					{
						var row = wsp.Worksheet.GetFirstChild<SheetData>().Elements<X.Row>().First(a => a.RowIndex == iRow);
						var cell = row.Elements<Cell>().First(a => a.CellReference == startCol + iRow);
						string cellText = sst.ElementAt(int.Parse(cell.InnerText)).InnerText;
						if (cellText == string.Empty)
							continue;

						double cellWidth = cellText.Length + 2;
						if (!mergeCells.Elements<MergeCell>().Any(a => a.Reference.Value.StartsWith(startCol + iRow)))
							continue;

						// Finds the merge that starts here and takes its end column from the text
						// between ':' and the first digit, so "G1:J1" gives J, then one past it as
						// the loop end.
						var mergeCell = mergeCells.Elements<MergeCell>().First(a => a.Reference.Value.StartsWith(startCol + iRow));

						string col = mergeCell.Reference.Value.Substring(mergeCell.Reference.Value.IndexOf(':') + 1);
						col = col.Substring(0, col.IndexOfAny("0123456789".ToCharArray()));
						col = GetNextColumn(col);

						double colWidth = 0;
						int c = column;
						for (string mergeCol = startCol; mergeCol != col; mergeCol = GetNextColumn(mergeCol))
						{
							colWidth += widths[c];
							c++;
						}
						// A 35-character heading needs 37; if the four columns G–J total 24, each
						// gets 13 / 4 = 3.25 more.
						if (colWidth > cellWidth)
							continue;
						int spaces = c - column;

						c = column;
						for (string mergeCol = startCol; mergeCol != col; mergeCol = GetNextColumn(mergeCol))
						{
							widths[c] += (cellWidth - colWidth) / spaces;
							c++;
						}
					}
					column++;
				}

				// Applies the widths through each Column's Min, which GetColumnWidths set to the
				// 1-based position.
				foreach (X.Column col in columns)
				{
					col.Width = widths[int.Parse(col.Min) - 1];
				}
			}
			catch { }
		}

		/// <summary>
		/// Writes header rows 1–3 at the columns from GetLocations. Row 1 holds the fixed headings
		/// (A1 and F1 in rotated format 3), the pipe-group title, each category header and the
		/// trailing headings. Row 2 holds ROUND, OTHER and each non-end secondary, and row 3 holds
		/// diameter labels, tertiary headers and units. InsertCell keeps column order whatever the
		/// call order, and AddBlankCells fills the gaps later.
		/// </summary>
		private static void AddHeaders(Dictionary<string, string> locations, X.SheetData sd, SharedStringTable sst)
		{
			try
			{
				#region QUANTITY
				X.Row row = new X.Row() { RowIndex = 1 };
				sd.Append(row);
				row.Height = 20;
				row.CustomHeight = true;
				InsertCellString("A1", "QUANTITY", row, 3U, sst);
				InsertCellString("B1", "STR. NO.", row, 2U, sst);
				InsertCellString("C1", "STATION", row, 2U, sst);
				InsertCellString("D1", "SIDE", row, 2U, sst);
				InsertCellString("E1", "DESCRIPTION", row, 2U, sst);
				InsertCellString("F1", "BARRELS", row, 3U, sst);
				#endregion

				#region Storm and Cross Drain Optional Type
				InsertCellString(locations["diameter"] + 1, "STORM AND CROSS DRAIN OPTIONAL TYPE", row, 2U, sst);
				foreach (CatalogCategoryItem cci in App.catalogCategoryItems.Where(a => !a.end))
					InsertCellString(locations[cci.header] + "1", cci.header, row, 2U, sst);
				foreach (CatalogCategoryItem cci in App.catalogCategoryItems.Where(a => a.end))
					InsertCellString(locations[cci.header] + "1", cci.header, row, 2U, sst);

				InsertCellString(locations["sod"] + "1", "SODDING", row, 2U, sst);
				InsertCellString(locations["concrete1"] + "1", "CLASS I CONCRETE", row, 2U, sst);
				InsertCellString(locations["concrete2"] + "1", "CLASS II CONCRETE", row, 2U, sst);
				InsertCellString(locations["steel"] + "1", "REINFORCING STEEL", row, 2U, sst);
				InsertCellString(locations["riprap"] + "1", "RIPRAP", row, 2U, sst);
				InsertCellString(locations["remarks"] + "1", "REMARKS", row, 2U, sst);
				#endregion

				#region Round/Other/Diameters
				row = new X.Row() { RowIndex = 2 };
				sd.Append(row);
				row.Height = 20;
				row.CustomHeight = true;

				InsertCellString(locations["roundDiameter"] + 2, "ROUND", row, 2U, sst);
				InsertCellString(locations["otherDiameter"] + 2, "OTHER", row, 2U, sst);

				foreach (var catItem in App.catalogCategoryItems.Where(a => !a.end))
				{
					foreach (var second in catItem.catalogFilterSecondary)
					{
						InsertCellString(locations[catItem.header + "|" + second.header] + 2, second.header, row, 2U, sst);
					}
				}
				#endregion

				#region Diameters
				row = new X.Row() { RowIndex = 3 };
				sd.Append(row);
				row.Height = 20;
				row.CustomHeight = true;

				// Both prefixes are 13 characters long, so Substring(13) is the diameter, and the
				// length check skips the bare roundDiameter and otherDiameter keys. Each label is
				// the diameter followed by a double quote.
				foreach (var kvp in locations.Where(a => a.Key.Contains("roundDiameter") && a.Key.Length > 13))
				{
					string text = kvp.Key.Substring(13);
					InsertCellString(kvp.Value + 3, text + "\"", row, 2U, sst);
				}
				foreach (var kvp in locations.Where(a => a.Key.Contains("otherDiameter") && a.Key.Length > 13))
				{
					string text = kvp.Key.Substring(13);
					InsertCellString(kvp.Value + 3, text + "\"", row, 2U, sst);
				}
				foreach (var catItem in App.catalogCategoryItems.Where(a => !a.end))
				{
					foreach (var second in catItem.catalogFilterSecondary)
					{
						foreach (var tertiary in second.catalogFilterTertiary)
						{
							InsertCellString(locations[catItem.header + "|" + second.header + "|" + tertiary.header] + 3, tertiary.header, row, 2U, sst);
						}
					}
				}
				// End categories get one diameter label per column under their header.
				foreach (var catItem in App.catalogCategoryItems.Where(a => a.end))
				{
					foreach (string diameter in App.pipeDiameters)
						InsertCellString(locations[catItem.header + "|" + diameter] + 3, diameter + "\"", row, 2U, sst);
				}

				InsertCellString(locations["sod"] + "3", "SY", row, 2U, sst);
				InsertCellString(locations["concrete1"] + "3", "CY", row, 2U, sst);
				InsertCellString(locations["concrete2"] + "3", "CY", row, 2U, sst);
				InsertCellString(locations["steel"] + "3", "LBS", row, 2U, sst);
				InsertCellString(locations["riprap"] + "3", "SY", row, 2U, sst);
				#endregion
			}
			catch { }
		}

		/// <summary>
		/// Completes one drainage sheet in this order. Row 56 gets SHEET SUMMARY and a SUM over
		/// rows 4–55 for F up to the column before remarks. Blank cells then fill every column of
		/// rows 1–56. MergeCells is appended after SheetData, where SpreadsheetML requires it, and
		/// merges are added. Widths come last because they depend on both the blanks and the
		/// merges. Rows 1–55 must already exist.
		/// </summary>
		private static void FinishSheet(string lastCol, string stopCol, X.Columns columns, SheetData sd, WorksheetPart wsp, SharedStringTable sst)
		{
			try
			{
				var row = new X.Row() { RowIndex = 56 };
				sd.Append(row);
				InsertCellString("A56", "SHEET SUMMARY", row, 4U, sst);
				for (string col = "F"; col != lastCol; col = GetNextColumn(col))
				{
					InsertCellFormula(col + "56", "SUM(" + col + "4:" + col + "55)", row);
				}

				AddBlankCells(stopCol, 56, wsp, sst);
				var mergeCells = new MergeCells();
				wsp.Worksheet.Append(mergeCells);
				AddMergeCells(lastCol, 56, mergeCells, wsp, sst);
				SetColumnWidths(lastCol, stopCol, columns, mergeCells, wsp, sst);
			}
			catch { }
		}

		/// <summary>
		/// Adds row 57 to the last sheet. Each column from G up to the column before remarks sums
		/// rows 4–55 of every Drainage sheet, the earlier ones by name and this one by plain range.
		/// With sheetId 3 (two sheets), G57 holds SUM(Drainage_1!G4:G55, G4:G55); with one sheet it
		/// is SUM(G4:G55).
		/// </summary>
		private static void AddTotalsRow(string lastCol, uint sheetId, SheetData sd, WorksheetPart wsp, SharedStringTable sst)
		{
			try
			{
				var row = new X.Row() { RowIndex = 57 };
				sd.Append(row);
				InsertCellString("A57", "FINAL SUMMARY", row, 4U, sst);
				InsertCellString("B57", string.Empty, row, 4U, sst);
				InsertCellString("C57", string.Empty, row, 4U, sst);
				InsertCellString("D57", string.Empty, row, 4U, sst);
				InsertCellString("E57", string.Empty, row, 4U, sst);
				InsertCellString("F57", string.Empty, row, 4U, sst);

				// Uses the MergeCells that FinishSheet added, so this must run after it; otherwise
				// First throws.
				var mergeCells = wsp.Worksheet.Elements<MergeCells>().First();
				mergeCells.Append(new MergeCell { Reference = "A57:F57" });

				for (string col = "G"; col != lastCol; col = GetNextColumn(col))
				{
					string formula = "SUM(";
					for (uint sheetCount = 1; sheetCount < sheetId - 1; sheetCount++)
					{
						formula += "Drainage_" + sheetCount + "!" + col + "4:" + col + "55, ";
					}
					formula += col + "4:" + col + "55)";
					InsertCellFormula(col + "57", formula, row);
				}
				InsertCellString(lastCol + "57", string.Empty, row, 4U, sst);
			}
			catch { }
		}

		/// <summary>
		/// Fills rows startRow to 55 with empty-text cells from A through remarks, creating each
		/// row new, so startRow must be past the last written row.
		/// </summary>
		private static void AddBlankRows(string lastCol, uint startRow, SheetData sd, SharedStringTable sst)
		{
			try
			{
				for (uint rowNum = startRow; rowNum <= 55; rowNum++)
				{
					var row = new X.Row() { RowIndex = rowNum };
					sd.Append(row);
					for (string col = "A"; col != lastCol; col = GetNextColumn(col))
					{
						InsertCellString(col + rowNum, string.Empty, row, 4U, sst);
					}
					InsertCellString(lastCol + rowNum, string.Empty, row, 4U, sst);
				}
			}
			catch { }
		}
	}
}
