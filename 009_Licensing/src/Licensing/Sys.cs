/*
 * Builds the license dialogs on a shared Form base and adjusts their fonts for display scaling.
 * LicenseDialogBase lays out a two-column field table, a note row and a button row. The subclasses
 * fill these in their constructors through AddTextField, AddHeader, AddNote and AddButtons, and
 * pass a validator that the OK button runs before closing with OK. Each dialog returns its entries
 * through accessor methods that trim or upper-case the text, and reports bad input in a warning
 * box. On load, DpiScaling resizes fonts from the display's DPI.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Localization;

namespace Licensing
{
    internal static class DpiScaling
    {
        const float MinFontSize = 6;
        /// <summary>
        /// The scale is DpiX over 96, clamped to 1..3. For example, 144 DPI gives 1.5, 72 DPI gives
        /// 1 and 400 DPI gives 3. A null control yields 1.
        /// </summary>
        public static float GetScaleFactor(Control control) { if (control == null) return 1F; using (var graphics = control.CreateGraphics()) return Math.Min(Math.Max(graphics.DpiX / 96F, 1F), 3F); }
        public static void ScaleFonts(Control control, float scale)
        {
            if (control == null) return;
            var font = control.Font;
            // A control inheriting its parent's font already shows the scaled font.
            if (font != null && (control.Parent == null || !ReferenceEquals(font, control.Parent.Font)))
            {
                // Shrinks the point size by dividing by the clamped scale, with a 6-point floor. A
                // 9-point font at scale 1.5 becomes 6; at scale 2 it would be 4.5, so it is raised
                // to 6.
                var size = Math.Max(MinFontSize, font.SizeInPoints / Math.Min(Math.Max(scale, 1F), 3F));
                control.Font = new Font(font.FontFamily, size, font.Style, GraphicsUnit.Point);
            }
            // Children are visited after the parent's font is replaced, which lets the reference
            // check above spot children that inherit it.
            foreach (Control child in control.Controls) ScaleFonts(child, scale);
        }
    }
}

namespace LicenseDialogs
{
    using Licensing;

    /// <summary>
    /// Collects a new account: name, password with confirmation, license code, organization and
    /// department. OK closes only after ValidateInput passes.
    /// </summary>
    internal sealed class RegisterDialog : LicenseDialogBase
    {
        private readonly TextBox userNameBox, passwordBox, confirmBox, licenseCodeBox, organizationBox, departmentBox;

        public RegisterDialog(string userName, string password) : base(StringTable.CachedString162(), 360, 88)
        {
            // Name and password come from the caller. The confirmation box always starts empty, so
            // the password must be retyped.
            userNameBox = AddTextField(StringTable.CachedString265(), userName); passwordBox = AddTextField(StringTable.CachedString266(), password);
            confirmBox = AddTextField(StringTable.CachedString267(), string.Empty);
            licenseCodeBox = AddTextField(StringTable.CachedString268(), StringTable.CachedString269()); organizationBox = AddTextField(StringTable.CachedString270(), StringTable.CachedString71()); departmentBox = AddTextField(StringTable.CachedString271(), StringTable.CachedString71());
            AddNote(StringTable.CachedString272());
            AddButtons(StringTable.CachedString162(), ValidateInput);
        }

        [System.Runtime.CompilerServices.SpecialName] public string UserName() => userNameBox.Text.Trim();
        [System.Runtime.CompilerServices.SpecialName] public string Password() => passwordBox.Text;
        /// <summary>
        /// The code is trimmed and upper-cased before both validation and return, so the pattern
        /// check sees the normalized form.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName] public string LicenseCode() => licenseCodeBox.Text.Trim().ToUpperInvariant();
        [System.Runtime.CompilerServices.SpecialName] public string Organization() => organizationBox.Text.Trim();
        [System.Runtime.CompilerServices.SpecialName] public string Department() => departmentBox.Text.Trim();

        private bool ValidateInput()
        {
            // Checks run in order and stop at the first failure. The name must have at least 3
            // characters after trimming and the password at least 6, untrimmed. The confirmation
            // must match exactly, and the code must be non-empty and match the pattern. For
            // example, "  ab " trims to "ab" and fails here.
            if (UserName().Length < 3) return ShowError(StringTable.CachedString273());
            if (Password().Length < 6) return ShowError(StringTable.CachedString274());
            if (Password() != confirmBox.Text) return ShowError(StringTable.CachedString275());
            if (LicenseCode().Length == 0) return ShowError(StringTable.CachedString276());
            if (!Regex.IsMatch(LicenseCode(), StringTable.CachedString277())) return ShowError(StringTable.CachedString278());
            // Both length limits share one message: organization up to 100 characters and
            // department up to 50.
            return Organization().Length <= 100 && Department().Length <= 50 ? true : ShowError(StringTable.CachedString279());
        }
    }
    /// <summary>
    /// Collects existing credentials, an optional license code and an optional new password. A
    /// non-empty license code passed in shows read-only, and LicenseCode() then returns empty, so
    /// that code is never validated or confirmed here.
    /// </summary>
    internal sealed class ActivationDialog : LicenseDialogBase
    {
        private readonly TextBox userNameBox, passwordBox, licenseCodeBox;
        private readonly bool licenseCodeFixed;
        private readonly TextBox emailBox, newPasswordBox, confirmBox;

        public ActivationDialog(string userName, string password, string email, string licenseCode = "") : base(StringTable.CachedString280(), 360, 88)
        {
            userNameBox = AddTextField(StringTable.CachedString270(), userName); passwordBox = AddTextField(StringTable.CachedString271(), password);
            // The code counts as fixed only after trimming, so a whitespace-only argument leaves
            // the field editable with the default text.
            licenseCodeFixed = licenseCode.Trim().Length > 0;
            licenseCodeBox = AddTextField(StringTable.CachedString281(), licenseCodeFixed ? licenseCode.Trim() : StringTable.CachedString269());
            licenseCodeBox.ReadOnly = licenseCodeFixed;
            AddHeader(StringTable.CachedString282());
            emailBox = AddTextField(StringTable.CachedString283(), email); newPasswordBox = AddTextField(StringTable.CachedString284(), string.Empty); confirmBox = AddTextField(StringTable.CachedString285(), string.Empty);
            AddNote(licenseCodeFixed ? StringTable.CachedString287() : StringTable.CachedString286());
            AddButtons(StringTable.CachedString288(), ValidateInput);
        }

        [System.Runtime.CompilerServices.SpecialName] public string UserName() => userNameBox.Text.Trim();
        [System.Runtime.CompilerServices.SpecialName] public string Password() => passwordBox.Text.Trim();
        [System.Runtime.CompilerServices.SpecialName] public string LicenseCode() => licenseCodeFixed ? string.Empty : licenseCodeBox.Text.Trim().ToUpperInvariant();
        [System.Runtime.CompilerServices.SpecialName] public string Email() => emailBox.Text;
        [System.Runtime.CompilerServices.SpecialName] public string NewPassword() => newPasswordBox.Text;
        [System.Runtime.CompilerServices.SpecialName] public bool HasNewPassword() => NewPassword().Length > 0;

        private bool ValidateInput()
        {
            // Only upper length limits apply here, so an empty name or password passes this check.
            if (UserName().Length > 100 || Password().Length > 50) return ShowError(StringTable.CachedString279());
            if (LicenseCode().Length > 0)
            {
                if (!Regex.IsMatch(LicenseCode(), StringTable.CachedString277())) return ShowError(StringTable.CachedString278());
                // A non-empty code must match the pattern and then be confirmed with Yes. Any
                // other answer keeps the dialog open without an error message.
                if (System.Windows.Forms.MessageBox.Show(this, StringTable.CachedString289() + LicenseCode() + StringTable.CachedString290(), StringTable.CachedString291(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
            }
            // The new-password section is optional. When it is empty, the email and confirmation
            // are not checked. Otherwise the email must be non-empty, the new password must have
            // at least 6 characters and the confirmation must match exactly.
            if (!HasNewPassword()) return true;
            if (Email().Length == 0) return ShowError(StringTable.CachedString292());
            if (NewPassword().Length < 6) return ShowError(StringTable.CachedString293());
            return NewPassword() == confirmBox.Text ? true : ShowError(StringTable.CachedString294());
        }
    }
    /// <summary>
    /// Asks for a single value. OK is accepted only when the trimmed text is non-empty.
    /// </summary>
    internal sealed class PromptDialog : LicenseDialogBase
    {
        private readonly TextBox valueBox;

        public PromptDialog() : base(StringTable.CachedString163(), 360, 72)
        {
            valueBox = AddTextField(StringTable.CachedString295(), StringTable.CachedString71()); AddNote(StringTable.CachedString296());
            AddButtons(StringTable.CachedString288(), ValidateInput);
        }

        [System.Runtime.CompilerServices.SpecialName] public string Value() => valueBox.Text.Trim();

        private bool ValidateInput() => valueBox.Text.Trim().Length > 0 ? true : ShowError(StringTable.CachedString297());
    }
}

namespace Licensing
{
    /// <summary>
    /// Fixes the dialog's minimum width at the given width, while AutoSize lets the height follow
    /// the rows that subclasses add.
    /// </summary>
    internal abstract class LicenseDialogBase : Form
    {
        private readonly TableLayoutPanel fieldsTable = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true };
        /// <summary>
        /// The outer layout has three rows: the fields table in row 0, the note in row 1 and the
        /// buttons in row 2. AddNote and AddButtons target those cells.
        /// </summary>
        private readonly TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 3 };

        protected LicenseDialogBase(string title, int width, int labelWidth)
        {
            Text = title; Font = new Font(StringTable.CachedString158(), 9F); FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; MinimumSize = new Size(width, 0);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.AutoSize = true;
            Controls.Add(layout);
            fieldsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
            // The input column takes the rest of the width less 40. With width 360 and labelWidth
            // 88 it is 232 pixels.
            fieldsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width - labelWidth - 40));
            layout.Controls.Add(fieldsTable, 0, 0);
        }

        protected TextBox AddTextField(string label, string text = "")
        {
            // RowCount++ returns the old count as the new row index and grows the table. The first
            // field lands in row 0.
            var row = fieldsTable.RowCount++;
            fieldsTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            fieldsTable.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill, Margin = new Padding(0, 4, 8, 4),
                ForeColor = label.StartsWith(StringTable.CachedString222(), StringComparison.Ordinal) ? Color.FromArgb(192, 40, 40) : SystemColors.ControlText }, 0, row);
            var box = new TextBox { Dock = DockStyle.Top, Margin = new Padding(0, 4, 0, 4), Text = text };
            fieldsTable.Controls.Add(box, 1, row);
            return box;
        }

        protected void AddHeader(string text)
        {
            var row = fieldsTable.RowCount++;
            fieldsTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var label = new Label { Text = text, AutoSize = true, ForeColor = Color.FromArgb(110, 118, 128), Margin = new Padding(0, 10, 0, 2) };
            // Spanning both columns lets the header text run across the label and input columns.
            fieldsTable.Controls.Add(label, 0, row); fieldsTable.SetColumnSpan(label, 2);
        }

        protected void AddNote(string text) => layout.Controls.Add(
            new Label { Text = text, AutoSize = true, MaximumSize = new Size(MinimumSize.Width - 30, 0),
                ForeColor = Color.FromArgb(110, 118, 128), Margin = new Padding(4, 6, 0, 4) }, 0, 1);

        protected void AddButtons(string okText, Func<bool> validator)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Top, FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
            var cancel = new Button { Text = StringTable.CachedString223(), Width = 72, DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = okText, Width = 72 };
            // OK has no DialogResult of its own, so it closes the dialog only when the validator
            // returns true. Cancel closes through its DialogResult.
            ok.Click += (s, e) => { if (validator()) { DialogResult = DialogResult.OK; Close(); } };
            panel.Controls.Add(cancel); panel.Controls.Add(ok);
            layout.Controls.Add(panel, 0, 2);
            // Enter triggers OK's click handler and Escape triggers Cancel.
            AcceptButton = ok; CancelButton = cancel;
        }

        protected bool ShowError(string message)
        {
            // Uses the dialog title as the caption and always returns false, so validators can
            // return its result directly to reject input.
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // Runs after load, so the DPI reflects the monitor the dialog actually shows on.
            DpiScaling.ScaleFonts(this, DpiScaling.GetScaleFactor(this));
        }
    }
}
