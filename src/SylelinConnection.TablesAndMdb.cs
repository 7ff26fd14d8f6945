/*
 * Helpers of the connection class that copy a row inside the shared SQL Server transaction, build
 * two-column or CSV-described tables in SQL Server, and export database content to XML and then to
 * an MDB file. The reading methods share the class's connection and transaction fields; each
 * adapter's SelectCommand gets the transaction before Fill, and Fill opens a closed connection by
 * itself. The MDB export writes or expects a temporary XML file beside the target path. DbModified
 * decides whether the template MDB must be rebuilt, the template is copied over the target, data
 * is loaded from the XML, and the XML is deleted. Progress goes out through OnMessage, with
 * c_progress incremented after each message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.EnterpriseServices;

using System.Windows.Forms;

using System.Data.SqlClient;
using Microsoft.SqlServer.Types;
using System.IO;
using System.Text.RegularExpressions;

using System.Management;
using System.Data.Odbc;
using System.Data.OracleClient;

using ADODB;
using ADOX;

using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;



using System.Device.Location;

namespace SQLVb6Connection
{
    public partial class SylelinConnection : ServicedComponent, ISqlVb6Connection
    {
        #region Help methods

        /// <summary>
        /// Tábla rekordja alapján új rekord létrehozása
        /// 
        /// Új rekord létrehozása a tábla meglévő rekordja, vagy az üres tábla újonnan létrehozott rekordja alapján.
        /// </summary>
        /// <param name="sourceTable">Forrás tábla</param>
        /// <param name="sourceRow">Forrás rekord</param>
        /// <param name="transId">Tranzakció azonosító</param>
        /// <returns>Az újonnan létrehozott rekord azonosítója</returns>
        private int NewTableRec(DataTable sourceTable, DataRow sourceRow, int transId)
        {
            //Aktív rekordok betöltése
            string sql = "SELECT TOP 0 " + this.GetNonComputedCols(sourceTable.TableName) + " FROM " + sourceTable.TableName;
            // TOP 0 returns no rows, but the adapter still learns the schema of the non-computed
            // columns. editTable therefore holds only columns an INSERT may set, and the command
            // builder's INSERT covers just those columns.
            SqlDataAdapter sda = new SqlDataAdapter(sql, connection);
            sda.SelectCommand.Transaction = transaction;

            //INSERT utasítás
            SqlCommandBuilder scb = new SqlCommandBuilder(sda);
            // Requesting the commands makes the builder generate them now, while the select
            // command already carries the transaction. Update of an added row then uses only the
            // INSERT.
            scb.GetDeleteCommand();
            scb.GetUpdateCommand();
            scb.GetInsertCommand();

            // editTable stays empty after Fill and receives exactly one new row below.
            DataTable editTable = new DataTable();
            sda.Fill(editTable);
            editTable.TableName = sourceTable.TableName;

            DataRow dr = editTable.NewRow();

            //Oszlopok érétkeinek másolása a forrásrekordból
            foreach (DataColumn dc in sourceTable.Columns)
            {
                // The case-insensitive test skips the identity column, so the server assigns the
                // new id instead of copying the source's id.
                if (!dc.ColumnName.ToUpper().Equals("ID"))
                {
                    // A plain column is copied only when the target also has it, so source columns
                    // that are computed or absent from the target are dropped. Geometry columns
                    // are left to the next line.
                    if (editTable.Columns.Contains(dc.ColumnName) && !dc.ColumnName.ToUpper().StartsWith("GEOMETRY")) dr[dc.ColumnName] = sourceRow[dc.ColumnName];

                    // A target column named geometry plus a suffix is filled from the source row's
                    // SqlGeom column with the same suffix. For example, geometry2 takes SqlGeom2
                    // and geometry takes SqlGeom. The source table must therefore carry a matching
                    // SqlGeom column, or the indexer throws.
                    if (dc.ColumnName.ToLower().StartsWith("geometry")) dr["geometry" + dc.ColumnName.Substring("geometry".Length)] = sourceRow["SqlGeom" + dc.ColumnName.Substring("geometry".Length)];

                }
            }

            //A created mező beállítása
            dr["created"] = transId;

            //A tábla bővítése egy rekorddal
            editTable.Rows.Add(dr);

            //A bővített tábla frissítése
            DataRow[] temp = new DataRow[1];
            // Passing a one-element array makes Update send only this row, through the generated
            // INSERT.
            temp[0] = dr;
            sda.Update(temp);

            //Új rekord azonosítójának lekérdezése
            string idSql = "SELECT id FROM " + sourceTable.TableName + " WHERE id = @@Identity";
            // @@Identity is the last identity value produced in the session, so the query reads
            // back the row just inserted. If no row matches, ExecuteScalar returns null and the
            // int cast throws. Unlike Fill, ExecuteScalar needs the connection to be open already.
            SqlCommand cmd = new SqlCommand(idSql, connection);
            cmd.Transaction = transaction;
            int res = (int)cmd.ExecuteScalar();

            return res;
        }

        /// <summary>
        /// Adott tábla nem számított oszlopainak lekérdezése
        /// 
        /// A paraméterként megadott nevű tábla oszlopai közül a számítottaktól eltérő oszlopok
        /// neveit sorolja fel.
        /// </summary>
        /// <param name="tableName">Tábla neve</param>
        /// <returns>Az oszlopnevek vesszővel határolt listája</returns>
        private string GetNonComputedCols(string tableName)
        {
            //Válogatás
            string sql = @"select col.name as column_name
        from sys.tables as tab
            inner join sys.columns as col
                on tab.object_id = col.object_id
            left join sys.types as t
            on col.user_type_id = t.user_type_id
        where tab.name = @tableName
        order by column_id";
            // Lists every column of the table with the given name, without checking the schema,
            // ordered by column_id. The left join to sys.types filters nothing. The name is passed
            // as a parameter rather than spliced into the query text.
            SqlDataAdapter sda = new SqlDataAdapter(sql, connection);
            sda.SelectCommand.Transaction = transaction;
            sda.SelectCommand.Parameters.AddWithValue("@tableName", tableName);

            // sourceTable here is only the list of column names, one row per column.
            DataTable sourceTable = new DataTable();
            sda.Fill(sourceTable);

            //Listázás
            DataTable computedTable = GetComputedColumn();
            // A column is kept unless COMPUTED_COLUMNS has a row with the same table_name and
            // column_name. For example, columns id, name and area, with area listed there, give
            // "id,name". COMPUTED_COLUMNS is read again on every call.
            string res = string.Empty;
            foreach (DataRow dr in sourceTable.Rows)
                if (computedTable.Select(string.Format("table_name='{0}' AND column_name='{1}'", tableName, dr["column_name"])).Count() == 0)
                    res += dr["column_name"] + ",";
            // Drops the trailing comma. If no column is found, res is empty and Substring(0, -1)
            // throws ArgumentOutOfRangeException.
            return res.Substring(0, res.Length - 1);
        }

        /// <summary>
        /// A számított oszlopok lekérdezése
        /// 
        /// Visszatérési értéke az összes olyan oszlop, amelyet INSERT utasításban nem kell felhívni.
        /// </summary>
        /// <returns></returns>
        private DataTable GetComputedColumn()
        {
            // Reads the whole COMPUTED_COLUMNS table. GetNonComputedCols filters it in memory by
            // table_name and column_name, so both columns must exist in it.
            string sql = @"SELECT * 
        FROM [dbo].[COMPUTED_COLUMNS]";
            SqlDataAdapter sda = new SqlDataAdapter(sql, connection);
            sda.SelectCommand.Transaction = transaction;

            DataTable table = new DataTable();
            sda.Fill(table);

            return table;
        }

        /// <summary>
        /// Tábla létrehozása
        /// 
        /// A paraméterként megadott nevű, speciális szerkezetű adatbázis-táblát hoz létre.
        /// </summary>
        /// <param name="csvPath">A csv fájl elérési útja</param>
        private void CreateTableSchemaToSQL(string csvPath)
        {
            // The CSV file name without extension becomes the table name. The first line is a
            // header, and every later line is a quoted name,type pair taken from an Oracle column
            // listing.
            StreamReader sr = new StreamReader(csvPath);
            try
            {
                string line; string[] tips;
                char[] c = new char[1];
                // The semicolon is the only split character. Commas separating fields are turned
                // into semicolons below, first.
                c[0] = char.Parse(";");

                // Reads and discards the header line.
                line = sr.ReadLine();

                string tableName = Path.GetFileNameWithoutExtension(csvPath);

                // Every table built here starts with an identity id and a nullable geometry
                // column. The CSV columns follow, and created and deleted int columns close the
                // list.
                string SqlStr = "CREATE TABLE " + QuoteName(tableName) + " ([id] int IDENTITY(1,1) NOT NULL, [geometry] geometry NULL, ";
                while (!sr.EndOfStream)
                {
                    line = sr.ReadLine();
                    // An empty line ends the column list, and anything after it in the file is
                    // ignored.
                    if (line.Length == 0) break;

                    // Only a quote-comma-quote sequence becomes a separator, so commas inside a type
                    // survive.
                    line = line.Replace("\",\"", "\";\"");
                    // Removes all remaining quotes once the separators are in place.
                    line = line.Replace("\"", "");

                    // A line without a separator yields a single field, and tips[1] then throws
                    // IndexOutOfRangeException.
                    tips = line.Split(c);
                    // Only the type is mapped from Oracle to SQL Server, so a column name such as
                    // HOUSE_NUMBER stays as it is: VARCHAR2(20 BYTE) becomes varchar(20),
                    // NUMBER(10,2) becomes numeric(10,2), and a bare NUMBER becomes int. "NUMBER("
                    // must be replaced before "NUMBER", or NUMBER(10) would become int(10) and fail
                    // the type check.
                    tips[1] = tips[1].Replace("VARCHAR2", "varchar");
                    tips[1] = tips[1].Replace(" BYTE)", ")");
                    tips[1] = tips[1].Replace("NUMBER(", "numeric(");
                    tips[1] = tips[1].Replace("NUMBER", "int");
                    // The name is bracket-quoted, and the type must pass CheckColumnType. A bad
                    // type throws before any SQL is sent, so no table is created.
                    SqlStr += QuoteName(tips[0]) + " " + CheckColumnType(tips[1]) + " NULL, ";
                }
                // The statement is sent only after the whole file has been read, so the table is
                // created in one step.
                SqlStr += "[created] int NULL, [deleted] int NULL) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]";

                SqlCommand myCommand = connection.CreateCommand();
                myCommand.CommandText = SqlStr;
                // The finally block closes both the connection and the reader, whether or not the
                // CREATE succeeds.
                this.Open();
                myCommand.ExecuteNonQuery();
            }
            finally
            {
                this.Close();
                sr.Close();
            }
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket inside it, so a]b becomes
        /// [a]]b].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static string CheckColumnType(string columnType)
        {
            // Accepts one identifier, optionally followed by a size in parentheses, either a
            // number or max, with an optional numeric scale. varchar(20), numeric(10,2),
            // nvarchar(max) and int pass. varchar(20 BYTE) and anything with spaces or extra words
            // between parts fail. The value is returned unchanged, including any surrounding
            // whitespace.
            if (!Regex.IsMatch(columnType, @"^\s*[A-Za-z_][A-Za-z0-9_]*\s*(\(\s*(\d+|max)\s*(,\s*\d+\s*)?\))?\s*$", RegexOptions.IgnoreCase))
                throw new ArgumentException("Invalid column type: " + columnType);
            return columnType;
        }

        /// <summary>
        /// Kódtábla létrehozása Oracle-táblából
        /// 
        /// A paraméterként megadott nevű Oracle-tábla tartalmát azonos nevű SQL-táblába másolja.
        /// </summary>
        /// <param name="TableName">A tábla neve</param>
        private void CreateKodTableFromORA(string TableName)
        {
            string ora_connString = @"DATA SOURCE=;PERSIST SECURITY INFO=True;USER ID=<user>;Password=<password>";
            // The Oracle connection is opened only to read the whole source table. It is closed in
            // the finally block, even when Fill fails.
            OracleConnection conn = new OracleConnection(ora_connString);
            conn.Open();

            OracleDataAdapter ada = new OracleDataAdapter("SELECT * FROM " + TableName, conn);
            DataTable dt = new DataTable();
            try
            {
                ada.Fill(dt);
            }
            finally
            {
                conn.Close();
            }

            //Tabla letrehozasa
            string str = "CREATE TABLE " + QuoteName(TableName) + " (" + QuoteName(dt.Columns[0].ColumnName) + " int NOT NULL, " + QuoteName(dt.Columns[1].ColumnName) + " nvarchar(120) NOT NULL, PRIMARY KEY (" + QuoteName(dt.Columns[0].ColumnName) + "))";

            // Only the first two source columns are used, keeping their Oracle names. The first
            // becomes an int primary key and the second an nvarchar(120). Any further columns are
            // ignored, and a table with fewer than two columns throws.
            SqlCommand myCommand = connection.CreateCommand();
            this.Open();
            try
            {
                myCommand.CommandText = str;
                myCommand.ExecuteNonQuery();

                // One INSERT per source row on the same command. Parameters are cleared each time,
                // so the command never holds two @kod parameters.
                foreach (DataRow thisdr in dt.Rows)
                {
                    str = "INSERT INTO " + QuoteName(TableName) + " VALUES (@kod, @nev)";
                    myCommand.CommandText = str;
                    myCommand.Parameters.Clear();
                    // Both values go in as strings, and SQL Server converts @kod to int. A
                    // non-numeric code fails the conversion, and a repeated code violates the
                    // primary key. Either failure stops the loop with the earlier rows already
                    // inserted.
                    myCommand.Parameters.AddWithValue("@kod", thisdr[0].ToString());
                    myCommand.Parameters.AddWithValue("@nev", thisdr[1].ToString());
                    myCommand.ExecuteNonQuery();
                }

                // Waits two seconds after the last insert, before the finally block closes the
                // connection.
                System.Threading.Thread.Sleep(2000);
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// Tábla létrehozása
        /// 
        /// A paraméterként megadott nevű, speciális szerkezetű adatbázis-táblát hoz létre.
        /// </summary>
        /// <param name="csvPath">A csv fájl elérési útja</param>
        private void CreateKodTableToSQL(string csvPath)
        {
            // Differs from CreateTableSchemaToSQL in that the header line supplies the two column
            // names, and the following lines are data rows rather than column definitions.
            StreamReader sr = new StreamReader(csvPath);
            try
            {
                string line; string[] tips;
                char[] c = new char[1];
                c[0] = char.Parse(";");

                line = sr.ReadLine();
                line = line.Replace("\",\"", "\";\"");
                line = line.Replace("\"", "");
                // A header without a separator leaves tips[1] missing, and the indexer throws
                // before anything is created.
                tips = line.Split(c);
                string tableName = Path.GetFileNameWithoutExtension(csvPath);

                // Builds the same two-column shape as CreateKodTableFromORA: an int primary key
                // and an nvarchar(120), both NOT NULL.
                string SqlStr = "CREATE TABLE " + QuoteName(tableName) + " (" + QuoteName(tips[0]) + " int NOT NULL, " + QuoteName(tips[1]) + " nvarchar(120) NOT NULL, PRIMARY KEY (" + QuoteName(tips[0]) + "))";
                SqlCommand myCommand = connection.CreateCommand();
                this.Open();
                myCommand.CommandText = SqlStr;
                // The table is created before any row is read, so a bad data line leaves the table
                // in place with the rows inserted before it.
                myCommand.ExecuteNonQuery();

                while (!sr.EndOfStream)
                {
                    line = sr.ReadLine();
                    // An empty line ends the data, and later lines are not inserted.
                    if (line.Length == 0) break;

                    line = line.Replace("\",\"", "\";\"");
                    line = line.Replace("\"", "");

                    tips = line.Split(c);
                    SqlStr = "INSERT INTO " + QuoteName(tableName) + " VALUES (@kod, @nev)";
                    myCommand.CommandText = SqlStr;
                    myCommand.Parameters.Clear();
                    // Values are sent as strings. The server converts the code to int, so a
                    // non-numeric or duplicate code stops the import with an exception.
                    myCommand.Parameters.AddWithValue("@kod", tips[0]);
                    myCommand.Parameters.AddWithValue("@nev", tips[1]);
                    myCommand.ExecuteNonQuery();
                }

                System.Threading.Thread.Sleep(2000);
            }
            finally
            {
                this.Close();
                sr.Close();
            }
        }

        /// <summary>
        /// Nyomvonalak és tranzakcióik mentése XML-fájlba
        /// </summary>
        /// <param name="XmlPath">Az XML-fájl elérési útja</param>
        private void LoadTrackNTransactionTableToXML(string XmlPath)
        {
            // All six tables go into one DataSet, each named after its source, and are written
            // together so that a reader finds them by name.
            DataSet ds = new DataSet();

                //Nyomvonalak betöltése
                SqlDataAdapter sdaTracks = new SqlDataAdapter(@"SELECT *
        FROM TRACKS_mod
        ORDER BY [id]", connection);
                sdaTracks.SelectCommand.Transaction = transaction;
                DataTable tableTracks = ds.Tables.Add("TRACKS_mod");
                // Tracks come in id order. The track transactions below are grouped by track_name
                // and ordered by date within each name.
                sdaTracks.Fill(tableTracks);

                //Nyomvonal tranzakciók betöltése
                SqlDataAdapter sdaTrackTransactions = new SqlDataAdapter(@"SELECT [V1].[id]
            ,[V1].[track_name]
            ,[V1].[user]
            ,[V1].[date]
            ,[V1].[note]
        FROM [dbo].[TRACKS_TRANSACTIONS] V1
        ORDER BY [V1].[track_name], [V1].[date]", connection);
                sdaTrackTransactions.SelectCommand.Transaction = transaction;
                DataTable tableTrackTransactions = ds.Tables.Add("TRACKS_TRANSACTIONS");
                sdaTrackTransactions.Fill(tableTrackTransactions);

                //Távkábelek betöltése
                SqlDataAdapter sdaTavkabelek = new SqlDataAdapter(@"SELECT *
        FROM TAVKABEL_mod
        ORDER BY [id]", connection);
                sdaTavkabelek.SelectCommand.Transaction = transaction;
                DataTable tableTavkabelek = ds.Tables.Add("TAVKABEL_mod");
                sdaTavkabelek.Fill(tableTavkabelek);

                //Távkábel tranzakciók betöltése
                SqlDataAdapter sdaTavkabelTransactions = new SqlDataAdapter(@"SELECT[V1].[id]
        ,[V1].[tavkabel_name]
        ,[V1].[user]
        ,[V1].[date]
        ,[V1].[note]
        FROM [dbo].[TAVKABEL_TRANSACTIONS] V1
        ORDER BY [V1].[tavkabel_name], [V1].[date]", connection);
                sdaTavkabelTransactions.SelectCommand.Transaction = transaction;
                DataTable tableTavkabelTransactions = ds.Tables.Add("TAVKABEL_TRANSACTIONS");
                sdaTavkabelTransactions.Fill(tableTavkabelTransactions);

            //Nyomvonalak-pont kapcsolat betöltése
            SqlDataAdapter sdaGFeaturesTrack = new SqlDataAdapter(@"SELECT [id]
        ,[feature_table]
        ,[feature_id]
        ,[track_id]
        ,[created]
        ,[deleted]
        FROM[dbo].[GFEATURES_TRACKS]
        WHERE [deleted] IS NULL
          AND [feature_table] IN (1, 1065)", connection);
            // Only links not marked deleted, and with feature_table 1 or 1065, are exported.
            sdaGFeaturesTrack.SelectCommand.Transaction = transaction;
            DataTable tableGFeaturesTracks = ds.Tables.Add("GFEATURES_TRACKS");
            sdaGFeaturesTrack.Fill(tableGFeaturesTracks);

            //Távkábel-pont kapcsolat betöltése
            SqlDataAdapter sdaGFeaturesTavkabel = new SqlDataAdapter(@"SELECT [id]
        ,[feature_table]
        ,[feature_id]
        ,[track_id]
        ,[created]
        ,[deleted]
        FROM [dbo].[GFEATURES_TAVKABEL]
        WHERE [deleted] IS NULL
          AND [feature_table] = 1065", connection);
            // For the other link table, only undeleted rows with feature_table 1065 are read.
            sdaGFeaturesTavkabel.SelectCommand.Transaction = transaction;
            DataTable tableGFeaturesTavkabel = ds.Tables.Add("GFEATURES_TAVKABEL");
            sdaGFeaturesTavkabel.Fill(tableGFeaturesTavkabel);

            // WriteSchema embeds the column types in the XML, so a reader can rebuild the tables
            // without guessing the types.
            ds.WriteXml(XmlPath, XmlWriteMode.WriteSchema);

            sdaTracks.Dispose();
            ds.Dispose();
        }

        /// <summary>
        /// Tranzakció itentifikálása dátum alapján
        /// 
        /// A paraméterként megadott dátumhoz visszaadja a tranzakció azonosítóját
        /// </summary>
        /// <param name="maxDate">A megadott dátum</param>
        /// <returns>A tranzakció azonosítója</returns>
        private int GetTransactionId(DateTime maxDate)
        {
            // Logs the requested day at the start and the chosen id at the end.
            WriteLog("GetTransactionId(date = " + maxDate.ToString("yyyy-MM-dd") + "): \tstart");
            // For a day D, the bound is D at 23:59:59.999, so every transaction dated on D itself
            // is still before it.
            string endOfDay = maxDate.ToString("yyyy-MM-dd") + " 23:59:59.999";
            // MAX always yields exactly one row, holding NULL when no transaction is earlier than
            // the bound, so Rows[0] exists.
            string sql = "SELECT TOP 1 MAX([id]) FROM [dbo].[TRANSACTIONS] WHERE ([trans_date] < '" + endOfDay + "')";
            SqlDataAdapter sda = new SqlDataAdapter(sql, connection);
            sda.SelectCommand.Transaction = transaction;
            DataTable table = new DataTable();
            sda.Fill(table);
            sda.Dispose();
            int res = 1;
            // With no qualifying transaction, the result falls back to id 1.
            if (table.Rows[0][0] != DBNull.Value) res = (int)table.Rows[0][0];
            if (table.Rows[0][0] == DBNull.Value) res = 1;
            table.Dispose();
            WriteLog("GetTransactionId(transId = " + res.ToString() + "): \tend");
            return res;
        }

        /// <summary>
        /// Adatbázis-séma mentése XML-fájlba
        /// </summary>
        /// <param name="XmlPath">Az XML-fájl elérési útja</param>
        private void WriteSchemaToXml(string XmlPath)
        {
            // Collects RELATIONS, every table that RELATIONS names as source_table with all its
            // rows, GFEATURES with all its rows, and an empty schema-only copy of each further
            // table named in GFEATURES.
            DataSet ds = new DataSet();//XML-be írásra kerülő tábla
            SqlDataAdapter sda = new SqlDataAdapter("SELECT * FROM RELATIONS", connection);
            sda.SelectCommand.Transaction = transaction;
            SqlCommandBuilder builder = new SqlCommandBuilder(sda);
            // Fill into a DataSet adds a table named Table. Renaming it at once is needed, because
            // the next Fill would otherwise add its rows to that same Table instead of creating a
            // new one.
            sda.Fill(ds);//RELATIONS tábla adatkészletbe töltése
            ds.Tables[ds.Tables.Count - 1].TableName = "RELATIONS";//Tábla nevének beállítása 	

            DataTable t = ds.Tables["RELATIONS"];
            List<string> tables = new List<string>();
            foreach (DataRow r in t.Rows)
            {
                // The list prevents a table from being loaded twice. It is shared with the
                // GFEATURES loop, so a table already loaded with data is not later replaced by its
                // empty schema.
                if (!tables.Contains(r["source_table"].ToString()))
                {
                    sda = new SqlDataAdapter("SELECT * FROM " + r["source_table"], connection);
                    sda.SelectCommand.Transaction = transaction;
                    builder = new SqlCommandBuilder(sda);
                    sda.Fill(ds);//Tábla (relations.source_table) adatkészletbe töltése
                    ds.Tables[ds.Tables.Count - 1].TableName = r["source_table"].ToString();//Tábla nevének beállítása 
                    sda.Dispose();
                    tables.Add(r["source_table"].ToString());
                }
            }

            sda = new SqlDataAdapter("SELECT * FROM GFEATURES", connection);
            sda.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(sda);
            sda.Fill(ds);//GFEATURES tábla adatkészletbe töltése
            ds.Tables[ds.Tables.Count - 1].TableName = "GFEATURES";//Tábla nevének beállítása 
            sda.Dispose();

            foreach (DataRow r in ds.Tables["GFEATURES"].Rows)
            {
                if (!tables.Contains(r["table_name"].ToString()))
                {
                    // TOP 0 brings only the columns, so these tables appear in the XML with
                    // structure but no rows.
                    sda = new SqlDataAdapter("SELECT TOP 0 * FROM [dbo].[" + r["table_name"].ToString() + "]", connection);
                    sda.SelectCommand.Transaction = transaction;
                    builder = new SqlCommandBuilder(sda);
                    sda.Fill(ds);//Tábla (gfeatures.table_name) adatkészletbe töltése
                    ds.Tables[ds.Tables.Count - 1].TableName = r["table_name"].ToString();//Tábla nevének beállítása 
                    sda.Dispose();
                    tables.Add(r["table_name"].ToString());
                }
            }

            // Writes data and schema together. The file can be used both as a template source and
            // as a data source.
            ds.WriteXml(XmlPath, System.Data.XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Nyomvonalak mentése MDB-fájlba
        /// 
        /// A paraméterként megadott nyomvonalak MDB-fájlba mentése.
        /// </summary>
        /// <param name="TrackIds">A nyomvonalak azonosítói</param>
        /// <param name="TavkabelIds">Távkábelek azonosítói</param>
        /// <param name="MdbFilePath">Az MDB-fájl elérési útja</param>
        /// <param name="TransId">Tranzakció azonosító</param>
        private void LoadTracksToMdb(List<int> TrackIds, List<int> TavkabelIds, string MdbFilePath, int TransId)
        {
            //A nyomvonalak ideigleneses mentése XML-fájlba
            LoadTracksToXML(TrackIds, TavkabelIds, MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", TransId);

            // The temporary XML path is the MDB path with its last four characters replaced by
            // .xml; for example, tracks.mdb gives tracks.xml. This assumes a four-character
            // extension.
            try
            {
                // Each step sends its current c_progress value with a label, then increments the
                // counter, so the numbers rise by one per message.
                if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma másolás"));
                c_progress++;

                // The template MDB lives in the user's Documents folder, and its last write day is
                // the reference date. A missing file yields a very early date, so every user table
                // counts as modified and the template is rebuilt.
                string schemadate = System.IO.File.GetLastWriteTime(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb").ToString("yyyy-MM-dd");
                // The template is rebuilt from the fresh XML only when some user table changed on
                // or after that day.
                if (DbModified(schemadate))
                {
                    //Ha a sema.mdb tábla(i) módosítva lettek, akkor újrageneráljuk a sémamásolatot
                    DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    // The forwarding handler is attached just for this call and removed right
                    // after, so repeated exports do not stack handlers. Removing a new delegate
                    // works because delegates compare equal by target and method.
                    DatasetToJet.CopyDatasetSchemaToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb");
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                }
                //A létrejött mdb másolása az XML-be másolásához
                System.IO.File.Copy(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb", MdbFilePath, true);

                // If loading the data fails, the template is rebuilt whatever DbModified said,
                // copied over the target again, and the load is retried once.
                try
                {
                    //Az lerkérdezett adatokat az XML-ből feltölteni az MDB-re
                    if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB feltöltése"));
                    c_progress++;
                    DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                }
                catch (Exception)
                {
                    // The attempt that failed may have left its handler attached.
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    // The retry repeats the three progress steps, so c_progress ends higher after
                    // a failed first attempt than after a clean one.
                    if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma létrehozása"));
                    c_progress++;
                    //Ha a feltöltésnél hiba történt, akkor újrageneráljuk a sémamásolatot
                    DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    DatasetToJet.CopyDatasetSchemaToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb");
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    //A létrejött mdb másolása az XML-be másolásához
                    if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma másolás"));
                    c_progress++;
                    System.IO.File.Copy(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb", MdbFilePath, true);
                    //Az lerkérdezett adatokat az XML-ből feltölteni az MDB-re
                    if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB feltöltése"));
                    c_progress++;
                    DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                }
            }
            catch (Exception)
            {
                // The attempt that failed may have left its handler attached.
                DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                // Any failure in the outer block, including a failed retry or copy, runs the same
                // rebuild, copy and load once more. If that fails too, the exception leaves the
                // method and the XML file is not deleted.
                if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma létrehozása"));
                c_progress++;
                //Ha a feltöltésnél hiba történt, akkor újrageneráljuk a sémamásolatot
                DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                DatasetToJet.CopyDatasetSchemaToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb");
                DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                //A létrejött mdb másolása az XML-be másolásához
                if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma másolás"));
                c_progress++;
                System.IO.File.Copy(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb", MdbFilePath, true);
                //Az lerkérdezett adatokat az XML-ből feltölteni az MDB-re
                if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB feltöltése"));
                c_progress++;
                DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
                DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
            }

            //Lezárás (innertől kezdődően)
            if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "XML törlése"));
            c_progress++;
            // The temporary XML is removed only after a load has succeeded.
            System.IO.File.Delete(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml");
        }

        /// <summary>
        /// Négyietlen pontok mentése MDB-fájlba
        /// 
        /// A paraméterként megadott pontok MDB-fájlba mentése.
        /// </summary>
        /// <param name="MdbFilePath">Az MDB-fájl elérési útja</param>
        private void LoadUnconnectedToMdb(string MdbFilePath)
        {
            // Follows the same template check, copy, load and retry sequence as LoadTracksToMdb.
            // It writes no XML itself, so the XML file beside MdbFilePath must already exist; the
            // method deletes that file at the end.
            try
            {
                if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma másolás"));
                c_progress++;

                // The same template file and day-precision date are used as in the track export,
                // so either export may rebuild the template the other one uses.
                string schemadate = System.IO.File.GetLastWriteTime(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb").ToString("yyyy-MM-dd");
                if (DbModified(schemadate))
                {
                    //Ha a sema.mdb tábla(i) módosítva lettek, akkor újrageneráljuk a sémamásolatot
                    DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    DatasetToJet.CopyDatasetSchemaToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb");
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                }
                //A létrejött mdb másolása az XML-be másolásához
                System.IO.File.Copy(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb", MdbFilePath, true);

                // A failed load triggers one rebuild of the template, a fresh copy, and a second
                // load.
                try
                {
                    //Az lerkérdezett adatokat az XML-ből feltölteni az MDB-re
                    if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB feltöltése"));
                    c_progress++;
                    DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                }
                catch (Exception)
                {
                    // The attempt that failed may have left its handler attached.
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma létrehozása"));
                    c_progress++;
                    //Ha a feltöltésnél hiba történt, akkor újrageneráljuk a sémamásolatot
                    DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    DatasetToJet.CopyDatasetSchemaToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb");
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    //A létrejött mdb másolása az XML-be másolásához
                    if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma másolás"));
                    c_progress++;
                    System.IO.File.Copy(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb", MdbFilePath, true);
                    //Az lerkérdezett adatokat az XML-ből feltölteni az MDB-re
                    if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB feltöltése"));
                    c_progress++;
                    DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                    DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
                    DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                }
            }
            catch (Exception)
            {
                // The attempt that failed may have left its handler attached.
                DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma létrehozása"));
                c_progress++;
                //Ha a feltöltésnél hiba történt, akkor újrageneráljuk a sémamásolatot
                DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                DatasetToJet.CopyDatasetSchemaToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb");
                DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                //A létrejött mdb másolása az XML-be másolásához
                if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB séma másolás"));
                c_progress++;
                System.IO.File.Copy(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tmp.mdb", MdbFilePath, true);
                //Az lerkérdezett adatokat az XML-ből feltölteni az MDB-re
                if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "MDB feltöltése"));
                c_progress++;
                DatasetToJet.OnMessage += new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
                DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
                DatasetToJet.OnMessage -= new SqlVb6ConnectionOnMessage(DatasetToJet_OnMessage);
            }

            //Lezárás (innertől kezdődően)
            if (OnMessage != null) OnMessage(string.Format("60#{0}#{1}", c_progress, "XML törlése"));
            c_progress++;
            // Deletes the XML only after a successful load.
            System.IO.File.Delete(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml");
        }

        /// <summary>
        /// Counts user tables whose modify_date is on or after the given yyyy-MM-dd day, which the
        /// server reads as midnight. For example, a template written in the afternoon still counts
        /// a table changed that morning, so the check leans toward rebuilding.
        /// </summary>
        private bool DbModified(string schemadate)
        {
            string qry = "SELECT COUNT(sys.tables.object_id) FROM sys.tables WHERE sys.tables.type_desc = 'USER_TABLE' AND modify_date >= '{0}'";
            SqlCommand myCommand = new SqlCommand(string.Format(qry, schemadate), connection);
            myCommand.Transaction = transaction; bool res;
            // ExecuteScalar needs an open connection, and COUNT always returns one row, so the
            // cast does not meet null.
            int changed = (int)myCommand.ExecuteScalar();
            res = (changed > 0);

            return res;
        }

        /// <summary>
        /// Relays messages raised during DatasetToJet calls to this class's listeners. With no
        /// listener attached, the message is dropped.
        /// </summary>
        private void DatasetToJet_OnMessage(string message)
        {
            if (OnMessage != null) OnMessage(message);
        }

        #endregion Help methods

        #region Methods

        /// <summary>
        /// Adattípusok lekérdezése
        /// 
        /// Visszatérési értéke egy tábla, amely az adatbázisban szereplő adattípusokat adja vissza.
        /// </summary>
        /// <returns></returns>
        public static DataTable DataTypes()
        {
            // Being static, the method can reach connection and transaction only because those
            // fields are static as well. Fill opens the connection if it is closed and closes it
            // again afterwards.
            DataTable table = new DataTable("DATA_TYPES");
            SqlDataAdapter sda = new SqlDataAdapter("SELECT * FROM [dbo].[DATA_TYPES]", connection);
            sda.SelectCommand.Transaction = transaction;
            sda.Fill(table);
            sda.Dispose();
            return table;
        }

        #endregion Methods
    }
}
