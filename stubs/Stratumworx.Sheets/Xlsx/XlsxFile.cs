// Stands in for Stratumworx.Sheets.Xlsx: workbooks read from and written to .xlsx through ClosedXML.
using ClosedXML.Excel;

namespace Stratumworx.Sheets.Xlsx;

public static class XlsxFile
{
    /// <summary>The book at the path, clean, with its path set. A file that is no workbook gives an InvalidDataException.</summary>
    public static Workbook Load(string path)
    {
        // ClosedXML copies from the stream a book was read from each time the book is saved, so the
        // file is read into memory that lives as long as the book, not left open.
        var stream = new MemoryStream(File.ReadAllBytes(path));
        XLWorkbook xl;
        try { xl = new XLWorkbook(stream); }
        catch (Exception ex) when (ex is not (IOException or UnauthorizedAccessException or InvalidDataException))
        { throw new InvalidDataException($"{Path.GetFileName(path)} is not a workbook that can be read: {ex.Message}", ex); }
        return new Workbook(xl) { FilePath = path };
    }

    /// <summary>Saved at the path, which becomes the book's own; the book is clean after.</summary>
    public static void Save(Workbook book, string path)
    {
        // The whole file is made before the old one is touched, so a failed save leaves it as it was.
        using (var memory = new MemoryStream())
        {
            Save(book, memory);
            File.WriteAllBytes(path, memory.ToArray());
        }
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
        // ClosedXML ties a new book to the first stream it is saved to and copies from that one at
        // every later save, so it is given memory of its own, never closed, and the caller's stream a copy.
        var own = new MemoryStream();
        book.Xl.SaveAs(own, new SaveOptions { EvaluateFormulasBeforeSaving = true });
        own.Position = 0;
        own.CopyTo(stream);
    }
}
