/*
 * Harness makes temporary folders, builds small assemblies and update XML, and runs AutoUpdate's
 * entry point on an STA thread while a WinForms timer answers its message boxes. Server is an
 * HttpListener on a free loopback port that returns bytes from Files. Its background thread reads
 * Files and Chunked without locking, so tests fill them before calling Run. Requests and Referers
 * are appended under a lock on Requests and are read only after Run has returned.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

namespace AutoUpdate.Tests
{
    // Starts AutoUpdate's Main in a folder of its own and answers each message box as a user would.
    static class Harness
    {
        public static string NewFolder()
        {
            // The Guid gives every call a new empty folder; the current directory is process-wide,
            // so the program's relative file access resolves there too.
            string folder = Path.Combine(Path.GetTempPath(), "AutoUpdate.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        // Each shown box as { caption, message }; a question is answered with answer, any other box with OK.
        public static List<string[]> Run(DialogResult answer, params string[] args)
        {
            var shown = new List<string[]>();
            Exception failure = null;
            // The timer is created on the same thread as Main, so its Tick runs inside the message
            // loop that a modal box pumps and can close that box.
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (sender, e) =>
                {
                    // OpenForms is copied first because setting DialogResult closes a form and
                    // would change the collection while it is being enumerated.
                    foreach (Form form in new ArrayList(Application.OpenForms))
                    {
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        // Forms without the non-public msgbox_text field are not treated as
                        // message boxes, and forms that already have a result are skipped, so a
                        // box that is still open on a later tick is not recorded twice.
                        if (text == null || form.DialogResult != DialogResult.None)
                        {
                            continue;
                        }
                        string message = (string)text.GetValue(form);
                        shown.Add(new[] { form.Text, message });
                        // A message ending in "?" counts as a question and gets the test's answer;
                        // every other box gets OK.
                        form.DialogResult = message.EndsWith("?") ? answer : DialogResult.OK;
                    }
                };
                timer.Start();
                try
                {
                    // args is wrapped as the single string[] parameter; any exception is kept and
                    // asserted null on the test thread, because an exception on this thread would
                    // not fail the test.
                    typeof(AutoUpdater).Assembly.EntryPoint.Invoke(null, new object[] { args });
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A one-minute limit turns a box that is never answered into a failed test instead of
            // a hang.
            Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "AutoUpdate did not finish");
            Assert.Null(failure);
            return shown;
        }

        // An assembly of the given version whose Main writes that version to the file "started".
        public static byte[] Assembly(string version, bool exe)
        {
            // The assembly is written under a unique temporary name and read back as bytes, so the
            // tests can serve it or write it wherever they need.
            var options = new CompilerParameters { GenerateExecutable = exe, OutputAssembly = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + (exe ? ".exe" : ".dll")) };
            // The version goes into AssemblyVersion, and Main writes it to "started" in the
            // current directory, which is how a restart is detected; a dll never runs Main.
            string source = "[assembly: System.Reflection.AssemblyVersion(\"" + version + "\")] public class P { static void Main() { System.IO.File.WriteAllText(\"started\", \"" + version + "\"); } }";
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.False(results.Errors.HasErrors);
            return File.ReadAllBytes(options.OutputAssembly);
        }

        public static string Definitions(string number, params string[] files)
        {
            return "<Root><Version number=\"9.0.0.0\" IsLatest=\"false\"><Changes>Old</Changes></Version><Version number=\"" + number + "\" IsLatest=\"true\"><Changes>Faster start[NewLine]Fewer crashes</Changes>" + string.Concat(files) + "</Version></Root>";
        }

        public static string FileEntry(Server server, string fileName, string type)
        {
            return "<File number=\"2.0.0.0\" fileName=\"" + fileName + "\" type=\"" + type + "\">" + server.Url + fileName + "</File>";
        }
    }

    // A static web server on 127.0.0.1 that serves Files by path (those in Chunked without Content-Length) and records each request's path and Referer.
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly List<string> Referers = new List<string>();
        public readonly List<string> Chunked = new List<string>();
        public readonly string Url;

        public Server()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so that
            // HttpListener can claim the port under a prefix ending in "/".
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            // The loop ends when GetContext throws after Dispose has closed the listener.
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // The leading slash is removed so the path matches Files keys such as "MyLib.dll".
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                byte[] body;
                lock (Requests)
                {
                    Requests.Add(path);
                    Referers.Add(context.Request.Headers["Referer"]);
                }
                if (Files.TryGetValue(path, out body))
                {
                    if (Chunked.Contains(path))
                    {
                        // A chunked response carries no Content-Length, which exercises the
                        // program's handling of bodies of unknown length.
                        context.Response.SendChunked = true;
                    }
                    else
                    {
                        context.Response.ContentLength64 = body.Length;
                    }
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    // Unknown paths get a 404 with an empty body, and the path is still recorded
                    // in Requests.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
