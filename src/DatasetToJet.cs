/*
 * Moves a DataSet saved as XML with its schema into an MDB in two steps. CopyDatasetSchemaToJetDB
 * builds a fresh file with one table per DataTable, typed by JetType. CopyDataToJetDB then opens
 * an existing MDB and appends every row, so it needs tables and columns like those the first step
 * makes. Both read the XML through ReadDataSet and raise the static OnMessage event as each table
 * starts.
 */
using System;
using System.Data;
using System.IO;

namespace SQLVb6Connection
{
    /// <summary>
    /// Copies a DataSet XML (written with its schema) into an Access (Jet) MDB: the schema through
    /// ADOX, the rows through ADODB.
    /// </summary>
    public static class DatasetToJet
    {
        /// <summary>
        /// The MDB path is appended as the data source; WriteXmlFromMdb uses the same prefix.
        /// </summary>
        internal const string JetProvider = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=";

        // progress: "60/<table number>#<table name>"
        public static event SqlVb6ConnectionOnMessage OnMessage;

        /// <summary>
        /// Makes a new, empty MDB at mdbPath (replacing any) with the tables and column types of
        /// the XML's DataSet schema.
        /// </summary>
        public static void CopyDatasetSchemaToJetDB(string xmlPath, string mdbPath)
        {
            DataSet ds = ReadDataSet(xmlPath);

            // Deleted first because Catalog.Create fails when the file already exists.
            if (File.Exists(mdbPath))
                File.Delete(mdbPath);
            // Creates any missing parent folders and does nothing when they exist.
            Directory.CreateDirectory(Path.GetDirectoryName(mdbPath));

            ADOX.Catalog catalog = new ADOX.Catalog();
            // Create returns an open connection to the new file. The finally closes it even when
            // appending a table throws, and tables appended before the throw stay in the file.
            ADODB.Connection connection = (ADODB.Connection)catalog.Create(JetProvider + mdbPath);
            try
            {
                int tableNumber = 1;
                foreach (DataTable dataTable in ds.Tables)
                {
                    // Numbers start at 1 in DataSet order, so a second table named Tracks reports
                    // 60/2#Tracks.
                    Message(tableNumber++, dataTable.TableName);

                    ADOX.Table table = new ADOX.Table();
                    table.Name = dataTable.TableName;
                    foreach (DataColumn dataColumn in dataTable.Columns)
                    {
                        ADOX.Column column = new ADOX.Column();
                        column.Name = dataColumn.ColumnName;
                        column.Type = JetType(dataColumn);
                        // Only short text gets a size: a string with MaxLength 50 becomes
                        // text(50), and every other type gets 0.
                        column.DefinedSize = column.Type == ADOX.DataTypeEnum.adVarWChar ? dataColumn.MaxLength : 0;
                        // Every column is nullable and no keys or constraints are copied, so rows
                        // holding DBNull still load.
                        column.Attributes = ADOX.ColumnAttributesEnum.adColNullable;
                        table.Columns.Append(column);
                    }
                    catalog.Tables.Append(table);
                }
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Inserts the XML's rows into the existing MDB; throws where the MDB lacks a table or a
        /// column of the XML.
        /// </summary>
        public static void CopyDataToJetDB(string xmlPath, string mdbPath)
        {
            DataSet ds = ReadDataSet(xmlPath);

            ADODB.Connection connection = new ADODB.Connection();
            connection.Open(JetProvider + mdbPath);
            try
            {
                // One transaction covers all tables, and CommitTrans runs only after the last
                // table's rows are updated.
                connection.BeginTrans();
                int tableNumber = 1;
                foreach (DataTable dataTable in ds.Tables)
                {
                    Message(tableNumber++, dataTable.TableName);

                    ADODB.Recordset recordset = new ADODB.Recordset();
                    // A keyset cursor with optimistic locking permits AddNew and Update, and
                    // adCmdTable makes the source a table name.
                    recordset.Open(dataTable.TableName, connection, ADODB.CursorTypeEnum.adOpenKeyset,
                        ADODB.LockTypeEnum.adLockOptimistic, (int)ADODB.CommandTypeEnum.adCmdTable);
                    // Looks up every column before any row of this table is added, so a missing
                    // column stops the copy before this table gets rows.
                    foreach (DataColumn dataColumn in dataTable.Columns)
                    {
                        // throws when the column is missing
                        ADODB.Field field = recordset.Fields[dataColumn.ColumnName];
                    }

                    foreach (DataRow row in dataTable.Rows)
                    {
                        recordset.AddNew();
                        foreach (DataColumn dataColumn in dataTable.Columns)
                        {
                            // Columns are matched by name, not position; MDB columns absent from
                            // the XML are left unset.
                            recordset.Fields[dataColumn.ColumnName].Value = row[dataColumn];
                        }
                        recordset.Update();
                    }
                    recordset.Close();
                }
                connection.CommitTrans();
            }
            finally
            {
                connection.Close();
            }
        }

        private static DataSet ReadDataSet(string xmlPath)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(xmlPath, XmlReadMode.ReadSchema);
            return ds;
        }

        /// <summary>
        /// uint and ushort map to adInteger, and long, ulong and decimal all map to adNumeric.
        /// Strings with a MaxLength from 1 to 255 become adVarWChar. Unlimited strings (MaxLength
        /// -1), longer ones and any unlisted type, such as char or TimeSpan, become adLongVarWChar.
        /// </summary>
        private static ADOX.DataTypeEnum JetType(DataColumn column)
        {
            Type type = column.DataType;
            if (type == typeof(int) || type == typeof(uint) || type == typeof(ushort))
                return ADOX.DataTypeEnum.adInteger;
            if (type == typeof(short) || type == typeof(sbyte))
                return ADOX.DataTypeEnum.adSmallInt;
            if (type == typeof(byte))
                return ADOX.DataTypeEnum.adUnsignedTinyInt;
            if (type == typeof(long) || type == typeof(ulong) || type == typeof(decimal))
                return ADOX.DataTypeEnum.adNumeric;
            if (type == typeof(double))
                return ADOX.DataTypeEnum.adDouble;
            if (type == typeof(float))
                return ADOX.DataTypeEnum.adSingle;
            if (type == typeof(bool))
                return ADOX.DataTypeEnum.adBoolean;
            if (type == typeof(DateTime))
                return ADOX.DataTypeEnum.adDate;
            if (type == typeof(Guid))
                return ADOX.DataTypeEnum.adGUID;
            if (type == typeof(byte[]))
                return ADOX.DataTypeEnum.adLongVarBinary;
            // Jet text holds 255 characters, longer or unbounded strings are memo fields
            if (type == typeof(string) && column.MaxLength > 0 && column.MaxLength <= 255)
                return ADOX.DataTypeEnum.adVarWChar;
            return ADOX.DataTypeEnum.adLongVarWChar;
        }

        private static void Message(int tableNumber, string tableName)
        {
            // Raised only when something subscribed; the event is static, so every subscriber sees
            // the progress of every copy.
            if (OnMessage != null)
                OnMessage(string.Format("60/{0}#{1}", tableNumber, tableName));
        }
    }
}
