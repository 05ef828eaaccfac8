// Stands in for Stratumworx.UI: the navigation pane of grouped items.
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

public class StratumNavItem
{
    private int? _count;
    private string? _summary;

    internal StratumNavItem(StratumNavBar bar, string text, Image? image) { Bar = bar; Text = text; Image = image; }

    internal StratumNavBar Bar { get; }
    public string Text { get; }
    public Image? Image { get; }
    public int? Count { get => _count; set { _count = value; Bar.Redraw(); } }
    public string? Summary { get => _summary; set { _summary = value; Bar.Redraw(); } }
    public object? Tag { get; set; }
}

public class StratumNavGroup
{
    internal StratumNavGroup(StratumNavBar bar, string text) { Bar = bar; Text = text; }
    internal StratumNavBar Bar { get; }
    public string Text { get; }
    public List<StratumNavItem> Items { get; } = [];

    public StratumNavItem Add(string text, Image? image = null)
    {
        var item = new StratumNavItem(Bar, text, image);
        Items.Add(item);
        Bar.Redraw();
        return item;
    }
}

/// <summary>The pane on the left: a title, then groups of items, each with its count and summary; it folds to a strip.</summary>
public class StratumNavBar : Control
{
    private readonly List<StratumNavGroup> _groups = [];
    private readonly FlowLayoutPanel _list = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
    private readonly Button _fold = new() { Dock = DockStyle.Top, Height = 26, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft };
    private StratumNavItem? _selected;
    private bool _collapsed;
    private int _width = 190;

    public StratumNavBar()
    {
        Controls.Add(_list);
        Controls.Add(_fold);
        _fold.Click += (_, _) => Collapsed = !Collapsed;
    }

    public string Title { get => _fold.Text; set => _fold.Text = value; }
    public IEnumerable<StratumNavItem> AllItems => _groups.SelectMany(g => g.Items);

    public StratumNavItem? SelectedItem
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            Redraw();
            SelectedItemChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            if (_collapsed == value) return;
            if (value) _width = Width;
            _collapsed = value;
            Width = value ? 32 : _width;
            Redraw();
            CollapsedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SelectedItemChanged;
    public event EventHandler? CollapsedChanged;

    public StratumNavGroup AddGroup(string text)
    {
        var group = new StratumNavGroup(this, text);
        _groups.Add(group);
        Redraw();
        return group;
    }

    internal void Redraw()
    {
        _list.SuspendLayout();
        foreach (Control c in _list.Controls.Cast<Control>().ToList()) c.Dispose();
        _list.Controls.Clear();
        foreach (var group in _groups)
        {
            if (!_collapsed) _list.Controls.Add(new Label { Text = group.Text, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(4, 8, 4, 2) });
            foreach (var item in group.Items)
            {
                var button = new Button
                {
                    Width = Math.Max(24, Width - 8), Height = _collapsed ? 28 : 44, FlatStyle = FlatStyle.Flat,
                    TextAlign = ContentAlignment.MiddleLeft, Image = item.Image, ImageAlign = ContentAlignment.MiddleLeft,
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                    Text = _collapsed ? "" : item.Text + (item.Count is { } n ? $" ({n})" : "") + (item.Summary is { } s ? "\n" + s : ""),
                };
                button.FlatAppearance.BorderSize = item == _selected ? 1 : 0;
                button.Click += (_, _) => SelectedItem = item;
                _list.Controls.Add(button);
            }
        }
        _list.ResumeLayout();
    }
}
