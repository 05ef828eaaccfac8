/*
 * Holds one client visit in the Client table: the outbound leg from Origin to Name and the return
 * leg from Name to ReturnTo, each with its own distance, plus a business flag. Each trip setter
 * goes through the base Set and, only when Set reports a change, also raises change notices for
 * the three computed display values, so bound views refresh them even though none is stored.
 */
using System.ComponentModel;
using SARSLogbook.Data;

namespace SARSLogbook.BusinessObjects;

/// <summary>
/// A client to visit: where the trip starts, where it goes, how far,
/// and where it returns to.
/// </summary>
[Table("Client")]
public sealed class Client : PersistentObject
{
    private string? _origin;
    private string? _name;
    private string? _returnTo;
    private decimal _distance;
    private decimal _returnDistance;
    private bool _use;

    [Column("Origin"), DisplayName("From")]
    public string? Origin
    {
        get => _origin;
        set { if (Set(ref _origin, value)) { TripsChanged(); } }
    }

    [Column("Name"), DisplayName("Destination")]
    public string? Name
    {
        get => _name;
        set { if (Set(ref _name, value)) { TripsChanged(); } }
    }

    [Column("Distance"), DisplayName("Distance (km)")]
    public decimal Distance
    {
        get => _distance;
        set { if (Set(ref _distance, value)) { TripsChanged(); } }
    }

    [Column("ReturnTo"), DisplayName("Return to")]
    public string? ReturnTo
    {
        get => _returnTo;
        set { if (Set(ref _returnTo, value)) { TripsChanged(); } }
    }

    [Column("ReturnDistance"), DisplayName("Return (km)")]
    public decimal ReturnDistance
    {
        get => _returnDistance;
        set { if (Set(ref _returnDistance, value)) { TripsChanged(); } }
    }

    /// <summary>Business trip.</summary>
    [Column("Use"), DisplayName("Business")]
    public bool Use
    {
        get => _use;
        // Use feeds no computed value, so it raises only its own change through Set.
        set => Set(ref _use, value);
    }

    /// <summary>
    /// Not persisted; there is no column for it and it is always
    /// Distance + ReturnDistance.
    /// </summary>
    [DisplayName("Round trip (km)")]
    public decimal TotalTripDistance => Distance + ReturnDistance;

    /// <summary>
    /// With Origin "Office", Name "Clinic" and Distance 12.5 this reads "Office → Clinic (12.50
    /// km)"; a null Origin leaves the left side blank.
    /// </summary>
    [DisplayName("Trip there")]
    public string TripThere => $"{Origin} → {Name} ({Distance:0.00} km)";

    [DisplayName("Trip back")]
    public string TripBack => $"{Name} → {ReturnTo} ({ReturnDistance:0.00} km)";

    /// <summary>
    /// Any new property that reads Origin, Name, Distance, ReturnTo or ReturnDistance must be
    /// announced here as well, or bound views keep showing the old text.
    /// </summary>
    private void TripsChanged()
    {
        OnChanged(nameof(TotalTripDistance));
        OnChanged(nameof(TripThere));
        OnChanged(nameof(TripBack));
    }

    /// <summary>
    /// Only a null Name gets the fallback text; an empty Name returns empty.
    /// </summary>
    public override string ToString() => Name ?? "(no name)";
}
