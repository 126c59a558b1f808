// Part of the SolidWorks stand-in (see MainWindow.cs): command groups, which put an add-in's
// commands into the menu and the toolbar, and task panes, which dock an add-in's control.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksStandIn
{
    public class CommandManager : ICommandManager
    {
        private readonly MainWindow _app;
        private readonly int _cookie;
        internal readonly Dictionary<int, Group> Groups = new Dictionary<int, Group>();

        public CommandManager(MainWindow app, int cookie)
        {
            _app = app;
            _cookie = cookie;
        }

        public CommandGroup CreateCommandGroup2(int userId, string title, string toolTip, string hint, int position,
            bool ignorePreviousVersion, ref int errors)
        {
            if (Groups.ContainsKey(userId)) RemoveCommandGroup(userId);
            // This stub ignores toolTip, hint, position and ignorePreviousVersion and always
            // reports errors as 0, whereas SolidWorks uses those arguments and can report failure
            // codes.
            errors = 0;
            return Groups[userId] = new Group(_app, _cookie, title);
        }

        public bool RemoveCommandGroup(int userId)
        {
            if (!Groups.TryGetValue(userId, out Group group)) return false;
            group.Remove();
            Groups.Remove(userId);
            return true;
        }
    }

    public class Group : CommandGroup
    {
        private class Item
        {
            public string Name, Hint, Callback, Enable;
            public int Options;
            public ToolStripItem MenuItem, Button;
        }

        private readonly MainWindow _app;
        private readonly int _cookie;
        private readonly string _title;
        private readonly List<Item> _items = new List<Item>();
        private ToolStripMenuItem _menu;

        public Group(MainWindow app, int cookie, string title)
        {
            _app = app;
            _cookie = cookie;
            _title = title;
        }

        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }

        public int AddCommandItem2(string name, int position, string hintString, string toolTip, int imageListIndex,
            string callbackFunction, string enableMethod, int userId, int menuTBOption)
        {
            // This stub keeps no position, tool tip, image index or user id, and it never draws
            // IconList or MainIconList, so buttons show only their names where SolidWorks shows
            // icons.
            _items.Add(new Item { Name = name, Hint = hintString, Callback = callbackFunction, Enable = enableMethod, Options = menuTBOption });
            return _items.Count - 1;
        }

        public bool Activate()
        {
            Remove();
            if (HasMenu) _app.MainMenuStrip.Items.Add(_menu = new ToolStripMenuItem(_title));
            foreach (Item item in _items)
            {
                string callback = item.Callback;
                if (HasMenu && (item.Options & (int)swCommandItemType_e.swMenuItem) != 0)
                    _menu.DropDownItems.Add(item.MenuItem = new ToolStripMenuItem(item.Name, null, (s, e) => Invoke(callback)) { ToolTipText = item.Hint });
                if (HasToolbar && (item.Options & (int)swCommandItemType_e.swToolbarItem) != 0)
                    _app.Toolbar.Items.Add(item.Button = new ToolStripButton(item.Name, null, (s, e) => Invoke(callback)) { ToolTipText = item.Hint });
            }
            UpdateStates();
            return true;
        }

        /// <summary>Greys out each item whose enable method answers 0, as SolidWorks asks it on every change.</summary>
        internal void UpdateStates()
        {
            foreach (Item item in _items)
            {
                // Only an answer of 1 enables an item in this stub. SolidWorks also enables an
                // item for 3, and it shows items answering 2 or 3 as selected, which this stub
                // never does.
                bool enabled = string.IsNullOrEmpty(item.Enable) || Equals(Invoke(item.Enable), 1);
                if (item.MenuItem != null) item.MenuItem.Enabled = enabled;
                if (item.Button != null) item.Button.Enabled = enabled;
            }
        }

        internal void Remove()
        {
            if (_menu != null) _app.MainMenuStrip.Items.Remove(_menu);
            foreach (Item item in _items)
            {
                if (item.Button != null) _app.Toolbar.Items.Remove(item.Button);
                item.MenuItem = item.Button = null;
            }
            _menu = null;
        }

        /// <summary>Calls a method by name on the object the add-in gave SetAddinCallbackInfo.</summary>
        private object Invoke(string method)
        {
            object target = _app.CallbackTarget(_cookie);
            MethodInfo m = target?.GetType().GetMethod(method, Type.EmptyTypes);
            if (m == null) { _app.Report("The add-in has no method " + method + "."); return null; }
            return _app.Call(method, () => m.Invoke(target, null));
        }
    }

    public class TaskpaneView : ITaskpaneView
    {
        private readonly MainWindow _app;
        internal readonly TabPage Page;

        public TaskpaneView(MainWindow app, string toolTip)
        {
            _app = app;
            Page = new TabPage(toolTip);
            app.Panes.TabPages.Add(Page);
            ShowView();
        }

        /// <summary>
        /// Creates the control whose [ProgId] is progId among the loaded assemblies (there is no COM
        /// here) and docks it in the pane, where it gets its window handle.
        /// </summary>
        public object AddControl(string progId, string licenseKey)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetExportedTypes(); } catch { return Type.EmptyTypes; } })
                .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
            if (type == null) return null;
            var control = (Control)Activator.CreateInstance(type);
            control.Dock = DockStyle.Fill;
            Page.Controls.Add(control);
            control.CreateControl();
            return control;
        }

        public bool ShowView()
        {
            _app.Panes.SelectedTab = Page;
            return true;
        }

        public bool DeleteView()
        {
            _app.Panes.TabPages.Remove(Page);
            Page.Dispose();
            return true;
        }
    }
}
