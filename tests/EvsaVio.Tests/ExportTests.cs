/*
 * Calls Exporter.Describe and Exporter.Export directly on a MainWindow with models open, with no
 * pane and no service. Written STL files are read back with Mesh, and 3MF files with the zip and
 * XML libraries. Besides the files themselves, the tests check that each export leaves the host as
 * it found it: user STL preferences, the active configuration, body and component visibility, and
 * the selection. Documents are opened in order, and the last one opened is the active one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using SolidWorks.Interop.swconst;
using SolidWorksStandIn;
using TelraRo;
using Xunit;

namespace EvsaVio.Tests
{
    /// <summary>Exporter.Describe and Exporter.Export against the SolidWorks stand-in's documents.</summary>
    public class ExportTests
    {
        /// <summary>
        /// Unlike Session, the window is never shown. The caller disposes it through using.
        /// </summary>
        private static MainWindow Open(params string[] models)
        {
            var app = new MainWindow();
            foreach (string model in models) app.OpenDocument(Session.Model(model));
            return app;
        }

        /// <summary>
        /// Only file names are compared, because the files are written to a folder the test does
        /// not choose.
        /// </summary>
        private static List<string> Names(ExportResult result) => result.Files.Select(Path.GetFileName).ToList();

        [Fact]
        public void DescribeNamesASingleSolidAfterTheDocument()
        {
            string knob = Path.Combine(Path.GetTempPath(), "Knob.SLDPRT");
            // A rooted path passes through Session.Model unchanged, so this one-body part is
            // opened as written.
            File.WriteAllText(knob, "type part\nconfiguration Default\nbody Body1 0 0 0 10 10 10\n");
            using (var app = Open(knob))
            {
                ActiveDocInfo info = Exporter.Describe(app);
                Assert.True(info.IsPart && info.Supports3mf);
                // A part with a single solid is offered under the document's name without
                // extension, not under its body name Body1.
                Assert.Equal(new[] { "Knob" }, info.ObjectNames);
                Assert.Equal("Default", info.ActiveConfiguration);

                // The selection uses the same name Describe reported.
                var result = Exporter.Export(app, new ExportOptions { SelectedObjects = { "Knob" } });
                Assert.Equal(new[] { "Knob.stl" }, Names(result));
            }
        }

        [Fact]
        public void StlIsRotatedAndTheUsersPreferencesComeBack()
        {
            using (var app = Open("Bracket.SLDPRT"))
            {
                // Values different from what the export uses, so the asserts at the end show they
                // were put back.
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLBinaryFormat, false);
                app.SetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swSTLQuality, 7);
                app.SetUserPreferenceDoubleValue((int)swUserPreferenceDoubleValue_e.swSTLDeviation, 0.5);

                // Custom quality with a 0.01 mm deviation: the header shows quality 2 and 1E-05,
                // that is 0.01 / 1000 metres.
                var result = Exporter.Export(app, new ExportOptions { Quality = "custom", DeviationMm = 0.01, AngleDeg = 5 });

                Assert.Equal(new[] { "Bracket.stl" }, Names(result));
                // Written in binary with the Custom quality and its tolerance in metres, then turned (x, y, z) -> (x, -z, y).
                Assert.Contains("quality 2 deviation 1E-05", File.ReadAllText(result.Files[0]).Substring(0, 80));
                // The minimum Y is -38, which comes from Z turning into -Y under the rotation.
                Assert.Equal(new float[] { 0, -38, 0, 60, 0, 40 }, Mesh.Bounds(Mesh.StlVertices(result.Files[0])));
                Assert.False(app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLBinaryFormat));
                Assert.Equal(7, app.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swSTLQuality));
                Assert.Equal(0.5, app.GetUserPreferenceDoubleValue((int)swUserPreferenceDoubleValue_e.swSTLDeviation));
            }
        }

        [Fact]
        public void EveryConfigurationGetsItsFileAndTheActiveOneComesBack()
        {
            using (var app = Open("Bracket.SLDPRT"))
            {
                // Every configuration gets its own file, named document_configuration.
                var result = Exporter.Export(app, new ExportOptions { ExportAllConfigs = true });

                Assert.Equal(new[] { "Bracket_Default.stl", "Bracket_Tall.stl" }, Names(result));
                // Index 1 is the minimum Y. Tall reaches -68 where Default reaches -38.
                Assert.Equal(-68, Mesh.Bounds(Mesh.StlVertices(result.Files[1]))[1]);
                Assert.Equal("Default", app.Documents[0].Active.Name);

                // Exporting one configuration that is not active still switches to it for the
                // export and back afterwards.
                result = Exporter.Export(app, new ExportOptions { Configuration = "Tall" });
                Assert.Equal(-68, Mesh.Bounds(Mesh.StlVertices(result.Files[0]))[1]);
                Assert.Equal("Default", app.Documents[0].Active.Name);
            }
        }

        [Fact]
        public void ASelectionIsExportedAloneAndVisibilityComesBack()
        {
            using (var app = Open("Bracket.SLDPRT"))
            {
                // Taken before exporting, so the same body objects are checked after the export.
                var bodies = app.Documents[0].Active.Solids;
                var result = Exporter.Export(app, new ExportOptions { SelectedObjects = { "Boss" } });
                // Only Boss's extent appears, so the other body was left out of the file.
                Assert.Equal(new float[] { 20, -38, 10, 40, -8, 30 }, Mesh.Bounds(Mesh.StlVertices(result.Files[0])));
                // Bodies hidden to isolate the selection are shown again.
                Assert.All(bodies, b => Assert.False(b.Hidden));

                // A body the user hid stays out of the file, and stays hidden.
                ((Body)bodies[1]).HideBody(true);
                result = Exporter.Export(app, new ExportOptions());
                // 36 vertices are 12 triangles, the hidden body's triangles being absent.
                Assert.Equal(36, Mesh.StlVertices(result.Files[0]).Count);
                Assert.True(bodies[1].Hidden);
            }
        }

        [Fact]
        public void OneFilePerComponentOfAnAssembly()
        {
            using (var app = Open("Frame.SLDASM"))
            {
                // In an assembly the objects are components, and each selected one gets its own
                // file named after it.
                var result = Exporter.Export(app, new ExportOptions { OneFilePerObject = true, SelectedObjects = { "Plate-1", "Pin-1" } });

                Assert.Equal(new[] { "Plate-1.stl", "Pin-1.stl" }, Names(result));
                // Files[1] is Pin-1, following the order in which the components were selected.
                Assert.Equal(new float[] { 90, -55, 30, 100, -5, 40 }, Mesh.Bounds(Mesh.StlVertices(result.Files[1])));
                Assert.All(app.Documents[0].Active.Solids, c => Assert.False(c.Hidden));
                // Any selection made for the export is cleared afterwards.
                Assert.Empty(app.Documents[0].Selection);
            }
        }

        [Fact]
        public void ThreeMfBuildItemsGetTheRotation()
        {
            using (var app = Open("Frame.SLDASM"))
            {
                var result = Exporter.Export(app, new ExportOptions { Format = "3mf" });

                Assert.Equal(new[] { "Frame.3mf" }, Names(result));
                using (var zip = ZipFile.OpenRead(result.Files[0]))
                using (var stream = zip.GetEntry("3D/3dmodel.model").Open())
                {
                    // Items are matched by local name, so the 3MF namespace does not matter.
                    var items = XDocument.Load(stream).Descendants().Where(e => e.Name.LocalName == "item").ToList();
                    // One build item for each of the assembly's three components.
                    Assert.Equal(3, items.Count);
                    // The 3MF row-vector matrix maps (x, y, z) to (x, -z, y) with no translation,
                    // the same turn applied to STL vertices.
                    Assert.All(items, i => Assert.Equal("1 0 0 0 0 1 0 -1 0 0 0 0", (string)i.Attribute("transform")));
                }
            }
        }

        [Fact]
        public void ExportRefusesWhatItCannotWrite()
        {
            // The drawing is opened first, so the part is active until the drawing is activated
            // further down.
            using (var app = Open("Bracket.SLDDRW", "Bracket.SLDPRT"))
            {
                // Revision 26 is before 3MF support, so Describe stops offering it and Export
                // refuses with a message naming 2019. The finally clears the variable so later
                // tests see no revision override.
                Environment.SetEnvironmentVariable("SLDWORKS_REVISION", "26.0.0");
                try
                {
                    Assert.False(Exporter.Describe(app).Supports3mf);
                    Assert.Contains("2019", Assert.Throws<InvalidOperationException>(
                        () => Exporter.Export(app, new ExportOptions { Format = "3mf" })).Message);
                }
                finally { Environment.SetEnvironmentVariable("SLDWORKS_REVISION", null); }

                // A selection that matches no object leaves nothing to write, which is an error
                // rather than an empty result.
                Assert.Contains("Nothing was exported", Assert.Throws<InvalidOperationException>(
                    () => Exporter.Export(app, new ExportOptions { OneFilePerObject = true, SelectedObjects = { "Gone" } })).Message);

                // With the drawing active, export is refused outright.
                app.Activate(app.Documents[0]);
                Assert.Contains("drawings", Assert.Throws<InvalidOperationException>(
                    () => Exporter.Export(app, new ExportOptions())).Message);
            }
        }
    }
}
