// Stands in for StratumReports' layout: a sheet turned into the pages it prints on, drawn with System.Drawing.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Stratumworx.Sheets;

namespace StratumReports.Layout;

/// <summary>One printed page, drawn as an image of the paper.</summary>
public sealed class RenderedPage
{
    internal RenderedPage(string sheetName, Bitmap image, SizeF paperSize) { SheetName = sheetName; Image = image; PaperSize = paperSize; }
    /// <summary>The sheet the page prints a part of.</summary>
    public string SheetName { get; }
    public Bitmap Image { get; }
    /// <summary>The paper's width and height in points.</summary>
    public SizeF PaperSize { get; }
}

public sealed class RenderedDocument
{
    internal RenderedDocument(List<RenderedPage> pages, string? filePath) { Pages = pages; FilePath = filePath; }
    public List<RenderedPage> Pages { get; }
    public string? FilePath { get; }
}

public static class SheetPages
{
    // Sheets measure in pixels of 1/96 inch; the paper is A4 with Excel's normal margins, drawn at 150 dots an inch.
    private const float Inch = 96, Dpi = 150;
    private static readonly SizeF A4 = new(595.28f, 841.89f);
    private const float SideMargin = 0.7f * Inch, EndMargin = 0.75f * Inch, HeaderMargin = 0.3f * Inch;
    private static readonly Color[] SeriesColors = [Color.FromArgb(68, 114, 196), Color.FromArgb(237, 125, 49), Color.FromArgb(165, 165, 165), Color.FromArgb(255, 192, 0)];

    public static RenderedDocument Render(Worksheet sheet, string? filePath) => Render([sheet], filePath);

    /// <summary>The sheets one after another, each as its page setup asks.</summary>
    public static RenderedDocument Render(IEnumerable<Worksheet> sheets, string? filePath)
    {
        // Every page is laid out before any is drawn, so that &N can count them all.
        var pages = sheets.SelectMany(Paginate).ToList();
        return new(pages.Select((p, i) => new RenderedPage(p.Sheet.Name, Draw(p, i + 1, pages.Count), p.Paper)).ToList(), filePath);
    }

    /// <summary>A block of the sheet's print area that goes on one page, with where its rows and columns start.</summary>
    private sealed record Page(Worksheet Sheet, SizeF Paper, float Scale, int[] Rows, int[] Columns, float[] RowTops, float[] ColumnLefts);

    private static IEnumerable<Page> Paginate(Worksheet sheet)
    {
        var setup = sheet.PageSetup;
        var used = sheet.UsedRange;
        int top = used?.Top ?? 0, left = used?.Left ?? 0, bottom = used?.Bottom ?? -1, right = used?.Right ?? -1;
        // A chart widens the print area to the cells it covers.
        foreach (var chart in sheet.Charts)
        {
            top = Math.Min(top, chart.Anchor.Row);
            left = Math.Min(left, chart.Anchor.Column);
            bottom = Math.Max(bottom, Reach(chart.Anchor.Row, chart.OffsetY + chart.Height, sheet.RowHeight));
            right = Math.Max(right, Reach(chart.Anchor.Column, chart.OffsetX + chart.Width, sheet.ColumnWidth));
        }
        if (bottom < top || right < left) yield break;

        var paper = setup.Landscape ? new SizeF(A4.Height, A4.Width) : A4;
        float width = paper.Width / 72 * Inch - 2 * SideMargin, height = paper.Height / 72 * Inch - 2 * EndMargin;
        var heights = Enumerable.Range(top, bottom - top + 1).Select(r => (float)sheet.RowHeight(r)).ToArray();
        var widths = Enumerable.Range(left, right - left + 1).Select(c => (float)sheet.ColumnWidth(c)).ToArray();
        // Fitting only ever shrinks, to as many pages across and down as the setup asks for.
        var scale = 1f;
        if (setup.FitWidth > 0) scale = Math.Min(scale, setup.FitWidth * width / widths.Sum());
        if (setup.FitHeight > 0) scale = Math.Min(scale, setup.FitHeight * height / heights.Sum());

        // Pages go down the sheet first, then over, as Excel prints them.
        foreach (var across in Breaks(widths, width / scale))
            foreach (var down in Breaks(heights, height / scale))
                yield return new Page(sheet, paper, scale,
                    down.Select(i => top + i).ToArray(), across.Select(i => left + i).ToArray(),
                    Starts(down.Select(i => heights[i])), Starts(across.Select(i => widths[i])));
    }

    /// <summary>The row or column the far edge of a span falls in, counted from the first.</summary>
    private static int Reach(int first, int span, Func<int, int> size)
    {
        var at = first;
        for (var left = span - size(at); left > 0; left -= size(at)) at++;
        return at;
    }

    /// <summary>The sizes cut into runs that fit the room, each holding at least one.</summary>
    private static IEnumerable<int[]> Breaks(float[] sizes, float room)
    {
        var run = new List<int>();
        var filled = 0f;
        for (var i = 0; i < sizes.Length; i++)
        {
            if (run.Count > 0 && filled + sizes[i] > room + 0.01f) { yield return [.. run]; run.Clear(); filled = 0; }
            run.Add(i);
            filled += sizes[i];
        }
        if (run.Count > 0) yield return [.. run];
    }

    /// <summary>Where each of the sizes starts, with the end of the last one after them.</summary>
    private static float[] Starts(IEnumerable<float> sizes)
    {
        var starts = new List<float> { 0 };
        foreach (var size in sizes) starts.Add(starts[^1] + size);
        return [.. starts];
    }

    private static Bitmap Draw(Page page, int number, int count)
    {
        var image = new Bitmap((int)Math.Round(page.Paper.Width / 72 * Dpi), (int)Math.Round(page.Paper.Height / 72 * Dpi));
        image.SetResolution(Dpi, Dpi);
        using var g = Graphics.FromImage(image);
        g.Clear(Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.ScaleTransform(Dpi / Inch, Dpi / Inch);
        var paper = new SizeF(page.Paper.Width / 72 * Inch, page.Paper.Height / 72 * Inch);
        var setup = page.Sheet.PageSetup;
        DrawHeading(g, setup.Header, page.Sheet.Name, number, count, paper, HeaderMargin, false);
        DrawHeading(g, setup.Footer, page.Sheet.Name, number, count, paper, paper.Height - HeaderMargin, true);

        g.TranslateTransform(SideMargin, EndMargin);
        g.ScaleTransform(page.Scale, page.Scale);
        g.SetClip(new RectangleF(0, 0, page.ColumnLefts[^1], page.RowTops[^1]));
        DrawCells(g, page);
        foreach (var chart in page.Sheet.Charts)
        {
            int row = Array.IndexOf(page.Rows, chart.Anchor.Row), column = Array.IndexOf(page.Columns, chart.Anchor.Column);
            if (row >= 0 && column >= 0)
                DrawChart(g, page.Sheet, chart, new RectangleF(page.ColumnLefts[column] + chart.OffsetX, page.RowTops[row] + chart.OffsetY, chart.Width, chart.Height));
        }
        return image;
    }

    /// <summary>A cell on the page: where it is drawn (a merge's whole block) and how it looks.</summary>
    private sealed record Shown(int Row, int Column, RectangleF Box, CellStyle Style, string Text, bool IsNumber);

    private static void DrawCells(Graphics g, Page page)
    {
        var sheet = page.Sheet;
        var merges = sheet.MergedRanges;
        var cells = new List<Shown>();
        for (var r = 0; r < page.Rows.Length; r++)
            for (var c = 0; c < page.Columns.Length; c++)
            {
                var at = new CellAddress(page.Rows[r], page.Columns[c]);
                var box = new RectangleF(page.ColumnLefts[c], page.RowTops[r], page.ColumnLefts[c + 1] - page.ColumnLefts[c], page.RowTops[r + 1] - page.RowTops[r]);
                // A merge is drawn once, from its top-left cell, over all the cells it covers.
                if (merges.FirstOrDefault(m => m.Contains(at)) is { IsSingleCell: false } merge)
                {
                    if (merge.TopLeft != at) continue;
                    box.Width = Enumerable.Range(merge.Left, merge.ColumnCount).Sum(sheet.ColumnWidth);
                    box.Height = Enumerable.Range(merge.Top, merge.RowCount).Sum(sheet.RowHeight);
                }
                cells.Add(new Shown(at.Row, at.Column, box, sheet.GetStyle(at), sheet.GetText(at), sheet.GetValue(at) is double or bool));
            }

        foreach (var cell in cells.Where(c => !c.Style.Fill.IsEmpty))
            using (var fill = new SolidBrush(cell.Style.Fill))
                g.FillRectangle(fill, cell.Box);
        foreach (var cell in cells.Where(c => c.Text.Length > 0))
            DrawText(g, cell, Room(cell, cells));
        foreach (var cell in cells.Where(c => c.Style.Border != LineStyle.None))
            using (var pen = new Pen(cell.Style.BorderColor.IsEmpty ? Color.Black : cell.Style.BorderColor, (int)cell.Style.Border))
                g.DrawRectangle(pen, cell.Box.X, cell.Box.Y, cell.Box.Width, cell.Box.Height);
    }

    /// <summary>Text that does not wrap runs on over the empty cells to its right, as Excel shows it.</summary>
    private static RectangleF Room(Shown cell, List<Shown> cells)
    {
        var box = cell.Box;
        if (cell.Style.Wrap || cell.IsNumber || cell.Style.HAlign is HAlign.Center or HAlign.Right) return box;
        foreach (var next in cells.Where(c => c.Row == cell.Row && c.Column > cell.Column).OrderBy(c => c.Column))
        {
            if (next.Text.Length > 0 || next.Box.Height != cell.Box.Height) break;
            box.Width = next.Box.Right - box.X;
        }
        return box;
    }

    private static void DrawText(Graphics g, Shown cell, RectangleF room)
    {
        var style = cell.Style;
        var align = style.HAlign switch
        {
            HAlign.Center => StringAlignment.Center,
            HAlign.Right => StringAlignment.Far,
            HAlign.Left => StringAlignment.Near,
            _ => cell.IsNumber ? StringAlignment.Far : StringAlignment.Near,
        };
        using var format = new StringFormat
        {
            Alignment = align,
            LineAlignment = style.VAlign switch { VAlign.Top => StringAlignment.Near, VAlign.Center => StringAlignment.Center, _ => StringAlignment.Far },
            FormatFlags = style.Wrap ? 0 : StringFormatFlags.NoWrap,
            Trimming = StringTrimming.None,
        };
        var indent = style.Indent * 9f;
        var box = RectangleF.FromLTRB(room.Left + 2 + (align == StringAlignment.Near ? indent : 0), room.Top + 1,
            room.Right - 2 - (align == StringAlignment.Far ? indent : 0), room.Bottom - 1);
        using var font = FontOf(style.FontSize, style.Bold);
        using var brush = new SolidBrush(style.FontColor.IsEmpty ? Color.Black : style.FontColor);
        var clip = g.Clip;
        g.IntersectClip(room);
        g.DrawString(cell.Text, font, brush, box, format);
        g.Clip = clip;
    }

    private static Font FontOf(double points, bool bold) =>
        new("Arial", (float)(points / 72 * Inch), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);

    /// <summary>The header or footer codes: &amp;L, &amp;C and &amp;R start a section, &amp;B turns bold on or off,
    /// &amp;A is the sheet's name, &amp;P the page and &amp;N the page count.</summary>
    private static void DrawHeading(Graphics g, string codes, string sheet, int number, int count, SizeF paper, float y, bool above)
    {
        var sections = new List<(string Text, bool Bold)>[] { [], [], [] };
        int section = 1;
        var bold = false;
        for (var i = 0; i < codes.Length; i++)
        {
            var code = codes[i] == '&' && i + 1 < codes.Length ? codes[++i] : '\0';
            var text = code switch
            {
                '\0' => codes[i].ToString(),
                'A' => sheet,
                'P' => number.ToString(),
                'N' => count.ToString(),
                '&' => "&",
                _ => "",
            };
            if ("LCR".IndexOf(code) is >= 0 and var s) section = s;
            else if (code == 'B') bold = !bold;
            else sections[section].Add((text, bold));
        }

        using var typographic = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces };
        for (var s = 0; s < 3; s++)
        {
            var runs = sections[s].Select(run => (run.Text, Font: FontOf(11, run.Bold))).ToList();
            var widths = runs.Select(run => g.MeasureString(run.Text, run.Font, PointF.Empty, typographic).Width).ToList();
            var x = s switch { 0 => SideMargin, 1 => (paper.Width - widths.Sum()) / 2, _ => paper.Width - SideMargin - widths.Sum() };
            for (var i = 0; i < runs.Count; i++)
            {
                var top = above ? y - runs[i].Font.GetHeight(g) : y;
                g.DrawString(runs[i].Text, runs[i].Font, Brushes.Black, x, top, typographic);
                x += widths[i];
                runs[i].Font.Dispose();
            }
        }
    }

    /// <summary>The chart's range read as Excel reads it: the first column the categories, each other column a
    /// series named by its header. The program draws only column charts; every kind is drawn as one.</summary>
    private static void DrawChart(Graphics g, Worksheet sheet, SheetChart chart, RectangleF box)
    {
        var data = chart.Data;
        var categories = Enumerable.Range(data.Top + 1, data.RowCount - 1).Select(r => sheet.GetText(new(r, data.Left))).ToList();
        var series = Enumerable.Range(data.Left + 1, data.ColumnCount - 1)
            .Select(c => (Name: sheet.GetText(new(data.Top, c)),
                Values: Enumerable.Range(data.Top + 1, data.RowCount - 1).Select(r => sheet.GetValue(new(r, c)) as double?).ToList()))
            .ToList();
        g.FillRectangle(Brushes.White, box);
        g.DrawRectangle(Pens.Gray, box.X, box.Y, box.Width, box.Height);
        using var titleFont = FontOf(14, false);
        using var font = FontOf(9, false);
        using var centred = new StringFormat { Alignment = StringAlignment.Center };
        g.DrawString(chart.Title, titleFont, Brushes.Black, new RectangleF(box.X, box.Y + 6, box.Width, 30), centred);

        // The value axis runs from zero, or the lowest value, to a round step above the highest.
        var values = series.SelectMany(s => s.Values).OfType<double>().ToList();
        double low = Math.Min(0, values.DefaultIfEmpty(0).Min()), high = Math.Max(0, values.DefaultIfEmpty(0).Max());
        var step = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(high - low, 1) / 5)));
        step *= (high - low) / step > 25 ? 5 : (high - low) / step > 10 ? 2 : 1;
        low = Math.Floor(low / step) * step;
        high = Math.Max(low + step, Math.Ceiling(high / step) * step);

        var labels = Enumerable.Range(0, (int)Math.Round((high - low) / step) + 1).Select(i => low + i * step).ToList();
        var axisWidth = labels.Max(v => g.MeasureString(v.ToString("#,##0.##"), font).Width);
        var slot = (box.Width - axisWidth - 20) / Math.Max(1, categories.Count);
        var widest = categories.Select(c => g.MeasureString(c, font).Width).DefaultIfEmpty(0).Max();
        // Category names wider than their slot are turned to read upwards.
        var turned = widest > slot;
        var lineHeight = font.GetHeight(g);
        var plot = RectangleF.FromLTRB(box.X + axisWidth + 12, box.Y + 40, box.Right - 8,
            box.Bottom - 26 - (turned ? widest * 0.71f + lineHeight : lineHeight + 4));
        float Y(double v) => plot.Bottom - (float)((v - low) / (high - low)) * plot.Height;

        using var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
        foreach (var v in labels)
        {
            g.DrawLine(Pens.Gainsboro, plot.Left, Y(v), plot.Right, Y(v));
            g.DrawString(v.ToString("#,##0.##"), font, Brushes.DimGray, new RectangleF(box.X, Y(v) - lineHeight, axisWidth + 8, 2 * lineHeight), right);
        }
        slot = plot.Width / Math.Max(1, categories.Count);
        var bar = slot * 0.6f / Math.Max(1, series.Count);
        for (var i = 0; i < categories.Count; i++)
        {
            for (var s = 0; s < series.Count; s++)
                if (series[s].Values[i] is { } v)
                    using (var brush = new SolidBrush(SeriesColors[s % SeriesColors.Length]))
                        g.FillRectangle(brush, plot.X + slot * (i + 0.2f) + bar * s, Math.Min(Y(v), Y(0)), bar, Math.Abs(Y(v) - Y(0)));
            var middle = plot.X + slot * (i + 0.5f);
            if (!turned) { g.DrawString(categories[i], font, Brushes.DimGray, new RectangleF(middle - slot / 2, plot.Bottom + 4, slot, lineHeight + 2), centred); continue; }
            var state = g.Save();
            g.TranslateTransform(middle, plot.Bottom + 4);
            g.RotateTransform(-45);
            g.DrawString(categories[i], font, Brushes.DimGray, -g.MeasureString(categories[i], font).Width, 0);
            g.Restore(state);
        }
        g.DrawLine(Pens.Gray, plot.Left, Y(0), plot.Right, Y(0));

        // The legend under the plot: a swatch and the name of each series.
        var x = box.X + (box.Width - series.Sum(s => g.MeasureString(s.Name, font).Width + 28)) / 2;
        for (var s = 0; s < series.Count; s++)
        {
            using (var brush = new SolidBrush(SeriesColors[s % SeriesColors.Length]))
                g.FillRectangle(brush, x, box.Bottom - 18, 10, 10);
            g.DrawString(series[s].Name, font, Brushes.Black, x + 14, box.Bottom - 21);
            x += g.MeasureString(series[s].Name, font).Width + 28;
        }
    }
}
