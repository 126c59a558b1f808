/*
 * Drives the add-in's pane through a Session over the test service, which ServiceTests starts
 * before any test body runs. Controls are found by the start of their text, and Session.WaitFor
 * pumps window messages until the pane's background work shows its result. Tokens and preferences
 * live in Service.SettingsFolder and outlast each pane, so every test first sets the sign-in state
 * it needs. Tests that write preferences delete the file afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TelraRo;
using Xunit;

namespace EvsaVio.Tests
{
    /// <summary>Sign-in, the stored sign-in, log-out, Send and the kept preferences, against the service stand-in.</summary>
    public class AccountTests : ServiceTests
    {
        /// <summary>
        /// Find matches by prefix, so the label only has to start with this text.
        /// </summary>
        private static bool SignedInAs(Session s) => s.Find<Label>("Signed in as Demo User") != null;

        /// <summary>A pane opened with a stored sign-in, once it has been checked.</summary>
        private static Session SignedInSession()
        {
            // Service.SignIn saves the tokens before the pane opens. The pane then checks them on
            // its own, which is why the result is awaited rather than asserted at once.
            Service.SignIn();
            var s = new Session(true, "Bracket.SLDPRT");
            Session.WaitFor(() => SignedInAs(s), "the stored sign-in");
            return s;
        }

        [Fact]
        public void LogInThroughTheBrowserSignsIn()
        {
            // Without this, tokens left by an earlier test would make the pane open already signed
            // in.
            Settings.ClearTokens();
            using (var s = new Session(true, "Bracket.SLDPRT"))
            {
                Assert.NotNull(s.Find<Label>("Not signed in"));
                // The click runs while console output is captured. SignInThroughBrowser takes the
                // authorize URL the flow printed and fetches it, which completes the sign-in.
                Service.SignInThroughBrowser(() => s.Find<Button>("Log in").PerformClick());

                Session.WaitFor(() => SignedInAs(s), "the signed-in user");
                Assert.True(s.Find<Button>("Send to EvsaVio").Enabled);
                // Asks the service directly, so it proves that the saved access token is one the
                // service accepts.
                Assert.Equal("Demo User", ApiClient.UserDisplayName(ApiClient.GetUser(Settings.LoadTokens().AccessToken)));
            }
        }

        [Fact]
        public void AStoredSignInIsRefreshedOrCleared()
        {
            Tokens live = Service.SignIn();
            // The service refuses this access token but the refresh token is real, so the pane has
            // to refresh before it can show the user.
            Settings.SaveTokens(new Tokens { AccessToken = "expired", RefreshToken = live.RefreshToken });
            using (var s = new Session(true, "Bracket.SLDPRT"))
                Session.WaitFor(() => SignedInAs(s), "the refreshed sign-in");
            Tokens refreshed = Settings.LoadTokens();
            Assert.NotEqual("expired", refreshed.AccessToken);
            // Both tokens are replaced on refresh, so the old refresh token is now spent.
            Assert.NotEqual(live.RefreshToken, refreshed.RefreshToken);

            // The used refresh token is refused the second time, so the tokens are cleared.
            Settings.SaveTokens(new Tokens { AccessToken = "expired", RefreshToken = live.RefreshToken });
            using (var s = new Session(true, "Bracket.SLDPRT"))
                Session.WaitFor(() => Settings.LoadTokens() == null, "the tokens to be cleared");
        }

        [Fact]
        public void LogOutClearsTheSignIn()
        {
            using (Session s = SignedInSession())
            {
                // Log out takes effect synchronously, so no WaitFor is needed before the asserts.
                s.Find<Button>("Log out").PerformClick();

                Assert.NotNull(s.Find<Label>("Not signed in"));
                Assert.Null(Settings.LoadTokens());
                Assert.False(s.Find<Button>("Send to EvsaVio").Enabled);
            }
        }

        [Fact]
        public void SendUploadsTheRotatedExport()
        {
            using (Session s = SignedInSession())
            {
                var before = Service.Uploads();
                // Snapshot of the export's working folders, compared at the end to show they are
                // removed after the upload.
                var tempBefore = Directory.GetDirectories(Path.GetTempPath(), "evsavio_*");

                s.Find<Button>("None").PerformClick();
                s.Find<Button>("Send to EvsaVio").PerformClick();
                // With every object unchecked, Send stops with this status and uploads nothing.
                Assert.Equal("Select at least one object to export.", s.Status);

                s.Find<Button>("Select all").PerformClick();
                s.Find<Button>("Send to EvsaVio").PerformClick();
                Session.WaitFor(() => s.Status.StartsWith("Upload complete"), "the upload");

                // Single fails unless exactly one new file reached the service.
                string upload = Service.Uploads().Except(before).Single();
                Assert.Equal("Bracket.stl", Path.GetFileName(upload));
                // These are the same bounds the export tests expect for Bracket after the (x, y,
                // z) -> (x, -z, y) turn, so the upload is the rotated file.
                Assert.Equal(new float[] { 0, -38, 0, 60, 0, 40 }, Mesh.Bounds(Mesh.StlVertices(upload)));
                Assert.Equal(tempBefore, Directory.GetDirectories(Path.GetTempPath(), "evsavio_*"));
            }
        }

        [Fact]
        public void ExportChoicesAreKeptForTheNextPane()
        {
            using (Session s = SignedInSession())
            {
                var before = Service.Uploads();
                // Combo boxes are picked by their order in the pane: 0 is the format and 2 is the
                // one holding "Custom".
                s.Nth<ComboBox>(0).SelectedItem = "3MF";
                s.Nth<ComboBox>(2).SelectedItem = "Custom";
                s.Find<CheckBox>("One file per object").Checked = true;
                s.Find<Button>("Send to EvsaVio").PerformClick();
                // One file per object gives one upload per body, hence "Uploaded 2 files".
                Session.WaitFor(() => s.Status.StartsWith("Uploaded 2 files"), "the uploads");
                Assert.Equal(new[] { "Base.3mf", "Boss.3mf" }, Service.Uploads().Except(before).Select(Path.GetFileName).OrderBy(n => n));
            }
            // A fresh pane reads the preferences the previous one saved.
            using (var s = new Session(true, "Bracket.SLDPRT"))
            {
                Assert.Equal("3MF", s.Nth<ComboBox>(0).SelectedItem);
                Assert.Equal("Custom", s.Nth<ComboBox>(2).SelectedItem);
                Assert.True(s.Find<CheckBox>("One file per object").Checked);
            }
            // Removed so later panes start from the defaults.
            File.Delete(Path.Combine(Service.SettingsFolder, "preferences.json"));
        }

        [Fact]
        public void TheServiceRefusalsComeBackWithItsMessage()
        {
            Assert.Throws<ApiException>(() => ApiClient.GetUser("unknown"));
            string token = Service.SignIn().AccessToken;
            // A refused upload comes back as an answer dictionary, not an exception: it has no
            // uuid and carries the service's message.
            IDictionary<string, object> answer = ApiClient.UploadFile(new byte[] { 1 }, "model.obj", token, (sent, total) => { });
            Assert.Null(Json.GetString(answer, "uuid", null));
            Assert.Equal("Only .stl and .3mf files can be uploaded.", Json.GetString(answer, "message", null));
        }

        [Fact]
        public void UnreadablePreferencesGiveTheDefaults()
        {
            Directory.CreateDirectory(Service.SettingsFolder);
            // Invalid JSON must give empty preferences instead of throwing. The finally deletes
            // the file even if the assert fails.
            File.WriteAllText(Path.Combine(Service.SettingsFolder, "preferences.json"), "{ not json");
            try { Assert.Empty(Settings.LoadPreferences()); }
            finally { File.Delete(Path.Combine(Service.SettingsFolder, "preferences.json")); }
        }
    }
}
