using System.ComponentModel;

namespace SARSLogbook.BusinessObjects;

/// <summary>
/// One row of the logbook sheet: date, opening and closing kilometres,
/// business kilometres, where from, where to, reason. Not a table.
/// </summary>
public sealed class TravelRecord
{
    public DateTime? Date { get; set; }

    [DisplayName("Opening km")]
    public decimal OpeningKM { get; set; }

    [DisplayName("Closing km")]
    public decimal ClosingKM { get; set; }

    [DisplayName("Business km")]
    public decimal BusinessKm { get; set; }

    /// <summary>The Origin the journey left from.</summary>
    public string From { get; set; } = string.Empty;

    /// <summary>The Name it went to.</summary>
    public string To { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;
}
