/*
 * Copies data from a local database file into SQL Server under one database transaction, and also
 * serves document uploads and base-map file lookups. The MDB file is first written to an XML file
 * beside it and read into a DataSet. The key tables are then merged, and their old-to-new id maps
 * are handed to the per-feature merge. Each write path opens the shared connection and stores its
 * transaction in the shared `transaction` field. It writes a transaction row, does its work under
 * that transaction, then commits, or rolls back and rethrows with the full error text. The
 * base-map methods query `ALAPTERKEPEK_IBN` and `TELEPULESEK`, copy matching `.ibn` files to a
 * local folder and return their paths as `;`-joined strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.EnterpriseServices;
using System.Data.SqlTypes;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows.Forms;

using Microsoft.SqlServer.Types;


namespace SQLVb6Connection
{
    public partial class SylelinConnection : ServicedComponent, ISqlVb6Connection
    {
        /// <summary>
        /// Runs the full upload. The XML export and DataSet load happen before the transaction
        /// starts, so a bad file fails without touching the server. Inside the transaction the
        /// database name is checked first and a transaction row is created. Locks are released,
        /// then `TRACKS` and `TAVKABEL` are merged, then every table listed in `GFEATURES` is
        /// merged. The order matters because the feature merge needs the id maps that the key-table
        /// merges return.
        /// </summary>
        public void MergeTracksToSQL(string MdbFilePath, string UserName, string TransactionNote)
        {
            WriteLog("Merge started.");
            // `c_progress` is a shared counter that each step raises once, so the `OnMessage`
            // listener sees a step number that grows by one per reported step.
            c_progress = 1;

            WriteLog("\tWriteXml: Start");
            if (OnMessage != null)
                OnMessage(string.Format("50#{0}#{1}", c_progress, "XML fájl írása"));
            c_progress++;
            // The last four characters are swapped for ".xml", so "C:\data\track.mdb" becomes
            // "C:\data\track.xml". The input must end in a four-character extension such as
            // ".mdb".
            string xmlPathName = MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml";
            WriteXmlFromMdb.Write(MdbFilePath, xmlPathName);
            WriteLog("\tWriteXml: End");

            DataSet ds = new DataSet();
            WriteLog("\tRead Xml to dataSet: Start");
            ds.ReadXml(xmlPathName);
            WriteLog("\tRead Xml to dataSet: End");

            Open();
            // The transaction is stored in the shared field so that `MergeKeyTable`, `GetMaxId`
            // and the other helpers enlist their commands in it.
            transaction = connection.BeginTransaction("Merge data");

            try
            {
                // The database name is checked before any server write, so data taken from another
                // database is rejected before the transaction row exists.
                CheckDataBase(ds);

                WriteLog("\tNew transaction row: Start");
                int transID = NewTransactionRow(UserName, TransactionNote);
                WriteLog("\tNew transaction row: End");

                if (OnMessage != null)
                    OnMessage(string.Format("50#{0}#{1}", c_progress, "Nyomvonalak feloldása"));
                c_progress++;

                #region UnlockTrack
                foreach (DataRow rD in ds.Tables["TRACKS"].Rows)
                {
                    // Locks are released only for rows whose `row_state` is 0 or 3. They are
                    // released inside the same transaction, so a later failure rolls the unlock
                    // back too.
                    if ((int)rD["row_state"] == 0
                        || (int)rD["row_state"] == 3)
                    {
                        UnlockTrack((int)rD["id"], LockStates.UserUpload, UserName);
                    }
                }

                foreach (DataRow rD in ds.Tables["TAVKABEL"].Rows)
                {
                    if ((int)rD["row_state"] == 0
                        || (int)rD["row_state"] == 3)
                    {
                        UnlockTavkabel((int)rD["id"], LockStates.UserUpload, UserName);
                    }
                }
                #endregion

                WriteLog("\tProcess Tracks: Start");
                // The returned map sends each local track id to its server id. New rows get fresh
                // ids and all other rows keep their own id.
                Dictionary<int, int> trackDictionary = MergeKeyTable(ds.Tables["TRACKS"], transID);
                WriteLog("\tProcess Tracks: End");

                WriteLog("\tProcess Tavkabel: Start");
                Dictionary<int, int> tavKabelDictionary = MergeKeyTable(ds.Tables["TAVKABEL"], transID);
                WriteLog("\tProcess Tavkabel: End");

                DateTime mergeStart = DateTime.Now;
                foreach (DataRow dr in ds.Tables["GFEATURES"].Rows)
                {
                    // Each `GFEATURES` row names a DataSet table through `table_name`. That table
                    // must exist in the XML, or `table` is null and `Copy()` throws, which rolls
                    // the whole merge back.
                    DataTable table = ds.Tables[(string)dr["table_name"]];
                    DataTable includedTable = table.Copy();

                    if (OnMessage != null)
                        OnMessage(string.Format("50/{0}#{1}", c_progress, table.TableName));
                    c_progress++;

                    // A table with no rows is only logged and skipped, so no feature merge runs
                    // for it.
                    if (includedTable.Rows.Count == 0)
                    {
                        WriteLog(@"	MergeFeatureTable (" + dr["table_name"] + "): Unchanged!");
                    }
                    else
                    {
                        WriteLog(@"	Filter Docs_Gfeatures");
                        // Only the document links whose `feature_table` equals this `GFEATURES`
                        // row's id are passed on, so each feature table sees just its own document
                        // rows.
                        DataRow[] docsDataRows = ds.Tables["DOCUMENTS_GFEATURES"].Select(string.Format("feature_table = {0}", dr["id"]));

                        WriteLog(@"	MergeFeatureTable (" + dr["table_name"] + "): Start");
                        MergeFeatureTable(includedTable
                            , (int)dr["id"]
                            , transID
                            , ds.Tables["GFEATURES_TRACKS"]
                            , ds.Tables["GFEATURES_TAVKABEL"]
                            , docsDataRows
                            , trackDictionary, tavKabelDictionary);
                        WriteLog(@"	MergeFeatureTable (" + dr["table_name"] + "): End");
                    }
                }
                WriteLog("	##MergeTotalSeconds:	" + (DateTime.Now - mergeStart).TotalSeconds.ToString());

                // The commit happens only after every table has merged, so any exception from any
                // step leaves the server unchanged.
                transaction.Commit();
            }
            catch (Exception e)
            {
                // The original error text is kept. If the rollback itself fails, that error is
                // appended, so the rethrown exception and the log carry both.
                string error = e.ToString();
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    error += "\n" + ex2.ToString();
                }
                WriteLog("MergeTracksToSQL:	 ERROR: " + error);
                throw new Exception(error);
            }
            finally
            {
                // The XML file is deleted and the connection closed whether or not the merge worked.
                File.Delete(xmlPathName);
                ds.Dispose();
                Close();
            }
            WriteLog("Merge finished.");
        }

        /// <summary>
        /// Checks that the uploaded file came from the database the connection points at. It
        /// compares the `_sqlconnection` row whose `kulcs` is 'database' with the catalog part of
        /// the connection string.
        /// </summary>
        private void CheckDataBase(DataSet ds)
        {
            // The check needs exactly one 'database' row. A missing table, an empty table or a
            // duplicate key row all fall into the else branch and throw.
            if (ds.Tables.Contains("_sqlconnection")
                && ds.Tables["_sqlconnection"].Rows.Count > 0
                && ds.Tables["_sqlconnection"].Select("kulcs = 'database'").Length == 1)
            {
                DataRow dr = ds.Tables["_sqlconnection"].Select("kulcs = 'database'")[0];

                // The value is read from column index 1, so the `_sqlconnection` table must keep
                // its value in its second column.
                string mdbConnection = (string)ds.Tables["_sqlconnection"].Select("kulcs = 'database'")[0][1];

                string sqlConnection = "";

                // The connection string is split on ';' and the first item containing "catalog" is
                // taken. For "Data Source=srv;Initial Catalog=GeoDb;User ID=u", this gives
                // "GeoDb".
                foreach (var item in connection.ConnectionString.Split(';'))
                {
                    if (item.ToLower().Contains("catalog"))
                    {
                        sqlConnection = item.Split('=')[1];
                        break;
                    }
                }

                // The names are compared without regard to case, so "geodb" matches "GeoDb". If no
                // catalog item was found, `sqlConnection` stays empty and any non-empty stored
                // name throws.
                if (mdbConnection.ToLower() != sqlConnection.ToLower())
                {
                    WriteLog("Hiba történt! A feltöltendő adat a [" + mdbConnection +
                                    "] adatbázisból származik, viszont a betöltést a [" + sqlConnection + "] adatbázisba próbálod elvégezni!");
                    throw new Exception(
                        "Hiba történt! A feltöltendő adat a [" + mdbConnection +
                        "] adatbázisból származik, viszont a betöltést a [" + sqlConnection + "] adatbázisba próbálod elvégezni!");
                }
            }
            else
            {
                WriteLog(
                    "Hiba történt! A letöltött adatbázis (mdb) nem tartalmaz '_sqlconnection' táblát. Az adatbázisok összevetése nem lehetséges.");
                throw new Exception(
                    "Hiba történt! A letöltött adatbázis (mdb) nem tartalmaz '_sqlconnection' táblát. Az adatbázisok összevetése nem lehetséges.");
            }
        }

        /// <summary>
        /// Applies one key table's changes to the server table through a `SqlDataAdapter`. It
        /// returns a map from each source row's id to the id the row has on the server.
        /// </summary>
        private Dictionary<int, int> MergeKeyTable(DataTable sourceTable, int transId)
        {
            // The map is sized to the source row count because every source row adds exactly one
            // entry. A duplicate source id makes `Add` throw, which ends the surrounding
            // transaction in rollback.
            Dictionary<int, int> newPk = new Dictionary<int, int>(sourceTable.Rows.Count);

            Open();

            // Only rows with a null `deleted` are loaded, so the delete and update lookups below
            // can match only live server rows.
            string selectCommandString = string.Format(@"SELECT * FROM [dbo].{0} WHERE [deleted] IS NULL", QuoteTableName(sourceTable.TableName));
            SqlDataAdapter da = new SqlDataAdapter(selectCommandString, connection);
            da.SelectCommand.Transaction = transaction;

            // The command builder derives INSERT and UPDATE statements from the SELECT schema.
            // `da.Update` uses them to write the added rows and the changed `deleted` values back.
            SqlCommandBuilder scb = new SqlCommandBuilder(da);
            SqlCommand insertCommand = scb.GetInsertCommand();
            SqlCommand updateCommand = scb.GetUpdateCommand();

            //this copy is needed because if it's the same instance, DataAdapter will not work
            DataTable merged = new DataTable(sourceTable.TableName);
            da.Fill(merged); //corrent the tables schema ==> a targetben ha hiányzik egy oszlop, észrevétlenül ki lesz hagyva
            // .. megj. a forras-nak nincs ilyen problemaja: ha nincs benne oszlop, akkor kivetelt dob

            int counter = -1;

            foreach (DataRow dr in sourceTable.Rows)
            {
                // Each `row_state` value picks one action. 2 inserts a new row under a fresh id,
                // and 1 sets `deleted` on the matching live row. 3 does the same and also inserts
                // the source values as a new row. 0, 4 and any other value only record an
                // unchanged id.
                switch ((int)dr["row_state"])
                {
                    case 2:
                        DataRow drAdd = merged.NewRow();
                        foreach (DataColumn col in sourceTable.Columns)
                        {
                            // The `id` column is never copied for new rows. It is replaced by the
                            // next free server id.
                            if (col.ColumnName.ToLower() == "id")
                            {
                                //get the next free column value
                                if (counter < 0)
                                {
                                    // The first new row asks the server for MAX(id). Later new
                                    // rows keep raising the local counter, so one table costs only
                                    // one query. With a server maximum of 41, new rows get 42, 43,
                                    // and so on.
                                    if ((counter = GetMaxId(sourceTable.TableName)) >= 0)
                                    {
                                        drAdd[col.ColumnName] = ++counter;
                                    }
                                }
                                else
                                {
                                    drAdd[col.ColumnName] = ++counter;
                                }
                                // The new id is stored against the local id, so feature rows that
                                // still hold the local id can be rewritten to the server id.
                                newPk.Add((int)dr["id"], counter);
                            }
                            //if the target has no column, we just don't put it there
                            else if (merged.Columns.Contains(col.ColumnName))
                            {
                                // Source columns that the server table lacks are skipped quietly.
                                // Values are copied only into columns both tables share.
                                drAdd[col.ColumnName] = dr[col];
                            }
                        }
                        // `created` is set to the current transaction id, which marks which upload
                        // wrote the row.
                        drAdd["created"] = transId;
                        merged.Rows.Add(drAdd);
                        break;
                    case 1:
                        // The lookup runs against the live rows loaded above. It must find exactly
                        // one row, otherwise an exception aborts the whole merge.
                        DataRow[] delCandidate = merged.Select("id=" + dr["id"]);
                        if (delCandidate.Length == 0)
                        {
                            throw new Exception(string.Format("MergeKeyTable: Error in table {0}: Couldn't find matching row to DELETE on the server with id = {1}", sourceTable.TableName, dr["id"]));
                        }
                        if (delCandidate.Length == 1)
                        {
                            // A delete sets `deleted` to the transaction id instead of removing
                            // the row, and the id maps to itself.
                            delCandidate[0]["deleted"] = transId;
                            newPk.Add((int)dr["id"], (int)dr["id"]);
                        }
                        else
                        {
                            throw new Exception(string.Format("MergeKeyTable: Error in table {0}: Found too many matching rows to DELETE on the server with id = {1}", sourceTable.TableName, dr["id"]));
                        }
                        break;
                    case 3:
                        DataRow[] upCandidate = merged.Select("id=" + dr["id"]);
                        if (upCandidate.Length == 0)
                            throw new Exception(string.Format("MergeKeyTable: Error in table {0}: Couldn't find matching row to UPDATE on the server with id = {1}", sourceTable.TableName, dr["id"]));
                        if (
                            upCandidate.Length == 1)
                        {
                            // An update keeps history. The live row is marked deleted by this
                            // transaction, and a new row with the same id and the source values is
                            // added with `created` set to it.
                            upCandidate[0]["deleted"] = transId;

                            DataRow newRow = merged.NewRow();
                            foreach (DataColumn col in sourceTable.Columns)
                            {
                                if (merged.Columns.Contains(col.ColumnName))
                                {
                                    newRow[col.ColumnName] = dr[col];
                                }
                            }
                            newRow["created"] = transId;
                            merged.Rows.Add(newRow);
                            newPk.Add((int)dr["id"], (int)dr["id"]);
                        }
                        else
                        {
                            throw new Exception(string.Format("MergeKeyTable: Error in table {0}: Found too many matching rows to UPDATE on the server with id = {1}", sourceTable.TableName, dr["id"]));
                        }
                        break;
                    case 0:
                    case 4:
                    default:
                        newPk.Add((int)dr["id"], (int)dr["id"]);
                        break;
                }
            }

            // One `Update` call sends all inserts and the changed `deleted` values, inside the
            // transaction already set on the select command.
            da.Update(merged);

            da.Dispose();
            sourceTable.Dispose();
            merged.Dispose();
            return newPk;
        }

        /// <summary>
        /// Sums segment lengths in the plane into three slope bands. Index 0 holds slopes under 15
        /// degrees, index 1 holds 15 up to 40 degrees, and index 2 holds 40 to 90 degrees. The
        /// slope of each piece comes from the M values at its two points.
        /// </summary>
        public double[] GetTerrainLength()
        {
            double[] lengths = new double[] { 0, 0, 0 };
            int error = 0;
            List<int> errorLen = new List<int>();
            Open();
            // Only live segments with a geometry are read. The command has no transaction
            // attached, so this call runs on its own connection state.
            string sql =
                @"SELECT [geometry]
        FROM [dbo].[SEGMENTS]
        WHERE [deleted] is NULL
        AND [geometry] IS NOT NULL";
            SqlCommand sqlComm = new SqlCommand(sql, connection);
            SqlDataAdapter da = new SqlDataAdapter(sqlComm);
            DataTable dt = new DataTable();

            da.Fill(dt);

            for (int j = 0; j < dt.Rows.Count; j++)
            {
                SqlGeometry geo = (SqlGeometry)dt.Rows[j][0];
                // Points are 1-based in `STPointN`. The loop walks each pair of neighbouring
                // points, so a line with n points gives n-1 pieces.
                for (int i = 1; i <= geo.STNumPoints() - 1; i++)
                {
                    SqlGeometry p1 = geo.STPointN(i);
                    SqlGeometry p2 = geo.STPointN(i + 1);
                    if (p1.M == 0 || p2.M == 0)
                    {
                        if (!errorLen.Contains(j))
                        {
                            error++;
                            errorLen.Add(j);
                        }
                    }
                    // The planar distance between the two points adds to the band totals. The M
                    // difference is used only to find the slope.
                    double distanceM0 = Math.Sqrt(Math.Pow((double)p2.STX - (double)p1.STX, 2) + Math.Pow((double)p2.STY - (double)p1.STY, 2));
                    double distanceM = Math.Sqrt(Math.Pow((double)p2.STX - (double)p1.STX, 2) + Math.Pow((double)p2.STY - (double)p1.STY, 2) + Math.Pow((double)p2.M - (double)p1.M, 2));
                    double elev = Math.Abs((double)p2.M - (double)p1.M);
                    // For a piece that runs 100 across and rises 20 in M, the angle is atan(0.2),
                    // about 11.3 degrees, so 100 goes into `lengths[0]`. Because the M difference
                    // is taken as an absolute value, the angle is never negative.
                    double angle = Math.Atan(elev / distanceM0) * 180 / Math.PI;
                    double angle3D = Math.Atan(elev / distanceM) * 180 / Math.PI;
                    // When two points share X and Y but differ in M, atan gives 90 degrees and the
                    // piece falls into band 2 with length 0. When both points are the same, the
                    // angle is NaN, matches no band and adds nothing.
                    if (angle >= 0 && angle < 15)
                    {
                        lengths[0] += distanceM0;
                    }
                    else if (angle >= 15 && angle < 40)
                    {
                        lengths[1] += distanceM0;
                    }
                    else if (angle >= 40 && angle <= 90)
                    {
                        lengths[2] += distanceM0;
                    }
                }
            }

            Close();
            return lengths;
        }

        /// <summary>
        /// Wraps a name in square brackets and doubles any ']' inside it. For example, "A]B"
        /// becomes "[A]]B]", which keeps the name one identifier when it is placed into SQL.
        /// </summary>
        private static string QuoteTableName(string tableName)
        {
            return "[" + tableName.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Returns the largest id in the table, inside the current transaction, so rows added
        /// earlier in the same transaction count. An empty table gives 0, so the first new id is 1.
        /// </summary>
        private int GetMaxId(string tableName)
        {
            string query = string.Format("SELECT MAX(id) FROM [dbo].{0}", QuoteTableName(tableName));

            SqlCommand com = new SqlCommand(query, connection);
            com.Transaction = transaction;

            int res = -1;

            try
            {
                // `MAX` over no rows returns SQL NULL, which arrives as `DBNull.Value`, so that
                // case is handled before the cast. The cast to int requires the `id` column to be
                // an int column.
                object resp = com.ExecuteScalar();
                if (resp.Equals(DBNull.Value))
                {
                    res = 0;
                }
                else
                {
                    res = (int)resp;
                }
            }
            catch (Exception e)
            {
                WriteLog(string.Format("GetMaxId({0}) Error: {1}", tableName, e.Message));
                throw e;
            }

            return res;
        }

        /// <summary>
        /// Uploads only the safety-zone feature tables from the MDB export, under one transaction.
        /// It follows the same export, read, transaction and commit path as the full merge, but has
        /// no key-table merge and no database-name check.
        /// </summary>
        public void UploadSafetyZoneToSQL(string MdbFilePath, string UserName, string TransactionNote)
        {
            WriteLog("\tWriteXml: Start");
            string xmlPathName = MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml";
            WriteXmlFromMdb.Write(MdbFilePath, xmlPathName);
            WriteLog("\tWriteXml: End");

            DataSet ds = new DataSet();
            WriteLog("\tRead Xml to dataSet: Start");
            ds.ReadXml(xmlPathName);
            WriteLog("\tRead Xml to dataSet: End");

            Open();
            transaction = connection.BeginTransaction("Merge data");

            try
            {
                WriteLog("\tNew transaction row: Start");
                // The fixed text is appended straight after the caller's note with no separator.
                TransactionNote += "Biztonsági övezetek feltöltése";
                int transID = NewTransactionRow(UserName, TransactionNote);
                WriteLog("\tNew transaction row: End");

                foreach (DataRow dr in ds.Tables["GFEATURES"].Rows)
                {

                    // Only the nine named safety-zone tables are merged. Every other `GFEATURES`
                    // row is skipped.
                    if (dr["table_name"].ToString() != "ALLOMASI_OBJ_BIZTONSAGI_OVEZET" &&
                        dr["table_name"].ToString() != "BVEZ_BIZTONSAGI_OVEZET" &&
                        dr["table_name"].ToString() != "CSOMOPONT_BIZTONSAGI_OVEZET" &&
                        dr["table_name"].ToString() != "FAKLYA_BIZTONSAGI_OVEZET" &&
                        dr["table_name"].ToString() != "FAKLYAVEZ_BIZTONSAGI_OVEZET" &&
                        dr["table_name"].ToString() != "FELHAGYOTTVEZ_BIZTONSAGI_OVEZET" &&
                        dr["table_name"].ToString() != "IVEZ_BIZTONSAGI_OVEZET" &&
                        dr["table_name"].ToString() != "KAVEZ_BIZTONSAGI_OVEZET" &&
                        dr["table_name"].ToString() != "SEGMENTS_BIZTONSAGI_OVEZET")
                        continue;

                    DataRow[] docsDataRows = ds.Tables["DOCUMENTS_GFEATURES"].Select("feature_table = " + dr["id"]);

                    WriteLog(@"	MergeFeatureTable (" + dr["table_name"] + "): Start");
                    // The DataSet table itself is passed here, not a copy, together with only the
                    // track link table.
                    MergeSafetyZoneTable(ds.Tables[(string)dr["table_name"]]
                        , (int)dr["id"]
                        , transID
                        , ds.Tables["GFEATURES_TRACKS"]
                        , docsDataRows);
                    WriteLog(@"	MergeFeatureTable (" + dr["table_name"] + "): End");
                }


                // The commit runs only after every listed table has merged. Any failure rolls back
                // all of them, including the transaction row.
                transaction.Commit();
            }
            catch (Exception e)
            {
                string error = e.ToString();
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    error += "\n" + ex2.ToString();
                }
                WriteLog("MergeTracksToSQL:	 ERROR: " + error);
                throw new Exception(error);
            }
            finally
            {
                ds.Dispose();
                Close();
            }
        }

        #region doc feltoltes
        public void NewTrackToSQL()
        {
        }

        /// <summary>
        /// Uploads one file as a document under its own transaction and returns the id that
        /// `UploadFile` gives it. A missing file throws before any connection or transaction is
        /// opened.
        /// </summary>
        public int UploadDocToSql(string filePath, string aliasName, int docTypeKod, string docNote, string userName)
        {
            int uploadedId;
            FileInfo fi = new FileInfo(filePath);
            if (fi.Exists)
            {
                Open();
                transaction = connection.BeginTransaction("New file upload");
                try
                {
                    // The transaction note records the uploaded file's name.
                    string transNote = fi.Name.ToString() + " file has uploaded.\n";


                    int transID = NewTransactionRow(userName, transNote);
                    uploadedId = UploadFile(filePath, aliasName, fi, docTypeKod, docNote, transID);

                    transaction.Commit();
                }
                catch (Exception e)
                {
                    string error = e.ToString();
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        error += "\n" + ex2.ToString();
                    }
                    WriteLog("UploadDocToSql:	 ERROR: " + error);
                    throw new Exception(error);
                }
            }
            else
            {
                WriteLog("UploadDocToSql:	 ERROR: File not found.");
                throw new Exception("File not found.");
            }
            Close();
            return uploadedId;
        }

        /// <summary>
        /// Computes the file's MD5 and compares it byte by byte with `hash2`. The loop leaves early
        /// at the first difference, and the index reaching the hash length means every byte
        /// matched.
        /// </summary>
        private bool FileCompare(string filepath1, byte[] hash2)
        {
            using (var stream = new FileStream(filepath1, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] hash1;
                using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                {
                    md5.ComputeHash(stream);
                    hash1 = md5.Hash;
                }

                int i = 0;
                for (i = 0; i < hash1.Length; i++)
                    if (hash1[i] != hash2[i])
                        break;

                if (i == hash1.Length)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Checks that the file exists before looking up its document id, so a missing path gives a
        /// "not found" exception instead of a lookup.
        /// </summary>
        public int GetExistingDocsId(string path)
        {
            if (File.Exists(path))
            {
                return GetExistingDocId(path);
            }

            throw new Exception(string.Format("File '{0}' not found!", path));
        }

        /// <summary>
        /// Uploads a file and links it to the given features in one transaction. `featureTables`
        /// and `featureIds` are parallel ';'-separated lists of integers.
        /// </summary>
        public void NewDocToSql(string filePath, string aliasName, int docTypeKod, string docNote, string featureTables, string featureIds, string userName, string transactionNote)
        {
            int uploadedId;
            FileInfo fi = new FileInfo(filePath);

            // The lists pair up by position. "3;3;7" with "10;11;5" gives links (3,10), (3,11) and
            // (7,5). Any empty or non-numeric item, such as one left by a trailing ';', makes
            // `int.Parse` throw before the upload starts.
            string[] strFeatureIds = featureIds.Split(";".ToCharArray());
            string[] strFeatureTables = featureTables.Split(";".ToCharArray()); 
            int[] intFeatureIds; int[] intFeatureTables;

            intFeatureIds = new int[strFeatureIds.Length];
            intFeatureTables = new int[strFeatureTables.Length];

            for (int i = 0; i < strFeatureIds.Length; i++)
            {
                intFeatureIds[i] = int.Parse(strFeatureIds[i]);
            }
            for (int i = 0; i < strFeatureTables.Length; i++)
            {
                intFeatureTables[i] = int.Parse(strFeatureTables[i]);
            }

            // Both lists must have the same length. A mismatch throws before the file check and
            // before any server work.
            if (intFeatureTables.Length != intFeatureIds.Length)
            {
                string errorText = "Nem azonos tömbméret (featureTables = " + intFeatureTables.Length + " <> featureIds = " + intFeatureIds.Length;
                WriteLog(errorText);
                throw new Exception(errorText);
            }

            if (fi.Exists)
            {
                Open();
                transaction = connection.BeginTransaction("New file upload");
                try
                {
                    string transNote = fi.Name.ToString() + " file has uploaded.\n" + transactionNote;

                    int transID = NewTransactionRow(userName, transNote);
                    // The document row is created first, because each link needs the uploaded id.
                    uploadedId = UploadFile(filePath, aliasName, fi, docTypeKod, docNote, transID);

                    for (int i = 0; i < intFeatureTables.Length; i++)
                    {
                        int featureTable = intFeatureTables[i];
                        int featureId = intFeatureIds[i];

                        // Every link is written under the same transaction id as the upload, so
                        // the file and its links commit or roll back together.
                        FillDocsRelations(uploadedId, featureTable, featureId, transID);
                    }

                    transaction.Commit();
                }
                catch (Exception e)
                {
                    string error = e.ToString();
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        error += "\n" + ex2.ToString();
                    }
                    WriteLog("NewDocToSql:	 ERROR: " + error);
                    throw new Exception(error);
                }
            }
            else
                throw new Exception(string.Format("File '{0}' not found!", filePath));

            Close();
        }

        /// <summary>
        /// Passes the call straight to `GetDocFromSql` with the same arguments.
        /// </summary>
        public void LoadDocFromSql(int fileId, string fileName, string destFilePath)
        {
            GetDocFromSql(fileId, fileName, destFilePath);
        }

        #endregion

        /// <summary>
        /// Writes a single test transaction row. `Open` is not called here, so the connection must
        /// already be open when this runs.
        /// </summary>
        public void testTransaction(string userName)
        {
            transaction = connection.BeginTransaction("TestTransaction");
            try
            {
                int transID = NewTransactionRow(userName, "Teszt tranzakció");
                transaction.Commit();
            }
            catch (Exception e)
            {
                string error = e.ToString();
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    error += "\n" + ex2.ToString();
                }

                throw new Exception(error);
            }
        }

        #region alapterkep

        /// <summary>
        /// Finds the base-map frames that touch the given rectangle and copies each referenced file
        /// from the server folder to the local folder. It returns the local paths joined by ';', or
        /// an empty string when nothing matches.
        /// </summary>
        public string GetAlapterkepIbnPathsToRect(string ServerAlapterkepFolder, string LocalAlapterkepFolder, double x0, double y0, double x1, double y1)
        {
            WriteLog("GetAlapterkepIbnPathsToRect:	begin");
            string res = "";
            Open();

            WriteLog("GetAlapterkepIbnPathsToRect:		create box");
            WriteLog("GetAlapterkepIbnPathsToRect:		box: " + x0.ToString("0.00") + y0.ToString("0.00") +
                     x1.ToString("0.00") + y1.ToString("0.00"));
            // Coordinates are written with the invariant culture, so WKT always gets a decimal point.
            // The polygon carries Z and M values of 0 and is given SRID 0.
            string POLYGON = "POLYGON ((" + x0.ToString(CultureInfo.InvariantCulture) + " " + y0.ToString(CultureInfo.InvariantCulture) + " 0 0," +
                             x1.ToString(CultureInfo.InvariantCulture) + " " + y0.ToString(CultureInfo.InvariantCulture) + " 0 0," +
                             x1.ToString(CultureInfo.InvariantCulture) + " " + y1.ToString(CultureInfo.InvariantCulture) + " 0 0," +
                             x0.ToString(CultureInfo.InvariantCulture) + " " + y1.ToString(CultureInfo.InvariantCulture) + " 0 0," +
                             x0.ToString(CultureInfo.InvariantCulture) + " " + y0.ToString(CultureInfo.InvariantCulture) + " 0 0))";

            // This value is not used by the query. The WKT text itself is placed into the SQL
            // string below.
            SqlChars coord = new SqlChars(POLYGON.ToCharArray());

            string plotfolder = ServerAlapterkepFolder;
            string tmp_in;
            string tmp_out;

            string SQL = string.Format(@"SELECT * 
                                               FROM ALAPTERKEPEK_IBN 
                                               WHERE ((frame is not null) AND
                                               ((geometry::STGeomFromText('{0}', 0).STOverlaps(frame) =1) 
                                               OR (geometry::STGeomFromText('{0}', 0).STContains(frame) = 1)
                                               OR (geometry::STGeomFromText('{0}', 0).STIntersects(frame) = 1)));", POLYGON);

            // The adapter has no transaction set, so this query does not depend on the shared
            // transaction field.
            SqlDataAdapter da = new SqlDataAdapter(SQL, connection);
            SqlCommandBuilder scb = new SqlCommandBuilder(da);

            DataTable dataTable = new DataTable("ALAPTERKEP");
            WriteLog("GetAlapterkepIbnPathsToRect:	da.Fill");
            da.Fill(dataTable);

            WriteLog("GetAlapterkepIbnPathsToRect count: " + dataTable.Rows.Count);
            if (dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    WriteLog("GetAlapterkepIbnPathsToRect ibn: " + (string)row["ibn_rel_path"]);

                    string r_file_path = (string)row["ibn_rel_path"];
                    // A leading backslash is removed because `Path.Combine` treats a rooted second
                    // argument as the whole result. "\2019\a.ibn" becomes "2019\a.ibn" and so
                    // lands under the server folder.
                    if (r_file_path[0] == "\\".ToCharArray()[0])
                    {
                        r_file_path = r_file_path.Substring(1);
                    }
                    tmp_in = Path.Combine(plotfolder, r_file_path);

                    // Only the file name is kept for the local copy, so every file lands directly
                    // in the local folder without the server's subfolders.
                    tmp_out = Path.Combine(LocalAlapterkepFolder, Path.GetFileName(tmp_in));
                    try
                    {
                        // A failed copy is only logged. The local path is still added to the
                        // result, so callers may get paths that were not refreshed.
                        UpdateAlapterkepFile(tmp_in, tmp_out);
                    }
                    catch (Exception ex)
                    {
                        WriteLog("GetAlapterkepIbnPathsToRect ex: " + ex);
                    }

                    if (res.Length == 0)
                    {
                        res = tmp_out;
                    }
                    else
                    {
                        res = res + ";" + tmp_out;
                    }
                    WriteLog("GetAlapterkepIbnPathsToRect ibn kész: " + row["ibn_rel_path"]);
                }
            }

            Close();
            WriteLog("GetAlapterkepIbnPathsToRect:	end");
            return res;
        }
        
        /// <summary>
        /// Copies the base-map files for the named settlements and the chosen year into
        /// "Local\Year\Name" folders. It returns the copied paths and the requested names that had
        /// no match, separated by '#'.
        /// </summary>
        public string GetAndCopyAlapterkepIbnPaths(int Year, string TelepulesNevek, string LocalAlapterkepFolder)
        {
            string res_list = "";
            string plotfolder;
            string[] TelepulesNevekList = TelepulesNevek.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            // A year of 0 picks the latest year available. Any other year must appear in
            // `GetAlapterkepYears`, or the call throws before any query.
            if (Year == 0) 
            {
                Year = GetAlapterkepYears().Max<int>();
                plotfolder = GetSetting("ServerAlapterkepFolder") + "\\" + Year.ToString();
            }
            else if (GetAlapterkepYears().Contains(Year))
            {
                plotfolder = GetSetting("ServerAlapterkepFolder") + "\\" + Year.ToString();
            }
            else
            {
                throw new Exception("Nincs " + Year.ToString() + ". évi alaptérkép a szerveren.");
            }

            string tmp_in, tmp_out;

            #region names
            // One parameter name is built per settlement, so "A;B" gives "@nev0,@nev1" for the IN
            // list. The names themselves are passed as parameters and are not written into the SQL
            // text.
            string names = "";
            for (int i = 0; i < TelepulesNevekList.Length; i++)
            {
                names = names + "@nev" + i.ToString() + ",";
            }
            names = names.TrimEnd(",".ToCharArray());
            #endregion

            #region fill
            // Both the base-map row and the settlement row must carry the chosen year, so a
            // settlement is matched only against that year's records.
            string SQL = string.Format(
                @"SELECT [t2].[nev], [t1].[ibn_rel_path]
                FROM [dbo].[ALAPTERKEPEK_IBN] t1 INNER JOIN [dbo].[TELEPULESEK] t2
                    ON [telepules_kod] = [t2].[id]
                WHERE [t2].[nev] IN ({0})
                    AND [t1].[date] = {1}
                    AND [t2].[date] = {1}",
                names, Year);

            SqlDataAdapter da = new SqlDataAdapter(SQL, connection);
            for (int i = 0; i < TelepulesNevekList.Length; i++)
            {
                da.SelectCommand.Parameters.AddWithValue("@nev" + i.ToString(), TelepulesNevekList[i]);
            }
            SqlCommandBuilder scb = new SqlCommandBuilder(da);

            DataTable dataTable = new DataTable("SELECTED_TELEPULES_PATHS");
            da.Fill(dataTable);
            #endregion

            if (dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    string r_file_path = (string)row["ibn_rel_path"];
                    if (r_file_path[0] == "\\".ToCharArray()[0])
                    {
                        r_file_path = r_file_path.Substring(1);
                    }
                    tmp_in = Path.Combine(plotfolder, r_file_path);

                    // Each name that returned a row is blanked in the list. What stays non-empty
                    // afterwards is the set of requested names that were not found.
                    if (TelepulesNevekList.Contains(row["nev"].ToString()))
                    {
                        for (int i = 0; i < TelepulesNevekList.Length; i++)
                        {
                            if (TelepulesNevekList[i] == row["nev"].ToString())
                            {
                                TelepulesNevekList[i] = "";
                            }
                        }
                    }

                    string Folder = LocalAlapterkepFolder + "\\" + Year.ToString() + "\\" + row["nev"].ToString();
                    // The stored path is treated as a folder. Every `.ibn` file under it, in any
                    // subfolder, is copied, except files ending in "_BC.ibn".
                    var ls = DirSearch(tmp_in);
                    foreach (string file_name in ls)
                    {
                        tmp_in = file_name;
                        tmp_out = Path.Combine(Folder, Path.GetFileName(tmp_in));

                        // The target folder is created before the first copy and is per settlement
                        // and year, so files with the same name for different settlements do not
                        // overwrite each other.
                        if (!Directory.Exists(Folder))
                        {
                            Directory.CreateDirectory(Folder);
                        }

                        try
                        {
                            UpdateAlapterkepFile(tmp_in, tmp_out);
                        }
                        catch (Exception ex)
                        {
                            WriteLog("GetAlapterkepIbnPathsToRect ex: " + ex);
                        }

                        if (res_list.Length == 0)
                        {
                            res_list = tmp_out;
                        }
                        else
                        {
                            res_list = res_list + ";" + tmp_out;
                        }
                    }
                }

                // The remaining names are rebuilt from the blanked list. For a request of "A;B"
                // where only A matched, this gives "B", and the result looks like
                // "…\A\x.ibn;…\A\y.ibn#B". With no rows at all, the input string is returned
                // unchanged after the '#'.
                TelepulesNevek = "";
                for (int i = 0; i < TelepulesNevekList.Length; i++)
                {
                    if (TelepulesNevekList[i] != "")
                        TelepulesNevek = TelepulesNevek + TelepulesNevekList[i] + ";";
                }
                TelepulesNevek = TelepulesNevek.TrimEnd(";".ToCharArray());
            }

            return res_list + '#' + TelepulesNevek;
        }

        /// <summary>
        /// Collects `.ibn` files under a folder, recursing into every subfolder. Files ending in
        /// "_BC.ibn" are left out. The suffix checks use `EndsWith` as written, so their case must
        /// match.
        /// </summary>
        private List<string> DirSearch(string sDir)
        {
            List<string> ls = new List<string>();
            try
            {
                foreach (string f in Directory.GetFiles(sDir))
                {
                    if (f.EndsWith(".ibn") && !f.EndsWith("_BC.ibn"))
                    {
                        ls.Add(f);
                    }
                }
                foreach (string d in Directory.GetDirectories(sDir))
                {
                    ls.AddRange(DirSearch(d));
                }
            }
            catch (Exception excpt)
            {
                // Any error while listing is shown in a message box and the files found so far are
                // returned. An unreadable subfolder therefore only shortens the list.
                MessageBox.Show(excpt.Message);
            }
            return ls;
        }

        /// <summary>
        /// Joins the available years with ';', so [2015, 2019] gives "2015;2019". An empty year
        /// list gives "".
        /// </summary>
        public string GetAlapterkepEvek()
        {
            string outs = "";
            List<int> list = GetAlapterkepYears();

            foreach (int i in list) {
                outs = outs + i.ToString() + ";";
            }

            return outs.TrimEnd(';');
        }

        /// <summary>
        /// Returns the name and the Z/M-aware WKT outline of the settlement at the given point for
        /// a year. A year of 0 means the latest year. With no match, both entries are empty
        /// strings.
        /// </summary>
        public string[] GetTelepulesKontur(int year, double x0, double y0)
        {
            if (year == 0)
            {
                year = GetAlapterkepYears().Max<int>();
            }
            string[] result = new string[2];

            // The point uses SRID 23700 and is formatted in the invariant culture, like the box
            // above.
            string POINT = string.Format("POINT ({0} {1})", x0.ToString(CultureInfo.InvariantCulture), y0.ToString(CultureInfo.InvariantCulture));

            // `TOP 1` keeps at most one row, so when several settlements match the point, an
            // arbitrary one is returned.
            string SQL = string.Format(
                @"SELECT TOP 1 [nev]
                                                          , [geometry].AsTextZM() as geom
                                                FROM [dbo].[TELEPULESEK]
                                                WHERE [date] = {1}
                                                AND [geometry] IS NOT NULL
                                                AND ((geometry::STGeomFromText('{0}', 23700).STContains([geometry]) = 1) 
                                                OR (geometry::STGeomFromText('{0}', 23700).STIntersects([geometry]) = 1))"
                    , POINT, year);

            SqlDataAdapter da = new SqlDataAdapter(SQL, connection);
            SqlCommandBuilder scb = new SqlCommandBuilder(da);

            DataTable dataTable = new DataTable("TELEPULES_KONTUR");
            da.Fill(dataTable);

            if (dataTable.Rows.Count == 1)
            {
                result[0] = dataTable.Rows[0]["nev"].ToString();
                result[1] = dataTable.Rows[0]["geom"].ToString();
            }
            else
            {
                result[0] = "";
                result[1] = "";
            }

            return result;
        }
        #endregion
    }
}
