/*
 * Runs the real updater form end to end against a bash stub that each test starts with a version,
 * a folder of files and a free local port. The tests then check which message boxes appeared and
 * what the client folder holds afterwards. Tests share process-wide state: the UPDATE_SERVER
 * variable, the current directory and one long-lived STA thread that hosts every form. So
 * StartServer must run before RunUpdater, and RunUpdater sets the current directory before it
 * queues the form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ElnoNia.Tests
{
    // One class: the tests change the process's current directory and environment.
    public class UpdaterTests
    {
        /// <summary>
        /// The GUID in "N" format gives 32 hex digits without hyphens, so each call yields a new,
        /// empty folder.
        /// </summary>
        private static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Sorted path=content pairs of every file in all subfolders, so two snapshots are equal
        /// only when no file was added, removed or changed.
        /// </summary>
        private static string Snapshot(string dir)
        {
            return string.Join("\n", Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .OrderBy(f => f).Select(f => f + "=" + File.ReadAllText(f)));
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused loopback port; stopping the listener releases it
            // for the stub to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Starts stubs/update-server/serve with this version and files; returns the running process.
        private static Process StartServer(string version, string filesDir)
        {
            int port = FreePort();
            // Climbs four levels from the test assembly's base directory to reach the stubs
            // folder.
            string serve = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "..", "..", "..", "..", "stubs", "update-server", "serve"));
            var server = Process.Start(new ProcessStartInfo("bash", $"\"{serve}\" {version} \"{filesDir}\" {port}")
            {
                UseShellExecute = false
            });
            // Set in the process environment, which the form started later in this process shares.
            Environment.SetEnvironmentVariable("UPDATE_SERVER", "http://127.0.0.1:" + port);
            // Polls up to 100 times at 100 ms, about 10 seconds, until a TCP connect succeeds.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A successful connect shows the stub is listening; the client is disposed at
                    // once.
                    using (new TcpClient("127.0.0.1", port))
                        return server;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            // Killed before throwing so a stub that never came up does not outlive the test.
            server.Kill();
            throw new TimeoutException("update server stub did not start");
        }

        // Mono's Windows Forms posts async continuations to the thread that first made a control,
        // so every form of the test run lives on this one STA thread.
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        /// <summary>
        /// The thread is a background thread so it cannot keep the test process alive, and it runs
        /// queued actions one at a time in order.
        /// </summary>
        static UpdaterTests()
        {
            var ui = new Thread(() =>
            {
                foreach (var work in uiWork.GetConsumingEnumerable())
                    work();
            });
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        // Runs the real Form1 from clientDir, as the program does, answering each message box
        // with answer; returns the boxes' captions in order.
        private static List<string> RunUpdater(string clientDir, DialogResult answer)
        {
            // Filled only on the UI thread and read here only after closed is set.
            var captions = new List<string>();
            var closed = new ManualResetEventSlim();
            // Set before queuing because the form runs with the client folder as its working
            // directory.
            Directory.SetCurrentDirectory(clientDir);
            uiWork.Add(() =>
            {
                var form = new Form1();
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    // Copied to a list because answering a box closes it and changes OpenForms
                    // during the loop.
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Skips the main form, hidden forms and boxes already answered, so a box
                        // seen on several ticks is recorded once.
                        if (box == form || !box.Visible || box.DialogResult != DialogResult.None) continue;
                        captions.Add(box.Text);
                        // Setting DialogResult on a modal box closes it and hands answer back to
                        // whoever showed it.
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                Application.Run(form);
                timer.Dispose();
                // Application.Run returns only when the form has closed, which releases the
                // waiting test thread.
                closed.Set();
            });
            Assert.True(closed.Wait(TimeSpan.FromSeconds(60)), "the updater window did not close");
            return captions;
        }

        /// <summary>
        /// Takes pairs of relative path and text; for example ("release/a.txt", "new a") creates
        /// the release subfolder before writing the file.
        /// </summary>
        private static string WriteFiles(params string[] pathsAndTexts)
        {
            string dir = NewFolder();
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                string path = Path.Combine(dir, pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, pathsAndTexts[i + 1]);
            }
            return dir;
        }

        // Serves version and files from the stub while the updater runs in clientDir.
        private static List<string> RunAgainstServer(string version, string filesDir, string clientDir, DialogResult answer)
        {
            var server = StartServer(version, filesDir);
            try
            {
                return RunUpdater(clientDir, answer);
            }
            finally
            {
                // In finally so the stub stops even when the run or an assertion throws.
                server.Kill();
            }
        }

        [Fact]
        public void MissingOrBlankVersionIniShowsOneErrorAndCloses()
        {
            // Nothing listens on this fresh port, so no server is reachable. Both a missing
            // version.ini and one whose first line is blank must yield exactly one error box.
            Environment.SetEnvironmentVariable("UPDATE_SERVER", "http://127.0.0.1:" + FreePort());
            Assert.Equal(new[] { "Updater Error" }, RunUpdater(NewFolder(), DialogResult.OK));
            Assert.Equal(new[] { "Updater Error" }, RunUpdater(WriteFiles("version.ini", "  \n1.0\n"), DialogResult.OK));
        }

        [Fact]
        public void UpToDateShowsOneInfoBoxAndChangesNothing()
        {
            // The first line " 1.5 " matches the server's 1.5 once trimmed, and the second line
            // plays no part.
            string client = WriteFiles("version.ini", " 1.5 \nignored\n");
            string before = Snapshot(client);
            var captions = RunAgainstServer("1.5", WriteFiles("a.txt", "new"), client, DialogResult.OK);
            Assert.Single(captions);
            Assert.NotEqual("Updater Error", captions[0]);
            Assert.Equal(before, Snapshot(client));
        }

        [Fact]
        public void UpdateInstallsFilesAndRecordsVersion()
        {
            // All served files sit under one top folder, release, so they must land at the client
            // root without it while keep.txt stays untouched.
            string files = WriteFiles("release/a.txt", "new a", "release/sub/b.txt", "new b");
            string client = WriteFiles("version.ini", "1.0\n", "a.txt", "old a", "keep.txt", "kept");
            var captions = RunAgainstServer("2.0", files, client, DialogResult.OK);
            Assert.Equal(new[] { "ElviTix Update Required", "ElviTix Update" }, captions);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(client, "a.txt")));
            Assert.Equal("new b", File.ReadAllText(Path.Combine(client, "sub", "b.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(client, "keep.txt")));
            Assert.False(Directory.Exists(Path.Combine(client, "release")));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(client, "version.ini")).Trim());

            // a zip with a file at its top is copied as it is
            files = WriteFiles("c.txt", "c", "release/d.txt", "d");
            // With c.txt at the zip's top beside release, release must be kept as a folder.
            client = WriteFiles("version.ini", "1.0\n");
            RunAgainstServer("2.0", files, client, DialogResult.OK);
            Assert.Equal("c", File.ReadAllText(Path.Combine(client, "c.txt")));
            Assert.Equal("d", File.ReadAllText(Path.Combine(client, "release", "d.txt")));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(client, "version.ini")).Trim());
        }

        [Fact]
        public void DeclineChangesNothing()
        {
            string client = WriteFiles("version.ini", "1.0\n", "a.txt", "old a");
            string before = Snapshot(client);
            // Cancel on the first prompt must leave every file, version.ini included, as it was.
            var captions = RunAgainstServer("2.0", WriteFiles("a.txt", "new a"), client, DialogResult.Cancel);
            Assert.Equal(new[] { "ElviTix Update Required" }, captions);
            Assert.Equal(before, Snapshot(client));
        }

        [Fact]
        public void UnreachableServerShowsOneErrorAndKeepsVersion()
        {
            Environment.SetEnvironmentVariable("UPDATE_SERVER", "http://127.0.0.1:" + FreePort());
            string client = WriteFiles("version.ini", "1.0\n");
            Assert.Equal(new[] { "Updater Error" }, RunUpdater(client, DialogResult.OK));
            // Compared exactly, trailing newline included, to show the file was not rewritten.
            Assert.Equal("1.0\n", File.ReadAllText(Path.Combine(client, "version.ini")));
        }
    }
}
