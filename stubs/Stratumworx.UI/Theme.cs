// Stands in for Stratumworx.UI: the theme, the message box, the theme gallery and the images.
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

public enum StratumDensity { Standard, Compact, Comfortable }

/// <summary>A set of colours the windows are drawn in.</summary>
public sealed record StratumPalette(string Name, Color WindowBack, Color WindowText, Color Accent, Color DisabledText, Color Negative, Color Positive);

public static class StratumTheme
{
    public static readonly StratumPalette Light = new("Light", Color.White, Color.Black, Color.FromArgb(33, 115, 70), Color.Gray, Color.Firebrick, Color.ForestGreen);
    public static readonly StratumPalette Blue = new("Blue", Color.FromArgb(232, 240, 250), Color.Black, Color.FromArgb(43, 87, 154), Color.SlateGray, Color.Firebrick, Color.ForestGreen);
    public static readonly StratumPalette Dark = new("Dark", Color.FromArgb(37, 37, 38), Color.Gainsboro, Color.FromArgb(0, 122, 204), Color.DarkGray, Color.Salmon, Color.LightGreen);
    private static readonly StratumPalette HighContrast = new("High contrast", Color.Black, Color.White, Color.Yellow, Color.Silver, Color.Red, Color.Lime);

    private static StratumPalette _current = Light;

    public static IReadOnlyList<StratumPalette> Palettes { get; } = [Light, Blue, Dark];
    public static StratumDensity Density { get; set; }
    public static bool UseWindowsAccent { get; set; }
    /// <summary>The name last chosen: a palette's, "High contrast" or "System".</summary>
    public static string CurrentChoice { get; private set; } = Light.Name;

    public static Color WindowBack => _current.WindowBack;
    public static Color WindowText => _current.WindowText;
    public static Color Accent => UseWindowsAccent ? SystemColors.Highlight : _current.Accent;
    public static Color DisabledText => _current.DisabledText;
    public static Color Negative => _current.Negative;
    public static Color Positive => _current.Positive;

    public static event EventHandler? Changed;

    /// <summary>Draws the open windows again in the current palette and accent.</summary>
    public static void Apply() => Apply(_current, CurrentChoice);

    public static void Apply(StratumPalette palette) => Apply(palette, palette.Name);

    /// <summary>A palette by name, "High contrast", or "System" for the system's own colours; false for an unknown name.</summary>
    public static bool ApplyByName(string name)
    {
        var palette = Palettes.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (palette is null && string.Equals(name, "High contrast", StringComparison.OrdinalIgnoreCase)) palette = HighContrast;
        if (palette is null && string.Equals(name, "System", StringComparison.OrdinalIgnoreCase))
            palette = new StratumPalette("System", SystemColors.Window, SystemColors.WindowText, SystemColors.Highlight, SystemColors.GrayText, Color.Firebrick, Color.ForestGreen);
        if (palette is null) return false;
        Apply(palette, palette.Name);
        return true;
    }

    private static void Apply(StratumPalette palette, string choice)
    {
        _current = palette;
        CurrentChoice = choice;
        foreach (Form form in Application.OpenForms) Paint(form);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static void Paint(Control control)
    {
        if (control is Form or Panel or UserControl or Label or CheckBox or RadioButton or GroupBox or FlowLayoutPanel or TableLayoutPanel)
        {
            control.BackColor = control is Label or CheckBox or RadioButton ? Color.Transparent : WindowBack;
            control.ForeColor = WindowText;
        }
        foreach (Control child in control.Controls) Paint(child);
    }
}

public static class StratumThemeGallery
{
    /// <summary>The themes as a menu at the point; the one picked is handed on by name.</summary>
    public static void Show(Point location, Action<string> onChosen)
    {
        var menu = new ContextMenuStrip();
        foreach (var name in StratumTheme.Palettes.Select(p => p.Name).Append("High contrast").Append("System"))
        {
            var item = new ToolStripMenuItem(name) { Checked = name == StratumTheme.CurrentChoice };
            item.Click += (_, _) => onChosen(name);
            menu.Items.Add(item);
        }
        menu.Show(location);
    }
}

public static class StratumImages
{
    /// <summary>The art is not shipped: each image is a blank placeholder of the size asked for.</summary>
    public static Image Get(string name, int size) => new Bitmap(Math.Max(1, size), Math.Max(1, size));
}

/// <summary>A message in a small modal window of its own, answered by its buttons.</summary>
public static class StratumMessageBox
{
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        Show(null, text, caption, buttons, icon);

    public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        using var form = new StratumForm
        {
            Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            ClientSize = new Size(460, 170), Tag = icon,
        };
        var label = new StratumLabel { Text = text, Dock = DockStyle.Fill, Padding = new Padding(14) };
        var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var results = buttons switch
        {
            MessageBoxButtons.OKCancel => new[] { DialogResult.OK, DialogResult.Cancel },
            MessageBoxButtons.YesNo => [DialogResult.Yes, DialogResult.No],
            MessageBoxButtons.YesNoCancel => [DialogResult.Yes, DialogResult.No, DialogResult.Cancel],
            MessageBoxButtons.RetryCancel => [DialogResult.Retry, DialogResult.Cancel],
            MessageBoxButtons.AbortRetryIgnore => [DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore],
            _ => [DialogResult.OK],
        };
        // A yes-or-no question carries its yes as the caption: "Delete 3", "Open it".
        var made = results.Select(r => new StratumButton { Text = r == DialogResult.Yes && buttons == MessageBoxButtons.YesNo ? caption : r.ToString(), DialogResult = r, AutoSize = true, MinimumSize = new Size(90, 30) }).ToList();
        for (var i = made.Count - 1; i >= 0; i--) row.Controls.Add(made[i]);
        var first = defaultButton switch { MessageBoxDefaultButton.Button2 => 1, MessageBoxDefaultButton.Button3 => 2, _ => 0 };
        form.AcceptButton = made[Math.Min(first, made.Count - 1)];
        form.CancelButton = made.FirstOrDefault(b => b.DialogResult is DialogResult.Cancel or DialogResult.No) ?? made[^1];
        form.Controls.Add(label);
        form.Controls.Add(row);
        var result = owner is null ? form.ShowDialog() : form.ShowDialog(owner);
        return result == DialogResult.None ? DialogResult.Cancel : result;
    }
}
