/*
 * Helpers shared by the tests: temporary game and release folders, reflection access to the
 * launcher form's private fields and click handler, a recursive control search, and Run, which
 * drives a message loop while a timer polls the open LauncherForm. Server starts UpdateServer.exe
 * under mono on a free loopback port and points GENESIS_UPDATE_SERVER at it. That setting is
 * process-wide, like the synchronization context, which is why the tests run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
namespace Genesis
{
    static class Harness
    {
        /// <summary>
        /// Four levels up from the test output folder.
        /// </summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        /// <summary>Makes a temporary folder holding files given as "path=text".</summary>
        public static string Folder(params string[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), "genesis-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The split is at the first '=' only, so "a.txt=x=1" writes "x=1" to a.txt.
            foreach (string[] file in files.Select(file => file.Split(new[] { '=' }, 2))) Write(folder, file[0], file[1]);
            return folder;
        }
        public static void Write(string folder, string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))); File.WriteAllText(Path.Combine(folder, path), text);
        }
        /// <summary>
        /// Returning null for a missing file lets tests assert that a file was removed.
        /// </summary>
        public static string Read(string folder, string path) { return File.Exists(Path.Combine(folder, path)) ? File.ReadAllText(Path.Combine(folder, path)) : null; }
        public static T Field<T>(LauncherForm form, string name) { return (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
        /// <summary>Clicks a control whose form is not shown, where PerformClick does nothing.</summary>
        public static void Click(Control control) { typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty }); }
        public static T Find<T>(Control parent, string text) where T : Control
        {
            // Searches depth first in control order, matching Text or AccessibleName, and returns
            // null when nothing matches.
            return parent.Controls.Cast<Control>().Select(child => child is T && (child.Text == text || child.AccessibleName == text) ? (T)child : Find<T>(child, text)).FirstOrDefault(found => found != null);
        }
        /// <summary>Runs start, which runs a launcher's message loop, until the loop ends or done holds for the form; false after a minute.</summary>
        public static bool Run(Action start, Func<LauncherForm, bool> done)
        {
            // With this context, awaits and progress reports in the launcher come back to this
            // thread's message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            DateTime end = DateTime.Now.AddMinutes(1);
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    LauncherForm form = Application.OpenForms.OfType<LauncherForm>().FirstOrDefault();
                    if (DateTime.Now > end || form != null && done(form)) { timer.Stop(); Application.ExitThread(); }
                };
                // The timer starts before start because start blocks until the loop ends.
                timer.Start(); start();
            }
            return DateTime.Now <= end;
        }
    }
    /// <summary>Runs the update-server stand-in on a release folder and points the launcher at it.</summary>
    sealed class Server : IDisposable
    {
        private readonly Process process;
        public Server(string release, string version, string[] obsolete = null, string program = null)
        {
            // Port 0 lets the system pick a free port, which the server then takes.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string arguments = string.Join(" ", new[] { Path.Combine(program ?? Harness.Stubs, "UpdateServer.exe"), release, port.ToString(), version }.Concat(obsolete ?? new string[0]).Select(a => "\"" + a + "\""));
            process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // The server prints its first line after it starts listening, so requests made after
            // this find it ready.
            process.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("GENESIS_UPDATE_SERVER", "http://127.0.0.1:" + port + "/");
        }
        public void Dispose() { process.Kill(); process.WaitForExit(); }
    }
}
