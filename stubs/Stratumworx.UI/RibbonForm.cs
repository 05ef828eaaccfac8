// Stands in for Stratumworx.UI: the ribbon window and its File page (the backstage).
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

/// <summary>A window with a ribbon across its top and a File page over the rest.</summary>
public class StratumRibbonForm : StratumForm
{
    public StratumRibbonForm()
    {
        Ribbon = new StratumRibbon();
        Backstage = new StratumBackstage { Visible = false };
        Controls.Add(Ribbon);
        Controls.Add(Backstage);
        Ribbon.FileClicked += (_, _) => Backstage.Open();
    }

    public StratumRibbon Ribbon { get; }
    public StratumBackstage Backstage { get; }

    public void AddQuickAccess(StratumRibbonButton button) => Ribbon.QuickAccessItems.Add(button);

    /// <summary>Opens the File page on a page, given or found by its title, its content kept <paramref name="left"/> and <paramref name="right"/> pixels from the sides.</summary>
    public void OpenBackstage(string pageName, StratumBackstagePage? page, int left = 0, int right = 0)
    {
        Backstage.Open(page ?? Backstage.Pages.FirstOrDefault(p => p.Title == pageName));
        Backstage.ContentPadding = new Padding(left, 0, right, 0);
    }
}

/// <summary>One page of the File page: its title on the left, its content on the right.</summary>
public class StratumBackstagePage
{
    internal StratumBackstagePage(string title, Control content, Image? icon) { Title = title; Content = content; Icon = icon; }
    public string Title { get; }
    public Control Content { get; }
    public Image? Icon { get; }
    public string Description { get; set; } = "";
    public bool BeginGroup { get; set; }
}

/// <summary>One command on the File page's left.</summary>
public class StratumBackstageItem
{
    internal StratumBackstageItem(string text) => Text = text;
    public string Text { get; }
    public bool Enabled { get; set; } = true;
    public bool BeginGroup { get; set; }
}

/// <summary>The File page: a full-window page with its pages and commands down the left.</summary>
public class StratumBackstage : Control
{
    private readonly FlowLayoutPanel _left = new() { Dock = DockStyle.Left, Width = 200, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private readonly Panel _content = new() { Dock = DockStyle.Fill };
    private readonly Label _description = new() { Dock = DockStyle.Top, Height = 40 };
    private readonly List<object> _entries = [];
    private readonly Dictionary<StratumBackstageItem, (Action<StratumBackstageItem> Click, Action<StratumBackstageItem>? State)> _commands = [];

    public StratumBackstage()
    {
        Dock = DockStyle.Fill;
        _content.Controls.Add(_description);
        Controls.Add(_content);
        Controls.Add(_left);
    }

    public List<StratumBackstagePage> Pages { get; } = [];
    public StratumBackstagePage? SelectedPage { get; private set; }
    public bool IsOpen { get; private set; }
    public Padding ContentPadding { get => _content.Padding; set => _content.Padding = value; }

    public event EventHandler? OpenChanged;

    public StratumBackstagePage AddPage(string title, Control content, Image? icon)
    {
        var page = new StratumBackstagePage(title, content, icon);
        content.Dock = DockStyle.Fill;
        Pages.Add(page);
        _entries.Add(page);
        return page;
    }

    /// <summary>A command; <paramref name="bold"/> sets its state each time the page opens, and it shows bold while enabled.</summary>
    public StratumBackstageItem AddButton(string text, Action<StratumBackstageItem> click, Action<StratumBackstageItem>? bold = null, bool beginGroup = false)
    {
        var item = new StratumBackstageItem(text) { BeginGroup = beginGroup };
        _commands[item] = (click, bold);
        _entries.Add(item);
        return item;
    }

    public void Open() => Open(SelectedPage ?? Pages.FirstOrDefault());

    public void Open(StratumBackstagePage? page)
    {
        SelectedPage = page;
        foreach (var (item, (_, state)) in _commands) state?.Invoke(item);
        BuildLeft();
        _content.Controls.Clear();
        if (page != null) { _content.Controls.Add(page.Content); _description.Text = page.Description; }
        _content.Controls.Add(_description);
        Visible = true;
        BringToFront();
        if (IsOpen) return;
        IsOpen = true;
        OpenChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        Visible = false;
        OpenChanged?.Invoke(this, EventArgs.Empty);
    }

    private void BuildLeft()
    {
        _left.Controls.Clear();
        var back = new Button { Text = "← Back", Width = 190, FlatStyle = FlatStyle.Flat };
        back.Click += (_, _) => Close();
        _left.Controls.Add(back);
        foreach (var entry in _entries)
        {
            var button = new Button { Width = 190, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft };
            if (entry is StratumBackstagePage page)
            {
                button.Text = page.Title;
                button.Image = page.Icon;
                button.TextImageRelation = TextImageRelation.ImageBeforeText;
                button.Margin = new Padding(3, page.BeginGroup ? 12 : 3, 3, 3);
                button.FlatAppearance.BorderSize = page == SelectedPage ? 1 : 0;
                button.Click += (_, _) => Open(page);
            }
            else if (entry is StratumBackstageItem item)
            {
                button.Text = item.Text;
                button.Enabled = item.Enabled;
                button.Font = new Font(Font, item.Enabled ? FontStyle.Bold : FontStyle.Regular);
                button.Margin = new Padding(3, item.BeginGroup ? 12 : 3, 3, 3);
                button.FlatAppearance.BorderSize = 0;
                button.Click += (_, _) => _commands[item].Click(item);
            }
            _left.Controls.Add(button);
        }
    }
}
