/*
 * A SolidWorks task-pane control that signs the user in through a browser, lists the active
 * document's configurations and objects, exports the chosen ones and uploads the files, then opens
 * a web page for the result. Attach stores the host, loads stored tokens and fills the options,
 * and RefreshFromHost rebuilds them whenever the document changes. Sign-in, token checks and
 * uploads run off the UI thread and report back through BeginInvoke. _tokens and _busy together
 * decide which controls are enabled, and every path that changes either ends in SetOptionsEnabled.
 * Export preferences are saved on each send and restored when the control is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;

namespace TelraRo
{
    /// <summary>
    /// The EvsaVio task pane (SolidWorks display control):
    ///   * sign in with the browser
    ///   * export the ACTIVE model — format (STL/3MF), configuration, objects/bodies, tolerance
    ///   * upload it, then open EvsaVio at the uploaded model
    /// </summary>
    [ComVisible(true)]
    [ProgId("EvsaVio.SendControl")]
    [Guid("B3E6A0D2-8F41-4A5C-9E2B-1C7D4F6A9E30")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SendControl : UserControl
    {
        /// <summary>
        /// Set by Attach and cleared by Detach; while null, RefreshFromHost does nothing and OnSend
        /// refuses to run.
        /// </summary>
        private ISldWorks _swApp;
        /// <summary>
        /// Null or not IsValid means signed out. The background token check can replace it from the
        /// worker thread after a successful refresh.
        /// </summary>
        private Tokens _tokens;
        /// <summary>
        /// Shown after "Signed in as"; empty means the label reads just "Signed in".
        /// </summary>
        private string _userName = "";

        // status / auth
        private Label _lblAccount;
        private Button _btnLogin, _btnLogout;

        // export options
        private ComboBox _cmbFormat, _cmbConfig, _cmbQuality;
        private CheckBox _chkAllConfigs;
        private Label _lblObjects, _lblDeviation, _lblAngle;
        private CheckedListBox _clbObjects;
        private Button _btnAll, _btnNone, _btnRefresh;
        private CheckBox _chkOnePerObject;
        private NumericUpDown _numDeviation, _numAngle;

        // actions
        private Button _btnSend;
        private ProgressBar _progress;
        private Label _lblStatus;

        // layout
        private FlowLayoutPanel _root;
        /// <summary>
        /// Every control added through AddFull, so LayoutFullWidth can stretch each to the panel
        /// width. The button row is added directly to _root and is not in this list, so it keeps
        /// its fixed width.
        /// </summary>
        private readonly List<Control> _fullWidth = new List<Control>();
        private ToolTip _tips;
        /// <summary>
        /// True from SetBusy(true) in OnSend until the upload worker reports back.
        /// SetOptionsEnabled keeps options disabled while it is set, and OnSend returns at once.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// BuildUi must run first, because ApplySavedPrefs writes saved values into the controls it
        /// creates.
        /// </summary>
        public SendControl()
        {
            BuildUi();
            ApplySavedPrefs();
        }

        // ------------------------------------------------------------------
        // COM registration
        // ------------------------------------------------------------------
        [ComRegisterFunction]
        public static void RegisterControl(Type t)
        {
            // Guid.ToString() gives the hyphenated form without braces, so the braces are added to
            // match the CLSID key name.
            string clsid = @"CLSID\{" + t.GUID.ToString() + "}";
            try
            {
                // The empty using creates the key and only disposes the returned handle; the key's
                // existence is all that is written.
                using (Registry.ClassesRoot.CreateSubKey(clsid + @"\Control")) { }
                using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(clsid + @"\MiscStatus"))
                    k.SetValue("", "131456");
                using (Registry.ClassesRoot.CreateSubKey(clsid + @"\Implemented Categories\{40FC6ED4-2438-11CF-A3DB-080036F12502}")) { }
            }
            catch { }
        }

        /// <summary>
        /// DeleteSubKey with false does not throw when a key is already gone, so unregistering
        /// twice is harmless.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterControl(Type t)
        {
            string clsid = @"CLSID\{" + t.GUID.ToString() + "}";
            try
            {
                Registry.ClassesRoot.DeleteSubKey(clsid + @"\Control", false);
                Registry.ClassesRoot.DeleteSubKey(clsid + @"\MiscStatus", false);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Attach
        // ------------------------------------------------------------------
        public void Attach(ISldWorks app)
        {
            // Tokens are loaded before RefreshFromHost, so options are enabled at once when stored
            // tokens look valid. The background check can still clear them later.
            _swApp = app;
            _tokens = Settings.LoadTokens();
            RefreshFromHost();
            if (_tokens != null && _tokens.IsValid)
                ValidateTokenAsync();
            else
                UpdateAuthUi();
        }

        /// <summary>
        /// Only the host reference is dropped; the controls keep their last state until the next
        /// refresh.
        /// </summary>
        public void Detach()
        {
            _swApp = null;
        }

        // ------------------------------------------------------------------
        // UI construction
        // ------------------------------------------------------------------
        private void BuildUi()
        {
            Size = new Size(260, 560);
            BackColor = SystemColors.Control;

            _tips = new ToolTip { AutoPopDelay = 20000, InitialDelay = 400 };
            _root = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(8, 6, 8, 6)
            };
            // Keeps the full-width controls sized to the panel as the host resizes the pane.
            _root.Resize += (s, e) => LayoutFullWidth();
            Controls.Add(_root);

            // --- Account ----------------------------------------------
            AddHeading("EvsaVio account");
            // Two columns: the account label takes all remaining width and the log-out button's
            // column sizes to the button.
            var accountRow = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                Height = 26,
                AutoSize = false
            };
            accountRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            accountRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _lblAccount = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Not signed in"
            };
            _btnLogout = new Button
            {
                Text = "Log out",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(6, 1, 0, 1),
                Visible = false
            };
            _btnLogout.Click += (s, e) => OnLogout();
            accountRow.Controls.Add(_lblAccount, 0, 0);
            accountRow.Controls.Add(_btnLogout, 1, 0);
            AddFull(accountRow, 2);

            _btnLogin = new Button { Text = "Log in" };
            _btnLogin.Click += (s, e) => OnLogin();
            AddFull(_btnLogin);

            // --- Export ------------------------------------------------
            AddHeading("Export");
            AddLabel("Format");
            _cmbFormat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbFormat.Items.AddRange(new object[] { "STL", "3MF" });
            _cmbFormat.SelectedIndex = 0;
            AddFull(_cmbFormat, 1);

            AddLabel("Configuration");
            _cmbConfig = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            AddFull(_cmbConfig, 1);
            _tips.SetToolTip(_cmbConfig,
                "A SolidWorks configuration is a named variant saved inside this file (e.g. different sizes or option sets). Pick which one to export.");

            _chkAllConfigs = new CheckBox { Text = "Export every configuration", AutoSize = false, Height = 20 };
            // Disables the configuration choice while all configurations are exported.
            // SetOptionsEnabled repeats this rule when it re-enables controls.
            _chkAllConfigs.CheckedChanged += (s, e) => _cmbConfig.Enabled = !_chkAllConfigs.Checked;
            AddFull(_chkAllConfigs, 2);

            AddLabel("Mesh quality");
            _cmbQuality = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbQuality.Items.AddRange(new object[] { "Coarse", "Fine", "Custom" });
            // Index 1 is "Fine", the default quality.
            _cmbQuality.SelectedIndex = 1;
            _cmbQuality.SelectedIndexChanged += (s, e) => UpdateCustomVisibility();
            AddFull(_cmbQuality, 1);

            _lblDeviation = new Label { AutoSize = false, Height = 16, Text = "Deviation (mm)", ForeColor = SystemColors.GrayText };
            AddFull(_lblDeviation, 3);
            // The range must match the ClampDecimal bounds in ApplySavedPrefs. NumericUpDown
            // throws ArgumentOutOfRangeException when Value is set outside Minimum..Maximum.
            _numDeviation = new NumericUpDown
            {
                DecimalPlaces = 3,
                Increment = 0.01M,
                Minimum = 0M,
                Maximum = 100M,
                Value = 0.02M
            };
            AddFull(_numDeviation, 1);

            _lblAngle = new Label { AutoSize = false, Height = 16, Text = "Angle (deg)", ForeColor = SystemColors.GrayText };
            AddFull(_lblAngle, 3);
            // The 0..89 range is mirrored by the clamp in ApplySavedPrefs.
            _numAngle = new NumericUpDown
            {
                DecimalPlaces = 1,
                Increment = 1M,
                Minimum = 0M,
                Maximum = 89M,
                Value = 10M
            };
            AddFull(_numAngle, 1);

            _lblObjects = new Label { AutoSize = false, Height = 16, Text = "Objects", ForeColor = SystemColors.GrayText };
            AddFull(_lblObjects, 8);
            _clbObjects = new CheckedListBox
            {
                Height = 120,
                CheckOnClick = true,
                IntegralHeight = false
            };
            AddFull(_clbObjects, 1);

            // Added straight to _root, not through AddFull, so it is not stretched and the three
            // buttons keep their set widths.
            var objRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false,
                Height = 27,
                Margin = new Padding(0, 3, 0, 0)
            };
            _btnAll = new Button { Text = "Select all", Width = 78, Height = 23, Margin = new Padding(0, 0, 4, 0) };
            _btnAll.Click += (s, e) => SetAllChecked(true);
            _btnNone = new Button { Text = "None", Width = 52, Height = 23, Margin = new Padding(0, 0, 4, 0) };
            _btnNone.Click += (s, e) => SetAllChecked(false);
            _btnRefresh = new Button { Text = "↻", Width = 30, Height = 23, Margin = new Padding(0) };
            // Rebuilds the configuration, object and format lists from the active document on
            // demand.
            _btnRefresh.Click += (s, e) => RefreshFromHost();
            _tips.SetToolTip(_btnRefresh, "Reload the model's bodies/components (auto-refreshes when you switch documents)");
            objRow.Controls.Add(_btnAll);
            objRow.Controls.Add(_btnNone);
            objRow.Controls.Add(_btnRefresh);
            _root.Controls.Add(objRow);

            _chkOnePerObject = new CheckBox { Text = "One file per object", AutoSize = false, Height = 20 };
            AddFull(_chkOnePerObject, 3);

            // --- Actions ------------------------------------------------
            _btnSend = new Button
            {
                Text = "Send to EvsaVio",
                Height = 32,
                Font = new Font(Font, FontStyle.Bold)
            };
            _btnSend.Click += (s, e) => OnSend();
            AddFull(_btnSend, 8);

            _progress = new ProgressBar { Height = 12, Visible = false };
            AddFull(_progress, 4);

            _lblStatus = new Label { AutoSize = false, Height = 44, ForeColor = SystemColors.GrayText };
            AddFull(_lblStatus, 4);

            // Hides the deviation and angle inputs, since the default quality is "Fine" and not
            // "Custom".
            UpdateCustomVisibility();
        }

        private void AddHeading(string text)
        {
            var l = new Label
            {
                Text = text,
                AutoSize = false,
                Height = 18,
                Font = new Font(Font, FontStyle.Bold),
                ForeColor = SystemColors.GrayText
            };
            AddFull(l, 8);
        }

        private void AddLabel(string text)
        {
            AddFull(new Label { Text = text, AutoSize = false, Height = 15, ForeColor = SystemColors.GrayText }, 4);
        }

        /// <summary>
        /// Only the top margin is set, and the control is appended to the top-down flow, so the
        /// order of AddFull calls is the order on screen.
        /// </summary>
        private void AddFull(Control c, int topMargin = 3)
        {
            c.Margin = new Padding(0, topMargin, 0, 0);
            _fullWidth.Add(c);
            _root.Controls.Add(c);
        }

        private void LayoutFullWidth()
        {
            // Width available inside the padding: a client width of 260 minus 8 + 8 padding gives
            // 244. Below 40, for instance during early layout, widths are left alone.
            int w = _root.ClientSize.Width - _root.Padding.Horizontal;
            if (w < 40) return;
            foreach (Control c in _fullWidth)
                c.Width = w;
        }

        private void UpdateCustomVisibility()
        {
            // Matches the lowercased combo text, so only the "Custom" item shows the tolerance
            // inputs.
            bool custom = QualityValue() == "custom";
            _lblDeviation.Visible = _numDeviation.Visible = custom;
            _lblAngle.Visible = _numAngle.Visible = custom;
        }

        // ------------------------------------------------------------------
        // Host model state
        // ------------------------------------------------------------------
        public void RefreshFromHost()
        {
            // May be called from any thread; the work is re-queued onto the UI thread because it
            // touches controls.
            if (InvokeRequired)
            {
                BeginInvoke((Action)RefreshFromHost);
                return;
            }
            if (_swApp == null) return;

            ActiveDocInfo info;
            // If describing the document throws, a default ActiveDocInfo is used so the lists are
            // still rebuilt instead of the exception escaping.
            try { info = Exporter.Describe(_swApp); }
            catch { info = new ActiveDocInfo(); }

            bool usable = info.HasDocument && (info.IsPart || info.IsAssembly);

            _cmbConfig.Items.Clear();
            foreach (string c in info.ConfigurationNames) _cmbConfig.Items.Add(c);
            if (info.ConfigurationNames.Count > 0)
            {
                // Preselects the document's active configuration, or the first entry when its name
                // is not in the list.
                int j = info.ConfigurationNames.IndexOf(info.ActiveConfiguration);
                _cmbConfig.SelectedIndex = j >= 0 ? j : 0;
            }

            _lblObjects.Text = info.ObjectLabel;
            _clbObjects.Items.Clear();
            // Every object starts checked, so a send without changes exports all of them.
            foreach (string o in info.ObjectNames) _clbObjects.Items.Add(o, true);

            // offer 3MF only where the active document supports it
            if (!info.Supports3mf && _cmbFormat.Items.Count > 1)
            {
                // If 3MF is selected, STL is selected first so the combo is not left without a
                // selection once 3MF is removed.
                if (_cmbFormat.SelectedItem as string == "3MF") _cmbFormat.SelectedIndex = 0;
                _cmbFormat.Items.Remove("3MF");
            }
            else if (info.Supports3mf && !_cmbFormat.Items.Contains("3MF"))
            {
                // Re-added 3MF goes to the end; with only STL present it becomes index 1 again.
                _cmbFormat.Items.Add("3MF");
            }

            // Options need both an open part or assembly and tokens that look valid.
            SetOptionsEnabled(usable && _tokens != null && _tokens.IsValid);

            if (!usable)
                SetStatus("Open a part or assembly to export.", false);
            else if (_tokens == null || !_tokens.IsValid)
                SetStatus("Sign in to EvsaVio to send this model.", false);
            else
                SetStatus("", false);
        }

        /// <summary>
        /// The login, logout and refresh buttons are not in this list. SetBusy handles refresh
        /// separately.
        /// </summary>
        private void SetOptionsEnabled(bool enabled)
        {
            foreach (var c in new Control[] { _cmbFormat, _cmbConfig, _chkAllConfigs, _clbObjects, _btnAll,
                                              _btnNone, _chkOnePerObject, _cmbQuality,
                                              _numDeviation, _numAngle, _btnSend })
                c.Enabled = enabled && !_busy;
            // Re-applies the all-configurations rule, because the loop above may have just enabled
            // the configuration combo.
            if (_chkAllConfigs.Checked) _cmbConfig.Enabled = false;
        }

        private void SetAllChecked(bool value)
        {
            for (int i = 0; i < _clbObjects.Items.Count; i++)
                _clbObjects.SetItemChecked(i, value);
        }

        // ------------------------------------------------------------------
        // Sign-in (browser / OAuth)
        // ------------------------------------------------------------------
        private void OnLogin()
        {
            // The login button stays disabled until the flow's callback arrives. That callback may
            // run on another thread, so it is marshalled before touching controls.
            SetStatus("Waiting for browser sign-in…", false);
            _btnLogin.Enabled = false;
            OAuth.StartFlow(result =>
            {
                if (InvokeRequired) BeginInvoke((Action)(() => OnLoginDone(result)));
                else OnLoginDone(result);
            });
        }

        private void OnLoginDone(AuthResult result)
        {
            _btnLogin.Enabled = true;
            if (!result.Success)
            {
                SetStatus("Sign-in failed: " + result.Error, true);
                return;
            }
            // Tokens are saved before validation. If validation then fails, ValidateTokenAsync
            // clears them again.
            _tokens = result.ToTokens();
            Settings.SaveTokens(_tokens);
            ValidateTokenAsync(); // populates the account label
        }

        private void OnLogout()
        {
            // Stored tokens are cleared before the in-memory ones. RefreshFromHost then disables
            // the options and sets its own hint, which the final SetStatus overwrites.
            Settings.ClearTokens();
            _tokens = null;
            _userName = "";
            UpdateAuthUi();
            RefreshFromHost();
            SetStatus("Signed out.", false);
        }

        /// <summary>
        /// Background check of the stored token — on opening the panel and after a
        /// successful login. If the access token is rejected, the refresh token is tried;
        /// when that fails too, the stored tokens are cleared.
        /// </summary>
        private void ValidateTokenAsync()
        {
            // A snapshot of the tokens, so the worker uses one consistent set even if _tokens is
            // replaced meanwhile.
            var tok = _tokens;
            if (tok == null || !tok.IsValid) { UpdateAuthUi(); return; }

            var worker = new Thread(() =>
            {
                string name = null;
                bool ok = false;
                try
                {
                    // Any exception here, network failures included, counts as a rejected token
                    // and leads to the refresh attempt below. If there is no refresh token or the
                    // refresh fails, ok stays false and the tokens are cleared.
                    name = ApiClient.UserDisplayName(ApiClient.GetUser(tok.AccessToken));
                    ok = true;
                }
                catch
                {
                    if (!string.IsNullOrEmpty(tok.RefreshToken))
                    {
                        AuthResult refreshed = OAuth.RefreshAccessToken(tok.RefreshToken);
                        if (refreshed.Success)
                        {
                            try
                            {
                                name = ApiClient.UserDisplayName(ApiClient.GetUser(refreshed.AccessToken));
                                // Assigned from the worker thread; the UI thread reads it later in
                                // UpdateAuthUi and RefreshFromHost.
                                _tokens = refreshed.ToTokens();
                                Settings.SaveTokens(_tokens);
                                ok = true;
                            }
                            catch { ok = false; }
                        }
                    }
                }
                // Results are applied on the UI thread. RefreshFromHost runs afterwards so that
                // option enabling follows the final token state.
                BeginInvoke((Action)(() =>
                {
                    if (ok)
                    {
                        _userName = name ?? "";
                    }
                    else
                    {
                        _tokens = null;
                        Settings.ClearTokens();
                    }
                    UpdateAuthUi();
                    RefreshFromHost();
                }));
            }) { IsBackground = true };
            worker.Start();
        }

        private void UpdateAuthUi()
        {
            if (InvokeRequired) { BeginInvoke((Action)UpdateAuthUi); return; }
            // Same signed-in test as the option enabling, so the buttons and options agree.
            bool signedIn = _tokens != null && _tokens.IsValid;
            _lblAccount.Text = signedIn
                ? "Signed in" + (string.IsNullOrEmpty(_userName) ? "" : " as " + _userName)
                : "Not signed in";
            _btnLogin.Visible = !signedIn;
            _btnLogout.Visible = signedIn;
        }

        // ------------------------------------------------------------------
        // Send flow: export → upload (with progress) → open browser
        // ------------------------------------------------------------------
        private void OnSend()
        {
            // The guards run in order: busy, no host, not signed in. Each returns before any
            // export work.
            if (_busy) return;
            if (_swApp == null) { SetStatus("SolidWorks is not available.", true); return; }
            if (_tokens == null || !_tokens.IsValid) { SetStatus("Please sign in first.", true); return; }

            ExportOptions opts = ReadOptions();
            // The empty-selection check is skipped when exporting every configuration or when the
            // document lists no objects.
            if (!_chkAllConfigs.Checked && _clbObjects.Items.Count > 0 && opts.SelectedObjects.Count == 0)
            {
                SetStatus("Select at least one object to export.", true);
                return;
            }

            // Preferences are saved before exporting, so options are kept even if the export
            // fails.
            SavePrefs();
            SetBusy(true);
            SetStatus("Exporting from SolidWorks…", false);

            ExportResult export;
            // Export runs synchronously on the UI thread. Its progress messages go through
            // SetStatus, which marshals only when called from another thread.
            try { export = Exporter.Export(_swApp, opts, msg => SetStatus(msg, false)); }
            catch (Exception e)
            {
                // On failure nothing is uploaded; busy is cleared so the options come back.
                SetBusy(false);
                SetStatus("Export failed: " + e.Message, true);
                return;
            }

            UploadAsync(export);
        }

        private void UploadAsync(ExportResult export)
        {
            // Read on the UI thread before the worker starts, so every file in this send uses the
            // same access token.
            var token = _tokens.AccessToken;

            _progress.Visible = true;
            _progress.Value = 0;

            var worker = new Thread(() =>
            {
                // Overwritten per file; only the last successful file's page is kept.
                string importUrl = null;    // per-model page of the last uploaded file
                int uploaded = 0;
                string error = null;

                try
                {
                    for (int i = 0; i < export.Files.Count; i++)
                    {
                        var path = export.Files[i];
                        var name = Path.GetFileName(path);
                        var bytes = File.ReadAllBytes(path);
                        int index = i;
                        int count = export.Files.Count;
                        var result = ApiClient.UploadFile(bytes, name, token, (sent, total) =>
                        {
                            // Percentage of the current file only: 512 of 2048 bytes sent gives
                            // 25. A zero total shows 0, and the Math.Min below caps the bar at
                            // 100.
                            int pct = total > 0 ? (int)(sent * 100 / total) : 0;
                            BeginInvoke((Action)(() =>
                            {
                                _progress.Value = Math.Min(100, pct);
                                SetStatus("Uploading " + name
                                    + (count > 1 ? " (" + (index + 1) + "/" + count + ")" : "")
                                    + " — " + pct + "%", false);
                            }));
                        });
                        // A response without "uuid" counts as a rejection. The loop stops there,
                        // and files already uploaded stay counted in uploaded.
                        var uuid = Json.GetString(result, "uuid", null);
                        if (string.IsNullOrEmpty(uuid))
                        {
                            error = "EvsaVio rejected " + name + ": " + Json.GetString(result, "message", "unknown error");
                            break;
                        }
                        importUrl = ApiClient.MakeImportUrl(uuid, name);
                        uploaded++;
                    }
                }
                catch (Exception e) { error = e.Message; }

                // A single file opens its own page; zero or several files open the general panel
                // URL. After an error the URL is never used, because the UI callback returns
                // early.
                var openUrl = export.Files.Count == 1 ? importUrl : ApiClient.MakePanelUrl();

                BeginInvoke((Action)(() =>
                {
                    _progress.Visible = false;
                    SetBusy(false);
                    // Temporary export files are deleted whether the upload succeeded or failed,
                    // after the worker has finished reading them.
                    CleanupTemp(export);
                    if (error != null) { SetStatus("Upload failed: " + error, true); return; }

                    // The plural message appears only when more than one file was uploaded.
                    SetStatus(uploaded > 1
                        ? "Uploaded " + uploaded + " files — opening EvsaVio."
                        : "Upload complete — opening EvsaVio.", false);
                    OpenBrowser(openUrl);
                }));
            }) { IsBackground = true };
            worker.Start();
        }

        private static void CleanupTemp(ExportResult export)
        {
            // Deletes the whole export directory recursively; failures are ignored, so cleanup
            // never replaces the upload result in the status.
            try { if (export.TempDir != null && Directory.Exists(export.TempDir)) Directory.Delete(export.TempDir, true); }
            catch { }
        }

        private static void OpenBrowser(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // UseShellExecute hands the URL to the shell, which opens it with the default handler;
            // errors are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        // ------------------------------------------------------------------
        // Options <-> persisted preferences
        // ------------------------------------------------------------------
        private ExportOptions ReadOptions()
        {
            // Object names are taken from the checked items' text, exactly as listed by
            // RefreshFromHost.
            var objs = new List<string>();
            foreach (object o in _clbObjects.CheckedItems)
                objs.Add(o.ToString());

            // Format is lowercased to "stl" or "3mf". When all configurations are exported,
            // Configuration is empty and ExportAllConfigs carries the choice.
            return new ExportOptions
            {
                Format = ((_cmbFormat.SelectedItem as string) ?? "STL").ToLowerInvariant(),
                Configuration = _chkAllConfigs.Checked ? "" : ((_cmbConfig.SelectedItem as string) ?? ""),
                ExportAllConfigs = _chkAllConfigs.Checked,
                OneFilePerObject = _chkOnePerObject.Checked,
                Quality = QualityValue(),
                DeviationMm = (double)_numDeviation.Value,
                AngleDeg = (double)_numAngle.Value,
                SelectedObjects = objs
            };
        }

        private string QualityValue()
        {
            // Lowercased combo text such as "fine"; "Fine" is used when nothing is selected.
            return ((_cmbQuality.SelectedItem as string) ?? "Fine").ToLowerInvariant();
        }

        private void ApplySavedPrefs()
        {
            var p = Settings.LoadPreferences();
            // Formats are stored lowercase and uppercased to match the items. SelectCombo ignores
            // values not in the list, and 3MF may still be removed later by RefreshFromHost.
            SelectCombo(_cmbFormat, Json.GetString(p, "format", "stl").ToUpperInvariant());
            // Saved "fine" becomes "Fine" to match the combo item.
            SelectCombo(_cmbQuality, Capitalize(Json.GetString(p, "quality", "fine")));
            _chkOnePerObject.Checked = GetBool(p, "one_file_per_object");
            _chkAllConfigs.Checked = GetBool(p, "export_all_configs");
            // Out-of-range saved values are pulled into the control's range: a stored 150 becomes
            // 100, and -1 becomes 0.
            _numDeviation.Value = ClampDecimal(GetDouble(p, "deviation_mm", 0.02), 0M, 100M);
            _numAngle.Value = ClampDecimal(GetDouble(p, "angle_deg", 10.0), 0M, 89M);
            UpdateCustomVisibility();
        }

        private void SavePrefs()
        {
            // The keys and lowercase values must match what ApplySavedPrefs reads back.
            Settings.SavePreferences(new Dictionary<string, object>
            {
                { "format", ((_cmbFormat.SelectedItem as string) ?? "STL").ToLowerInvariant() },
                { "quality", QualityValue() },
                { "one_file_per_object", _chkOnePerObject.Checked },
                { "export_all_configs", _chkAllConfigs.Checked },
                { "deviation_mm", (double)_numDeviation.Value },
                { "angle_deg", (double)_numAngle.Value }
            });
        }

        private static void SelectCombo(ComboBox cmb, string value)
        {
            // Items.IndexOf is case-sensitive, which is why callers adjust case before calling.
            int idx = cmb.Items.IndexOf(value);
            if (idx >= 0) cmb.SelectedIndex = idx;
        }

        private static string Capitalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Upper-cases only the first character: "custom" becomes "Custom".
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        private static bool GetBool(IDictionary<string, object> p, string key)
        {
            object v;
            // Only a stored bool counts; a missing key or any other type, such as the string
            // "true", gives false.
            if (p.TryGetValue(key, out v) && v is bool b) return b;
            return false;
        }

        private static double GetDouble(IDictionary<string, object> p, string key, double fallback)
        {
            object v;
            if (p.TryGetValue(key, out v) && v != null)
            {
                try { return Convert.ToDouble(v); } catch { }
            }
            return fallback;
        }

        private static decimal ClampDecimal(double v, decimal min, decimal max)
        {
            decimal d = (decimal)v;
            if (d < min) return min;
            if (d > max) return max;
            return d;
        }

        // ------------------------------------------------------------------
        // Busy / status helpers
        // ------------------------------------------------------------------
        private void SetBusy(bool busy)
        {
            // The options are enabled only when not busy, signed in and attached to a host.
            _busy = busy;
            SetOptionsEnabled(!busy && _tokens != null && _tokens.IsValid && _swApp != null);
            // Refresh is blocked during a send so the object list cannot change while the export
            // uses it.
            _btnRefresh.Enabled = !busy;
        }

        private void SetStatus(string text, bool error)
        {
            // Safe to call from worker threads: the update is re-queued onto the UI thread. Null
            // text shows as empty, and errors are shown in red.
            if (InvokeRequired) { BeginInvoke((Action)(() => SetStatus(text, error))); return; }
            _lblStatus.Text = text ?? "";
            _lblStatus.ForeColor = error ? Color.Firebrick : SystemColors.GrayText;
        }
    }
}
