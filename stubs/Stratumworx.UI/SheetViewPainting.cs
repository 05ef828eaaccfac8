// Stands in for Stratumworx.UI: how the spreadsheet view lays out and draws a sheet, its headers and its tabs.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Stratumworx.Sheets;

namespace Stratumworx.UI;

public partial class StratumSheetView
{
    private static readonly Color GridLine = Color.FromArgb(218, 220, 224);
    private static readonly Color HeaderBack = Color.FromArgb(240, 240, 240);
    private readonly Dictionary<(float Size, bool Bold), Font> _fonts = [];
    private int _firstTab;

    private sealed record TabHit(Rectangle Bounds, Worksheet? Sheet, int Shift);

    private int Zoomed(int pixels) => pixels * _zoom / 100;
    private int ScrollThickness => _scrollBarWidth > 0 ? _scrollBarWidth : SystemInformation.VerticalScrollBarWidth;
    private int StripHeight => Math.Max(22, ScrollThickness);
    private int HeaderWidth => Zoomed(44);
    private int HeaderHeight => Zoomed(20);
    /// <summary>The headers and cells, without the scroll bars and the tabs.</summary>
    private Rectangle CellArea => new(0, 0, Math.Max(0, Width - ScrollThickness), Math.Max(0, Height - StripHeight));

    private Font CellFont(CellStyle style)
    {
        // Liberation Sans runs wider than the spreadsheet's own default font, so it is drawn a size smaller.
        var key = ((float)Math.Max(1, style.FontSize * 0.9 * _zoom / 100), style.Bold);
        if (!_fonts.TryGetValue(key, out var font))
            _fonts[key] = font = new Font("Liberation Sans", key.Item1, style.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        return font;
    }

    /// <summary>Where a column starts: the frozen ones from the row headers on, the others from where the view is scrolled to.</summary>
    private int X(Worksheet sheet, int column) => Offset(column, sheet.FrozenColumns, _left, HeaderWidth, c => Zoomed(sheet.ColumnWidth(c)));

    private int Y(Worksheet sheet, int row) => Offset(row, sheet.FrozenRows, _top, HeaderHeight, r => Zoomed(sheet.RowHeight(r)));

    // A row's own end, not where the next one starts: the last frozen row is followed by whichever row is scrolled to.
    private int Right(Worksheet sheet, int column) => X(sheet, column) + Zoomed(sheet.ColumnWidth(column));

    private int Bottom(Worksheet sheet, int row) => Y(sheet, row) + Zoomed(sheet.RowHeight(row));

    private static int Offset(int index, int frozen, int first, int start, Func<int, int> size)
    {
        var at = start;
        for (var i = 0; i < Math.Min(index, frozen); i++) at += size(i);
        if (index < frozen) return at;
        for (var i = first; i < index; i++) at += size(i);
        for (var i = index; i < first; i++) at -= size(i);
        return at;
    }

    /// <summary>Where the scrolled rows start, below the headers and the frozen rows.</summary>
    private int FrozenBottom(Worksheet sheet) => HeaderHeight + Enumerable.Range(0, sheet.FrozenRows).Sum(r => Zoomed(sheet.RowHeight(r)));

    private int FrozenRight(Worksheet sheet) => HeaderWidth + Enumerable.Range(0, sheet.FrozenColumns).Sum(c => Zoomed(sheet.ColumnWidth(c)));

    /// <summary>The first row or column to scroll to so the one asked for shows whole; where the view is when it already does.</summary>
    private static int ScrolledTo(int index, int frozen, int first, int room, Func<int, int> size)
    {
        if (index < frozen) return first;
        if (index < first) return index;
        var used = 0;
        for (var i = first; i <= index && used <= room; i++) used += size(i);
        if (used <= room) return first;
        var start = index;
        used = size(index);
        while (start > frozen && used + size(start - 1) <= room) used += size(--start);
        return start;
    }

    /// <summary>The frozen rows, then those scrolled to, as far as the view reaches.</summary>
    private List<int> Shown(int frozen, int first, int start, int end, Func<int, int> size)
    {
        var shown = new List<int>();
        var at = start;
        for (var i = 0; i < frozen && at < end; at += size(i), i++) shown.Add(i);
        for (var i = first; at < end && i < 1048576; at += size(i), i++) shown.Add(i);
        return shown;
    }

    private List<int> ShownRows(Worksheet sheet) => Shown(sheet.FrozenRows, _top, HeaderHeight, CellArea.Bottom, r => Zoomed(sheet.RowHeight(r)));
    private List<int> ShownColumns(Worksheet sheet) => Shown(sheet.FrozenColumns, _left, HeaderWidth, CellArea.Right, c => Zoomed(sheet.ColumnWidth(c)));
    private int VisibleRows(Worksheet sheet) => Math.Max(1, ShownRows(sheet).Count - sheet.FrozenRows - 1);
    private int VisibleColumns(Worksheet sheet) => Math.Max(1, ShownColumns(sheet).Count - sheet.FrozenColumns - 1);

    /// <summary>The row and column under a point; -1 on a header.</summary>
    private (int Row, int Column) HitCell(Worksheet sheet, Point point)
    {
        if (!CellArea.Contains(point)) return (-1, -1);
        int row = -1, column = -1;
        foreach (var r in ShownRows(sheet)) if (point.Y >= Y(sheet, r) && point.Y < Bottom(sheet, r)) row = r;
        foreach (var c in ShownColumns(sheet)) if (point.X >= X(sheet, c) && point.X < Right(sheet, c)) column = c;
        return (row, column);
    }

    /// <summary>A cell's rectangle, or its merged block's.</summary>
    private Rectangle CellBounds(Worksheet sheet, CellAddress cell)
    {
        var block = sheet.MergedRanges.FirstOrDefault(m => m.Contains(cell));
        if (!block.Contains(cell)) block = CellRange.Of(cell);
        return BlockBounds(sheet, block);
    }

    private Rectangle BlockBounds(Worksheet sheet, CellRange block) => Rectangle.FromLTRB(
        X(sheet, block.Left), Y(sheet, block.Top), Right(sheet, block.Right), Bottom(sheet, block.Bottom));

    /// <summary>The tabs of the sheets that are not hidden, from the first one scrolled to, after the two arrows that scroll them.</summary>
    private List<TabHit> Tabs()
    {
        var strip = new Rectangle(0, Height - StripHeight, _horizontal.Left, StripHeight);
        var tabs = new List<TabHit> { new(new Rectangle(strip.X, strip.Y, 18, strip.Height), null, -1), new(new Rectangle(strip.X + 18, strip.Y, 18, strip.Height), null, 1) };
        var x = strip.X + 40;
        foreach (var sheet in VisibleSheets().Skip(_firstTab))
        {
            var width = TextRenderer.MeasureText(sheet.Name, Font).Width + 16;
            if (x + width > strip.Right && tabs.Count > 2) break;
            tabs.Add(new(new Rectangle(x, strip.Y, width, strip.Height - 2), sheet, 0));
            x += width;
        }
        return tabs;
    }

    private List<Worksheet> VisibleSheets() => _workbook?.Sheets.Where(s => !s.Hidden).ToList() ?? [];

    private TabHit? TabAt(Point point) => Tabs().FirstOrDefault(t => t.Bounds.Contains(point));

    private Rectangle TabBounds(Worksheet sheet) => Tabs().FirstOrDefault(t => t.Sheet == sheet)?.Bounds ?? Rectangle.Empty;

    private void ClickTab(TabHit tab)
    {
        if (tab.Sheet is { } sheet) _workbook?.Activate(sheet.Name);
        else
        {
            _firstTab = Math.Max(0, Math.Min(VisibleSheets().Count - 1, _firstTab + tab.Shift));
            Invalidate();
        }
    }

    /// <summary>Scrolls the tabs so the active sheet's shows.</summary>
    private void ShowTab()
    {
        var index = Sheet is { } sheet ? VisibleSheets().IndexOf(sheet) : -1;
        if (index < 0) return;
        if (index < _firstTab) _firstTab = index;
        while (_firstTab < index && Tabs().All(t => t.Sheet != Sheet)) _firstTab++;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.Clear(Color.White);
        if (Sheet is { } sheet)
        {
            var rows = ShownRows(sheet);
            var columns = ShownColumns(sheet);
            var area = CellArea;
            int frozenBottom = FrozenBottom(sheet), frozenRight = FrozenRight(sheet);
            // The four panes, each clipped to itself: scrolled cells first, the frozen ones over them.
            foreach (var (r, c) in new[] { (false, false), (true, false), (false, true), (true, true) })
            {
                var pane = Rectangle.FromLTRB(c ? HeaderWidth : frozenRight, r ? HeaderHeight : frozenBottom, c ? frozenRight : area.Right, r ? frozenBottom : area.Bottom);
                if (pane.Width <= 0 || pane.Height <= 0) continue;
                g.SetClip(pane);
                PaintCells(g, sheet, rows.Where(i => i < sheet.FrozenRows == r).ToList(), columns.Where(i => i < sheet.FrozenColumns == c).ToList());
            }
            g.ResetClip();
            PaintHeaders(g, sheet, rows, columns);
            using var freeze = new Pen(Color.FromArgb(160, 160, 160));
            if (sheet.FrozenRows > 0) g.DrawLine(freeze, 0, frozenBottom - 1, area.Right, frozenBottom - 1);
            if (sheet.FrozenColumns > 0) g.DrawLine(freeze, frozenRight - 1, 0, frozenRight - 1, area.Bottom);
        }
        PaintTabs(g);
    }

    private void PaintCells(Graphics g, Worksheet sheet, List<int> rows, List<int> columns)
    {
        if (rows.Count == 0 || columns.Count == 0) return;
        var shown = new CellRange(rows.Min(), columns.Min(), rows.Max(), columns.Max());
        var merges = sheet.MergedRanges.Where(m => m.Top <= shown.Bottom && m.Bottom >= shown.Top && m.Left <= shown.Right && m.Right >= shown.Left).ToList();
        foreach (var row in rows)
            foreach (var column in columns)
            {
                var cell = new CellAddress(row, column);
                if (!merges.Any(m => m.Contains(cell))) PaintCell(g, sheet, cell, BlockBounds(sheet, CellRange.Of(cell)));
            }
        foreach (var merge in merges) PaintCell(g, sheet, merge.TopLeft, BlockBounds(sheet, merge));

        // The selection: tinted, ringed, its active cell left clear.
        var selection = BlockBounds(sheet, sheet.Selection);
        using (var tint = new SolidBrush(Color.FromArgb(40, StratumTheme.Accent)))
        {
            var active = CellBounds(sheet, sheet.ActiveCell);
            var region = new Region(selection);
            region.Exclude(active);
            g.FillRegion(tint, region);
        }
        using var ring = new Pen(StratumTheme.Accent, 2) { Alignment = PenAlignment.Inset };
        g.DrawRectangle(ring, selection.X, selection.Y, selection.Width, selection.Height);
    }

    private void PaintCell(Graphics g, Worksheet sheet, CellAddress cell, Rectangle bounds)
    {
        var style = sheet.GetStyle(cell);
        if (!style.Fill.IsEmpty)
            using (var fill = new SolidBrush(style.Fill)) g.FillRectangle(fill, bounds);
        using (var grid = new Pen(GridLine))
        {
            g.DrawLine(grid, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom - 1);
            g.DrawLine(grid, bounds.Left, bounds.Bottom - 1, bounds.Right - 1, bounds.Bottom - 1);
        }
        if (style.Border != LineStyle.None)
        {
            using var border = new Pen(style.BorderColor.IsEmpty ? Color.Black : style.BorderColor, (int)style.Border) { Alignment = PenAlignment.Inset };
            g.DrawRectangle(border, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        }
        var text = sheet.GetText(cell);
        if (text.Length == 0) return;
        var value = sheet.GetValue(cell);
        var align = style.HAlign != HAlign.General ? style.HAlign : value is double ? HAlign.Right : value is bool ? HAlign.Center : HAlign.Left;
        using var format = new StringFormat
        {
            Alignment = align switch { HAlign.Center => StringAlignment.Center, HAlign.Right => StringAlignment.Far, _ => StringAlignment.Near },
            LineAlignment = style.VAlign switch { VAlign.Top => StringAlignment.Near, VAlign.Center => StringAlignment.Center, _ => StringAlignment.Far },
            FormatFlags = style.Wrap ? 0 : StringFormatFlags.NoWrap,
            Trimming = StringTrimming.None,
        };
        var indent = Zoomed(9) * style.Indent;
        var inner = Rectangle.FromLTRB(bounds.Left + Zoomed(3) + (align == HAlign.Left ? indent : 0), bounds.Top + Zoomed(2),
            bounds.Right - Zoomed(3) - (align == HAlign.Right ? indent : 0), bounds.Bottom - Zoomed(2));
        using var ink = new SolidBrush(style.FontColor.IsEmpty ? Color.Black : style.FontColor);
        var clip = g.Clip;
        g.IntersectClip(bounds);
        g.DrawString(text, CellFont(style), ink, inner, format);
        g.Clip = clip;
    }

    private void PaintHeaders(Graphics g, Worksheet sheet, List<int> rows, List<int> columns)
    {
        var area = CellArea;
        var selection = sheet.Selection;
        using var back = new SolidBrush(HeaderBack);
        using var picked = new SolidBrush(Color.FromArgb(210, 210, 210));
        using var line = new Pen(Color.FromArgb(200, 200, 200));
        using var font = new Font("Liberation Sans", Math.Max(1f, 9f * _zoom / 100));
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.FillRectangle(back, 0, 0, area.Width, HeaderHeight);
        g.FillRectangle(back, 0, 0, HeaderWidth, area.Height);
        foreach (var column in columns)
        {
            var bounds = Rectangle.FromLTRB(Math.Max(HeaderWidth, X(sheet, column)), 0, Right(sheet, column), HeaderHeight);
            if (bounds.Width <= 0) continue;
            if (column >= selection.Left && column <= selection.Right) g.FillRectangle(picked, bounds);
            g.DrawLine(line, bounds.Right - 1, 0, bounds.Right - 1, bounds.Bottom - 1);
            g.DrawString(CellAddress.ColumnName(column), font, Brushes.Black, bounds, center);
        }
        foreach (var row in rows)
        {
            var bounds = Rectangle.FromLTRB(0, Math.Max(HeaderHeight, Y(sheet, row)), HeaderWidth, Bottom(sheet, row));
            if (bounds.Height <= 0) continue;
            if (row >= selection.Top && row <= selection.Bottom) g.FillRectangle(picked, bounds);
            g.DrawLine(line, 0, bounds.Bottom - 1, bounds.Right - 1, bounds.Bottom - 1);
            g.DrawString((row + 1).ToString(), font, Brushes.Black, bounds, center);
        }
        g.DrawLine(line, 0, HeaderHeight - 1, area.Right, HeaderHeight - 1);
        g.DrawLine(line, HeaderWidth - 1, 0, HeaderWidth - 1, area.Bottom);
    }

    private void PaintTabs(Graphics g)
    {
        var strip = new Rectangle(0, Height - StripHeight, Width, StripHeight);
        using (var back = new SolidBrush(HeaderBack)) g.FillRectangle(back, strip);
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var bold = new Font(Font, FontStyle.Bold);
        using var accent = new Pen(StratumTheme.Accent, 2);
        foreach (var tab in Tabs())
        {
            var active = tab.Sheet != null && tab.Sheet == Sheet;
            if (active) g.FillRectangle(Brushes.White, tab.Bounds);
            g.DrawRectangle(Pens.Silver, tab.Bounds);
            g.DrawString(tab.Sheet?.Name ?? (tab.Shift < 0 ? "◀" : "▶"), active ? bold : Font, Brushes.Black, tab.Bounds, center);
            if (active) g.DrawLine(accent, tab.Bounds.Left + 1, tab.Bounds.Bottom - 1, tab.Bounds.Right - 1, tab.Bounds.Bottom - 1);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) foreach (var font in _fonts.Values) font.Dispose();
        base.Dispose(disposing);
    }
}
