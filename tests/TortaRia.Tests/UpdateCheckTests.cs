using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using AcadHost;
using Xunit;

namespace TortaRia.Tests
{
    public class UpdateCheckTests
    {
        /// <summary>
        /// Runs the host in an application domain of its own, so that the once-a-session update
        /// check starts afresh, and presses the notice's accept button (立即更新) when it shows.
        /// </summary>
        public sealed class Session : MarshalByRefObject
        {
            public string Run(string pluginDirectory, string proxy)
            {
                // The proxy is set inside this domain, so only the host running here sends its
                // update request to the local stub server.
                WebRequest.DefaultWebProxy = new WebProxy(proxy);
                var presser = new Thread(() =>
                {
                    for (int i = 0; i < 500; i++)
                    {
                        Form notice = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.Contains("有新版本"));
                        if (notice != null)
                        {
                            // The click is posted to the form's own UI thread instead of being
                            // made from the polling thread.
                            notice.BeginInvoke(new Action(() => notice.AcceptButton.PerformClick()));
                            return;
                        }
                        Thread.Sleep(20);
                    }
                }) { IsBackground = true };
                // The presser starts before the host runs so it is already polling when the notice
                // appears. It gives up after 500 × 20 ms ≈ 10 s without clicking, which leaves the
                // marker missing and the test failing.
                presser.Start();
                return CommandLine.Run("", Path.Combine(pluginDirectory, "TortaRia.dll"));
            }
        }

        [Fact]
        public void NoticeOfANewerVersionStartsTheUpdater()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tortaria-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "hs_lib"));
            foreach (string file in Directory.GetFiles(Host.PluginDirectory)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // The local version 1.0.0 is below the 2.0.0 the stub server announces, so a newer
            // version is offered.
            File.WriteAllText(Path.Combine(dir, "hs_lib", "hs_version.txt"), "1.0.0");
            string marker = Path.Combine(dir, "updater-started");
            File.WriteAllText(Path.Combine(dir, "HsUpdater.exe"), "#!/bin/sh\ntouch \"" + marker + "\"\n");
            // The fake updater is a shell script, so it needs the execute bit before the host can
            // start it.
            Process.Start("chmod", "+x \"" + Path.Combine(dir, "HsUpdater.exe") + "\"").WaitForExit();
            // Passing false means a missing key is not an error. Anything left under this key by
            // an earlier run is removed first.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\TortaRia\Update", false);

            var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Host.RepositoryRoot, "stubs", "UpdateServer", "update_server.py") + "\" 2.0.0 --port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            AppDomain domain = null;
            try
            {
                // "update server stand-in on 127.0.0.1:PORT, latest 2.0.0"
                string address = server.StandardOutput.ReadLine().Split(' ')[4].TrimEnd(',');
                domain = AppDomain.CreateDomain("update", null, new AppDomainSetup { ApplicationBase = dir });
                var session = (Session)domain.CreateInstanceFromAndUnwrap(Path.Combine(dir, "TortaRia.Tests.dll"), typeof(Session).FullName);
                session.Run(dir, "http://" + address);

                // The updater can start after Run returns, so this waits up to 100 × 50 ms = 5 s
                // for its marker.
                for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(50);
                Assert.True(File.Exists(marker));
            }
            finally
            {
                server.Kill();
                if (domain != null) AppDomain.Unload(domain);
            }
        }
    }
}
