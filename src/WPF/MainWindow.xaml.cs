/*
 * Drives the main window. The user builds a checked list of drawing files, picks output workbook
 * paths, and starts one of two runs, each handing the checked files to a DrawingImport with a mode
 * number. Before a run starts, the window disables its inputs and resets the shared
 * App.structureItems and App.pipeItems lists. The constructor registers the window in
 * App.mainWindow, through which the click handlers call DisableGUI; nothing in this file calls
 * EnableGUI. Cancel forwards to the import if one was started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace PelteNia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Registered here so App.mainWindow is available to the click handlers, which call
            // DisableGUI through it, and to other code.
            App.mainWindow = this;
            // Default output paths sit in the application's base directory; BaseDirectory ends
            // with a separator, so plain concatenation forms a valid path.
            tbDrainage.Text = AppDomain.CurrentDomain.BaseDirectory + "Summary_of_Drainage_Structures.xlsx";
            tbAnalysis.Text = AppDomain.CurrentDomain.BaseDirectory + "Analysis.xlsx";
        }
        /// <summary>
        /// Row model for lvDrawings: Name holds the full file path, and Checked marks the row for
        /// processing and for keeping when Remove is clicked.
        /// </summary>
        public class ListViewFileItem
        {
            public String Name { get; set; }
            public bool Checked { get; set; }
        }
        #region DrawingImport

        /// <summary>
        /// Kept so btnCancel_Click can reach the most recent import; it is replaced on each run and
        /// is null until the first.
        /// </summary>
        DrawingImport dwgimport { get; set; }

        #endregion
        #region Click Events

        /// <summary>
        /// Starts the drainage summary run in mode 0. It refuses to start with no checked file or
        /// with an existing output file; this check stands in for the overwrite prompt that the
        /// save dialogs turn off.
        /// </summary>
        private void btnDrainage_Click(object sender, RoutedEventArgs e)
        {
            // Only checked rows count as selected.
            if (!lvDrawings.Items.Cast<ListViewFileItem>().Any(a => a.Checked))
            {
                MessageBox.Show(this, "No drawing files selected.  Please add drawing files and try again.", "No Drawings Selected", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            string strDrainagePath = tbDrainage.Text;

            if (File.Exists(strDrainagePath))
            {
                MessageBox.Show(this, "File already exists.  Please choose another save location or delete the existing file.", "File Already Exists", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Inputs are disabled and the shared result lists replaced before the import starts,
            // so results from a previous run are not carried into this one.
            App.mainWindow.DisableGUI();
            App.structureItems = new List<StructureItem>();
            App.pipeItems = new List<PipeItem>();

            List<String> files = new List<string>();

            foreach (ListViewFileItem item in lvDrawings.Items)
                if (item.Checked)
                    files.Add(item.Name);

            // The third argument picks the run kind: 0 here, 1 in btnAnalysis_Click.
            dwgimport = new DrawingImport(files, strDrainagePath, 0);
            dwgimport.ImportFiles();
        }

        private void btnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.DefaultExt = ".dwg";
            ofd.Filter = "Drawings (*.dwg)|*.dwg";
            ofd.Multiselect = true;
            ofd.ReadOnlyChecked = true;
            ofd.Title = "Select Drawing Files";

            if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            AddFiles(ofd.FileNames);
        }

        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = "Select Drawing Folder";

            if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // Also searches every subfolder, so one folder tree can add many drawings at once.
            string[] files = Directory.GetFiles(fbd.SelectedPath, "*.dwg", SearchOption.AllDirectories);

            AddFiles(files);
        }
        /// <summary>
        /// Adds each path not already listed, checked by default. Duplicates are skipped by exact,
        /// case-sensitive string comparison, both against existing rows and within fileNames
        /// itself, since each new row is added to lvDrawings.Items immediately.
        /// </summary>
        private void AddFiles(String[] fileNames)
        {
            foreach (String fileName in fileNames)
            {
                bool found = false;

                foreach (ListViewFileItem item in lvDrawings.Items)
                {
                    if (item.Name == fileName)
                        found = true;
                }

                if (found)
                    continue;

                ListViewFileItem lvFile = new ListViewFileItem();
                lvFile.Name = fileName;
                lvFile.Checked = true;
                lvDrawings.Items.Add(lvFile);
            }
        }

        /// <summary>
        /// Removes the unchecked rows, not the checked ones. They are gathered first because
        /// removing from lvDrawings.Items while iterating over it would invalidate the enumeration.
        /// </summary>
        private void btnRemoveFiles_Click(object sender, RoutedEventArgs e)
        {
            List<ListViewFileItem> filesUnmarked = new List<ListViewFileItem>();

            foreach (ListViewFileItem item in lvDrawings.Items)
                if (!item.Checked)
                    filesUnmarked.Add(item);

            foreach (ListViewFileItem item in filesUnmarked)
                lvDrawings.Items.Remove(item);

        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // Shutting down the application here ends it even if other windows are still open.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Same checks and setup as btnDrainage_Click, but runs the analysis export in mode 1 to
        /// the path in tbAnalysis.
        /// </summary>
        private void btnAnalysis_Click(object sender, RoutedEventArgs e)
        {
            if (!lvDrawings.Items.Cast<ListViewFileItem>().Any(a => a.Checked))
            {
                MessageBox.Show(this, "No drawing files selected.  Please add drawing files and try again.", "No Drawings Selected", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            string strAnalysisPath = tbAnalysis.Text;

            if (File.Exists(strAnalysisPath))
            {
                MessageBox.Show(this, "File already exists.  Please choose another save location or delete the existing file.", "File Already Exists", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            App.mainWindow.DisableGUI();
            App.structureItems = new List<StructureItem>();
            App.pipeItems = new List<PipeItem>();

            List<String> files = new List<string>();

            foreach (ListViewFileItem item in lvDrawings.Items)
                if (item.Checked)
                    files.Add(item.Name);

            dwgimport = new DrawingImport(files, strAnalysisPath, 1);
            dwgimport.ImportFiles();
        }

        private void btnDrainageFile_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.FileName = "Summary_of_Drainage_Structures.xlsx";
            sfd.DefaultExt = ".xlsx";
            sfd.Filter = "Excel (.xlsx)|*.xlsx";
            // With the overwrite prompt off, choosing an existing file is allowed here and
            // rejected later, when a run starts.
            sfd.OverwritePrompt = false;

            if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            tbDrainage.Text = sfd.FileName;
        }

        private void btnAnalysisFile_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.FileName = "Analysis.xlsx";
            sfd.DefaultExt = ".xlsx";
            sfd.Filter = "Excel (.xlsx)|*.xlsx";
            sfd.OverwritePrompt = false;

            if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            tbAnalysis.Text = sfd.FileName;
        }

        private void btnRemoveAllFiles_Click(object sender, RoutedEventArgs e)
        {
            lvDrawings.Items.Clear();
        }
        #endregion
        #region GUI Functions
        /// <summary>
        /// Covers the same controls as DisableGUI; a control added to one should be added to the
        /// other.
        /// </summary>
        public void EnableGUI()
        {
            lvDrawings.IsEnabled = true;
            btnAddFiles.IsEnabled = true;
            btnAddFolder.IsEnabled = true;
            btnRemoveFiles.IsEnabled = true;
            btnRemoveAllFiles.IsEnabled = true;
            tbDrainage.IsEnabled = true;
            btnDrainagetFile.IsEnabled = true;
            btnDrainage.IsEnabled = true;
            tbAnalysis.IsEnabled = true;
            btnAnalysisFile.IsEnabled = true;
            btnAnalysis.IsEnabled = true;
        }
        public void DisableGUI()
        {
            lvDrawings.IsEnabled = false;
            btnAddFiles.IsEnabled = false;
            btnAddFolder.IsEnabled = false;
            btnRemoveFiles.IsEnabled = false;
            btnRemoveAllFiles.IsEnabled = false;
            tbDrainage.IsEnabled = false;
            btnDrainagetFile.IsEnabled = false;
            btnDrainage.IsEnabled = false;
            tbAnalysis.IsEnabled = false;
            btnAnalysisFile.IsEnabled = false;
            btnAnalysis.IsEnabled = false;
        }

        #endregion

        /// <summary>
        /// Does nothing before the first run; afterwards it cancels whichever import was started
        /// last.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (dwgimport != null)
                dwgimport.Cancel();
        }
    }
}
