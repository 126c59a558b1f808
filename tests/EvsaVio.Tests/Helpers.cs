using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using SolidWorksStandIn;
using TelraRo;
using Xunit;

// One window system and one service for the whole run: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvsaVio.Tests
{
    /// <summary>
    /// The EvsaVio service stand-in, started once for the run, with EVSAVIO_URL pointing at it and
    /// the add-in's settings in a folder of the run's own.
    /// </summary>
    internal static class Service
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "evsavio-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly EvsaVioServer.Server Server;

        static Service()
        {
            Server = new EvsaVioServer.Server(OAuth.FreePort(), Path.Combine(Folder, "service"), 3600);
            Server.Start();
            Environment.SetEnvironmentVariable("EVSAVIO_URL", Server.Url);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        }

        /// <summary>Starts it, if it has not started yet.</summary>
        public static void Start() { }

        public static string SettingsFolder => Path.Combine(Folder, "config", "EvsaVio");

        /// <summary>Runs an action that opens the sign-in page, and plays the browser for it.</summary>
        public static void SignInThroughBrowser(Action startFlow)
        {
            TextWriter console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            try { startFlow(); }
            finally { Console.SetOut(console); }
            string url = Regex.Match(captured.ToString(), @"http://\S+/oauth/authorize\S*").Value;
            Assert.NotEqual("", url);
            using (var browser = new WebClient()) browser.DownloadString(url);
        }

        /// <summary>Signs in with the add-in's own flow and stores the tokens, as "Log in" does.</summary>
        public static Tokens SignIn()
        {
            AuthResult result = null;
            var done = new ManualResetEventSlim();
            SignInThroughBrowser(() => OAuth.StartFlow(r => { result = r; done.Set(); }));
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)), "no sign-in result");
            Assert.True(result.Success, result.Error);
            Settings.SaveTokens(result.ToTokens());
            return result.ToTokens();
        }

        public static List<string> Uploads() =>
            Directory.GetFiles(Server.ModelsFolder, "*", SearchOption.AllDirectories).ToList();
    }

    /// <summary>
    /// Tests that use the service or the settings: the service starts first, so that no test
    /// reaches the user's own settings.
    /// </summary>
    public abstract class ServiceTests
    {
        protected ServiceTests() { Service.Start(); }
    }

    /// <summary>The SolidWorks stand-in's window with example models open and, if asked, the add-in loaded.</summary>
    internal sealed class Session : IDisposable
    {
        public readonly MainWindow Window = new MainWindow();

        public Session(bool withAddin, params string[] models)
        {
            Window.Show();
            foreach (string model in models) Window.OpenDocument(Model(model));
            if (!withAddin) return;
            RegAsmStandIn.RegAsm.Main(new[] { typeof(SwAddin).Assembly.Location });
            Window.LoadAddin(typeof(SwAddin).Assembly.Location);
        }

        public static string Model(string name)
        {
            if (Path.IsPathRooted(name)) return name;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "EvsaVio.slnx"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs", "models", name);
        }

        public Document Doc(string title) => Window.Documents.First(d => d.GetTitle() == title);

        public SendControl Pane => Window.Panes.TabPages.Cast<TabPage>().SelectMany(p => p.Controls.OfType<SendControl>()).FirstOrDefault();

        /// <summary>The pane's control of the given type whose text starts with the given text.</summary>
        public T Find<T>(string text) where T : Control => All(Pane).OfType<T>().FirstOrDefault(c => c.Text.StartsWith(text));

        public T Nth<T>(int index) where T : Control => All(Pane).OfType<T>().ElementAt(index);

        public string Status => All(Pane).OfType<Label>().Last().Text;

        public ToolStripItem Command => Window.Toolbar.Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == "Send to EvsaVio");

        private static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>Runs the window's messages until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Window.Close();
            Window.Dispose();
        }
    }

    internal static class Mesh
    {
        /// <summary>The vertices of a binary STL file.</summary>
        public static List<float[]> StlVertices(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            uint count = BitConverter.ToUInt32(d, 80);
            Assert.Equal(84 + count * 50, (uint)d.Length);
            var vertices = new List<float[]>();
            for (int t = 0; t < count; t++)
                for (int v = 1; v < 4; v++)
                    vertices.Add(Enumerable.Range(0, 3).Select(a => BitConverter.ToSingle(d, 84 + t * 50 + v * 12 + a * 4)).ToArray());
            return vertices;
        }

        /// <summary>The smallest and largest X, Y and Z: {x0, y0, z0, x1, y1, z1}.</summary>
        public static float[] Bounds(List<float[]> vertices) =>
            Enumerable.Range(0, 3).Select(a => vertices.Min(v => v[a]))
                .Concat(Enumerable.Range(0, 3).Select(a => vertices.Max(v => v[a]))).ToArray();
    }
}
