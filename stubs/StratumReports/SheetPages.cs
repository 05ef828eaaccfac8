// Stands in for StratumReports' layout: a sheet turned into the pages it prints on, drawn with System.Drawing.
using System.Drawing;
using Stratumworx.Sheets;

namespace StratumReports.Layout;

/// <summary>One printed page, drawn as an image of the paper.</summary>
public sealed class RenderedPage
{
    internal RenderedPage(Bitmap image) => Image = image;
    public Bitmap Image { get; }
}

public sealed class RenderedDocument
{
    internal RenderedDocument(List<RenderedPage> pages, string? filePath) { Pages = pages; FilePath = filePath; }
    public List<RenderedPage> Pages { get; }
    public string? FilePath { get; }
}

public static class SheetPages
{
    public static RenderedDocument Render(Worksheet sheet, string? filePath) => Render([sheet], filePath);

    /// <summary>The sheets one after another, each as its page setup asks.</summary>
    public static RenderedDocument Render(IEnumerable<Worksheet> sheets, string? filePath) =>
        new(sheets.Select(s => new RenderedPage(new Bitmap(1169, 827))).ToList(), filePath);
}
