// Stands in for Stratumworx.UI: the spreadsheet view, its formula bar, the zoom bar and the spreadsheet's ribbon page.
using System.Drawing;
using System.Windows.Forms;
using Stratumworx.Sheets;

namespace Stratumworx.UI;

/// <summary>The active sheet of a <see cref="Sheets.Workbook"/>, shown and edited as a spreadsheet.</summary>
public class StratumSheetView : Control
{
    private Workbook? _workbook;
    private int _zoom = 100;
    private int _scrollBarWidth;

    public StratumSheetView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        BackColor = Color.White;
    }

    public Workbook? Workbook
    {
        get => _workbook;
        set
        {
            if (_workbook != null) { _workbook.Changed -= Repaint; _workbook.ActiveSheetChanged -= Repaint; _workbook.SelectionChanged -= Repaint; }
            _workbook = value;
            if (value != null) { value.Changed += Repaint; value.ActiveSheetChanged += Repaint; value.SelectionChanged += Repaint; }
            Invalidate();
        }
    }

    public int Zoom
    {
        get => _zoom;
        set { value = Math.Max(10, Math.Min(400, value)); if (_zoom == value) return; _zoom = value; Invalidate(); ZoomChanged?.Invoke(this, EventArgs.Empty); }
    }

    public int ScrollBarWidth
    {
        get => _scrollBarWidth;
        set { if (_scrollBarWidth == value) return; _scrollBarWidth = value; Invalidate(); ScrollBarWidthChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>Asked before a sheet is renamed: a message refuses the rename, null lets it through.</summary>
    public Func<Worksheet, string?>? WhyNotRename { get; set; }

    public event EventHandler? ZoomChanged;
    public event EventHandler? ScrollBarWidthChanged;
    /// <summary>The cell being typed in changed.</summary>
    public event EventHandler? EditChanged;

    /// <summary>Puts a half-typed value into its cell.</summary>
    public void CommitEdit() => EditChanged?.Invoke(this, EventArgs.Empty);

    private void Repaint(object? sender, EventArgs e) => Invalidate();
}

/// <summary>The active cell's address and what it holds, a formula as written.</summary>
public class StratumFormulaBar : Control
{
    private readonly TextBox _address = new() { Dock = DockStyle.Left, Width = 70, ReadOnly = true };
    private readonly TextBox _content = new() { Dock = DockStyle.Fill };
    private StratumSheetView? _view;

    public StratumFormulaBar()
    {
        Height = 24;
        Controls.Add(_content);
        Controls.Add(_address);
    }

    public StratumSheetView? SheetView
    {
        get => _view;
        set => _view = value;
    }
}

/// <summary>A zoom slider with its percent.</summary>
public class StratumZoomBar : Control
{
    private readonly TrackBar _slider = new() { Dock = DockStyle.Fill, Minimum = 10, Maximum = 400, TickStyle = TickStyle.None, Value = 100, AutoSize = false };
    private readonly Label _percent = new() { Dock = DockStyle.Right, Width = 44, TextAlign = ContentAlignment.MiddleRight, Text = "100%" };

    public StratumZoomBar()
    {
        Height = 22;
        Controls.Add(_slider);
        Controls.Add(_percent);
        _slider.ValueChanged += (_, _) => { _percent.Text = _slider.Value + "%"; ValueChanged?.Invoke(this, EventArgs.Empty); };
    }

    public int Value { get => _slider.Value; set => _slider.Value = Math.Max(_slider.Minimum, Math.Min(_slider.Maximum, value)); }

    public event EventHandler? ValueChanged;
}

public static class SpreadsheetRibbon
{
    /// <summary>Adds the view's own page to the ribbon and returns it.</summary>
    public static StratumRibbonPage AddTo(StratumRibbon ribbon, StratumSheetView view, string text)
    {
        var page = new StratumRibbonPage { Text = text };
        var zoom = page.AddGroup("Zoom");
        zoom.AddButton("Zoom In", (_, _) => view.Zoom += 10, false);
        zoom.AddButton("Zoom Out", (_, _) => view.Zoom -= 10, false);
        zoom.AddButton("100%", (_, _) => view.Zoom = 100, false);
        ribbon.Pages.Add(page);
        return page;
    }
}
