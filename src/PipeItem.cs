/*
 * Plain record of one pipe: its name, part size name and length, the structures at its two ends,
 * and whether it is round along with its diameter. The constructor starts it round, with zero
 * length and diameter.
 */
using System;

namespace PelteNia
{
    class PipeItem
    {
        public PipeItem()
        {
            this.name = string.Empty;
            this.partSizeName = string.Empty;
            this.length = 0;

            this.structureStartName = string.Empty;
            this.structureEndName = string.Empty;

            this.isRound = true;
            this.diameter = 0;
        }

        public String name { get; set; }
        public String partSizeName { get; set; }
        public int length { get; set; }

        public String structureStartName { get; set; }
        public String structureEndName { get; set; }

        public bool isRound { get; set; }
        public int diameter { get; set; }
    }
}
