/*
 * Loads a category catalog from an XML file into App.catalogCategoryItems and App.pipeDiameters,
 * then classifies StructureItem objects against it. Import must run before GetCatalogInfo, which
 * reads the shared App.catalogCategoryItems list. A category is one of two kinds. A non-end
 * category matches a part size name through lowercase substring filters on three levels. An end
 * category matches a part description by exact name. Both methods catch and discard every
 * exception, so bad input leaves the data as far as processing got.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace PelteNia
{
    class CatalogCategory
    {
        #region Import
        /// <summary>
        /// Replaces the category list at the start of every call, so a missing or unreadable file
        /// leaves it empty or partly filled rather than holding an earlier load.
        /// </summary>
        public static void Import(string catalogPath)
        {
            try
            {
                App.catalogCategoryItems = new List<CatalogCategoryItem>();

                // A missing file returns with an empty category list and App.pipeDiameters
                // untouched.
                if (File.Exists(catalogPath) == false)
                    return;

                XDocument xDoc = XDocument.Load(catalogPath);

                foreach (XElement element in xDoc.Root.Elements("category"))
                {
                    CatalogCategoryItem cci = new CatalogCategoryItem();
                    // bool.Parse accepts only true or false, in any letter case; any other value,
                    // or a missing end attribute, throws and ends the whole import.
                    cci.end = bool.Parse(element.Attribute("end").Value);
                    cci.description = element.Attribute("description").Value.ToUpper();
                    cci.header = element.Attribute("header").Value.ToUpper();
                    // The category is listed before its children are read, so if a later child
                    // throws, a partly built category stays in the list.
                    App.catalogCategoryItems.Add(cci);

                    if (cci.end == false)
                    {
                        // Non-end categories require this element, and a missing one throws and
                        // stops the import. An empty value matches every part size name in
                        // GetCatalogInfo, since Contains with an empty string is true.
                        cci.structureFilter = element.Element("filter").Attribute("value").Value;

                        foreach (XElement secondary in element.Elements("secondary"))
                        {
                            CatalogFilterSecondary cfs = new CatalogFilterSecondary();
                            cfs.header = secondary.Attribute("value").Value;
                            cci.catalogFilterSecondary.Add(cfs);

                            foreach (XElement filter in secondary.Elements("filter"))
                                cfs.filters.Add(filter.Attribute("value").Value);

                            // Tertiary entries are what GetCatalogInfo resolves to, so a secondary
                            // with no tertiary children never produces a match.
                            foreach (XElement tertiary in secondary.Elements("tertiary"))
                            {
                                CatalogFilterTertiary cft = new CatalogFilterTertiary();
                                cft.header = tertiary.Attribute("value").Value;
                                cfs.catalogFilterTertiary.Add(cft);

                                foreach (XElement filter in tertiary.Elements("filter"))
                                    cft.filters.Add(filter.Attribute("value").Value);
                            }
                        }
                    }
                    else
                    {
                        foreach (XElement structure in element.Elements("structure"))
                        {
                            CatalogStructureItem csi = new CatalogStructureItem();
                            // Names are uppercased here, and GetCatalogInfo compares them to
                            // partDescription case-sensitively.
                            csi.name = structure.Attribute("name").Value.ToUpper();

                            // Optional quantity attributes; absent ones keep the empty string set
                            // by the constructor.
                            if (structure.Attribute("barrels") != null)
                                csi.barrels = structure.Attribute("barrels").Value;

                            if (structure.Attribute("cy") != null)
                                csi.cy = structure.Attribute("cy").Value;

                            if (structure.Attribute("sy") != null)
                                csi.sy = structure.Attribute("sy").Value;

                            if (structure.Attribute("lb") != null)
                                csi.lb = structure.Attribute("lb").Value;

                            cci.catalogStructureItems.Add(csi);
                        }
                    }
                }


                // Pipe diameters are read only after every category has parsed, so a failure among
                // the categories skips them; each diameter is appended to App.pipeDiameters as
                // text.
                foreach (XElement element in xDoc.Root.Elements("pipe"))
                    App.pipeDiameters.Add(element.Attribute("diameter").Value);
            }
            catch
            {

            }
        }
        #endregion

        #region GetCatalogInfo
        /// <summary>
        /// Fills si from the first category, in file order, that matches. On no match si is left as
        /// it was, so found stays false from the constructor. StructureItem is a class, so the
        /// fields are written on the caller's object.
        /// </summary>
        public static void GetCatalogInfo(ref StructureItem si)
        {
            try
            {
                foreach (CatalogCategoryItem cci in App.catalogCategoryItems)
                {
                    if (cci.end == false)
                    {
                        // Filters are compared as stored against the lowercased part size name, so
                        // a filter holding uppercase letters never matches. Example: partSizeName
                        // 18 in RCP Pipe becomes 18 in rcp pipe, which passes a structure filter
                        // of pipe.
                        if (si.partSizeName.ToLower().Contains(cci.structureFilter) == false)
                            continue;

                        foreach (CatalogFilterSecondary cfs in cci.catalogFilterSecondary)
                        {
                            // Every filter in the list must appear, and an empty filter list
                            // passes.
                            bool found = true;

                            foreach (String filter in cfs.filters)
                            {
                                if (si.partSizeName.ToLower().Contains(filter) == false)
                                {
                                    found = false;
                                    break;
                                }
                            }

                            if (found == false)
                                continue;

                            // Only a tertiary whose filters all match completes the match,
                            // reporting the secondary and tertiary headers together. Continuing
                            // the example, a secondary filter rcp and a tertiary filter 18 both
                            // pass.
                            foreach (CatalogFilterTertiary cft in cfs.catalogFilterTertiary)
                            {
                                found = true;
                                foreach (String filter in cft.filters)
                                {
                                    if (si.partSizeName.ToLower().Contains(filter) == false)
                                    {
                                        found = false;
                                        break;
                                    }
                                }

                                if (found == false)
                                    continue;

                                si.end = false;
                                si.description = cci.description;
                                si.header = cci.header;
                                si.secondary = cfs.header;
                                si.tertiary = cft.header;
                                si.found = true;
                                return;
                            }
                        }
                        // No tertiary matched under this category, so the search moves on to later
                        // categories.
                        continue;
                    }
                    else
                    {
                        foreach (CatalogStructureItem csi in cci.catalogStructureItems)
                        {
                            // Exact, case-sensitive comparison against an uppercased catalog name,
                            // so partDescription must already be uppercase to match.
                            if (csi.name != si.partDescription)
                                continue;

                            si.end = true;
                            si.description = cci.description;
                            si.header = cci.header;
                            si.barrels = csi.barrels;
                            si.lbType = csi.lb;
                            si.syType = csi.sy;
                            si.cyType = csi.cy;
                            si.found = true;
                            return;
                        }
                    }
                }
            }
            catch
            {

            }
        }
        #endregion
    }
}
