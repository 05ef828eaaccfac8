// Stands in for Stratumworx.UI: the ribbon window and its File page (the backstage).
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

/// <summary>A window with a ribbon across its top and a File page over the whole of it.</summary>
public class StratumRibbonForm : StratumForm
{
    public StratumRibbonForm()
    {
        Ribbon = new StratumRibbon { Chrome = true };
        Backstage = new StratumBackstage { Visible = false };
        Controls.Add(Ribbon);
        Controls.Add(Backstage);
        Ribbon.FileClicked += (_, _) => Backstage.Open();
    }

    public StratumRibbon Ribbon { get; }
    public StratumBackstage Backstage { get; }

    public void AddQuickAccess(StratumRibbonButton button) => Ribbon.QuickAccessItems.Add(button);

    /// <summary>Opens the File page on a page, given or found by its title, its content kept <paramref name="left"/> and <paramref name="right"/> pixels further from the sides.</summary>
    public void OpenBackstage(string pageName, StratumBackstagePage? page, int left = 0, int right = 0) =>
        Backstage.Open(page ?? Backstage.Pages.FirstOrDefault(p => p.Title == pageName), new Padding(left, 0, right, 0));

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // The File page is not docked: it covers the ribbon and the status bar too.
        if (Backstage.Visible) Backstage.Bounds = ClientRectangle;
    }

    /// <summary>The title is shown in the ribbon's top row.</summary>
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Ribbon.Invalidate();
    }

    protected override void OnDeactivate(EventArgs e)
    {
        Ribbon.KeyTipsShown = false;
        base.OnDeactivate(e);
    }

    /// <summary>Escape leaves the File page; Alt alone puts up the ribbon's key tips, and while they are up the next key goes to them.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (Backstage.IsOpen)
        {
            if (keyData != Keys.Escape) return base.ProcessCmdKey(ref msg, keyData);
            Backstage.Close();
            return true;
        }
        if (Ribbon.KeyTipsShown) Ribbon.PressKeyTip(keyData);
        else if (keyData == (Keys.Menu | Keys.Alt) && Ribbon.Enabled) Ribbon.KeyTipsShown = true;
        else return base.ProcessCmdKey(ref msg, keyData);
        return true;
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

/// <summary>The File page: the whole window, its pages and commands down an accent-coloured column on the left, the page chosen on the right.</summary>
public class StratumBackstage : Control
{
    private readonly Menu _menu;
    private readonly Panel _page = new() { Dock = DockStyle.Fill, BackColor = StratumTheme.WindowBack };
    private readonly Panel _content = new() { Dock = DockStyle.Fill };
    private readonly Label _title = new() { Dock = DockStyle.Top, Height = 56, TextAlign = ContentAlignment.BottomLeft, UseMnemonic = false };
    private readonly Label _description = new() { Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    private readonly List<object> _entries = [];
    private readonly Dictionary<StratumBackstageItem, (Action<StratumBackstageItem> Click, Action<StratumBackstageItem>? State)> _commands = [];

    public StratumBackstage()
    {
        _menu = new Menu(this) { Dock = DockStyle.Left, Width = 210 };
        _title.Font = new Font(Font.FontFamily, 20f);
        _page.Controls.Add(_content);
        _page.Controls.Add(_description);
        _page.Controls.Add(_title);
        Controls.Add(_page);
        Controls.Add(_menu);
    }

    public List<StratumBackstagePage> Pages { get; } = [];
    public StratumBackstagePage? SelectedPage { get; private set; }
    public bool IsOpen { get; private set; }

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

    /// <summary>Opens on the first page, the start page.</summary>
    public void Open() => Open(Pages.FirstOrDefault());

    public void Open(StratumBackstagePage? page) => Open(page, Padding.Empty);

    internal void Open(StratumBackstagePage? page, Padding margins)
    {
        SelectedPage = page;
        foreach (var (item, (_, state)) in _commands) state?.Invoke(item);
        _content.Controls.Clear();
        if (page != null)
        {
            // A page off the screen missed any change of theme.
            StratumTheme.Recolour(page.Content);
            _content.Controls.Add(page.Content);
        }
        _title.Text = page?.Title ?? "";
        _description.Text = page?.Description ?? "";
        _description.Visible = _description.Text.Length > 0;
        _page.Padding = new Padding(36 + margins.Left, 4, 36 + margins.Right, 16);
        if (Parent != null) Bounds = Parent.ClientRectangle;
        Visible = true;
        BringToFront();
        _menu.Invalidate();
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

    private void Run(object? entry)
    {
        if (entry is null) Close();
        else if (entry is StratumBackstagePage page) Open(page);
        else if (entry is StratumBackstageItem item)
        {
            // The state is read again first: the command it stands for may have been greyed since the page opened.
            _commands[item].State?.Invoke(item);
            _menu.Invalidate();
            if (!item.Enabled) return;
            Close();
            _commands[item].Click(item);
        }
    }

    /// <summary>The column on the left: a way back, then the pages and commands, a line before each that begins a group.</summary>
    private sealed class Menu : Control
    {
        private readonly StratumBackstage _stage;
        private int _hot = -1;

        public Menu(StratumBackstage stage)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            _stage = stage;
        }

        private static bool Begins(object? entry) => entry is StratumBackstagePage { BeginGroup: true } or StratumBackstageItem { BeginGroup: true };

        private List<(Rectangle Bounds, object? Entry)> Rows() => StratumTheme.Stack(Width, 8,
            new (object?, int, int)[] { (null, 0, 56) }.Concat(_stage._entries.Select(e => (e, Begins(e) ? 13 : 0, StratumTheme.Spaced(36)))));

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var accent = StratumTheme.Accent;
            var ink = StratumTheme.OnAccent;
            using (var back = new SolidBrush(accent)) g.FillRectangle(back, ClientRectangle);
            var rows = Rows();
            for (var i = 0; i < rows.Count; i++)
            {
                var (r, entry) = rows[i];
                var lit = entry is not null && entry == _stage.SelectedPage ? 0.3f : i == _hot ? 0.15f : 0f;
                if (lit > 0) using (var fill = new SolidBrush(StratumTheme.Blend(accent, Color.Black, lit))) g.FillRectangle(fill, r);
                if (Begins(entry)) using (var pen = new Pen(StratumTheme.Blend(accent, ink, 0.4f))) g.DrawLine(pen, 20, r.Y - 7, Width - 20, r.Y - 7);
                var text = new Rectangle(48, r.Y, Width - 56, r.Height);
                const TextFormatFlags Flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
                switch (entry)
                {
                    case null:
                        using (var pen = new Pen(ink, 1.5f)) g.DrawEllipse(pen, 18, r.Y + 8, 26, 26);
                        TextRenderer.DrawText(g, "←", Font, new Rectangle(18, r.Y + 8, 27, 26), ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                        break;
                    case StratumBackstagePage page:
                        if (page.Icon is not null) g.DrawImage(page.Icon, 22, r.Y + (r.Height - page.Icon.Height) / 2);
                        TextRenderer.DrawText(g, page.Title, Font, text, ink, Flags);
                        break;
                    case StratumBackstageItem item:
                        using (var font = new Font(Font, item.Enabled ? FontStyle.Bold : FontStyle.Regular))
                            TextRenderer.DrawText(g, item.Text, font, text, item.Enabled ? ink : StratumTheme.Blend(accent, ink, 0.45f), Flags);
                        break;
                }
            }
        }

        private int RowAt(Point point) => Rows().FindIndex(r => r.Bounds.Contains(point));

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var hot = RowAt(e.Location);
            if (hot != _hot) { _hot = hot; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = -1; Invalidate(); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && RowAt(e.Location) is var i and >= 0) _stage.Run(Rows()[i].Entry);
        }
    }
}
