// Part of the SolidWorks stand-in (see MainWindow.cs): Extension.SaveAs for .stl and .3mf, writing
// the visible boxes of the active configuration as triangle meshes, in millimetres.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorksStandIn
{
    internal static class MeshFile
    {
        /// <summary>Writes the file; false for a type that the stand-in can't export.</summary>
        public static bool Write(Document doc, string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            List<Solid> solids = doc.VisibleSolids().ToList();
            if (ext == ".stl") WriteStl(doc, path, solids);
            else if (ext == ".3mf") WriteThreeMf(path, solids);
            else return false;
            return true;
        }

        /// <summary>Corner i of a box: bit 0 picks the X side, bit 1 the Y side, bit 2 the Z side.</summary>
        private static double[] Corner(Solid s, int i) =>
            Enumerable.Range(0, 3).Select(a => (i & (1 << a)) != 0 ? s.Max[a] : s.Min[a]).ToArray();

        /// <summary>
        /// The 12 triangles of a box as corner indices, wound counter-clockwise seen from outside,
        /// each with the axis and side of its face.
        /// </summary>
        private static IEnumerable<(int[] corners, int axis, int side)> Triangles()
        {
            for (int a = 0; a < 3; a++)
            {
                int u = (a + 1) % 3, v = (a + 2) % 3;
                for (int side = 0; side < 2; side++)
                {
                    int[] q = { 0, 1 << u, (1 << u) | (1 << v), 1 << v };
                    for (int k = 0; k < 4; k++) q[k] |= side << a;
                    // u then v turns about +a, so the face on the low side is wound the other way.
                    if (side == 1) { yield return (new[] { q[0], q[1], q[2] }, a, 1); yield return (new[] { q[0], q[2], q[3] }, a, 1); }
                    else { yield return (new[] { q[0], q[2], q[1] }, a, 0); yield return (new[] { q[0], q[3], q[2] }, a, 0); }
                }
            }
        }

        private static void WriteStl(Document doc, string path, List<Solid> solids)
        {
            Preferences p = doc.Preferences;
            // Quality, deviation and angle only go into the header text: each box always becomes
            // the same 12 triangles, whereas SolidWorks uses these settings to tessellate.
            string header = string.Format(CultureInfo.InvariantCulture, "{0} quality {1} deviation {2} angle {3}",
                doc.GetTitle(), p.Integer(swUserPreferenceIntegerValue_e.swSTLQuality),
                p.Double(swUserPreferenceDoubleValue_e.swSTLDeviation), p.Double(swUserPreferenceDoubleValue_e.swSTLAngleTolerance));
            // Coordinates go out as stored, in millimetres, and all solids go into one file:
            // swExportStlUnits, swSTLDontTranslateToPositive and swSTLComponentsIntoOneFile are
            // not read, though SolidWorks uses them to pick the unit, move the mesh into positive
            // space and write an assembly as one file per component.
            var facets = solids.SelectMany(s => Triangles().Select(t =>
            {
                var normal = new double[3];
                normal[t.axis] = t.side == 1 ? 1 : -1;
                return new[] { normal }.Concat(t.corners.Select(c => Corner(s, c))).ToArray();
            })).ToList();

            if (p.Toggle(swUserPreferenceToggle_e.swSTLBinaryFormat))
            {
                using (var w = new BinaryWriter(File.Create(path)))
                {
                    byte[] head = new byte[80];
                    Encoding.ASCII.GetBytes(header, 0, Math.Min(80, header.Length), head, 0);
                    w.Write(head);
                    w.Write((uint)facets.Count);
                    foreach (double[][] facet in facets)
                    {
                        foreach (double[] vector in facet)
                            foreach (double x in vector) w.Write((float)x);
                        w.Write((ushort)0);
                    }
                }
                return;
            }

            var text = new StringBuilder("solid " + header + "\n");
            foreach (double[][] facet in facets)
            {
                text.Append(" facet normal " + Format(facet[0]) + "\n  outer loop\n");
                foreach (double[] vertex in facet.Skip(1)) text.Append("   vertex " + Format(vertex) + "\n");
                text.Append("  endloop\n endfacet\n");
            }
            File.WriteAllText(path, text.Append("endsolid\n").ToString());
        }

        private static string Format(double[] v) =>
            string.Join(" ", v.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));

        private static void WriteThreeMf(string path, List<Solid> solids)
        {
            XNamespace ns = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
            var objects = solids.Select((s, i) => new XElement(ns + "object",
                new XAttribute("id", i + 1), new XAttribute("name", s.Label), new XAttribute("type", "model"),
                new XElement(ns + "mesh",
                    new XElement(ns + "vertices", Enumerable.Range(0, 8).Select(c =>
                    {
                        double[] v = Corner(s, c);
                        return new XElement(ns + "vertex", new XAttribute("x", v[0]), new XAttribute("y", v[1]), new XAttribute("z", v[2]));
                    })),
                    new XElement(ns + "triangles", Triangles().Select(t => new XElement(ns + "triangle",
                        new XAttribute("v1", t.corners[0]), new XAttribute("v2", t.corners[1]), new XAttribute("v3", t.corners[2])))))));
            var model = new XDocument(new XElement(ns + "model", new XAttribute("unit", "millimeter"),
                new XElement(ns + "resources", objects),
                new XElement(ns + "build", solids.Select((s, i) => new XElement(ns + "item", new XAttribute("objectid", i + 1))))));

            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                WriteEntry(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/></Types>");
                WriteEntry(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/></Relationships>");
                WriteEntry(zip, "3D/3dmodel.model", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + model.ToString(SaveOptions.DisableFormatting));
            }
        }

        private static void WriteEntry(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }
    }
}
