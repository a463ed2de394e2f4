/*
 * A modal WinForms dialog for registering, signing in to, activating and leaving a license account
 * through a shared AuthSession. The constructor prefills the user name and password from the
 * session and from SessionRegistry, builds the layout, and defers status and device loading to the
 * Shown event. Each button handler sends its session calls through RunLicenseAsync, which disables
 * the action buttons, runs the work on the thread pool, and turns exceptions into message boxes
 * and a null result. ShowResult and RechargeWithCodeAsync store the outcome in CurrentLicense and
 * pass it to LicenseManager.Apply. Only ShowResult sets DialogResult.OK, when the status matches
 * CachedString75.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using LicenseDialogs;
using Localization;

namespace Licensing;

internal sealed class RegistrationForm : Form
{
        /// <summary>
        /// Shared by every handler. Its GetState.IsSignedIn() is what gates TryLoginAsync,
        /// RegisterAsync, FreeModeAsync and UpdateStatus, rather than any value returned by
        /// Authenticate.
        /// </summary>
        private readonly AuthSession session;

        /// <summary>
        /// Source of the account name for every session call. It is prefilled in the constructor,
        /// overwritten after registration, and cleared when the session is cleared.
        /// </summary>
        private readonly TextBox userNameBox = new TextBox();

        /// <summary>
        /// Its text is passed unchanged, with no trimming, to Authenticate and RemoveDevice.
        /// SignInAsync also passes it as the code for the activation dialog.
        /// </summary>
        private readonly TextBox passwordBox = new TextBox();

        /// <summary>
        /// Read-only and multiline. It shows placeholder text until OnShown replaces it with a
        /// non-empty device list.
        /// </summary>
        private readonly TextBox devicesBox = new TextBox();

        /// <summary>
        /// RunLicenseAsync writes a busy text here. UpdateStatus then clears it when signed in, or
        /// shows a sign-in prompt otherwise.
        /// </summary>
        private readonly Label statusLabel = new Label
        {
                AutoSize = true,
                ForeColor = Color.FromArgb(110, 118, 128),
                Margin = new Padding(3, 6, 3, 0)
        };

        /// <summary>
        /// Stays hidden until UpdateStatus finds a signed-in session. It then shows a prefix
        /// followed by the session's user name.
        /// </summary>
        private readonly Label signedInLabel = new Label
        {
                AutoSize = true,
                ForeColor = Color.FromArgb(0, 102, 51),
                Margin = new Padding(3, 0, 3, 6),
                Visible = false
        };

        /// <summary>
        /// Holds only the six action buttons added by AddButton, so RunLicenseAsync can disable and
        /// re-enable them around background work. Link buttons are not in this list and stay
        /// clickable while work runs.
        /// </summary>
        private readonly List<Button> buttons = new List<Button>();

        /// <summary>
        /// Null until a handler stores a result. It is written from UI-thread code only.
        /// </summary>
        private ValidationResult currentLicense;

        private const string RegistrationSteps = "【注册步骤】\r\n1) 【注册】使用手机号码作为账号,填写授权码,点击注册\r\n\r\n2) 【充值】输入充值码，点击充值\r\n\r\n3) 【登录】第一次登录成功需重启一下CAD!!!\r\n\r\n4) 【未登录成功】仅加载免费版功能";

        public RegistrationForm(AuthSession n)
        {
                session = n;
                // The title puts the trimmed contents of a version file between two table strings.
                // When the file is missing or unreadable, the version part is empty.
                Text = StringTable.CachedString156() + ReadVersionText() + StringTable.CachedString157();
                Font = new Font(StringTable.CachedString158(), 9f);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(520, 600);
                ShowInTaskbar = false;
                (string, string)? tuple = SessionRegistry.LoadCredentials();
                // The session's user name wins over the stored one. If the session has no user
                // name, the stored name is used, or an empty string when nothing is stored.
                userNameBox.Text = ((n.GetState.UserName.Length == 0) ? (tuple?.Item1 ?? string.Empty) : n.GetState.UserName);
                // The stored password is filled in only when the stored name matches the box,
                // ignoring case. For example, box "Alice" and stored "alice" fills it, while
                // stored "bob" leaves the password box empty.
                if (tuple.HasValue && string.Equals(tuple.Value.Item1, userNameBox.Text, StringComparison.OrdinalIgnoreCase))
                {
                        passwordBox.Text = tuple.Value.Item2;
                }
                // An empty path gives an empty caption, and CreateQrPanel then shows no image.
                string n2 = FindImageFile();
                BuildLayout(ExtractCaption(n2), n2);
                // Scaling runs after BuildLayout, so every control already created has its font
                // scaled.
                DpiScaling.ScaleFonts(this, DpiScaling.GetScaleFactor(this));
                // Status and device loading wait until the window is visible, so the slow device
                // call does not delay showing the form.
                Shown += OnShown;
        }

        /// <summary>
        /// Holds the last ValidationResult stored by ShowResult, RechargeWithCodeAsync or
        /// FreeModeAsync. It can be read from outside but is set only inside the form.
        /// </summary>
        public ValidationResult CurrentLicense
        {
                get
                {
                        return currentLicense;
                }
                private set
                {
                        currentLicense = value;
                }
        }

        /// <summary>
        /// n is the image caption and o the image path. The outer grid is two columns by three
        /// rows. The left column, fixed at 285 pixels, holds the account group, and the right holds
        /// the image panel. A label spans row 1, and the device group spans the fixed 112-pixel row
        /// 2.
        /// </summary>
        private void BuildLayout(string n, string o)
        {
                TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
                {
                        Dock = DockStyle.Fill,
                        Padding = new Padding(12),
                        ColumnCount = 2,
                        RowCount = 3
                };
                tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 285f));
                tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 112f));
                Controls.Add(tableLayoutPanel);
                GroupBox groupBox = new GroupBox
                {
                        Text = StringTable.CachedString159(),
                        Dock = DockStyle.Fill,
                        AutoSize = true,
                        Padding = new Padding(10, 8, 10, 10)
                };
                tableLayoutPanel.Controls.Add(groupBox, 0, 0);
                TableLayoutPanel tableLayoutPanel2 = new TableLayoutPanel
                {
                        Dock = DockStyle.Top,
                        AutoSize = true,
                        ColumnCount = 1
                };
                groupBox.Controls.Add(tableLayoutPanel2);
                // AddRow appends one row at a time, so the call order sets the vertical order:
                // signed-in label, fields, buttons, status, then any link buttons.
                AddRow(tableLayoutPanel2, signedInLabel);
                TableLayoutPanel tableLayoutPanel3 = new TableLayoutPanel
                {
                        Dock = DockStyle.Top,
                        ColumnCount = 2,
                        AutoSize = true,
                        MaximumSize = new Size(235, 0)
                };
                // The two columns, 78 and 145, total 223, which stays inside the panel's 235-pixel
                // maximum width.
                tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78f));
                tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145f));
                AddField(tableLayoutPanel3, StringTable.CachedString160(), userNameBox, false);
                AddField(tableLayoutPanel3, StringTable.CachedString161(), passwordBox, true);
                AddRow(tableLayoutPanel2, tableLayoutPanel3);
                TableLayoutPanel tableLayoutPanel4 = new TableLayoutPanel
                {
                        Dock = DockStyle.Top,
                        ColumnCount = 3,
                        RowCount = 2,
                        AutoSize = true,
                        MaximumSize = new Size(235, 0),
                        Padding = new Padding(0, 10, 0, 0)
                };
                // The buttons are added without a cell, so they flow row by row into the three
                // equal columns. RegisterAsync, ActivateAsync and SignInAsync fill the first row,
                // and FreeModeAsync, RechargeAsync and CloseAsync fill the second.
                for (int num = 0; num < 3; num++)
                {
                        tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
                }
                AddButton(tableLayoutPanel4, StringTable.CachedString162(), RegisterAsync);
                AddButton(tableLayoutPanel4, StringTable.CachedString163(), ActivateAsync);
                AddButton(tableLayoutPanel4, StringTable.CachedString164(), SignInAsync);
                AddButton(tableLayoutPanel4, StringTable.CachedString165(), FreeModeAsync);
                AddButton(tableLayoutPanel4, StringTable.CachedString166(), RechargeAsync);
                AddButton(tableLayoutPanel4, StringTable.CachedString167(), CloseAsync);
                AddRow(tableLayoutPanel2, tableLayoutPanel4);
                AddRow(tableLayoutPanel2, statusLabel);
                // Each link button appears only if its target file exists when the form is built.
                AddLinkButton(tableLayoutPanel2, StringTable.CachedString168(), StringTable.CachedString169());
                AddLinkButton(tableLayoutPanel2, StringTable.CachedString170(), StringTable.CachedString171());
                tableLayoutPanel.Controls.Add(CreateQrPanel(n, o), 1, 0);
                // The label text comes from a file beside the assembly. If the file is missing or
                // blank, a table string is used instead.
                Label control = new Label
                {
                        Dock = DockStyle.Top,
                        AutoSize = true,
                        Margin = new Padding(0, 8, 0, 6),
                        Text = ReadTextOrDefault(StringTable.CachedString172(), StringTable.CachedString173())
                };
                tableLayoutPanel.Controls.Add(control, 0, 1);
                tableLayoutPanel.SetColumnSpan(control, 2);
                GroupBox groupBox2 = new GroupBox
                {
                        Text = StringTable.CachedString174(),
                        Dock = DockStyle.Fill,
                        Padding = new Padding(8),
                        MinimumSize = new Size(0, 112)
                };
                tableLayoutPanel.Controls.Add(groupBox2, 0, 2);
                tableLayoutPanel.SetColumnSpan(groupBox2, 2);
                devicesBox.Dock = DockStyle.Fill;
                devicesBox.Multiline = true;
                devicesBox.ReadOnly = true;
                devicesBox.ScrollBars = ScrollBars.Vertical;
                // Placeholder text that stays if the device list comes back empty.
                devicesBox.Text = StringTable.CachedString175();
                groupBox2.Controls.Add(devicesBox);
        }

        /// <summary>
        /// Opens RegisterDialog prefilled with the trimmed name and the password. On OK, it
        /// registers, signs in and restores the session in one background call. An exception at any
        /// step is shown by RunLicenseAsync, skips the later steps and yields null.
        /// </summary>
        private async Task RegisterAsync()
        {
                using (RegisterDialog dialog = new RegisterDialog(userNameBox.Text.Trim(), passwordBox.Text))
                {
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                                return;
                        }
                        string account = dialog.UserName();
                        string password = dialog.Password();
                        string licenseCode = dialog.LicenseCode();
                        string department = dialog.Department();
                        string organization = dialog.Organization();
                        ValidationResult result = await RunLicenseAsync(() =>
                        {
                                // Register must come before Authenticate so the new account can be
                                // signed in. Authenticate's return value is ignored, and sign-in
                                // is checked through GetState afterwards.
                                session.Register(account, password, licenseCode, department, organization);
                                session.Authenticate(account, password, null);
                                return session.RestoreSession(null);
                        });
                        // When sign-in did not happen, the handler leaves the boxes untouched and
                        // shows nothing beyond what RunLicenseAsync already showed or set.
                        if (!session.GetState.IsSignedIn())
                        {
                                return;
                        }
                        // The boxes are overwritten only after sign-in is confirmed, so a later
                        // TryLoginAsync uses the newly registered credentials.
                        userNameBox.Text = account;
                        passwordBox.Text = password;
                        // A null result makes this comparison false and goes to ShowResult, which
                        // only updates status. The CachedString122 status shows a fixed message
                        // and skips ShowResult, so neither CurrentLicense nor LicenseManager
                        // changes on that path.
                        if (result?.GetStatus() == StringTable.CachedString122())
                        {
                                ShowMessage(StringTable.CachedString254());
                        }
                        else
                        {
                                ShowResult(result, StringTable.CachedString255());
                        }
                }
        }

        /// <summary>
        /// TryLoginAsync must succeed first. The code entered in PromptDialog then goes to
        /// CheckLicense on the thread pool, and ShowResult handles the outcome, including null.
        /// </summary>
        private async Task ActivateAsync()
        {
                if (!await TryLoginAsync())
                {
                        return;
                }
                using (PromptDialog dialog = new PromptDialog())
                {
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                                return;
                        }
                        string activationCode = dialog.Value();
                        ValidationResult result = await RunLicenseAsync(() => session.CheckLicense(activationCode));
                        ShowResult(result, StringTable.CachedString253());
                }
        }

        private async Task SignInAsync()
        {
                // Only the name is checked after trimming. The name sent on is the untrimmed box
                // text.
                if (userNameBox.Text.Trim().Length == 0 || passwordBox.Text.Length == 0)
                {
                        ShowMessage(StringTable.CachedString248());
                        return;
                }
                string account = userNameBox.Text;
                string password = passwordBox.Text;
                bool succeeded = false;
                // succeeded is set on the worker thread and read after the await. If Authenticate
                // throws, it stays false and result is null, so ShowResult only refreshes status.
                ValidationResult result = await RunLicenseAsync(() =>
                {
                        succeeded = session.Authenticate(account, password, null);
                        if (!succeeded)
                        {
                                // RestoreSession is called only after a failed Authenticate, and
                                // its result is what ShowResult displays. On success, the lambda
                                // returns null.
                                return session.RestoreSession(null);
                        }
                        return null;
                });
                if (succeeded)
                {
                        ShowMessage(StringTable.CachedString249());
                        // Runs only after a successful sign-in. The password becomes the code
                        // argument of RechargeWithCodeAsync, whose TryLoginAsync check then
                        // returns true at once.
                        await RechargeWithCodeAsync(password);
                }
                else
                {
                        ShowResult(result, StringTable.CachedString250());
                }
        }

        /// <summary>
        /// Not signed in: delegates to SaveAccountAsync with the box credentials. Signed in: after
        /// confirmation, clears the session and the stored credentials, then empties the boxes.
        /// </summary>
        private async Task FreeModeAsync()
        {
                if (!session.GetState.IsSignedIn())
                {
                        await SaveAccountAsync();
                        return;
                }
                if (MessageBox.Show(this, StringTable.CachedString258(), StringTable.CachedString259(), MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                {
                        return;
                }
                bool cleared = false;
                // The returned error result is discarded. cleared is set only if both ClearSession
                // and ClearCredentials complete without throwing, so a failure keeps the boxes and
                // CurrentLicense unchanged.
                await RunLicenseAsync(() =>
                {
                        session.ClearSession();
                        SessionRegistry.ClearCredentials();
                        cleared = true;
                        return ValidationResult.FromError(StringTable.CachedString91(), StringTable.CachedString246());
                });
                if (cleared)
                {
                        userNameBox.Clear();
                        passwordBox.Clear();
                        // CurrentLicense gets an error result here, but LicenseManager.Apply is
                        // not called on this path.
                        CurrentLicense = ValidationResult.FromError(StringTable.CachedString91(), StringTable.CachedString260());
                        ShowMessage(StringTable.CachedString261());
                        UpdateStatus();
                }
        }

        /// <summary>
        /// Calls RemoveDevice with the box credentials. Stored credentials are cleared only when
        /// they belong to the same account: for example, stored "Bob" and box " bob " match after
        /// trimming, ignoring case. When nothing is stored, stored?.Item1 is null and the
        /// comparison is false.
        /// </summary>
        private async Task SaveAccountAsync()
        {
                if (userNameBox.Text.Trim().Length == 0 || passwordBox.Text.Length == 0)
                {
                        ShowMessage(StringTable.CachedString262());
                        return;
                }
                string account = userNameBox.Text;
                string password = passwordBox.Text;
                bool saved = false;
                await RunLicenseAsync(() =>
                {
                        session.RemoveDevice(account, password);
                        (string, string)? stored = SessionRegistry.LoadCredentials();
                        if (string.Equals(stored?.Item1, account.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                                SessionRegistry.ClearCredentials();
                        }
                        // saved stays false if RemoveDevice or the registry calls throw, so the
                        // confirmation message appears only after the whole sequence finished.
                        saved = true;
                        return null;
                });
                if (saved)
                {
                        ShowMessage(StringTable.CachedString263());
                }
        }

        private async Task RechargeAsync()
        {
                // An empty code leaves the dialog's code field empty.
                await RechargeWithCodeAsync(string.Empty);
        }

        private async Task RechargeWithCodeAsync(string code)
        {
                // Sign-in is required first. TryLoginAsync returns immediately when the session is
                // already signed in.
                if (!await TryLoginAsync())
                {
                        return;
                }
                // The dialog is prefilled from the current LicenseManager ticket. With no ticket,
                // every prefill becomes an empty string.
                LicenseToken ticket = LicenseManager.Current?.Ticket;
                // The given name is left blank when it equals CachedString143. The company is left
                // blank when it matches the ticket name ignoring case: for example, Company "Acme"
                // and Name "ACME" gives an empty company.
                string text = ((ticket == null || ticket.GivenName == StringTable.CachedString143()) ? string.Empty : ticket.GivenName);
                string text2 = ((ticket == null || string.Equals(ticket.Company, ticket.Name, StringComparison.OrdinalIgnoreCase)) ? string.Empty : ticket.Company);
                using (ActivationDialog dialog = new ActivationDialog(text, text2, code, ticket?.FamilyName ?? string.Empty))
                {
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                                return;
                        }
                        // HasNewPassword decides whether UpdateCredentials runs before
                        // RedeemLicense in the same background call. If UpdateCredentials throws,
                        // RedeemLicense is never reached.
                        bool remember = dialog.HasNewPassword();
                        string account = dialog.Email();
                        string password = dialog.NewPassword();
                        string keyOne = dialog.Password();
                        string keyTwo = dialog.UserName();
                        string keyThree = dialog.LicenseCode();
                        // The dialog's Password, UserName and LicenseCode values are passed, in
                        // that order, as RedeemLicense's three arguments.
                        ValidationResult result = await RunLicenseAsync(() =>
                        {
                                if (remember)
                                {
                                        session.UpdateCredentials(account, password);
                                }
                                return session.RedeemLicense(keyOne, keyTwo, keyThree);
                        });
                        // Null means an exception was already shown, so nothing is stored. This
                        // path bypasses ShowResult, so the form stays open whatever the status.
                        if (result != null)
                        {
                                if (remember)
                                {
                                        // Keeping the box in step with the changed password lets a
                                        // later sign-in from this form use it.
                                        passwordBox.Text = password;
                                }
                                LicenseManager.Apply(result);
                                CurrentLicense = result;
                                ShowMessage(remember ? StringTable.CachedString252() : StringTable.CachedString251());
                                UpdateStatus();
                        }
                }
        }

        /// <summary>
        /// The result comes from the session state after Authenticate, not from its return value. A
        /// false or throwing Authenticate therefore yields false, with any exception already shown
        /// by RunLicenseAsync.
        /// </summary>
        private async Task<bool> TryLoginAsync()
        {
                if (session.GetState.IsSignedIn())
                {
                        return true;
                }
                if (userNameBox.Text.Trim().Length == 0 || passwordBox.Text.Length == 0)
                {
                        ShowMessage(StringTable.CachedString247());
                        return false;
                }
                string account = userNameBox.Text;
                string password = passwordBox.Text;
                await RunLicenseAsync(() =>
                {
                        session.Authenticate(account, password, null);
                        return null;
                });
                return session.GetState.IsSignedIn();
        }

        /// <summary>
        /// n is the prefix of the success message. UpdateStatus runs first, so the labels reflect
        /// the session even when result is null and nothing else happens.
        /// </summary>
        private void ShowResult(ValidationResult result, string n)
        {
                UpdateStatus();
                if (result == null)
                {
                        return;
                }
                CurrentLicense = result;
                LicenseManager.Apply(result);
                // This is the only path that sets DialogResult.OK and closes the form. The message
                // joins n, the ticket's expiry text and its edition name with table strings.
                if (result.GetStatus() == StringTable.CachedString75())
                {
                        LicenseToken ticket = result.Ticket;
                        ShowMessage(n + StringTable.CachedString176() + TortaRia.LicenseClient.Cad.LispFunctions.ExpiryText(ticket) + StringTable.CachedString177() + TortaRia.LicenseClient.Cad.LispFunctions.EditionName(ticket.Plan) + StringTable.CachedString178());
                        DialogResult = DialogResult.OK;
                        Close();
                }
                else if (result.GetStatus() == StringTable.CachedString122())
                {
                        // CachedString122 gets a fixed message. Any other status shows the
                        // result's own message text.
                        ShowMessage(StringTable.CachedString179());
                }
                else
                {
                        ShowMessage(result.GetMessage());
                }
        }

        /// <summary>
        /// Must be called on the UI thread: the control changes before and after the await run
        /// there because await resumes on the WinForms context. The action runs on the thread pool,
        /// so it must not touch controls. The lambdas here only read captured strings and set
        /// captured locals.
        /// </summary>
        private async Task<ValidationResult> RunLicenseAsync(Func<ValidationResult> action)
        {
                UseWaitCursor = true;
                buttons.ForEach(button => button.Enabled = false);
                statusLabel.Text = StringTable.CachedString256();
                try
                {
                        return await Task.Run(action);
                }
                catch (LicenseException ex)
                {
                        ShowMessage(ex.GetDetailedMessage());
                        return null;
                }
                catch (Exception ex2)
                {
                        ShowMessage(StringTable.CachedString257() + ex2.Message);
                        return null;
                }
                finally
                {
                        UseWaitCursor = false;
                        buttons.ForEach(button => button.Enabled = true);
                        UpdateStatus();
                }
        }

        private void UpdateStatus()
        {
                // Signed in: the label shows the prefix plus the user name, and the status is
                // blank. Otherwise the label is hidden and the status shows a prompt.
                bool n = session.GetState.IsSignedIn();
                signedInLabel.Text = (n ? (StringTable.CachedString180() + session.GetState.UserName) : string.Empty);
                signedInLabel.Visible = n;
                statusLabel.Text = (n ? string.Empty : StringTable.CachedString181());
        }

        private void ShowMessage(string n)
        {
                // Modal and owned by this form, so the form stays blocked until the user dismisses
                // it.
                MessageBox.Show(this, n, StringTable.CachedString182(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// o is the caption and p the handler. Registering the button in buttons lets
        /// RunLicenseAsync disable it during work. The panel places it in the next free cell.
        /// </summary>
        private void AddButton(TableLayoutPanel n, string o, Func<Task> p)
        {
                Button button = new Button
                {
                        Text = o,
                        Dock = DockStyle.Fill,
                        Margin = new Padding(3)
                };
                button.Click += async delegate
                {
                        await p();
                };
                buttons.Add(button);
                n.Controls.Add(button);
        }

        /// <summary>
        /// RowCount++ returns the old count as the new row index, then grows the panel. For
        /// example, on a panel with RowCount 0, the first call uses row 0 and leaves RowCount at 1.
        /// </summary>
        private static void AddRow(TableLayoutPanel n, Control o)
        {
                n.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                n.Controls.Add(o, 0, n.RowCount++);
        }

        /// <summary>
        /// Puts a right-aligned label in column 0 and the box in column 1 of a new row. When q is
        /// true, the box masks its input and gets a cue banner.
        /// </summary>
        private static void AddField(TableLayoutPanel n, string o, TextBox p, bool q)
        {
                int num = n.RowCount++;
                n.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                n.Controls.Add(new Label
                {
                        Text = o,
                        TextAlign = ContentAlignment.MiddleRight,
                        Dock = DockStyle.Fill,
                        Margin = new Padding(0, 4, 8, 4)
                }, 0, num);
                p.Dock = DockStyle.Top;
                p.Margin = new Padding(0, 4, 0, 4);
                p.UseSystemPasswordChar = q;
                if (q)
                {
                        Dpapi.BindCueBanner(p, StringTable.CachedString183());
                }
                n.Controls.Add(p, 1, num);
        }

        private void AddLinkButton(TableLayoutPanel n, string o, string p)
        {
                // p names a file beside the assembly that holds the button's target.
                string key = Path.Combine(GetBaseDirectory(), p);
                if (!File.Exists(key))
                {
                        return;
                }
                Button button = new Button
                {
                        Text = o,
                        Dock = DockStyle.Top,
                        Margin = new Padding(3, 8, 3, 0),
                        Width = 229
                };
                // The file is read again on each click, so changes apply without rebuilding the
                // form. A blank file does nothing. Otherwise the trimmed text is handed to the
                // shell, which opens it with the system's default handler.
                button.Click += delegate
                {
                        string text3 = File.ReadAllText(key).Trim();
                        if (text3.Length > 0)
                        {
                                Process.Start(new ProcessStartInfo(text3)
                                {
                                        UseShellExecute = true
                                });
                        }
                };
                AddRow(n, button);
        }

        /// <summary>
        /// n is the caption inserted between two table strings, and o is the image path. The image
        /// is drawn at 174 by 174 pixels and zoomed to fit.
        /// </summary>
        private static Control CreateQrPanel(string n, string o)
        {
                TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
                {
                        Dock = DockStyle.Top,
                        ColumnCount = 1,
                        RowCount = 2,
                        AutoSize = true,
                        Margin = new Padding(8, 8, 0, 6)
                };
                tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 174f));
                tableLayoutPanel.Controls.Add(new Label
                {
                        Dock = DockStyle.Top,
                        AutoSize = true,
                        Text = StringTable.CachedString184() + n + StringTable.CachedString185()
                }, 0, 0);
                PictureBox pictureBox = new PictureBox
                {
                        Size = new Size(174, 174),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BorderStyle = BorderStyle.FixedSingle,
                        Margin = new Padding(0, 6, 0, 0)
                };
                // FileShare.ReadWrite lets the file open even while another process has it open
                // for writing. Image.FromStream needs its stream for the image's lifetime, so the
                // image is copied into a new Bitmap, letting both using blocks dispose the stream
                // and source image.
                if (o.Length > 0 && File.Exists(o))
                {
                        using FileStream stream = new FileStream(o, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        using Image image = Image.FromStream(stream);
                        pictureBox.Image = new Bitmap(image);
                }
                tableLayoutPanel.Controls.Add(pictureBox, 0, 1);
                return tableLayoutPanel;
        }

        private static string GetBaseDirectory()
        {
                // Every file lookup in this form is relative to the executing assembly's
                // directory.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        }

        private static string ReadVersionText()
        {
                string path = Path.Combine(GetBaseDirectory(), StringTable.CachedString186());
                try
                {
                        // Only IOException is caught. A missing or unreadable file gives an empty
                        // string.
                        return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
                }
                catch (IOException)
                {
                        return string.Empty;
                }
        }

        private static string ReadTextOrDefault(string n, string o)
        {
                string path = Path.Combine(GetBaseDirectory(), n);
                if (!File.Exists(path))
                {
                        return o;
                }
                string text = File.ReadAllText(path).Trim();
                // Blank content falls back as well: a file holding only spaces trims to empty and
                // returns o.
                return (text.Length != 0) ? text : o;
        }

        private static string FindImageFile()
        {
                // Walks from the assembly directory up to the root. It returns a match from the
                // nearest directory that has one, or an empty string when no level matches.
                for (DirectoryInfo directoryInfo = new DirectoryInfo(GetBaseDirectory()); directoryInfo != null; directoryInfo = directoryInfo.Parent)
                {
                        FileInfo[] files = directoryInfo.GetFiles(StringTable.CachedString187());
                        if (files.Length != 0)
                        {
                                return files[0].FullName;
                        }
                }
                return string.Empty;
        }

        private static string ExtractCaption(string n)
        {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(n);
                // The file name, without extension, must start with the prefix, end with the
                // suffix, and be strictly longer than both together. This keeps the caption
                // non-empty and the Substring arguments in range.
                if (!fileNameWithoutExtension.StartsWith(StringTable.CachedString188(), StringComparison.Ordinal) || !fileNameWithoutExtension.EndsWith(StringTable.CachedString189(), StringComparison.Ordinal) || fileNameWithoutExtension.Length <= StringTable.CachedString188().Length + StringTable.CachedString189().Length)
                {
                        return string.Empty;
                }
                // For example, with a 3-character prefix and a 2-character suffix, an 8-character
                // name yields Substring(3, 3).
                return fileNameWithoutExtension.Substring(StringTable.CachedString188().Length, fileNameWithoutExtension.Length - StringTable.CachedString188().Length - StringTable.CachedString189().Length);
        }

        protected override void Dispose(bool n)
        {
                if (n)
                {
                        // The images set in CreateQrPanel are copies owned by this form, so each
                        // picture box anywhere in the control tree has its image disposed and
                        // detached before the base disposal runs.
                        foreach (PictureBox item in Controls.OfType<Control>().SelectMany((Control o) => GetDescendants(o)).OfType<PictureBox>())
                        {
                                item.Image?.Dispose();
                                item.Image = null;
                        }
                }
                base.Dispose(n);
        }

        private static IEnumerable<Control> GetDescendants(Control n)
        {
                // Pre-order walk: the control itself, then each child's subtree in turn,
                // recursively.
                yield return n;
                foreach (Control item in n.Controls.OfType<Control>())
                {
                        foreach (Control item2 in GetDescendants(item))
                        {
                                yield return item2;
                        }
                }
        }

        private async void OnShown(object sender, EventArgs e)
        {
                // Status is set before the device call, so the labels are correct while the list
                // loads.
                UpdateStatus();
                IReadOnlyList<string> readOnlyList = await Task.Run(LoadDevices);
                // The form can be closed and disposed while the list loads, so devicesBox is
                // touched only while the form is alive. An empty list keeps the placeholder.
                if (!IsDisposed && readOnlyList.Count > 0)
                {
                        devicesBox.Text = string.Join(StringTable.CachedString245(), readOnlyList);
                }
        }

        private IReadOnlyList<string> LoadDevices()
        {
                // Runs on the thread pool through OnShown and reads only the session.
                return session.ListDevices();
        }

        private Task CloseAsync()
        {
                // Closes synchronously, and the completed task satisfies AddButton's handler type.
                // DialogResult is not set here, so a form shown with ShowDialog returns Cancel to
                // its caller.
                Close();
                return Task.CompletedTask;
        }
}
