// Stands in for Stratumworx.UI: the small controls, each a Windows Forms control underneath.
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

public class StratumForm : Form
{
    public StratumForm()
    {
        BackColor = StratumTheme.WindowBack;
        ForeColor = StratumTheme.WindowText;
    }

    /// <summary>The window takes the theme's colours; maximised, it fills its screen's working area even where no window manager does that for it.</summary>
    protected override void OnLoad(EventArgs e)
    {
        StratumTheme.Recolour(this);
        if (WindowState == FormWindowState.Maximized) Bounds = Screen.FromRectangle(Bounds).WorkingArea;
        base.OnLoad(e);
    }

    /// <summary>A length in pixels at 96 dpi, on this screen; Mono's forms lack the framework's own.</summary>
    public new int LogicalToDeviceUnits(int value)
    {
        using var screen = Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(value * screen.DpiX / 96f);
    }
}

public class StratumLabel : Label
{
    private string _text = "";
    private bool _allowHtml;

    /// <summary>The text reads its tags (&lt;b&gt;, &lt;br&gt;, links) as plain text.</summary>
    public bool AllowHtml { get => _allowHtml; set { _allowHtml = value; Text = _text; } }
    public bool WordWrap { get => !AutoEllipsis; set => AutoEllipsis = !value; }

    /// <summary>The text shown: with HTML allowed, what its tags leave.</summary>
    public override string Text
    {
        get => base.Text;
        set { _text = value ?? ""; base.Text = _allowHtml ? StratumHtml.ToPlainText(_text) : _text; }
    }
}

public class StratumButton : Button
{
    private bool _default;

    public string ImageName { get; set; } = "";
    /// <summary>Drawn as the button Enter presses.</summary>
    public bool Default { get => _default; set { _default = value; NotifyDefault(value); } }
}

public class StratumSpin : NumericUpDown
{
    private string _unit = "";

    /// <summary>Shown after the number, as "12.5 km".</summary>
    public string Unit { get => _unit; set { _unit = value ?? ""; UpdateEditText(); } }

    private bool _updating;

    protected override void UpdateEditText()
    {
        // Mono's box asks for the text again while it is being set.
        if (_updating) return;
        _updating = true;
        // The text set here is no typing of the user's, which Value would read back over a new value.
        try { Text = Value.ToString("N" + DecimalPlaces, System.Globalization.CultureInfo.CurrentCulture) + (_unit.Length > 0 ? " " + _unit : ""); UserEdit = false; }
        finally { _updating = false; }
    }

    /// <summary>Reads back only what the user typed: Mono also asks while the value is being set, when the text is still the old one.</summary>
    protected override void ValidateEditText()
    {
        if (UserEdit)
        {
            UserEdit = false;
            var typed = _unit.Length > 0 ? Text.Replace(_unit, "").Trim() : Text;
            if (decimal.TryParse(typed, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var value))
                Value = Math.Max(Minimum, Math.Min(Maximum, value));
        }
        UpdateEditText();
    }
}

public class StratumCheck : CheckBox { }

/// <summary>A text box that shows its cue text while empty.</summary>
public class StratumCueTextBox : TextBox
{
    private readonly Label _cue = new() { AutoSize = false, Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };

    public StratumCueTextBox()
    {
        _cue.Click += (_, _) => Focus();
        Controls.Add(_cue);
        TextChanged += (_, _) => _cue.Visible = Text.Length == 0;
    }

    public string PlaceholderText { get => _cue.Text; set => _cue.Text = value; }
}

public class StratumTextBox : UserControl
{
    public StratumTextBox()
    {
        Inner = new StratumCueTextBox { Dock = DockStyle.Fill };
        Controls.Add(Inner);
        Height = Inner.PreferredHeight;
    }

    public StratumCueTextBox Inner { get; }

    [System.ComponentModel.Browsable(true)]
    public override string Text { get => Inner.Text; set => Inner.Text = value ?? ""; }
}

public class StratumCombo : ComboBox
{
    // A binding context of its own fills the list from DataSource at once, before the combo is on a shown form.
    public StratumCombo() => BindingContext = new BindingContext();
}

public class StratumList : ListBox
{
    public int ItemCount => Items.Count;
}

/// <summary>A row of choices, one of which is picked.</summary>
public class StratumRadioGroup : UserControl
{
    private readonly TableLayoutPanel _table = new() { Dock = DockStyle.Fill };
    private readonly List<RadioButton> _buttons = [];
    private int _columns = 1;

    public StratumRadioGroup() => Controls.Add(_table);

    public int Columns { get => _columns; set { _columns = Math.Max(1, value); Arrange(); } }

    public int SelectedIndex
    {
        get => _buttons.FindIndex(b => b.Checked);
        set
        {
            if (value == SelectedIndex) return;
            for (var i = 0; i < _buttons.Count; i++) _buttons[i].Checked = i == value;
        }
    }

    public event EventHandler? SelectedIndexChanged;

    public void SetItems(string[] items)
    {
        _buttons.Clear();
        foreach (var text in items)
        {
            var button = new RadioButton { Text = text, AutoSize = true };
            button.CheckedChanged += (_, _) => { if (button.Checked) SelectedIndexChanged?.Invoke(this, EventArgs.Empty); };
            _buttons.Add(button);
        }
        Arrange();
    }

    private void Arrange()
    {
        _table.Controls.Clear();
        _table.ColumnStyles.Clear();
        _table.ColumnCount = _columns;
        for (var c = 0; c < _columns; c++) _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / _columns));
        for (var i = 0; i < _buttons.Count; i++) _table.Controls.Add(_buttons[i], i % _columns, i / _columns);
    }
}

/// <summary>A spacer on a tool bar: with the class "right", the buttons after it sit at the right.</summary>
public class StratumToolBarButton : Control
{
    public string CssClass { get; set; } = "";
}

/// <summary>A bar of buttons along a window's edge.</summary>
public class StratumToolBar : Panel
{
    private readonly FlowLayoutPanel _left = new() { Dock = DockStyle.Fill, WrapContents = false };
    private readonly FlowLayoutPanel _right = new() { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };

    public StratumToolBar()
    {
        Height = 40;
        Padding = new Padding(6);
        Controls.Add(_left);
        Controls.Add(_right);
    }

    public bool Floating { get; set; }

    public void AddButtons(params Control[] buttons)
    {
        var target = _left;
        foreach (var button in buttons)
        {
            if (button is StratumToolBarButton { CssClass: "right" }) { target = _right; continue; }
            target.Controls.Add(button);
        }
    }
}
