// Stands in for Stratumworx.UI: the theme, the message box, the theme gallery and the images.
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

public enum StratumDensity { Standard, Compact, Comfortable }

/// <summary>A set of colours the windows are drawn in: the window's own, and the panels' around it (ribbon, navigation, status bar).</summary>
public sealed record StratumPalette(string Name, Color WindowBack, Color WindowText, Color Accent, Color DisabledText,
    Color Negative, Color Positive, Color PanelBack, Color Border);

public static class StratumTheme
{
    public static readonly StratumPalette Light = new("Light", Color.White, Color.FromArgb(32, 32, 32), Color.FromArgb(33, 115, 70),
        Color.FromArgb(150, 150, 150), Color.Firebrick, Color.ForestGreen, Color.FromArgb(243, 243, 243), Color.FromArgb(214, 214, 214));
    public static readonly StratumPalette Blue = new("Blue", Color.FromArgb(250, 252, 255), Color.FromArgb(20, 30, 50), Color.FromArgb(43, 87, 154),
        Color.FromArgb(130, 145, 165), Color.Firebrick, Color.ForestGreen, Color.FromArgb(221, 231, 245), Color.FromArgb(176, 196, 222));
    public static readonly StratumPalette Dark = new("Dark", Color.FromArgb(37, 37, 38), Color.FromArgb(230, 230, 230), Color.FromArgb(0, 122, 204),
        Color.FromArgb(125, 125, 125), Color.Salmon, Color.LightGreen, Color.FromArgb(51, 51, 55), Color.FromArgb(75, 75, 80));
    private static readonly StratumPalette HighContrast = new("High contrast", Color.Black, Color.White, Color.FromArgb(26, 235, 255),
        Color.FromArgb(63, 242, 63), Color.FromArgb(255, 90, 90), Color.Lime, Color.Black, Color.White);

    private static StratumPalette _current = Light;

    public static IReadOnlyList<StratumPalette> Palettes { get; } = [Light, Blue, Dark];
    public static StratumDensity Density { get; set; }
    /// <summary>Takes the accent from the system's highlight colour at the next <see cref="Apply()"/>.</summary>
    public static bool UseWindowsAccent { get; set; }
    /// <summary>The name last chosen: a palette's, "High contrast" or "System".</summary>
    public static string CurrentChoice { get; private set; } = Light.Name;

    public static Color WindowBack => _current.WindowBack;
    public static Color WindowText => _current.WindowText;
    public static Color Accent => UseWindowsAccent ? SystemColors.Highlight : _current.Accent;
    public static Color DisabledText => _current.DisabledText;
    public static Color Negative => _current.Negative;
    public static Color Positive => _current.Positive;
    internal static Color PanelBack => _current.PanelBack;
    internal static Color Border => _current.Border;
    /// <summary>Text that reads on the accent: dark on a light accent, white on a dark one.</summary>
    internal static Color OnAccent => Accent.R * 0.299 + Accent.G * 0.587 + Accent.B * 0.114 > 150 ? Color.Black : Color.White;

    public static event EventHandler? Changed;

    /// <summary>Draws the open windows again in the current palette and accent.</summary>
    public static void Apply() => Apply(_current, CurrentChoice);

    public static void Apply(StratumPalette palette) => Apply(palette, palette.Name);

    /// <summary>A palette by name, "High contrast", or "System" for the system's own colours; false for an unknown name.</summary>
    public static bool ApplyByName(string name)
    {
        if (PaletteNamed(name) is not { } palette) return false;
        Apply(palette, palette.Name);
        return true;
    }

    internal static IEnumerable<string> Choices => Palettes.Select(p => p.Name).Append(HighContrast.Name).Append("System");

    internal static StratumPalette? PaletteNamed(string? name) =>
        string.Equals(name, "System", StringComparison.OrdinalIgnoreCase)
            ? new StratumPalette("System", SystemColors.Window, SystemColors.WindowText, SystemColors.Highlight, SystemColors.GrayText,
                Color.Firebrick, Color.ForestGreen, SystemColors.Control, SystemColors.ControlDark)
            : Palettes.Append(HighContrast).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The spacing of rows and boxes for the density: a standard length made smaller or roomier.</summary>
    internal static int Spaced(int standard) => Density switch
    {
        StratumDensity.Compact => standard * 4 / 5,
        StratumDensity.Comfortable => standard * 6 / 5,
        _ => standard,
    };

    /// <summary>Rows stacked down a control of the width from <paramref name="y"/>, each after its gap.</summary>
    internal static List<(Rectangle Bounds, T Entry)> Stack<T>(int width, int y, IEnumerable<(T Entry, int Gap, int Height)> rows)
    {
        var placed = new List<(Rectangle, T)>();
        foreach (var (entry, gap, height) in rows)
        {
            placed.Add((new Rectangle(0, y + gap, width, height), entry));
            y += gap + height;
        }
        return placed;
    }

    internal static Color Blend(Color from, Color to, float share) => Color.FromArgb(
        (int)(from.R + (to.R - from.R) * share), (int)(from.G + (to.G - from.G) * share), (int)(from.B + (to.B - from.B) * share));

    private static void Apply(StratumPalette palette, string choice)
    {
        _current = palette;
        CurrentChoice = choice;
        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
        {
            Recolour(form);
            form.Invalidate(true);
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Gives the control and those in it the current colours where theirs are a palette's or the system's defaults; colours of their own are kept.</summary>
    internal static void Recolour(Control control)
    {
        // The sheet, the calendar and the ribbon's own parts draw themselves.
        if (control is Form or ScrollableControl or Label or ButtonBase or TextBoxBase or ListControl or UpDownBase or GroupBox or DataGridView)
        {
            control.BackColor = Map(control.BackColor, back: true);
            control.ForeColor = Map(control.ForeColor, back: false);
        }
        if (control is DataGridView grid)
        {
            grid.BackgroundColor = Map(grid.BackgroundColor, back: true);
            grid.DefaultCellStyle.BackColor = Map(grid.DefaultCellStyle.BackColor, back: true);
            grid.DefaultCellStyle.ForeColor = Map(grid.DefaultCellStyle.ForeColor, back: false);
        }
        foreach (Control child in control.Controls) Recolour(child);
    }

    /// <summary>A text colour given while another palette was in use, as the current one has it.</summary>
    internal static Color Follow(Color color) => Map(color, back: false);

    private static Color Map(Color color, bool back)
    {
        if (color.IsEmpty || color.A < 255) return color;
        bool Is(Func<StratumPalette, Color> part, params Color[] more) =>
            Palettes.Append(HighContrast).Select(part).Concat(more).Any(c => c.ToArgb() == color.ToArgb());
        if (back)
            return Is(p => p.WindowBack, SystemColors.Window) ? WindowBack : Is(p => p.PanelBack, SystemColors.Control) ? PanelBack : color;
        return Is(p => p.WindowText, SystemColors.WindowText, SystemColors.ControlText) ? WindowText
            : Is(p => p.DisabledText, SystemColors.GrayText) ? DisabledText
            : Is(p => p.Negative) ? Negative : Is(p => p.Positive) ? Positive : color;
    }
}

public static class StratumThemeGallery
{
    /// <summary>The themes as tiles in a small window at the point; the one picked is handed on by name.</summary>
    public static void Show(Point location, Action<string> onChosen)
    {
        var gallery = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false, TopMost = true,
            BackColor = StratumTheme.Border, Padding = new Padding(1), KeyPreview = true,
        };
        var tiles = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = StratumTheme.PanelBack, Padding = new Padding(6) };
        foreach (var name in StratumTheme.Choices)
        {
            var palette = StratumTheme.PaletteNamed(name)!;
            var tile = new Button
            {
                Text = name, Size = new Size(104, 64), FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.BottomCenter,
                BackColor = palette.WindowBack, ForeColor = palette.WindowText, Margin = new Padding(4),
            };
            tile.FlatAppearance.BorderColor = name == StratumTheme.CurrentChoice ? StratumTheme.Accent : palette.Border;
            tile.FlatAppearance.BorderSize = name == StratumTheme.CurrentChoice ? 3 : 1;
            // A swatch of the palette: its panels with its accent across the top, as the ribbon would look.
            tile.Paint += (_, e) =>
            {
                using var panel = new SolidBrush(palette.PanelBack);
                using var accent = new SolidBrush(palette.Accent);
                e.Graphics.FillRectangle(panel, 8, 8, tile.Width - 16, 28);
                e.Graphics.FillRectangle(accent, 8, 8, tile.Width - 16, 10);
            };
            tile.Click += (_, _) => { gallery.Close(); onChosen(name); };
            tiles.Controls.Add(tile);
        }
        gallery.Controls.Add(tiles);
        gallery.ClientSize = new Size(3 * 112 + 14, 2 * 72 + 14);
        var area = Screen.FromPoint(location).WorkingArea;
        gallery.Location = new Point(Math.Max(area.Left, Math.Min(location.X, area.Right - gallery.Width)),
            Math.Max(area.Top, Math.Min(location.Y, area.Bottom - gallery.Height)));
        // It goes at a click anywhere else, or at Escape.
        var away = new ClickAway(gallery);
        Application.AddMessageFilter(away);
        gallery.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) gallery.Close(); };
        gallery.FormClosed += (_, _) => { Application.RemoveMessageFilter(away); gallery.Dispose(); };
        gallery.Show(Form.ActiveForm);
    }

    private sealed class ClickAway(Form gallery) : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            const int LeftDown = 0x201, RightDown = 0x204, MiddleDown = 0x207;
            if (m.Msg is LeftDown or RightDown or MiddleDown && Control.FromHandle(m.HWnd)?.FindForm() != gallery) gallery.Close();
            return false;
        }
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
            Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
        };
        var picture = icon switch
        {
            MessageBoxIcon.Error => SystemIcons.Error,
            MessageBoxIcon.Warning => SystemIcons.Warning,
            MessageBoxIcon.Question => SystemIcons.Question,
            MessageBoxIcon.Information => SystemIcons.Information,
            _ => null,
        };
        var left = picture is null ? 18 : 66;
        var size = TextRenderer.MeasureText(text, Control.DefaultFont, new Size(440, 0), TextFormatFlags.WordBreak);
        var label = new StratumLabel { Text = text, Size = new Size(size.Width + 8, size.Height + 4), Location = new Point(left, 20) };
        if (picture is not null) form.Controls.Add(new PictureBox { Image = picture.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize, Location = new Point(18, 18) });
        var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = StratumTheme.PanelBack };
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
        var made = results.Select(r => new StratumButton
        {
            Text = r == DialogResult.Yes && buttons == MessageBoxButtons.YesNo ? caption : r.ToString(),
            DialogResult = r, AutoSize = true, MinimumSize = new Size(90, 30),
        }).ToList();
        for (var i = made.Count - 1; i >= 0; i--) row.Controls.Add(made[i]);
        var first = defaultButton switch { MessageBoxDefaultButton.Button2 => 1, MessageBoxDefaultButton.Button3 => 2, _ => 0 };
        form.AcceptButton = made[Math.Min(first, made.Count - 1)];
        form.CancelButton = made.FirstOrDefault(b => b.DialogResult is DialogResult.Cancel or DialogResult.No) ?? made[^1];
        form.Controls.Add(label);
        form.Controls.Add(row);
        // The default button starts with the focus too, so that Enter takes it and not the button added first.
        form.ActiveControl = (Control)form.AcceptButton;
        form.ClientSize = new Size(Math.Max(left + size.Width + 24, made.Count * 100 + 24), Math.Max(size.Height, 36) + 40 + row.Height);
        var result = owner is null ? form.ShowDialog() : form.ShowDialog(owner);
        return result == DialogResult.None ? DialogResult.Cancel : result;
    }
}
