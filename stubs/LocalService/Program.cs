// Stands in for the map service (suggest, place, distance) and the public-holiday service, on 127.0.0.1.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

// Crow-flies kilometres times this are roughly what the roads add; the minutes are at this speed.
const double RoadFactor = 1.3, KmPerHour = 70;

// Serves JSON from a loop that handles one request at a time. Holiday requests get a list for
// South Africa only, built from fixed dates and the Easter date. Place requests search, look up
// and measure between the entries read once from places.txt at start. Distances are straight-line
// kilometres scaled by a fixed factor, not real routes.
var at = Array.IndexOf(args, "--port");
var port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1], CultureInfo.InvariantCulture) : 5290;
var places = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "places.txt"))
    .Where(line => line.Length > 0 && !line.StartsWith('#'))
    .Select(line => line.Split('|'))
    .Select(f => new Place(f[0], f[1], f[2], double.Parse(f[3], CultureInfo.InvariantCulture), double.Parse(f[4], CultureInfo.InvariantCulture)))
    .ToDictionary(p => p.Id);

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/");
while (true)
{
    var context = listener.GetContext();
    var (status, body) = Answer(context.Request);
    var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, object) Answer(HttpListenerRequest request)
{
    var query = request.QueryString;
    var path = request.Url!.AbsolutePath;
    if (Regex.Match(path, @"^/api/v3/PublicHolidays/(\d+)/(\w+)/?$") is { Success: true } asked)
    {
        // Any country other than ZA gets a 404 here, whereas the public holiday service answers
        // for many countries.
        if (!asked.Groups[2].Value.Equals("ZA", StringComparison.OrdinalIgnoreCase))
            return (404, Error("Only South Africa (ZA) is known here."));
        return int.TryParse(asked.Groups[1].Value, out var year) && year is >= 1995 and <= 9999
            ? (200, Holidays(year))
            : (400, Error("The year must be 1995 or later."));
    }
    switch (path)
    {
        case "/suggest":
            if (string.IsNullOrWhiteSpace(query["q"])) return (400, Error("Say what to search for (q)."));
            var text = query["q"]!.Trim();
            return (200, new
            {
                suggestions = places.Values
                    .Where(p => p.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || p.Address.Contains(text, StringComparison.OrdinalIgnoreCase))
                    .Take(8)
                    .Select(p => new { id = p.Id, name = p.Name, detail = p.Address }),
            });
        case "/place":
            return Find(query["id"]) is { } place ? (200, new { id = place.Id, name = place.Name, address = place.Address }) : Missing(query["id"], "id");
        case "/distance":
            if (Find(query["from"]) is not { } from) return Missing(query["from"], "from");
            if (Find(query["to"]) is not { } to) return Missing(query["to"], "to");
            var km = Math.Round(GreatCircleKm(from, to) * RoadFactor, 1);
            return (200, new { km, minutes = (int)Math.Round(km / KmPerHour * 60) });
        default:
            return (404, Error($"There is nothing at {path}."));
    }
}

Place? Find(string? id) => id is not null && places.TryGetValue(id, out var place) ? place : null;

(int, object) Missing(string? id, string name) =>
    string.IsNullOrEmpty(id) ? (400, Error($"Say which place ({name}).")) : (404, Error($"No place has the id \"{id}\"."));

static object Error(string text) => new { error = text };

static double GreatCircleKm(Place a, Place b)
{
    static double Radians(double degrees) => degrees * Math.PI / 180;
    var dLat = Radians(b.Lat - a.Lat);
    var dLon = Radians(b.Lon - a.Lon);
    var h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Radians(a.Lat)) * Math.Cos(Radians(b.Lat)) * Math.Pow(Math.Sin(dLon / 2), 2);
    return 2 * 6371 * Math.Asin(Math.Sqrt(h));
}

static IEnumerable<object> Holidays(int year)
{
    var easter = Easter(year);
    (DateTime Date, string Name)[] days =
    [
        (new(year, 1, 1), "New Year's Day"), (new(year, 3, 21), "Human Rights Day"),
        (easter.AddDays(-2), "Good Friday"), (easter.AddDays(1), "Family Day"),
        (new(year, 4, 27), "Freedom Day"), (new(year, 5, 1), "Workers' Day"),
        (new(year, 6, 16), "Youth Day"), (new(year, 8, 9), "National Women's Day"),
        (new(year, 9, 24), "Heritage Day"), (new(year, 12, 16), "Day of Reconciliation"),
        (new(year, 12, 25), "Christmas Day"), (new(year, 12, 26), "Day of Goodwill"),
    ];
    // The Monday after a holiday on a Sunday is a holiday too, unless it is one already.
    var observed = days
        .Where(d => d.Date.DayOfWeek == DayOfWeek.Sunday && !days.Any(o => o.Date == d.Date.AddDays(1)))
        .Select(d => (Date: d.Date.AddDays(1), Name: d.Name + " (observed)"));
    return days.Concat(observed).OrderBy(d => d.Date)
        .Select(d => new { date = d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), localName = d.Name, name = d.Name });
}

// Easter Sunday in the Gregorian calendar (the anonymous algorithm of Meeus, Jones and Butcher).
static DateTime Easter(int year)
{
    int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4;
    int f = (b + 8) / 25, g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30;
    int i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
    int month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
    return new DateTime(year, month, day);
}

record Place(string Id, string Name, string Address, double Lat, double Lon);
