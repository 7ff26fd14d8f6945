/*
 * Reads every table that ADOX reports as type TABLE into a DataSet, with one DataTable per table
 * and column types chosen by ClrType from each ADO field type. Then it writes the DataSet to XML
 * with its schema. The XML is written only after the connection closes, so a failure while reading
 * leaves any existing file at xmlPath untouched. DatasetToJet reads the same form, but types pass
 * through ADO types both ways: a long column is created as adNumeric and comes back as decimal.
 */
using System;
using System.Data;

namespace SQLVb6Connection
{
    /// <summary>
    /// Writes all user tables of an Access (Jet) MDB into one DataSet XML with its schema, column
    /// types kept, so that DataSet.ReadXml gives the values back in their types.
    /// </summary>
    public static class WriteXmlFromMdb
    {
        public static void Write(string mdbPath, string xmlPath)
        {
            DataSet ds = new DataSet();

            ADODB.Connection connection = new ADODB.Connection();
            connection.Open(DatasetToJet.JetProvider + mdbPath);
            try
            {
                ADOX.Catalog catalog = new ADOX.Catalog();
                // The catalog reuses the open connection, so the table list and the rows come from
                // the same file.
                catalog.ActiveConnection = connection;
                foreach (ADOX.Table table in catalog.Tables)
                {
                    // Skips any table whose type is not TABLE, such as system tables and views.
                    if (table.Type != "TABLE")
                        continue;

                    ADODB.Recordset recordset = new ADODB.Recordset();
                    // A forward-only, read-only cursor suffices because each row is read once, in
                    // order.
                    recordset.Open(table.Name, connection, ADODB.CursorTypeEnum.adOpenForwardOnly,
                        ADODB.LockTypeEnum.adLockReadOnly, (int)ADODB.CommandTypeEnum.adCmdTable);

                    DataTable dataTable = ds.Tables.Add(table.Name);
                    foreach (ADODB.Field field in recordset.Fields)
                    {
                        dataTable.Columns.Add(field.Name, ClrType(field.Type));
                    }

                    while (!recordset.EOF)
                    {
                        DataRow row = dataTable.NewRow();
                        foreach (ADODB.Field field in recordset.Fields)
                        {
                            // Field values go in as they are, and DBNull stays DBNull.
                            row[field.Name] = field.Value;
                        }
                        dataTable.Rows.Add(row);
                        recordset.MoveNext();
                    }
                    recordset.Close();
                }
            }
            finally
            {
                connection.Close();
            }

            // WriteSchema stores each column's type, which ReadXml with ReadSchema needs to give
            // the values back typed.
            ds.WriteXml(xmlPath, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Currency, decimal and numeric all become decimal, and both binary types become byte[].
        /// Any other type, including both text types, becomes string without MaxLength, so a
        /// text(50) column read back and copied with DatasetToJet becomes a memo field.
        /// </summary>
        private static Type ClrType(ADODB.DataTypeEnum type)
        {
            switch (type)
            {
                case ADODB.DataTypeEnum.adSmallInt: return typeof(short);
                case ADODB.DataTypeEnum.adInteger: return typeof(int);
                case ADODB.DataTypeEnum.adBigInt: return typeof(long);
                case ADODB.DataTypeEnum.adUnsignedTinyInt: return typeof(byte);
                case ADODB.DataTypeEnum.adSingle: return typeof(float);
                case ADODB.DataTypeEnum.adDouble: return typeof(double);
                case ADODB.DataTypeEnum.adCurrency:
                case ADODB.DataTypeEnum.adDecimal:
                case ADODB.DataTypeEnum.adNumeric: return typeof(decimal);
                case ADODB.DataTypeEnum.adDate: return typeof(DateTime);
                case ADODB.DataTypeEnum.adBoolean: return typeof(bool);
                case ADODB.DataTypeEnum.adGUID: return typeof(Guid);
                case ADODB.DataTypeEnum.adVarBinary:
                case ADODB.DataTypeEnum.adLongVarBinary: return typeof(byte[]);
                default: return typeof(string);
            }
        }
    }
}
