using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SARSLogbook.Data;

/// <summary>
/// A persistent business object: it gives a stable identity (Oid), knows whether it has been
/// saved yet (IsNew), and raises INotifyPropertyChanged so the forms can bind to it.
/// </summary>
public abstract class PersistentObject : INotifyPropertyChanged
{
    /// <summary>Identity. Never a logbook number, which is the user's and may change.</summary>
    internal Guid Oid { get; set; } = Guid.NewGuid();

    /// <summary>Has this object ever been stored? A save of a new object is an insert; of one already stored, an update.</summary>
    internal bool IsNew { get; set; } = true;

    /// <summary>The store's concurrency stamp; null until the object has been stored.</summary>
    internal int? LockField { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Sets a property and raises PropertyChanged in one breath, so a generated property is
    /// three lines instead of nine. Returns false when the value is unchanged.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // The default comparer uses the type's own equality, so assigning an equal string raises
        // no event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // Raised after the field is stored, so a handler reading the property sees the new value.
        OnChanged(name);
        return true;
    }

    /// <summary>
    /// A null name is passed through. By convention, a null property name means every property
    /// changed.
    /// </summary>
    protected void OnChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Each construction gets a fresh Oid and IsNew true, so an object read back from the store
    /// must have both set.
    /// </summary>
    protected PersistentObject() { }
}

public static class LogbookStoreExtensions
{
    /// <summary>
    /// Wraps the one item in a one-element collection and hands it to the batch Save.
    /// </summary>
    public static void Save<T>(this ILogbookStore store, T item) where T : PersistentObject =>
        store.Save<T>([item]);
}
