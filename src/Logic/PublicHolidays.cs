// PublicHolidays.cs
//
// South Africa's public holidays for a year, fetched from the public Nager.Date service.
namespace SARSLogbook.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

public static class PublicHolidays {
    /// <summary>The server a default-configured copy of the application asks.</summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("SARSLOGBOOK_HOLIDAYS") is { Length: > 0 } server
        ? server.TrimEnd('/')
        : "https://date.nager.at";

    /// <summary>
    /// One client is shared by every call, with a 20-second timeout.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public sealed record Holiday(DateTime Date, string Name);


    // The year and the country code are both part of the URL.
    public static async Task<List<Holiday>> SouthAfricaAsync(int year,
        CancellationToken ct = default) {
        // A failed status throws from GetFromJsonAsync. A null body gives an empty year.
        var rows = await Http.GetFromJsonAsync<List<Dto>>(
            $"{Server}/api/v3/PublicHolidays/{year}/ZA", ct) ?? [];

        // Entries with a missing or unreadable date are dropped rather than failing the whole
        // year. The time of day is discarded.
        return rows
            .Where(h => DateTime.TryParse(h.Date, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
            .Select(h => new Holiday(
                DateTime.Parse(h.Date!, CultureInfo.InvariantCulture).Date,
                string.IsNullOrWhiteSpace(h.LocalName) ? h.Name ?? "Public holiday" : h.LocalName))
            .ToList();
    }


    sealed class Dto {
        public string? Date { get; set; }
        public string? LocalName { get; set; }
        public string? Name { get; set; }
    }
}
