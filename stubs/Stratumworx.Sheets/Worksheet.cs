// Stands in for Stratumworx.Sheets: one sheet, its cells handed on to ClosedXML.
using System.Drawing;
using ClosedXML.Excel;

namespace Stratumworx.Sheets;

/// <summary>One sheet of a <see cref="Workbook"/>. Rows and columns are zero-based; widths and heights are pixels.</summary>
public sealed class Worksheet
{
    private readonly Workbook _book;
    private readonly List<SheetChart> _charts = [];
    private PageSetup? _pageSetup;

    internal Worksheet(Workbook book, IXLWorksheet xl)
    {
        _book = book;
        Xl = xl;
    }

    internal IXLWorksheet Xl { get; }

    public Workbook Workbook => _book;
    public string Name => Xl.Name;
    public int Index => _book.IndexOf(this);

    public bool Hidden
    {
        get => Xl.Visibility != XLWorksheetVisibility.Visible;
        set { Xl.Visibility = value ? XLWorksheetVisibility.Hidden : XLWorksheetVisibility.Visible; _book.Touch(); }
    }

    /// <summary>The block from A1's corner that holds every value or formula; null for an empty sheet.</summary>
    public CellRange? UsedRange => Xl.RangeUsed(XLCellsUsedOptions.Contents) is { } used
        ? new CellRange(used.FirstRow().RowNumber() - 1, used.FirstColumn().ColumnNumber() - 1,
            used.LastRow().RowNumber() - 1, used.LastColumn().ColumnNumber() - 1)
        : null;

    private IXLCell Cell(CellAddress a) => Xl.Cell(a.Row + 1, a.Column + 1);

    /// <summary>Numbers and dates as doubles (a date as its OLE serial), text as strings, a formula as its value; null when empty.</summary>
    public object? GetValue(CellAddress address)
    {
        _book.Recalculate();
        XLCellValue value;
        try { value = Cell(address).Value; }
        catch (Exception) { return null; }
        return value.Type switch
        {
            XLDataType.Blank => null,
            XLDataType.Boolean => value.GetBoolean(),
            XLDataType.Number => value.GetNumber(),
            XLDataType.DateTime => value.GetDateTime().ToOADate(),
            XLDataType.TimeSpan => value.GetTimeSpan().TotalDays,
            XLDataType.Error => value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => value.GetText(),
        };
    }

    /// <summary>The cell as it is shown, in its number format.</summary>
    public string GetText(CellAddress address)
    {
        _book.Recalculate();
        try { return Cell(address).GetFormattedString(); }
        catch (Exception) { return GetValue(address) is { } v ? CellValue.Text(v) : ""; }
    }

    /// <summary>What was typed: a formula as written with its "=", else the value.</summary>
    public string GetFormula(CellAddress address)
    {
        var cell = Cell(address);
        return cell.HasFormula ? "=" + cell.FormulaA1 : GetValue(address) is { } v ? CellValue.Text(v) : "";
    }

    public void SetValue(string a1Address, object? value) => SetValue(CellAddress.Parse(a1Address), value);

    /// <summary>A text starting with "=" is a formula; null or an empty text empties the cell.</summary>
    public void SetValue(CellAddress address, object? value)
    {
        Put(Cell(address), value);
        _book.Touch();
    }

    /// <summary>Rows of values from the top-left cell on; a null leaves its cell empty.</summary>
    public void SetValues(CellAddress topLeft, IEnumerable<IReadOnlyList<object?>> rows)
    {
        var row = topLeft.Row;
        foreach (var values in rows)
        {
            for (var i = 0; i < values.Count; i++)
                Put(Cell(new CellAddress(row, topLeft.Column + i)), values[i]);
            row++;
        }
        _book.Touch();
    }

    private static void Put(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null or DBNull or "": cell.Value = Blank.Value; break;
            case string s when s.StartsWith("=", StringComparison.Ordinal) && s.Length > 1: cell.FormulaA1 = s.Substring(1); break;
            case string s: cell.Value = s; break;
            case bool b: cell.Value = b; break;
            case DateTime d: cell.Value = d; break;
            case IConvertible n when value is double or float or decimal or int or long or short or byte:
                cell.Value = n.ToDouble(System.Globalization.CultureInfo.InvariantCulture); break;
            default: cell.Value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); break;
        }
    }

    public CellStyle GetStyle(CellAddress address)
    {
        var style = Cell(address).Style;
        var border = style.Border.TopBorder;
        return new CellStyle
        {
            Bold = style.Font.Bold,
            FontSize = style.Font.FontSize,
            NumberFormat = style.NumberFormat.Format ?? "",
            HAlign = style.Alignment.Horizontal switch
            {
                XLAlignmentHorizontalValues.Left => HAlign.Left,
                XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous => HAlign.Center,
                XLAlignmentHorizontalValues.Right => HAlign.Right,
                _ => HAlign.General,
            },
            VAlign = style.Alignment.Vertical switch
            {
                XLAlignmentVerticalValues.Top => VAlign.Top,
                XLAlignmentVerticalValues.Center => VAlign.Center,
                _ => VAlign.Bottom,
            },
            Wrap = style.Alignment.WrapText,
            Indent = style.Alignment.Indent,
            Fill = style.Fill.PatternType == XLFillPatternValues.None ? Color.Empty : ColorOf(style.Fill.BackgroundColor),
            FontColor = style.Font.FontColor.Equals(Xl.Workbook.Style.Font.FontColor) ? Color.Empty : ColorOf(style.Font.FontColor),
            Border = border switch
            {
                XLBorderStyleValues.None => LineStyle.None,
                XLBorderStyleValues.Medium => LineStyle.Medium,
                XLBorderStyleValues.Thick => LineStyle.Thick,
                _ => LineStyle.Thin,
            },
            BorderColor = border == XLBorderStyleValues.None ? Color.Empty : ColorOf(style.Border.TopBorderColor),
        };
    }

    private static Color ColorOf(XLColor color) => color.ColorType == XLColorType.Color ? color.Color : Color.Empty;

    /// <summary>Each cell of the range takes what the function makes of its style.</summary>
    public void Format(string range, Func<CellStyle, CellStyle> change)
    {
        foreach (var address in CellRange.Parse(range).Cells())
        {
            var before = GetStyle(address);
            var after = change(before);
            if (after == before) continue;
            var style = Cell(address).Style;
            if (after.Bold != before.Bold) style.Font.Bold = after.Bold;
            if (after.FontSize != before.FontSize) style.Font.FontSize = after.FontSize;
            if (after.NumberFormat != before.NumberFormat) style.NumberFormat.Format = after.NumberFormat;
            if (after.HAlign != before.HAlign)
                style.Alignment.Horizontal = after.HAlign switch
                {
                    HAlign.Left => XLAlignmentHorizontalValues.Left,
                    HAlign.Center => XLAlignmentHorizontalValues.Center,
                    HAlign.Right => XLAlignmentHorizontalValues.Right,
                    _ => XLAlignmentHorizontalValues.General,
                };
            if (after.VAlign != before.VAlign)
                style.Alignment.Vertical = after.VAlign switch
                {
                    VAlign.Top => XLAlignmentVerticalValues.Top,
                    VAlign.Center => XLAlignmentVerticalValues.Center,
                    _ => XLAlignmentVerticalValues.Bottom,
                };
            if (after.Wrap != before.Wrap) style.Alignment.WrapText = after.Wrap;
            if (after.Indent != before.Indent) style.Alignment.Indent = after.Indent;
            if (after.Fill != before.Fill)
            {
                if (after.Fill.IsEmpty) style.Fill.PatternType = XLFillPatternValues.None;
                else style.Fill.BackgroundColor = XLColor.FromColor(after.Fill);
            }
            if (after.FontColor != before.FontColor)
                style.Font.FontColor = after.FontColor.IsEmpty ? Xl.Workbook.Style.Font.FontColor : XLColor.FromColor(after.FontColor);
            if (after.Border != before.Border || after.BorderColor != before.BorderColor)
                Border(Xl.Cell(address.Row + 1, address.Column + 1).AsRange(), after.Border, after.BorderColor, false);
        }
        _book.Touch();
    }

    public void Merge(string range)
    {
        Xl.Range(range).Merge();
        _book.Touch();
    }

    public IReadOnlyList<CellRange> MergedRanges => Xl.MergedRanges
        .Select(r => new CellRange(r.FirstRow().RowNumber() - 1, r.FirstColumn().ColumnNumber() - 1,
            r.LastRow().RowNumber() - 1, r.LastColumn().ColumnNumber() - 1)).ToList();

    /// <summary>A line around every cell of the range.</summary>
    public void BorderAll(CellRange range, LineStyle line, Color color)
    {
        Border(Xl.Range(range.Top + 1, range.Left + 1, range.Bottom + 1, range.Right + 1), line, color, true);
        _book.Touch();
    }

    private static void Border(IXLRange range, LineStyle line, Color color, bool inside)
    {
        var style = line switch
        {
            LineStyle.None => XLBorderStyleValues.None,
            LineStyle.Medium => XLBorderStyleValues.Medium,
            LineStyle.Thick => XLBorderStyleValues.Thick,
            _ => XLBorderStyleValues.Thin,
        };
        var border = range.Style.Border;
        border.OutsideBorder = style;
        if (inside) border.InsideBorder = style;
        if (!color.IsEmpty)
        {
            border.OutsideBorderColor = XLColor.FromColor(color);
            if (inside) border.InsideBorderColor = XLColor.FromColor(color);
        }
    }

    // A column of w characters is 7w + 5 pixels wide in the default font; a row of p points is p / 0.75 pixels high.
    public void SetColumnWidth(int firstColumn, int lastColumn, int width)
    {
        for (var c = firstColumn; c <= lastColumn; c++) Xl.Column(c + 1).Width = Math.Max(0, width - 5) / 7.0;
        _book.Touch();
    }

    public int ColumnWidth(int column) => (int)Math.Round(Xl.Column(column + 1).Width * 7 + 5);

    public void SetRowHeight(int firstRow, int lastRow, int height)
    {
        for (var r = firstRow; r <= lastRow; r++) Xl.Row(r + 1).Height = height * 0.75;
        _book.Touch();
    }

    public int RowHeight(int row) => (int)Math.Round(Xl.Row(row + 1).Height / 0.75);

    /// <summary>Keeps the top rows and left columns in view.</summary>
    public void FreezePanes(int rows, int columns)
    {
        Xl.SheetView.Freeze(rows, columns);
        _book.Touch();
    }

    public int FrozenRows => Xl.SheetView.SplitRow;
    public int FrozenColumns => Xl.SheetView.SplitColumn;

    public PageSetup PageSetup
    {
        get => _pageSetup ??= ReadPageSetup();
        set
        {
            // Printing sets the layout each time; the same layout again is no change to the book.
            if (value == PageSetup) return;
            _pageSetup = value;
            var setup = Xl.PageSetup;
            setup.PageOrientation = value.Landscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
            setup.PagesWide = value.FitWidth;
            setup.PagesTall = value.FitHeight;
            WriteHeaderFooter(setup.Header, value.Header);
            WriteHeaderFooter(setup.Footer, value.Footer);
            _book.Touch();
        }
    }

    private PageSetup ReadPageSetup()
    {
        var setup = Xl.PageSetup;
        return new PageSetup
        {
            Landscape = setup.PageOrientation == XLPageOrientation.Landscape,
            FitWidth = setup.PagesWide,
            FitHeight = setup.PagesTall,
            Header = ReadHeaderFooter(setup.Header),
            Footer = ReadHeaderFooter(setup.Footer),
        };
    }

    private static readonly (string Code, Func<IXLHeaderFooter, IXLHFItem> Part)[] Sections =
        [("&L", h => h.Left), ("&C", h => h.Center), ("&R", h => h.Right)];

    private static void WriteHeaderFooter(IXLHeaderFooter target, string codes)
    {
        foreach (var (_, part) in Sections) part(target).Clear();
        var section = 1;
        var text = "";
        void Flush() { if (text.Length > 0) Sections[section].Part(target).AddText(text); text = ""; }
        for (var i = 0; i < codes.Length; i++)
        {
            var next = i + 1 < codes.Length ? codes.Substring(i, 2) : "";
            var index = Array.FindIndex(Sections, s => s.Code == next);
            if (index >= 0) { Flush(); section = index; i++; }
            else text += codes[i];
        }
        Flush();
    }

    private static string ReadHeaderFooter(IXLHeaderFooter source) => string.Concat(Sections
        .Select(s => (s.Code, Text: s.Part(source).GetText(XLHFOccurrence.OddPages)))
        .Where(s => !string.IsNullOrEmpty(s.Text)).Select(s => s.Code + s.Text));

    public CellAddress ActiveCell { get; private set; }
    public CellRange Selection { get; private set; }

    public void Select(string a1)
    {
        var range = CellRange.Parse(a1);
        Select(range, range.TopLeft);
    }

    public void Select(CellRange range, CellAddress active)
    {
        Selection = range;
        ActiveCell = active;
        _book.RaiseSelection(this);
    }

    public IReadOnlyList<SheetChart> Charts => _charts;

    public SheetChart AddChart(CellRange data, ChartKind kind, string title, string? seriesTitle)
    {
        var chart = new SheetChart(data, kind, title) { Anchor = new CellAddress(data.Bottom + 2, data.Left) };
        _charts.Add(chart);
        _book.Touch();
        return chart;
    }

    public void MoveChart(SheetChart chart, CellAddress anchor, int offsetX, int offsetY, int width, int height)
    {
        chart.Anchor = anchor;
        chart.OffsetX = offsetX;
        chart.OffsetY = offsetY;
        chart.Width = width;
        chart.Height = height;
        _book.Touch();
    }
}
