using System.Data;
using SARSLogbook.Sheets;
using Stratumworx.UI;
using Stratumworx.UI.Grid;

namespace SARSLogbook.Forms;

/// <summary>Reads a spreadsheet and asks the owner to point at the date column and the odometer one</summary>
/// <remarks>A spreadsheet lays itself out however its owner chose: dates in one column, totals in another, a summary table above, a note below. Which is which is not something its file format records. This lists every table in the workbook, shows the first few rows of one, and lets the columns be chosen before anything is read. What is read is then shown month by month before it is saved, because a wrong guess here is easy to make and invisible once written.</remarks>
public sealed class ImportMappingDialog : StratumForm
{
    private readonly List<ImportTable> _tables;
    private readonly StratumCombo _table;
    private readonly StratumCombo _date;
    private readonly StratumCombo _reading;
    private readonly StratumGrid _rows;
    private readonly StratumLabel _summary;
    private readonly StratumButton _ok;
    private readonly StratumButton _cancel;
    /// <summary>
    /// Set while ShowTable rebuilds the column boxes. Clearing them and setting their indices
    /// raises SelectedIndexChanged, and Count would otherwise run on half-changed columns.
    /// </summary>
    private bool _filling;

    /// <summary>An import mapping dialog</summary>
    public ImportMappingDialog(string file, List<ImportTable> tables)
    {
        _tables = tables;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        Text = "Import odometer readings from " + Path.GetFileName(file);
        Width = 840;
        Height = 620;

        _table = new StratumCombo { Dock = DockStyle.Fill };
        foreach (ImportTable t in tables) _table.Items.Add(t.Source);
        _table.SelectedIndexChanged += (s, e) => ShowTable();

        _date = new StratumCombo { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        _reading = new StratumCombo { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        _date.SelectedIndexChanged += (s, e) => Count();
        _reading.SelectedIndexChanged += (s, e) => Count();

        TableLayoutPanel line = new() { Dock = DockStyle.Top, Height = 40, ColumnCount = 6 };
        // Percent widths are scaled to their 150 total, so each caption gets about 9% and each box
        // about 24%.
        for (int i = 0; i < 6; i++) line.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, i % 2 == 0 ? 14 : 36));
        line.Controls.Add(Caption("Table"), 0, 0);
        line.Controls.Add(_table, 1, 0);
        line.Controls.Add(Caption("Dates"), 2, 0);
        line.Controls.Add(_date, 3, 0);
        line.Controls.Add(Caption("Readings"), 4, 0);
        line.Controls.Add(_reading, 5, 0);

        _rows = new StratumGrid { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
        _rows.RowHeadersVisible = false;

        Panel top = new() { Dock = DockStyle.Top, Height = 74, Padding = new Padding(10) };
        _summary = new StratumLabel { Dock = DockStyle.Top, Height = 38, AutoSize = false, Padding = new Padding(2, 8, 2, 0) };
        _ok = new StratumButton { Text = "Check", Dock = DockStyle.Right, Width = 140, Enabled = false,
            FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
        _cancel = new StratumButton { Text = "Cancel", Dock = DockStyle.Left, Width = 120,
            FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
        top.Controls.Add(_summary);
        top.Controls.Add(_ok);
        top.Controls.Add(_cancel);

        Panel fill = new() { Dock = DockStyle.Fill };
        fill.Controls.Add(_rows);
        // Docking runs from the last control added, so the column line takes the top strip and the
        // grid fills the rest. The same order puts the button panel above the fill panel.
        fill.Controls.Add(line);
        Controls.Add(fill);
        Controls.Add(top);
        AcceptButton = _ok;
        CancelButton = _cancel;

        // Table indexes _tables, so with no tables nothing may ask for one.
        if (tables.Count > 0) ShowTable();
    }

    /// <summary>The readings the chosen columns hold</summary>
    public List<WorkbookImport.Reading> Readings { get; private set; } = [];

    /// <summary>A caption beside a box</summary>
    private static StratumLabel Caption(string text) =>
        new() { Text = text, AutoSize = true, Padding = new Padding(8, 5, 4, 0) };

    /// <summary>The table on screen</summary>
    private ImportTable Table => _tables[Math.Max(0, _table.SelectedIndex)];

    /// <summary>Puts the chosen table's first rows on screen and guesses both columns</summary>
    private void ShowTable()
    {
        _filling = true;
        try
        {
            ImportTable table = Table;
            _date.Items.Clear();
            _reading.Items.Clear();
            for (int c = 0; c < table.Columns; c++)
            {
                _date.Items.Add(table.ColumnName(c));
                _reading.Items.Add(table.ColumnName(c));
            }
            (int date, int reading) = table.Guess();
            _date.SelectedIndex = date;
            _reading.SelectedIndex = reading;

            DataTable shown = new();
            for (int c = 0; c < table.Columns; c++) shown.Columns.Add(table.ColumnName(c));
            // Only the first 30 rows are previewed. Readings are taken from every row.
            for (int r = 0; r < Math.Min(30, table.Rows.Count); r++)
                shown.Rows.Add([.. Enumerable.Range(0, table.Columns).Select(c => Show(table.Cell(r, c)))]);
            _rows.DataSource = shown;
        }
        finally
        {
            _filling = false;
        }
        // Runs once, after the flag is cleared, with both new columns chosen.
        Count();
    }

    /// <summary>What is on screen for one cell</summary>
    private static string Show(object value) =>
        value switch
        {
            null => "",
            double v when ImportTable.AsDate(v) is DateTime d && v % 1 == 0 && v > 30_000 => $"{d:yyyy-MM-dd} ({v})",
            double v => v.ToString("#,##0.##"),
            _ => value.ToString() ?? ""
        };

    /// <summary>How many readings the chosen columns hold, and of how many months</summary>
    private void Count()
    {
        if (_filling) return;
        Readings = Table.Readings(_date.SelectedIndex, _reading.SelectedIndex);
        int months = Readings.Select(r => r.Month).Distinct().Count();
        // Min and Max are reached only when Readings is not empty, because they throw on an empty
        // list.
        _summary.Text = _date.SelectedIndex < 0 || _reading.SelectedIndex < 0
            ? "Choose the column with the dates and the one with the odometer readings."
            : Readings.Count == 0
                ? "No row has a date in the one column and a reading in the other."
                : $"{Readings.Count} readings over {months} month{(months == 1 ? "" : "s")}, {Readings.Min(r => r.Month):MMM yyyy} to {Readings.Max(r => r.Month):MMM yyyy}. Each is shown again to check before any is saved.";
        _ok.Text = $"Check {Readings.Count} reading{(Readings.Count == 1 ? "" : "s")}";
        // Kept disabled with nothing read, so neither a click nor Enter can accept an empty
        // import.
        _ok.Enabled = Readings.Count > 0;
    }

    /// <summary>Chooses which column holds what, without a click per column</summary>
    internal void Choose(int date, int reading)
    {
        // Each assignment runs Count. The summary matches the chosen pair only after the second.
        _date.SelectedIndex = date;
        _reading.SelectedIndex = reading;
    }

    /// <summary>The date and reading columns as chosen</summary>
    internal (int Date, int Reading) Chosen => (_date.SelectedIndex, _reading.SelectedIndex);

    /// <summary>What the check button says</summary>
    internal string OkText => _ok.Text;
}
