/*
 * Holds one drainage structure as it passes from drawing data through catalog lookup to output. It
 * carries drawing location fields, the part description and size name, quantities, and the catalog
 * results that GetCatalogInfo writes. found starts false and turns true only when a catalog
 * category matched.
 */
using System;

namespace PelteNia
{
    class StructureItem
    {
        public StructureItem()
        {
            this.name = string.Empty;
            this.alignment = string.Empty;
            this.station = string.Empty;
            this.side = false;

            this.description = string.Empty;
            this.partDescription = string.Empty;
            this.partSizeName = string.Empty;

            // Defaults to true, so an item with no catalog match reads as an end structure.
            this.end = true;
            this.barrels = string.Empty;
            this.lb = 0.0;
            this.sy = 0.0;
            this.cy = 0.0;

            this.lbType = string.Empty;
            this.syType = string.Empty;
            this.cyType = string.Empty;

            this.header = string.Empty;
            this.secondary = string.Empty;
            this.tertiary = string.Empty;

            this.found = false;
        }

        #region Drawing Info
        public String name { get; set; }
        public String alignment { get; set; }
        public String station { get; set; }
        public bool side { get; set; }
        #endregion
        #region Structure Info
        public String description { get; set; }
        public String partDescription { get; set; }
        public String partSizeName { get; set; }
        #endregion
        #region Quantity Data
        public bool end { get; set; }
        public String barrels { get; set; }
        public double lb { get; set; }
        public double sy { get; set; }
        public double cy { get; set; }
        #endregion
        #region Catalog Info
        /// <summary>
        /// Catalog text copied from the lb, sy and cy attributes of a matched end structure;
        /// GetCatalogInfo does not set the numeric lb, sy and cy above.
        /// </summary>
        public String lbType { get; set; }
        public String syType { get; set; }
        public String cyType { get; set; }
        #endregion
        #region Final Display
        /// <summary>
        /// Set on a match: header always, secondary and tertiary only for non-end categories.
        /// </summary>
        public String header { get; set; }
        public String secondary { get; set; }
        public String tertiary { get; set; }
        #endregion
        public bool found { get; set; }
    }
}
