using System.ComponentModel;
using SARSLogbook.Data;

namespace SARSLogbook.BusinessObjects;

/// <summary>
/// A date the book does not print a row for, even on a working day.
/// </summary>
[Table("ExcludedDate")]
public sealed class ExcludedDate : PersistentObject
{
    private DateTime _exDate;
    private string? _reason;

    [Column("ExDate"), DisplayName("Date")]
    public DateTime ExDate
    {
        get => _exDate;
        // The time is dropped, so 14:30 is stored as midnight and one day matches as one day.
        set => Set(ref _exDate, value.Date);
    }

    [Column("Reason"), DisplayName("Reason")]
    public string? Reason
    {
        get => _reason;
        set => Set(ref _reason, value);
    }

    public override string ToString() => $"{ExDate:yyyy-MM-dd} {Reason}";
}
