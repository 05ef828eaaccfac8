using ClosedXML.Excel;
using SARSLogbook.BusinessObjects;

namespace SARSLogbook.Sheets;

/// <summary>
/// Builds odometer readings and clients from existing workbooks: the previous year's
/// monthly sheets, and logbooks written by hand for earlier tax years.
/// </summary>
public static class WorkbookImport
{
    /// <summary>One odometer reading recovered from a workbook.</summary>
    public sealed record Reading(DateTime Month, decimal Km, string Source);

    /// <summary>
    /// Odometer readings from assorted workbooks, each matched on a date in the first used
    /// column of a sheet and a positive kilometre figure in the column next to it. Every
    /// sheet is read, not just some under their own names, so workbooks found on disk yield too.
    /// </summary>
    public static List<Reading> ReadOdometerReadings(IEnumerable<string> files)
    {
        var readings = new List<Reading>();
        foreach (var file in files)
        {
            using var workbook = new XLWorkbook(file);
            foreach (var sheet in workbook.Worksheets)
            {
                var used = sheet.RangeUsed();
                if (used is null)
                    continue;

                // Readings are matched from the first used column, not column A, so sheets whose
                // tables start further right still yield.
                var firstColumn = used.FirstColumn().ColumnNumber();
                foreach (var row in used.Rows())
                {
                    var dateCell = sheet.Cell(row.RowNumber(), firstColumn);
                    var kmCell = sheet.Cell(row.RowNumber(), firstColumn + 1);
                    // Header rows such as "Date", blank rows and zero or negative readings fall
                    // out here.
                    if (!TryDate(dateCell, out var date) || !TryNumber(kmCell, out var km) || km <= 0)
                        continue;

                    // Readings are dated to the first of their month, and several readings in one
                    // month are all kept, each naming its workbook and sheet.
                    readings.Add(new Reading(new DateTime(date.Year, date.Month, 1), km, $"{Path.GetFileName(file)} › {sheet.Name}"));
                }
            }
        }
        return readings;
    }

    /// <summary>
    /// Clients from the named columns of a logbook's sheets: rows come in out-and-back
    /// pairs (the outward trip, then the return), and a return marked Private zeroes the
    /// return distance. Duplicates (same origin, destination and return stop) count once.
    /// </summary>
    public static List<Client> ReadClientsFromLogbooks(IEnumerable<string> files)
    {
        var clients = new Dictionary<string, Client>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            using var workbook = new XLWorkbook(file);
            foreach (var sheet in workbook.Worksheets)
            {
                var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
                // Data starts on row 3, and the loop stops before the last row because each pair
                // also reads the row below.
                for (var row = 3; row < lastRow; row++)
                {
                    var origin = sheet.Cell(row, 5).GetString().Trim();
                    var name = sheet.Cell(row, 6).GetString().Trim();
                    var reason = sheet.Cell(row, 7).GetString().Trim();
                    var returnFrom = sheet.Cell(row + 1, 5).GetString().Trim();
                    var returnTo = sheet.Cell(row + 1, 6).GetString().Trim();
                    // A pair needs a business outward trip with a positive distance whose
                    // destination is the next row's origin. Otherwise the loop moves on by one row
                    // and tries again from there.
                    if (origin.Length == 0 || name.Length == 0 || reason.Equals("Private", StringComparison.OrdinalIgnoreCase) ||
                        !returnFrom.Equals(name, StringComparison.OrdinalIgnoreCase) || !TryNumber(sheet.Cell(row, 4), out var distance) || distance <= 0)
                        continue;

                    // A return distance that is missing or unreadable is taken as 0.
                    TryNumber(sheet.Cell(row + 1, 4), out var returnDistance);
                    if (returnDistance < 0)
                        continue;
                    if (sheet.Cell(row + 1, 7).GetString().Trim().Equals("Private", StringComparison.OrdinalIgnoreCase))
                        returnDistance = 0;

                    // Keys compare case-insensitively, so the first pair seen for a route sets its
                    // distances and later ones are ignored.
                    var key = $"{origin}|{name}|{returnTo}";
                    if (!clients.ContainsKey(key))
                        clients[key] = new Client { Origin = origin, Name = name, Distance = distance, ReturnTo = returnTo, ReturnDistance = returnDistance, Use = true };
                    // Only a matched pair skips its return row.
                    row++; // the return row is part of the pair
                }
            }
        }
        return [.. clients.Values];
    }

    /// <summary>A date typed into the cell: a real date, a serial number, or text like "1/15/2024".</summary>
    private static bool TryDate(IXLCell cell, out DateTime date)
    {
        date = default;
        if (cell.IsEmpty())
            return false;
        if (cell.DataType == XLDataType.DateTime)
        {
            date = cell.GetDateTime();
            return true;
        }
        if (cell.DataType == XLDataType.Number)
        {
            var serial = cell.GetDouble();
            // Rejecting serials outside this range keeps FromOADate from throwing.
            if (serial < 1 || serial > 2958465) // year 1900 to 9999 in date-time terms
                return false;
            date = DateTime.FromOADate(serial);
            return true;
        }
        var text = cell.GetString().Trim();
        // Text dates parse in the current culture, so whether "1/15/2024" is read depends on the
        // machine's settings.
        return !text.Equals("Date", StringComparison.OrdinalIgnoreCase) && DateTime.TryParse(text, out date);
    }

    /// <summary>A number typed into the cell: a numeric value or text with comma thousands (12,345).</summary>
    private static bool TryNumber(IXLCell cell, out decimal value)
    {
        value = default;
        if (cell.IsEmpty())
            return false;
        if (cell.DataType == XLDataType.Number)
        {
            value = (decimal)cell.GetDouble();
            return true;
        }
        // Text is parsed in the current culture, so "12,345" reads as twelve thousand only where
        // the comma is the group separator.
        return decimal.TryParse(cell.GetString().Trim(), out value);
    }
}
