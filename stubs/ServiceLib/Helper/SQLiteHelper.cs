// Stand-in for the engine library: ServiceLib.Helper.SQLiteHelper, the one connection to guiConfigs/guiNDB.db
// (servers, subscriptions, routing, per-server test results). Values always go in as parameters (@p0, @p1, ...).
using Microsoft.Data.Sqlite;
using ServiceLib.Common;

namespace ServiceLib.Helper;

public sealed class SQLiteHelper
{
    public static SQLiteHelper Instance { get; } = new();

    private const string Schema = """
        CREATE TABLE IF NOT EXISTS ProfileItem (IndexId TEXT PRIMARY KEY, Subid TEXT NOT NULL, Sort INTEGER NOT NULL, Data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS SubItem (Id TEXT PRIMARY KEY, Sort INTEGER NOT NULL, Data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS RoutingItem (Id TEXT PRIMARY KEY, IsActive INTEGER NOT NULL, Data TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS ProfileExItem (IndexId TEXT PRIMARY KEY, Delay INTEGER NOT NULL, Speed TEXT NOT NULL);
        """;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private SqliteConnection? _conn;

    /// <summary>Runs work on the open connection, one caller at a time; the database opens on first use.</summary>
    public async Task<T> RunAsync<T>(Func<SqliteConnection, T> work)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_conn is null)
            {
                var c = new SqliteConnection($"Data Source={Utils.GetConfigPath("guiNDB.db")}");
                c.Open();
                Exec(c, Schema);
                _conn = c;
            }
            return work(_conn);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Runs one statement; args bind to @p0, @p1, ...</summary>
    public static int Exec(SqliteConnection c, string sql, params object?[] args) => Cmd(c, sql, args).ExecuteNonQuery();

    /// <summary>Maps each row of a query; args bind to @p0, @p1, ...</summary>
    public static List<T> Query<T>(SqliteConnection c, string sql, Func<SqliteDataReader, T> map, params object?[] args)
    {
        using var r = Cmd(c, sql, args).ExecuteReader();
        var list = new List<T>();
        while (r.Read()) list.Add(map(r));
        return list;
    }

    private static SqliteCommand Cmd(SqliteConnection c, string sql, object?[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue($"@p{i}", args[i] ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Closes the database so its file can be replaced; the next use opens it again.</summary>
    public async Task DisposeDbConnectionAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_conn is not null) await _conn.DisposeAsync();
            _conn = null;
            SqliteConnection.ClearAllPools();
        }
        finally { _gate.Release(); }
    }
}
