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
    public int? Count { get => _count; set { _count = value; Bar.Invalidate(); } }
    public string? Summary { get => _summary; set { _summary = value; Bar.Invalidate(); } }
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
        Bar.Invalidate();
        return item;
    }
}

/// <summary>The pane on the left: a title, then groups of items, each with its count and summary; it folds to a strip.</summary>
public class StratumNavBar : Control
{
    private const int HeaderHeight = 30, Strip = 44;
    private readonly List<StratumNavGroup> _groups = [];
    private StratumNavItem? _selected;
    private object? _hot;
    private bool _collapsed;
    private int _width = 190;
    private string _title = "";

    public StratumNavBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    public string Title { get => _title; set { _title = value ?? ""; Invalidate(); } }
    public IEnumerable<StratumNavItem> AllItems => _groups.SelectMany(g => g.Items);

    public StratumNavItem? SelectedItem
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            Invalidate();
            SelectedItemChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Folded to a strip showing only the items' marks; the width it had comes back when it opens.</summary>
    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            if (_collapsed == value) return;
            if (value) _width = Width;
            _collapsed = value;
            Width = value ? Strip : _width;
            Invalidate();
            CollapsedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? SelectedItemChanged;
    public event EventHandler? CollapsedChanged;

    public StratumNavGroup AddGroup(string text)
    {
        var group = new StratumNavGroup(this, text);
        _groups.Add(group);
        Invalidate();
        return group;
    }

    /// <summary>Where each thing sits: the fold mark (a null entry), each group's heading, each item.</summary>
    private List<(Rectangle Bounds, object? Entry)> Rows() => StratumTheme.Stack(Width, 0,
        new (object?, int, int)[] { (null, 0, HeaderHeight) }.Concat(_groups.SelectMany(group =>
            new (object?, int, int)[] { (group, 4, _collapsed ? 8 : 26) }.Concat(group.Items.Select(item => ((object?)item, 0, StratumTheme.Spaced(_collapsed ? 36 : 44)))))));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var ink = StratumTheme.WindowText;
        var dim = StratumTheme.DisabledText;
        using (var back = new SolidBrush(StratumTheme.PanelBack)) g.FillRectangle(back, ClientRectangle);
        using var border = new Pen(StratumTheme.Border);
        g.DrawLine(border, Width - 1, 0, Width - 1, Height);
        const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
        foreach (var (r, entry) in Rows())
        {
            var text = new Rectangle(r.X + 34, r.Y, r.Width - 40, r.Height);
            switch (entry)
            {
                case null:
                    if (_hot == this) using (var hot = new SolidBrush(StratumTheme.Blend(StratumTheme.PanelBack, StratumTheme.Accent, 0.15f))) g.FillRectangle(hot, r);
                    TextRenderer.DrawText(g, _collapsed ? "»" : "«", Font, new Rectangle(r.Right - 30, r.Y, 24, r.Height), ink, TextFormatFlags.HorizontalCenter | Flags);
                    if (!_collapsed)
                        using (var bold = new Font(Font, FontStyle.Bold)) TextRenderer.DrawText(g, Title, bold, new Rectangle(10, r.Y, r.Width - 40, r.Height), ink, Flags);
                    g.DrawLine(border, 0, r.Bottom - 1, Width, r.Bottom - 1);
                    break;
                case StratumNavGroup group:
                    if (_collapsed) g.DrawLine(border, 8, r.Y + 4, Width - 8, r.Y + 4);
                    else TextRenderer.DrawText(g, group.Text.ToUpperInvariant(), Font, new Rectangle(10, r.Y, r.Width - 14, r.Height), dim, Flags);
                    break;
                case StratumNavItem item:
                    if (item == _selected || item == _hot)
                    {
                        using var fill = new SolidBrush(StratumTheme.Blend(StratumTheme.PanelBack, StratumTheme.Accent, item == _selected ? 0.25f : 0.12f));
                        g.FillRectangle(fill, r.X, r.Y, r.Width - 1, r.Height);
                        if (item == _selected) using (var bar = new SolidBrush(StratumTheme.Accent)) g.FillRectangle(bar, r.X, r.Y, 3, r.Height);
                    }
                    if (item.Image is { } image) g.DrawImage(image, r.X + 10, r.Y + (r.Height - image.Height) / 2, image.Width, image.Height);
                    if (_collapsed)
                    {
                        // The art is not shipped, so a folded item shows its first letters where its image would be.
                        TextRenderer.DrawText(g, item.Text[..Math.Min(2, item.Text.Length)], Font, r, ink, TextFormatFlags.HorizontalCenter | Flags);
                        break;
                    }
                    var count = item.Count is { } n ? n.ToString(System.Globalization.CultureInfo.CurrentCulture) : "";
                    var countWidth = count.Length == 0 ? 0 : TextRenderer.MeasureText(count, Font).Width + 8;
                    if (countWidth > 0)
                    {
                        var pill = new Rectangle(r.Right - countWidth - 8, r.Y + 6, countWidth, 16);
                        using (var fill = new SolidBrush(StratumTheme.Blend(StratumTheme.PanelBack, ink, 0.12f))) g.FillRectangle(fill, pill);
                        TextRenderer.DrawText(g, count, Font, pill, ink, TextFormatFlags.HorizontalCenter | Flags);
                    }
                    var top = item.Summary is null ? text : new Rectangle(text.X, r.Y + 2, text.Width - countWidth - 4, r.Height / 2 - 2);
                    TextRenderer.DrawText(g, item.Text, Font, top, ink, Flags);
                    if (item.Summary is { } summary)
                        TextRenderer.DrawText(g, summary, Font, new Rectangle(text.X, r.Y + r.Height / 2, text.Width, r.Height / 2 - 2), dim, Flags);
                    break;
            }
        }
    }

    private object? EntryAt(Point point) => Rows().FirstOrDefault(r => r.Bounds.Contains(point) && r.Entry is not StratumNavGroup) is { Bounds.Width: > 0 } row ? row.Entry ?? this : null;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hot = EntryAt(e.Location);
        if (hot != _hot) { _hot = hot; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = null; Invalidate(); }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        switch (EntryAt(e.Location))
        {
            case StratumNavBar: Collapsed = !Collapsed; break;
            case StratumNavItem item: SelectedItem = item; break;
        }
    }
}
