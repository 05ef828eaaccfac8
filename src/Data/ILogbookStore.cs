using System.Collections.Generic;

namespace SARSLogbook.Data;

/// <summary>
/// The shape of a data store: what Load, Save and Delete promise.
/// </summary>
public interface ILogbookStore
{
    /// <summary>Proven before anything reads a table.</summary>
    void CheckConnection();

    /// <summary>What to show for where the data lives, for the title bar.</summary>
    string Describe();

    /// <summary>
    /// Every row of T's table, in file order.
    /// </summary>
    List<T> Load<T>() where T : PersistentObject, new();
    /// <summary>
    /// A batch from one table. The file store rejects the whole batch if any row changed elsewhere.
    /// </summary>
    void Save<T>(IEnumerable<T> items) where T : PersistentObject;
    void Delete<T>(IEnumerable<T> items) where T : PersistentObject;
}
