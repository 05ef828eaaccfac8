// Stands in for Stratumworx.UI: the status bar and its panels, and the panel that folds to a strip.
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

public class StratumStatusPanel
{
    private Color? _foreColor;
    internal Label View { get; } = new() { AutoSize = true, Dock = DockStyle.Left, Padding = new Padding(6, 4, 6, 0) };

    public string Text { get => View.Text; set => View.Text = value; }
    public Color? ForeColor { get => _foreColor; set { _foreColor = value; View.ForeColor = value ?? StratumTheme.WindowText; } }
    /// <summary>Takes the room the others leave.</summary>
    public bool Spring { get => View.Dock == DockStyle.Fill; set { View.AutoSize = !value; View.Dock = value ? DockStyle.Fill : DockStyle.Left; } }
}

/// <summary>The strip along the bottom of the window: panels from the left, the spring one taking the rest.</summary>
public class StratumStatusBar : Control
{
    private readonly Panel _panels = new() { Dock = DockStyle.Fill };

    public StratumStatusBar()
    {
        Height = 24;
        Controls.Add(_panels);
        Panels = new StratumCollection<StratumStatusPanel>(Arrange);
    }

    public StratumCollection<StratumStatusPanel> Panels { get; }

    private void Arrange()
    {
        _panels.Controls.Clear();
        // Docked controls lay out from the last added, so the panels go in backwards to read left to right, the spring one first so it fills the rest.
        foreach (var panel in Panels.Where(p => p.Spring)) _panels.Controls.Add(panel.View);
        foreach (var panel in Panels.Where(p => !p.Spring).Reverse()) _panels.Controls.Add(panel.View);
    }
}

/// <summary>A panel that can fold to a narrow strip showing <see cref="CollapsedText"/>.</summary>
public class StratumPanel : Panel
{
    private readonly Button _strip = new() { Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, Visible = false };
    private readonly Button _fold = new() { Text = "›", Width = 20, Height = 20, FlatStyle = FlatStyle.Flat, Visible = false };
    private bool _collapsed;
    private int _width;

    public StratumPanel()
    {
        _strip.Click += (_, _) => Collapsed = false;
        _fold.Click += (_, _) => Collapsed = true;
        Controls.Add(_strip);
        Controls.Add(_fold);
    }

    public bool Collapsible { get => _fold.Visible; set { _fold.Visible = value; _fold.BringToFront(); } }
    public string CollapsedText { get => _strip.Text; set => _strip.Text = value; }

    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            if (_collapsed == value) return;
            _collapsed = value;
            if (value) _width = Width;
            foreach (Control c in Controls) if (c != _strip && c != _fold) c.Visible = !value;
            _strip.Visible = value;
            _fold.Visible = !value && Collapsible;
            Width = value ? 28 : Math.Max(_width, 100);
            CollapsedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? CollapsedChanged;
}
