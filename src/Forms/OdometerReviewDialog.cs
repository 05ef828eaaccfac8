/*
 * A dialog that lists proposed odometer readings in an editable grid bound directly to the
 * caller's list. Ticking a row or editing a cell updates the Save button's count. Save checks the
 * ticked rows for months with more than one reading and closes with OK only when there are none.
 */
namespace SARSLogbook.Forms;

using System.ComponentModel;
using System.Linq;
using Stratumworx.UI;
using Stratumworx.UI.Grid;
using SARSLogbook.Logic;

/// <summary>Every odometer reading in an imported file, ticked ready to apply, but still correctable.</summary>
public sealed class OdometerReviewDialog : StratumForm
{
    private readonly List<Row> _rows;
    private IContainer? components;
    private StratumLabel _hint = null!;
    private StratumGrid _grid = null!;
    private StratumGridColumn _colImport = null!;
    private StratumGridColumn _colMonth = null!;
    private StratumGridColumn _colKm = null!;
    private StratumGridColumn _colSource = null!;
    private StratumPanel _footer = null!;
    private StratumButton _ok = null!;
    private Panel _gap = null!;
    private StratumButton _cancel = null!;

    /// <summary>
    /// The grid binds to the caller's list, not a copy, so edits change the caller's Row objects,
    /// which Rows also returns.
    /// </summary>
    public OdometerReviewDialog(List<Row> rows)
    {
        InitializeComponent();
        _rows = rows;
        _grid.DataSource = _rows;
        UpdateCount();
    }

    internal IReadOnlyList<Row> Rows => _rows;

    private void Grid_CellValueChanged(object? sender, StratumGridCellValueEventArgs e) => UpdateCount();

    private void Ok_Click(object? sender, EventArgs e)
    {
        // Closes the open cell editor first so a value still being typed reaches _rows before the
        // check.
        _grid.CloseEditor(true);
        // Only ticked rows count, so an unticked duplicate doesn't block saving.
        var duplicates = OdometerImport.DuplicateMonths(_rows.Where(r => r.Import).Select(r => (r.Month, r.Km)));
        // With no duplicates the dialog closes with OK; otherwise it stays open for correction.
        // The button carries no result of its own, since Mono closes the dialog on it before this runs.
        if (duplicates.Count == 0)
        {
            DialogResult = DialogResult.OK;
            return;
        }
        // Two duplicate months give "A, B have more than one reading ticked…"; one gives "has".
        StratumMessageBox.Show(this, string.Join(", ", duplicates.Select(LogbookMonth.SheetNameFor)) + " " + (duplicates.Count == 1 ? "has" : "have") +
            " more than one reading ticked. Tick one reading for each month.", "SARS Logbook", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void UpdateCount()
    {
        // With 12 rows and 3 unticked this reads "Save 9 of 12 readings", and saving is disabled
        // when nothing is ticked.
        var kept = _rows.Count(r => r.Import);
        _ok.Text = $"Save {kept} of {_rows.Count} readings";
        _ok.Enabled = kept > 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The grid is added before the footer and hint, so it fills the space the top and bottom docks
    /// leave.
    /// </summary>
    private void InitializeComponent()
    {
        _hint = new StratumLabel();
        _grid = new StratumGrid();
        _colImport = new StratumGridColumn();
        _colMonth = new StratumGridColumn();
        _colKm = new StratumGridColumn();
        _colSource = new StratumGridColumn();
        _footer = new StratumPanel();
        _ok = new StratumButton();
        _gap = new Panel();
        _cancel = new StratumButton();

        _footer.SuspendLayout();
        SuspendLayout();

        _hint.Dock = DockStyle.Top;
        _hint.Location = new Point(0, 0);
        _hint.Name = "_hint";
        _hint.Padding = new Padding(10, 10, 10, 0);
        _hint.Size = new Size(620, 44);
        _hint.TabIndex = 2;
        _hint.Text = "Each reading becomes its month's opening kilometres; the next month's reading is its closing. "
          + "Untick a row to leave it out, or correct it first.";

        _grid.AllowColumnMoving = false;
        _grid.AllowGrouping = false;
        _grid.Columns.AddRange(new StratumGridColumn[] { _colImport, _colMonth, _colKm, _colSource });
        _grid.Dock = DockStyle.Fill;
        _grid.Editable = true;
        _grid.Location = new Point(0, 44);
        _grid.Name = "_grid";
        _grid.Size = new Size(620, 430);
        _grid.TabIndex = 0;
        _grid.CellValueChanged += Grid_CellValueChanged;

        _colImport.FieldName = "Import";

        _colMonth.FieldName = "Month";
        _colMonth.FormatString = "yyyy/MM";

        _colKm.DecimalPlaces = 1;
        _colKm.FieldName = "Km";
        _colKm.FormatString = "n0";

        _colSource.AllowEdit = false;
        _colSource.FieldName = "Source";

        _footer.Controls.Add(_ok);
        _footer.Controls.Add(_gap);
        _footer.Controls.Add(_cancel);
        _footer.Dock = DockStyle.Bottom;
        _footer.Location = new Point(0, 474);
        _footer.Name = "_footer";
        _footer.Padding = new Padding(10, 9, 10, 9);
        _footer.Size = new Size(620, 46);
        _footer.TabIndex = 1;

        _ok.Dock = DockStyle.Right;
        _ok.Location = new Point(342, 9);
        _ok.Name = "_ok";
        _ok.Size = new Size(170, 28);
        _ok.TabIndex = 0;
        _ok.Text = "Save";
        _ok.Click += Ok_Click;

        _gap.Dock = DockStyle.Right;
        _gap.Location = new Point(512, 9);
        _gap.Name = "_gap";
        _gap.Size = new Size(8, 28);
        _gap.TabIndex = 1;

        _cancel.DialogResult = DialogResult.Cancel;
        _cancel.Dock = DockStyle.Right;
        _cancel.Location = new Point(520, 9);
        _cancel.Name = "_cancel";
        _cancel.Size = new Size(90, 28);
        _cancel.TabIndex = 2;
        _cancel.Text = "Cancel";

        AcceptButton = _ok;
        AutoScaleDimensions = new SizeF(6F, 13F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = _cancel;
        ClientSize = new Size(620, 520);
        Controls.Add(_grid);
        Controls.Add(_footer);
        Controls.Add(_hint);
        MinimizeBox = false;
        MinimumSize = new Size(480, 360);
        Name = "OdometerReviewDialog";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Odometer readings to import";
        _footer.ResumeLayout(false);
        ResumeLayout(false);
    }

    /// <summary>One proposed opening or closing reading.</summary>
    public sealed class Row
    {
        /// <summary>
        /// Defaults to true, so every reading starts ticked.
        /// </summary>
        public bool Import { get; set; } = true;

        [DisplayName("Month")]
        public DateTime Month { get; set; }

        [DisplayName("Odometer (km)")]
        public decimal Km { get; set; }

        [DisplayName("Found in")]
        public string Source { get; set; } = string.Empty;
    }
}
