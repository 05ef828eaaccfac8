// Stands in for StratumReports' PDF export, handing the writing on to PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using StratumReports.Layout;

namespace StratumReports.Export;

public static class PdfExporter
{
    /// <summary>One PDF page per page of the document, each the page's image on paper of its size.</summary>
    public static void Export(RenderedDocument document, string path)
    {
        using var pdf = new PdfDocument();
        foreach (var page in document.Pages)
        {
            var pdfPage = pdf.AddPage();
            pdfPage.Width = XUnit.FromPoint(page.PaperSize.Width);
            pdfPage.Height = XUnit.FromPoint(page.PaperSize.Height);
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
