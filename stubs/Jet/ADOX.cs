// Stand-in for the ADOX (ADO Extensions for DDL) interop of the Jet engine, which is not on this
// machine: the members that DatasetToJet and WriteXmlFromMdb call. A catalog is a SQLite file
// (see ADODB.cs beside it); a column is declared with the name of its ADO data type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace ADOX
{
    public enum DataTypeEnum
    {
        adSmallInt = 2,
        adInteger = 3,
        adSingle = 4,
        adDouble = 5,
        adDate = 7,
        adBoolean = 11,
        adUnsignedTinyInt = 17,
        adGUID = 72,
        adNumeric = 131,
        adVarWChar = 202,
        adLongVarWChar = 203,
        adLongVarBinary = 205
    }

    [Flags]
    public enum ColumnAttributesEnum
    {
        adColFixed = 1,
        adColNullable = 2
    }

    public class Catalog
    {
        private ADODB.Connection connection;

        public object ActiveConnection
        {
            get { return connection; }
            set
            {
                connection = value as ADODB.Connection;
                if (connection == null)
                {
                    connection = new ADODB.Connection();
                    connection.Open((string)value);
                }
            }
        }

        public Tables Tables
        {
            get { return new Tables(connection); }
        }

        // makes a new, empty database file; an existing file is an error, as in Jet
        public object Create(string ConnectString)
        {
            string path = ADODB.JetFile.PathOf(ConnectString);
            if (File.Exists(path))
                throw new IOException("Database already exists: " + path);
            ADODB.JetFile.Open(path).Close();
            ActiveConnection = ConnectString;
            return connection;
        }
    }

    public class Tables : IEnumerable
    {
        private readonly ADODB.Connection connection;

        internal Tables(ADODB.Connection connection)
        {
            this.connection = connection;
        }

        public void Append(object Item)
        {
            var table = (Table)Item;
            // DefinedSize is ignored: a column is declared with its type name only, so no text
            // length limit is kept, unlike Jet, which rejects text longer than a text column's
            // defined size.
            string columns = string.Join(", ", table.Columns.Cast<Column>()
                .Select(c => "[" + c.Name + "] " + c.Type + ((c.Attributes & ColumnAttributesEnum.adColNullable) != 0 ? " NULL" : " NOT NULL")));
            using (var command = new SqliteCommand("CREATE TABLE [" + table.Name + "] (" + columns + ")", connection.Sqlite, connection.Transaction))
                command.ExecuteNonQuery();
        }

        public IEnumerator GetEnumerator()
        {
            return Read().GetEnumerator();
        }

        private List<Table> Read()
        {
            var tables = new List<Table>();
            var names = new List<string>();
            using (var command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY rowid", connection.Sqlite, connection.Transaction))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    names.Add(reader.GetString(0));
            foreach (string name in names)
            {
                var table = new Table { Name = name };
                using (var command = new SqliteCommand("PRAGMA table_info([" + name + "])", connection.Sqlite, connection.Transaction))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        DataTypeEnum type;
                        Enum.TryParse(reader.GetString(2), out type);
                        table.Columns.Append(reader.GetString(1), type);
                    }
                tables.Add(table);
            }
            return tables;
        }
    }

    public class Table
    {
        public Table()
        {
            Columns = new Columns();
        }

        public string Name { get; set; }

        public Columns Columns { get; private set; }

        public string Type
        {
            // Every table reports TABLE, where ADOX also gives types such as SYSTEM TABLE and
            // VIEW.
            get { return "TABLE"; }
        }
    }

    public class Columns : IEnumerable
    {
        private readonly List<Column> columns = new List<Column>();

        // Item: a Column, or the name of a new column of the given type
        public void Append(object Item, DataTypeEnum Type = DataTypeEnum.adVarWChar, int DefinedSize = 0)
        {
            Column column = Item as Column ?? new Column
            {
                Name = (string)Item,
                Type = Type,
                DefinedSize = DefinedSize,
                Attributes = ColumnAttributesEnum.adColNullable
            };
            columns.Add(column);
        }

        public IEnumerator GetEnumerator()
        {
            return columns.GetEnumerator();
        }
    }

    public class Column
    {
        public string Name { get; set; }

        public DataTypeEnum Type { get; set; }

        public int DefinedSize { get; set; }

        public ColumnAttributesEnum Attributes { get; set; }
    }
}
