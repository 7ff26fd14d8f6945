// Part of the SQL Server stand-in (see SqlConnection.cs): a reader that gives SQLite's rows in
// SQL Server's types (Int32 unless declared bigint, SqlGeometry for geometry) and describes its
// columns as SqlClient does: key information only under CommandBehavior.KeyInfo.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Types;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlDataReader : DbDataReader
    {
        private readonly List<object[]> rows = new List<object[]>();
        private readonly string[] names;
        private readonly Type[] types;
        private readonly DataTable schema;
        private int current = -1;
        private bool closed;

        /// <summary>
        /// All rows are read and converted here, before the caller's first Read, and the SQLite
        /// reader and command are disposed; SqlClient streams rows from the server.
        /// CommandBehavior.CloseConnection and SequentialAccess have no effect.
        /// </summary>
        internal SqlDataReader(SqliteCommand command, SqliteDataReader sqlite, CommandBehavior behavior, SqlConnection connection)
        {
            using (command)
            using (sqlite)
            {
                int count = sqlite.FieldCount;
                names = Enumerable.Range(0, count).Select(sqlite.GetName).ToArray();
                string[] declared = Enumerable.Range(0, count).Select(i => sqlite.GetDataTypeName(i) ?? string.Empty).ToArray();
                DataTable sqliteSchema = count > 0 ? BaseNames(sqlite) : null;
                types = declared.Select(TypeOf).ToArray();

                if ((behavior & CommandBehavior.SchemaOnly) == 0)
                    while (sqlite.Read())
                    {
                        var values = new object[count];
                        for (int i = 0; i < count; i++)
                            values[i] = sqlite.IsDBNull(i) ? DBNull.Value : sqlite.GetValue(i);
                        rows.Add(values);
                    }
                sqlite.Close();

                for (int i = 0; i < count; i++)
                {
                    if (types[i] == null)
                        types[i] = Inferred(i);
                    foreach (object[] row in rows)
                        row[i] = Converted(row[i], types[i]);
                }
                schema = Schema(declared, sqliteSchema, (behavior & CommandBehavior.KeyInfo) != 0, connection);
            }
        }

        public override int Depth
        {
            get { return 0; }
        }

        public override int FieldCount
        {
            get { return names.Length; }
        }

        public override bool HasRows
        {
            get { return rows.Count > 0; }
        }

        public override bool IsClosed
        {
            get { return closed; }
        }

        public override int RecordsAffected
        {
            // Always -1, even when the batch changed rows; SqlClient reports the rows inserted,
            // updated or deleted.
            get { return -1; }
        }

        public override object this[int ordinal]
        {
            get { return GetValue(ordinal); }
        }

        public override object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public override bool Read()
        {
            return ++current < rows.Count;
        }

        public override bool NextResult()
        {
            // Only one result set exists, so this just ends it; SqlClient moves on to the batch's
            // next result set.
            current = rows.Count;
            return false;
        }

        public override void Close()
        {
            // Only sets the flag: Read and the getters keep working afterwards, where SqlClient
            // throws InvalidOperationException on a closed reader.
            closed = true;
        }

        public override DataTable GetSchemaTable()
        {
            return schema;
        }

        public override string GetName(int ordinal)
        {
            return names[ordinal];
        }

        public override int GetOrdinal(string name)
        {
            int ordinal = Array.FindIndex(names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (ordinal < 0)
                throw new IndexOutOfRangeException(name);
            return ordinal;
        }

        public override Type GetFieldType(int ordinal)
        {
            return types[ordinal];
        }

        public override string GetDataTypeName(int ordinal)
        {
            // Gives the .NET type's name, such as Int32, where SqlClient gives the SQL Server
            // type's name, such as int.
            return types[ordinal].Name;
        }

        public override object GetValue(int ordinal)
        {
            if (current < 0 || current >= rows.Count)
                throw new InvalidOperationException("Invalid attempt to read when no data is present.");
            return rows[current][ordinal];
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        public override bool IsDBNull(int ordinal)
        {
            return GetValue(ordinal) == DBNull.Value;
        }

        /// <summary>
        /// This and the other getters built on Convert change the stored value's type, so an int
        /// column reads as bool here; SqlClient throws InvalidCastException unless the column
        /// already has the asked-for type.
        /// </summary>
        public override bool GetBoolean(int ordinal)
        {
            return Convert.ToBoolean(GetValue(ordinal));
        }

        public override byte GetByte(int ordinal)
        {
            return Convert.ToByte(GetValue(ordinal));
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var bytes = (byte[])GetValue(ordinal);
            if (buffer == null)
                return bytes.Length;
            int copied = (int)Math.Max(0, Math.Min(length, bytes.Length - dataOffset));
            Array.Copy(bytes, dataOffset, buffer, bufferOffset, copied);
            return copied;
        }

        public override char GetChar(int ordinal)
        {
            // Returns the first character here; SqlClient does not support GetChar and throws
            // NotSupportedException.
            return GetString(ordinal)[0];
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string text = GetString(ordinal);
            if (buffer == null)
                return text.Length;
            int copied = (int)Math.Max(0, Math.Min(length, text.Length - dataOffset));
            text.CopyTo((int)dataOffset, buffer, bufferOffset, copied);
            return copied;
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return (DateTime)GetValue(ordinal);
        }

        public override decimal GetDecimal(int ordinal)
        {
            return Convert.ToDecimal(GetValue(ordinal));
        }

        public override double GetDouble(int ordinal)
        {
            return Convert.ToDouble(GetValue(ordinal));
        }

        public override float GetFloat(int ordinal)
        {
            return Convert.ToSingle(GetValue(ordinal));
        }

        public override Guid GetGuid(int ordinal)
        {
            return (Guid)GetValue(ordinal);
        }

        public override short GetInt16(int ordinal)
        {
            return Convert.ToInt16(GetValue(ordinal));
        }

        public override int GetInt32(int ordinal)
        {
            return Convert.ToInt32(GetValue(ordinal));
        }

        public override long GetInt64(int ordinal)
        {
            return Convert.ToInt64(GetValue(ordinal));
        }

        public override string GetString(int ordinal)
        {
            return (string)GetValue(ordinal);
        }

        public SqlString GetSqlString(int ordinal)
        {
            return IsDBNull(ordinal) ? SqlString.Null : new SqlString(GetString(ordinal));
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }

        // the table and column each result column comes from; none where SQLite cannot tell
        // (columns of the pragma functions behind the sys views)
        private static DataTable BaseNames(SqliteDataReader sqlite)
        {
            try
            {
                return sqlite.GetSchemaTable();
            }
            catch (SqliteException)
            {
                return null;
            }
        }

        // SQL Server's .NET type of a declared column type; null for an expression
        private static Type TypeOf(string declared)
        {
            switch (BaseType(declared))
            {
                case "": return null;
                case "int":
                case "integer": return typeof(int);
                case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "float": return typeof(double);
                case "real": return typeof(float);
                case "decimal":
                case "numeric":
                case "money": return typeof(decimal);
                case "date":
                case "datetime":
                case "datetime2":
                case "smalldatetime": return typeof(DateTime);
                case "varbinary":
                case "binary":
                case "image": return typeof(byte[]);
                case "uniqueidentifier": return typeof(Guid);
                case "geometry": return typeof(SqlGeometry);
                default: return typeof(string);
            }
        }

        private static string BaseType(string declared)
        {
            int parenthesis = declared.IndexOf('(');
            return (parenthesis < 0 ? declared : declared.Substring(0, parenthesis)).Trim().ToLowerInvariant();
        }

        // an expression's type from its values: whole numbers are int unless one needs bigint
        private Type Inferred(int ordinal)
        {
            var values = rows.Select(r => r[ordinal]).Where(v => v != DBNull.Value).ToList();
            if (values.Count == 0)
                return typeof(string);
            if (values.All(v => v is long || v is int))
                return values.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? typeof(int) : typeof(long);
            if (values.All(v => v is long || v is int || v is double))
                return typeof(double);
            return values.First().GetType();
        }

        private static object Converted(object value, Type type)
        {
            if (value == DBNull.Value || value.GetType() == type)
                return value;
            if (type == typeof(SqlGeometry))
                return TSql.Geometry(value);
            if (type == typeof(DateTime))
                return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
            if (type == typeof(Guid))
                return new Guid(value.ToString());
            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(byte[]))
                return value is string ? Text.Encoding.UTF8.GetBytes((string)value) : value;
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private DataTable Schema(string[] declared, DataTable sqliteSchema, bool keyInfo, SqlConnection connection)
        {
            var table = new DataTable("SchemaTable");
            table.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
            table.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
            table.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
            table.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(short));
            table.Columns.Add(SchemaTableColumn.NumericScale, typeof(short));
            table.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
            table.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
            table.Columns.Add(SchemaTableOptionalColumn.BaseServerName, typeof(string));
            table.Columns.Add(SchemaTableOptionalColumn.BaseCatalogName, typeof(string));
            table.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));
            table.Columns.Add(SchemaTableColumn.BaseSchemaName, typeof(string));
            table.Columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
            table.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            table.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
            table.Columns.Add(SchemaTableColumn.ProviderType, typeof(int));
            table.Columns.Add(SchemaTableColumn.IsAliased, typeof(bool));
            table.Columns.Add(SchemaTableColumn.IsExpression, typeof(bool));
            table.Columns.Add("IsIdentity", typeof(bool));
            table.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool));
            table.Columns.Add(SchemaTableOptionalColumn.IsRowVersion, typeof(bool));
            table.Columns.Add(SchemaTableOptionalColumn.IsHidden, typeof(bool));
            table.Columns.Add(SchemaTableColumn.IsLong, typeof(bool));
            table.Columns.Add(SchemaTableOptionalColumn.IsReadOnly, typeof(bool));
            table.Columns.Add("DataTypeName", typeof(string));

            var tables = new Dictionary<string, BaseTable>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Length; i++)
            {
                string baseTableName = sqliteSchema == null ? null : sqliteSchema.Rows[i][SchemaTableColumn.BaseTableName] as string;
                string baseColumnName = sqliteSchema == null ? null : sqliteSchema.Rows[i][SchemaTableColumn.BaseColumnName] as string;
                BaseColumn column = null;
                if (!string.IsNullOrEmpty(baseTableName) && !string.IsNullOrEmpty(baseColumnName))
                {
                    if (!tables.ContainsKey(baseTableName))
                        tables[baseTableName] = new BaseTable(baseTableName, connection);
                    column = tables[baseTableName].Column(baseColumnName);
                }

                Match size = Regex.Match(declared[i], @"\(\s*(\d+)");
                string typeName = BaseType(declared[i]);
                bool isLong = typeName == "geometry" || typeName == "image" || typeName == "text" || typeName == "ntext"
                              || (size.Success && long.Parse(size.Groups[1].Value) > 8000);
                bool key = keyInfo && column != null && column.Key;

                // NumericPrecision and NumericScale are never set and stay DBNull; SqlClient fills
                // both for every column.
                DataRow row = table.NewRow();
                row[SchemaTableColumn.ColumnName] = names[i];
                row[SchemaTableColumn.ColumnOrdinal] = i;
                row[SchemaTableColumn.ColumnSize] = size.Success ? (int)Math.Min(int.MaxValue, long.Parse(size.Groups[1].Value)) : -1;
                row[SchemaTableColumn.IsUnique] = key && tables[baseTableName].KeyColumns == 1;
                row[SchemaTableColumn.IsKey] = key;
                row[SchemaTableColumn.BaseColumnName] = column == null ? (object)DBNull.Value : column.Name;
                row[SchemaTableColumn.BaseTableName] = column == null ? (object)DBNull.Value : baseTableName;
                row[SchemaTableColumn.DataType] = types[i];
                row[SchemaTableColumn.AllowDBNull] = column == null || !column.NotNull;
                // Always 0, where SqlClient gives the column's SqlDbType as a number.
                row[SchemaTableColumn.ProviderType] = 0;
                row[SchemaTableColumn.IsAliased] = column != null && !string.Equals(column.Name, names[i], StringComparison.OrdinalIgnoreCase);
                row[SchemaTableColumn.IsExpression] = column == null;
                row["IsIdentity"] = column != null && column.Identity;
                row[SchemaTableOptionalColumn.IsAutoIncrement] = column != null && column.Identity;
                row[SchemaTableOptionalColumn.IsRowVersion] = false;
                row[SchemaTableOptionalColumn.IsHidden] = false;
                row[SchemaTableColumn.IsLong] = isLong;
                row[SchemaTableOptionalColumn.IsReadOnly] = column == null || column.Identity || column.Computed;
                row["DataTypeName"] = typeName;
                table.Rows.Add(row);
            }
            return table;
        }

        // what SQLite knows of a column of a table
        private sealed class BaseColumn
        {
            public string Name;
            public bool NotNull;
            public bool Key;
            public bool Identity;
            public bool Computed;
        }

        private sealed class BaseTable
        {
            private readonly List<BaseColumn> columns = new List<BaseColumn>();

            public BaseTable(string name, SqlConnection connection)
            {
                SqliteTransaction transaction = connection.PendingTransaction == null ? null : connection.PendingTransaction.Sqlite;
                string sql;
                using (var command = new SqliteCommand("SELECT sql FROM sqlite_master WHERE name = @name", connection.Sqlite, transaction))
                {
                    command.Parameters.Add(new SqliteParameter("@name", name));
                    sql = command.ExecuteScalar() as string ?? string.Empty;
                }
                bool autoIncrement = sql.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0;
                using (var command = new SqliteCommand("SELECT name, type, \"notnull\", pk, hidden FROM pragma_table_xinfo(@name)", connection.Sqlite, transaction))
                {
                    command.Parameters.Add(new SqliteParameter("@name", name));
                    using (SqliteDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                            columns.Add(new BaseColumn
                            {
                                Name = reader.GetString(0),
                                NotNull = Convert.ToInt64(reader.GetValue(2)) != 0,
                                Key = Convert.ToInt64(reader.GetValue(3)) > 0,
                                Identity = autoIncrement && Convert.ToInt64(reader.GetValue(3)) > 0
                                           && string.Equals(Convert.ToString(reader.GetValue(1)), "INTEGER", StringComparison.OrdinalIgnoreCase),
                                Computed = Convert.ToInt64(reader.GetValue(4)) > 1
                            });
                }
                KeyColumns = columns.Count(c => c.Key);
            }

            public int KeyColumns { get; private set; }

            public BaseColumn Column(string name)
            {
                return columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
