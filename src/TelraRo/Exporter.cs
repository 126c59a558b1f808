using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace TelraRo
{
    /// <summary>User's export settings.</summary>
    internal class ExportOptions
    {
        public string Format = "stl";        // stl | 3mf
        public string Configuration = "";   // export only this configuration ("" = the active one)
        public bool ExportAllConfigs;       // export every configuration instead
        public string Quality = "fine";     // coarse | fine | custom
        public bool OneFilePerObject;       // split into separate files per body/component
        public double DeviationMm;          // only used when Quality = custom
        public double AngleDeg;             // only used when Quality = custom
        /// <summary>
        /// Bodies (parts) / components (assemblies) to export, by name. Empty = everything.
        /// </summary>
        public List<string> SelectedObjects = new List<string>();
    }

    internal class ExportResult
    {
        public string TempDir;
        public List<string> Files = new List<string>();
    }

    /// <summary>What the panel needs to know about the document that's active right now.</summary>
    internal class ActiveDocInfo
    {
        public bool HasDocument;
        public bool IsPart;
        public bool IsAssembly;
        public string Title = "";
        public List<string> ConfigurationNames = new List<string>();
        public string ActiveConfiguration = "";
        public bool Supports3mf;

        /// <summary>
        /// Names of everything the user can pick for export:
        /// bodies for a part, top-level components for an assembly.
        /// </summary>
        public List<string> ObjectNames = new List<string>();

        /// <summary>Label for ObjectNames.</summary>
        public string ObjectLabel = "Objects";
    }

    /// <summary>
    /// Drives SolidWorks' ModelDoc2.Extension.SaveAs to write the active part or
    /// assembly as STL (default) or 3MF, honoring the user's chosen mesh quality,
    /// configurations, body/component selection, and one-file-per-object option.
    /// Also returns the export temp folder so the caller can pick up the files.
    /// </summary>
    internal static class Exporter
    {
        /// <summary>
        /// SolidWorks reads this value for swExportStlUnits, so every exported mesh is written in
        /// millimetres whatever the document's units are.
        /// </summary>
        private const int StlUnitsMillimeters = 0;          // millimetres
        /// <summary>
        /// Compared against the major part of RevisionNumber. Both Describe and Export check it, so
        /// the panel and the exporter agree on when 3MF is offered.
        /// </summary>
        private const int First3mfMajorVersion = 27;        // SolidWorks 2019, the first with 3MF export

        /// <summary>
        /// Snapshot of the active document — drives the UI without exposing
        /// SolidWorks COM types to the panel. A drawing <b>is</b> reported as a
        /// document (HasDocument/Title), but never as exportable (IsPart/IsAssembly false).
        /// </summary>
        public static ActiveDocInfo Describe(ISldWorks swApp)
        {
            var info = new ActiveDocInfo();
            // A null app and an app with no open document both give an info object with
            // HasDocument false. The panel treats either as "nothing to export".
            ModelDoc2 model = swApp?.IActiveDoc2;
            if (model == null) return info;

            var type = (swDocumentTypes_e)model.GetType();
            info.HasDocument = true;
            info.IsPart = type == swDocumentTypes_e.swDocPART;
            info.IsAssembly = type == swDocumentTypes_e.swDocASSEMBLY;
            info.Title = SafeTitle(model);
            info.Supports3mf = MajorVersion(swApp) >= First3mfMajorVersion;

            string[] configs = model.GetConfigurationNames() as string[];
            if (configs != null) info.ConfigurationNames = configs.ToList();

            try
            {
                // If the configuration can't be read, this stays empty instead of failing the
                // whole snapshot. Empty later means "use whatever is active".
                string activeName = model.ConfigurationManager?.ActiveConfiguration?.Name;
                info.ActiveConfiguration = activeName ?? "";
            }
            catch { info.ActiveConfiguration = ""; }

            if (info.IsPart)
            {
                info.ObjectLabel = "Bodies";
                // These are the same display names that HideEverythingExcept matches against, so a
                // name picked in the panel always finds its body.
                foreach (var entry in SolidBodyEntries(model)) info.ObjectNames.Add(entry.Value);
            }
            else if (info.IsAssembly)
            {
                info.ObjectLabel = "Components";
                foreach (Component2 comp in TopLevelComponents(model)) info.ObjectNames.Add(comp.Name2);
            }

            return info;
        }

        /// <summary>
        /// Exports every configuration for <paramref name="opts"/> / the chosen objects.
        /// Returns the temp folder plus all written files.
        /// </summary>
        public static ExportResult Export(ISldWorks swApp, ExportOptions opts, Action<string> log = null)
        {
            if (log == null) log = _ => { };
            ModelDoc2 model = swApp?.IActiveDoc2;
            if (model == null)
                throw new InvalidOperationException("No active SolidWorks document. Open a part or assembly first.");

            var type = (swDocumentTypes_e)model.GetType();
            bool isPart = type == swDocumentTypes_e.swDocPART;
            bool isAssembly = type == swDocumentTypes_e.swDocASSEMBLY;
            if (!isPart && !isAssembly)
                throw new InvalidOperationException(
                    "EvsaVio can only export parts and assemblies, not drawings.");

            // Any format string other than "3mf" falls back to STL, including null or a value with
            // different letter case.
            string ext = opts.Format == "3mf" ? "3mf" : "stl";
            if (ext == "3mf" && MajorVersion(swApp) < First3mfMajorVersion)
                throw new InvalidOperationException(
                    "3MF export needs SolidWorks 2019 or newer. Choose STL instead.");

            string baseName = SafeName(SafeTitle(model), "model");
            // Each export gets its own fresh folder under a new GUID, so runs never collide. The
            // caller owns the folder and its files after the call returns.
            var result = new ExportResult { TempDir = Path.Combine(Path.GetTempPath(), "evsavio_" + Guid.NewGuid().ToString("N")) };
            Directory.CreateDirectory(result.TempDir);

            // This snapshot is taken before any configuration switch. The finally block depends on
            // it to put the user's view back.
            string originalConfig = SafeActiveConfigName(model);
            List<string> configs = ResolveConfigs(model, opts, originalConfig);
            // A configuration suffix is only added when more than one configuration is exported. A
            // single export keeps the plain document name.
            bool multiConfig = configs.Count > 1;

            // The user's STL preferences are read before ApplyPreferences overwrites them.
            // Swapping these two calls would "restore" the export settings instead of the user's.
            var prefs = SavePreferences(swApp);
            try
            {
                ApplyPreferences(swApp, opts);

                foreach (string configName in configs)
                {
                    // An empty name means the active configuration could not be read. In that case
                    // the current view is exported without switching.
                    if (!string.IsNullOrEmpty(configName) && configName != SafeActiveConfigName(model))
                    {
                        log($"Switching to configuration {configName}…");
                        model.ShowConfiguration2(configName);
                    }
                    // Example: configuration "Default" on part "Bracket" gives
                    // "Bracket_Default.stl" when several configurations are exported.
                    string configTag = multiConfig ? "_" + SafeName(configName, "config") : "";
                    ExportOneConfig(swApp, model, isPart, opts, ext, baseName, configTag, result, log);
                }
            }
            finally
            {
                // This runs even if an export throws, so a failed run never leaves the user's
                // SolidWorks settings changed.
                RestorePreferences(swApp, prefs);
                // Put the user's active configuration back — restoring preferences
                // doesn't change which configuration the model currently shows.
                if (!string.IsNullOrEmpty(originalConfig) && originalConfig != SafeActiveConfigName(model))
                {
                    try { model.ShowConfiguration2(originalConfig); } catch { }
                }
            }

            // This is reached when every selected name matched nothing, for example an assembly
            // with no top-level components. The empty temp folder is left in place.
            if (result.Files.Count == 0)
                throw new InvalidOperationException("Nothing was exported — check your selection.");

            return result;
        }

        // ── Per-configuration export ──

        /// <summary>
        /// Exports the current configuration. Honors the object selection:
        /// - all-objects, single file: saves the whole model as-is.
        /// - all-objects, one file each: saves one file per body/component, isolating each visually.
        /// - some-objects: isolates the selection, saves a single file containing only their union.
        /// Visibility is always restored afterwards.
        /// </summary>
        private static void ExportOneConfig(ISldWorks swApp, ModelDoc2 model, bool isPart,
            ExportOptions opts, string ext, string baseName, string configTag,
            ExportResult result, Action<string> log)
        {
            // A null selection is treated like an empty one, meaning everything is exported.
            var selected = new HashSet<string>(opts.SelectedObjects ?? new List<string>());
            bool pickedSome = selected.Count > 0;

            if (!opts.OneFilePerObject)
            {
                Action restore = () => { };
                // Hiding only happens when specific objects were picked. If nothing was picked,
                // the whole model is saved as shown, and objects the user had already hidden stay
                // out of the file.
                if (pickedSome) restore = HideEverythingExcept(model, isPart, selected);
                try
                {
                    // The list of files already written is passed in, so names stay unique across
                    // configurations and objects within this run.
                    string path = UniquePath(result.TempDir, baseName + configTag, ext, result.Files);
                    log($"Exporting {Path.GetFileName(path)}…");
                    SaveAs(model, path);
                    // The file is rotated before it is recorded. ReorientFile never throws, so a
                    // file that fails to rotate is still returned, left as SolidWorks wrote it.
                    MeshOrient.ReorientFile(path, ext);
                    result.Files.Add(path);
                }
                finally { restore(); }
                return;
            }

            // One file per object: walk all names, but if the user pre-picked some,
            // only export the picked ones.
            var names = ObjectNames(model, isPart);
            foreach (string name in names)
            {
                // Picked names that don't match any current object are silently skipped. Such
                // names can come from a panel snapshot taken before a configuration switch.
                if (pickedSome && !selected.Contains(name)) continue;

                var keepSet = new HashSet<string> { name };
                // Each object is saved with only itself visible. The restore runs in finally, so
                // the next object starts from the user's original visibility.
                Action restore = HideEverythingExcept(model, isPart, keepSet);

                try
                {
                    // Strip any "@Assembly" decoration from the name for the file.
                    string leaf = LeafName(name);
                    // Two objects whose cleaned names are the same, such as "a b" and "a_b", get
                    // the suffixes _1, _2 and so on from UniquePath.
                    string path = UniquePath(result.TempDir, SafeName(leaf, "object") + configTag, ext, result.Files);
                    log($"Exporting {Path.GetFileName(path)}…");
                    SaveAs(model, path);
                    MeshOrient.ReorientFile(path, ext);
                    result.Files.Add(path);
                }
                finally { restore(); }
            }
        }

        // ── Body / component enumeration ──

        /// <summary>The solid bodies of a part document (all of them).</summary>
        private static IEnumerable<Body2> SolidBodies(ModelDoc2 model)
        {
            if (!(model is PartDoc part)) yield break;
            // Passing false as the second argument means every solid body is listed, not only the
            // visible ones. Visibility is handled separately in HideEverythingExcept.
            if (!(part.GetBodies2((int)swBodyType_e.swSolidBody, false) is object[] bodies)) yield break;
            foreach (var o in bodies)
                if (o is Body2 body) yield return body;
        }

        /// <summary>
        /// Entries pairing each solid body with its panel/file name. Single-solid
        /// parts name the export after the document title; multi-solid parts use
        /// each body's own name.
        /// </summary>
        private static List<KeyValuePair<Body2, string>> SolidBodyEntries(ModelDoc2 model)
        {
            var bodies = SolidBodies(model).ToList();
            bool singleSolid = bodies.Count == 1;
            string title = SafeTitle(model);
            var entries = new List<KeyValuePair<Body2, string>>(bodies.Count);
            foreach (var body in bodies)
            {
                // A single solid is named after the document because its automatic body name says
                // little to the user. Note that two bodies with the same display name can't be
                // told apart by a selection.
                string display = singleSolid ? title : body.Name;
                entries.Add(new KeyValuePair<Body2, string>(body, display));
            }
            return entries;
        }

        /// <summary>Top-level components of an assembly.</summary>
        private static IEnumerable<Component2> TopLevelComponents(ModelDoc2 model)
        {
            if (!(model is AssemblyDoc asm)) yield break;
            // Passing true returns only top-level components, so picking a sub-assembly exports it
            // as a whole.
            if (!(asm.GetComponents(true) is object[] comps)) yield break;
            foreach (var o in comps)
                if (o is Component2 comp) yield return comp;
        }

        /// <summary>
        /// Display names for "Export objects" — the same names used to pick objects to export
        /// and the same names used as file-name suffixes for one-file-per-object.
        /// </summary>
        private static List<string> ObjectNames(ModelDoc2 model, bool isPart)
        {
            if (isPart)
                return SolidBodyEntries(model).Select(e => e.Value).ToList();
            return TopLevelComponents(model).Select(c => c.Name2).ToList();
        }

        /// <summary>
        /// Hides everything in the active document except the named objects,
        /// returning a restore action that unhides what was hidden.
        /// </summary>
        private static Action HideEverythingExcept(ModelDoc2 model, bool isPart, HashSet<string> keep)
        {
            if (isPart)
            {
                var hidden = new List<Body2>();
                foreach (var entry in SolidBodyEntries(model))
                {
                    // Match by display name — the same string used for picking.
                    if (keep.Contains(entry.Value)) continue;
                    var body = entry.Key;
                    // Bodies that are already hidden are not added to the list, so restoring never
                    // unhides something the user had hidden.
                    if (!body.Visible) continue;
                    try { body.HideBody(true); hidden.Add(body); } catch { }
                }
                return () => { foreach (var b in hidden) try { b.HideBody(false); } catch { } };
            }

            // Assembly: hide top-level components that weren't picked and aren't hidden already.
            var toHide = TopLevelComponents(model).Where(c => !keep.Contains(c.Name2) && !c.IsHidden(false)).ToList();
            // With an empty list, no selection or hide call is made at all.
            if (toHide.Count > 0) SetComponentsHidden(model, toHide, hide: true);
            return () =>
            {
                if (toHide.Count > 0) SetComponentsHidden(model, toHide, hide: false);
            };
        }

        /// <summary>
        /// Selects each given component (SelectionMgr.CreateSelectData + Component2.Select4),
        /// then calls ModelDoc2.HideComponent2 / ShowComponent2 to flip all selected at once.
        /// </summary>
        private static void SetComponentsHidden(ModelDoc2 model, List<Component2> comps, bool hide)
        {
            // The old selection is cleared first, because HideComponent2 and ShowComponent2 act on
            // whatever is currently selected.
            model.ClearSelection2(true);
            var selMgr = model.SelectionManager as SelectionMgr;
            SelectData sd = selMgr?.CreateSelectData();
            // Passing true for append lets every component add to one selection, so a single hide
            // or show call covers all of them.
            foreach (var c in comps) c.Select4(true, sd, false);
            if (hide) model.HideComponent2();
            else model.ShowComponent2();
            model.ClearSelection2(true);
        }

        private static void SaveAs(ModelDoc2 model, string path)
        {
            int errors = 0, warnings = 0;
            // The Copy option writes the mesh without making it the document's file. The Silent
            // option suppresses dialogs during automated export.
            int options = (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy);
            bool ok = model.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                options, null, ref errors, ref warnings);
            // SaveAs can report success without writing anything, so the file's existence is
            // checked as well.
            if (!ok || !File.Exists(path))
                throw new InvalidOperationException(
                    $"SolidWorks failed to export {Path.GetFileName(path)} (error {errors}, warning {warnings}).");
        }

        // ── STL export preferences, saved before and restored after each export ──

        private class StlPrefs
        {
            public bool Binary, DontTranslateToPositive, ShowInfo, Preview, ComponentsIntoOneFile;
            public int Units, Quality;
            public double Deviation, Angle;
        }

        private static StlPrefs SavePreferences(ISldWorks app) => new StlPrefs
        {
            Binary = app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLBinaryFormat),
            DontTranslateToPositive = app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLDontTranslateToPositive),
            ShowInfo = app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLShowInfoOnSave),
            Preview = app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLPreview),
            ComponentsIntoOneFile = app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLComponentsIntoOneFile),
            Units = app.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swExportStlUnits),
            Quality = app.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swSTLQuality),
            Deviation = app.GetUserPreferenceDoubleValue((int)swUserPreferenceDoubleValue_e.swSTLDeviation),
            Angle = app.GetUserPreferenceDoubleValue((int)swUserPreferenceDoubleValue_e.swSTLAngleTolerance),
        };

        private static void ApplyPreferences(ISldWorks app, ExportOptions opts)
        {
            app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLBinaryFormat, true);
            // Keeping the model's own coordinates means MeshOrient rotates the original geometry
            // rather than a shifted copy.
            app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLDontTranslateToPositive, true);
            app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLShowInfoOnSave, false);
            app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLPreview, false);
            // This makes an assembly one mesh per file. One-file-per-object instead gets its split
            // by hiding the other components.
            app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLComponentsIntoOneFile, true);
            app.SetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swExportStlUnits, StlUnitsMillimeters);

            // "custom" selects the Custom setting, which uses the tolerances below.
            var quality = opts.Quality == "coarse" ? swSTLQuality_e.swSTLQuality_Coarse
                : opts.Quality == "custom" ? swSTLQuality_e.swSTLQuality_Custom : swSTLQuality_e.swSTLQuality_Fine;
            app.SetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swSTLQuality, (int)quality);

            if (opts.Quality == "custom")
            {
                // Zero or negative values keep the user's current tolerance. Example: 0.01 mm is
                // sent as 0.00001, because this value is in metres.
                if (opts.DeviationMm > 0)
                    app.SetUserPreferenceDoubleValue((int)swUserPreferenceDoubleValue_e.swSTLDeviation, opts.DeviationMm / 1000.0);
                if (opts.AngleDeg > 0)
                    app.SetUserPreferenceDoubleValue((int)swUserPreferenceDoubleValue_e.swSTLAngleTolerance, opts.AngleDeg * Math.PI / 180.0);
            }
        }

        private static void RestorePreferences(ISldWorks app, StlPrefs p)
        {
            try
            {
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLBinaryFormat, p.Binary);
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLDontTranslateToPositive, p.DontTranslateToPositive);
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLShowInfoOnSave, p.ShowInfo);
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLPreview, p.Preview);
                app.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSTLComponentsIntoOneFile, p.ComponentsIntoOneFile);
                app.SetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swExportStlUnits, p.Units);
                app.SetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swSTLQuality, p.Quality);
                app.SetUserPreferenceDoubleValue((int)swUserPreferenceDoubleValue_e.swSTLDeviation, p.Deviation);
                app.SetUserPreferenceDoubleValue((int)swUserPreferenceDoubleValue_e.swSTLAngleTolerance, p.Angle);
            }
            catch { /* best effort — never fail the export over prefs */ }
        }

        // ── Helpers ──

        private static List<string> ResolveConfigs(ModelDoc2 model, ExportOptions opts, string activeConfig)
        {
            // A missing or non-array result counts as having no configurations.
            string[] all = model.GetConfigurationNames() as string[] ?? Array.Empty<string>();
            if (opts.ExportAllConfigs && all.Length > 0)
                return all.ToList();
            // A requested configuration that doesn't exist in the model quietly falls back to the
            // active one.
            if (!string.IsNullOrEmpty(opts.Configuration) && all.Contains(opts.Configuration))
                return new List<string> { opts.Configuration };
            // This can be an empty string, and Export then saves whatever is currently displayed.
            return new List<string> { activeConfig };
        }

        /// <summary>
        /// Name of the configuration the document is currently displaying — snapshotted
        /// before export so it can be restored afterwards. Empty if it can't be read.
        /// </summary>
        private static string SafeActiveConfigName(ModelDoc2 model)
        {
            try { return model.ConfigurationManager?.ActiveConfiguration?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>Major version from RevisionNumber (e.g. 27 for "27.0.0") or 0 if unknown.</summary>
        private static int MajorVersion(ISldWorks app)
        {
            try
            {
                string rev = app.RevisionNumber();
                if (string.IsNullOrEmpty(rev)) return 0;
                // Only the text before the first dot is read. A non-numeric first part gives 0,
                // which disables 3MF.
                return int.TryParse(rev.Split('.')[0], out int major) ? major : 0;
            }
            catch { return 0; }
        }

        private static string SafeTitle(ModelDoc2 model)
        {
            string title = null;
            // An unsaved document has no path, so its window title is used instead.
            try { title = Path.GetFileNameWithoutExtension(model.GetPathName()); } catch { }
            if (string.IsNullOrEmpty(title)) { try { title = model.GetTitle(); } catch { } }
            return title ?? "model";
        }

        /// <summary>
        /// Strips the "@…" decoration off a name —
        /// "Bracket-1@Frame.SLDASM" → "Bracket-1". Those names end up as output-file stems.
        /// </summary>
        private static string LeafName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            int at = name.IndexOf('@');
            // An "@" in first position is kept, because stripping it would leave an empty name.
            return at > 0 ? name.Substring(0, at) : name;
        }

        private static string SafeName(string name, string fallback)
        {
            if (string.IsNullOrEmpty(name)) return fallback;
            // Example: "Plate (left).1" becomes "Plate_left_1". A name made only of symbols falls
            // back to the given fallback.
            string cleaned = Regex.Replace(name, @"[^\w\-]+", "_").Trim('_');
            return cleaned.Length > 0 ? cleaned : fallback;
        }

        private static string UniquePath(string dir, string baseName, string ext, List<string> existing)
        {
            string path = Path.Combine(dir, $"{baseName}.{ext}");
            int n = 1;
            // The list is checked alongside the disk, so files recorded in this run are never
            // overwritten.
            while (existing.Contains(path) || File.Exists(path))
            {
                path = Path.Combine(dir, $"{baseName}_{n}.{ext}");
                n++;
            }
            return path;
        }
    }
}
