// Stands in for StratumReports' viewer: the pages of a document, with its own ribbon of print commands.
using System.Windows.Forms;
using StratumReports.Layout;
using Stratumworx.UI;

namespace StratumReports.WinForms;

public class ReportViewerControl : Control
{
    private readonly FlowLayoutPanel _pages = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private RenderedDocument? _document;

    public ReportViewerControl()
    {
        Ribbon = new StratumRibbon();
        Ribbon.Pages.Add(new StratumRibbonPage { Text = "Print" });
        Controls.Add(_pages);
        Controls.Add(Ribbon);
    }

    public StratumRibbon Ribbon { get; }

    public RenderedDocument? Document
    {
        get => _document;
        set
        {
            _document = value;
            _pages.Controls.Clear();
            foreach (var page in value?.Pages ?? [])
                _pages.Controls.Add(new PictureBox { Image = page.Image, SizeMode = PictureBoxSizeMode.Zoom, Width = 800, Height = 800 * page.Image.Height / page.Image.Width });
        }
    }
}
