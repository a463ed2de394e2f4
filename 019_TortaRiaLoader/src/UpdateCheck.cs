/*
 * Checks for a newer release on a background thread and shows a modal notice on AutoCAD's UI
 * thread. StartOnce runs at most once per process and needs the updater executable and the version
 * file. It hooks Application.Idle and starts a worker that reads the installed version and
 * channel, posts them to the endpoints, and stores any notice in _pending. OnIdle takes that
 * notice atomically and shows the dialog, unhooking itself after showing it or once the worker has
 * finished without one. Skipping a version writes it to the current-user registry, which later
 * checks read; choosing update starts the updater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TortaRia.Loader
{
    internal static class UpdateCheck
    {
        /// <summary>
        /// Path under HKEY_CURRENT_USER, written by OnIdle and read by Dismissed.
        /// </summary>
        private const string RegistryKey = @"Software\TortaRia\Update";

        /// <summary>
        /// Tried in order; the next one is used only when the previous request throws WebException.
        /// </summary>
        private static readonly string[] Endpoints = new string[]
        {
            "https://updates.example/license/api/v1/update-notice",
            "http://updates.example/license/api/v1/update-notice"
        };

        /// <summary>
        /// 0 until the first StartOnce call; an int so Interlocked.Exchange can flip it.
        /// </summary>
        private static int _started;
        /// <summary>
        /// Handoff from the worker thread to the idle handler; OnIdle swaps it to null, so each
        /// notice is shown at most once.
        /// </summary>
        private static Notice _pending;
        /// <summary>
        /// Volatile so the UI thread sees the worker's completion; set in the worker's finally
        /// block on every outcome.
        /// </summary>
        private static volatile bool _checkFinished;

        public static void StartOnce(string installDir)
        {
            // The flag is set before the file checks, so a call that fails them is not retried by
            // later calls.
            if (Interlocked.Exchange(ref _started, 1) == 1)
            {
                return;
            }

            string updater = Path.Combine(installDir, "HsUpdater.exe");
            string versionFile = Path.Combine(installDir, "hs_lib", "hs_version.txt");
            if (!File.Exists(updater) || !File.Exists(versionFile))
            {
                return;
            }

            // Hooked before the worker starts, so the handler is already polling when the worker
            // posts a notice.
            Application.Idle += OnIdle;

            Thread worker = new Thread(delegate()
            {
                // Any exception from file reads, the request or parsing is swallowed, and the
                // finally block still marks the check finished so OnIdle stops polling.
                try
                {
                    string installedVersion = File.ReadAllText(versionFile).Trim();
                    string channelFile = Path.Combine(installDir, "hs_lib", "hs_channel.txt");
                    // With no channel file, the channel is "001".
                    string channel = File.Exists(channelFile) ? File.ReadAllText(channelFile).Trim() : "001";
                    Notice notice = Fetch(channel, installedVersion);
                    // A forced notice ignores the dismissed version; a non-forced one whose
                    // version equals the stored value is dropped.
                    if (notice == null || (!notice.Forced && Dismissed() == notice.Version))
                    {
                        return;
                    }
                    notice.UpdaterPath = updater;
                    notice.InstalledVersion = installedVersion;
                    _pending = notice;
                }
                catch (Exception)
                {
                }
                finally
                {
                    _checkFinished = true;
                }
            });
            // Background thread, so it doesn't keep the process alive at exit.
            worker.IsBackground = true;
            worker.Name = "TortaRia update check";
            worker.Start();
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            Notice notice = Interlocked.Exchange(ref _pending, null);
            if (notice == null)
            {
                // With no notice yet, keep polling on later idle events until the worker reports
                // completion.
                if (_checkFinished)
                {
                    Application.Idle -= OnIdle;
                }
                return;
            }

            Application.Idle -= OnIdle;
            try
            {
                using (NoticeForm form = new NoticeForm(notice))
                {
                    // The owner is the AutoCAD main window, so CenterParent places the dialog over
                    // it.
                    WindowWrapper owner = new WindowWrapper(Application.MainWindow.Handle);
                    DialogResult result = form.ShowDialog(owner);
                    // Ignore comes only from the skip button, which exists only on non-forced
                    // notices.
                    if (result == DialogResult.Ignore)
                    {
                        // CreateSubKey opens the key or creates it if absent.
                        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKey))
                        {
                            if (key != null)
                            {
                                key.SetValue("DismissedVersion", notice.Version);
                            }
                        }
                    }
                    else if (result == DialogResult.Yes)
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo(notice.UpdaterPath);
                        startInfo.UseShellExecute = true;
                        Process.Start(startInfo);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns an empty string when the key, the value, or a string value is missing.
        /// </summary>
        private static string Dismissed()
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKey))
            {
                string value = key == null ? null : key.GetValue("DismissedVersion") as string;
                return value ?? string.Empty;
            }
        }

        private static Notice Fetch(string channel, string version)
        {
            // Adds TLS 1.2 to the process-wide protocol setting while keeping the protocols
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            Dictionary<string, string> request = new Dictionary<string, string>();
            request["channel"] = channel;
            request["version"] = version;
            // e.g. channel 001 and version 1.2.3 give {"channel":"001","version":"1.2.3"}.
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(request));

            foreach (string endpoint in Endpoints)
            {
                try
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(endpoint);
                    webRequest.Method = "POST";
                    webRequest.ContentType = "application/json";
                    // Both waits are 3000 ms, so two failing endpoints cost roughly six seconds or
                    // more on the worker thread.
                    webRequest.Timeout = 3000;
                    webRequest.ReadWriteTimeout = 3000;
                    using (Stream requestStream = webRequest.GetRequestStream())
                    {
                        requestStream.Write(payload, 0, payload.Length);
                    }

                    using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        // Expected shape: {"data":{"notice":{"version","title","body","forced"}}}.
                        Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                        // The indexer throws KeyNotFoundException when "data" is absent; that is
                        // not a WebException, so it escapes Fetch and reaches the worker's catch.
                        Dictionary<string, object> data = root == null ? null : root["data"] as Dictionary<string, object>;
                        object noticeValue;
                        if (data != null && data.TryGetValue("notice", out noticeValue))
                        {
                            Dictionary<string, object> table = noticeValue as Dictionary<string, object>;
                            if (table != null)
                            {
                                Notice notice = new Notice();
                                notice.Version = table["version"] as string ?? string.Empty;
                                notice.Title = table["title"] as string ?? string.Empty;
                                notice.Body = table["body"] as string ?? string.Empty;
                                object forced;
                                // Only a JSON boolean true sets Forced; a string "true" or any
                                // other value gives false.
                                notice.Forced = table.TryGetValue("forced", out forced) && forced is bool && (bool)forced;
                                return notice;
                            }
                        }
                        // A successful response with no notice ends the search; the remaining
                        // endpoints are not tried.
                        return null;
                    }
                }
                catch (WebException)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Server fields plus UpdaterPath and InstalledVersion, which the worker fills in locally;
        /// every string starts empty.
        /// </summary>
        internal sealed class Notice
        {
            public Notice()
            {
                Version = string.Empty;
                Title = string.Empty;
                Body = string.Empty;
                UpdaterPath = string.Empty;
                InstalledVersion = string.Empty;
            }

            public bool Forced { get; set; }

            public string Version { get; set; }

            public string Title { get; set; }

            public string Body { get; set; }

            public string UpdaterPath { get; set; }

            public string InstalledVersion { get; set; }
        }

        /// <summary>
        /// Wraps a raw window handle as IWin32Window so it can own the dialog.
        /// </summary>
        private sealed class WindowWrapper : IWin32Window
        {
            private readonly IntPtr _handle;

            public WindowWrapper(IntPtr handle)
            {
                _handle = handle;
            }

            public IntPtr Handle
            {
                get { return _handle; }
            }
        }

        /// <summary>
        /// Fixed-layout dialog; each button's DialogResult closes the form and becomes the
        /// ShowDialog result read in OnIdle.
        /// </summary>
        private sealed class NoticeForm : Form
        {
            public NoticeForm(Notice notice)
            {
                Text = "HS工具箱 有新版本";
                Font = new Font("Microsoft YaHei UI", 10f);
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false;
                MaximizeBox = false;
                ShowInTaskbar = false;
                ClientSize = new Size(500, 330);

                Label titleLabel = new Label();
                titleLabel.Text = notice.Title + "\r\n当前版本 " + notice.InstalledVersion + "，新版本 " + notice.Version;
                titleLabel.Left = 16;
                titleLabel.Top = 12;
                titleLabel.Width = 470;
                titleLabel.Height = 48;
                titleLabel.Font = new Font(Font, FontStyle.Bold);

                TextBox bodyBox = new TextBox();
                // Converting CRLF to LF first and then LF to CRLF leaves mixed input uniformly
                // CRLF without doubling; e.g. "a\r\nb\nc" becomes "a\r\nb\r\nc".
                bodyBox.Text = notice.Body.Replace("\r\n", "\n").Replace("\n", "\r\n");
                bodyBox.Left = 16;
                bodyBox.Top = 64;
                bodyBox.Width = 468;
                bodyBox.Height = 200;
                bodyBox.Multiline = true;
                bodyBox.ReadOnly = true;
                bodyBox.ScrollBars = ScrollBars.Vertical;
                bodyBox.BackColor = Color.White;

                Button updateButton = new Button();
                updateButton.Text = "立即更新";
                updateButton.Left = 16;
                updateButton.Top = 280;
                updateButton.Width = 120;
                updateButton.Height = 34;
                updateButton.DialogResult = DialogResult.Yes;

                Button laterButton = new Button();
                laterButton.Text = "稍后";
                laterButton.Left = 146;
                laterButton.Top = 280;
                laterButton.Width = 90;
                laterButton.Height = 34;
                laterButton.DialogResult = DialogResult.Cancel;

                Controls.Add(titleLabel);
                Controls.Add(bodyBox);
                Controls.Add(updateButton);
                Controls.Add(laterButton);

                if (!notice.Forced)
                {
                    Button skipButton = new Button();
                    skipButton.Text = "不再提醒此版本";
                    skipButton.Left = 334;
                    skipButton.Top = 280;
                    skipButton.Width = 150;
                    skipButton.Height = 34;
                    skipButton.DialogResult = DialogResult.Ignore;
                    Controls.Add(skipButton);
                }

                // Enter returns Yes (update) and Esc returns Cancel, which OnIdle leaves without
                // action.
                AcceptButton = updateButton;
                CancelButton = laterButton;
            }
        }
    }
}
