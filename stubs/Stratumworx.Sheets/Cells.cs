// Stands in for Stratumworx.Sheets: cell addresses, ranges, values, styles and the page setup.
using System.Drawing;
using System.Globalization;

namespace Stratumworx.Sheets;

/// <summary>A cell by its zero-based row and column; it reads as "A1".</summary>
public readonly record struct CellAddress(int Row, int Column)
{
    public override string ToString() => ColumnName(Column) + (Row + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>"A" for 0, "Z" for 25, "AA" for 26.</summary>
    public static string ColumnName(int column)
    {
        var name = "";
        for (var c = column + 1; c > 0; c = (c - 1) / 26)
            name = (char)('A' + (c - 1) % 26) + name;
        return name;
    }

    /// <summary>"B3" gives row 2, column 1.</summary>
    public static CellAddress Parse(string a1)
    {
        var text = a1.Trim().Replace("$", "").ToUpperInvariant();
        int i = 0, column = 0;
        for (; i < text.Length && char.IsLetter(text[i]); i++)
            column = column * 26 + (text[i] - 'A' + 1);
        if (i == 0 || i == text.Length || !int.TryParse(text.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out var row) || row < 1)
            throw new FormatException($"\"{a1}\" is not a cell address.");
        return new CellAddress(row - 1, column - 1);
    }
}

/// <summary>A block of cells, its sides zero-based and inclusive.</summary>
public readonly struct CellRange
{
    public CellRange(int top, int left, int bottom, int right)
    {
        Top = Math.Min(top, bottom); Bottom = Math.Max(top, bottom);
        Left = Math.Min(left, right); Right = Math.Max(left, right);
    }

    public int Top { get; }
    public int Left { get; }
    public int Bottom { get; }
    public int Right { get; }
    public int RowCount => Bottom - Top + 1;
    public int ColumnCount => Right - Left + 1;
    public bool IsSingleCell => RowCount == 1 && ColumnCount == 1;
    public CellAddress TopLeft => new(Top, Left);

    public static CellRange Of(CellAddress cell) => new(cell.Row, cell.Column, cell.Row, cell.Column);

    /// <summary>"A1:J2", or a single "B3".</summary>
    public static CellRange Parse(string a1Range)
    {
        var parts = a1Range.Split(':');
        var first = CellAddress.Parse(parts[0]);
        var last = parts.Length > 1 ? CellAddress.Parse(parts[1]) : first;
        return new CellRange(first.Row, first.Column, last.Row, last.Column);
    }

    public bool Contains(CellAddress cell) => cell.Row >= Top && cell.Row <= Bottom && cell.Column >= Left && cell.Column <= Right;

    /// <summary>Row by row, left to right.</summary>
    public IEnumerable<CellAddress> Cells()
    {
        for (var row = Top; row <= Bottom; row++)
            for (var column = Left; column <= Right; column++)
                yield return new CellAddress(row, column);
    }

    public override string ToString() => IsSingleCell ? TopLeft.ToString() : $"{TopLeft}:{new CellAddress(Bottom, Right)}";
}

/// <summary>What the values a sheet gives back are.</summary>
public static class CellValue
{
    public static bool IsBlank(object? value) => value is null or DBNull;

    public static string Text(object value) => value switch
    {
        bool b => b ? "TRUE" : "FALSE",
        double d => d.ToString("G15", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>An OLE serial as a date, where it is one.</summary>
    public static bool TryDate(double serial, out DateTime date)
    {
        date = default;
        if (double.IsNaN(serial) || serial <= -657435 || serial >= 2958466) return false;
        date = DateTime.FromOADate(serial);
        return true;
    }
}

public enum ChartKind { Column, Line, Bar }
public enum HAlign { General, Left, Center, Right }
public enum VAlign { Bottom, Center, Top }
public enum LineStyle { None, Thin, Medium, Thick }

/// <summary>How a cell looks; edited with <c>with</c>. Colours are kept by their value alone, so
/// Color.White and the white read from a file are the same style.</summary>
public sealed record CellStyle
{
    private readonly Color _fill, _fontColor, _borderColor;

    public bool Bold { get; init; }
    public double FontSize { get; init; } = 11;
    public string NumberFormat { get; init; } = "";
    public HAlign HAlign { get; init; }
    public VAlign VAlign { get; init; }
    public bool Wrap { get; init; }
    public int Indent { get; init; }
    /// <summary>Empty for no fill.</summary>
    public Color Fill { get => _fill; init => _fill = Plain(value); }
    /// <summary>Empty for the default text colour.</summary>
    public Color FontColor { get => _fontColor; init => _fontColor = Plain(value); }
    public LineStyle Border { get; init; }
    public Color BorderColor { get => _borderColor; init => _borderColor = Plain(value); }

    private static Color Plain(Color color) => color.IsEmpty ? color : Color.FromArgb(color.ToArgb());
}

/// <summary>How a sheet prints; edited with <c>with</c>. The header and footer take the codes &amp;L, &amp;C, &amp;R, &amp;B, &amp;A, &amp;P and &amp;N.</summary>
public sealed record PageSetup
{
    public bool Landscape { get; init; }
    /// <summary>Pages across and down the sheet is fitted to; 0 for no fitting.</summary>
    public int FitWidth { get; init; }
    public int FitHeight { get; init; }
    public string Header { get; init; } = "";
    public string Footer { get; init; } = "";
}

/// <summary>A chart kept on a sheet, drawn on its printed pages.</summary>
public sealed class SheetChart
{
    internal SheetChart(CellRange data, ChartKind kind, string title) { Data = data; Kind = kind; Title = title; }

    public CellRange Data { get; }
    public ChartKind Kind { get; }
    public string Title { get; }
    public CellAddress Anchor { get; internal set; }
    public int OffsetX { get; internal set; }
    public int OffsetY { get; internal set; }
    public int Width { get; internal set; } = 480;
    public int Height { get; internal set; } = 288;
}
