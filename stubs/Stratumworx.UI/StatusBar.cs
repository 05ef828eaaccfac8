// Stands in for Stratumworx.UI: the status bar and its panels, and the panel that folds to a strip.
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

public class StratumStatusPanel
{
    private string _text = "";
    private Color? _foreColor;
    private bool _spring;

    internal StratumStatusBar? Bar { get; set; }

    public string Text { get => _text; set { _text = value ?? ""; Bar?.Invalidate(); } }
    public Color? ForeColor { get => _foreColor; set { _foreColor = value; Bar?.Invalidate(); } }
    /// <summary>Takes the room the others leave.</summary>
    public bool Spring { get => _spring; set { _spring = value; Bar?.Invalidate(); } }
}

/// <summary>The strip along the bottom of the window: the panels in order, the spring one stretched between those before and after it, left of any control docked at its right.</summary>
public class StratumStatusBar : Control
{
    public StratumStatusBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 24;
        Panels = new StratumCollection<StratumStatusPanel>(() => { foreach (var panel in Panels) panel.Bar = this; Invalidate(); });
    }

    public StratumCollection<StratumStatusPanel> Panels { get; }

    private List<(Rectangle Bounds, StratumStatusPanel Panel)> Arrange()
    {
        var right = Controls.Cast<Control>().Where(c => c.Visible && c.Dock == DockStyle.Right).Select(c => c.Left).DefaultIfEmpty(Width).Min();
        var shown = Panels.Where(p => p.Text.Length > 0).ToList();
        var widths = shown.Select(p => p.Spring ? 0 : TextRenderer.MeasureText(p.Text, Font).Width + 16).ToList();
        var spare = Math.Max(0, right - widths.Sum());
        var spring = shown.FindIndex(p => p.Spring);
        if (spring >= 0) widths[spring] = spare;
        var placed = new List<(Rectangle, StratumStatusPanel)>();
        var x = 0;
        for (var i = 0; i < shown.Count; i++)
        {
            var width = Math.Min(widths[i], Math.Max(0, right - x));
            placed.Add((new Rectangle(x, 1, width, Height - 1), shown[i]));
            x += width;
        }
        return placed;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var back = new SolidBrush(StratumTheme.PanelBack)) g.FillRectangle(back, ClientRectangle);
        using var line = new Pen(StratumTheme.Border);
        g.DrawLine(line, 0, 0, Width, 0);
        foreach (var (r, panel) in Arrange())
        {
            if (r.Width <= 0) continue;
            TextRenderer.DrawText(g, panel.Text, Font, new Rectangle(r.X + 8, r.Y, r.Width - 12, r.Height), StratumTheme.Follow(panel.ForeColor ?? StratumTheme.WindowText),
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (r.X > 0) g.DrawLine(line, r.X, r.Y + 4, r.X, r.Bottom - 4);
        }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        Invalidate();
    }
}

/// <summary>A panel that can fold to a narrow strip showing <see cref="CollapsedText"/>; while it can, a heading with a fold mark tops it.</summary>
public class StratumPanel : Panel
{
    private readonly Fold _heading, _strip;
    private readonly List<Control> _folded = [];
    private bool _collapsed, _collapsible;
    private int _width;

    public StratumPanel()
    {
        _heading = new Fold(this, strip: false) { Dock = DockStyle.Top, Height = 24, Visible = false };
        _strip = new Fold(this, strip: true) { Dock = DockStyle.Fill, Visible = false };
        Controls.Add(_heading);
        Controls.Add(_strip);
    }

    public bool Collapsible { get => _collapsible; set { _collapsible = value; _heading.Visible = value && !_collapsed; } }
    public string CollapsedText { get => _heading.Text; set { _heading.Text = _strip.Text = value; } }

    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            if (_collapsed == value) return;
            _collapsed = value;
            SuspendLayout();
            _heading.Visible = _collapsible && !value;
            if (value)
            {
                _width = Width;
                // Only what the fold hid comes back when it opens. Before the panel is shown nothing reads as
                // visible, so all of it is folded; the heading follows the fold itself.
                _folded.AddRange(Controls.Cast<Control>().Where(c => (c.Visible || !Visible) && c != _strip && c != _heading));
                foreach (var control in _folded) control.Visible = false;
                _strip.Visible = true;
                Width = 26;
            }
            else
            {
                _strip.Visible = false;
                foreach (var control in _folded) control.Visible = true;
                _folded.Clear();
                Width = Math.Max(_width, 100);
            }
            ResumeLayout();
            CollapsedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? CollapsedChanged;

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // The heading is docked first, so that it stays on top of whatever is docked at the top after it.
        if (e.Control != _heading && _heading is not null && Controls.Contains(_heading)) Controls.SetChildIndex(_heading, Controls.Count - 1);
    }

    /// <summary>The heading (its text and a fold mark) or the folded strip (an unfold mark and the text running down).</summary>
    private sealed class Fold : Control
    {
        private readonly StratumPanel _panel;
        private readonly bool _strip;

        public Fold(StratumPanel panel, bool strip)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            _panel = panel;
            _strip = strip;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var back = new SolidBrush(StratumTheme.PanelBack)) g.FillRectangle(back, ClientRectangle);
            var ink = StratumTheme.WindowText;
            const TextFormatFlags Flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
            if (!_strip)
            {
                TextRenderer.DrawText(g, Text, Font, new Rectangle(4, 0, Width - 28, Height), StratumTheme.DisabledText, Flags);
                TextRenderer.DrawText(g, "»", Font, new Rectangle(Width - 24, 0, 20, Height), ink, TextFormatFlags.HorizontalCenter | Flags);
                return;
            }
            TextRenderer.DrawText(g, "«", Font, new Rectangle(0, 0, Width, 24), ink, TextFormatFlags.HorizontalCenter | Flags);
            g.TranslateTransform(Width / 2f + 7, 32);
            g.RotateTransform(90);
            using var brush = new SolidBrush(ink);
            g.DrawString(Text, Font, brush, 0, 0);
            g.ResetTransform();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            _panel.Collapsed = !_strip;
        }
    }
}
