/*
 * Runs a batch import on a background worker. It starts a hidden AutoCAD instance and loads a
 * command assembly. For each drawing it sends a command that writes Drainage.xml beside the
 * executable, then parses that file into App's shared structure and pipe lists. After the last
 * drawing it closes the document, builds an Excel workbook from the collected items and opens it.
 * The progress and completion handlers update the main window, and Cancel only raises a flag that
 * the worker polls between steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.Interop.Common;
using System.Xml.Linq;

namespace PelteNia
{
    public class DrawingImport
    {
        BackgroundWorker backgroundWorker { get; set; }
        /// <summary>
        /// Kept as a field so the completion handler can close the document when the worker returns
        /// early after opening it.
        /// </summary>
        AcadDocument acadDoc { get; set; }

        List<string> files { get; set; }

        string excelPath { get; set; }
        /// <summary>
        /// Selects the export: 0 builds the drainage workbook and 1 the analysis workbook; any
        /// other value generates nothing.
        /// </summary>
        int report { get; set; }

        /// <summary>
        /// Set to empty at the start of the work and to the caught exception's message on failure;
        /// the completion handler shows it only when it is not empty.
        /// </summary>
        string errorMessage { get; set; }

        /// <summary>
        /// Returns at once; the work runs on a pool thread, while progress and completion are
        /// raised on the thread that started the worker.
        /// </summary>
        public void ImportFiles()
        {
            try
            {
                backgroundWorker = new BackgroundWorker();
                backgroundWorker.WorkerReportsProgress = true;
                backgroundWorker.WorkerSupportsCancellation = true;
                backgroundWorker.DoWork += ImportFilesDoWork;
                backgroundWorker.ProgressChanged += ImportFilesDoWorkProgressChanged;
                backgroundWorker.RunWorkerCompleted += ImportFilesRunWorkerCompleted;
                backgroundWorker.RunWorkerAsync();
            }
            catch
            {
            }
        }

        void ImportFilesDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                errorMessage = string.Empty;
                // Reporting 0 makes the progress handler show the progress grid and enable Cancel.
                backgroundWorker.ReportProgress(0, string.Empty);
                var drainagePath = AppDomain.CurrentDomain.BaseDirectory + @"Drainage.xml";
                // Removes output left from an earlier run so the wait below cannot pick it up;
                // File.Delete does not throw when the file is absent.
                File.Delete(drainagePath);

                backgroundWorker.ReportProgress(5, "Loading AutoCAD");
                if (this.backgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                AcadApplication app = new AcadApplicationClass();
                app.WindowState = AcWindowState.acMin;
                app.Visible = false;
                acadDoc = app.ActiveDocument;
                app.WindowState = AcWindowState.acMin;
                app.Visible = false;

                // Only this cancel point quits the new instance itself; later ones return with
                // acadDoc still set and leave closing the document to the completion handler.
                if (this.backgroundWorker.CancellationPending)
                {
                    app.Quit();
                    acadDoc = null;
                    e.Cancel = true;
                    return;
                }

                var pathCommand = AppDomain.CurrentDomain.BaseDirectory + @"PelteNiaCommand.dll";
                // Backslashes are doubled because the command text is read as a Lisp string, where
                // a backslash escapes; C:\App\x.dll becomes C:\\App\\x.dll.
                pathCommand = pathCommand.Replace("\\", "\\\\");
                // Loads the command assembly that defines PELTELINDrainage; it must run before the
                // per-drawing command in the loop.
                acadDoc.SendCommand("(command \"NETLOAD\" \"" + pathCommand + "\") ");
                app.WindowState = AcWindowState.acMin;
                app.Visible = false;

                if (this.backgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                var fileCount = 1;
                var totalFiles = files.Count;
                foreach (var file in files)
                {
                    // Deleted before each drawing; otherwise the wait would return at once with
                    // the previous drawing's data.
                    if (File.Exists(drainagePath)) File.Delete(drainagePath);

                    // Progress spans 10 to 90 across the drawings: with 3 files the second reports
                    // 10 + 80 * 2/3 = 63.33, which the cast truncates to 63.
                    backgroundWorker.ReportProgress((int)(10.0 + 80.0 * (fileCount / (double)totalFiles)), "Parsing Drainage Info (" + fileCount + "/" + totalFiles + "): \n" + file);

                    var pathFile = file.Replace("\\", "\\\\");
                    var lispDrainagePath = drainagePath.Replace("\\", "\\\\");
                    // The drawing path and output path are passed as arguments, and the result
                    // comes back only as the written file, so the poll below waits for it.
                    acadDoc.SendCommand("( PELTELINDrainage \"" + pathFile + "\" \"" + lispDrainagePath + "\" ) ");
                    app.WindowState = AcWindowState.acMin;
                    app.Visible = false;

                    if (this.backgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    // Waits for the command to write the file; one still missing after the wait
                    // throws and ends the run through the catch.
                    Common.WaitForFile(drainagePath);
                    ImportDrainageFromXML(drainagePath);
                    if (this.backgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    fileCount++;
                }
                if (File.Exists(drainagePath)) File.Delete(drainagePath);

                backgroundWorker.ReportProgress(95, "Closing AutoCAD");
                // Closes without saving; clearing acadDoc keeps the completion handler from
                // closing it a second time.
                acadDoc.Close(false, Type.Missing);
                acadDoc = null;
                if (this.backgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                backgroundWorker.ReportProgress(98, "Generating Excel");
                if (report == 0) ExcelGeneration.ExportDrainage(excelPath);
                else if (report == 1) ExcelGeneration.ExportAnalysis(excelPath);
                backgroundWorker.ReportProgress(100, string.Empty);

                // Opens the generated workbook with the program associated with its file type.
                Process.Start(excelPath);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            // Reached after success or a caught error, so the result is always marked cancelled;
            // the completion handler ignores that flag and relies on errorMessage.
            e.Cancel = true;
        }

        void ImportFilesDoWorkProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread, so the window's controls are set directly; UserState is
            // always one of the strings the worker reports.
            App.mainWindow.pbProgress.Value = e.ProgressPercentage;
            App.mainWindow.tbProgress.Text = e.UserState.ToString();
            if (App.mainWindow.pbProgress.Value == 0)
            {
                App.mainWindow.gridProgress.Visibility = Visibility.Visible;
                App.mainWindow.btnCancel.IsEnabled = true;
            }
        }

        /// <summary>
        /// Parses one drawing's output. A missing attribute makes .Value throw, and so does a
        /// number the current culture cannot parse; either error ends the whole run through the
        /// worker's catch. Items from every drawing accumulate in the same shared lists.
        /// </summary>
        void ImportDrainageFromXML(string path)
        {
            XDocument drainageProjects = XDocument.Load(path);
            foreach (var structure in drainageProjects.Root.Elements("Structures").Elements("Structure"))
            {
                var structureItem = new StructureItem();
                structureItem.name = structure.Attribute("Name").Value;
                structureItem.alignment = structure.Attribute("Alignment").Value.ToUpper();
                structureItem.station = structure.Attribute("Station").Value;
                structureItem.side = bool.Parse(structure.Attribute("Side").Value);
                structureItem.partDescription = structure.Attribute("PartDescription").Value.ToUpper();
                structureItem.partSizeName = structure.Attribute("PartSizeName").Value.ToUpper();
                structureItem.lb = double.Parse(structure.Attribute("LB").Value);
                structureItem.sy = double.Parse(structure.Attribute("SY").Value);
                structureItem.cy = double.Parse(structure.Attribute("CY").Value);
                // Passed by ref so the catalog lookup can update the item before it is stored.
                CatalogCategory.GetCatalogInfo(ref structureItem);
                App.structureItems.Add(structureItem);
            }

            foreach (var pipe in drainageProjects.Root.Elements("Pipes").Elements("Pipe"))
            {
                var pipeItem = new PipeItem();
                pipeItem.name = pipe.Attribute("Name").Value;
                pipeItem.partSizeName = pipe.Attribute("PartSizeName").Value;
                // One pass of Replace shortens each pair of spaces, so three spaces become two,
                // not one.
                pipeItem.partSizeName = pipeItem.partSizeName.Replace("  ", " ");
                // Length and Diameter must be whole numbers; a value such as 12.5 makes int.Parse
                // throw.
                pipeItem.length = int.Parse(pipe.Attribute("Length").Value);
                pipeItem.structureStartName = pipe.Attribute("StructureStartName").Value;
                pipeItem.structureEndName = pipe.Attribute("StructureEndName").Value;
                pipeItem.isRound = bool.Parse(pipe.Attribute("IsRound").Value);
                pipeItem.diameter = int.Parse(pipe.Attribute("Diameter").Value);
                App.pipeItems.Add(pipeItem);
            }
        }

        void ImportFilesRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Still set only when the worker left after opening the document and before closing
            // it, as on a late cancel or an error.
            if (acadDoc != null)
            {
                acadDoc.Close(false, Type.Missing);
                acadDoc = null;
            }
            App.mainWindow.gridProgress.Visibility = Visibility.Collapsed;
            App.mainWindow.EnableGUI();
            if (errorMessage != string.Empty)
                MessageBox.Show(App.mainWindow, errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// CancelAsync only sets CancellationPending; a command already sent or a file wait in
        /// progress runs on until the next check.
        /// </summary>
        public void Cancel()
        {
            App.mainWindow.btnCancel.IsEnabled = false;
            App.mainWindow.tbProgress.Text += " - Canceling...";
            backgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Only stores the inputs; nothing runs until ImportFiles is called.
        /// </summary>
        public DrawingImport(List<string> files, string excelPath, int report)
        {
            this.files = files;
            this.excelPath = excelPath;
            this.report = report;
        }
    }
}
