/*
 * Manages three groups of database work over the shared connection and transaction fields: edit
 * locks on tracks and tavkabel items, document storage and lookup, and document-to-feature links.
 * Lock rows in TRACK_LOCK and TAVKABEL_LOCK count as open while lockstate_kod is 0. Lock methods
 * refuse an id that already has an open row, and unlock methods close the single open row only for
 * the user who holds it. Documents are matched by file size and then by MD5 hash. Links in
 * DOCUMENTS_GFEATURES carry created and deleted transaction ids, so a link is visible to
 * transaction ids from its created value up to, but not including, its deleted value. Most methods
 * enlist their commands in the caller's open transaction, while GetDocFromSql opens, commits and
 * closes its own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.EnterpriseServices;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.DirectoryServices.AccountManagement;
using System.Data.OracleClient;

using System.Windows.Forms;

namespace SQLVb6Connection
{
    public partial class SylelinConnection : System.EnterpriseServices.ServicedComponent, ISqlVb6Connection
    {
        /// <summary>
        /// Closes the tavkabel's single open lock row by stamping unlock_time and writing lockState
        /// into lockstate_kod. It succeeds only when exactly one open row exists and that row's
        /// user_name matches userName; zero rows, another owner, or several open rows each log and
        /// throw, and nothing is written.
        /// </summary>
        private void UnlockTavkabel(int tavkabelId, LockStates lockState, string userName)
        {
            string TAVKABEL_LOCK = "TAVKABEL_LOCK";

            string queryString = "SELECT * FROM [dbo].[" + TAVKABEL_LOCK

                + "] WHERE [tavkabel_id] = " + tavkabelId.ToString()
                + " AND [lockstate_kod] = 0";

            // The SELECT runs inside the shared transaction, so it also sees lock rows inserted
            // earlier in that same transaction.
            SqlDataAdapter dataAdapter = new SqlDataAdapter(queryString, connection);
            dataAdapter.SelectCommand.Transaction = transaction;

            // The builder derives the UPDATE from the SELECT, which works only if the selected
            // columns include the table's primary key; the adapter's Update later relies on that
            // generated command.
            SqlCommandBuilder commandBuilder = new SqlCommandBuilder(dataAdapter);
            commandBuilder.GetUpdateCommand();
            commandBuilder.GetInsertCommand();
            DataTable tableData = new DataTable();
            dataAdapter.Fill(tableData);

            if (tableData.Rows.Count == 0)
            {
                WriteLog("\tUnlockTavkabel(tavkabelId = " + tavkabelId.ToString() + "):\t ERROR! No single tavkabel lock entry.");
                throw new Exception("Hiba! Nincs zárolási megjegyzés a távkábelre! Id: " + tavkabelId.ToString()
                    + " Értesítse a rendszer üzemeltetőjét!");
            }

            // Ownership is compared after lowering both names, so "ABC" and "abc" match. A null
            // userName throws at ToLower before any row is changed.
            if (tableData.Rows.Count == 1)
            {
                if (tableData.Rows[0]["user_name"].ToString().ToLower() == userName.ToLower())
                {
                    tableData.Rows[0]["unlock_time"] = DateTime.Now;
                    tableData.Rows[0]["lockstate_kod"] = lockState;

                    // Only the one modified row is sent, as a single UPDATE inside the
                    // transaction.
                    dataAdapter.Update(tableData);
                }

                else
                {
                    WriteLog("\tUnlockTavkabel(tavkabelId = " + tavkabelId.ToString() + "):\t ERROR! The lock state entry is owned by another user ("
                        + tableData.Rows[0]["user_name"].ToString() + ")");
                    throw new Exception("Hiba! Más felhasználó (" + tableData.Rows[0]["user_name"].ToString().ToLower()
                        + ") zárolta a távkábelt. " + userName.ToLower());
                }
            }

            // The one-row branch also falls through to here, but this test is then false. Two or
            // more open rows for one id break the rule of at most one open lock per item, so the
            // method refuses to choose one.
            if (tableData.Rows.Count > 1)
            {
                WriteLog("\tUnlockTavkabel(tavkabelId = " + tavkabelId.ToString() + "):\t ERROR! More than one tavkabel lock enties!");
                throw new Exception("Hiba! Több zárolási bejegyzés a távkábelre! Id: " + tavkabelId.ToString()
                    + " Értesítse a rendszer üzemeltetőjét!");
            }
        }


        /// <summary>
        /// Adds a lock row for the track after making sure no open lock already exists for it. The
        /// check and the insert both run on the shared transaction, so a rollback of that
        /// transaction also removes the new lock.
        /// </summary>
        private void LockTrack(int trackId, string userName)
        {
            if (CheckTrackIsLocked(trackId))
            {
                throw new Exception("Szerkesztésre zárolt nyomvonal! Id: " + trackId.ToString());
            }

            WriteLog("LockTrack(trackId = " + trackId.ToString() + "): \t start");

            string TRACK_LOCK = "TRACK_LOCK";

            string queryString = "SELECT * FROM [dbo].[" + TRACK_LOCK

                + "]";

            // The whole TRACK_LOCK table is loaded only to get its schema for the new row.
            // Unchanged loaded rows are not written back, so Update sends just one INSERT.
            SqlDataAdapter dataAdapter = new SqlDataAdapter(queryString, connection);
            dataAdapter.SelectCommand.Transaction = transaction;

            SqlCommandBuilder commandBuilder = new SqlCommandBuilder(dataAdapter);
            commandBuilder.GetUpdateCommand();
            commandBuilder.GetInsertCommand();
            DataTable tableData = new DataTable();
            dataAdapter.Fill(tableData);

            DataRow newTableRow;
            newTableRow = tableData.NewRow();

            // Only track_id and user_name are set here; every other column of the new row is left
            // to the database.
            newTableRow["track_id"] = trackId;
            newTableRow["user_name"] = userName;
            tableData.Rows.Add(newTableRow);

            dataAdapter.Update(tableData);

            WriteLog("LockTrack (trackId = " + trackId.ToString() + "): \t end");
        }

        /// <summary>
        /// Adds an open lock row for the tavkabel, the twin of LockTrack on TAVKABEL_LOCK.
        /// </summary>
        private void LockTavkabel(int tavkabelId, string userName)
        {
            // Uses the same open-row count as CheckTrackIsLocked, so the rule for tavkabel items
            // matches the rule for tracks.
            if (CheckIsLocked("TAVKABEL_LOCK", "tavkabel_id", tavkabelId))
            {
                throw new Exception("Szerkesztésre zárolt távkábel! Id: " + tavkabelId.ToString());
            }

            WriteLog("LockTavkabel(tavkabelId = " + tavkabelId.ToString() + "): \t start");

            SqlCommand command = new SqlCommand(
                "INSERT INTO [dbo].[TAVKABEL_LOCK] ([tavkabel_id], [user_name]) VALUES (@tavkabelId, @userName)",
                connection, transaction);
            command.Parameters.AddWithValue("@tavkabelId", tavkabelId);
            // A null userName is stored as an empty string rather than as NULL.
            command.Parameters.AddWithValue("@userName", userName ?? string.Empty);
            command.ExecuteNonQuery();

            WriteLog("LockTavkabel (tavkabelId = " + tavkabelId.ToString() + "): \t end");
        }

        /// <summary>
        /// True while the track has an open lock row (lockstate_kod 0), whoever holds it.
        /// </summary>
        private bool CheckTrackIsLocked(int trackId)
        {
            return CheckIsLocked("TRACK_LOCK", "track_id", trackId);
        }

        /// <summary>
        /// Counts rows for id with lockstate_kod 0 and returns true when there is at least one; for
        /// example, a count of 2 also returns true. lockTable and idColumn are concatenated into
        /// the SQL text, so callers pass only fixed table and column names. The id is sent as a
        /// parameter.
        /// </summary>
        private bool CheckIsLocked(string lockTable, string idColumn, int id)
        {
            SqlCommand command = new SqlCommand(
                "SELECT COUNT(*) FROM [dbo].[" + lockTable + "] WHERE [" + idColumn + "] = @id AND [lockstate_kod] = 0",
                connection, transaction);
            command.Parameters.AddWithValue("@id", id);
            // COUNT(*) comes back from SQL Server as an int, so the direct cast holds.
            int openLocks = (int)command.ExecuteScalar();
            WriteLog("CheckIsLocked(" + lockTable + ", " + id.ToString() + "): " + openLocks.ToString());
            return openLocks > 0;
        }

        /// <summary>
        /// Mirrors UnlockTavkabel on TRACK_LOCK: exactly one open row owned by userName is closed
        /// with unlock_time and lockState. Zero rows, another owner, or several open rows each log
        /// and throw.
        /// </summary>
        private void UnlockTrack(int trackId, LockStates lockState, string userName)
        {
            string TRACK_LOCK = "TRACK_LOCK";

            string queryString = "SELECT * FROM [dbo].[" + TRACK_LOCK

                + "] WHERE [track_id] = " + trackId.ToString()
                + " AND [lockstate_kod] = 0";

            SqlDataAdapter dataAdapter = new SqlDataAdapter(queryString, connection);
            dataAdapter.SelectCommand.Transaction = transaction;

            SqlCommandBuilder commandBuilder = new SqlCommandBuilder(dataAdapter);
            commandBuilder.GetUpdateCommand();
            commandBuilder.GetInsertCommand();
            DataTable tableData = new DataTable();
            dataAdapter.Fill(tableData);

            if (tableData.Rows.Count == 0)
            {
                WriteLog("\tUnlockTrack(" + trackId.ToString() + "):\t ERROR! No single track lock entry.");
                throw new Exception("Hiba! Nincs zárolási megjegyzés a nyomvonalra! Id: " + trackId.ToString()
                    + " Értesítse a rendszer üzemeltetőjét!");
            }

            if (tableData.Rows.Count == 1)
            {
                if (tableData.Rows[0]["user_name"].ToString().ToLower() == userName.ToLower())
                {
                    tableData.Rows[0]["unlock_time"] = DateTime.Now;
                    tableData.Rows[0]["lockstate_kod"] = lockState;

                    dataAdapter.Update(tableData);
                    // Only the successful path logs a completion line; every failure path logs its
                    // own error line before throwing.
                    WriteLog($"\tUnlockTrack Finished: TrackId:{trackId.ToString()} | User:{userName}");
                }

                else
                {
                    WriteLog("\tUnlockTrack(" + trackId.ToString() + "):\t ERROR! The lock state entry is owned by another user ("
                        + tableData.Rows[0]["user_name"].ToString() + ")");
                    throw new Exception("Hiba! Más felhasználó (" + tableData.Rows[0]["user_name"].ToString().ToLower()
                        + ") zárolta a nyomvonalat. " + userName.ToLower());
                }
            }

            if (tableData.Rows.Count > 1)
            {
                WriteLog("\tCheckTrackIsLocked(trackId = " + trackId.ToString() + "):\t ERROR! More than one track lock enties!");
                throw new Exception("Hiba! Több zárolási bejegyzés a nyomvonalra! Id: " + trackId.ToString()
                    + " Értesítse a rendszer üzemeltetőjét!");
            }
        }

        /// <summary>
        /// Returns the id of a stored document whose size and MD5 hash equal the file's, or -1 when
        /// none matches. A missing file throws instead of returning -1.
        /// </summary>
        public int GetExistingDocId(string docPath)
        {
            if (!File.Exists(docPath))
            {
                throw new Exception(string.Format("File '{0}' not found!", docPath));
            }

            int doc_id_from_sql = -1;

            WriteLog("GetExistingDocId >>> ");

            FileStream fs = new FileStream(docPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long FileSize = fs.Length;
            // GetFileHash closes fs itself, and closing an already closed FileStream again does
            // nothing.
            byte[] Hash = GetFileHash(fs);
            fs.Close();

            DataTable t = new DataTable();
            string query = "";
            // For an empty file the query stays empty and Fill is skipped, so the loop sees no
            // rows and the result is -1.
            if (FileSize > 0)
                query = string.Format(@"SELECT [id], [doc_name], [hash]
                                          FROM [dbo].[DOCUMENTS]
                                          WHERE [doc_size] = {0}", FileSize.ToString());

            SqlDataAdapter a = new SqlDataAdapter(query, connection);
            // Gives the size lookup 60 seconds before timing out.
            a.SelectCommand.CommandTimeout = 60; // default 30

            WriteLog("GetExistingDocId dataAdapter.Fill>>> ");
            if (FileSize > 0)
                a.Fill(t);
            WriteLog("GetExistingDocId dataAdapter.Fill<<< ");
            // Candidates already share the file's doc_size, for example 1024 bytes, and the
            // 16-byte hashes are compared element by element. The first equal hash wins, even if
            // later rows would also match.
            foreach (DataRow r in t.Rows)
            {
                byte[] dbHash = (byte[])r["hash"];
                bool eq = Hash.SequenceEqual(dbHash);
                if (eq)
                {
                    doc_id_from_sql = Convert.ToInt32(r["id"]);
                    WriteLog("GetExistingDocId <<< ");
                    return doc_id_from_sql;
                }
            }
            WriteLog("GetExistingDocId <<< ");

            return doc_id_from_sql;
        }

        /// <summary>
        /// Same size-then-hash match as GetExistingDocId, but returns the matched row's id,
        /// doctype_kod and doc_note joined by tabs. Returns an empty string when nothing matches or
        /// the file is empty.
        /// </summary>
        public string GetExistingDocData(string docPath)
        {
            string sep = "\t";
            if (!File.Exists(docPath))
            {
                throw new Exception(string.Format("File '{0}' not found!", docPath));
            }

            string docIdFromSql = string.Empty;

            WriteLog("GetExistingDocId >>> ");

            FileStream fs = new FileStream(docPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            long FileSize = fs.Length;
            byte[] Hash = GetFileHash(fs);
            fs.Close();

            DataTable t = new DataTable();
            string query = "";
            if (FileSize > 0)
                query = string.Format(@"SELECT [id], [doctype_kod], [doc_note], [doc_name], [hash]
                                          FROM [dbo].[DOCUMENTS]
                                          WHERE [doc_size] = {0}", FileSize.ToString());

            SqlDataAdapter a = new SqlDataAdapter(query, connection);
            a.SelectCommand.CommandTimeout = 60; // default 30

            WriteLog("GetExistingDocId dataAdapter.Fill>>> ");
            if (FileSize > 0)
                a.Fill(t);
            WriteLog("GetExistingDocId dataAdapter.Fill<<< ");
            foreach (DataRow r in t.Rows)
            {
                byte[] dbHash = (byte[])r["hash"];
                bool eq = Hash.SequenceEqual(dbHash);
                if(eq)
                {
                    // For example, id 42, doctype 3 and note "plan" give "42\t3\tplan". A NULL
                    // note becomes an empty last field.
                    docIdFromSql = (r["id"].ToString()+sep+r["doctype_kod"].ToString()+sep + r["doc_note"].ToString());
                    WriteLog("GetExistingDocId <<< ");
                    return docIdFromSql;
                }
            }
            WriteLog("GetExistingDocId <<< ");

            return docIdFromSql;
        }

        /// <summary>
        /// Opens the file with shared read/write access so a file held open by another program can
        /// still be hashed. The helper closes the stream it is given.
        /// </summary>
        public byte[] GetFileHash(string path)
        {
            if (File.Exists(path))
            {
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return GetFileHash(fs);
            }
            else
                throw new Exception(string.Format("File '{0}' not found!", path));
        }

        /// <summary>
        /// Hashes the whole stream with MD5, giving 16 bytes, and then closes the stream it was
        /// given, so the caller must not use fs afterwards.
        /// </summary>
        private byte[] GetFileHash(FileStream fs)
        {
            byte[] Hash;
            using (MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider())
            {
                // Rewinding makes the hash cover the whole file even when the stream was already
                // read, as in UploadFile.
                fs.Position = 0;
                md5Hasher.ComputeHash(fs);
                Hash = md5Hasher.Hash;
                fs.Close();
            }

            return Hash;
        }

        /// <summary>
        /// Inserts the file's bytes, MD5 hash, name, type code, note and creating transaction id
        /// into DOCUMENTS within the shared transaction, then returns the new row's id.
        /// </summary>
        private int UploadFile(string filePath, string aliasName, FileInfo fi, int docTypeKod, string docNote, int created)
        {
            int sqlDocumentId = 0;
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader binReader = new BinaryReader(fs);
            // The file length is cast to int and the whole file is read into one array, so the
            // complete content is held in memory at once.
            byte[] binFile = binReader.ReadBytes((int)fs.Length);

            // This reads from the start again after the full read above, and it closes fs; the
            // later Close calls are then repeats on closed objects.
            byte[] Hash = GetFileHash(fs);

            string queryString = "INSERT INTO [dbo].[DOCUMENTS] ([doc_name],[document],[hash],[doctype_kod],[doc_note],[created]) VALUES (@name, @document, @hash, @doctype, @docnote, @created)";

            SqlCommand command = new SqlCommand(queryString, connection, transaction);
            command.Transaction = transaction;
            command.Parameters.Add("@document", SqlDbType.Image, binFile.Length).Value = binFile;
            // The 16-byte size matches the MD5 digest length from GetFileHash.
            command.Parameters.Add("@hash", SqlDbType.VarBinary, 16).Value = Hash;
            // Only an exact empty string selects the file's own name from fi; any other aliasName,
            // including null, is passed through as the name.
            if (aliasName == "")
            {
                command.Parameters.Add("@name", SqlDbType.NVarChar).Value = fi.Name;
            }
            else
            {
                command.Parameters.Add("@name", SqlDbType.NVarChar).Value = aliasName;
            }
            command.Parameters.Add("@doctype", SqlDbType.Int).Value = docTypeKod;
            command.Parameters.Add("@docnote", SqlDbType.NVarChar).Value = docNote;
            command.Parameters.Add("@created", SqlDbType.Int).Value = created;

            command.ExecuteNonQuery();

            // @@Identity gives the last identity value generated on this connection, read here in
            // the same transaction right after the insert.
            string idQueryString = "SELECT id FROM [dbo].[DOCUMENTS] WHERE id = @@Identity";
            SqlCommand idCommand = new SqlCommand(idQueryString, connection);
            idCommand.Transaction = transaction;
            sqlDocumentId = (int)idCommand.ExecuteScalar();

            binReader.Close();
            fs.Close();

            return sqlDocumentId;
        }

        /// <summary>
        /// Applies row_state changes from docsGfeats to DOCUMENTS_GFEATURES without deleting rows:
        /// a closed link gets deleted = transId. State 3 also closes the stored row and passes the
        /// incoming row with transId to NewTableRec. Other non-zero states are copied into the work
        /// table but ignored, and ids with no stored row are skipped silently.
        /// </summary>
        private void FillDocsGfeatures(DataTable docsGfeats, int transId)
        {
            string queryString = @"SELECT * 
                              FROM [dbo].[DOCUMENTS_GFEATURES]";

            SqlDataAdapter dataAdapter = new SqlDataAdapter(queryString, connection);
            dataAdapter.SelectCommand.Transaction = transaction;
            SqlCommandBuilder commandBuilder = new SqlCommandBuilder(dataAdapter);
            commandBuilder.GetInsertCommand();
            commandBuilder.GetUpdateCommand();
            commandBuilder.GetDeleteCommand();

            DataTable tableData = new DataTable();
            dataAdapter.Fill(tableData);

            DataRow[] dr = null;

            // előkészítjük a frissítendő táblázatot:
            // csak az állapotváltozásos (row_state nem 0) sorokat töltjük be a temptáblába
            // később csak még ezeket a rekordokat fogjuk feldolgozni
            DataTable dtWithStates = docsGfeats.Clone();
            // Reading row_state casts it to int, so it must hold an integer whenever it is not
            // DBNull.
            foreach (DataRow row in docsGfeats.Rows)
                if ((row["row_state"] != System.DBNull.Value) && ((int)row["row_state"] != 0))
                {
                    dtWithStates.ImportRow(row);
                }

            // ha nincs feldolgozandó rekord, akkor kilépünk
            if (dtWithStates.Rows.Count == 0)
                return;

            // itt végignézzük hogy mi lesz a rekordokkal, mit kell megváltoztatni
            foreach (DataRow row in dtWithStates.Rows)
            {
                // állapotváltozásos adatstruktúránál:
                // 1: kivezetendő
                // 3: módosított
                if ((int)row["row_state"] == 1 || (int)row["row_state"] == 3)
                {
                    // 1.lépés: meg kell keresni a rekordot az adatbázisban
                    dr = tableData.Select("id = " + row["id"]?.ToString());
                    // 1.1: nem lehet több sor
                    if (dr.Count() > 1)
                    {
                        WriteLog($"FillDocsGfeatures/{docsGfeats.TableName}: Nem lehet több mint egy sor!");
                        throw new Exception($"FillDocsGfeatures/{docsGfeats.TableName}: Nem lehet több mint egy sor!");
                    }

                    // egy sor van az adatbázisban
                    if (dr != null && dr.Count() > 0)
                    {
                        // a kivezetendőt simán kivezetjük
                        if ((int)row["row_state"] == 1)
                        {
                            // For example, with transId 250 a state-1 row for id 17 sets stored
                            // row 17's deleted to 250, and GetDocsList then hides it for any
                            // transaction id of 250 or more.
                            dr[0]["deleted"] = transId;
                        }

                        // módosított esetén, le kell zárni a meglévő rekordot, és létre kell hozni egy újat
                        if ((int)row["row_state"] == 3)
                        {
                            // meglévő rekord lezárása
                            dr[0]["deleted"] = transId;

                            // a módosított rekord küldése..., csak a sor beszúrása, nincs kapcsolat létrehozás itt
                            int newId = NewTableRec(docsGfeats, row, transId);
                        }
                    }
                }
            }

            // végül elküldjük a frissítési kérelmet
            dataAdapter.Update(tableData);
        }

        /// <summary>
        /// Adds one link row tying docId to the feature given by featureTable and featureId, marked
        /// created by the given transaction id. The whole table is loaded only for its schema, and
        /// Update inserts just the added row.
        /// </summary>
        private void FillDocsRelations(int docId, int featureTable, int featureId, int created)
        {
            string queryString = @"SELECT * FROM [dbo].[DOCUMENTS_GFEATURES]";

            SqlDataAdapter dataAdapter = new SqlDataAdapter(queryString, connection);
            dataAdapter.SelectCommand.Transaction = transaction;
            SqlCommandBuilder commandBuilder = new SqlCommandBuilder(dataAdapter);
            commandBuilder.GetInsertCommand();
            commandBuilder.GetUpdateCommand();
            commandBuilder.GetDeleteCommand();

            DataTable tableData = new DataTable();
            dataAdapter.Fill(tableData);
            tableData.TableName = "DOCUMENTS_GFEATURES";

            DataRow tableNewRow = tableData.NewRow();
            tableNewRow["feature_table"] = featureTable;
            tableNewRow["feature_id"] = featureId;
            tableNewRow["doc_id"] = docId;
            tableNewRow["created"] = created;
            tableData.Rows.Add(tableNewRow);

            dataAdapter.Update(tableData);
        }

        /// <summary>
        /// Narrows docs and docsGf, in place through ref, to documents linked to some feature row
        /// present in sqlDs. Each remaining document keeps all its link rows. GFEATURES maps each
        /// feature-table id to a table named in table_name, and the ids of that table's rows form
        /// the lookup list.
        /// </summary>
        private void FilterDocuments(DataSet sqlDs, ref DataTable docs, ref DataTable docsGf)
        {
            HashSet<int> dsDocIds = new HashSet<int>();
            HashSet<int> dsDocsGfIds = new HashSet<int>();
            Dictionary<int, List<int>> tableNames = new Dictionary<int, List<int>>();
            DataTable dtDocs, dtDocsGf;

            // gfeatures table -> features id listájának kigyűjtése
            foreach (DataRow row in sqlDs.Tables["GFEATURES"].Rows)
            {
                // Deleted rows are skipped because reading current field values of a Deleted
                // DataRow throws.
                if (row.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                else
                {
                    // The table named in table_name must exist in sqlDs; a missing name yields
                    // null here and fails on dt.Rows. Tables.Add below also throws if two
                    // GFEATURES rows share an id.
                    DataTable dt = sqlDs.Tables[row["table_name"].ToString()];
                    List<int> tableIds = new List<int>();
                    // table összes id-ja
                    foreach (DataRow r in dt.Rows)
                    {
                        tableIds.Add(r.Field<int>("id"));
                    }
                    // gfeature -> tableName - ids - assoc array
                    tableNames.Add(row.Field<int>("id"), tableIds);
                }
            }

            // docs gf olvasása, a hozzátartozó doc id-k gyűjtése
            foreach (DataRow row in docsGf.Rows)
            {
                // A link whose feature_table has no entry in GFEATURES throws KeyNotFoundException
                // here.
                List<int> ids = tableNames[row.Field<int>("feature_table")];
                if (ids.Contains(row.Field<int>("feature_id")))
                {
                    int docId = row.Field<int>("doc_id");
                    if (!dsDocIds.Contains(docId))
                    {
                        dsDocIds.Add(docId);
                    }
                }
            }

            // Docs gf olvasása, a kigyűjtött doc id-khoz tartozó sorok id-jai
            foreach (DataRow row in docsGf.Rows)
            {
                // This second pass keeps every link of a selected document, including links to
                // features outside sqlDs.
                int docId = row.Field<int>("doc_id");
                if (dsDocIds.Contains(docId))
                {
                    dsDocsGfIds.Add(row.Field<int>("id"));
                }
            }

            // Docs tábla gyűjtése az ID-kból
            WriteLog("ImportDocsRows");
            // For example, if GFEATURES id 5 names a table holding ids 10 and 11, a link (5, 11,
            // doc 7) selects doc 7. Doc 7 and all its link rows survive, and the rest are dropped.
            dtDocs = docs.Clone();
            foreach (DataRow row in docs.Rows)
            {
                if (dsDocIds.Contains(row.Field<int>("id")))
                {
                    dtDocs.ImportRow(row);
                }
            }
            // Replacing the caller's references makes the filtered clones the tables that
            // GetDocsList sorts and returns.
            docs = dtDocs;

            // Docs gf tábla gyűjtése az ID-kból
            WriteLog("ImportDocsGFRows");
            dtDocsGf = docsGf.Clone();
            foreach (DataRow row in docsGf.Rows)
            {
                if (dsDocsGfIds.Contains(row.Field<int>("id")))
                {
                    dtDocsGf.ImportRow(row);
                }
            }
            docsGf = dtDocsGf;
        }

        /// <summary>
        /// Builds a DataSet of documents and document links as seen at TransId and filtered to the
        /// features in sqlDs. Both tables are sorted by id, and an empty DOCTYPE_KOD table is added
        /// next to them. TrackIds is not read here.
        /// </summary>
        private DataSet GetDocsList(List<int> TrackIds, DataSet sqlDs, int TransId)
        {
            DataSet returnTableSet = new DataSet();
            DataTable docsTable = new DataTable("DOCUMENTS");
            DataTable docsGFeaturesTable = new DataTable("DOCUMENTS_GFEATURES");
            DataTable doctypeTable = new DataTable("DOCTYPE_KOD");

            // A link is visible when created <= TransId and it is either not deleted or deleted
            // later. With TransId 100, a link created at 90 and deleted at 120 is kept, while one
            // deleted at 100 is not.
            string sqlTextGf = $@"SELECT *
                                            FROM [dbo].[DOCUMENTS_GFEATURES] 
                                            WHERE ([created] <= {TransId})
                                             AND (([deleted] IS NULL) OR ([deleted] > {TransId}))";
            SqlDataAdapter adapterGf = new SqlDataAdapter(sqlTextGf, connection);
            adapterGf.SelectCommand.Transaction = transaction;
            adapterGf.Fill(docsGFeaturesTable);
            adapterGf.Dispose();

            // Documents are loaded without the transaction filter. FilterDocuments then keeps only
            // those reached through a visible link.
            string sqlTextDocs = @"SELECT id, doc_name, doctype_kod, doc_note, created, deleted 
                                                      FROM [dbo].[DOCUMENTS]";
            SqlDataAdapter adapterDocs = new SqlDataAdapter(sqlTextDocs, connection);
            adapterDocs.SelectCommand.Transaction = transaction;
            adapterDocs.Fill(docsTable);
            adapterDocs.Dispose();

            // When the first query gave no rows, a TOP 0 query over the named columns is filled
            // into the same table, which brings their schema and no rows.
            if (docsTable.Rows.Count == 0)
            {
                string sqlTextDocsEmpty = @"SELECT TOP 0 id, doc_name, doctype_kod, doc_note FROM [dbo].[DOCUMENTS] ";
                SqlDataAdapter adapterDocsEmpty = new SqlDataAdapter(sqlTextDocsEmpty, connection);
                adapterDocsEmpty.SelectCommand.Transaction = transaction;
                adapterDocsEmpty.Fill(docsTable); 
                adapterDocsEmpty.Dispose();
            }

            if (docsGFeaturesTable.Rows.Count == 0)
            {
                string sqlTextGfEmpty = @"SELECT TOP 0 id, feature_table, feature_id, doc_id FROM [dbo].[DOCUMENTS_GFEATURES] ";
                SqlDataAdapter adapterGfEmpty = new SqlDataAdapter(sqlTextGfEmpty, connection);
                adapterGfEmpty.SelectCommand.Transaction = transaction;
                adapterGfEmpty.Fill(docsGFeaturesTable);
                adapterGfEmpty.Dispose();
            }
            WriteLog($"\t\tDocumentFilter >>>");
            FilterDocuments(sqlDs, ref docsTable, ref docsGFeaturesTable);
            WriteLog($"\t\tDocumentFilter <<<");

            // DataView.ToTable copies the rows in ascending id order into new tables, which are
            // the ones returned.
            DataView docsView = new DataView(docsTable);
            docsView.Sort = "id ASC";
            DataTable sortedDocs = docsView.ToTable();

            DataView docsGfView = new DataView(docsGFeaturesTable);
            docsGfView.Sort = "id ASC";
            DataTable sortedGfeatures = docsGfView.ToTable();

            returnTableSet.Tables.Add(sortedDocs);
            returnTableSet.Tables.Add(sortedGfeatures);
            // DOCTYPE_KOD is added with no columns or rows.
            returnTableSet.Tables.Add(doctypeTable);

            return returnTableSet;
        }

        /// <summary>
        /// Writes the content of document fileId to destFilePath followed by fileName, using the
        /// stored doc_name when fileName is empty. It opens the connection and its own transaction,
        /// then commits, or rolls back on error, and always closes the connection.
        /// </summary>
        private void GetDocFromSql(int fileId, string fileName, string destFilePath)
        {
            Open();

            // This replaces the shared transaction field, so no caller transaction may be pending
            // on this object when this method is called.
            transaction = connection.BeginTransaction("File Download");

            try
            {
                string queryString = "SELECT Document.PathName(), GET_FILESTREAM_TRANSACTION_CONTEXT(), doc_name, [document], [doc_size] FROM "
                    + "[dbo].[DOCUMENTS] WHERE id = " + fileId.ToString() + " ";

                SqlCommand command = new SqlCommand(queryString, connection, transaction);
                // The reader is closed before a rollback, which SqlClient refuses while it is open.
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string path = reader[0].ToString();
                        byte[] transactionContext = (byte[])reader[1];
                        // Index 3 is the [document] column, the bytes written out; index 2,
                        // doc_name, supplies the default file name.
                        Byte[] FileContent = (Byte[])reader[3];
                    
                        if (fileName == "")
                            fileName = reader[2].ToString();

                        if (!Directory.Exists(destFilePath))
                        {
                            Directory.CreateDirectory(destFilePath);
                        }

                        // The name is appended directly, so destFilePath must end with a
                        // separator; for example "out\\" and "a.pdf" give "out\\a.pdf".
                        destFilePath += fileName;

                        // FileMode.Create overwrites an existing file of the same name.
                        using (FileStream fileStream = new FileStream(destFilePath, FileMode.Create, FileAccess.Write, FileShare.Write))
                        {
                            fileStream.Write(FileContent, 0, FileContent.Length);
                            fileStream.Flush();
                            fileStream.Close();
                        }
                    }

                    reader.Close();
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // The full text of the first exception, including its stack trace, is kept, and
                // any rollback failure is appended after it.
                string errMsg = ex.ToString();

                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    errMsg += "\n" + ex2.ToString();
                }

                WriteLog("GetDocFromSql: ERROR:" + errMsg);

                // The rethrown exception carries only the combined text; the original exception
                // type is not kept.
                throw new Exception(errMsg);
            }
            finally
            {
                // Runs on both success and failure, so the connection opened by Open above is
                // closed either way.
                Close();
            }
        }

        private void DeleteDocFromSql(int docId)
        {
            string queryString = @"SELECT * FROM [dbo].[DOCUMENTS_GFEATURES]";

            SqlDataAdapter dataAdapter = new SqlDataAdapter(queryString, connection);
            dataAdapter.SelectCommand.Transaction = transaction;
            SqlCommandBuilder commandBuilder = new SqlCommandBuilder(dataAdapter);
            commandBuilder.GetDeleteCommand();
            DataTable tableData = new DataTable();
            dataAdapter.Fill(tableData);

            queryString = @"SELECT * FROM [dbo].[DOCUMENTS]";

            SqlDataAdapter docsDataAdapter = new SqlDataAdapter(queryString, connection);
            docsDataAdapter.SelectCommand.Transaction = transaction;
            SqlCommandBuilder docsCommandBuilder = new SqlCommandBuilder(docsDataAdapter);
            docsCommandBuilder.GetDeleteCommand();
            DataTable docsTableData = new DataTable();
            docsDataAdapter.Fill(docsTableData);
        }

        /// <summary>
        /// For a column whose name ends in "_KOD", such as "TIPUS_KOD", loads a master table from
        /// srcConection, first as "TIPUS" and then as "TIPUS_KOD". It then appends a row to
        /// RELATIONS linking the feature table's column to that master table. Load errors are only
        /// logged.
        /// </summary>
        private void TryBuildRelation(DataSet ds, string featureTableName, DataColumn kodField, SqlConnection srcConection)
        {
            // megnézzük van-e _KOD végződésű mező a táblában
            if (kodField.ColumnName.EndsWith("_KOD"))
            {
                // ha van, akkor a relationship-hez megkeressük a master tábla nevét
                string masterFieldName = kodField.ColumnName.Replace("_KOD", "");
                // When ds already has a table named exactly like the column, this stays null and
                // the method returns without adding a relation.
                DataTable kodTable = null;

                // ha nincs kodtábla, akkor megpróbáljuk az adatbázisból betölteni
                if (!ds.Tables.Contains(kodField.ColumnName))
                {
                    SqlDataAdapter dataAdapter = null;

                    // az első lépésben a _KOD nélküli táblanévvel próbáljuk betölteni
                    try
                    {
                        // The table name is concatenated into the query text and run on
                        // srcConection, outside the shared transaction.
                        dataAdapter = new SqlDataAdapter(@"SELECT * FROM " + masterFieldName, srcConection);
                        dataAdapter.Fill(ds);
                        // The table just filled is assumed to be the last one in ds and is renamed
                        // to the name it was loaded under.
                        kodTable = ds.Tables[ds.Tables.Count - 1];
                        kodTable.TableName = masterFieldName;
                    }
                    catch (Exception ex)
                    {
                        // ez a kivétel nem fontos, mivel adatszerkezettől függően több táblanévre is elkell próbálkozni, ezért csak naplóba írjuk
                        WriteLog($"\tTryToBuildRealtion({featureTableName}):\t ERROR:" + ex.Message);
                    }

                    // ha nem sikerült letöltenünk, akkor a mezőname+_KOD táblanévvel próbálunk letölteni
                    if (kodTable == null)
                        try
                        {
                            // After this the name carries the suffix, so the relation row below
                            // refers to the "_KOD" table actually loaded.
                            masterFieldName += "_KOD";
                            dataAdapter = new SqlDataAdapter(@"SELECT * FROM " + masterFieldName, srcConection);
                            dataAdapter.Fill(ds);
                            kodTable = ds.Tables[ds.Tables.Count - 1];
                            kodTable.TableName = masterFieldName;
                        }
                        catch (Exception ex)
                        {
                            // ez a kivétel nem fontos
                            WriteLog($"\tTryToBuildRealtion({featureTableName}):\t ERROR:" + ex.Message);
                        }
                }

                if (kodTable == null)
                    return;

                // miután beolvastuk a kodtáblát, frissítjük a datasetben a table kapcsolat definícióját
                DataRow tableNewRow = ds.Tables["RELATIONS"].NewRow();
                // Columns 1 to 7 hold the feature table, its column, cardinality "n", the master
                // table, its key column named like the feature column, cardinality "1", and the
                // master's second column name. Column 0 is not set here.
                tableNewRow[1] = featureTableName;
                tableNewRow[2] = kodField.ColumnName;
                tableNewRow[3] = "n";
                tableNewRow[4] = masterFieldName;
                tableNewRow[5] = kodField.ColumnName;
                tableNewRow[6] = "1";
                // The master table must have at least two columns, or indexing Columns[1] throws.
                tableNewRow[7] = ds.Tables[masterFieldName].Columns[1].ColumnName;

                // létrehoztuk a táblakapcsolatot betöltöttük a hozzátartozó mastertáblát
                // most frissítjük a datasetet
                ds.Tables["RELATIONS"].Rows.Add(tableNewRow);
            }
        }

        /// <summary>
        /// Appends one timestamped line to a daily file named log_yyyyMMdd.txt under
        /// Documents\TTR\LOG, creating the folder when needed. The file is opened and closed on
        /// every call.
        /// </summary>
        private void WriteLog(string logMsg)
        {
            // The format string has only {0}, so the extra empty-string argument has no effect.
            string debugFolder = string.Format("{0}\\TTR\\LOG\\", Environment.GetFolderPath(Environment.SpecialFolder.Personal), "");
            string logFile = string.Format("log_{0}.txt", DateTime.Now.ToString("yyyyMMdd"));

            if (!Directory.Exists(debugFolder))
            {
                Directory.CreateDirectory(debugFolder);
            }

            string logPath = debugFolder + logFile;

            using (StreamWriter w = new StreamWriter(logPath, true))
            {
                // The timestamp carries tenths of a second and is separated from the message by a
                // tab.
                w.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.f\t") + logMsg);
            }
        }

        /// <summary>
        /// Deletes log files last accessed more than seven days ago, but only when the folder holds
        /// more than seven log_* files. For example, nine files with three stale ones leave six
        /// files, while seven stale files alone are all kept.
        /// </summary>
        private void DeleteOldLogs()
        {
            string debugFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\TTR\\LOG\\";

            if (Directory.Exists(debugFolder))
            {
                string[] logFiles = Directory.GetFiles(debugFolder, "log_*");

                int daysToKeepLogs = 7;

                if (logFiles.Length > daysToKeepLogs)
                {
                    foreach (string logFile in logFiles)
                    {
                        System.IO.FileInfo fi = new System.IO.FileInfo(logFile);

                        // The age test uses last access time, not creation or write time, so a
                        // recently read old log is kept.
                        if (fi.LastAccessTime < DateTime.Now.AddDays(-1 * daysToKeepLogs))
                        {
                            fi.Delete();
                        }
                    }
                }
            }
        }

    }
}
