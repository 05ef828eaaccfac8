/*
 * Keeps every table in one JSON file in the given folder, with one array of row objects per table
 * name, each row holding Oid, Lock and one entry per column from LogbookDb.Map. Load turns rows
 * back into objects through reflection. Save and Delete read the whole file, change the arrays in
 * memory, check each item's Lock against its stored row, and write the file back only if every
 * item passes. Lock works as a row version: it starts at 1, rises by one per save, and is copied
 * onto the objects only after the write succeeds.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using SARSLogbook.BusinessObjects;

namespace SARSLogbook.Data;

/// <summary>
/// The one file: a JSON document with one array of rows per table,
/// kept in the given folder. Each row carries its Oid and a Lock that
/// is checked before a save or a delete.
/// </summary>
public sealed class LogbookFile : ILogbookStore
{
    public const string FileName = "SARS Logbook lists.json";

    public LogbookFile(string folder) => Folder = folder;

    public string Folder { get; }
    public string FilePath => Path.Combine(Folder, FileName);

    public void CheckConnection()
    {
        // Creating the folder lets a first run pass; with no file, Read returns an empty document,
        // so only an unreadable file fails here.
        Directory.CreateDirectory(Folder);
        Read(); // fails now, not when the form is open
    }

    /// <summary>Where this store is; shown in the title bar.</summary>
    public string Describe() => FilePath;

    public List<T> Load<T>() where T : PersistentObject, new()
    {
        var map = LogbookDb.Map(typeof(T));
        var result = new List<T>();

        foreach (var node in Rows(Read(), map.Table))
        {
            // Entries that are not objects are skipped; each kept row needs a parsable Oid, or
            // Guid.Parse throws.
            if (node is not JsonObject row)
            {
                continue;
            }

            var item = new T
            {
                Oid = Guid.Parse((string)row["Oid"]!),
                LockField = (int?)row["Lock"],
                IsNew = false,
            };
            // A column missing from a row reads as null and becomes the type's default, so such
            // rows still load with 0, false, null or DateTime.MinValue.
            foreach (var column in map.Columns)
            {
                column.Property.SetValue(item, FromJson(row[column.Name], column.Property.PropertyType));
            }

            result.Add(item);
        }

        return result;
    }

    public void Save<T>(IEnumerable<T> items) where T : PersistentObject
    {
        var list = items.ToList();
        if (list.Count == 0)
        {
            return;
        }

        // The table comes from the first item's runtime type and is used for every item in the
        // list.
        var map = LogbookDb.Map(list[0].GetType());
        var document = Read();
        var rows = Rows(document, map.Table);
        // New lock values are applied only after Write, so a conflict partway through leaves every
        // object's IsNew and LockField unchanged and writes nothing to disk.
        var lockFields = new List<(T Item, int Lock)>();

        foreach (var item in list)
        {
            var index = IndexOf(rows, item.Oid);
            int newLock;
            if (item.IsNew)
            {
                // A new item whose Oid already has a row is treated as a conflict rather than
                // overwriting that row.
                if (index >= 0)
                {
                    throw Changed(map);
                }

                newLock = 1;
                rows.Add(ToJson(map, item, newLock));
            }
            else
            {
                // An item loaded with Lock 3 saves only if the row still says 3, and then writes
                // 4; if another save already wrote 4, the whole batch stops. A missing Lock and a
                // null LockField also match, and the next lock is then 1.
                if (index < 0 || (int?)rows[index]!["Lock"] != item.LockField)
                {
                    throw Changed(map);
                }

                newLock = (item.LockField ?? 0) + 1;
                rows[index] = ToJson(map, item, newLock);
            }

            lockFields.Add((item, newLock));
        }

        Write(document);
        foreach (var (item, newLock) in lockFields)
        {
            item.IsNew = false;
            item.LockField = newLock;
        }
    }

    public void Delete<T>(IEnumerable<T> items) where T : PersistentObject
    {
        // Items that were never saved have no row, so they are dropped before any check.
        var list = items.Where(i => !i.IsNew).ToList();
        if (list.Count == 0)
        {
            return;
        }

        var map = LogbookDb.Map(list[0].GetType());
        var document = Read();
        var rows = Rows(document, map.Table);
        foreach (var item in list)
        {
            // The index is looked up again for each item because RemoveAt shifts the rows after
            // it.
            var index = IndexOf(rows, item.Oid);
            if (index < 0 || (int?)rows[index]!["Lock"] != item.LockField)
            {
                throw Changed(map);
            }

            rows.RemoveAt(index);
        }

        Write(document);
    }

    public LogbookFile CopyTo(string folder)
    {
        var destination = new LogbookFile(folder);
        // Copies only when the target is a different folder, ignoring case, has no file yet and
        // this file exists; otherwise it just returns a store for that folder, so an existing file
        // there is never overwritten.
        if (!string.Equals(Path.GetFullPath(folder), Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase)
            && !File.Exists(destination.FilePath) && File.Exists(FilePath))
        {
            Directory.CreateDirectory(folder);
            File.Copy(FilePath, destination.FilePath);
        }
        return destination;
    }

    private static DBConcurrencyException Changed(LogbookDb.TableMap map)
        => new($"This {map.Table.ToLowerInvariant()} was changed or deleted somewhere else since it was loaded. Reload and try again.");

    private static int IndexOf(JsonArray rows, Guid oid)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i] is JsonObject row && Guid.TryParse((string)row["Oid"], out var found) && found == oid)
            {
                return i;
            }
        }
        return -1;
    }

    private static JsonArray Rows(JsonObject doc, string table)
    {
        if (doc[table] is JsonArray existing)
        {
            return existing;
        }

        var created = new JsonArray();
        doc[table] = created;
        return created;
    }

    private JsonObject Read()
    {
        if (!File.Exists(FilePath))
        {
            // This empty document reaches disk only when a later Save or Delete writes it.
            return new JsonObject { ["Version"] = 1 };
        }

        try
        {
            // JSON that is not an object, such as an array, is refused in the same way as text
            // that cannot be parsed.
            return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject
                ?? throw new InvalidDataException("it is empty");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            throw new InvalidDataException($"{FilePath} could not be read ({ex.Message}). It is left as it is.", ex);
        }
    }

    private void Write(JsonObject doc)
    {
        Directory.CreateDirectory(Folder);
        // Writing to a side file and then moving it over the real one means a failed write leaves
        // the previous file intact.
        var temp = FilePath + ".saving";
        File.WriteAllText(temp, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, FilePath, overwrite: true);
    }

    private static JsonObject ToJson(LogbookDb.TableMap map, PersistentObject item, int lockField)
    {
        var row = new JsonObject { ["Oid"] = item.Oid.ToString(), ["Lock"] = lockField };
        foreach (var column in map.Columns)
        {
            row[column.Name] = ToJson(column.Property.GetValue(item));
        }
        return row;
    }

    private static JsonNode? ToJson(object? value) => value switch
    {
        null => null,
        // A date that was never set is saved as no value.
        DateTime date when date == DateTime.MinValue => null,
        DateTime date => JsonValue.Create(date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
        decimal number => JsonValue.Create(number),
        int number => JsonValue.Create(number),
        bool flag => JsonValue.Create(flag),
        Guid guid => JsonValue.Create(guid.ToString()),
        _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture)),
    };

    private static object? FromJson(JsonNode? node, Type type)
    {
        if (node is null)
        {
            // A null node gives 0, false or DateTime.MinValue for value types, and null for
            // nullable and reference types; a MinValue date is written back as null, so an unset
            // date round-trips.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(DateTime))
        {
            // Only the exact format written by ToJson is accepted; sub-second parts and
            // DateTimeKind are not kept across a save.
            return DateTime.ParseExact((string)node!, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }
        if (t == typeof(decimal))
        {
            return (decimal)node!;
        }
        if (t == typeof(int))
        {
            return (int)node!;
        }
        if (t == typeof(bool))
        {
            return (bool)node!;
        }
        if (t == typeof(Guid))
        {
            return Guid.Parse((string)node!);
        }
        if (t == typeof(string))
        {
            return (string?)node;
        }
        // Other types come back through the invariant culture, matching the invariant
        // Convert.ToString used when writing.
        return Convert.ChangeType((string)node!, t, CultureInfo.InvariantCulture);
    }
}
