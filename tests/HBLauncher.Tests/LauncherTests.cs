using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HBLauncher;
using Xunit;

// Las rutas de MainForm son estáticas (App.config de este proyecto).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HBLauncher.Tests
{
    public class LauncherTests : IDisposable
    {
        private static readonly string InstallDir = ConfigurationManager.AppSettings["InstallDir"];
        private static readonly int    Port       = new Uri(ConfigurationManager.AppSettings["BaseUrl"]).Port;
        private static readonly string Root       = Path.GetDirectoryName(InstallDir);
        private static readonly string SiteDir    = Path.Combine(Root, "site");
        private static readonly string BinDir     = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string StubsDir   = FindStubs(BinDir);
        private const string Ready = "Todo al dia. Listo para jugar.";

        private readonly List<Form> _forms = new List<Form>();

        public LauncherTests()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(InstallDir);
            Directory.CreateDirectory(Path.Combine(SiteDir, "files"));
        }

        public void Dispose()
        {
            foreach (var f in _forms) f.Dispose();
        }

        [Fact]
        public void OfflineStart_EndsInErrorAndEnablesPlayOnlyWithTheGameInstalled()
        {
            var form = RunLauncher();
            Assert.StartsWith("Error: ", Status(form));
            Assert.Equal(new[] { "No se pudo cargar el historial de cambios." }, ChangelogLines(form));
            Assert.False(Get<RoundButton>(form, "_btnPlay").Enabled);
            Get<RoundButton>(form, "_btnPlay").PerformClick(); // deshabilitado: no intenta abrir el juego
            Assert.Contains("RunUpdate", File.ReadAllText(Path.Combine(InstallDir, "launcher-error.log")));

            File.WriteAllText(Path.Combine(InstallDir, "HB Zendevel.exe"), "juego");
            Assert.True(Get<RoundButton>(RunLauncher(), "_btnPlay").Enabled);
        }

        [Fact]
        public void TitleBar_ClosesMinimisesAndDrags()
        {
            var form = RunLauncher();
            var bar  = form.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Top);

            var start = form.Location;
            Cursor.Position = new Point(200, 10);
            Raise(bar, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
            Cursor.Position = new Point(230, 30);
            Raise(bar, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 35, 25, 0));
            Raise(bar, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 35, 25, 0));
            Assert.Equal(new Point(start.X + 30, start.Y + 20), form.Location);

            Raise(TitleButton(form, "✕"), "OnClick", EventArgs.Empty);
            Assert.True(form.IsDisposed || !form.Visible);

            // Sin gestor de ventanas (Xvfb) una ventana abierta no se minimiza: se prueba antes de abrirla.
            var unshown = new MainForm();
            _forms.Add(unshown);
            Raise(TitleButton(unshown, "—"), "OnClick", EventArgs.Empty);
            Assert.Equal(FormWindowState.Minimized, unshown.WindowState);
        }

        [Fact]
        public void Patch_DownloadsMissingAndChangedFilesAndRemovesOrphans()
        {
            SiteFile("LEEME.txt", "al dia");
            SiteFile(Path.Combine("CONTENTS", "Item Config.txt"), "nuevo");
            SiteFile("cambiado.txt", "version 2");
            InstallFile("LEEME.txt", "al dia");
            File.SetLastWriteTimeUtc(Path.Combine(InstallDir, "LEEME.txt"), new DateTime(2020, 1, 1));
            InstallFile("cambiado.txt", "version 1");
            var orphans = new[] { "viejo.dll", Path.Combine("MAPDATA", "viejo.amd") };
            var kept    = new[] { "launcher-config.json", "ddraw.ini", Path.Combine("SAVE", "partida.dat"), Path.Combine("Shaders", "x.glsl") };
            foreach (var f in orphans.Concat(kept)) InstallFile(f, "local");

            Form form;
            using (new UpdateServer(SiteDir))
                form = RunLauncher();

            Assert.Equal(Ready, Status(form));
            Assert.True(Get<RoundButton>(form, "_btnPlay").Enabled);
            foreach (var f in new[] { "LEEME.txt", Path.Combine("CONTENTS", "Item Config.txt"), "cambiado.txt" })
                Assert.Equal(File.ReadAllText(Path.Combine(SiteDir, "files", f)), File.ReadAllText(Path.Combine(InstallDir, f)));
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(Path.Combine(InstallDir, "LEEME.txt")));
            Assert.All(orphans, f => Assert.False(File.Exists(Path.Combine(InstallDir, f)), f));
            Assert.All(kept, f => Assert.True(File.Exists(Path.Combine(InstallDir, f)), f));

            // El servidor responde 404: el archivo local queda intacto y el fallo se informa; sin el juego, JUGAR sigue apagado.
            string broken = Path.Combine(Root, "roto");
            WriteFile(Path.Combine(broken, "manifest.json"),
                "{\"files\":[{\"path\":\"cambiado.txt\",\"hash\":\"0\",\"size\":1},{\"path\":\"HB Zendevel.exe\",\"hash\":\"0\",\"size\":1}]}");
            using (new UpdateServer(broken, plain: true))
                form = RunLauncher();
            Assert.Equal("Error: No se pudieron descargar 2 de 2 archivos.", Status(form));
            Assert.Equal("version 2", File.ReadAllText(Path.Combine(InstallDir, "cambiado.txt")));
            Assert.False(Get<RoundButton>(form, "_btnPlay").Enabled);
        }

        [Fact]
        public void Changelog_ShowsNewestEntryFirst()
        {
            File.WriteAllText(Path.Combine(SiteDir, "changelog.json"),
                "[{\"date\":\"2026-01-02\",\"version\":\"1.0\",\"changes\":[\"Inicio\"]}," +
                "{\"date\":\"2026-02-03\",\"version\":\"1.1\",\"changes\":[\"Mapas\",\"Gráficos\"]}]");

            Form form;
            using (new UpdateServer(SiteDir))
                form = RunLauncher();

            Assert.Equal(new[] { "[2026-02-03] v1.1", "  • Mapas", "  • Gráficos", "[2026-01-02] v1.0", "  • Inicio" },
                         ChangelogLines(form));
        }

        [Fact]
        public void Settings_SavedChoicesAreReportedAndReopened()
        {
            var form = RunLauncher();
            Raise(Get<PictureBox>(form, "_btnConfig"), "OnClick", EventArgs.Empty);
            Assert.True(Get<Panel>(form, "_configPanel").Visible);
            Get<RadioButton>(form, "_rdOpenGL").PerformClick();
            Get<RoundButton>(form, "_btnTabResolucion").PerformClick();
            Assert.True(Get<Panel>(form, "_tabResolucion").Visible);
            Get<RadioButton>(form, "_rd640").PerformClick();
            Raise(Get<CheckBox>(form, "_chkWindowed"), "OnClick", EventArgs.Empty);
            Get<Panel>(form, "_configPanel").Controls.OfType<RoundButton>().Single(b => b.Text == "Guardar").PerformClick();

            Assert.False(Get<Panel>(form, "_configPanel").Visible);
            Assert.Equal("Configuración guardada — Gráficos: OpenGL  |  640×480  |  Ventana", Status(form));
            Assert.Equal("{\"renderer\":\"opengl\",\"width\":640,\"height\":480,\"windowed\":true}",
                         File.ReadAllText(Path.Combine(InstallDir, "launcher-config.json")));

            var reopened = RunLauncher();
            Raise(Get<PictureBox>(reopened, "_btnConfig"), "OnClick", EventArgs.Empty);
            Assert.True(Get<RadioButton>(reopened, "_rdOpenGL").Checked);
            Assert.True(Get<RadioButton>(reopened, "_rd640").Checked);
            Assert.True(Get<CheckBox>(reopened, "_chkWindowed").Checked);
            Assert.True(Get<RadioButton>(reopened, "_rd640").Enabled);

            Get<RadioButton>(reopened, "_rdDX9").PerformClick();
            Assert.False(Get<RadioButton>(reopened, "_rd800").Enabled);
            Assert.False(Get<RadioButton>(reopened, "_rd640").Enabled);
            Assert.False(Get<CheckBox>(reopened, "_chkWindowed").Enabled);
        }

        [Fact]
        public void Play_AppliesTheChosenWrapperAndStartsTheGame()
        {
            foreach (var dir in Directory.GetDirectories(Path.Combine(StubsDir, "update-server", "ddraw")))
                ZipFile.CreateFromDirectory(dir, Path.Combine(SiteDir, "files", Path.GetFileName(dir) + ".zip"));
            File.Copy(Path.Combine(BinDir, "HB Zendevel.exe"), Path.Combine(SiteDir, "files", "HB Zendevel.exe"));
            string ini = Path.Combine(InstallDir, "ddraw.ini"), log = Path.Combine(InstallDir, "game-started.log");
            File.WriteAllText(Path.Combine(InstallDir, "launcher-config.json"),
                "{\"renderer\":\"opengl\",\"width\":640,\"height\":480,\"windowed\":true}");

            using (new UpdateServer(SiteDir))
            {
                var form = RunLauncher();
                Assert.Equal(Ready, Status(form));
                Get<RoundButton>(form, "_btnPlay").PerformClick();
                WaitFor(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"));
                Assert.Equal(InstallDir, File.ReadAllLines(log).Single());
                Assert.True(File.Exists(Path.Combine(InstallDir, "Shaders", "xbr-lv2.glsl")));
                var lines = File.ReadAllLines(ini);
                Assert.Contains("width=640", lines);
                Assert.Contains("height=480", lines);
                Assert.Contains("windowed=true", lines);
                Assert.Contains("fullscreen=false", lines);

                File.Delete(Path.Combine(InstallDir, "launcher-config.json"));
                File.Delete(log);
                Get<RoundButton>(RunLauncher(), "_btnPlay").PerformClick();
                WaitFor(() => File.Exists(log));
                Assert.Contains("ddraw_dx11.zip", File.ReadAllText(Path.Combine(InstallDir, "ddraw.dll")));
                Assert.False(File.Exists(ini));
            }
        }

        [Fact]
        public void SelfUpdate_ReplacesTheLauncherAndStartsItAgain()
        {
            string dir = Path.Combine(Root, "player");
            string exe = Path.Combine(dir, "HB Zendevel - Launcher.exe");
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(BinDir, "HB Zendevel - Launcher.exe"), exe);
            File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(BinDir, "HB Zendevel - Launcher.exe.config"))
                .Replace("https://update.gameserver.example/", ConfigurationManager.AppSettings["BaseUrl"])
                .Replace(@"C:\Helbreath Zendevel", dir));
            byte[] original = File.ReadAllBytes(exe);
            byte[] served = original.Concat(new byte[] { 0 }).ToArray();
            File.WriteAllBytes(Path.Combine(SiteDir, "HB Zendevel - Launcher.exe"), served);

            // launcher.json con otro hash que la descarga: no se ejecuta y el launcher sigue con el parche.
            string broken = Path.Combine(Root, "roto");
            WriteFile(Path.Combine(broken, "launcher.json"), "{\"hash\":\"0\",\"url\":\"" +
                ConfigurationManager.AppSettings["BaseUrl"] + "HB%20Zendevel%20-%20Launcher.exe\"}");
            File.WriteAllBytes(Path.Combine(broken, "HB Zendevel - Launcher.exe"), served);
            using (new UpdateServer(broken, plain: true))
                RunPlayerLauncher(exe, first => File.Exists(Path.Combine(dir, "launcher-error.log")));
            Assert.True(Replaced(exe, original));

            using (new UpdateServer(SiteDir))
                RunPlayerLauncher(exe, first => Replaced(exe, served) && LauncherPids(exe, false).Any(pid => pid != first.Id));
        }

        // --- Ayudantes --------------------------------------------------

        // Inicia el launcher copiado como proceso aparte hasta que se cumpla done; después lo cierra.
        private static void RunPlayerLauncher(string exe, Func<Process, bool> done)
        {
            string dir = Path.GetDirectoryName(exe);
            var first = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dir });
            try
            {
                WaitFor(() => done(first));
            }
            finally
            {
                foreach (int pid in LauncherPids(dir, true))
                    try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            }
        }

        private static bool Replaced(string exe, byte[] served)
        {
            try { return File.ReadAllBytes(exe).SequenceEqual(served); }
            catch (IOException) { return false; }
        }

        // Procesos cuya línea de comandos nombra la ruta; sin el "--apply-update" salvo que se pida.
        private static IEnumerable<int> LauncherPids(string path, bool withUpdater)
        {
            foreach (var proc in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(proc), out pid)) continue;
                string cmd;
                try { cmd = File.ReadAllText(Path.Combine(proc, "cmdline")); }
                catch (Exception) { continue; }
                if (cmd.Contains(path) && (withUpdater || !cmd.Contains("--apply-update"))) yield return pid;
            }
        }

        private MainForm RunLauncher()
        {
            var form = new MainForm();
            _forms.Add(form);
            form.Show();
            WaitFor(() => Status(form) == Ready || Status(form).StartsWith("Error: "));
            return form;
        }

        private static void WaitFor(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60), "tiempo de espera agotado");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static Label TitleButton(Form form, string text) =>
            form.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Top).Controls.OfType<Label>().Single(l => l.Text == text);

        private static string Status(Form form) => Get<Label>(form, "_lblStatus").Text;

        private static string[] ChangelogLines(Form form) =>
            Get<List<Tuple<string, Color, bool>>>(Get<TransparentRichPanel>(form, "_rtfChangelog"), "_lines")
                .Select(l => l.Item1).ToArray();

        private static T Get<T>(object obj, string field) =>
            (T)obj.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);

        private static void Raise(Control control, string method, EventArgs e) =>
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });

        private static void SiteFile(string path, string text) => WriteFile(Path.Combine(SiteDir, "files", path), text);

        private static void InstallFile(string path, string text) => WriteFile(Path.Combine(InstallDir, path), text);

        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string FindStubs(string dir)
        {
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "stubs");
        }

        // El stand-in del servidor de actualizaciones, en el puerto de BaseUrl.
        private sealed class UpdateServer : IDisposable
        {
            private readonly Process _process;

            // plain: un servidor de archivos sin más (404 para lo que falte), sin manifest ni launcher.json calculados.
            public UpdateServer(string site, bool plain = false)
            {
                _process = Process.Start(new ProcessStartInfo("python3", plain
                    ? $"-m http.server {Port} --bind 127.0.0.1 --directory \"{site}\""
                    : $"\"{Path.Combine(StubsDir, "update-server", "server.py")}\" {Port} \"{site}\"")
                {
                    UseShellExecute = false, RedirectStandardError = true
                });
                _process.BeginErrorReadLine();
                WaitFor(() =>
                {
                    try { using (new TcpClient("127.0.0.1", Port)) return true; }
                    catch (SocketException) { return false; }
                });
            }

            public void Dispose()
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }
    }
}
