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

/// <summary>Anything a ribbon group, the quick access bar or the title bar holds.</summary>
public abstract class StratumRibbonItem
{
    private readonly List<Control> _views = [];
    private string _text = "";
    private bool _enabled = true;
    private string? _toolTip;

    internal StratumRibbon? Ribbon { get; set; }

    public string Text { get => _text; set { _text = value ?? ""; Refresh(); } }
    public bool Enabled { get => _enabled; set { _enabled = value; Refresh(); } }
    /// <summary>The tip, in the ribbon's HTML when it allows it.</summary>
    public string? ToolTip { get => _toolTip; set { _toolTip = value; Refresh(); } }

    /// <summary>A control showing the item; small on the quick access and title bars.</summary>
    internal Control CreateView(bool small)
    {
        var view = Build(small);
        _views.Add(view);
        view.Disposed += (_, _) => _views.Remove(view);
        Update(view);
        return view;
    }

    internal abstract Control Build(bool small);

    internal virtual void Update(Control view)
    {
        view.Text = Text;
        view.Enabled = Enabled;
        Ribbon?.SetTip(view, ToolTip);
    }

    protected void Refresh() { foreach (var view in _views.ToList()) Update(view); }
}

public class StratumRibbonButton : StratumRibbonItem
{
    private bool _checked;

    public StratumRibbonButton() { }
    public StratumRibbonButton(string text) => Text = text;

    public string ImageName { get; set; } = "";
    public bool Large { get; set; } = true;
    public StratumBadge Badge { get; set; }
    public bool QuickAccessBeginGroup { get; set; }
    public bool Checked { get => _checked; set { _checked = value; Refresh(); } }

    public event EventHandler? Click;

    /// <summary>Clicks the button as the user would: nothing happens while it is greyed.</summary>
    public void PerformClick()
    {
        if (Enabled) Click?.Invoke(this, EventArgs.Empty);
    }

    internal override Control Build(bool small)
    {
        var button = new Button
        {
            AutoSize = true, FlatStyle = FlatStyle.Flat, Margin = new Padding(1),
            Image = StratumImages.Get(ImageName, small || !Large ? 16 : 32),
            TextImageRelation = small || !Large ? TextImageRelation.ImageBeforeText : TextImageRelation.ImageAboveText,
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => PerformClick();
        return button;
    }

    internal override void Update(Control view)
    {
        base.Update(view);
        if (view is Button b)
        {
            b.FlatAppearance.BorderSize = Checked ? 1 : 0;
            b.BackColor = Checked ? StratumTheme.Accent : Color.Transparent;
        }
    }
}

public class StratumRibbonToggle : StratumRibbonItem
{
    private bool _checked;

    public bool Checked
    {
        get => _checked;
        set { if (_checked == value) return; _checked = value; Refresh(); CheckedChanged?.Invoke(this, EventArgs.Empty); }
    }

    public event EventHandler? CheckedChanged;

    internal override Control Build(bool small)
    {
        var box = new CheckBox { AutoSize = true, Margin = new Padding(4, 3, 4, 3) };
        box.CheckedChanged += (_, _) => Checked = box.Checked;
        return box;
    }

    internal override void Update(Control view)
    {
        base.Update(view);
        if (view is CheckBox box) box.Checked = Checked;
    }
}

public class StratumRibbonText : StratumRibbonItem
{
    private Color? _foreColor;

    public bool Bold { get; set; }
    public Color? ForeColor { get => _foreColor; set { _foreColor = value; Refresh(); } }

    internal override Control Build(bool small) => new Label
    {
        AutoSize = true, Margin = new Padding(4, 3, 4, 3),
        Font = Bold ? new Font(Control.DefaultFont, FontStyle.Bold) : Control.DefaultFont,
    };

    internal override void Update(Control view)
    {
        base.Update(view);
        view.ForeColor = ForeColor ?? StratumTheme.WindowText;
    }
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

    public StratumRibbonPage() => Groups = new StratumCollection<StratumRibbonGroup>(() => Ribbon?.Rebuild());

    internal StratumRibbon? Ribbon { get; set; }

    public string Text { get => _text; set { _text = value; Ribbon?.Rebuild(); } }
    /// <summary>A contextual page's colour; empty for an ordinary page.</summary>
    public Color ContextColor { get; set; }
    public bool Visible { get => _visible; set { if (_visible == value) return; _visible = value; Ribbon?.Rebuild(); } }
    public StratumCollection<StratumRibbonGroup> Groups { get; }

    public StratumRibbonGroup AddGroup(string text)
    {
        var group = new StratumRibbonGroup { Text = text };
        Groups.Add(group);
        return group;
    }
}

/// <summary>The band across the top: the quick access bar, the tabs of the pages, and the page shown.</summary>
public class StratumRibbon : Control
{
    private readonly FlowLayoutPanel _quick = new() { Dock = DockStyle.Fill, WrapContents = false, Height = 26 };
    private readonly FlowLayoutPanel _titleBar = new() { Dock = DockStyle.Right, WrapContents = false, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
    private readonly FlowLayoutPanel _tabs = new() { Dock = DockStyle.Top, WrapContents = false, Height = 28 };
    private readonly FlowLayoutPanel _body = new() { Dock = DockStyle.Fill, WrapContents = false };
    private readonly ToolTip _tip = new() { ShowAlways = true };
    private StratumRibbonPage? _selected;

    public StratumRibbon()
    {
        Dock = DockStyle.Top;
        Height = 150;
        Pages = new StratumCollection<StratumRibbonPage>(Rebuild);
        QuickAccessItems = new StratumCollection<StratumRibbonItem>(RebuildBars);
        TitleBarItems = new StratumCollection<StratumRibbonItem>(RebuildBars);
        var top = new Panel { Dock = DockStyle.Top, Height = 28 };
        top.Controls.Add(_quick);
        top.Controls.Add(_titleBar);
        Controls.Add(_body);
        Controls.Add(_tabs);
        Controls.Add(top);
    }

    public StratumCollection<StratumRibbonPage> Pages { get; }
    public StratumCollection<StratumRibbonItem> QuickAccessItems { get; }
    public StratumCollection<StratumRibbonItem> TitleBarItems { get; }
    public bool AllowHtmlToolTips { get; set; }
    /// <summary>True while the key tips are up, so Ctrl goes to the ribbon.</summary>
    public bool KeyTipsShown { get; private set; }

    /// <summary>The File tab was clicked.</summary>
    public event EventHandler? FileClicked;

    public StratumRibbonPage? SelectedPage
    {
        get => _selected;
        set { _selected = value; Rebuild(); }
    }

    internal void SetTip(Control view, string? tip) =>
        _tip.SetToolTip(view, tip is null ? null : AllowHtmlToolTips ? StratumHtml.ToPlainText(tip) : tip);

    internal void Rebuild()
    {
        foreach (var page in Pages) { page.Ribbon = this; foreach (var g in page.Groups) { g.Page = page; foreach (var i in g.Items) i.Ribbon = this; } }
        if (_selected is null || !Pages.Contains(_selected) || !_selected.Visible)
            _selected = Pages.FirstOrDefault(p => p.Visible);
        SuspendLayout();
        _tabs.Controls.Clear();
        var file = new Button { Text = "File", AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = StratumTheme.Accent, ForeColor = Color.White };
        file.Click += (_, _) => FileClicked?.Invoke(this, EventArgs.Empty);
        _tabs.Controls.Add(file);
        foreach (var page in Pages.Where(p => p.Visible))
        {
            var tab = new Button { Text = page.Text, AutoSize = true, FlatStyle = FlatStyle.Flat };
            tab.FlatAppearance.BorderSize = page == _selected ? 1 : 0;
            if (!page.ContextColor.IsEmpty) tab.ForeColor = page.ContextColor;
            var target = page;
            tab.Click += (_, _) => SelectedPage = target;
            _tabs.Controls.Add(tab);
        }
        foreach (Control old in _body.Controls.Cast<Control>().ToList()) { _body.Controls.Remove(old); if (old is GroupBox) { old.Controls.Clear(); old.Dispose(); } }
        if (_selected is { } shown)
            foreach (var group in shown.Groups.Where(g => g.Visible))
            {
                var box = new GroupBox { Text = group.Text, AutoSize = true, Height = 90, Padding = new Padding(3) };
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, Height = 70 };
                foreach (var item in group.Items) flow.Controls.Add(ViewOf(item));
                box.Controls.Add(flow);
                _body.Controls.Add(box);
            }
        ResumeLayout();
    }

    private readonly Dictionary<StratumRibbonItem, Control> _groupViews = [];

    private Control ViewOf(StratumRibbonItem item)
    {
        item.Ribbon = this;
        if (!_groupViews.TryGetValue(item, out var view) || view.IsDisposed)
            _groupViews[item] = view = item.CreateView(small: item is StratumRibbonButton { Large: false });
        return view;
    }

    private void RebuildBars()
    {
        _quick.Controls.Clear();
        foreach (var item in QuickAccessItems) { item.Ribbon = this; _quick.Controls.Add(item.CreateView(small: true)); }
        _titleBar.Controls.Clear();
        foreach (var item in TitleBarItems) { item.Ribbon = this; _titleBar.Controls.Add(item.CreateView(small: true)); }
    }
}

/// <summary>The few tags a Stratumworx tip or label uses, read as plain text.</summary>
public static class StratumHtml
{
    public static string ToPlainText(string html)
    {
        var text = System.Text.RegularExpressions.Regex.Replace(html, @"<br\s*/?>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");
        return System.Net.WebUtility.HtmlDecode(text);
    }
}
