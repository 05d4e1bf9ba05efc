// A stand-in for AutoCAD's and Civil 3D's drawing database, which cannot run here: not their code,
// only the members that the plug-in PelteNiaCommand calls. A drawing is a small XML text file:
//
// <Drawing>
//   <Alignment Name="CL MAIN" />
//   <Network Name="STORM">
//     <Structure Name="S-1" PartDescription="MES" PartSizeName="MES 18 inch"
//                Alignment="CL MAIN" Station="1025.5" Offset="12.0">
//       <PartData Name="CY" Value="2.5" />
//     </Structure>
//     <Pipe Name="P-1" PartSizeName="18 inch RCP" Shape="Circular" InnerDiameterOrWidth="1.5"
//           Length2D="40.2" Start="S-1" End="" />
//   </Network>
// </Drawing>
//
// Numbers use a dot; lengths are in feet. A structure's Alignment (its reference alignment) and a
// pipe's Start and End name objects of the drawing; empty or left out, they are not set. Offset is
// negative left of the alignment. Shape is a SweptShape name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject target)
        {
            Target = target;
        }

        internal DBObject Target { get; private set; }

        public static ObjectId Null { get { return new ObjectId(); } }
        public bool IsNull { get { return Target == null; } }
    }

    public class ObjectIdCollection : List<ObjectId>
    {
    }

    public class DBObject
    {
    }

    public class Database : IDisposable
    {
        internal readonly ObjectIdCollection networkIds = new ObjectIdCollection();
        readonly TransactionManager transactionManager = new TransactionManager();

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
        }

        public TransactionManager TransactionManager { get { return transactionManager; } }

        /// <summary>
        /// This stub reads the XML format shown above in place of a DWG file, and it ignores the
        /// mode, the conversion flag and the password.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare mode, bool allowCPConversion, string password)
        {
            XElement drawing = XDocument.Load(fileName).Root;
            Dictionary<string, Alignment> alignments = drawing.Elements("Alignment")
                .ToDictionary(a => (string)a.Attribute("Name"), a => new Alignment { Name = (string)a.Attribute("Name") });

            foreach (XElement networkElement in drawing.Elements("Network"))
            {
                var network = new Network();
                var structures = new Dictionary<string, Structure>();
                foreach (XElement s in networkElement.Elements("Structure"))
                {
                    var structure = new Structure { Station = Number(s, "Station"), Offset = Number(s, "Offset") };
                    ReadPart(structure, s);
                    Alignment alignment;
                    if (alignments.TryGetValue((string)s.Attribute("Alignment") ?? string.Empty, out alignment))
                        structure.RefAlignmentId = new ObjectId(alignment);
                    structures[structure.Name] = structure;
                    network.structureIds.Add(new ObjectId(structure));
                }
                foreach (XElement p in networkElement.Elements("Pipe"))
                {
                    var pipe = new Pipe
                    {
                        CrossSectionalShape = (SweptShape)Enum.Parse(typeof(SweptShape), (string)p.Attribute("Shape")),
                        InnerDiameterOrWidth = Number(p, "InnerDiameterOrWidth"),
                        Length2D = Number(p, "Length2D")
                    };
                    ReadPart(pipe, p);
                    Structure attached;
                    if (structures.TryGetValue((string)p.Attribute("Start") ?? string.Empty, out attached))
                        pipe.StartStructureId = new ObjectId(attached);
                    if (structures.TryGetValue((string)p.Attribute("End") ?? string.Empty, out attached))
                        pipe.EndStructureId = new ObjectId(attached);
                    network.pipeIds.Add(new ObjectId(pipe));
                }
                networkIds.Add(new ObjectId(network));
            }
        }

        static void ReadPart(Part part, XElement element)
        {
            part.Name = (string)element.Attribute("Name");
            part.PartDescription = (string)element.Attribute("PartDescription") ?? string.Empty;
            part.PartSizeName = (string)element.Attribute("PartSizeName");
            part.PartData.fields.AddRange(element.Elements("PartData")
                .Select(f => new PartDataField { Name = (string)f.Attribute("Name"), Value = Number(f, "Value") }));
        }

        static double Number(XElement element, string name)
        {
            return double.Parse((string)element.Attribute(name), CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public class Transaction : IDisposable
    {
        /// <summary>
        /// In this stub a null id gives null, unlike AutoCAD, which throws for a null ObjectId. The
        /// open mode is ignored.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.Target;
        }

        /// <summary>
        /// This Dispose does nothing. In AutoCAD, disposing a transaction that was not committed
        /// aborts it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Autodesk.Civil
{
    public enum SweptShape
    {
        Circular,
        EggShaped,
        Elliptical,
        Rectangular
    }
}

namespace Autodesk.Civil.ApplicationServices
{
    public class CivilDocument
    {
        readonly Database database;

        CivilDocument(Database database)
        {
            this.database = database;
        }

        public static CivilDocument GetCivilDocument(Database database)
        {
            return new CivilDocument(database);
        }

        public ObjectIdCollection GetPipeNetworkIds()
        {
            return database.networkIds;
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public class Entity : DBObject
    {
        public string Name { get; internal set; }
    }

    public class Alignment : Entity
    {
        /// <summary>
        /// Formats a station as hundreds "+" the rest, for example 1025.5 as "10+25.50". The
        /// stand-in's alignments have no station equations.
        /// </summary>
        public string GetStationStringWithEquations(double rawStation)
        {
            double station = Math.Round(Math.Abs(rawStation), 2);
            return (rawStation < 0 ? "-" : string.Empty) + Math.Floor(station / 100) + "+" + (station % 100).ToString("00.00", CultureInfo.InvariantCulture);
        }
    }

    public class Network : Entity
    {
        internal readonly ObjectIdCollection structureIds = new ObjectIdCollection();
        internal readonly ObjectIdCollection pipeIds = new ObjectIdCollection();

        public ObjectIdCollection GetStructureIds()
        {
            return structureIds;
        }

        public ObjectIdCollection GetPipeIds()
        {
            return pipeIds;
        }
    }

    public class Part : Entity
    {
        readonly PartDataRecord partData = new PartDataRecord();

        public string PartDescription { get; internal set; }
        public string PartSizeName { get; internal set; }
        public ObjectId RefAlignmentId { get; internal set; }
        public PartDataRecord PartData { get { return partData; } }
    }

    public class Structure : Part
    {
        public double Station { get; internal set; }
        public double Offset { get; internal set; }
    }

    public class Pipe : Part
    {
        public SweptShape CrossSectionalShape { get; internal set; }
        public double InnerDiameterOrWidth { get; internal set; }
        public double Length2D { get; internal set; }
        public ObjectId StartStructureId { get; internal set; }
        public ObjectId EndStructureId { get; internal set; }
    }

    public class PartDataRecord
    {
        internal readonly List<PartDataField> fields = new List<PartDataField>();

        public PartDataField[] GetAllDataFields()
        {
            return fields.ToArray();
        }
    }

    public class PartDataField
    {
        public string Name { get; internal set; }
        public object Value { get; internal set; }
    }
}
