/*
 * Plain data classes that Import fills from the catalog XML and GetCatalogInfo reads. A category
 * holds either a three-level filter tree or a list of named structures, chosen by its end flag.
 * Constructors set empty strings and lists, so a freshly built object needs no null checks.
 */
using System;
using System.Collections.Generic;

namespace PelteNia
{
    public class CatalogCategoryItem
    {
        public CatalogCategoryItem()
        {
            this.end = false;
            this.description = string.Empty;
            this.header = string.Empty;
            this.structureFilter = string.Empty;
            this.catalogFilterSecondary = new List<CatalogFilterSecondary>();
            this.catalogStructureItems = new List<CatalogStructureItem>();
        }
        /// <summary>
        /// True selects catalogStructureItems; false selects structureFilter and
        /// catalogFilterSecondary.
        /// </summary>
        public bool end { get; set; }
        public String description { get; set; }
        public String header { get; set; }
        /// <summary>
        /// Lowercase substring that a part size name must contain before any secondary is tried.
        /// </summary>
        public string structureFilter { get; set; }
        public List<CatalogFilterSecondary> catalogFilterSecondary { get; set; }
        public List<CatalogStructureItem> catalogStructureItems { get; set; }

    }

    public class CatalogStructureItem
    {
        public CatalogStructureItem()
        {
            this.name = string.Empty;
            this.barrels = string.Empty;
            this.cy = string.Empty;
            this.sy = string.Empty;
            this.lb = string.Empty;
        }
        /// <summary>
        /// Matched exactly against StructureItem.partDescription. The other strings are copied into
        /// barrels, lbType, syType and cyType of the matched item.
        /// </summary>
        public String name { get; set; }
        public String barrels { get; set; }
        public String cy { get; set; }
        public String sy { get; set; }
        public String lb { get; set; }
    }

    public class CatalogFilterSecondary
    {
        public CatalogFilterSecondary()
        {
            this.header = string.Empty;
            this.filters = new List<string>();
            this.catalogFilterTertiary = new List<CatalogFilterTertiary>();
        }
        public String header { get; set; }
        /// <summary>
        /// All of these substrings must occur in the part size name for this secondary to be
        /// considered.
        /// </summary>
        public List<String> filters { get; set; }
        public List<CatalogFilterTertiary> catalogFilterTertiary { get; set; }
    }

    public class CatalogFilterTertiary
    {
        public CatalogFilterTertiary()
        {
            this.header = string.Empty;
            this.filters = new List<string>();
        }
        public String header { get; set; }
        public List<String> filters { get; set; }
    }
}
