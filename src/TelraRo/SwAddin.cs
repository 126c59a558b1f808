/*
 * Registers this COM class as a SolidWorks add-in and, once SolidWorks connects, builds its
 * interface: a menu and toolbar command plus a task-pane panel that hosts a control. ConnectToSW
 * stores the application object and cookie, creates the command group, asks TaskpaneHost to create
 * the pane and attach its control, and then hooks model events so the panel refreshes when the
 * active document changes or a file opens. DisconnectFromSW undoes these steps in reverse order
 * and releases its COM references before forcing garbage collection. The command opens the panel
 * through ShowPanel and is enabled by EnablePanel only while a part or assembly is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace TelraRo
{
    /// <summary>
    /// EvsaVio SolidWorks add-in entry point. Connects to the SolidWorks
    /// session and wires up a task-pane panel plus an optional toolbar command.
    /// </summary>
    [ComVisible(true), Guid("6D8C9B21-2E4F-4C3A-9C1B-5A7E0F2D8B41")]
    public partial class SwAddin : SolidWorks.Interop.swpublished.ISwAddin
    {
        /// <summary>
        /// Title and description are written to the registry at registration and reused as the
        /// command group's name, hint and tooltip.
        /// </summary>
        private const string AddinTitle = "EvsaVio";
        private const string AddinDescription = "Send the active part or assembly to EvsaVio for 3D printing.";

        // Command group constants for the SolidWorks command manager.
        private const int MainCmdGroupId = 55;
        /// <summary>
        /// User ID of the only command item in the group, passed to AddCommandItem2.
        /// </summary>
        private const int MainItemId = 0;

        /// <summary>
        /// Set in ConnectToSW and nulled in DisconnectFromSW; EnablePanel checks it for null before
        /// use.
        /// </summary>
        private ISldWorks _swApp;
        private SldWorks _swEvents;               // typed connection for model events
        private ICommandManager _cmdMgr;
        /// <summary>
        /// Cookie from ConnectToSW that identifies this add-in to SetAddinCallbackInfo and
        /// GetCommandManager.
        /// </summary>
        private int _addinId;
        /// <summary>
        /// Null before ConnectToSW and after DisconnectFromSW, so every handler checks it before
        /// use.
        /// </summary>
        private TaskpaneHost _taskpane;

        // --- COM registration ------------------------------------------------
        // SolidWorks locates add-ins through registry entries; these functions
        // write them when the DLL is registered with regasm.

        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            // A registry failure is written to the console and swallowed, so the method does not
            // throw.
            try
            {
                // The doubled braces produce literal braces, so the key name is the class GUID
                // wrapped in {}.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(
                    string.Format(@"SOFTWARE\SolidWorks\Addins\{{{0}}}", t.GUID.ToString())))
                {
                    key.SetValue(null, 0);  // 0 = add-in, not started automatically
                    key.SetValue("Description", AddinDescription);
                    key.SetValue("Title", AddinTitle);
                }
                // The startup flag goes under CurrentUser, so it is set per user, while the add-in
                // entry is machine-wide.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    string.Format(@"Software\SolidWorks\AddInsStartup\{{{0}}}", t.GUID.ToString())))
                {
                    // 1 = load when SolidWorks starts
                    key.SetValue(null, 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("EvsaVio add-in registration failed: " + ex.Message);
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            try
            {
                // Passing false means a missing key is no error, so unregistering twice does not
                // throw.
                Registry.LocalMachine.DeleteSubKey(
                    string.Format(@"SOFTWARE\SolidWorks\Addins\{{{0}}}", t.GUID.ToString()), false);
                Registry.CurrentUser.DeleteSubKey(
                    string.Format(@"Software\SolidWorks\AddInsStartup\{{{0}}}", t.GUID.ToString()), false);
            }
            catch (Exception ex)
            {
                Console.WriteLine("EvsaVio add-in unregistration failed: " + ex.Message);
            }
        }

        // --- ISwAddin --------------------------------------------------------

        public bool ConnectToSW(object thisSw, int cookie)
        {
            _swApp = (ISldWorks)thisSw;
            _addinId = cookie;
            // Makes this object the target of the callback names ShowPanel and EnablePanel that
            // the command item uses.
            _swApp.SetAddinCallbackInfo(0, this, _addinId);

            // Toolbar command (kept as a fallback / shortcut).
            _cmdMgr = _swApp.GetCommandManager(cookie);
            // _cmdMgr must be assigned first because AddCommandManager uses it without a null
            // check.
            AddCommandManager();

            // The main UI: a task-pane panel.
            _taskpane = new TaskpaneHost();
            try
            {
                // Create returns null when the added control is not a SendControl, and Attach is
                // then skipped.
                var control = _taskpane.Create(_swApp);
                if (control != null) control.Attach(_swApp);
            }
            catch (Exception ex)
            {
                // A panel failure only warns the user, and connection continues with the command
                // and events.
                _swApp.SendMsgToUser2("EvsaVio could not create its panel: " + ex.Message,
                    (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
            }

            AttachEvents();
            return true;
        }

        public bool DisconnectFromSW()
        {
            // Events are detached before the panel is destroyed and _swApp is released.
            DetachEvents();
            RemoveCommandManager();
            if (_taskpane != null)
            {
                _taskpane.Destroy();
                _taskpane = null;
            }
            if (_cmdMgr != null)
            {
                Marshal.ReleaseComObject(_cmdMgr);
                _cmdMgr = null;
            }
            if (_swApp != null)
            {
                Marshal.ReleaseComObject(_swApp);
                _swApp = null;
            }
            // The second collection and finalizer wait pick up wrappers that became unreachable
            // only during the first finalization pass, so their COM references are released before
            // returning.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }

        // --- Command manager (toolbar fallback) -----------------------------

        private void AddCommandManager()
        {
            int cmdGroupErr = 0;
            CommandGroup cmdGroup = _cmdMgr.CreateCommandGroup2(
                MainCmdGroupId, AddinTitle, AddinDescription, "", -1, false, ref cmdGroupErr);

            // Icons are assigned only when at least one sized PNG exists; otherwise the icon
            // properties are left unset.
            string[] iconList = IconList("cmd");
            if (iconList != null)
            {
                cmdGroup.IconList = iconList;
                cmdGroup.MainIconList = iconList;
            }

            // The "ShowPanel" and "EnablePanel" strings name public methods of this class, which
            // SolidWorks invokes through the callback info set in ConnectToSW.
            cmdGroup.AddCommandItem2(
                "Send to EvsaVio",
                -1,
                "Open the EvsaVio panel to export this model",
                AddinTitle,
                0,
                "ShowPanel",
                "EnablePanel",
                MainItemId,
                (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem));

            cmdGroup.HasToolbar = true;
            cmdGroup.HasMenu = true;
            // Activate is called after HasToolbar and HasMenu are set, so the group is activated
            // with both flags on.
            cmdGroup.Activate();
        }

        private void RemoveCommandManager()
        {
            // Any error while removing the group is ignored so that disconnection continues.
            try { if (_cmdMgr != null) _cmdMgr.RemoveCommandGroup(MainCmdGroupId); } catch { }
        }

        // --- Events ----------------------------------------------------------

        private int OnActiveDocChange()       { if (_taskpane != null) _taskpane.Refresh(); return 0; }
        /// <summary>
        /// SolidWorks event handlers return 0 here. AttachEvents hooks these handlers to the
        /// SolidWorks events.
        /// </summary>
        private int OnActiveModelDocChange()  { if (_taskpane != null) _taskpane.Refresh(); return 0; }
        /// <summary>
        /// All three handlers only refresh the panel when it exists and return 0.
        /// </summary>
        private int OnFileOpenPost(string fileName) { if (_taskpane != null) _taskpane.Refresh(); return 0; }

        // --- Panel visibility handlers ---------------------------------------

        public void ShowPanel()
        {
            // Invoked by name from the command item, and it does nothing until ConnectToSW has
            // created the host.
            if (_taskpane != null) _taskpane.Show();
        }

        public int EnablePanel()
        {
            // Returns 0, disabling the command, when there is no application or no open document.
            var doc = _swApp == null ? null : _swApp.IActiveDoc2;
            if (doc == null) return 0;
            // GetType here is the model's document-type method returning an int, not
            // object.GetType; for example, a drawing gives 0 and a part or assembly gives 1.
            var t = (swDocumentTypes_e)doc.GetType();
            return (t == swDocumentTypes_e.swDocPART || t == swDocumentTypes_e.swDocASSEMBLY) ? 1 : 0;
        }

        // --- Resources -------------------------------------------------------

        private static string[] IconList(string prefix)
        {
            string dir = AddinDir();
            // Each size maps to Resources/<prefix><size>.png, for example cmd20.png; missing files
            // are skipped, so the list holds only existing sizes in ascending order.
            int[] sizes = { 20, 32, 40, 64, 96, 128 };
            var list = new List<string>();
            foreach (int size in sizes)
            {
                string path = Path.Combine(dir, "Resources", prefix + size + ".png");
                if (File.Exists(path)) list.Add(path);
            }
            // An empty result becomes null, which tells AddCommandManager not to assign icons.
            return list.Count > 0 ? list.ToArray() : null;
        }

        internal static string AddinDir()
        {
            try
            {
                // An empty location falls back to the domain base directory, and to "." if that is
                // null.
                string loc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(loc)) return loc;
            }
            catch { }
            return AppDomain.CurrentDomain.BaseDirectory ?? ".";
        }
    }

    /// <summary>Host for the EvsaVio task-pane panel.</summary>
    internal class TaskpaneHost
    {
        /// <summary>
        /// ProgID that AddControl uses to create the hosted control.
        /// </summary>
        private const string ControlProgId = "EvsaVio.SendControl";
        private ITaskpaneView _view;
        private SendControl _control;

        /// <summary>
        /// If creating the view with the icon throws, it retries with no icon; a second failure
        /// propagates to ConnectToSW.
        /// </summary>
        public SendControl Create(ISldWorks app)
        {
            string icon = TaskpaneIcon();
            try { _view = app.CreateTaskpaneView2(icon, "EvsaVio"); }
            catch { _view = app.CreateTaskpaneView2("", "EvsaVio"); }
            _control = _view.AddControl(ControlProgId, "") as SendControl;
            return _control;
        }

        public void Show()
        {
            if (_control != null)
            {
                // Each call is guarded on its own, so a failing refresh still lets the pane be
                // shown and focused.
                try { _control.RefreshFromHost(); } catch { }
                try { _view.ShowView(); } catch { }
                try { _control.Focus(); } catch { }
            }
        }

        /// <summary>
        /// Refreshes without showing the pane, and control exceptions are swallowed so the event
        /// handlers still return normally.
        /// </summary>
        public void Refresh()
        {
            if (_control != null) { try { _control.RefreshFromHost(); } catch { } }
        }

        /// <summary>
        /// Each step is guarded so that one failure does not skip the rest, and the fields are
        /// nulled so a second Destroy does nothing.
        /// </summary>
        public void Destroy()
        {
            if (_control != null)
            {
                try { _control.Detach(); } catch { }
                _control = null;
            }
            if (_view != null)
            {
                try { _view.DeleteView(); } catch { }
                try { Marshal.ReleaseComObject(_view); } catch { }
                _view = null;
            }
        }

        /// <summary>
        /// Returns "" when the file is missing, the same value that Create's retry passes.
        /// </summary>
        private static string TaskpaneIcon()
        {
            string path = Path.Combine(SwAddin.AddinDir(), "Resources", "taskpane.png");
            return File.Exists(path) ? path : "";
        }
    }
}
