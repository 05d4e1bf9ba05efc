using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace PelteNiaCommand
{
    public class DrainageCommand
    {
        /// <summary>
        /// (PELTELINDrainage "drawing" "xml"): writes the structures and pipes of every pipe network
        /// in the drawing to the XML file that PelteNia's ImportDrainageFromXML reads. Numbers are
        /// written in the current culture, so that its Parse calls read them back; lengths are whole
        /// drawing units and diameters whole inches, from a drawing in feet.
        /// </summary>
        [LispFunction("PELTELINDrainage")]
        public void PELTELINDrainage(ResultBuffer args)
        {
            TypedValue[] values = args.AsArray();
            string drawingPath = (string)values[0].Value;
            string xmlPath = (string)values[1].Value;

            XElement structures = new XElement("Structures");
            XElement pipes = new XElement("Pipes");
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(drawingPath, FileShare.Read, true, string.Empty);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId networkId in CivilDocument.GetCivilDocument(db).GetPipeNetworkIds())
                    {
                        Network network = (Network)tr.GetObject(networkId, OpenMode.ForRead);
                        foreach (ObjectId structureId in network.GetStructureIds())
                            structures.Add(StructureElement(tr, (Structure)tr.GetObject(structureId, OpenMode.ForRead)));
                        foreach (ObjectId pipeId in network.GetPipeIds())
                            pipes.Add(PipeElement(tr, (Pipe)tr.GetObject(pipeId, OpenMode.ForRead)));
                    }
                }
            }

            // Written whole under another name first, because the program reads the file as soon
            // as it exists.
            string tempPath = xmlPath + ".tmp";
            new XDocument(new XElement("Drainage", structures, pipes)).Save(tempPath);
            File.Delete(xmlPath);
            File.Move(tempPath, xmlPath);
        }

        /// <summary>
        /// A structure with no reference alignment gets an empty alignment and station, on the left.
        /// A positive offset lies right of the alignment.
        /// </summary>
        static XElement StructureElement(Transaction tr, Structure structure)
        {
            string alignmentName = string.Empty;
            string station = string.Empty;
            bool right = false;
            if (!structure.RefAlignmentId.IsNull)
            {
                Alignment alignment = (Alignment)tr.GetObject(structure.RefAlignmentId, OpenMode.ForRead);
                alignmentName = alignment.Name;
                station = alignment.GetStationStringWithEquations(structure.Station);
                right = structure.Offset > 0;
            }

            return new XElement("Structure",
                new XAttribute("Name", structure.Name),
                new XAttribute("Alignment", alignmentName),
                new XAttribute("Station", station),
                new XAttribute("Side", right.ToString()),
                new XAttribute("PartDescription", structure.PartDescription),
                new XAttribute("PartSizeName", structure.PartSizeName),
                new XAttribute("LB", PartDataValue(structure, "LB")),
                new XAttribute("SY", PartDataValue(structure, "SY")),
                new XAttribute("CY", PartDataValue(structure, "CY")));
        }

        static XElement PipeElement(Transaction tr, Pipe pipe)
        {
            return new XElement("Pipe",
                new XAttribute("Name", pipe.Name),
                new XAttribute("PartSizeName", pipe.PartSizeName),
                new XAttribute("Length", ((int)Math.Round(pipe.Length2D)).ToString()),
                new XAttribute("StructureStartName", StructureName(tr, pipe.StartStructureId)),
                new XAttribute("StructureEndName", StructureName(tr, pipe.EndStructureId)),
                new XAttribute("IsRound", (pipe.CrossSectionalShape == SweptShape.Circular).ToString()),
                new XAttribute("Diameter", ((int)Math.Round(pipe.InnerDiameterOrWidth * 12)).ToString()));
        }

        /// <summary>
        /// An unattached pipe end has no structure, and is written as an empty name.
        /// </summary>
        static string StructureName(Transaction tr, ObjectId structureId)
        {
            if (structureId.IsNull)
                return string.Empty;
            return ((Structure)tr.GetObject(structureId, OpenMode.ForRead)).Name;
        }

        /// <summary>
        /// The part data field of that name, 0 where the part has none.
        /// </summary>
        static string PartDataValue(Part part, string name)
        {
            PartDataField field = part.PartData.GetAllDataFields().FirstOrDefault(f => f.Name == name);
            return (field == null ? 0.0 : Convert.ToDouble(field.Value)).ToString();
        }
    }
}
