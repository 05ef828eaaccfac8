// Stands in for StratumReports' PDF export, handing the writing on to PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using StratumReports.Layout;

namespace StratumReports.Export;

public static class PdfExporter
{
    /// <summary>One PDF page per page of the document, each the page's image.</summary>
    public static void Export(RenderedDocument document, string path)
    {
        using var pdf = new PdfDocument();
        foreach (var page in document.Pages)
        {
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.Image.Width * 72.0 / 100);
            pdfPage.Height = XUnit.FromPoint(page.Image.Height * 72.0 / 100);
            using var stream = new MemoryStream();
            page.Image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Position = 0;
            using var image = XImage.FromStream(stream);
            using var gfx = XGraphics.FromPdfPage(pdfPage);
            gfx.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
        }
        pdf.Save(path);
    }
}
