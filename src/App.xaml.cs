/*
 * Holds the state shared across the program: the catalog, structure and pipe lists, the pipe
 * diameters and the single main window. At startup it imports the catalog settings from
 * Settings.xml, which sits beside the executable.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PelteNia {
    public partial class App : Application {
        internal static List<CatalogCategoryItem> catalogCategoryItems = new List<CatalogCategoryItem>();
        internal static List<StructureItem> structureItems = new List<StructureItem>();
        internal static List<PipeItem> pipeItems = new List<PipeItem>();
        internal static List<string> pipeDiameters = new List<string>();

        internal static MainWindow mainWindow = new MainWindow();

        private void StartUp(Object sender, StartupEventArgs e) {
            CatalogCategory.Import(AppDomain.CurrentDomain.BaseDirectory + "Settings.xml");
        }
    }
}
