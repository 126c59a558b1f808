// Stand-in for SolidWorks, which can't run here: a plain WinForms window that implements the parts
// of the SolidWorks API the add-in calls (stubs/SolidWorks.Interop), so that the add-in's own code
// runs. It opens documents from small text files (Documents.cs), loads a registered add-in as
// SolidWorks does, shows its command group in the menu and toolbar and its task pane on the right,
// raises the document events, and exports STL and 3MF (MeshFile.cs).
//
//   mono SldWorks.exe ADDIN.dll [model files...]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace SolidWorksStandIn
{
    public class MainWindow : Form, SldWorks
    {
        private const int AddinCookie = 1;
        private const string DefaultRevision = "32.1.0";

        public readonly List<Document> Documents = new List<Document>();
        public readonly Preferences Preferences = new Preferences();
        public readonly ToolStrip Toolbar = new ToolStrip();
        public readonly TabControl Panes = new TabControl { Dock = DockStyle.Right, Width = 290 };
        private readonly ListBox _view = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly ToolStripMenuItem _windowMenu = new ToolStripMenuItem("Window");
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        private readonly Dictionary<int, object> _callbacks = new Dictionary<int, object>();
        private readonly Dictionary<int, CommandManager> _commandManagers = new Dictionary<int, CommandManager>();
        private ISwAddin _addin;
        private Document _active;

        public event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
        public event DSldWorksEvents_FileOpenPostNotifyEventHandler FileOpenPostNotify;

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: SldWorks.exe ADDIN.dll [model files...]");
                return 2;
            }
            Application.EnableVisualStyles();
            var window = new MainWindow();
            // Add-ins are connected once the main window exists, after the files are open.
            window.Shown += (s, e) =>
            {
                foreach (string model in args.Skip(1)) window.OpenDocument(model);
                window.LoadAddin(args[0]);
            };
            Application.Run(window);
            return 0;
        }

        public MainWindow()
        {
            Text = "SOLIDWORKS (stand-in)";
            Size = new Size(900, 680);
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Open...", null, (s, e) => OpenWithDialog());
            file.DropDownItems.Add("Close", null, (s, e) => { if (_active != null) CloseDocument(_active); });
            _windowMenu.DropDownOpening += (s, e) =>
            {
                _windowMenu.DropDownItems.Clear();
                foreach (Document doc in Documents)
                {
                    Document d = doc;
                    _windowMenu.DropDownItems.Add(new ToolStripMenuItem(d.GetTitle(), null, (o, a) => Activate(d)) { Checked = d == _active });
                }
            };
            MainMenuStrip = new MenuStrip();
            MainMenuStrip.Items.AddRange(new ToolStripItem[] { file, _windowMenu });
            var statusBar = new StatusStrip();
            statusBar.Items.Add(_status);
            Controls.AddRange(new Control[] { _view, Panes, Toolbar, MainMenuStrip, statusBar });
            ShowActiveDocument();
        }

        // --- Documents -------------------------------------------------------

        public Document OpenDocument(string path)
        {
            Document doc;
            try { doc = Document.Open(path, Preferences); }
            catch (Exception e) { Report("Cannot open " + path + ": " + e.Message); return null; }
            doc.Changed += () => { if (doc == _active) ShowActiveDocument(); };
            Documents.Add(doc);
            Activate(doc);
            Call("FileOpenPostNotify", () => FileOpenPostNotify?.Invoke(doc.Path));
            return doc;
        }

        public void CloseDocument(Document doc)
        {
            Documents.Remove(doc);
            if (doc == _active) Activate(Documents.LastOrDefault());
        }

        /// <summary>Makes a document (or none) the active one and tells the add-ins.</summary>
        public void Activate(Document doc)
        {
            _active = doc;
            ShowActiveDocument();
            foreach (Group group in _commandManagers.Values.SelectMany(m => m.Groups.Values)) group.UpdateStates();
            Call("ActiveDocChangeNotify", () => ActiveDocChangeNotify?.Invoke());
            Call("ActiveModelDocChangeNotify", () => ActiveModelDocChangeNotify?.Invoke());
        }

        private void OpenWithDialog()
        {
            using (var dialog = new OpenFileDialog { Title = "Open" })
                if (dialog.ShowDialog(this) == DialogResult.OK) OpenDocument(dialog.FileName);
        }

        private void ShowActiveDocument()
        {
            _view.Items.Clear();
            if (_active == null) { _view.Items.Add("No document open."); return; }
            string type = _active.Type == swDocumentTypes_e.swDocPART ? "part"
                : _active.Type == swDocumentTypes_e.swDocASSEMBLY ? "assembly" : "drawing";
            _view.Items.Add(_active.GetTitle() + " (" + type + ")");
            if (_active.Active == null) return;
            _view.Items.Add("Configuration: " + _active.Active.Name);
            foreach (Solid s in _active.Active.Solids)
                _view.Items.Add((s is Body ? "    Body " : "    Component ") + s.Label + (s.Hidden ? " (hidden)" : ""));
        }

        // --- Add-ins ---------------------------------------------------------

        /// <summary>Loads the add-in in the assembly if its GUID is registered, and connects it.</summary>
        public void LoadAddin(string path)
        {
            Type type;
            try
            {
                // Takes the first exported non-abstract ISwAddin type and creates it directly with
                // Activator, where SolidWorks creates each registered add-in through COM by its
                // class GUID.
                type = Assembly.LoadFrom(path).GetExportedTypes()
                    .FirstOrDefault(t => typeof(ISwAddin).IsAssignableFrom(t) && !t.IsAbstract);
            }
            catch (Exception e) { Report("Cannot load " + path + ": " + e.Message); return; }
            if (type == null) { Report(path + " holds no add-in."); return; }

            string guid = "{" + type.GUID + "}";
            using (RegistryKey addin = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\Addins\" + guid))
            using (RegistryKey startup = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + guid))
            {
                // Requires both keys and a startup value of 1; SolidWorks also lists an add-in
                // that has only the Addins key and lets the user load it from its Add-Ins dialog.
                if (addin == null || startup == null || !Equals(startup.GetValue(null), 1))
                {
                    Report("The add-in " + type.FullName + " " + guid + " is not registered: run RegAsm.exe on " + path + ".");
                    return;
                }
            }
            _addin = (ISwAddin)Call("creating " + type.FullName, () => Activator.CreateInstance(type));
            if (_addin != null) Call("ConnectToSW", () => _addin.ConnectToSW(this, AddinCookie));
        }

        public void UnloadAddin()
        {
            if (_addin == null) return;
            Call("DisconnectFromSW", () => _addin.DisconnectFromSW());
            _addin = null;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            UnloadAddin();
            base.OnFormClosing(e);
        }

        internal object CallbackTarget(int cookie) => _callbacks.TryGetValue(cookie, out object target) ? target : null;

        /// <summary>Runs a call into the add-in; what it throws is shown, and the host goes on.</summary>
        public object Call(string what, Func<object> call)
        {
            try { return call(); }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Report(what + " threw " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        public void Report(string text)
        {
            Console.Error.WriteLine(text);
            _status.Text = text;
        }

        // --- ISldWorks -------------------------------------------------------

        public bool SetAddinCallbackInfo(int moduleHandle, object addinCallbacks, int cookie)
        {
            _callbacks[cookie] = addinCallbacks;
            return true;
        }

        public ICommandManager GetCommandManager(int cookie)
        {
            if (!_commandManagers.TryGetValue(cookie, out CommandManager manager))
                _commandManagers[cookie] = manager = new CommandManager(this, cookie);
            return manager;
        }

        /// <summary>
        /// Always shows an OK-only box with a warning or an information icon and returns the
        /// buttons argument, whereas SolidWorks shows the requested buttons and icon and returns
        /// the clicked button as a swMessageBoxResult_e.
        /// </summary>
        public int SendMsgToUser2(string message, int icon, int buttons)
        {
            Console.Error.WriteLine(message);
            MessageBox.Show(this, message, "SOLIDWORKS", MessageBoxButtons.OK,
                icon == (int)swMessageBoxIcon_e.swMbWarning ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            return buttons;
        }

        public ModelDoc2 IActiveDoc2 => _active;

        /// <summary>
        /// Ignores the bitmap, which SolidWorks shows as the icon of the task pane's tab.
        /// </summary>
        public ITaskpaneView CreateTaskpaneView2(string bitmap, string toolTip) => new TaskpaneView(this, toolTip);

        public bool GetUserPreferenceToggle(int key) => Preferences.Toggle((swUserPreferenceToggle_e)key);
        public void SetUserPreferenceToggle(int key, bool value) => Preferences.Toggles[key] = value;
        public int GetUserPreferenceIntegerValue(int key) => Preferences.Integer((swUserPreferenceIntegerValue_e)key);
        public bool SetUserPreferenceIntegerValue(int key, int value) { Preferences.Integers[key] = value; return true; }
        public double GetUserPreferenceDoubleValue(int key) => Preferences.Double((swUserPreferenceDoubleValue_e)key);
        public bool SetUserPreferenceDoubleValue(int key, double value) { Preferences.Doubles[key] = value; return true; }

        /// <summary>A current version, or the one in SLDWORKS_REVISION to try an older SolidWorks.</summary>
        public string RevisionNumber()
        {
            string revision = Environment.GetEnvironmentVariable("SLDWORKS_REVISION");
            return string.IsNullOrEmpty(revision) ? DefaultRevision : revision;
        }
    }
}
