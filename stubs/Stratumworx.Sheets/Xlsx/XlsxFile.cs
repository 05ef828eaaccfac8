// Stands in for Stratumworx.Sheets.Xlsx: workbooks read from and written to .xlsx through ClosedXML.
using ClosedXML.Excel;

namespace Stratumworx.Sheets.Xlsx;

public static class XlsxFile
{
    /// <summary>The book at the path, clean, with its path set.</summary>
    public static Workbook Load(string path)
    {
        XLWorkbook xl;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            xl = new XLWorkbook(stream);
        return new Workbook(xl) { FilePath = path };
    }

    /// <summary>Saved at the path, which becomes the book's own; the book is clean after.</summary>
    public static void Save(Workbook book, string path)
    {
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            Save(book, stream);
        book.FilePath = path;
        book.MarkClean();
    }

    /// <summary>A copy written out; the book keeps its path and its changes.</summary>
    public static void Save(Workbook book, Stream stream)
    {
        foreach (var sheet in book.Sheets)
        {
            sheet.Xl.TabActive = sheet == book.ActiveSheet;
            sheet.Xl.TabSelected = sheet == book.ActiveSheet;
        }
        book.Xl.SaveAs(stream, new SaveOptions { EvaluateFormulasBeforeSaving = true });
    }
}
