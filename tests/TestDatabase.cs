/*
 * Builds a database in a temporary folder of its own for each test and gives the tests short-lived
 * connections to it. The constructor creates TTR_TEST through master, then runs sql/schema.sql,
 * which Root locates, batch by batch. Execute, Query and Scalar each open and close their own
 * connection, so no connection outlives a call.
 */
extern alias lib;

using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using lib::SQLVb6Connection;
using SqlCommand = lib::System.Data.SqlClient.SqlCommand;
using SqlConnection = lib::System.Data.SqlClient.SqlConnection;
using SqlDataAdapter = lib::System.Data.SqlClient.SqlDataAdapter;

/// <summary>
/// A fresh stand-in database TTR_TEST in a folder of its own, made from sql/schema.sql, with
/// helpers that add the rows a test needs and read back what the library wrote.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public TestDatabase()
    {
        // A new GUID for each instance keeps each test's folder apart.
        Folder = Path.Combine(Path.GetTempPath(), "ttr-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        ConnectionString = "Data Source=" + Folder + ";Initial Catalog=TTR_TEST;Integrated Security=True";
        using (var master = new SqlConnection("Data Source=" + Folder + ";Initial Catalog=master;Integrated Security=True"))
        {
            master.Open();
            // The database has to exist before the connection string that names it can open.
            new SqlCommand("CREATE DATABASE [TTR_TEST]", master).ExecuteNonQuery();
        }
        string schema = File.ReadAllText(Path.Combine(Root, "sql", "schema.sql"));
        // GO is a batch separator for client tools rather than T-SQL, so the script is split on
        // lines holding only GO and each non-empty batch runs on its own.
        foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline))
            if (batch.Trim().Length > 0)
                Execute(batch);
    }

    public string Folder { get; private set; }

    public string ConnectionString { get; private set; }

    // the checkout's root folder
    public static string Root
    {
        get
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binaries' folder through its parents until it finds one that
            // holds sql/schema.sql.
            while (!File.Exists(Path.Combine(folder, "sql", "schema.sql")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }

    public SylelinConnection Connect(string user = "alice")
    {
        var connection = new SylelinConnection();
        connection.Connect(ConnectionString, user);
        return connection;
    }

    // T-SQL with values as @p0, @p1, ...
    public int Execute(string sql, params object[] values)
    {
        using (var connection = Open())
            return Command(sql, connection, values).ExecuteNonQuery();
    }

    public DataTable Query(string sql, params object[] values)
    {
        using (var connection = Open())
        {
            var table = new DataTable();
            new SqlDataAdapter(Command(sql, connection, values)).Fill(table);
            return table;
        }
    }

    public object Scalar(string sql, params object[] values)
    {
        using (var connection = Open())
            return Command(sql, connection, values).ExecuteScalar();
    }

    public void Dispose()
    {
        // Deletes the folder along with everything in it.
        Directory.Delete(Folder, true);
    }

    private SqlConnection Open()
    {
        var connection = new SqlConnection(ConnectionString);
        connection.Open();
        return connection;
    }

    private static SqlCommand Command(string sql, SqlConnection connection, object[] values)
    {
        var command = new SqlCommand(sql, connection);
        for (int i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return command;
    }
}
