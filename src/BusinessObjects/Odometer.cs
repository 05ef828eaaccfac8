/*
 * Records one month's opening and closing odometer readings in the Odometer table and derives the
 * total and business kilometres from them. Month is snapped to the first day and drives the sheet
 * name taken from LogbookMonth. Changing a reading re-announces both totals, and InBook has no
 * column mapping and raises its own change.
 */
using System.ComponentModel;
using SARSLogbook.Data;
using SARSLogbook.Logic;

namespace SARSLogbook.BusinessObjects;

/// <summary>
/// One month's odometer: opening, closing, and whether that month is in
/// the workbook.
/// </summary>
[Table("Odometer")]
public sealed class Odometer : PersistentObject
{
    /// <summary>
    /// Applied to every month alike: 2,500 km driven gives 2,000 business km.
    /// </summary>
    public const decimal BusinessShare = 0.80m;

    private DateTime _month;
    private decimal _openingKm;
    private decimal _closingKm;
    private bool _inBook;

    /// <summary>Always the first of the month.</summary>
    [Column("Month"), DisplayName("Month")]
    public DateTime Month
    {
        get => _month;
        // Any day in a month, and any time of day, becomes the 1st at midnight, so 15 March and 31
        // March store the same value; SheetName is re-announced because it is derived from Month.
        set { if (Set(ref _month, new DateTime(value.Year, value.Month, 1))) { OnChanged(nameof(SheetName)); } }
    }

    [Column("OpeningKm"), DisplayName("Opening km")]
    public decimal OpeningKM
    {
        get => _openingKm;
        set { if (Set(ref _openingKm, value)) { TotalsChanged(); } }
    }

    [Column("ClosingKm"), DisplayName("Closing km")]
    public decimal ClosingKM
    {
        get => _closingKm;
        set { if (Set(ref _closingKm, value)) { TotalsChanged(); } }
    }

    /// <summary>
    /// With OpeningKM 10,000 and ClosingKM 12,500 this gives 2,500.
    /// </summary>
    [DisplayName("Total km")]
    public decimal TotalKM => ClosingKM - OpeningKM;

    [DisplayName("Business km (80%)")]
    public decimal TotalBusinessKM => TotalKM * BusinessShare;

    [DisplayName("Sheet")]
    public string SheetName => LogbookMonth.SheetNameFor(Month);

    /// <summary>Whether the month has a sheet in the workbook; not saved.</summary>
    [DisplayName("In book")]
    public bool InBook
    {
        get => _inBook;
        set
        {
            // Raises the change only on a real change, in the same way Set does for the mapped
            // properties.
            if (_inBook == value)
            {
                return;
            }

            _inBook = value;
            OnChanged(nameof(InBook));
        }
    }

    private void TotalsChanged()
    {
        OnChanged(nameof(TotalKM));
        OnChanged(nameof(TotalBusinessKM));
    }

    public override string ToString() => SheetName;
}
