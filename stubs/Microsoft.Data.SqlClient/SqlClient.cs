// Stands in for SQL Server and Microsoft.Data.SqlClient (neither runs here): the members LogbookDb calls,
// handing the storage on to SQLite. The data source is the folder of the databases, the initial catalog a
// database's name; its file is attached as the dbo schema, so T-SQL written as dbo.[Table] runs as it is.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    public string DataSource => Find("Data Source", "Server", "Address", "Addr");
    public string InitialCatalog => Find("Initial Catalog", "Database");

    private string Find(params string[] keys) =>
        keys.Select(k => TryGetValue(k, out var v) ? Convert.ToString(v) : null).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";

    /// <summary>The database's file: the catalog's name in the data source's folder.</summary>
    internal string DatabaseFile => Path.Combine(DataSource, InitialCatalog + ".db");
}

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
        Inner = new SqliteConnection("Data Source=:memory:");
        Inner.Open();
        using var attach = Inner.CreateCommand();
        attach.CommandText = "ATTACH DATABASE $file AS dbo";
        attach.Parameters.AddWithValue("$file", file);
        attach.ExecuteNonQuery();
    }

    public SqlTransaction BeginTransaction() => new(Open(Inner).BeginTransaction());

    internal static SqliteConnection Open(SqliteConnection? inner) => inner ?? throw new InvalidOperationException("The connection is not open.");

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
    public SqlCommand() { }
    public SqlCommand(string commandText, SqlConnection connection) { CommandText = commandText; Connection = connection; }

    public SqlConnection? Connection { get; set; }
    public SqlTransaction? Transaction { get; set; }
    public string CommandText { get; set; } = "";
    public SqlParameterCollection Parameters { get; } = new();

    public object? ExecuteScalar() { using var c = Prepare(); return c.ExecuteScalar(); }
    public int ExecuteNonQuery() { using var c = Prepare(); return c.ExecuteNonQuery(); }
    public SqlDataReader ExecuteReader() => new(Prepare());

    /// <summary>The SQLite command for the T-SQL, whose ISNULL(a, b) SQLite reads as IFNULL(a, b).</summary>
    private SqliteCommand Prepare()
    {
        var command = SqlConnection.Open(Connection?.Inner).CreateCommand();
        command.Transaction = Transaction?.Inner;
        command.CommandText = System.Text.RegularExpressions.Regex.Replace(CommandText, @"\bISNULL\s*\(", "IFNULL(",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        foreach (var p in Parameters.Items)
            command.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
        return command;
    }

    public void Dispose() { }
}

public sealed class SqlDataReader : IDisposable
{
    private readonly SqliteCommand _command;
    private readonly SqliteDataReader _reader;

    internal SqlDataReader(SqliteCommand command) { _command = command; _reader = command.ExecuteReader(); }

    public bool Read() => _reader.Read();
    public bool IsDBNull(int i) => _reader.IsDBNull(i);
    public Guid GetGuid(int i) => _reader.GetGuid(i);
    public int GetInt32(int i) => _reader.GetInt32(i);
    public object GetValue(int i) => _reader.GetValue(i);

    public void Dispose() { _reader.Dispose(); _command.Dispose(); }
}
