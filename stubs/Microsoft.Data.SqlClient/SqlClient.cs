// Stands in for SQL Server and Microsoft.Data.SqlClient (neither runs here), handing the storage on to SQLite.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// The data source is the folder that holds the databases and the initial catalog a database's name, kept in
/// the file &lt;catalog&gt;.db there.
/// </summary>
public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    public string DataSource => Find("Data Source", "Server");
    public string InitialCatalog => Find("Initial Catalog", "Database");

    private string Find(params string[] keys) =>
        keys.Select(k => TryGetValue(k, out var v) ? Convert.ToString(v) : null).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";

    /// <summary>The database's file: the catalog's name in the data source's folder.</summary>
    internal string DatabaseFile => Path.Combine(DataSource, InitialCatalog + ".db");
}

/// <summary>
/// The database's file is attached as the dbo schema, so T-SQL written as dbo.[Table] runs as it is.
/// </summary>
public sealed class SqlConnection : IDisposable
{
    private readonly SqlConnectionStringBuilder _builder;

    static SqlConnection() => SQLitePCL.Batteries_V2.Init();

    public SqlConnection(string connectionString) => _builder = new SqlConnectionStringBuilder(connectionString);

    internal SqliteConnection? Inner { get; private set; }

    public void Open()
    {
        var file = _builder.DatabaseFile;
        if (_builder.InitialCatalog.Length == 0 || !File.Exists(file))
            throw new InvalidOperationException($"Cannot open database \"{_builder.InitialCatalog}\" in {_builder.DataSource}: there is no {Path.GetFileName(file)}.");
        // Unpooled, so no connection comes back from a pool with a file still attached.
        Inner = new SqliteConnection("Data Source=:memory:;Pooling=False");
        Inner.Open();
        using var attach = Inner.CreateCommand();
        attach.CommandText = "ATTACH DATABASE $file AS dbo";
        attach.Parameters.AddWithValue("$file", file);
        attach.ExecuteNonQuery();
    }

    public SqlTransaction BeginTransaction() => new(Opened(Inner).BeginTransaction());

    internal static SqliteConnection Opened(SqliteConnection? inner) => inner ?? throw new InvalidOperationException("The connection is not open.");

    public void Dispose() => Inner?.Dispose();
}

/// <summary>Committed, or rolled back when disposed without a commit.</summary>
public sealed class SqlTransaction : IDisposable
{
    internal SqlTransaction(SqliteTransaction inner) => Inner = inner;
    internal SqliteTransaction Inner { get; }
    public void Commit() => Inner.Commit();
    public void Dispose() => Inner.Dispose();
}

public sealed class SqlParameter
{
    public SqlParameter(string parameterName, SqlDbType dbType) { ParameterName = parameterName; SqlDbType = dbType; }
    public string ParameterName { get; }
    public SqlDbType SqlDbType { get; }
    public object? Value { get; set; }
}

public sealed class SqlParameterCollection
{
    internal List<SqlParameter> Items { get; } = [];
    public SqlParameter Add(SqlParameter parameter) { Items.Add(parameter); return parameter; }
    public SqlParameter Add(string parameterName, SqlDbType dbType) => Add(new SqlParameter(parameterName, dbType));
}

public sealed class SqlCommand : IDisposable
{
    private SqliteCommand? _inner;

    public SqlCommand() { }
    public SqlCommand(string commandText, SqlConnection connection) { CommandText = commandText; Connection = connection; }

    public SqlConnection? Connection { get; set; }
    public SqlTransaction? Transaction { get; set; }
    public string CommandText { get; set; } = "";
    public SqlParameterCollection Parameters { get; } = new();

    public object? ExecuteScalar() => Prepare().ExecuteScalar();
    public int ExecuteNonQuery() => Prepare().ExecuteNonQuery();
    public SqlDataReader ExecuteReader() => new(Prepare().ExecuteReader());

    /// <summary>
    /// The SQLite command for the T-SQL as it stands now, whose ISNULL(a, b) SQLite reads as IFNULL(a, b).
    /// The parameters are bound again each time, since a command is run again with new values.
    /// </summary>
    private SqliteCommand Prepare()
    {
        _inner ??= SqlConnection.Opened(Connection?.Inner).CreateCommand();
        _inner.Transaction = Transaction?.Inner;
        _inner.CommandText = System.Text.RegularExpressions.Regex.Replace(CommandText, @"\bISNULL\s*\(", "IFNULL(",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        _inner.Parameters.Clear();
        foreach (var p in Parameters.Items)
            _inner.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
        return _inner;
    }

    public void Dispose() => _inner?.Dispose();
}

public sealed class SqlDataReader : IDisposable
{
    private readonly SqliteDataReader _reader;

    internal SqlDataReader(SqliteDataReader reader) => _reader = reader;

    public bool Read() => _reader.Read();
    public bool IsDBNull(int i) => _reader.IsDBNull(i);
    public Guid GetGuid(int i) => _reader.GetGuid(i);
    public int GetInt32(int i) => _reader.GetInt32(i);
    public object GetValue(int i) => _reader.GetValue(i);

    public void Dispose() => _reader.Dispose();
}
