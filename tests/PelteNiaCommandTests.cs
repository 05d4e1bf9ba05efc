using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.Interop;
using Xunit;

namespace PelteNia.Tests
{
    // PELTELINDrainage as DrawingImport drives it: NETLOAD of the built plug-in beside the program,
    // then the LISP call with both paths, through the AutoCAD stand-in.
    public class PelteNiaCommandTests
    {
        /// <summary>
        /// S-1 has a positive offset, so it lies right of the alignment. S-2 has a negative offset,
        /// so it lies left. S-3 has no alignment, and its positive offset should still give Side
        /// False. P-1 has an empty End, and P-2 is rectangular.
        /// </summary>
        const string Drawing = @"<Drawing>
  <Alignment Name='CL Main' />
  <Network Name='STORM'>
    <Structure Name='S-1' PartDescription='MES' PartSizeName='MES 18 inch' Alignment='CL Main' Station='1025.5' Offset='12'>
      <PartData Name='CY' Value='2.5' />
    </Structure>
    <Structure Name='S-2' PartDescription='Curb Inlet' PartSizeName='Inlet Type C J Bot' Alignment='CL Main' Station='1100' Offset='-8' />
    <Structure Name='S-3' PartDescription='Junction Box' PartSizeName='Junction Box' Station='0' Offset='5' />
    <Pipe Name='P-1' PartSizeName='18 inch RCP' Shape='Circular' InnerDiameterOrWidth='1.5' Length2D='40.4' Start='S-1' End='' />
    <Pipe Name='P-2' PartSizeName='24 x 36 CBC' Shape='Rectangular' InnerDiameterOrWidth='3' Length2D='12' Start='S-2' End='S-3' />
  </Network>
</Drawing>";

        [Fact]
        public void PELTELINDrainage_writes_the_drawings_structures_and_pipes()
        {
            // A random folder name keeps runs apart, so that an older Drainage.xml cannot satisfy
            // the assertions.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string drawingPath = Path.Combine(folder, "Road.dwg");
            string drainagePath = Path.Combine(folder, "Drainage.xml");
            File.WriteAllText(drawingPath, Drawing);

            AcadApplication app = new AcadApplicationClass();
            AcadDocument acadDoc = app.ActiveDocument;
            string pathCommand = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelteNiaCommand.dll");
            // Backslashes in the path are doubled because a LISP string treats a single backslash
            // as an escape. The trailing space ends the input as Enter would.
            acadDoc.SendCommand("(command \"NETLOAD\" \"" + pathCommand.Replace("\\", "\\\\") + "\") ");
            acadDoc.SendCommand("( PELTELINDrainage \"" + drawingPath.Replace("\\", "\\\\") + "\" \"" + drainagePath.Replace("\\", "\\\\") + "\" ) ");

            XElement root = XDocument.Load(drainagePath).Root;
            XElement[] structures = root.Elements("Structures").Elements("Structure").ToArray();
            Assert.Equal(new[] { "S-1", "S-2", "S-3" }, structures.Select(s => s.Attribute("Name").Value));
            Assert.Equal("CL Main", structures[0].Attribute("Alignment").Value);
            // The station 1025.5 becomes "10+25.50": floor(1025.5 / 100) gives 10, and 1025.5 %
            // 100 gives 25.5, which the "00.00" format writes as 25.50.
            Assert.Equal("10+25.50", structures[0].Attribute("Station").Value);
            Assert.True(bool.Parse(structures[0].Attribute("Side").Value));
            Assert.False(bool.Parse(structures[1].Attribute("Side").Value));
            // The value is parsed in the current culture, the same culture the command used to
            // write it. LB is absent from S-1's part data, so the next line expects the 0 default.
            Assert.Equal(2.5, double.Parse(structures[0].Attribute("CY").Value));
            Assert.Equal(0.0, double.Parse(structures[0].Attribute("LB").Value));
            // No reference alignment: no alignment or station, and not right of one.
            Assert.Equal(string.Empty, structures[2].Attribute("Alignment").Value + structures[2].Attribute("Station").Value);
            Assert.False(bool.Parse(structures[2].Attribute("Side").Value));

            XElement[] pipes = root.Elements("Pipes").Elements("Pipe").ToArray();
            XElement pipe = pipes[0];
            Assert.Equal("S-1", pipe.Attribute("StructureStartName").Value);
            Assert.Equal(string.Empty, pipe.Attribute("StructureEndName").Value);
            Assert.True(bool.Parse(pipe.Attribute("IsRound").Value));
            // An InnerDiameterOrWidth of 1.5 feet times 12 gives 18 inches.
            Assert.Equal(18, int.Parse(pipe.Attribute("Diameter").Value));
            // A Length2D of 40.4 rounds to 40 before it is written as a whole number.
            Assert.Equal(40, int.Parse(pipe.Attribute("Length").Value));
            Assert.Equal("S-3", pipes[1].Attribute("StructureEndName").Value);
            Assert.False(bool.Parse(pipes[1].Attribute("IsRound").Value));
        }
    }
}
