/*
 * Modal WinForms dialog that collects the pixel percentage, the JPEG quality, the output mode and
 * an optional custom folder. The constructor lays out the controls at fixed positions, fills them
 * from the current user's registry and then shrinks the fonts with DpiFontScaler. OK or Enter runs
 * ValidateSettings, which keeps the dialog open on bad input. Otherwise it copies the values into
 * the public properties and writes them back to the registry. Callers should read the properties
 * only after ShowDialog returned OK, because until then they hold their initializer defaults.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TortaRia.ImageCompress;

public sealed class CompressionSettingsDialog : Form
{
    /// <summary>
    /// Subkey of HKEY_CURRENT_USER that LoadSettings reads and ValidateSettings creates or opens.
    /// </summary>
    private const string RegistryPath = @"Software\HS_Toolbox\DORNETEC";

    private readonly TextBox pixelPercentBox;
    private readonly TextBox jpegQualityBox;
    private readonly RadioButton overwriteOriginalRadio;
    private readonly RadioButton compressedFolderRadio;
    private readonly RadioButton customFolderRadio;
    private readonly TextBox customFolderBox;
    private readonly Button browseButton;
    private readonly Button okButton;

    public int PixelPercent { get; private set; } = 50;
    public long JpegQuality { get; private set; } = 60;
    public CompressionOutputMode OutputMode { get; private set; } =
        CompressionOutputMode.CompressedFolder;
    public string CustomOutputFolder { get; private set; } = string.Empty;

    public CompressionSettingsDialog()
    {
        Text = "TXYS图像压缩";
        // Fonts are later divided by the DPI scale, so at 144 DPI the 9-point font becomes 6
        // points.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        KeyPreview = true;
        ClientSize = new Size(520, 280);

        Label pixelLabel = new()
        {
            Text = "像素比例(%):",
            Left = 18,
            Top = 22,
            Width = 105,
            TextAlign = ContentAlignment.MiddleRight
        };

        // The 50 and 60 texts are only fallbacks; LoadSettings replaces them with saved values
        // when present.
        pixelPercentBox = new TextBox
        {
            Left = 132,
            Top = 20,
            Width = 80,
            Text = "50"
        };

        Label qualityLabel = new()
        {
            Text = "压缩比例(%):",
            Left = 18,
            Top = 56,
            Width = 105,
            TextAlign = ContentAlignment.MiddleRight
        };

        jpegQualityBox = new TextBox
        {
            Left = 132,
            Top = 54,
            Width = 80,
            Text = "60"
        };

        GroupBox outputGroup = new()
        {
            Text = "输出方式",
            Left = 18,
            Top = 92,
            Width = 484,
            Height = 130
        };

        overwriteOriginalRadio = new RadioButton
        {
            Text = "覆盖原文件",
            Left = 16,
            Top = 26,
            Width = 180
        };

        // Checked by default, and LoadSettings also falls back to this mode when nothing usable is
        // saved.
        compressedFolderRadio = new RadioButton
        {
            Text = "导出到\"压缩图片\"文件夹",
            Left = 16,
            Top = 56,
            Width = 220,
            Checked = true
        };

        customFolderRadio = new RadioButton
        {
            Text = "自定义导出位置",
            Left = 16,
            Top = 86,
            Width = 130
        };

        customFolderBox = new TextBox
        {
            Left = 152,
            Top = 84,
            Width = 235
        };

        browseButton = new Button
        {
            Text = "浏览",
            Left = 397,
            Top = 82,
            Width = 64
        };
        browseButton.Click += BrowseCustomFolder;

        // These handlers are attached before LoadSettings, so restoring a saved mode also updates
        // the folder controls.
        overwriteOriginalRadio.CheckedChanged += (_, _) => UpdateCustomFolderState();
        compressedFolderRadio.CheckedChanged += (_, _) => UpdateCustomFolderState();
        customFolderRadio.CheckedChanged += (_, _) => UpdateCustomFolderState();

        // Keeping the three radios in one GroupBox makes them mutually exclusive.
        outputGroup.Controls.Add(overwriteOriginalRadio);
        outputGroup.Controls.Add(compressedFolderRadio);
        outputGroup.Controls.Add(customFolderRadio);
        outputGroup.Controls.Add(customFolderBox);
        outputGroup.Controls.Add(browseButton);

        // A click sets the form's DialogResult to OK before Click handlers run. ValidateSettings
        // resets it to None to keep the dialog open.
        okButton = new Button
        {
            Text = "确定",
            DialogResult = DialogResult.OK,
            Left = 330,
            Top = 238,
            Width = 75
        };
        okButton.Click += ValidateSettings;

        Button cancelButton = new()
        {
            Text = "取消",
            DialogResult = DialogResult.Cancel,
            Left = 417,
            Top = 238,
            Width = 75
        };

        Controls.Add(pixelLabel);
        Controls.Add(pixelPercentBox);
        Controls.Add(qualityLabel);
        Controls.Add(jpegQualityBox);
        Controls.Add(outputGroup);
        Controls.Add(okButton);
        Controls.Add(cancelButton);

        AcceptButton = okButton;
        CancelButton = cancelButton;
        // UpdateCustomFolderState is called once more because no CheckedChanged fires when the
        // loaded mode is the already-checked compressed-folder radio. Fonts are scaled last so
        // every added child is reached.
        LoadSettings();
        UpdateCustomFolderState();
        DpiFontScaler.ApplyTo(this, DpiFontScaler.GetDpiScale(this));
        Shown += (_, _) => ActiveControl = okButton;

        // With KeyPreview on, Enter is caught here whichever control has focus.
        KeyDown += ConfirmOnEnter;
    }

    public bool UseCompressedFolder => OutputMode == CompressionOutputMode.CompressedFolder;

    /// <summary>
    /// A missing subkey gives a null key, so every Read returns its fallback. If output_mode does
    /// not parse, use_compressed_folder decides: its default "1" selects the compressed folder, and
    /// any other stored text selects overwrite. Enum.TryParse also accepts numeric text, and a
    /// number naming no mode leaves all three radios unchecked.
    /// </summary>
    private void LoadSettings()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        pixelPercentBox.Text = Read(key, "pixel_percent", pixelPercentBox.Text);
        jpegQualityBox.Text = Read(key, "jpeg_quality", jpegQualityBox.Text);
        customFolderBox.Text = Read(key, "custom_output_folder", customFolderBox.Text);
        string savedMode = Read(key, "output_mode", string.Empty);
        if (!Enum.TryParse(savedMode, out CompressionOutputMode savedOutputMode))
        {
            bool useCompressedFolder = Read(key, "use_compressed_folder", "1") == "1";
            savedOutputMode = useCompressedFolder
                ? CompressionOutputMode.CompressedFolder
                : CompressionOutputMode.OverwriteOriginal;
        }

        overwriteOriginalRadio.Checked = savedOutputMode == CompressionOutputMode.OverwriteOriginal;
        compressedFolderRadio.Checked = savedOutputMode == CompressionOutputMode.CompressedFolder;
        customFolderRadio.Checked = savedOutputMode == CompressionOutputMode.CustomFolder;
    }

    /// <summary>
    /// Any stored value type is turned into text with ToString; a missing name yields the fallback.
    /// </summary>
    private static string Read(RegistryKey? key, string name, string fallback)
    {
        return key?.GetValue(name)?.ToString() ?? fallback;
    }

    /// <summary>
    /// The folder picker starts in the typed folder only if that folder exists. Picking a folder
    /// also checks the custom radio.
    /// </summary>
    private void BrowseCustomFolder(object? sender, EventArgs e)
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "选择压缩图片保存位置",
            SelectedPath = Directory.Exists(customFolderBox.Text.Trim()) ? customFolderBox.Text.Trim() : string.Empty,
            ShowNewFolderButton = true
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            customFolderBox.Text = dialog.SelectedPath;
            customFolderRadio.Checked = true;
        }
    }

    private void UpdateCustomFolderState()
    {
        bool enabled = customFolderRadio.Checked;
        customFolderBox.Enabled = enabled;
        browseButton.Enabled = enabled;
    }

    /// <summary>
    /// Handled and SuppressKeyPress keep the Enter from reaching the focused control. PerformClick
    /// then goes through the same DialogResult and validation path as a mouse click.
    /// </summary>
    private void ConfirmOnEnter(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }

        e.Handled = true;
        e.SuppressKeyPress = true;
        okButton.PerformClick();
    }

    /// <summary>
    /// Both numbers must parse as integers from 1 to 100 after trimming. Text such as "0", "101" or
    /// "12.5" gets a warning, and DialogResult None keeps the dialog open.
    /// </summary>
    private void ValidateSettings(object? sender, EventArgs e)
    {
        if (!int.TryParse(pixelPercentBox.Text.Trim(), out int pixelPercent) ||
            pixelPercent < 1 ||
            pixelPercent > 100)
        {
            MessageBox.Show(
                "像素比例请输入 1 到 100 的整数。",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        if (!int.TryParse(jpegQualityBox.Text.Trim(), out int jpegQuality) ||
            jpegQuality < 1 ||
            jpegQuality > 100)
        {
            MessageBox.Show(
                "压缩比例请输入 1 到 100 的整数。",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        // Overwrite wins if checked, then custom; with no radio checked, the mode defaults to the
        // compressed folder. The folder text is trimmed and kept even when another mode is chosen.
        CompressionOutputMode outputMode = overwriteOriginalRadio.Checked
            ? CompressionOutputMode.OverwriteOriginal
            : customFolderRadio.Checked
                ? CompressionOutputMode.CustomFolder
                : CompressionOutputMode.CompressedFolder;
        string customOutputFolder = customFolderBox.Text.Trim();
        if (outputMode == CompressionOutputMode.CustomFolder && string.IsNullOrWhiteSpace(customOutputFolder))
        {
            MessageBox.Show(
                "请选择自定义导出位置。",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            DialogResult = DialogResult.None;
            return;
        }

        // The properties change only after every check has passed, so a rejected attempt leaves
        // the earlier values in place.
        PixelPercent = pixelPercent;
        JpegQuality = jpegQuality;
        OutputMode = outputMode;
        CustomOutputFolder = customOutputFolder;

        using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryPath);
        // CreateSubKey opens or creates the key. The trimmed texts are saved, so " 80 " is stored
        // as "80".
        key?.SetValue("pixel_percent", pixelPercentBox.Text.Trim());
        key?.SetValue("jpeg_quality", jpegQualityBox.Text.Trim());
        key?.SetValue("output_mode", OutputMode.ToString());
        key?.SetValue("custom_output_folder", CustomOutputFolder);
        key?.SetValue("use_compressed_folder", UseCompressedFolder ? "1" : "0");
    }
}
