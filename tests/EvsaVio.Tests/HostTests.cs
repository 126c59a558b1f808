/*
 * Checks the add-in inside the host window. The registration helper must write three registry keys
 * for the add-in and its control, and remove them again on /u. Loading must add the command, the
 * menu and the pane, and unloading must remove them. The command is enabled only for a part or an
 * assembly, and the pane rebuilds its lists whenever the active document changes. Every test
 * except the registry one loads the add-in through Session, which also registers it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using TelraRo;
using Xunit;

namespace EvsaVio.Tests
{
    /// <summary>Registration, loading, the command and the pane, in the SolidWorks stand-in.</summary>
    public class HostTests : ServiceTests
    {
        [Fact]
        public void RegasmWritesTheKeysAndUnregisterRemovesThem()
        {
            // Both keys are named after COM GUIDs in braces: the add-in class under SolidWorks'
            // keys, and the pane control under CLSID.
            string addin = "{" + typeof(SwAddin).GUID + "}", control = @"CLSID\{" + typeof(SendControl).GUID + "}";
            string dll = typeof(SwAddin).Assembly.Location;

            RegAsmStandIn.RegAsm.Main(new[] { dll });
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\Addins\" + addin))
                Assert.Equal("EvsaVio", key.GetValue("Title"));
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + addin))
                Assert.Equal(1, key.GetValue(null));
            using (var key = Registry.ClassesRoot.OpenSubKey(control + @"\Control"))
                Assert.NotNull(key);

            // /u must remove all three keys.
            RegAsmStandIn.RegAsm.Main(new[] { "/u", dll });
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\Addins\" + addin));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + addin));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(control + @"\Control"));
        }

        [Fact]
        public void ConnectAddsTheCommandAndThePaneAndDisconnectRemovesThem()
        {
            using (var s = new Session(true, "Bracket.SLDPRT"))
            {
                Assert.NotNull(s.Command);
                Assert.Contains(s.Window.MainMenuStrip.Items.Cast<ToolStripItem>(), i => i.Text == "EvsaVio");
                Assert.Equal("EvsaVio", s.Window.Panes.TabPages[0].Text);
                Assert.NotNull(s.Pane);

                // After unloading, the command, the menu entry and every pane tab must be gone.
                s.Window.UnloadAddin();
                Assert.Null(s.Command);
                Assert.DoesNotContain(s.Window.MainMenuStrip.Items.Cast<ToolStripItem>(), i => i.Text == "EvsaVio");
                Assert.Empty(s.Window.Panes.TabPages);
            }
        }

        [Fact]
        public void TheCommandBringsThePaneForwardAndIsGreyedOutWithoutAPartOrAssembly()
        {
            // The part is opened last, so it starts as the active document.
            using (var s = new Session(true, "Bracket.SLDDRW", "Frame.SLDASM", "Bracket.SLDPRT"))
            {
                // Another tab is selected first, so the click is seen to switch back to EvsaVio.
                var other = new TabPage("Other");
                s.Window.Panes.TabPages.Add(other);
                s.Window.Panes.SelectedTab = other;
                s.Command.PerformClick();
                Assert.Equal("EvsaVio", s.Window.Panes.SelectedTab.Text);

                Assert.True(s.Command.Enabled);
                s.Window.Activate(s.Doc("Frame.SLDASM"));
                Assert.True(s.Command.Enabled);
                s.Window.Activate(s.Doc("Bracket.SLDDRW"));
                Assert.False(s.Command.Enabled);
                // With no active document at all the command is also disabled.
                s.Window.Activate(null);
                Assert.False(s.Command.Enabled);
            }
        }

        [Fact]
        public void ThePaneFollowsTheActiveDocument()
        {
            // Cleared so the status shows the sign-in prompt and Send stays disabled.
            Settings.ClearTokens();
            using (var s = new Session(true, "Bracket.SLDDRW", "Frame.SLDASM", "Bracket.SLDPRT"))
            {
                // Controls are picked by order: list 0 holds the objects, combo 0 the format and
                // combo 1 the configuration.
                var objects = s.Nth<CheckedListBox>(0);
                ComboBox format = s.Nth<ComboBox>(0), config = s.Nth<ComboBox>(1);
                Assert.Equal(new[] { "Base", "Boss" }, objects.Items.Cast<string>());
                Assert.Equal(new[] { "Default", "Tall" }, config.Items.Cast<string>());
                Assert.Equal(new[] { "STL", "3MF" }, format.Items.Cast<string>());
                Assert.Equal("Sign in to EvsaVio to send this model.", s.Status);
                Assert.False(s.Find<Button>("Send to EvsaVio").Enabled);

                // The configuration is changed while the part is not active. Reactivating it must
                // show Tall, so the pane reads it from the document each time.
                s.Doc("Bracket.SLDPRT").ShowConfiguration2("Tall");
                s.Window.Activate(s.Doc("Frame.SLDASM"));
                Assert.Equal("Components", s.Find<Label>("Components").Text);
                Assert.Equal(new[] { "Plate-1", "Bracket-1", "Pin-1" }, objects.Items.Cast<string>());
                // Every component starts checked.
                Assert.Equal(new[] { "Plate-1", "Bracket-1", "Pin-1" }, objects.CheckedItems.Cast<string>());

                s.Window.Activate(s.Doc("Bracket.SLDPRT"));
                Assert.Equal("Tall", config.SelectedItem);

                // 3MF is offered from SolidWorks 2019 (revision 27) on; the refresh button reads it again.
                Environment.SetEnvironmentVariable("SLDWORKS_REVISION", "26.0.0");
                // The refresh button reads the revision again while the override is set, and 3MF
                // drops out of the format list.
                try { s.Find<Button>("↻").PerformClick(); }
                finally { Environment.SetEnvironmentVariable("SLDWORKS_REVISION", null); }
                Assert.Equal(new[] { "STL" }, format.Items.Cast<string>());

                s.Window.Activate(s.Doc("Bracket.SLDDRW"));
                // A drawing leaves the object list empty.
                Assert.Empty(objects.Items);
                Assert.Equal("Open a part or assembly to export.", s.Status);
            }
        }
    }
}
