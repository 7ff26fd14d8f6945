// Stand-in for the ADODB (ActiveX Data Objects) interop of the Jet engine, which is not on this
// machine: the members that DatasetToJet and WriteXmlFromMdb call. An .mdb file is kept as a
// SQLite file (Mono.Data.Sqlite); each column's declared type is the name of its ADO data type,
// so the types are kept and values come back in their .NET types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace ADODB
{
    public enum DataTypeEnum
    {
        adSmallInt = 2,
        adInteger = 3,
        adSingle = 4,
        adDouble = 5,
        adCurrency = 6,
        adDate = 7,
        adBoolean = 11,
        adDecimal = 14,
        adUnsignedTinyInt = 17,
        adBigInt = 20,
        adGUID = 72,
        adNumeric = 131,
        adVarWChar = 202,
        adLongVarWChar = 203,
        adVarBinary = 204,
        adLongVarBinary = 205
    }

    public enum CursorTypeEnum
    {
        adOpenForwardOnly = 0,
        adOpenKeyset = 1,
        adOpenDynamic = 2,
        adOpenStatic = 3
    }

    public enum LockTypeEnum
    {
        adLockReadOnly = 1,
        adLockPessimistic = 2,
        adLockOptimistic = 3
    }

    public enum CommandTypeEnum
    {
        adCmdText = 1,
        adCmdTable = 2
    }

    // the .mdb file behind a Jet connection string, and the ADO types of its values
    internal static class JetFile
    {
        internal static string PathOf(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string path = (string)builder["Data Source"];
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }

        internal static SqliteConnection Open(string path)
        {
            var connection = new SqliteConnection("Data Source=" + path + ";Version=3");
            connection.Open();
            return connection;
        }

        internal static object ToStored(object value, DataTypeEnum type)
        {
            if (value == null || value == DBNull.Value)
                return DBNull.Value;
            switch (type)
            {
                case DataTypeEnum.adDate:
                    return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case DataTypeEnum.adBoolean:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 1 : 0;
                case DataTypeEnum.adGUID:
                case DataTypeEnum.adCurrency:
                case DataTypeEnum.adDecimal:
                case DataTypeEnum.adNumeric:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                case DataTypeEnum.adVarBinary:
                case DataTypeEnum.adLongVarBinary:
                    return (byte[])value;
                default:
                    return value is IConvertible ? value : value.ToString();
            }
        }

        internal static object FromStored(object value, DataTypeEnum type)
        {
            if (value == null || value == DBNull.Value)
                return DBNull.Value;
            var culture = CultureInfo.InvariantCulture;
            switch (type)
            {
                case DataTypeEnum.adSmallInt: return Convert.ToInt16(value, culture);
                case DataTypeEnum.adInteger: return Convert.ToInt32(value, culture);
                case DataTypeEnum.adBigInt: return Convert.ToInt64(value, culture);
                case DataTypeEnum.adUnsignedTinyInt: return Convert.ToByte(value, culture);
                case DataTypeEnum.adSingle: return Convert.ToSingle(value, culture);
                case DataTypeEnum.adDouble: return Convert.ToDouble(value, culture);
                case DataTypeEnum.adCurrency:
                case DataTypeEnum.adDecimal:
                case DataTypeEnum.adNumeric: return Convert.ToDecimal(value, culture);
                case DataTypeEnum.adDate: return Convert.ToDateTime(value, culture);
                case DataTypeEnum.adBoolean: return Convert.ToInt64(value, culture) != 0;
                case DataTypeEnum.adGUID: return new Guid(value.ToString());
                case DataTypeEnum.adVarBinary:
                case DataTypeEnum.adLongVarBinary: return (byte[])value;
                default: return Convert.ToString(value, culture);
            }
        }

        internal static DataTypeEnum TypeOf(string declaredType)
        {
            DataTypeEnum type;
            return Enum.TryParse(declaredType, out type) ? type : DataTypeEnum.adLongVarWChar;
        }
    }

    public class Connection
    {
        internal SqliteConnection Sqlite { get; private set; }
        internal SqliteTransaction Transaction { get; private set; }

        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            string path = JetFile.PathOf(ConnectionString);
            if (!File.Exists(path))
                throw new FileNotFoundException("Could not find file '" + path + "'.", path);
            Sqlite = JetFile.Open(path);
        }

        // runs a statement that returns no rows
        public Recordset Execute(string CommandText, out object RecordsAffected, int Options = -1)
        {
            using (var command = new SqliteCommand(CommandText, Sqlite, Transaction))
                RecordsAffected = command.ExecuteNonQuery();
            // ADO returns a closed Recordset here, not null; Options is ignored.
            return null;
        }

        public int BeginTrans()
        {
            Transaction = Sqlite.BeginTransaction();
            // Always returns 1, where ADO returns the new nesting level.
            return 1;
        }

        public void CommitTrans()
        {
            Transaction.Commit();
            Transaction = null;
        }

        public void Close()
        {
            if (Transaction != null)
                Transaction.Rollback();
            Transaction = null;
            Sqlite.Close();
            Sqlite = null;
        }
    }

    public class Field
    {
        internal Field(string name, DataTypeEnum type)
        {
            Name = name;
            Type = type;
            Value = DBNull.Value;
        }

        public string Name { get; private set; }

        public DataTypeEnum Type { get; private set; }

        public object Value { get; set; }
    }

    public class Fields : IEnumerable
    {
        private readonly List<Field> fields;

        internal Fields(List<Field> fields)
        {
            this.fields = fields;
        }

        public Field this[object Index]
        {
            get
            {
                Field field = Index is string
                    ? fields.FirstOrDefault(f => string.Equals(f.Name, (string)Index, StringComparison.OrdinalIgnoreCase))
                    : fields.ElementAtOrDefault(Convert.ToInt32(Index));
                if (field == null)
                    throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal: " + Index);
                return field;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return fields.GetEnumerator();
        }
    }

    public class Recordset
    {
        private Connection connection;
        private string tableName;
        private List<object[]> rows;
        private int current;
        private bool adding;

        public Fields Fields { get; private set; }

        public bool EOF
        {
            get { return adding ? false : current >= rows.Count; }
        }

        // Source: a table name (adCmdTable) or a SELECT (adCmdText)
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType = CursorTypeEnum.adOpenForwardOnly,
            LockTypeEnum LockType = LockTypeEnum.adLockReadOnly, int Options = -1)
        {
            connection = (Connection)ActiveConnection;
            // CursorType and LockType are ignored, so a read-only recordset on a table still
            // accepts AddNew, and all rows load at Open. Any Options other than adCmdTable is run
            // as SQL, whereas ADO's default adCmdUnknown also accepts a bare table name.
            bool isTable = Options == (int)CommandTypeEnum.adCmdTable;
            tableName = isTable ? (string)Source : null;
            string sql = isTable ? "SELECT * FROM [" + tableName + "]" : (string)Source;

            using (var command = new SqliteCommand(sql, connection.Sqlite, connection.Transaction))
            using (var reader = command.ExecuteReader())
            {
                var fields = new List<Field>();
                for (int i = 0; i < reader.FieldCount; i++)
                    fields.Add(new Field(reader.GetName(i), JetFile.TypeOf(reader.GetDataTypeName(i))));
                Fields = new Fields(fields);

                rows = new List<object[]>();
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = JetFile.FromStored(reader.GetValue(i), fields[i].Type);
                    rows.Add(values);
                }
            }
            current = 0;
            ShowCurrent();
        }

        public void MoveNext()
        {
            current++;
            ShowCurrent();
        }

        public void AddNew()
        {
            if (tableName == null)
                throw new InvalidOperationException("Current Recordset does not support updating.");
            adding = true;
            foreach (Field field in Fields)
                field.Value = DBNull.Value;
        }

        public void Update()
        {
            // Only a pending AddNew is written; a Value set on an existing row is not saved, where
            // ADO's Update writes changes to the current record.
            if (!adding)
                return;
            var fields = Fields.Cast<Field>().ToList();
            string sql = "INSERT INTO [" + tableName + "] (" + string.Join(", ", fields.Select(f => "[" + f.Name + "]"))
                         + ") VALUES (" + string.Join(", ", fields.Select((f, i) => "@p" + i)) + ")";
            using (var command = new SqliteCommand(sql, connection.Sqlite, connection.Transaction))
            {
                for (int i = 0; i < fields.Count; i++)
                    command.Parameters.Add(new SqliteParameter("@p" + i, JetFile.ToStored(fields[i].Value, fields[i].Type)));
                command.ExecuteNonQuery();
            }
            rows.Add(fields.Select(f => f.Value).ToArray());
            current = rows.Count - 1;
            adding = false;
        }

        public void Close()
        {
            rows = null;
            Fields = null;
        }

        private void ShowCurrent()
        {
            int i = 0;
            foreach (Field field in Fields)
                field.Value = current < rows.Count ? rows[current][i++] : DBNull.Value;
        }
    }
}
