using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TelraRo
{
    /// <summary>
    /// Re-orients exported meshes by a +90° rotation about X, so geometry that ran
    /// along Z now runs along Y. Binary STL facets are rotated in place; for 3MF the
    /// rotation is appended to each build item's transform.
    /// </summary>
    internal static class MeshOrient
    {
        /// <summary>
        /// Rotation about the X axis: (X, Y, Z) → (X, −Z, Y), as a 3MF row-major
        /// 3×4 transform (3×3 matrix followed by the translation row).
        /// </summary>
        private static readonly double[] Rotation3mf = { 1, 0, 0, 0, 0, 1, 0, -1, 0, 0, 0, 0 };

        /// <summary>Orients the exported file in place. Best-effort — never throws.</summary>
        public static void ReorientFile(string path, string format)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                byte[] rotated = format == "3mf" ? RotateThreeMf(data) : RotateBinaryStl(data);
                // The file is only rewritten when the rotation produced new bytes. A file that is
                // left as it is comes back as the same reference.
                if (!ReferenceEquals(rotated, data)) File.WriteAllBytes(path, rotated);
            }
            catch { /* leave the file exactly as SolidWorks wrote it */ }
        }

        /// <summary>
        /// Rotates every facet of a binary STL: each 50-byte triangle record is
        /// 12 floats (normal + 3 vertices) plus a 2-byte attribute count. Only
        /// binary STL is reshaped — a file whose size doesn't match its facet count
        /// is left as exported.
        /// </summary>
        private static byte[] RotateBinaryStl(byte[] stl)
        {
            if (stl == null || stl.Length < 84) return stl;
            uint count = BitConverter.ToUInt32(stl, 80);
            // A long value is used so that a huge facet count can't overflow int. An ASCII STL
            // usually fails this size check and is left untouched.
            long expected = 84L + (long)count * 50;
            if (stl.Length < expected) return stl;
            stl = (byte[])stl.Clone();

            int offset = 84;
            for (uint t = 0; t < count; t++)
            {
                // The normal is rotated together with the vertices, so it stays perpendicular to
                // its facet.
                for (int v = 0; v < 4; v++) // normal + the three vertices
                {
                    float y = BitConverter.ToSingle(stl, offset + 4);
                    float z = BitConverter.ToSingle(stl, offset + 8);
                    // (x, y, z) → (x, −z, y): new y = −old z, new z = old y
                    WriteFloat(stl, offset + 4, -z);
                    WriteFloat(stl, offset + 8, y);
                    offset += 12;
                }
                // This skips the 2-byte attribute field. The offsets depend on exactly 50 bytes
                // per facet.
                offset += 2;
            }
            return stl;
        }

        private static void WriteFloat(byte[] buf, int offset, float value)
        {
            byte[] b = BitConverter.GetBytes(value);
            buf[offset] = b[0]; buf[offset + 1] = b[1]; buf[offset + 2] = b[2]; buf[offset + 3] = b[3];
        }

        /// <summary>
        /// Appends the rotation to each build item's transform inside the
        /// 3MF package's .model parts. Returns the input untouched on any failure.
        /// </summary>
        private static byte[] RotateThreeMf(byte[] data)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    // The bytes are copied into a stream that can grow, because Update mode needs
                    // to read and write, and a MemoryStream built directly from an array can't be
                    // resized.
                    ms.Write(data, 0, data.Length);
                    ms.Position = 0;
                    bool changed = false;

                    // The stream is kept open with leaveOpen so ToArray can read it after disposal
                    // has written out the central directory.
                    using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, leaveOpen: true))
                    {
                        // The entries are copied to a list before the loop, because rewriting
                        // entries while enumerating the live collection would not be safe.
                        foreach (var entry in zip.Entries.ToList())
                        {
                            if (!entry.FullName.EndsWith(".model", StringComparison.OrdinalIgnoreCase)) continue;

                            XDocument doc;
                            using (var s = entry.Open()) doc = XDocument.Load(s);

                            if (!ApplyRotation(doc)) continue;

                            using (var s = entry.Open())
                            {
                                // Truncating is required. Without it, a shorter rewritten document
                                // would leave old bytes at the end of the entry.
                                s.SetLength(0);
                                // Writing UTF-8 without a byte order mark keeps the part's
                                // encoding plain UTF-8.
                                using (var w = new StreamWriter(s, new UTF8Encoding(false)))
                                    doc.Save(w);
                            }
                            changed = true;
                        }
                    }

                    return changed ? ms.ToArray() : data;
                }
            }
            catch { return data; }
        }

        /// <summary>
        /// Combines each build item's transform with the rotation (an item without
        /// a transform gets the rotation alone). Returns whether any item was changed.
        /// </summary>
        private static bool ApplyRotation(XDocument doc)
        {
            if (doc.Root == null) return false;
            XNamespace ns = doc.Root.GetDefaultNamespace();
            var build = doc.Root.Element(ns + "build");
            if (build == null) return false;

            bool changed = false;
            foreach (var item in build.Elements(ns + "item"))
            {
                string current = (string)item.Attribute("transform");
                // A row vector times a matrix applies the item's own transform first and then the
                // rotation, so the rotation happens in world space.
                double[] transform = current == null ? Rotation3mf : Multiply(ParseTransform(current), Rotation3mf);
                item.SetAttributeValue("transform", FormatTransform(transform));
                changed = true;
            }
            return changed;
        }

        /// <summary>Parses a 3MF transform (12 numbers); missing or bad values read as 0.</summary>
        private static double[] ParseTransform(string s)
        {
            string[] parts = s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var m = new double[12];
            for (int i = 0; i < 12 && i < parts.Length; i++)
                double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out m[i]);
            return m;
        }

        private static string FormatTransform(double[] m)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 12; i++)
            {
                if (i > 0) sb.Append(' ');
                // The "R" format round-trips every double exactly, so repeated rotations don't
                // lose precision.
                sb.Append(m[i].ToString("R", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Composes two 3MF affine transforms: applies <paramref name="a"/> first,
        /// then <paramref name="b"/>.
        /// </summary>
        private static double[] Multiply(double[] a, double[] b)
        {
            var result = new double[12];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    // This is row-vector math: row 3 is the translation, and the implied fourth
                    // column is (0,0,0,1). Example: a translation of (0,0,5) with Rotation3mf
                    // gives (0,−5,0).
                    double sum = a[row * 3] * b[col]
                               + a[row * 3 + 1] * b[3 + col]
                               + a[row * 3 + 2] * b[6 + col];
                    if (row == 3) sum += b[9 + col]; // translation row picks up b's translation
                    result[row * 3 + col] = sum;
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Failure reported by the EvsaVio API.
    /// </summary>
    internal class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }
}
