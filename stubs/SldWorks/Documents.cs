// Part of the SolidWorks stand-in (see MainWindow.cs): parts, assemblies and drawings read from a
// small text file instead of SolidWorks' own formats. Each line is one of
//   type part|assembly|drawing
//   configuration NAME
//   body NAME X0 Y0 Z0 X1 Y1 Z1        (a part's solid body in the configuration above: a box in mm)
//   component NAME X0 Y0 Z0 X1 Y1 Z1   (an assembly's top-level component, likewise)
// and lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksStandIn
{
    /// <summary>A body or a component: a named box between two corners, in millimetres.</summary>
    public abstract class Solid
    {
        public string Label;
        public double[] Min, Max;
        public bool Hidden;
        public Document Owner;
    }

    public class Body : Solid, Body2
    {
        public string Name => Label;
        public bool Visible => !Hidden;
        public void HideBody(bool hidden) { Hidden = hidden; Owner.OnChanged(); }
    }

    public class Component : Solid, Component2
    {
        public string Name2 => Label;
        /// <summary>
        /// Ignores considerSuppressed; in SolidWorks, passing true also reports a suppressed
        /// component as hidden.
        /// </summary>
        public bool IsHidden(bool considerSuppressed) => Hidden;

        public bool Select4(bool append, SelectData data, bool showPopup)
        {
            if (!append) Owner.Selection.Clear();
            if (!Owner.Selection.Contains(this)) Owner.Selection.Add(this);
            return true;
        }
    }

    public class Config : Configuration
    {
        public string Name { get; set; }
        public readonly List<Solid> Solids = new List<Solid>();
    }

    public class SelectionData : SelectData
    {
    }

    /// <summary>An open document; it is its own extension, configuration manager and selection manager.</summary>
    public class Document : ModelDoc2, ModelDocExtension, ConfigurationManager, SelectionMgr
    {
        public readonly swDocumentTypes_e Type;
        public readonly string Path;
        public readonly List<Config> Configs = new List<Config>();
        public readonly List<Component> Selection = new List<Component>();
        public Config Active;
        public Preferences Preferences;

        /// <summary>Raised when what the window shows of the document changes.</summary>
        public event Action Changed;

        protected Document(swDocumentTypes_e type, string path)
        {
            Type = type;
            Path = path;
        }

        public static Document Open(string path, Preferences preferences)
        {
            Document doc = null;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#")) continue;
                if (f[0] == "type")
                {
                    doc = f[1] == "part" ? new PartDocument(path)
                        : f[1] == "assembly" ? new AssemblyDocument(path)
                        : f[1] == "drawing" ? new Document(swDocumentTypes_e.swDocDRAWING, path)
                        : throw new FormatException("Unknown document type " + f[1]);
                }
                else if (f[0] == "configuration")
                    doc.Configs.Add(new Config { Name = f[1] });
                else if ((f[0] == "body" && doc is PartDocument) || (f[0] == "component" && doc is AssemblyDocument))
                {
                    Solid solid = f[0] == "body" ? (Solid)new Body() : new Component();
                    double[] n = f.Skip(2).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    solid.Label = f[1];
                    solid.Min = n.Take(3).ToArray();
                    solid.Max = n.Skip(3).Take(3).ToArray();
                    solid.Owner = doc;
                    doc.Configs.Last().Solids.Add(solid);
                }
                else
                    throw new FormatException(path + ": cannot read \"" + line + "\"");
            }
            if (doc == null) throw new FormatException(path + " names no document type.");
            doc.Active = doc.Configs.FirstOrDefault();
            doc.Preferences = preferences;
            return doc;
        }

        internal void OnChanged() => Changed?.Invoke();

        /// <summary>What an export writes: the visible bodies or components of the active configuration.</summary>
        public IEnumerable<Solid> VisibleSolids() => Active == null ? Enumerable.Empty<Solid>() : Active.Solids.Where(s => !s.Hidden);

        // ModelDoc2
        public new int GetType() => (int)Type;
        public object GetConfigurationNames() => Configs.Select(c => c.Name).ToArray();
        public ConfigurationManager ConfigurationManager => this;
        public string GetPathName() => Path;
        public string GetTitle() => System.IO.Path.GetFileName(Path);
        public object SelectionManager => this;
        public ModelDocExtension Extension => this;

        public bool ShowConfiguration2(string name)
        {
            Config config = Configs.FirstOrDefault(c => c.Name == name);
            if (config == null) return false;
            Active = config;
            Selection.Clear();
            OnChanged();
            return true;
        }

        public void ClearSelection2(bool all) => Selection.Clear();
        public void HideComponent2() => SetSelectionHidden(true);
        public void ShowComponent2() => SetSelectionHidden(false);

        private void SetSelectionHidden(bool hidden)
        {
            foreach (Component c in Selection) c.Hidden = hidden;
            OnChanged();
        }

        // ConfigurationManager, SelectionMgr
        public Configuration ActiveConfiguration => Active;
        public SelectData CreateSelectData() => new SelectionData();

        // ModelDocExtension
        public bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            // Only .stl and .3mf are written, any other extension gives errors = 1 and false, and
            // version, options and exportData are ignored; SolidWorks saves many formats and sets
            // swFileSaveError_e flags in errors.
            warnings = 0;
            errors = MeshFile.Write(this, name) ? 0 : 1;
            return errors == 0;
        }
    }

    public class PartDocument : Document, PartDoc
    {
        public PartDocument(string path) : base(swDocumentTypes_e.swDocPART, path) { }

        /// <summary>
        /// Ignores bodyType; SolidWorks returns only bodies of the requested type, such as solid or
        /// sheet bodies.
        /// </summary>
        public object GetBodies2(int bodyType, bool visibleOnly) =>
            Active == null ? new object[0] : Active.Solids.Where(s => !visibleOnly || !s.Hidden).Cast<object>().ToArray();
    }

    public class AssemblyDocument : Document, AssemblyDoc
    {
        public AssemblyDocument(string path) : base(swDocumentTypes_e.swDocASSEMBLY, path) { }

        /// <summary>
        /// Ignores topLevelOnly; in SolidWorks, false also returns the components inside
        /// subassemblies, which the text format can't describe.
        /// </summary>
        public object GetComponents(bool topLevelOnly) =>
            Active == null ? new object[0] : Active.Solids.Cast<object>().ToArray();
    }

    /// <summary>The user's preferences, kept for the session.</summary>
    public class Preferences
    {
        public readonly Dictionary<int, bool> Toggles = new Dictionary<int, bool>();
        public readonly Dictionary<int, int> Integers = new Dictionary<int, int>();
        public readonly Dictionary<int, double> Doubles = new Dictionary<int, double>();

        /// <summary>
        /// Unset keys read as false or 0 and nothing outlives the session, whereas SolidWorks
        /// stores its options and has its own defaults.
        /// </summary>
        public bool Toggle(swUserPreferenceToggle_e key) => Toggles.TryGetValue((int)key, out bool v) && v;
        public int Integer(swUserPreferenceIntegerValue_e key) => Integers.TryGetValue((int)key, out int v) ? v : 0;
        public double Double(swUserPreferenceDoubleValue_e key) => Doubles.TryGetValue((int)key, out double v) ? v : 0;
    }
}
