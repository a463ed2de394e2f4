using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Licensing;
using TortaRia.LicenseClient.Cad;
using Xunit;

namespace TortaRia.Tests
{
    /// <summary>
    /// The licence client (009). The hidden table returns its members' names, so the embedded key
    /// (CachedString155) is no PEM and LicenseManager.GetSession fails: the hs-lic-* jobs answer
    /// that failure. The window, the session file and the ticket rules are driven behind that
    /// point, on an AuthSession built from the repo's public key; no ticket can verify.
    /// </summary>
    public class LicensingTests
    {
        private static readonly Assembly Plugin = typeof(AuthSession).Assembly;

        /// <summary>
        /// Each call names a fresh directory under the temp path, so no two sessions share a file;
        /// nothing is created here.
        /// </summary>
        private static string TempFile() => Path.Combine(Path.GetTempPath(), "tortaria-licence-" + Guid.NewGuid().ToString("N"), "session.dat");

        private static LicenseVerifier RepoKeyVerifier()
        {
            string pem = (string)Plugin.GetType("Licensing.PemKeys").GetField("PublicKeyPem").GetValue(null);
            // Lines starting with "-----" (the PEM header and footer) are dropped, and the
            // verifier gets only the base64 body lines joined by newlines.
            return new LicenseVerifier(string.Join("\n", pem.Split('\n').Where(line => !line.StartsWith("-----"))));
        }

        /// <summary>
        /// "machine-0000001" is the id the CachedTicketIsRefused rows treat as this machine. A null
        /// clock is passed on as it is.
        /// </summary>
        private static AuthSession Session(string file, Func<DateTimeOffset> clock = null) =>
            new AuthSession(new LicenseClient2(LicenseClient2.ReadUrlFromFile(null)), new SessionFileStore(file), RepoKeyVerifier(), "machine-0000001", clock);

        /// <summary>
        /// Only lines starting with "(" count as values, so echoed commands and prompts in the host
        /// output are skipped.
        /// </summary>
        private static string[] Values(string output) =>
            output.Split('\n').Where(line => line.StartsWith("(")).ToArray();

        [Fact]
        public void CheckAnswersTheStatusListAndSignsItOnlyForANonce()
        {
            string[] values = Values(Host.Run("(hs-lic-check)", "(hs-lic-check \"nonce-1\")", "(hs-lic-check \"nonce-2\")"));
            // The signature is the last field: 32 lowercase hex characters.
            var signature = new Regex(" \"([0-9a-f]{32})\"\\)$");

            // All three replies begin with the same status fields, with or without a nonce.
            Assert.All(values, value => Assert.StartsWith("(\"CachedString78\" \"\" 0 \"\" \"\" nil nil \"CachedString202", value));
            // A call without a nonce carries no signature.
            Assert.DoesNotMatch(signature, values[0]);
            string first = signature.Match(values[1]).Groups[1].Value, second = signature.Match(values[2]).Groups[1].Value;
            Assert.NotEqual("", first);
            // Two nonces must give two different signatures.
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void InfoAnswersTheFailureAsText()
        {
            Assert.StartsWith("\"CachedString202", Host.LastValue(Host.Run("(hs-lic-info)")));
        }

        [Fact]
        public void ActivateStartsTheRefreshAndAnswersT()
        {
            try
            {
                Assert.Equal("T", Host.LastValue(Host.Run("(hs-lic-activate)")));
                // The refresh timer is static, so it would outlive this test. It is stopped in
                // finally even when an assertion fails.
                Assert.NotNull(Plugin.GetType("Licensing.LicenseManager").GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            }
            finally
            {
                Plugin.GetType("Licensing.LicenseManager").GetMethod("StopTimer").Invoke(null, null);
            }
        }

        [Fact]
        public void LogoutAnswersT()
        {
            Assert.Equal("T", Host.LastValue(Host.Run("(hs-lic-logout)")));
        }

        /// <summary>
        /// Signs in from the window twice: with empty fields the window's own check answers, with
        /// typed values the client refuses, because the media type's name forms no request.
        /// </summary>
        [Fact]
        public void LoginWindowShowsItsOwnCheckAndTheClientsRefusal() => Host.InFreshDomain(LoginWindow);

        private static void LoginWindow()
        {
            var messages = new List<string>();
            Form window = null;
            // ShowDialog blocks and a Windows Forms window needs an STA thread, so the window runs
            // on a thread of its own while this one drives it.
            var shown = new Thread(() =>
            {
                window = (Form)Activator.CreateInstance(Plugin.GetType("Licensing.RegistrationForm"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new object[] { Session(TempFile()) }, null);
                window.ShowDialog();
            });
            shown.SetApartmentState(ApartmentState.STA);
            shown.Start();

            // WaitForForm polls every 20 ms, up to 500 times (10 s).
            Form form = WaitForForm(f => f.Text == "CachedString156CachedString157");
            Button Find(string text) => Descendants(form).OfType<Button>().Single(b => b.Text == text);
            // Single-line boxes in control-tree order: the first takes the user name and the
            // second the password.
            TextBox[] boxes = Descendants(form).OfType<TextBox>().Where(b => !b.Multiline).ToArray();
            // Clicks are posted with BeginInvoke so they run on the window's thread. Each click
            // opens a modal message box, which CloseMessage answers from this thread.
            form.BeginInvoke(new Action(() => Find("CachedString164").PerformClick()));
            messages.Add(CloseMessage());
            form.BeginInvoke(new Action(() =>
            {
                boxes[0].Text = "13800001111";
                boxes[1].Text = "secret1";
                Find("CachedString164").PerformClick();
            }));
            messages.Add(CloseMessage());
            form.BeginInvoke(new Action(() => Find("CachedString167").PerformClick()));
            // Closing the window ends ShowDialog. The thread gets 10 s to finish.
            Assert.True(shown.Join(10000));

            Assert.Equal("CachedString248", messages[0]);
            Assert.StartsWith("CachedString257", messages[1]);
            Assert.Contains("CachedString86", messages[1]);
            // Neither attempt may leave a licence behind.
            Assert.Null(window.GetType().GetProperty("CurrentLicense").GetValue(window));
        }

        private static Form WaitForForm(Func<Form, bool> match)
        {
            for (int i = 0; i < 500; i++)
            {
                Form form = OpenForms().FirstOrDefault(match);
                if (form != null) return form;
                Thread.Sleep(20);
            }
            throw new TimeoutException();
        }

        /// <summary>The text of the message box the window shows, which is then answered OK.</summary>
        private static string CloseMessage()
        {
            Form box = WaitForForm(f => f.GetType().Name == "MessageBoxForm");
            // The box's text is taken from its non-public field msgbox_text.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
            // Setting DialogResult on a modal form closes it and ends its ShowDialog.
            box.BeginInvoke(new Action(() => box.DialogResult = DialogResult.OK));
            // Waits up to 10 s for the box to leave OpenForms, so the next wait does not find this
            // same box again.
            for (int i = 0; i < 500 && OpenForms().Contains(box); i++) Thread.Sleep(20);
            return text;
        }

        /// <summary>The open forms, read from this thread while the window's thread may change them.</summary>
        private static List<Form> OpenForms()
        {
            // Enumerating OpenForms while another thread opens or closes a form throws
            // InvalidOperationException. The empty list makes the caller poll again.
            try { return Application.OpenForms.Cast<Form>().ToList(); }
            catch (InvalidOperationException) { return new List<Form>(); }
        }

        /// <summary>
        /// Depth-first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control control) =>
            control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

        [Fact]
        public void CheckBehindTheKeyMarksTheMigrationInTheProtectedSessionFile()
        {
            string file = TempFile();

            ValidationResult result = Session(file).MigrateLegacyCredentials(() => null, LicenseClient2.defaultTimeout);

            Assert.Equal("CachedString91", result.GetStatus());
            // The saved file must not hold this text in plain form.
            Assert.DoesNotContain("CachedString130", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
            Assert.True(new SessionFileStore(file).Load().IsAuthenticated);
            // The machine id is stable across calls.
            Assert.Equal(SessionRegistry.GetOrCreateMachineId(), SessionRegistry.GetOrCreateMachineId());
        }

        [Fact]
        public void SessionFileRoundTripsAndAnUnreadableFileLoadsEmpty()
        {
            string file = TempFile();
            var store = new SessionFileStore(file);
            store.Save(new SessionState { UserName = "13800001111", Token = "token-1", MachineId = "{\"ticket\":1}", IsAuthenticated = true });

            SessionState loaded = store.Load();
            Assert.Equal(new[] { "13800001111", "token-1", "{\"ticket\":1}" }, new[] { loaded.UserName, loaded.Token, loaded.MachineId });
            Assert.True(loaded.IsSignedIn());
            // A file overwritten with plain JSON loads as a session without a token; it does not
            // throw.
            File.WriteAllText(file, "{\"CachedString101\":\"forged\"}");
            Assert.False(store.Load().HasToken);
        }

        /// <summary>
        /// A cached ticket is checked offline against the repo's public key; none verifies, and a
        /// clock turned back past the last check is reported before that.
        /// </summary>
        [Theory]
        [InlineData("bad signature", "machine-0000001", "2020-01-01T00:00:00Z", "2099-01-01T00:00:00Z", 0, "CachedString97")]
        [InlineData("signature not base64", "machine-0000001", "2020-01-01T00:00:00Z", "2099-01-01T00:00:00Z", 0, "CachedString97")]
        [InlineData("wrong machine id", "machine-9999999", "2020-01-01T00:00:00Z", "2099-01-01T00:00:00Z", 0, "CachedString97")]
        [InlineData("expiry before issue", "machine-0000001", "2020-01-01T00:00:00Z", "2019-01-01T00:00:00Z", 0, "CachedString97")]
        [InlineData("clock turned back", "machine-0000001", "2020-01-01T00:00:00Z", "2099-01-01T00:00:00Z", -10, "CachedString120")]
        public void CachedTicketIsRefused(string name, string machineId, string issued, string expires, int clockMinutes, string status)
        {
            // 256 zero bytes are valid base64 that cannot verify. "not base64!" has characters
            // outside the base64 alphabet.
            string signature = name == "signature not base64" ? "not base64!" : Convert.ToBase64String(new byte[256]);
            var claims = "{\"CachedString94\":\"" + machineId + "\",\"CachedString150\":\"" + issued + "\",\"CachedString151\":\"" + expires
                + "\",\"CachedString148\":\"CachedString149\",\"CachedString147\":[\"nest\"]}";
            // The clock returns checkedAt plus clockMinutes. With -10, "now" falls ten minutes
            // before the last check.
            DateTimeOffset checkedAt = DateTimeOffset.UtcNow;
            // The session keeps the cached ticket in its MachineId slot and the server's issue time
            // in ExpiresAt.
            AuthSession session = Session(TempFile(), () => checkedAt.AddMinutes(clockMinutes));
            session.GetState.MachineId = "{\"CachedString153\":" + claims + ",\"CachedString154\":\"" + signature + "\"}";
            session.GetState.ExpiresAt = DateTimeOffset.Parse(issued);
            session.GetState.CheckedAt = checkedAt;

            ValidationResult result = session.CurrentStatus();

            Assert.Equal(status, result.GetStatus());
            // No row yields a ticket.
            Assert.Null(result.Ticket);
        }

        [Theory]
        [InlineData("CachedString32", "CachedString49")]
        [InlineData("CachedString33", "CachedString64")]
        [InlineData("CachedString29", "CachedString65CachedString29CachedString66")]
        [InlineData(null, "CachedString65CachedString66")]
        public void LookupMessageMapsKnownCodesByLength(string code, string message)
        {
            Assert.Equal(message, LicenseException.LookupMessage(code));
        }

        [Theory]
        [InlineData("CachedString18", true)]
        [InlineData("CachedString19", true)]
        [InlineData("CachedString20", true)]
        [InlineData("CachedString29", false)]
        public void OnlyTransportFailuresAreRejected(string code, bool rejected)
        {
            // Of these codes, only the first three count as rejected.
            Assert.Equal(rejected, new LicenseException(code, "m", "trace-1").IsRejected());
        }

        [Fact]
        public void FeatureAccessAllowsNothingWithoutATicket()
        {
            // With no ticket in this process, no feature is allowed.
            Assert.False(FeatureAccess.Allows("nest"));
        }
    }
}
