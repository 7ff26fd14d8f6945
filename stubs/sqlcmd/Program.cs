// Stand-in for SQL Server's sqlcmd tool, on the SQL Server stand-in (stubs/SqlServer):
//   sqlcmd -S <folder> -d <database> -i <script>   creates the database if it is new and runs the
//                                                   script, batch by batch (GO lines);
//   sqlcmd -S <folder> -d <database> -Q "<query>"  runs the query and prints its rows, tab-separated.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Reads options in pairs into a case-insensitive map, runs -i before -Q, and on any exception
/// writes its message to stderr and returns 1.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-E")
                continue;
            if (i + 1 >= args.Length)
            {
                Console.Error.WriteLine("sqlcmd: option " + args[i] + " needs a value");
                return 1;
            }
            options[args[i]] = args[++i];
        }

        string server = options.ContainsKey("-S") ? options["-S"] : ".";
        string database = options.ContainsKey("-d") ? options["-d"] : "master";
        string connectionString = string.Format("Data Source={0};Initial Catalog={1};Integrated Security=True", server, database);
        try
        {
            if (options.ContainsKey("-i"))
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    // Real sqlcmd never creates the -d database; this stub does when the -S folder
                    // has no .db file for it.
                    if (!File.Exists(Path.Combine(server, database + ".db")))
                        Execute(string.Format("Data Source={0};Initial Catalog=master;Integrated Security=True", server), "CREATE DATABASE [" + database + "]");
                    connection.Open();
                    string script = File.ReadAllText(options["-i"]);
                    foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        if (batch.Trim().Length > 0)
                            Print(new SqlCommand(batch, connection));
                }
            }
            if (options.ContainsKey("-Q"))
                Execute(connectionString, options["-Q"]);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("sqlcmd: " + e.Message);
            return 1;
        }
    }

    private static void Execute(string connectionString, string sql)
    {
        using (var connection = new SqlConnection(connectionString))
        {
            connection.Open();
            Print(new SqlCommand(sql, connection));
        }
    }

    private static void Print(SqlCommand command)
    {
        if (command.Connection.Database.Equals("master", StringComparison.OrdinalIgnoreCase))
        {
            command.ExecuteNonQuery();
            return;
        }
        // Unlike sqlcmd, no column headers or row counts are printed.
        using (SqlDataReader reader = command.ExecuteReader())
            while (reader.Read())
                Console.WriteLine(string.Join("\t", Enumerable.Range(0, reader.FieldCount).Select(i => Text(reader.GetValue(i)))));
    }

    private static string Text(object value)
    {
        if (value == DBNull.Value)
            return "NULL";
        if (value is byte[])
            return "0x" + BitConverter.ToString((byte[])value).Replace("-", "");
        if (value is DateTime)
            return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
