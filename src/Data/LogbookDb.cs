/*
 * Reads and writes persistent objects in SQL Server, deriving each class's table and columns from
 * its [Table] and [Column] attributes. Load returns only rows whose GCRecord is NULL and fills the
 * mapped properties. Save inserts new items or updates existing ones in a single transaction, and
 * Delete removes rows in a single transaction. Updates and deletes match both Oid and the current
 * OptimisticLockField value, so a stale object causes a DBConcurrencyException. Table maps are
 * built once per type and cached in a static dictionary shared by all instances.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.SqlClient;

namespace SARSLogbook.Data;

// The backend: the app's own database. Optimistic lock field (Oid / OptimisticLockField / GCRecord).
// Plain ADO.NET - each table maps to its persistent class by reflection.
public sealed class LogbookDb : ILogbookStore
{
    private readonly string _connectionString;

    public LogbookDb(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// Returns a connection that is already open; each caller disposes it with a using declaration.
    /// </summary>
    private SqlConnection Open()
    {
        var c = new SqlConnection(_connectionString);
        c.Open();
        return c;
    }

    // Startup check - throws a readable error if the database cannot be reached.
    public void CheckConnection()
    {
        using var c = Open();
        // Forces a real round trip against a known table, so bad credentials or a missing schema
        // fail here rather than on first use.
        using var cmd = new SqlCommand("SELECT COUNT(*) FROM dbo.Odometer", c);
        cmd.ExecuteScalar();
    }

    public string Describe()
    {
        // Builds the label from the server and database names only, so other connection string
        // parts are not shown.
        var b = new SqlConnectionStringBuilder(_connectionString);
        return b.DataSource + " · " + b.InitialCatalog;
    }

    public List<T> Load<T>() where T : PersistentObject, new()
    {
        var map = Map<T>();
        var list = new List<T>();
        using var c = Open();
        // Oid is column 0 and the lock is column 1, so mapped columns start at reader index 2,
        // hence the i + 2 below.
        var sql = $"SELECT [Oid], [OptimisticLockField], {string.Join(", ", map.Columns.Select(col => "[" + col.Name + "]"))} " +
                  $"FROM dbo.[{map.Table}] WHERE [GCRecord] IS NULL";
        using var cmd = new SqlCommand(sql, c);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // A NULL lock column becomes a null LockField, which Update and Delete then match with
            // the IS NULL branch.
            var item = new T { Oid = rd.GetGuid(0), LockField = rd.IsDBNull(1) ? null : rd.GetInt32(1), IsNew = false };
            for (var i = 0; i < map.Columns.Count; i++)
            {
                var col = map.Columns[i];
                var raw = rd.IsDBNull(i + 2) ? null : rd.GetValue(i + 2);
                col.Property.SetValue(item, FromDb(raw, col.Property.PropertyType));
            }
            list.Add(item);
        }
        return list;
    }

    public void Save<T>(T item) where T : PersistentObject => Save([item]);

    public void Save<T>(IEnumerable<T> items) where T : PersistentObject
    {
        var list = items.ToList();
        if (list.Count == 0) return;
        // The first item's runtime type picks the table for the whole batch.
        var map = Map(list[0].GetType());
        using var c = Open();
        using var tx = c.BeginTransaction();
        // New lock values are held back until Commit succeeds: if any update throws, the
        // transaction is disposed uncommitted and no object is left with a lock value the database
        // never got. Inserts store 1, and an update turns 3 into 4, or null into 1, matching
        // ISNULL(...,0)+1 in SQL.
        var saved = new List<(T Item, int Lock)>();
        foreach (var item in list)
        {
            if (item.IsNew)
            {
                Insert(c, tx, map, item);
                saved.Add((item, 1));
            }
            else
            {
                Update(c, tx, map, item);
                saved.Add((item, (item.LockField ?? 0) + 1));
            }
        }
        tx.Commit();
        foreach (var (item, lockValue) in saved)
        {
            item.IsNew = false;
            item.LockField = lockValue;
        }
    }

    public void Delete<T>(IEnumerable<T> items) where T : PersistentObject
    {
        // Items still marked new were never written, so there is no row to delete.
        var list = items.Where(i => !i.IsNew).ToList();
        if (list.Count == 0) return;
        var map = Map(list[0].GetType());
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = new SqlCommand
        {
            Connection = c,
            Transaction = tx,
            CommandText = $"DELETE FROM dbo.[{map.Table}] WHERE [Oid] = @Oid " +
                          $"AND [GCRecord] IS NULL AND ([OptimisticLockField] = @Lock OR ([OptimisticLockField] IS NULL AND @Lock IS NULL))",
        };
        // Both parameters are created once and their values reset for each item.
        var pOid = cmd.Parameters.Add("@Oid", SqlDbType.UniqueIdentifier);
        var pLock = cmd.Parameters.Add("@Lock", SqlDbType.Int);
        foreach (var item in list)
        {
            pOid.Value = item.Oid;
            pLock.Value = item.LockField ?? (object)DBNull.Value;
            // Zero affected rows means the lock value moved or the row is gone; throwing leaves
            // the transaction uncommitted, so earlier deletes in the batch are not kept.
            if (cmd.ExecuteNonQuery() == 0)
                throw new DBConcurrencyException("This " + map.Table.ToLowerInvariant() + " was changed or deleted somewhere else since it was loaded. Reload and try again.");
        }
        tx.Commit();
    }

    private static void Insert(SqlConnection c, SqlTransaction tx, TableMap map, PersistentObject item)
    {
        // Parameters @p0, @p1, … follow the column order that AddValues uses.
        using var cmd = new SqlCommand
        {
            Connection = c,
            Transaction = tx,
            CommandText = $"INSERT INTO dbo.[{map.Table}] ([Oid], [OptimisticLockField], [GCRecord], {string.Join(", ", map.Columns.Select(col => "[" + col.Name + "]"))}) " +
                          $"VALUES (@Oid, 1, NULL, {string.Join(", ", map.Columns.Select((_, i) => $"@p{i}"))})",
        };
        cmd.Parameters.Add(new SqlParameter("@Oid", SqlDbType.UniqueIdentifier) { Value = item.Oid });
        AddValues(cmd, map, item);
        cmd.ExecuteNonQuery();
    }

    private static void Update(SqlConnection c, SqlTransaction tx, TableMap map, PersistentObject item)
    {
        // The lock is incremented in the same statement that checks it, so two concurrent saves
        // cannot both match the old value.
        using var cmd = new SqlCommand
        {
            Connection = c,
            Transaction = tx,
            CommandText = $"UPDATE dbo.[{map.Table}] SET {string.Join(", ", map.Columns.Select((col, i) => $"[{col.Name}] = @p{i}"))}, " +
                          $"[OptimisticLockField] = ISNULL([OptimisticLockField], 0) + 1 WHERE [Oid] = @Oid " +
                          $"AND [GCRecord] IS NULL AND ([OptimisticLockField] = @Lock OR ([OptimisticLockField] IS NULL AND @Lock IS NULL))",
        };
        cmd.Parameters.Add(new SqlParameter("@Oid", SqlDbType.UniqueIdentifier) { Value = item.Oid });
        cmd.Parameters.Add(new SqlParameter("@Lock", SqlDbType.Int) { Value = item.LockField ?? (object)DBNull.Value });
        AddValues(cmd, map, item);
        if (cmd.ExecuteNonQuery() == 0)
            throw new DBConcurrencyException("This " + map.Table.ToLowerInvariant() + " was changed or deleted somewhere else since it was loaded. Reload and try again.");
    }

    private static void AddValues(SqlCommand cmd, TableMap map, PersistentObject item)
    {
        for (var i = 0; i < map.Columns.Count; i++)
        {
            var col = map.Columns[i];
            cmd.Parameters.Add(new SqlParameter($"@p{i}", col.SqlType) { Value = ToDb(col.Property.GetValue(item)) });
        }
    }

    /// <summary>
    /// A null becomes DBNull, and DateTime.MinValue is treated as an unset date.
    /// </summary>
    private static object ToDb(object? value) => value switch
    {
        null => DBNull.Value,
        DateTime d when d == DateTime.MinValue => DBNull.Value, // nullable dates store NULL, not 1/1/0001
        _ => value,
    };

    private static object? FromDb(object? value, Type type)
    {
        // NULL gives the property type's default, for example false for bool, 0 for int, or null
        // for int?.
        if (value is null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        var t = Nullable.GetUnderlyingType(type) ?? type;
        // Values already of the target type pass through, and others are converted with the
        // invariant culture so the result does not depend on machine locale.
        return t.IsInstanceOfType(value) ? value : Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
    }

    private static readonly Dictionary<Type, TableMap> Maps = [];
    private static TableMap Map<T>() => Map(typeof(T));

    /// <summary>
    /// The lock makes concurrent first calls for a type build and store one map. Only public
    /// instance properties with [Column] are mapped, and a type without [Table] throws.
    /// </summary>
    internal static TableMap Map(Type type)
    {
        lock (Maps)
        {
            if (Maps.TryGetValue(type, out var existing)) return existing;
            var table = type.GetCustomAttribute<TableAttribute>()?.Name
                        ?? throw new InvalidOperationException(type.Name + " has no [Table] attribute.");
            var columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new { Property = p, Column = p.GetCustomAttribute<ColumnAttribute>() })
                .Where(x => x.Column is not null)
                .Select(x => new ColumnMap(x.Column!.Name, x.Property, SqlTypeOf(x.Property.PropertyType)))
                .ToList();
            var map = new TableMap(table, columns);
            Maps[type] = map;
            return map;
        }
    }

    /// <summary>
    /// Nullable types use their underlying type. decimal maps to Money, and any type not listed,
    /// such as string, falls back to NVarChar.
    /// </summary>
    private static SqlDbType SqlTypeOf(Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (t == typeof(decimal)) return SqlDbType.Money;
        if (t == typeof(DateTime)) return SqlDbType.DateTime;
        if (t == typeof(bool)) return SqlDbType.Bit;
        if (t == typeof(int)) return SqlDbType.Int;
        if (t == typeof(Guid)) return SqlDbType.UniqueIdentifier;
        return SqlDbType.NVarChar;
    }

    /// <summary>
    /// Pairs a column name with the property it fills and the SQL type used for its parameter.
    /// </summary>
    internal sealed record ColumnMap(string Name, PropertyInfo Property, SqlDbType SqlType);
    internal sealed record TableMap(string Table, List<ColumnMap> Columns);
}
