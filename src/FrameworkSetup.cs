/*
 * Makes sure .NET Framework 4.8 or later is present. It reads the installed release number from
 * the registry and returns if that is high enough. Otherwise it downloads the installer to the
 * temp folder, passing the download percent to report, runs setup silently without a restart, and
 * throws if setup fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Genesis
{
    static class FrameworkSetup
    {
        public static async Task EnsureAsync(Action<string, int> report)
        {
            // 528040 is the lowest Release value of .NET Framework 4.8.
            object release = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", null);
            // A missing value gives null, which fails the int test and leads to an install.
            if (release is int && (int)release >= 528040) return;
            string installer = Path.Combine(Path.GetTempPath(), "ndp48-x86-x64-allos-enu.exe");
            using (WebClient web = new WebClient())
            {
                web.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e) { report("Downloading .NET Framework 4.8", e.ProgressPercentage); };
                await web.DownloadFileTaskAsync("https://go.microsoft.com/fwlink/?linkid=2088631", installer);
            }
            report("Installing .NET Framework 4.8", 100);
            // The wait runs on the thread pool, so the caller's thread stays free.
            int exitCode = await Task.Run(() => { using (Process setup = Process.Start(installer, "/q /norestart")) { setup.WaitForExit(); return setup.ExitCode; } });
            // 3010 means installed, restart pending.
            if (exitCode != 0 && exitCode != 3010) throw new InvalidOperationException(".NET Framework 4.8 setup failed (exit code " + exitCode + "). Install it and start the launcher again.");
        }
    }
}
