// Stands in for StratumReports' viewer: the pages of a document, with its own ribbon of print commands.
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using StratumReports.Layout;
using Stratumworx.UI;

namespace StratumReports.WinForms;

public class ReportViewerControl : Control
{
    private readonly PageList _pages = new() { Dock = DockStyle.Fill };

    public ReportViewerControl()
    {
        SetStyle(ControlStyles.Selectable, true);
        Ribbon = new StratumRibbon();
        var page = new StratumRibbonPage { Text = "Print" };
        var group = page.AddGroup("Print");
        group.AddButton("Print…", (_, _) => Print(), false).ImageName = "print";
        group.AddButton("PDF…", (_, _) => SavePdf(), false).ImageName = "pdf";
        Ribbon.Pages.Add(page);
        Controls.Add(_pages);
        Controls.Add(Ribbon);
        // A click on the pages keeps the keys coming here, so Escape and the scrolling keys still work.
        _pages.MouseDown += (_, _) => Focus();
    }

    public StratumRibbon Ribbon { get; }

    public RenderedDocument? Document
    {
        get => _pages.Document;
        set => _pages.Document = value;
    }

    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var by = e.KeyCode switch
        {
            Keys.Down => 40, Keys.Up => -40, Keys.PageDown => _pages.ClientSize.Height, Keys.PageUp => -_pages.ClientSize.Height,
            Keys.Home => int.MinValue / 2, Keys.End => int.MaxValue / 2, _ => 0,
        };
        if (by != 0) _pages.ScrollBy(by);
        base.OnKeyDown(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        _pages.ScrollBy(-e.Delta);
        base.OnMouseWheel(e);
    }

    /// <summary>A key pressed on the ribbon's buttons is passed on too, so Escape leaves from there as well.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (!Focused && keyData == Keys.Escape)
        {
            var e = new KeyEventArgs(keyData);
            OnKeyDown(e);
            if (e.Handled) return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Print()
    {
        if (Document is not { Pages.Count: > 0 } document) return;
        if (PrinterSettings.InstalledPrinters.Count == 0)
        {
            StratumMessageBox.Show(FindForm(), "No printer is installed. Save the pages as a PDF instead.", "Print", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var print = new PrintDocument { DocumentName = Path.GetFileNameWithoutExtension(document.FilePath) ?? "Logbook" };
        var next = 0;
        print.BeginPrint += (_, _) => next = 0;
        print.QueryPageSettings += (_, e) => e.PageSettings.Landscape = document.Pages[next].PaperSize.Width > document.Pages[next].PaperSize.Height;
        print.PrintPage += (_, e) =>
        {
            // The page image is the whole sheet of paper, margins and all.
            e.Graphics.DrawImage(document.Pages[next].Image, new Rectangle(Point.Empty, e.PageBounds.Size));
            e.HasMorePages = ++next < document.Pages.Count;
        };
        using var dialog = new PrintDialog { Document = print };
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) print.Print();
    }

    private void SavePdf()
    {
        if (Document is not { Pages.Count: > 0 } document) return;
        using var dialog = new SaveFileDialog
        {
            Title = "Save the pages as PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = Path.GetFileNameWithoutExtension(document.FilePath ?? "Logbook") + ".pdf",
            InitialDirectory = document.FilePath is { } file ? Path.GetDirectoryName(file) : null,
        };
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) Export.PdfExporter.Export(document, dialog.FileName);
    }

    /// <summary>The pages one under another, each as wide as the view allows, on a grey ground.</summary>
    private sealed class PageList : Control
    {
        private const int Gap = 16;
        // A scroll bar of its own: Mono's automatic scrolling fails on a control with no children.
        private readonly VScrollBar _bar = new() { Dock = DockStyle.Right, SmallChange = 40 };
        private RenderedDocument? _document;

        public PageList()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(128, 128, 128);
            Controls.Add(_bar);
            _bar.ValueChanged += (_, _) => Invalidate();
        }

        public RenderedDocument? Document
        {
            get => _document;
            set { _document = value; _bar.Value = 0; Fit(); }
        }

        private float WidthOf(RenderedPage page) => Math.Max(1, Math.Min(page.Image.Width / 1.5f, ClientSize.Width - _bar.Width - 2 * Gap));

        private void Fit()
        {
            var height = Gap + (_document?.Pages.Sum(p => (int)(WidthOf(p) * p.Image.Height / p.Image.Width) + Gap) ?? 0);
            _bar.LargeChange = Math.Max(1, ClientSize.Height);
            _bar.Value = Math.Min(_bar.Value, Math.Max(0, height - _bar.LargeChange));
            _bar.Maximum = Math.Max(0, height);
            Invalidate();
        }

        public void ScrollBy(int by) => _bar.Value = Math.Max(0, Math.Min(_bar.Value + by, _bar.Maximum - _bar.LargeChange));

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Fit();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var y = Gap - _bar.Value;
            var room = ClientSize.Width - _bar.Width;
            foreach (var page in _document?.Pages ?? [])
            {
                var width = WidthOf(page);
                var box = new RectangleF((room - width) / 2, y, width, width * page.Image.Height / page.Image.Width);
                if (box.Bottom > 0 && box.Top < ClientSize.Height)
                {
                    e.Graphics.FillRectangle(Brushes.DimGray, box.X + 3, box.Y + 3, box.Width, box.Height);
                    e.Graphics.DrawImage(page.Image, box);
                }
                y += (int)box.Height + Gap;
            }
        }
    }
}
