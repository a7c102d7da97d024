/*
 * Drives the installer window end to end against a local HTTP server that serves an in-memory zip.
 * The static constructor starts that server once and points DESKSETUP_APP_ZIP_URL at it. Each test
 * then sets the shared servedZip field and runs the form through Install, which clicks Install,
 * records every message box and closes whatever stays open. servedZip, requests and the process
 * working directory are shared by all tests, so Install sets them before each run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DeskSetup.Tests
{
    public class SetupFormTests
    {
        private static readonly HttpListener server = new HttpListener();
        private static byte[] servedZip;
        private static int requests;

        static SetupFormTests()
        {
            // Binding to port 0 lets the system pick a free port. The probe is stopped so the
            // HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("DESKSETUP_APP_ZIP_URL", $"http://127.0.0.1:{port}/ClientApp.zip");
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // The loop runs in the background for the whole test run and answers one request at a
            // time; requests counts every request, including those answered with 404.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await server.GetContextAsync();
                    requests++;
                    // A null servedZip makes the download fail, which is what the failed-download
                    // test relies on.
                    if (servedZip == null)
                        context.Response.StatusCode = 404;
                    else
                    {
                        context.Response.ContentLength64 = servedZip.Length;
                        context.Response.OutputStream.Write(servedZip, 0, servedZip.Length);
                    }
                    context.Response.Close();
                }
            });
        }

        [Fact]
        public void ProgramOpensTheInstallerWindow()
        {
            SetupForm shown = null;
            bool visible = false, hasInstall = false;
            int ticked = 0;
            string folder = null, title = null;
            // EntryPoint.Invoke blocks inside Application.Run, so the checks run from this 100 ms
            // timer. Values are copied out before Close ends the message loop.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                shown = Application.OpenForms.OfType<SetupForm>().FirstOrDefault();
                if (shown == null) return;
                timer.Stop();
                visible = shown.Visible;
                title = shown.Text;
                hasInstall = shown.Controls.OfType<Button>().Any(b => b.Text == "Instalovat" && b.Enabled);
                ticked = shown.Controls.OfType<CheckBox>().Count(c => c.Checked);
                folder = shown.Controls.OfType<TextBox>().Single().Text;
                shown.Close();
            };
            timer.Start();

            // This returns only after the tick handler has closed the form.
            typeof(SetupForm).Assembly.EntryPoint.Invoke(null, null);

            Assert.NotNull(shown);
            Assert.True(visible);
            Assert.Equal("Instalace DeskTorsaVex", title);
            Assert.True(hasInstall);
            // This expects three check boxes to be ticked by default.
            Assert.Equal(3, ticked);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TorsaVex.cz", "DeskApp"), folder);
        }

        [Fact]
        public void InstallUnpacksTheZipShowsSuccessAndCloses()
        {
            string root = NewRoot(), folder = Path.Combine(root, "App");

            // "data/" ends in a slash, so Zip makes it an empty directory entry rather than a
            // file.
            var run = Install(root, folder, Zip("ClientApp.exe", "data/", "data/readme.txt", "lib/core.dll"));

            // No COM runs under Mono, so each of the two shortcuts gives its warning before the success message.
            Assert.Equal(new[] { "Upozornění", "Upozornění", "Hotovo" }, run.Messages.Select(m => m.Split(':')[0]));
            Assert.StartsWith("Upozornění: Chyba při vytváření zástupce: ", run.Messages[0]);
            Assert.Equal("Hotovo: Aplikace DeskTorsaVex byla úspěšně nainstalována.", run.Messages[2]);
            Assert.False(run.LeftOpen);
            Assert.Equal("ClientApp.exe", File.ReadAllText(Path.Combine(folder, "ClientApp.exe")));
            Assert.Equal("data/readme.txt", File.ReadAllText(Path.Combine(folder, "data", "readme.txt")));
            Assert.Equal("lib/core.dll", File.ReadAllText(Path.Combine(folder, "lib", "core.dll")));
            // The check also confirms that no ClientApp.zip is left in the temp folder.
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ClientApp.zip")));
        }

        [Fact]
        public void InstallIntoARelativeFolderUnpacksThere()
        {
            string root = NewRoot();

            // "App" is relative, so it resolves against root, which Install set as the working
            // directory.
            Install(root, "App", Zip("ClientApp.exe"));

            Assert.True(File.Exists(Path.Combine(root, "App", "ClientApp.exe")));
        }

        [Fact]
        public void EmptyFolderGivesItsErrorAndRequestsNothing()
        {
            int before = requests;

            // A folder of a single space has to be rejected before any download, so the request
            // count must stay unchanged.
            var run = Install(NewRoot(), " ", Zip("ClientApp.exe"));

            Assert.Equal(new[] { "Chyba: Zadejte prosím platnou cílovou složku." }, run.Messages);
            Assert.True(run.LeftOpen);
            Assert.Equal(before, requests);
        }

        [Fact]
        public void FailedDownloadGivesItsErrorAndEnablesTheControls()
        {
            var run = Install(NewRoot(), "App", null);

            Assert.StartsWith("Chyba: Během instalace došlo k chybě: ", Assert.Single(run.Messages));
            Assert.True(run.LeftOpen);
            Assert.True(run.ControlsEnabled);
        }

        [Fact]
        public void EntryOutsideTheFolderIsNotWritten()
        {
            string root = NewRoot(), folder = Path.Combine(root, "App");

            // Without the guard, "../x.txt" would land at root/x.txt and "../App2/x.txt" at
            // root/App2/x.txt, beside the target folder rather than inside it.
            Install(root, folder, Zip("../x.txt", "../App2/", "../App2/x.txt", "ClientApp.exe"));

            Assert.False(File.Exists(Path.Combine(root, "x.txt")));
            Assert.False(File.Exists(Path.Combine(root, "App2", "x.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "ClientApp.exe")));
        }

        /// <summary>
        /// LeftOpen is set only when the helper had to close the form itself; ControlsEnabled is
        /// captured at that moment.
        /// </summary>
        private class Outcome
        {
            public List<string> Messages = new List<string>();
            public bool LeftOpen, ControlsEnabled;
        }

        // Runs a SetupForm as the program does, from the working folder root, with the folder typed,
        // launch unticked and zip served (404 when null); clicks Install once it shows, reads and
        // closes each message box, and closes the form when it stays open after one (or after 30 s).
        private static Outcome Install(string root, string folder, byte[] zip)
        {
            // The working directory is process-wide, so relative folders resolve against root.
            Environment.CurrentDirectory = root;
            servedZip = zip;
            var outcome = new Outcome();
            var form = new SetupForm();
            var controls = form.Controls.Cast<Control>().ToList();
            controls.OfType<TextBox>().Single().Text = folder;
            controls.OfType<CheckBox>().Single(c => c.Text.StartsWith("Spustit")).Checked = false;
            var install = controls.OfType<Button>().Single(b => b.Text == "Instalovat");
            // The click is deferred until Shown so that the install runs inside the message loop
            // started below.
            form.Shown += (s, e) => install.PerformClick();
            int ticks = 0;
            using var timer = new Timer { Interval = 100 };
            // Each tick first handles an open message box. When none is open, the form is closed
            // if a message has already been seen or after 300 ticks, which at 100 ms is 30 s. On
            // success the form closes itself, Run returns, and LeftOpen stays false.
            timer.Tick += (s, e) =>
            {
                // Any open form other than the setup form is taken to be a message box.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (box != null)
                {
                    // The box's Text holds only its caption, such as "Hotovo", so the message body
                    // is read from the private field msgbox_text by reflection.
                    var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    outcome.Messages.Add(box.Text + ": " + text);
                    box.Close();
                }
                else if (outcome.Messages.Count > 0 || ++ticks > 300)
                {
                    outcome.LeftOpen = true;
                    outcome.ControlsEnabled = controls.All(c => c.Enabled);
                    form.Close();
                }
            };
            timer.Start();
            // This blocks until the form closes; the timer ticks run on this same thread's message
            // loop.
            Application.Run(form);
            return outcome;
        }

        /// <summary>
        /// Each call returns the full path of a new directory with a random name under the temp
        /// folder, so runs never share files.
        /// </summary>
        private static string NewRoot() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private static byte[] Zip(params string[] names)
        {
            var buffer = new MemoryStream();
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                foreach (var name in names)
                {
                    using var entry = archive.CreateEntry(name).Open();
                    // Each file's content is its own entry name in UTF-8, so a test can tell where
                    // an entry landed by reading the file back.
                    var content = name.EndsWith("/") ? new byte[0] : Encoding.UTF8.GetBytes(name);
                    entry.Write(content, 0, content.Length);
                }
            }
            // The archive is disposed first so its central directory is written; ToArray still
            // works on the closed MemoryStream.
            return buffer.ToArray();
        }
    }
}
