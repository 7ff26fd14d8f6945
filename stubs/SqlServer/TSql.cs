// Part of the SQL Server stand-in (see SqlConnection.cs): rewrites T-SQL for SQLite, and keeps the
// sys.tables / sys.columns / sys.types views and the functions that SQL Server has and SQLite lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Types;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal static class TSql
    {
        // how the stand-in keeps datetime values: text that sorts as the time does
        internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string IsoDateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.FFF";
        private const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // geometry methods written as functions: x.STIntersects(y) -> STIntersects(x, y)
        private static readonly string[] Methods =
        {
            "STIntersects", "STContains", "STOverlaps", "STLength", "AsTextZM", "PathName"
        };

        // the statements of a batch, split at ';' outside literals, brackets and comments
        internal static List<string> Statements(string batch)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < batch.Length; i++)
            {
                char c = batch[i];
                if (c == '-' && i + 1 < batch.Length && batch[i + 1] == '-')
                {
                    while (i < batch.Length && batch[i] != '\n')
                        i++;
                    current.Append('\n');
                    continue;
                }
                if (c == '/' && i + 1 < batch.Length && batch[i + 1] == '*')
                {
                    int end = batch.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? batch.Length : end + 1;
                    current.Append(' ');
                    continue;
                }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c;
                    int end = i + 1;
                    while (end < batch.Length && (batch[end] != close || (end + 1 < batch.Length && batch[end + 1] == close && ++end > 0)))
                        end++;
                    current.Append(batch, i, Math.Min(end + 1, batch.Length) - i);
                    i = end;
                    continue;
                }
                if (c == ';')
                {
                    statements.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            statements.Add(current.ToString());
            return statements.Where(s => s.Trim().Length > 0).ToList();
        }

        // one T-SQL statement in SQLite's words
        internal static string Rewrite(string statement, string catalog)
        {
            var literals = new List<string>();
            string sql = Regex.Replace(statement, @"(?<![\w'])N?'(?:[^']|'')*'", m =>
            {
                string literal = m.Value.StartsWith("N", StringComparison.OrdinalIgnoreCase) ? m.Value.Substring(1) : m.Value;
                // an ISO 8601 datetime ('2026-01-07T08:00:00') in the form the stand-in keeps datetime values in
                DateTime time;
                if (DateTime.TryParseExact(literal.Trim('\''), IsoDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                    literal = "'" + time.ToString(DateTimeFormat, CultureInfo.InvariantCulture) + "'";
                literals.Add(literal);
                return "\u0001" + (literals.Count - 1) + "\u0001";
            });

            // SQL Server refuses explicit values for an IDENTITY column unless this setting is ON.
            // SQLite accepts them for an INTEGER PRIMARY KEY at any time, so the statement is
            // dropped.
            if (Regex.IsMatch(sql, @"^\s*SET\s+IDENTITY_INSERT\b", Options))
                return string.Empty;

            if (!string.IsNullOrEmpty(catalog))
                sql = Regex.Replace(sql, @"(\[" + Regex.Escape(catalog) + @"\]|\b" + Regex.Escape(catalog) + @")\.(\[dbo\]|dbo)\.", "", Options);
            sql = Regex.Replace(sql, @"(\[dbo\]|(?<![\w\].])dbo)\.(?=[\[\w])", "", Options);
            sql = Regex.Replace(sql, @"\bsys\.(tables|columns|types)\b", "sys_$1", Options);
            sql = Regex.Replace(sql, @"@@identity\b", "last_insert_rowid()", Options);
            sql = Regex.Replace(sql, @"\b0x([0-9a-f]*)\b", "x'$1'", Options);
            sql = Regex.Replace(sql, @"\bgeometry::STGeomFromText\s*\(", "geometry_STGeomFromText(", Options);
            sql = Regex.Replace(sql, @"\bDEFAULT\s+(\(\s*GETDATE\s*\(\s*\)\s*\)|GETDATE\s*\(\s*\))", "DEFAULT (" + Now + ")", Options);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", Now, Options);
            // SQL Server's NEWID gives a uniqueidentifier written as 36 characters with hyphens.
            // Here the value is text of 32 lowercase hex digits with no hyphens.
            sql = Regex.Replace(sql, @"\bDEFAULT\s+(\(\s*NEWID\s*\(\s*\)\s*\)|NEWID\s*\(\s*\))", "DEFAULT (lower(hex(randomblob(16))))", Options);
            sql = Regex.Replace(sql, @"\bNEWID\s*\(\s*\)", "lower(hex(randomblob(16)))", Options);
            // SQL Server's LEN ignores trailing spaces, and DATALENGTH counts bytes, two per
            // nvarchar character. SQLite's length counts the characters of text, trailing spaces
            // included.
            sql = Regex.Replace(sql, @"\b(DATALENGTH|LEN)\s*\(", "length(", Options);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "ifnull(", Options);

            if (Regex.IsMatch(sql, @"^\s*(CREATE|ALTER)\s+TABLE\b", Options))
                sql = RewriteTableDefinition(sql);

            string limit = null;
            // Only a TOP right after the statement's first SELECT becomes LIMIT. A TOP in a
            // subquery, or one with a variable, is accepted by SQL Server but is left as written
            // here.
            sql = Regex.Replace(sql, @"^(\s*SELECT\s+(DISTINCT\s+)?)TOP\s*\(?\s*(\d+)\s*\)?", m =>
            {
                limit = m.Groups[3].Value;
                return m.Groups[1].Value;
            }, Options);
            if (limit != null)
                sql = sql.TrimEnd() + " LIMIT " + limit;

            sql = RewriteMethodCalls(sql);

            return Regex.Replace(sql, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        private static string RewriteTableDefinition(string sql)
        {
            // The seed and increment are dropped. SQLite's AUTOINCREMENT numbers from 1 in steps
            // of 1, whereas SQL Server starts at the seed and adds the increment.
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "(2147483647)", Options);
            // character columns compare without regard to case, as under SQL Server's default collation
            sql = Regex.Replace(sql, @"(?<![\w\[])(n?varchar|n?char|n?text)\b(?!\])(\s*\(\s*\d+\s*\))?", "$0 COLLATE NOCASE", Options);
            sql = Regex.Replace(sql, @"(\s*\b(FILESTREAM_ON|TEXTIMAGE_ON|ON)\s+(\[\w+\]|\w+))+\s*$", "", Options);
            sql = Regex.Replace(sql, @"\b(FILESTREAM|ROWGUIDCOL|CLUSTERED|NONCLUSTERED)\b", "", Options);
            // computed column: [name] AS (expression)
            sql = Regex.Replace(sql, @"([(,]\s*)(\[[^\]]+\]|\w+)\s+AS\s*\(", "$1$2 GENERATED ALWAYS AS (", Options);
            return Regex.Replace(sql, @"^(\s*ALTER\s+TABLE\s+\S+\s+ADD)\s+(?!COLUMN\b)", "$1 COLUMN ", Options);
        }

        private static string RewriteMethodCalls(string sql)
        {
            while (true)
            {
                Match call = Regex.Match(sql, @"\.\s*(" + string.Join("|", Methods) + @")\s*\(", Options);
                if (!call.Success)
                    return sql;

                int receiverStart = ReceiverStart(sql, call.Index);
                int argumentsEnd = ClosingParenthesis(sql, call.Index + call.Length - 1);
                string receiver = sql.Substring(receiverStart, call.Index - receiverStart).Trim();
                string arguments = sql.Substring(call.Index + call.Length, argumentsEnd - call.Index - call.Length).Trim();

                sql = sql.Substring(0, receiverStart) + call.Groups[1].Value + "(" + receiver
                      + (arguments.Length > 0 ? ", " + arguments : "") + ")" + sql.Substring(argumentsEnd + 1);
            }
        }

        // start of the expression before a '.': a name chain ([a].[b], a.b) or a function call f(...)
        private static int ReceiverStart(string sql, int dot)
        {
            int i = dot - 1;
            while (true)
            {
                while (i >= 0 && char.IsWhiteSpace(sql[i]))
                    i--;
                if (i >= 0 && sql[i] == ')')
                {
                    int depth = 0;
                    for (; i >= 0; i--)
                    {
                        if (sql[i] == ')') depth++;
                        if (sql[i] == '(' && --depth == 0) break;
                    }
                    i--;
                    while (i >= 0 && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_'))
                        i--;
                }
                else if (i >= 0 && sql[i] == ']')
                {
                    i = sql.LastIndexOf('[', i) - 1;
                }
                else
                {
                    while (i >= 0 && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_'))
                        i--;
                }
                if (i >= 0 && sql[i] == '.')
                {
                    i--;
                    continue;
                }
                return i + 1;
            }
        }

        private static int ClosingParenthesis(string sql, int open)
        {
            int depth = 0;
            for (int i = open; i < sql.Length; i++)
            {
                if (sql[i] == '(') depth++;
                if (sql[i] == ')' && --depth == 0) return i;
            }
            throw new InvalidOperationException("Unbalanced parentheses: " + sql);
        }

        // the sys views and bookkeeping of a database connection
        internal static void Prepare(SqliteConnection connection)
        {
            const string TypeName = "lower(trim(CASE WHEN instr(c.type, '(') > 0 THEN substr(c.type, 1, instr(c.type, '(') - 1) ELSE c.type END))";
            string[] setup =
            {
                "CREATE TABLE IF NOT EXISTS main.__modify_date (name TEXT PRIMARY KEY, modify_date TEXT)",
                "CREATE TEMP VIEW IF NOT EXISTS sys_tables AS SELECT m.rowid AS object_id, m.name AS name, 'U' AS type, " +
                "'USER_TABLE' AS type_desc, ifnull(d.modify_date, '1900-01-01 00:00:00.000') AS modify_date " +
                "FROM main.sqlite_master m LEFT JOIN main.__modify_date d ON d.name = m.name " +
                "WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%' AND m.name NOT LIKE '\\_\\_%' ESCAPE '\\'",
                "CREATE TEMP VIEW IF NOT EXISTS sys_types AS " + string.Join(" UNION ALL ",
                    TypeIds.GroupBy(t => t.Value).Select(g => string.Format("SELECT {0} AS system_type_id, {0} AS user_type_id, '{1}' AS name", g.Key, g.First().Key))),
                "CREATE TEMP VIEW IF NOT EXISTS sys_columns AS SELECT t.object_id AS object_id, c.name AS name, c.cid + 1 AS column_id, " +
                "CASE " + TypeName + " " + string.Concat(TypeIds.Select(t => string.Format("WHEN '{0}' THEN {1} ", t.Key, t.Value))) +
                "ELSE 0 END AS system_type_id, CASE " + TypeName + " " + string.Concat(TypeIds.Select(t => string.Format("WHEN '{0}' THEN {1} ", t.Key, t.Value))) +
                "ELSE 0 END AS user_type_id, 1 - c.\"notnull\" AS is_nullable, c.hidden > 1 AS is_computed " +
                "FROM sys_tables t JOIN pragma_table_xinfo(t.name) c"
            };
            foreach (string sql in setup)
                using (var command = new SqliteCommand(sql, connection))
                    command.ExecuteNonQuery();
        }

        // SQL Server's system_type_id of a type name
        private static readonly Dictionary<string, int> TypeIds = new Dictionary<string, int>
        {
            { "image", 34 }, { "text", 35 }, { "uniqueidentifier", 36 }, { "date", 40 }, { "tinyint", 48 },
            { "smallint", 52 }, { "int", 56 }, { "integer", 56 }, { "real", 59 }, { "money", 60 }, { "datetime", 61 },
            { "float", 62 }, { "ntext", 99 }, { "bit", 104 }, { "decimal", 106 }, { "numeric", 108 }, { "bigint", 127 },
            { "varbinary", 165 }, { "varchar", 167 }, { "char", 175 }, { "nvarchar", 231 }, { "nchar", 239 }, { "geometry", 240 }
        };

        // notes CREATE TABLE and ALTER TABLE in sys.tables' modify_date
        internal static void NoteSchemaChange(string statement, SqliteConnection connection, SqliteTransaction transaction)
        {
            Match table = Regex.Match(statement, @"^\s*(CREATE|ALTER)\s+TABLE\s+(\[[^\]]+\]|\S+)", Options);
            if (!table.Success)
                return;
            using (var command = new SqliteCommand("INSERT OR REPLACE INTO main.__modify_date (name, modify_date) VALUES (@name, " + Now + ")", connection, transaction))
            {
                command.Parameters.Add(new SqliteParameter("@name", table.Groups[2].Value.Trim('[', ']')));
                command.ExecuteNonQuery();
            }
        }

        // geometry as the stand-in keeps it: "SRID=<srid>;<WKT>"
        internal static string StoredGeometry(SqlGeometry geometry)
        {
            return geometry == null || geometry.IsNull ? null : "SRID=" + geometry.STSrid.Value + ";" + geometry;
        }

        internal static SqlGeometry Geometry(object stored)
        {
            if (stored == null || stored == DBNull.Value)
                return SqlGeometry.Null;
            string text = stored.ToString();
            int srid = 0;
            if (text.StartsWith("SRID=", StringComparison.OrdinalIgnoreCase))
            {
                int separator = text.IndexOf(';');
                srid = int.Parse(text.Substring(5, separator - 5), CultureInfo.InvariantCulture);
                text = text.Substring(separator + 1);
            }
            return SqlGeometry.STGeomFromText(new SqlTypes.SqlChars(text.ToCharArray()), srid);
        }

        private static object Result(SqlTypes.SqlBoolean value)
        {
            return value.IsNull ? (object)DBNull.Value : (value.Value ? 1L : 0L);
        }

        internal static void RegisterFunctions()
        {
            SqliteFunction.RegisterFunction(typeof(STGeomFromTextFunction));
            SqliteFunction.RegisterFunction(typeof(STIntersectsFunction));
            SqliteFunction.RegisterFunction(typeof(STContainsFunction));
            SqliteFunction.RegisterFunction(typeof(STOverlapsFunction));
            SqliteFunction.RegisterFunction(typeof(STLengthFunction));
            SqliteFunction.RegisterFunction(typeof(AsTextZMFunction));
            SqliteFunction.RegisterFunction(typeof(PathNameFunction));
            SqliteFunction.RegisterFunction(typeof(TransactionContextFunction));
        }

        [SqliteFunction(Name = "geometry_STGeomFromText", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class STGeomFromTextFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                try
                {
                    return StoredGeometry(SqlGeometry.STGeomFromText(new SqlTypes.SqlChars(args[0].ToString().ToCharArray()), Convert.ToInt32(args[1])));
                }
                catch (FormatException e)
                {
                    // returned, not thrown: SQLite fails the command with its message, as SQL
                    // Server does; an exception thrown through SQLite would leave its lock held
                    return e;
                }
            }
        }

        [SqliteFunction(Name = "STIntersects", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class STIntersectsFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return Result(Geometry(args[0]).STIntersects(Geometry(args[1])));
            }
        }

        [SqliteFunction(Name = "STContains", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class STContainsFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return Result(Geometry(args[0]).STContains(Geometry(args[1])));
            }
        }

        [SqliteFunction(Name = "STOverlaps", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class STOverlapsFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return Result(Geometry(args[0]).STOverlaps(Geometry(args[1])));
            }
        }

        [SqliteFunction(Name = "STLength", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class STLengthFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                SqlTypes.SqlDouble length = Geometry(args[0]).STLength();
                return length.IsNull ? (object)DBNull.Value : length.Value;
            }
        }

        [SqliteFunction(Name = "AsTextZM", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class AsTextZMFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                SqlGeometry geometry = Geometry(args[0]);
                return geometry.IsNull ? (object)DBNull.Value : geometry.ToString();
            }
        }

        // FILESTREAM: the logical path of a stored value, named after its content
        [SqliteFunction(Name = "PathName", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class PathNameFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (!(args[0] is byte[]))
                    return DBNull.Value;
                // SQL Server's path identifies the row's FILESTREAM value. This one is a hash of
                // the bytes, so equal values in different rows share a path.
                using (var md5 = MD5.Create())
                    return @"\\.\FILESTREAM\" + BitConverter.ToString(md5.ComputeHash((byte[])args[0])).Replace("-", "");
            }
        }

        // FILESTREAM: a token for the transaction that reads the value
        [SqliteFunction(Name = "GET_FILESTREAM_TRANSACTION_CONTEXT", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class TransactionContextFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // This returns a new random 16 bytes on each call, tied to no transaction. SQL
                // Server returns a token of the current transaction, and NULL outside one.
                return Guid.NewGuid().ToByteArray();
            }
        }
    }
}
