using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AutoUpdate.Tests
{
    public class AutoUpdaterTests
    {
        // A new folder holding MyApp.exe 1.0.0.0, and a server offering 2.0.0.0 of it; returns the old file.
        static byte[] ServeNewerMyApp(Server server)
        {
            // NewFolder also changes the current directory, so callers must not create their own
            // folder first, or MyApp.exe lands elsewhere.
            Harness.NewFolder();
            byte[] old = Harness.Assembly("1.0.0.0", true);
            File.WriteAllBytes("MyApp.exe", old);
            server.Files["update.xml"] = Encoding.UTF8.GetBytes(Harness.Definitions("2.0.0.0", Harness.FileEntry(server, "MyApp.exe", "exe")));
            server.Files["MyApp.exe"] = Harness.Assembly("2.0.0.0", true);
            return old;
        }

        [Fact]
        public void FewerThanFourArgumentsQuitsQuietly()
        {
            Harness.NewFolder();
            using (var server = new Server())
            {
                // Only three arguments are passed, and the program is expected to show nothing and
                // make no request at all.
                Assert.Empty(Harness.Run(DialogResult.Yes, server.Url + "update.xml", "1.0.0.0", "MyApp"));
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void CurrentVersionStaysQuiet()
        {
            using (var server = new Server())
            {
                byte[] old = ServeNewerMyApp(server);

                Assert.Empty(Harness.Run(DialogResult.Yes, server.Url + "update.xml", "2.0.0.0", "MyApp", "MyApp", "extra/data"));

                Assert.Equal(new[] { "update.xml" }, server.Requests);
                Assert.Equal("http://www.MyApp.com/extra/data", server.Referers[0]);
                Assert.Equal(old, File.ReadAllBytes("MyApp.exe"));
            }
        }

        [Fact]
        public void NewerVersionIsOfferedAndNoChangesNothing()
        {
            using (var server = new Server())
            {
                byte[] old = ServeNewerMyApp(server);

                // Answering No to the question leaves MyApp.exe untouched and nothing beyond
                // update.xml is downloaded.
                List<string[]> shown = Harness.Run(DialogResult.No, server.Url + "update.xml", "1.0.0.0", "MyApp", "MyApp");

                Assert.Single(shown);
                Assert.Equal("MyApp", shown[0][0]);
                Assert.Contains("Your current version : 1.0.0.0; Updated Version : 2.0.0.0\n", shown[0][1]);
                // Definitions writes "Faster start[NewLine]Fewer crashes", so this checks that the
                // marker becomes a real line break in the message.
                Assert.Contains("\nFaster start\nFewer crashes\n", shown[0][1]);
                Assert.Equal(new[] { "update.xml" }, server.Requests);
                Assert.Equal(old, File.ReadAllBytes("MyApp.exe"));
            }
        }

        [Fact]
        public void EmptyNameAndVersionReadSoftwareAndFirstVersion()
        {
            Harness.NewFolder();
            using (var server = new Server())
            {
                server.Files["update.xml"] = Encoding.UTF8.GetBytes(Harness.Definitions("2.0.0.0"));

                List<string[]> shown = Harness.Run(DialogResult.No, server.Url + "update.xml", "", "", "MyApp");

                Assert.Single(shown);
                Assert.Equal("Software", shown[0][0]);
                Assert.StartsWith("There is new version available for Software\nYour current version : 1.0.0.0;", shown[0][1]);
                Assert.Equal("http://www.Software.com/", server.Referers[0]);
            }
        }

        [Fact]
        public void YesClosesTheAppReplacesItsFilesAndRestartsIt()
        {
            string folder = Harness.NewFolder();
            // The process id keeps the name distinct between test runs, and the copied sleep
            // binary gives the updater a real process with that name to close.
            string app = "App" + Process.GetCurrentProcess().Id;
            File.Copy("/bin/sleep", Path.Combine(folder, app));
            // Sleeping 30 seconds outlasts the update, so an exit within 5 seconds below shows
            // that the process was closed rather than finishing on its own.
            Process running = Process.Start(Path.Combine(folder, app), "30");
            File.WriteAllBytes(app + ".exe", Harness.Assembly("1.0.0.0", true));
            File.WriteAllBytes("MyLib.dll", Harness.Assembly("1.0.0.0", false));
            using (var server = new Server())
            {
                server.Files["update.xml"] = Encoding.UTF8.GetBytes(Harness.Definitions("2.0.0.0", Harness.FileEntry(server, app + ".exe", "exe"), Harness.FileEntry(server, "MyLib.dll", "dll")));
                server.Files[app + ".exe"] = Harness.Assembly("2.0.0.0", true);
                server.Files["MyLib.dll"] = Harness.Assembly("2.0.0.0", false);
                // The library is served without Content-Length, so its download must cope with a
                // chunked body.
                server.Chunked.Add("MyLib.dll");

                List<string[]> shown = Harness.Run(DialogResult.Yes, server.Url + "update.xml", "1.0.0.0", "MyApp", app);

                Assert.True(running.WaitForExit(5000));
                Assert.Equal(server.Files[app + ".exe"], File.ReadAllBytes(app + ".exe"));
                Assert.Equal(server.Files["MyLib.dll"], File.ReadAllBytes("MyLib.dll"));
                // Two boxes are expected: the question and the notice that the update finished.
                Assert.Equal(2, shown.Count);
                Assert.Equal("MyApp has been updated", shown[1][1]);
                for (int i = 0; i < 100 && !File.Exists("started"); i++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(200);
                Assert.Equal("2.0.0.0", File.ReadAllText("started"));
            }
        }

        [Fact]
        public void OnlyOlderAssembliesThatExistAreReplacedAndNoExeMeansNoRestart()
        {
            Harness.NewFolder();
            byte[] current = Harness.Assembly("2.0.0.0", false);
            File.WriteAllBytes("Current.dll", current);
            File.WriteAllText("notes.txt", "not an assembly");
            File.WriteAllBytes("New.dll", Harness.Assembly("1.0.0.0", false));
            using (var server = new Server())
            {
                server.Files["update.xml"] = Encoding.UTF8.GetBytes(Harness.Definitions("2.0.0.0",
                    Harness.FileEntry(server, "Missing.dll", "dll"), Harness.FileEntry(server, "notes.txt", "dll"),
                    Harness.FileEntry(server, "Current.dll", "dll"), Harness.FileEntry(server, "New.dll", "dll")));
                foreach (string name in new[] { "Missing.dll", "notes.txt", "Current.dll", "New.dll" })
                {
                    server.Files[name] = current;
                }

                // No executable matches the process name NoSuchApp, so no restart is expected,
                // "started" must not appear, and only the question is shown.
                List<string[]> shown = Harness.Run(DialogResult.Yes, server.Url + "update.xml", "1.0.0.0", "MyApp", "NoSuchApp");

                Assert.Single(shown);
                Assert.Equal(new[] { "update.xml", "New.dll" }, server.Requests);
                Assert.Equal(current, File.ReadAllBytes("New.dll"));
                Assert.Equal("not an assembly", File.ReadAllText("notes.txt"));
                Assert.False(File.Exists("Missing.dll"));
                Assert.False(File.Exists("started"));
            }
        }

        [Theory]
        [InlineData(false, "MyApp", "<Root/>", "AutoUpdate does not know where to get update definitions for MyApp")]
        [InlineData(true, "", "<Root/>", "MyApp does not know which application to update")]
        [InlineData(true, "MyApp", null, "MyApp found issues finding update definitions")]
        [InlineData(true, "MyApp", "not xml", "MyApp found issues loading update definitions")]
        [InlineData(true, "MyApp", "<Root><Version number='2.0.0.0' IsLatest='false'><Changes>Old</Changes></Version></Root>", "MyApp did not find any latest version")]
        public void DefinitionProblemsAreReported(bool withUrl, string processName, string definitions, string expected)
        {
            Harness.NewFolder();
            using (var server = new Server())
            {
                if (definitions != null)
                {
                    server.Files["update.xml"] = Encoding.UTF8.GetBytes(definitions);
                }

                // A false withUrl passes an empty URL; null definitions leaves update.xml
                // unserved, so the request gets a 404.
                List<string[]> shown = Harness.Run(DialogResult.Yes, withUrl ? server.Url + "update.xml" : "", "1.0.0.0", "MyApp", processName);

                Assert.Single(shown);
                // Each problem is reported in a box whose caption ends with the application name
                // in parentheses.
                Assert.EndsWith("(MyApp)", shown[0][0]);
                Assert.Contains(expected, shown[0][1]);
            }
        }

        [Fact]
        public void FailedDownloadsAndExesWithoutHeaderAreReported()
        {
            Harness.NewFolder();
            byte[] old = Harness.Assembly("1.0.0.0", true);
            File.WriteAllBytes("Bad.exe", old);
            File.WriteAllBytes("Gone.dll", old);
            using (var server = new Server())
            {
                // Bad.exe is served as plain text, which is not a valid executable, and Gone.dll
                // is not served at all, so its request gets a 404.
                server.Files["update.xml"] = Encoding.UTF8.GetBytes(Harness.Definitions("2.0.0.0", Harness.FileEntry(server, "Bad.exe", "exe"), Harness.FileEntry(server, "Gone.dll", "dll")));
                server.Files["Bad.exe"] = Encoding.ASCII.GetBytes("not an exe");

                List<string[]> shown = Harness.Run(DialogResult.Yes, server.Url + "update.xml", "1.0.0.0", "MyApp", "NoSuchApp");

                // Three boxes are expected: the question plus one error for each file, with both
                // local copies left unchanged.
                Assert.Equal(3, shown.Count);
                Assert.All(shown.GetRange(1, 2), box => Assert.StartsWith("Issues downloading latest version of MyApp", box[1]));
                Assert.Equal(old, File.ReadAllBytes("Bad.exe"));
                Assert.Equal(old, File.ReadAllBytes("Gone.dll"));
            }
        }
    }
}
