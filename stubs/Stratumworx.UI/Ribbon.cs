// Stands in for Stratumworx.UI: the ribbon, its pages, groups and items, on Windows Forms' own controls.
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

public enum StratumBadge { None, AlwaysEnabled, RequiresAny, RequiresSelection, Error }

/// <summary>A collection that tells its owner when it changes.</summary>
public class StratumCollection<T> : Collection<T>
{
    private readonly Action _changed;
    internal StratumCollection(Action changed) => _changed = changed;
    public void AddRange(IEnumerable<T> items) { foreach (var item in items) base.InsertItem(Count, item); _changed(); }
    protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _changed(); }
    protected override void RemoveItem(int index) { base.RemoveItem(index); _changed(); }
    protected override void SetItem(int index, T item) { base.SetItem(index, item); _changed(); }
    protected override void ClearItems() { base.ClearItems(); _changed(); }
}

/// <summary>Anything a ribbon group, the quick access bar or the title bar holds; the ribbon draws it.</summary>
public abstract class StratumRibbonItem
{
    private string _text = "";
    private bool _enabled = true;
    private string? _toolTip;

    internal StratumRibbon? Ribbon { get; set; }

    public string Text { get => _text; set { _text = value ?? ""; Changed(resized: true); } }
    public bool Enabled { get => _enabled; set { _enabled = value; Changed(); } }
    /// <summary>The tip, in the ribbon's HTML when it allows it.</summary>
    public string? ToolTip { get => _toolTip; set { _toolTip = value; Changed(); } }

    protected void Changed(bool resized = false) => Ribbon?.ItemChanged(this, resized);

    internal abstract Size Measure(Font font, bool small);
    internal abstract void Draw(Graphics g, Rectangle bounds, Font font, bool small, bool enabled, bool hot);
    internal virtual void Clicked() { }

    private protected static void DrawText(Graphics g, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags) =>
        TextRenderer.DrawText(g, text, font, bounds, color, flags | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
}

public class StratumRibbonButton : StratumRibbonItem
{
    private bool _checked;
    private bool _large = true;
    private StratumBadge _badge;

    public StratumRibbonButton() { }
    public StratumRibbonButton(string text) => Text = text;

    public string ImageName { get; set; } = "";
    public bool Large { get => _large; set { _large = value; Changed(resized: true); } }
    public StratumBadge Badge { get => _badge; set { _badge = value; Changed(); } }
    public bool QuickAccessBeginGroup { get; set; }
    public bool Checked { get => _checked; set { _checked = value; Changed(); } }

    public event EventHandler? Click;

    /// <summary>Clicks the button as the user would: nothing happens while it is greyed.</summary>
    public void PerformClick()
    {
        if (Enabled) Click?.Invoke(this, EventArgs.Empty);
    }

    internal override void Clicked() => PerformClick();

    private bool Tall(bool small) => Large && !small;

    /// <summary>A large button's caption in at most two lines, broken at the space nearest the middle.</summary>
    private string Caption(Font font)
    {
        var spaces = Enumerable.Range(0, Text.Length).Where(i => Text[i] == ' ').ToList();
        if (spaces.Count == 0 || TextRenderer.MeasureText(Text, font).Width <= 64) return Text;
        var cut = spaces.OrderBy(i => Math.Abs(i - Text.Length / 2)).First();
        return Text[..cut] + "\n" + Text[(cut + 1)..];
    }

    internal override Size Measure(Font font, bool small)
    {
        if (!Tall(small)) return new Size(TextRenderer.MeasureText(Text, font).Width + 30, 0);
        var text = TextRenderer.MeasureText(Caption(font), font);
        return new Size(Math.Max(44, text.Width + 10), 0);
    }

    internal override void Draw(Graphics g, Rectangle r, Font font, bool small, bool enabled, bool hot)
    {
        var panel = StratumTheme.PanelBack;
        if (Checked || hot && enabled)
        {
            using var fill = new SolidBrush(StratumTheme.Blend(panel, StratumTheme.Accent, Checked ? 0.35f : 0.18f));
            g.FillRectangle(fill, r.X, r.Y, r.Width - 1, r.Height - 1);
            using var pen = new Pen(StratumTheme.Blend(panel, StratumTheme.Accent, 0.6f));
            g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }
        // A large button's art gives way to its two lines of caption in a compact ribbon.
        var size = Tall(small) ? Math.Min(32, r.Height - 2 * font.Height - 10) : 16;
        var image = Tall(small) ? new Rectangle(r.X + (r.Width - size) / 2, r.Y + 4, size, size) : new Rectangle(r.X + 5, r.Y + (r.Height - size) / 2, size, size);
        using (var art = StratumImages.Get(ImageName, size)) g.DrawImage(art, image);
        if (Badge == StratumBadge.Error)
            g.FillEllipse(Brushes.Red, image.Right - 7, image.Y - 1, 8, 8);
        var color = enabled ? StratumTheme.WindowText : StratumTheme.DisabledText;
        if (Tall(small))
            DrawText(g, Caption(font), font, new Rectangle(r.X + 2, image.Bottom + 3, r.Width - 4, r.Bottom - image.Bottom - 3), color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top);
        else
            DrawText(g, Text, font, new Rectangle(image.Right + 4, r.Y, r.Right - image.Right - 4, r.Height), color, TextFormatFlags.VerticalCenter);
    }
}

public class StratumRibbonToggle : StratumRibbonItem
{
    private bool _checked;

    public bool Checked
    {
        get => _checked;
        set { if (_checked == value) return; _checked = value; Changed(); CheckedChanged?.Invoke(this, EventArgs.Empty); }
    }

    public event EventHandler? CheckedChanged;

    internal override void Clicked() => Checked = !Checked;

    internal override Size Measure(Font font, bool small) => new(TextRenderer.MeasureText(Text, font).Width + 30, 0);

    internal override void Draw(Graphics g, Rectangle r, Font font, bool small, bool enabled, bool hot)
    {
        var box = new Rectangle(r.X + 6, r.Y + (r.Height - 13) / 2, 13, 13);
        var ink = enabled ? StratumTheme.WindowText : StratumTheme.DisabledText;
        using (var back = new SolidBrush(Checked ? (enabled ? StratumTheme.Accent : StratumTheme.DisabledText) : StratumTheme.WindowBack)) g.FillRectangle(back, box);
        using (var pen = new Pen(hot && enabled ? StratumTheme.Accent : ink)) g.DrawRectangle(pen, box);
        if (Checked)
            using (var tick = new Pen(StratumTheme.OnAccent, 2))
                g.DrawLines(tick, [new Point(box.X + 3, box.Y + 6), new Point(box.X + 5, box.Y + 9), new Point(box.X + 10, box.Y + 3)]);
        DrawText(g, Text, font, new Rectangle(box.Right + 5, r.Y, r.Right - box.Right - 5, r.Height), ink, TextFormatFlags.VerticalCenter);
    }
}

public class StratumRibbonText : StratumRibbonItem
{
    private Color? _foreColor;
    private bool _bold;

    public bool Bold { get => _bold; set { _bold = value; Changed(resized: true); } }
    public Color? ForeColor { get => _foreColor; set { _foreColor = value; Changed(); } }

    private Font FontOf(Font font) => Bold ? new Font(font, FontStyle.Bold) : font;

    internal override Size Measure(Font font, bool small) => new(TextRenderer.MeasureText(Text, FontOf(font)).Width + 10, 0);

    internal override void Draw(Graphics g, Rectangle r, Font font, bool small, bool enabled, bool hot) =>
        DrawText(g, Text, FontOf(font), new Rectangle(r.X + 4, r.Y, r.Width - 4, r.Height),
            enabled ? StratumTheme.Follow(ForeColor ?? StratumTheme.WindowText) : StratumTheme.DisabledText, TextFormatFlags.VerticalCenter);
}

public class StratumRibbonGroup
{
    private string _text = "";
    private bool _visible = true;

    public StratumRibbonGroup() => Items = new StratumCollection<StratumRibbonItem>(() => Page?.Ribbon?.Rebuild());

    internal StratumRibbonPage? Page { get; set; }

    public string Text { get => _text; set { _text = value; Page?.Ribbon?.Rebuild(); } }
    public bool Visible { get => _visible; set { _visible = value; Page?.Ribbon?.Rebuild(); } }
    public StratumCollection<StratumRibbonItem> Items { get; }

    /// <summary>A button added at the end of the group; small unless <paramref name="large"/>.</summary>
    public StratumRibbonButton AddButton(string text, EventHandler click, bool large)
    {
        var button = new StratumRibbonButton(text) { Large = large };
        button.Click += click;
        Items.Add(button);
        return button;
    }
}

public class StratumRibbonPage
{
    private string _text = "";
    private bool _visible = true;
    private Color _contextColor;

    public StratumRibbonPage() => Groups = new StratumCollection<StratumRibbonGroup>(() => Ribbon?.Rebuild());

    internal StratumRibbon? Ribbon { get; set; }

    public string Text { get => _text; set { _text = value; Ribbon?.Rebuild(); } }
    /// <summary>A contextual page's colour, shown on its tab; empty for an ordinary page.</summary>
    public Color ContextColor { get => _contextColor; set { _contextColor = value; Ribbon?.Invalidate(); } }
    public bool Visible { get => _visible; set { if (_visible == value) return; _visible = value; Ribbon?.Rebuild(); } }
    public StratumCollection<StratumRibbonGroup> Groups { get; }

    public StratumRibbonGroup AddGroup(string text)
    {
        var group = new StratumRibbonGroup { Text = text };
        Groups.Add(group);
        return group;
    }
}

/// <summary>
/// The band across the top: on a ribbon window the title row with the quick access bar, the title
/// and the title-bar buttons; then the tabs of the pages; then the selected page's groups.
/// </summary>
public class StratumRibbon : Control
{
    private const int TabHeight = 26;
    private readonly ToolTip _tip = new() { ShowAlways = true };
    // One view per item and place: an item may be both in a group and on the quick access bar.
    private readonly Dictionary<(object Place, StratumRibbonItem Item), ItemView> _views = [];
    private readonly List<(Rectangle Bounds, StratumRibbonPage? Page)> _tabs = [];
    private readonly List<(Rectangle Bounds, string Text)> _groups = [];
    private StratumRibbonPage? _selected;
    private bool _keyTipsShown, _allowHtml;
    private int _titleLeft, _titleRight;

    public StratumRibbon()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Pages = new StratumCollection<StratumRibbonPage>(Rebuild);
        QuickAccessItems = new StratumCollection<StratumRibbonItem>(Rebuild);
        TitleBarItems = new StratumCollection<StratumRibbonItem>(Rebuild);
        Rebuild();
    }

    public StratumCollection<StratumRibbonPage> Pages { get; }
    public StratumCollection<StratumRibbonItem> QuickAccessItems { get; }
    public StratumCollection<StratumRibbonItem> TitleBarItems { get; }
    public bool AllowHtmlToolTips { get => _allowHtml; set { _allowHtml = value; foreach (var view in _views.Values) ShowTip(view); } }

    /// <summary>True while the key tips are up (Alt pressed alone): the next key goes to them, Ctrl included.</summary>
    public bool KeyTipsShown { get => _keyTipsShown; internal set { _keyTipsShown = value; Invalidate(); } }

    /// <summary>The ribbon heads a ribbon window: it has the title row and a File tab.</summary>
    internal bool Chrome { get; set; }

    internal event EventHandler? FileClicked;

    internal StratumRibbonPage? SelectedPage { get => _selected; set { _selected = value; Rebuild(); } }

    private int TopHeight => Chrome ? 30 : 0;
    private int RowHeight => StratumTheme.Spaced(24);

    internal void ItemChanged(StratumRibbonItem item, bool resized)
    {
        if (resized) { Arrange(); Invalidate(); }
        foreach (var view in _views.Where(v => v.Key.Item == item).Select(v => v.Value))
        {
            view.Enabled = item.Enabled;
            ShowTip(view);
            view.Invalidate();
        }
    }

    private void ShowTip(ItemView view) =>
        _tip.SetToolTip(view, view.Item.ToolTip is { } tip && _allowHtml ? StratumHtml.ToPlainText(tip) : view.Item.ToolTip);

    /// <summary>Puts a view in place for every item shown (the bars' and the selected page's) and drops the rest.</summary>
    internal void Rebuild()
    {
        foreach (var page in Pages)
        {
            page.Ribbon = this;
            foreach (var group in page.Groups) { group.Page = page; foreach (var item in group.Items) item.Ribbon = this; }
        }
        foreach (var item in QuickAccessItems.Concat(TitleBarItems)) item.Ribbon = this;
        if (_selected is null || !Pages.Contains(_selected) || !_selected.Visible)
            _selected = Pages.FirstOrDefault(p => p.Visible);

        var wanted = new List<(object Place, StratumRibbonItem Item)>();
        if (Chrome)
        {
            wanted.AddRange(QuickAccessItems.Select(i => ((object)QuickAccessItems, i)));
            wanted.AddRange(TitleBarItems.Select(i => ((object)TitleBarItems, i)));
        }
        if (_selected is not null)
            foreach (var group in _selected.Groups.Where(g => g.Visible))
                wanted.AddRange(group.Items.Select(i => ((object)group, i)));
        SuspendLayout();
        foreach (var gone in _views.Keys.Except(wanted).ToList())
        {
            _views[gone].Dispose();
            _views.Remove(gone);
        }
        foreach (var key in wanted.Where(k => !_views.ContainsKey(k)))
        {
            var view = new ItemView(key.Item, small: key.Place is not StratumRibbonGroup) { Enabled = key.Item.Enabled };
            _views[key] = view;
            ShowTip(view);
            Controls.Add(view);
        }
        Height = TopHeight + TabHeight + 3 * RowHeight + 26;
        Arrange();
        ResumeLayout();
        Invalidate();
    }

    /// <summary>The title row from both ends, the tabs, then each group's items: large ones a column each, small ones three to a column.</summary>
    private void Arrange()
    {
        var font = Font;
        Size Size(ItemView v) => v.Item.Measure(font, v.Small);
        // An item added since the last rebuild has no view yet; the rebuild that follows places it.
        ItemView? View(object place, StratumRibbonItem item) => _views.TryGetValue((place, item), out var view) ? view : null;

        var x = 6;
        _titleLeft = _titleRight = Width;
        if (Chrome)
        {
            foreach (var item in QuickAccessItems)
            {
                if (View(QuickAccessItems, item) is not { } view) continue;
                if (item is StratumRibbonButton { QuickAccessBeginGroup: true }) x += 10;
                view.Bounds = new Rectangle(x, 3, Size(view).Width, TopHeight - 6);
                x = view.Right + 2;
            }
            _titleLeft = x + 8;
            var right = Width - 6;
            foreach (var item in TitleBarItems.Reverse())
            {
                if (View(TitleBarItems, item) is not { } view) continue;
                var width = Size(view).Width;
                view.Bounds = new Rectangle(right - width, 3, width, TopHeight - 6);
                right = view.Left - 2;
            }
            _titleRight = right - 8;
        }

        _tabs.Clear();
        x = 4;
        foreach (var page in (FileClicked is null ? [] : new StratumRibbonPage?[] { null }).Concat(Pages.Where(p => p.Visible)))
        {
            var width = TextRenderer.MeasureText(page?.Text ?? "File", font).Width + 24;
            _tabs.Add((new Rectangle(x, TopHeight, width, TabHeight), page));
            x += width + 2;
        }

        _groups.Clear();
        if (_selected is null) return;
        var top = TopHeight + TabHeight + 3;
        x = 6;
        foreach (var group in _selected.Groups.Where(g => g.Visible))
        {
            var start = x;
            var column = new List<ItemView>();
            void Flush()
            {
                if (column.Count == 0) return;
                var width = column.Max(v => Size(v).Width);
                for (var i = 0; i < column.Count; i++) column[i].Bounds = new Rectangle(x, top + i * RowHeight, width, RowHeight);
                x += width + 2;
                column.Clear();
            }
            foreach (var item in group.Items)
            {
                if (View(group, item) is not { } view) continue;
                if (item is StratumRibbonButton { Large: true })
                {
                    Flush();
                    view.Bounds = new Rectangle(x, top, Size(view).Width, 3 * RowHeight);
                    x = view.Right + 2;
                }
                else
                {
                    column.Add(view);
                    if (column.Count == 3) Flush();
                }
            }
            Flush();
            var captionWidth = TextRenderer.MeasureText(group.Text, font).Width + 12;
            x = Math.Max(x, start + captionWidth);
            _groups.Add((new Rectangle(start - 3, top - 3, x - start + 4, Height - top + 2), group.Text));
            x += 8;
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        Arrange();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate(true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var accent = StratumTheme.Accent;
        var onAccent = Enabled ? StratumTheme.OnAccent : StratumTheme.Blend(accent, StratumTheme.OnAccent, 0.5f);
        using (var band = new SolidBrush(accent)) g.FillRectangle(band, 0, 0, Width, TopHeight + TabHeight);
        using (var body = new SolidBrush(StratumTheme.PanelBack)) g.FillRectangle(body, 0, TopHeight + TabHeight, Width, Height);
        if (Chrome && Parent is not null)
            TextRenderer.DrawText(g, Parent.Text, Font, Rectangle.FromLTRB(_titleLeft, 0, _titleRight, TopHeight), onAccent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        var keys = KeyTips();
        foreach (var (r, page) in _tabs)
        {
            var text = onAccent;
            if (page is null)
                using (var file = new SolidBrush(StratumTheme.Blend(accent, Color.Black, 0.25f))) g.FillRectangle(file, r);
            else if (page == _selected)
            {
                using var tab = new SolidBrush(StratumTheme.PanelBack);
                g.FillRectangle(tab, r.X, r.Y + 3, r.Width, r.Height - 3);
                text = Enabled ? StratumTheme.WindowText : StratumTheme.DisabledText;
            }
            if (page is { ContextColor.IsEmpty: false })
            {
                using var band = new SolidBrush(page.ContextColor);
                g.FillRectangle(band, r.X, r.Y, r.Width, 4);
                if (page == _selected) text = page.ContextColor;
            }
            // While the key tips are up, each tab's key sits at its right and the text moves over for it.
            var key = _keyTipsShown ? keys.FirstOrDefault(k => k.Page == page).Key : '\0';
            TextRenderer.DrawText(g, page?.Text ?? "File", Font, key == '\0' ? r : new Rectangle(r.X + 3, r.Y, r.Width, r.Height), text,
                (key == '\0' ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left) | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if (key != '\0')
            {
                var tip = new Rectangle(r.Right - 17, r.Y + 5, 15, 17);
                g.FillRectangle(SystemBrushes.Info, tip);
                g.DrawRectangle(SystemPens.InfoText, tip);
                TextRenderer.DrawText(g, key.ToString(), Font, tip, SystemColors.InfoText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        using var line = new Pen(StratumTheme.Border);
        foreach (var (r, text) in _groups)
        {
            TextRenderer.DrawText(g, text, Font, new Rectangle(r.X, r.Bottom - 20, r.Width, 16), StratumTheme.DisabledText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            g.DrawLine(line, r.Right + 3, r.Y + 4, r.Right + 3, r.Bottom - 6);
        }
        g.DrawLine(line, 0, Height - 1, Width, Height - 1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        KeyTipsShown = false;
        foreach (var (r, page) in _tabs)
            if (r.Contains(e.Location)) { Choose(page); return; }
    }

    private void Choose(StratumRibbonPage? page)
    {
        if (page is null) FileClicked?.Invoke(this, EventArgs.Empty);
        else SelectedPage = page;
    }

    /// <summary>Each tab's key: F for File, then each page's first letter not yet taken.</summary>
    private List<(char Key, StratumRibbonPage? Page)> KeyTips()
    {
        var keys = new List<(char Key, StratumRibbonPage? Page)>();
        foreach (var (_, page) in _tabs)
        {
            var key = (page?.Text ?? "File").ToUpperInvariant().Where(char.IsLetterOrDigit)
                .Concat("123456789").FirstOrDefault(c => keys.All(k => k.Key != c));
            keys.Add((key, page));
        }
        return keys;
    }

    /// <summary>A key while the tips are up: a tab's key chooses it; any key puts the tips away.</summary>
    internal void PressKeyTip(Keys key)
    {
        KeyTipsShown = false;
        var pressed = (char)(key & Keys.KeyCode);
        foreach (var (tip, page) in KeyTips())
            if (tip == pressed) { Choose(page); return; }
    }

    /// <summary>An item as the ribbon shows it: drawn by the item, clicked through to it.</summary>
    private sealed class ItemView : Control
    {
        private bool _hot;

        public ItemView(StratumRibbonItem item, bool small)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Item = item;
            Small = small;
        }

        public StratumRibbonItem Item { get; }
        public bool Small { get; }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (var back = new SolidBrush(Small ? StratumTheme.Accent : StratumTheme.PanelBack)) e.Graphics.FillRectangle(back, ClientRectangle);
            if (Small) { DrawOnAccent(e.Graphics); return; }
            Item.Draw(e.Graphics, ClientRectangle, Font, Small, Enabled, _hot);
        }

        /// <summary>The title row's items: text on the accent, lit while the mouse is over them.</summary>
        private void DrawOnAccent(Graphics g)
        {
            var accent = StratumTheme.Accent;
            if (_hot && Enabled)
                using (var fill = new SolidBrush(StratumTheme.Blend(accent, StratumTheme.OnAccent, 0.2f))) g.FillRectangle(fill, ClientRectangle);
            var ink = Enabled ? StratumTheme.OnAccent : StratumTheme.Blend(accent, StratumTheme.OnAccent, 0.45f);
            using (var art = StratumImages.Get((Item as StratumRibbonButton)?.ImageName ?? "", 16)) g.DrawImage(art, 5, (Height - 16) / 2);
            TextRenderer.DrawText(g, Item.Text, Font, new Rectangle(25, 0, Width - 25, Height), ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) Item.Clicked();
        }
    }
}

/// <summary>The few tags a Stratumworx tip or label uses, read as plain text.</summary>
internal static class StratumHtml
{
    public static string ToPlainText(string html)
    {
        var text = System.Text.RegularExpressions.Regex.Replace(html, @"<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");
        return System.Net.WebUtility.HtmlDecode(text);
    }
}
