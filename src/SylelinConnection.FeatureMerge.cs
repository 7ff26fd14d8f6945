/*
 * Merges a source DataTable of feature rows, each marked by an integer row_state, into the server
 * table of the same name and into its three link tables GFEATURES_TRACKS, GFEATURES_TAVKABEL and
 * DOCUMENTS_GFEATURES. All work goes through the class's connection and transaction. Rows are
 * versioned, not removed: closing a row writes transId into its deleted column, and every inserted
 * row gets transId in created. A changed feature therefore becomes a closed old row plus a new
 * record from NewTableRec, and its links move to the new id. Each merge first loads the live
 * server rows into DataTables with command builders attached, edits them in memory row by row, and
 * writes everything with adapter Update calls at the end. MergeSafetyZoneTable is a reduced form
 * that handles track links only, AreRowsEquals decides whether a state 3 row really changed, and
 * GetGfeatureTableIdFromTableName checks that featureId belongs to the table.
 */
namespace SQLVb6Connection
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.EnterpriseServices;
    using System.Linq;
    using Microsoft.SqlServer.Types;

    public partial class SylelinConnection : ServicedComponent, ISqlVb6Connection
    {
        /// <summary>
        /// Applies every row of sourceTable to the live rows of the server table with the same
        /// name. featureId must equal the GFEATURES id of that name, or an exception is thrown
        /// after the four server tables are loaded. sourceGfeaturesTracks and
        /// sourceGfeaturesTavkabel supply link rows with their own row_state, filtered below by
        /// feature_table and feature_id. sourceDocumentsGfeatures is scanned by feature_id only.
        /// trackIdChanges and tavkabelIdChanges replace a link's track_id when they hold it as a
        /// key; otherwise the source value is kept.
        /// </summary>
        private void MergeFeatureTable(DataTable sourceTable, int featureId, int transId, DataTable sourceGfeaturesTracks, DataTable sourceGfeaturesTavkabel, DataRow[] sourceDocumentsGfeatures, Dictionary<int, int> trackIdChanges, Dictionary<int, int> tavkabelIdChanges)
        {
            WriteLog("\t\t.");
            // now is reset after each load, so each timing log line shows only the milliseconds of
            // that one step and not a running total.
            DateTime now = DateTime.Now;
            // Only live rows are loaded: those with a created value and no deleted value. Doubling
            // every ] keeps the table name inside the bracket quoting, so a name such as a]b
            // becomes [a]]b] and cannot end the identifier early.
            string selectCommandText = string.Format("SELECT *\r\n                                              FROM  [dbo].[{0}]\r\n                                              WHERE [{0}].[created] IS NOT NULL\r\n                                              AND   [{0}].[deleted] IS NULL", sourceTable.TableName.Replace("]", "]]"));
            SqlDataAdapter featureAdapter = new SqlDataAdapter(selectCommandText, connection);
            featureAdapter.SelectCommand.Transaction = transaction;
            // The timeout is 1000 seconds. The Transaction must be set before the Get*Command calls
            // below. The builder reads the schema through this command, and SqlClient rejects a
            // command on this connection that lacks the pending transaction.
            featureAdapter.SelectCommand.CommandTimeout = 1000;
            // The builder attaches to the adapter, so the later Update call uses generated INSERT,
            // UPDATE and DELETE statements. Generating the UPDATE and DELETE statements needs a
            // primary key or unique column in the SELECT result. Without one, GetUpdateCommand and
            // GetDeleteCommand throw InvalidOperationException before any row is read.
            SqlCommandBuilder featureBuilder = new SqlCommandBuilder(featureAdapter);
            featureBuilder.GetDeleteCommand();
            featureBuilder.GetUpdateCommand();
            featureBuilder.GetInsertCommand();
            // Fill adds every live row in the Unchanged state. Only rows edited or added below are
            // therefore sent by Update, and untouched server rows cost no statement.
            DataTable featureTable = new DataTable();
            featureAdapter.Fill(featureTable);
            featureTable.TableName = sourceTable.TableName;
            DataView featureView = new DataView(featureTable) { 
                Sort = "id"
            };
            WriteLog("\t\tFeatureTableAdapter: " + (DateTime.Now - now).TotalMilliseconds.ToString() + " ms");
            now = DateTime.Now;
            // featureId is an int, so formatting it into the SQL text can only add digits. Only
            // links whose feature_table equals featureId are loaded, so every later Select by id
            // or feature_id on this table sees this feature table's links alone.
            string gfTracksSelect = string.Format("SELECT * \r\n                                                     FROM [dbo].[GFEATURES_TRACKS]\r\n                                                     WHERE [feature_table] = {0}\r\n                                                     AND   [created] IS NOT NULL\r\n                                                     AND   [deleted] IS NULL", featureId.ToString());
            SqlDataAdapter gfTracksAdapter = new SqlDataAdapter(gfTracksSelect, connection);
            gfTracksAdapter.SelectCommand.Transaction = transaction;
            // This load follows the same order as the feature load: Transaction and timeout are
            // set first, and only then does the builder generate its commands.
            gfTracksAdapter.SelectCommand.CommandTimeout = 1000;
            SqlCommandBuilder gfTracksBuilder = new SqlCommandBuilder(gfTracksAdapter);
            gfTracksBuilder.GetDeleteCommand();
            gfTracksBuilder.GetUpdateCommand();
            gfTracksBuilder.GetInsertCommand();
            DataTable gfTracksTable = new DataTable();
            gfTracksAdapter.Fill(gfTracksTable);
            gfTracksTable.TableName = "GFEATURES_TRACKS";
            DataView gfTracksView = new DataView(gfTracksTable) { 
                Sort = "feature_id"
            };
            WriteLog("\t\tGfTracksAdapter: " + (DateTime.Now - now).TotalMilliseconds.ToString() + " ms");
            now = DateTime.Now;
            // Tavkabel links are loaded with the same live-row filter and feature_table
            // restriction as the track links.
            string gfTavkabelSelect = string.Format("SELECT *\r\n                                                       FROM [dbo].[GFEATURES_TAVKABEL]\r\n                                                       WHERE  [feature_table] = {0}\r\n                                                         AND   [created] IS NOT NULL\r\n                                                         AND   [deleted] IS NULL", featureId.ToString());
            SqlDataAdapter gfTavkabelAdapter = new SqlDataAdapter(gfTavkabelSelect, connection);
            gfTavkabelAdapter.SelectCommand.Transaction = transaction;
            gfTavkabelAdapter.SelectCommand.CommandTimeout = 1000;
            SqlCommandBuilder gfTavkabelBuilder = new SqlCommandBuilder(gfTavkabelAdapter);
            gfTavkabelBuilder.GetDeleteCommand();
            gfTavkabelBuilder.GetInsertCommand();
            gfTavkabelBuilder.GetUpdateCommand();
            DataTable gfTavkabelTable = new DataTable("GFEATURES_TAVKABEL");
            gfTavkabelAdapter.Fill(gfTavkabelTable);
            gfTavkabelTable.TableName = "GFEATURES_TAVKABEL";
            WriteLog("\t\tGfTavkabelAdapter: " + (DateTime.Now - now).TotalMilliseconds.ToString() + " ms");
            now = DateTime.Now;
            // Document links are loaded the same way. The builder is created here before
            // Transaction is set, which still works because the builder does not query the schema
            // until the Get*Command calls below.
            string docsGfSelect = string.Format("SELECT *\r\n                                           FROM [dbo].[DOCUMENTS_GFEATURES]\r\n                                           WHERE [feature_table] = {0}\r\n                                           AND [DOCUMENTS_GFEATURES].[created] IS NOT NULL\r\n                                           AND [DOCUMENTS_GFEATURES].[deleted] IS NULL", featureId.ToString());
            SqlDataAdapter docsGfAdapter = new SqlDataAdapter(docsGfSelect, connection);
            SqlCommandBuilder docsGfBuilder = new SqlCommandBuilder(docsGfAdapter);
            docsGfAdapter.SelectCommand.Transaction = transaction;
            docsGfAdapter.SelectCommand.CommandTimeout = 1000;
            docsGfBuilder.GetInsertCommand();
            docsGfBuilder.GetUpdateCommand();
            docsGfBuilder.GetDeleteCommand();
            DataTable docsGfTable = new DataTable();
            docsGfAdapter.Fill(docsGfTable);
            WriteLog("\t\tDocsGfAdapter: " + (DateTime.Now - now).TotalMilliseconds.ToString() + " ms");
            // These arrays hold the result of the latest Select in whichever branch runs. Each
            // branch assigns them before reading, so no value carries over from one source row to
            // the next.
            DataRow[] liveRows = null;
            DataRow[] trackLinks = null;
            DataRow[] tavkabelLinks = null;
            // The work happens on a copy, so sourceTable keeps its own columns. The copy gains
            // SqlGeom columns and loses _Start2D and _Start3D.
            DataTable sourceCopy = sourceTable.Copy();
            // Dropping these columns keeps them out of AreRowsEquals, which compares every column
            // of the copy except row_state and the SqlGeom ones.
            if (sourceCopy.Columns.Contains("_Start2D"))
            {
                sourceCopy.Columns.Remove("_Start2D");
            }
            if (sourceCopy.Columns.Contains("_Start3D"))
            {
                sourceCopy.Columns.Remove("_Start3D");
            }
            // For each source column whose name starts with geometry in any letter case, a
            // SqlGeometry column is added that keeps the name's suffix: geometry gives SqlGeom,
            // and geometry2 gives SqlGeom2. The loop reads sourceTable.Columns rather than the
            // copy's, so it never enumerates a collection it is adding to.
            foreach (DataColumn column in sourceTable.Columns)
            {
                if (column.ColumnName.ToLower().StartsWith("geometry"))
                {
                    sourceCopy.Columns.Add("SqlGeom" + column.ColumnName.Substring("geometry".Length), typeof(SqlGeometry));
                }
            }
            // The lookup runs inside the transaction. A name missing from GFEATURES gives -1,
            // which also fails this check unless featureId is -1.
            int gfeatureTableIdFromTableName = this.GetGfeatureTableIdFromTableName(sourceTable.TableName);
            if (gfeatureTableIdFromTableName != featureId)
            {
                throw new Exception("Nem azonos a GFeature ID!");
            }
            // An empty source returns here. The four server tables have been read, but no Update
            // has run, so nothing is written.
            if (sourceCopy.Rows.Count == 0)
            {
                return;
            }
            // count and rowNumber feed only the progress message at the end of the loop. Because
            // rowNumber starts at 1, the last row of a 200-row table gives 200 * 100 / 200 = 100,
            // which is even, so 100% is reported.
            int count = sourceCopy.Rows.Count;
            int rowNumber = 1;
            foreach (DataRow row in sourceCopy.Rows)
            {
                // Document links of this row are matched by feature_id alone, not by
                // feature_table. Both sides are unboxed with (int), so a DBNull or non-int value
                // throws InvalidCastException.
                List<DataRow> docLinks = new List<DataRow>();
                foreach (DataRow docLink in sourceDocumentsGfeatures)
                {
                    if ((((int)docLink["feature_id"]) == ((int)row["id"])))
                    {
                        docLinks.Add(docLink);
                    }
                }
                // Each SqlGeom column is filled by parsing the well-known text in its geometry
                // partner with STGeomFromText and SRID 23700. A DBNull text gives
                // SqlGeometry.Null. Text that does not parse makes STGeomFromText throw, and the
                // exception leaves the method before any Update.
                foreach (DataColumn column in row.Table.Columns)
                {
                    if (column.ColumnName.StartsWith("SqlGeom"))
                    {
                        if (row["geometry" + column.ColumnName.Substring("SqlGeom".Length)] != DBNull.Value)
                        {
                            row[column] = SqlGeometry.STGeomFromText(new SqlChars(row["geometry" + column.ColumnName.Substring("SqlGeom".Length)].ToString().ToCharArray()), 23700);
                        }
                        else
                        {
                            row[column] = SqlGeometry.Null;
                        }
                    }
                }
                // States 1 and 3 both need the feature to exist live on the server. Exactly one
                // live row must have the same id; zero or several rows stop the merge with an
                // exception. row_state must be an int column, because every check unboxes it with
                // (int).
                if ((((int)row["row_state"]) == 1) || (((int)row["row_state"]) == 3))
                {
                    WriteLog("\t\tModifiedRows: Start");
                    liveRows = featureTable.Select("id=" + row["id"]?.ToString());
                    if (liveRows.Count<DataRow>() > 1)
                    {
                        throw new Exception("MergeFeatureTable/" + sourceTable.TableName + ": Nem lehet több mint egy sor!");
                    }
                    if (liveRows.Count<DataRow>() == 0)
                    {
                        throw new Exception("MergeFeatureTable/" + sourceTable.TableName + ": Egy sornak lennie kell!");
                    }
                    if ((liveRows != null) && (liveRows.Count<DataRow>() > 0))
                    {
                        // State 1 closes the feature. Its live row and every live link to it in
                        // the three link tables get transId in deleted. No DataRow is deleted, so
                        // Update sends UPDATE statements for these rows and not DELETE statements.
                        if ((((int)row["row_state"]) == 1))
                        {
                            WriteLog("\t\t\tDeletedRows: Start");
                            liveRows[0]["deleted"] = transId;
                            WriteLog("\t\t\t\tDeletedRows: SELECT Start");
                            trackLinks = gfTracksTable.Select(string.Format("feature_id={0}", row["id"]));
                            WriteLog("\t\t\t\tDeletedRows: SELECT End");
                            WriteLog("\t\t\t\tDeletedRows: Loop Start");
                            foreach (DataRow trackLink in trackLinks)
                            {
                                trackLink["deleted"] = transId;
                            }
                            WriteLog("\t\t\t\tDeletedRows: Loop End");
                            WriteLog("\t\t\t\tDeletedRows: SELECT Start");
                            tavkabelLinks = gfTavkabelTable.Select(string.Format("feature_id={0}", row["id"]));
                            WriteLog("\t\t\t\tDeletedRows: SELECT End");
                            WriteLog("\t\t\t\tDeletedRows: Loop Start");
                            foreach (DataRow tavkabelLink in tavkabelLinks)
                            {
                                tavkabelLink["deleted"] = transId;
                            }
                            WriteLog("\t\t\t\tDeletedRows: Loop End");
                            // Document links are closed from the server table by feature_id.
                            // docLinks from the source is not consulted in this state.
                            DataRow[] serverDocLinks = docsGfTable.Select("feature_id=" + row["id"]?.ToString());
                            foreach (DataRow docLink in serverDocLinks)
                            {
                                docLink["deleted"] = transId;
                            }
                            WriteLog("\t\t\tDeletedRows: End");
                        }
                        if ((((int)row["row_state"]) == 3))
                        {
                            // AreRowsEquals compares the copy's row with the live server row
                            // column by column as text. When every value matches, the feature
                            // keeps its id and only its link changes are applied below. Any
                            // difference sends the row to the else branch, which creates a new
                            // version.
                            bool equal = this.AreRowsEquals(sourceCopy, featureTable, (int)row["id"]);
                            if (equal)
                            {
                                // Only this feature's tavkabel links in state 1, 2 or 3 are read.
                                // A state 1 link closes the server link with the same id, and a
                                // state 2 link inserts a new server link.
                                DataRow[] editedTavkabelLinks = sourceGfeaturesTavkabel.Select(string.Format("feature_table = {0} AND (row_state = 1 OR row_state = 2 OR row_state = 3) AND feature_id = {1}", featureId, row["id"]));
                                foreach (DataRow sourceLink in editedTavkabelLinks)
                                {
                                    // The server link is found by the source link's id. For a
                                    // state 1 link that id must match a live server link, or
                                    // indexing [0] throws IndexOutOfRangeException.
                                    tavkabelLinks = gfTavkabelTable.Select(string.Format("id={0}", sourceLink["id"]));
                                    switch (((int)sourceLink["row_state"]))
                                    {
                                        case 1:
                                            tavkabelLinks[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow newLink = gfTavkabelTable.NewRow();
                                                newLink["feature_table"] = sourceLink["feature_table"];
                                                newLink["feature_id"] = sourceLink["feature_id"];
                                                // A new link keeps the source feature_id, which here
                                                // is also the live server id. Its track_id is
                                                // replaced when tavkabelIdChanges holds it as a key:
                                                // with the map {5: 120}, track_id 5 becomes 120,
                                                // while 7 stays 7.
                                                newLink["track_id"] = tavkabelIdChanges.ContainsKey((int)sourceLink["track_id"]) ? tavkabelIdChanges[(int)sourceLink["track_id"]] : (int)sourceLink["track_id"];
                                                newLink["created"] = transId;
                                                // trid is written only when the loaded server table
                                                // has a column of that name, so tables without it
                                                // still accept the new row.
                                                if (newLink.Table.Columns.Contains("trid"))
                                                {
                                                    newLink["trid"] = transId;
                                                }
                                                gfTavkabelTable.Rows.Add(newLink);
                                                break;
                                            }
                                    }
                                }
                                // Track links are handled like the tavkabel links above, but only
                                // states 1 and 2 are selected, and track_id is mapped through
                                // trackIdChanges.
                                DataRow[] editedTrackLinks = sourceGfeaturesTracks.Select(string.Format("feature_table = {0} AND (row_state = 1 OR row_state = 2) AND feature_id = {1}", featureId, row["id"]));
                                foreach (DataRow sourceLink in editedTrackLinks)
                                {
                                    trackLinks = gfTracksTable.Select(string.Format("id={0}", sourceLink["id"]));
                                    switch (((int)sourceLink["row_state"]))
                                    {
                                        case 1:
                                            trackLinks[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow newLink = gfTracksTable.NewRow();
                                                newLink["feature_table"] = sourceLink["feature_table"];
                                                newLink["feature_id"] = sourceLink["feature_id"];
                                                newLink["track_id"] = trackIdChanges.ContainsKey((int)sourceLink["track_id"]) ? trackIdChanges[(int)sourceLink["track_id"]] : (int)sourceLink["track_id"];
                                                newLink["created"] = transId;
                                                if (newLink.Table.Columns.Contains("trid"))
                                                {
                                                    newLink["trid"] = transId;
                                                }
                                                gfTracksTable.Rows.Add(newLink);
                                                break;
                                            }
                                    }
                                }
                                // Document links from docLinks are applied by state in the same
                                // way. New ones copy feature_id and doc_id as they are, because no
                                // id map applies to documents.
                                foreach (DataRow sourceLink in docLinks)
                                {
                                    DataRow[] serverLinks = docsGfTable.Select(string.Format("id={0}", sourceLink["id"]));
                                    switch (((int)sourceLink["row_state"]))
                                    {
                                        case 1:
                                            serverLinks[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow newLink = docsGfTable.NewRow();
                                                newLink["feature_table"] = sourceLink["feature_table"];
                                                newLink["feature_id"] = sourceLink["feature_id"];
                                                newLink["doc_id"] = sourceLink["doc_id"];
                                                newLink["created"] = transId;
                                                docsGfTable.Rows.Add(newLink);
                                                break;
                                            }
                                    }
                                }
                            }
                            else
                            {
                                // The row differs from the server. All of this feature's source
                                // links are read in every state, since each one must either be
                                // closed or be re-created against the new record.
                                trackLinks = sourceGfeaturesTracks.Select(string.Format("feature_table = {0} AND feature_id={1}", featureId, row["id"]));
                                tavkabelLinks = sourceGfeaturesTavkabel.Select(string.Format("feature_table = {0} AND feature_id={1}", featureId, row["id"]));
                                // The old version is closed. NewTableRec receives the row and
                                // transId and returns the id of the new record, and every link
                                // re-created below points to that id instead of the source
                                // feature_id.
                                liveRows[0]["deleted"] = transId;
                                int newId = this.NewTableRec(sourceTable, row, transId);
                                foreach (DataRow sourceLink in tavkabelLinks)
                                {
                                    int mappedId;
                                    // Any link in state 0, 1 or 3 must have a live row in
                                    // GFEATURES_TAVKABEL with the same id. With none, indexing [0]
                                    // throws IndexOutOfRangeException and the merge of this table
                                    // stops. A link in state 3 is closed and re-created like one in
                                    // state 0.
                                    DataRow[] serverLinks = gfTavkabelTable.Select(string.Format("id={0}", sourceLink["id"]));
                                    // State 2 links have no server row yet, so they are only
                                    // inserted. State 1 links are closed and not re-created, so
                                    // they do not follow the feature to its new version.
                                    switch (((int)sourceLink["row_state"]))
                                    {
                                        case 0:
                                        case 3:
                                            {
                                                DataRow newLink;
                                                serverLinks[0]["deleted"] = transId;
                                                newLink = gfTavkabelTable.NewRow();
                                                newLink["feature_table"] = sourceLink["feature_table"];
                                                newLink["feature_id"] = newId;
                                                // TryGetValue does the mapping in one lookup. The
                                                // result is the same as the ContainsKey and indexer
                                                // pair used in the unchanged-row branch.
                                                if (tavkabelIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                                                {
                                                    newLink["track_id"] = mappedId;
                                                }
                                                else
                                                {
                                                    newLink["track_id"] = (int)sourceLink["track_id"];
                                                }
                                                newLink["created"] = transId;
                                                gfTavkabelTable.Rows.Add(newLink);
                                                break;
                                            }
                                        case 1:
                                            serverLinks[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow newLink = gfTavkabelTable.NewRow();
                                                newLink["feature_table"] = sourceLink["feature_table"];
                                                newLink["feature_id"] = newId;
                                                if (tavkabelIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                                                {
                                                    newLink["track_id"] = mappedId;
                                                }
                                                else
                                                {
                                                    newLink["track_id"] = (int)sourceLink["track_id"];
                                                }
                                                newLink["created"] = transId;
                                                gfTavkabelTable.Rows.Add(newLink);
                                                break;
                                            }
                                    }
                                }
                                // Track links follow the same three cases as the tavkabel links,
                                // with trackIdChanges as the map. A link in state 0, 1 or 3 again
                                // needs a live server link with the same id.
                                foreach (DataRow sourceLink in trackLinks)
                                {
                                    int mappedId;
                                    DataRow[] serverLinks = gfTracksTable.Select(string.Format("id={0}", sourceLink["id"]));
                                    switch (((int)sourceLink["row_state"]))
                                    {
                                        case 0:
                                        case 3:
                                            {
                                                DataRow newLink;
                                                serverLinks[0]["deleted"] = transId;
                                                newLink = gfTracksTable.NewRow();
                                                newLink["feature_table"] = sourceLink["feature_table"];
                                                newLink["feature_id"] = newId;
                                                if (trackIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                                                {
                                                    newLink["track_id"] = mappedId;
                                                }
                                                else
                                                {
                                                    newLink["track_id"] = (int)sourceLink["track_id"];
                                                }
                                                newLink["created"] = transId;
                                                gfTracksTable.Rows.Add(newLink);
                                                break;
                                            }
                                        case 1:
                                            serverLinks[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow newLink = gfTracksTable.NewRow();
                                                newLink["feature_table"] = sourceLink["feature_table"];
                                                newLink["feature_id"] = newId;
                                                if (trackIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                                                {
                                                    newLink["track_id"] = mappedId;
                                                }
                                                else
                                                {
                                                    newLink["track_id"] = (int)sourceLink["track_id"];
                                                }
                                                newLink["created"] = transId;
                                                gfTracksTable.Rows.Add(newLink);
                                                break;
                                            }
                                    }
                                }
                                // Document links repeat the pattern with doc_id copied unchanged.
                                // docLinks holds links in every state, so unchanged state 0 links
                                // are also closed and moved to newId.
                                foreach (DataRow sourceLink in docLinks)
                                {
                                    DataRow[] serverLinks = docsGfTable.Select(string.Format("id={0}", sourceLink["id"]));
                                    switch (((int)sourceLink["row_state"]))
                                    {
                                        case 0:
                                        case 3:
                                            {
                                                DataRow newLink;
                                                serverLinks[0]["deleted"] = transId;
                                                newLink = docsGfTable.NewRow();
                                                newLink["feature_table"] = sourceLink["feature_table"];
                                                newLink["feature_id"] = newId;
                                                newLink["doc_id"] = sourceLink["doc_id"];
                                                newLink["created"] = transId;
                                                docsGfTable.Rows.Add(newLink);
                                                break;
                                            }
                                        case 1:
                                            serverLinks[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow newLink = docsGfTable.NewRow();
                                                newLink["feature_table"] = sourceLink["feature_table"];
                                                newLink["feature_id"] = newId;
                                                newLink["doc_id"] = sourceLink["doc_id"];
                                                newLink["created"] = transId;
                                                docsGfTable.Rows.Add(newLink);
                                                break;
                                            }
                                    }
                                }
                            }
                        }
                    }
                    WriteLog("\t\tModifiedRows: End");
                }
                // State 0 leaves the feature row untouched, and no feature row is written. Only
                // the feature's changed links are applied, and they keep the existing feature_id.
                if (((row["row_state"] != DBNull.Value) && (((int)row["row_state"]) == 0)))
                {
                    // row_state IN (1,2,3) skips state 0 links, which need no change while the
                    // feature keeps its id.
                    trackLinks = sourceGfeaturesTracks.Select(string.Format("feature_table = {0} AND row_state IN (1,2,3) AND feature_id = {1}", featureId, row["id"]));
                    foreach (DataRow sourceLink in trackLinks)
                    {
                        int mappedId;
                        switch (((int)sourceLink["row_state"]))
                        {
                            case 1:
                                // The server link must exist and be live. Select(...)[0] throws
                                // IndexOutOfRangeException when no loaded link has this id.
                                gfTracksTable.Select("id=" + sourceLink["id"].ToString())[0]["deleted"] = transId;
                                break;

                            case 2:
                                {
                                    DataRow newLink = gfTracksTable.NewRow();
                                    newLink["feature_table"] = sourceLink["feature_table"];
                                    newLink["feature_id"] = sourceLink["feature_id"];
                                    if (trackIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                                    {
                                        newLink["track_id"] = mappedId;
                                    }
                                    else
                                    {
                                        newLink["track_id"] = (int)sourceLink["track_id"];
                                    }
                                    newLink["created"] = transId;
                                    gfTracksTable.Rows.Add(newLink);
                                    break;
                                }
                            // A state 3 link is replaced. The server row is closed, and a copy
                            // with the mapped track_id is inserted, so the changed link becomes a
                            // new version with created set to transId.
                            case 3:
                                gfTracksTable.Select("id=" + sourceLink["id"].ToString())[0]["deleted"] = transId;
                                {
                                    DataRow newLink = gfTracksTable.NewRow();
                                    newLink["feature_table"] = sourceLink["feature_table"];
                                    newLink["feature_id"] = sourceLink["feature_id"];
                                    if (trackIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                                    {
                                        newLink["track_id"] = mappedId;
                                    }
                                    else
                                    {
                                        newLink["track_id"] = (int)sourceLink["track_id"];
                                    }
                                    newLink["created"] = transId;
                                    gfTracksTable.Rows.Add(newLink);
                                }
                                break;
                        }
                    }
                    // Tavkabel links get the same three cases, with tavkabelIdChanges as the map.
                    tavkabelLinks = sourceGfeaturesTavkabel.Select(string.Format("feature_table = {0} AND row_state IN (1,2,3) AND feature_id = {1}", featureId, row["id"]));
                    foreach (DataRow sourceLink in tavkabelLinks)
                    {
                        int mappedId;
                        switch (((int)sourceLink["row_state"]))
                        {
                            case 1:
                                gfTavkabelTable.Select("id=" + sourceLink["id"].ToString())[0]["deleted"] = transId;
                                break;

                            case 2:
                                {
                                    DataRow newLink = gfTavkabelTable.NewRow();
                                    newLink["feature_table"] = sourceLink["feature_table"];
                                    newLink["feature_id"] = sourceLink["feature_id"];
                                    if (tavkabelIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                                    {
                                        newLink["track_id"] = mappedId;
                                    }
                                    else
                                    {
                                        newLink["track_id"] = (int)sourceLink["track_id"];
                                    }
                                    newLink["created"] = transId;
                                    gfTavkabelTable.Rows.Add(newLink);
                                    break;
                                }
                            case 3:
                                gfTavkabelTable.Select("id=" + sourceLink["id"].ToString())[0]["deleted"] = transId;
                                {
                                    DataRow newLink = gfTavkabelTable.NewRow();
                                    newLink["feature_table"] = sourceLink["feature_table"];
                                    newLink["feature_id"] = sourceLink["feature_id"];
                                    if (tavkabelIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                                    {
                                        newLink["track_id"] = mappedId;
                                    }
                                    else
                                    {
                                        newLink["track_id"] = (int)sourceLink["track_id"];
                                    }
                                    newLink["created"] = transId;
                                    gfTavkabelTable.Rows.Add(newLink);
                                }
                                break;
                        }
                    }
                    // Document inserts use row["id"] as feature_id. This equals the source link's
                    // feature_id, because docLinks were matched on it. State 0 links are left as
                    // they are.
                    foreach (DataRow sourceLink in docLinks)
                    {
                        DataRow[] serverLinks = docsGfTable.Select(string.Format("id={0}", sourceLink["id"]));
                        switch (((int)sourceLink["row_state"]))
                        {
                            case 0:
                                break;

                            case 1:
                                serverLinks[0]["deleted"] = transId;
                                break;

                            case 2:
                                {
                                    DataRow newLink = docsGfTable.NewRow();
                                    newLink["feature_table"] = sourceLink["feature_table"];
                                    newLink["feature_id"] = row["id"];
                                    newLink["doc_id"] = sourceLink["doc_id"];
                                    newLink["created"] = transId;
                                    docsGfTable.Rows.Add(newLink);
                                    break;
                                }
                        }
                    }
                }
                // State 2 marks a new feature. NewTableRec creates it, and every source link whose
                // feature_id equals the source row id and whose feature_table equals this table is
                // inserted pointing at newId, whatever the link's own row_state.
                if (((row["row_state"] != DBNull.Value) && (((int)row["row_state"]) == 2)))
                {
                    WriteLog("\t\tNewRows: Start");
                    int newId = this.NewTableRec(sourceTable, row, transId);
                    DataRow newTrackLink = null;
                    DataRow newTavkabelLink = null;
                    // gfeatureTableIdFromTableName equals featureId at this point, because the
                    // check near the start of the method threw otherwise.
                    tavkabelLinks = sourceGfeaturesTavkabel.Select(string.Format("feature_id = {0} AND feature_table = {1}", row["id"], gfeatureTableIdFromTableName));
                    foreach (DataRow sourceLink in tavkabelLinks)
                    {
                        newTavkabelLink = gfTavkabelTable.NewRow();
                        newTavkabelLink["feature_table"] = sourceLink["feature_table"];
                        newTavkabelLink["feature_id"] = newId;
                        int mappedId;
                        if (tavkabelIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                        {
                            newTavkabelLink["track_id"] = mappedId;
                        }
                        else
                        {
                            newTavkabelLink["track_id"] = (int)sourceLink["track_id"];
                        }
                        newTavkabelLink["created"] = transId;
                        if (newTavkabelLink.Table.Columns.Contains("trid"))
                        {
                            newTavkabelLink["trid"] = transId;
                        }
                        gfTavkabelTable.Rows.Add(newTavkabelLink);
                    }
                    trackLinks = sourceGfeaturesTracks.Select(string.Format("feature_id = {0} AND feature_table = {1}", row["id"], gfeatureTableIdFromTableName));
                    foreach (DataRow sourceLink in trackLinks)
                    {
                        newTrackLink = gfTracksTable.NewRow();
                        newTrackLink["feature_table"] = sourceLink["feature_table"];
                        newTrackLink["feature_id"] = newId;
                        int mappedId;
                        if (trackIdChanges.TryGetValue((int)sourceLink["track_id"], out mappedId))
                        {
                            newTrackLink["track_id"] = mappedId;
                        }
                        else
                        {
                            newTrackLink["track_id"] = (int)sourceLink["track_id"];
                        }
                        newTrackLink["created"] = transId;
                        if (newTrackLink.Table.Columns.Contains("trid"))
                        {
                            newTrackLink["trid"] = transId;
                        }
                        gfTracksTable.Rows.Add(newTrackLink);
                    }
                    DataRow newDocLink = null;
                    // Document links are inserted only when their own row_state is 2. The source
                    // feature_id is the id the row had before NewTableRec assigned newId.
                    foreach (DataRow sourceLink in sourceDocumentsGfeatures)
                    {
                        if ((((int)sourceLink["feature_id"]) == ((int)row["id"])) && (((int)sourceLink["row_state"]) == 2))
                        {
                            newDocLink = docsGfTable.NewRow();
                            newDocLink["feature_table"] = sourceLink["feature_table"];
                            newDocLink["feature_id"] = newId;
                            newDocLink["doc_id"] = sourceLink["doc_id"];
                            newDocLink["created"] = transId;
                            docsGfTable.Rows.Add(newDocLink);
                        }
                    }
                    WriteLog("\t\tNewRows: End");
                }
                // Progress is reported only for tables of more than 100 rows, and only when the
                // integer percentage (rowNumber * 100) / count is even. For example, with count 250
                // and rowNumber 5, 500 / 250 = 2 and "2%" is sent. With rowNumber 3 the result is 1
                // and nothing is sent. The division is integer before Math.Floor, so consecutive
                // rows can repeat the same percentage.
                if (((count > 100.0) && (Math.Floor((double)((rowNumber * 100) / count)) % 2.0) == 0.0) && (this.OnMessage != null))
                {
                    // The text is "50/", then the c_progress value, "#", the table name, a colon
                    // and the percentage. For table T at 2%, the part after # reads T: 2%.
                    this.OnMessage(string.Format("50/{0}#{1}", this.c_progress, string.Format("{0}: {1}%", sourceTable.TableName, Math.Floor((double)((rowNumber * 100) / count)))));
                }
                rowNumber++;
            }
            // The in-memory edits reach the server through the four adapters only here, in the
            // order feature table, tavkabel, tracks, documents. Update sends an UPDATE for each
            // modified row and an INSERT for each added one. The generated UPDATE compares
            // original values, so a row changed on the server since Fill updates nothing, and
            // Update then throws DBConcurrencyException.
            WriteLog(string.Format("Update table {0} >>>", sourceTable.TableName));
            featureAdapter.Update(featureTable);
            WriteLog(string.Format("Update table {0} <<<", sourceTable.TableName));
            WriteLog(string.Format("Update GfeautresTavkabel >>>"));
            gfTavkabelAdapter.Update(gfTavkabelTable);
            WriteLog(string.Format("Update GfeautresTavkabel <<<"));
            WriteLog(string.Format("Update GfeautresTracks >>>"));
            gfTracksAdapter.Update(gfTracksTable);
            WriteLog(string.Format("Update GfeautresTracks <<<"));
            WriteLog(string.Format("Update DocumentsGfeautres >>>"));
            docsGfAdapter.Update(docsGfTable);
            WriteLog(string.Format("Update DocumentsGfeautres >>>"));
        }

        /// <summary>
        /// Merges sourceTable like MergeFeatureTable, but it handles track links only. It loads
        /// rows that have no deleted value without the created check. It sets no command timeout,
        /// so the SqlCommand default of 30 seconds applies. No id maps are used, and every state 3
        /// row is treated as changed without a comparison.
        /// </summary>
        private void MergeSafetyZoneTable(DataTable sourceTable, int featureId, int transId, DataTable sourceGfeaturesTracks, DataRow[] sourceDocumentsGfeatures)
        {
            WriteLog("\t\t.");
            // Only live rows are read, so a row that is already closed is not closed again.
            string selectCommandText = string.Format("SELECT * FROM  [dbo].[{0}] WHERE [deleted] IS NULL", sourceTable.TableName.Replace("]", "]]"));
            SqlDataAdapter featureAdapter = new SqlDataAdapter(selectCommandText, connection);
            featureAdapter.SelectCommand.Transaction = transaction;
            // The builder's commands are generated after Transaction is set, for the same reason
            // as in MergeFeatureTable.
            SqlCommandBuilder featureBuilder = new SqlCommandBuilder(featureAdapter);
            featureBuilder.GetDeleteCommand();
            featureBuilder.GetUpdateCommand();
            featureBuilder.GetInsertCommand();
            DataTable featureTable = new DataTable();
            featureAdapter.Fill(featureTable);
            featureTable.TableName = sourceTable.TableName;
            DataView featureView = new DataView(featureTable) { 
                Sort = "id"
            };
            WriteLog("\t\t..");
            // Only live track links of this feature table are loaded, so Select by feature_id
            // below cannot reach another table's links.
            string gfTracksSelect = string.Format("SELECT * FROM [dbo].[GFEATURES_TRACKS] WHERE [feature_table] = {0} AND [deleted] IS NULL", featureId.ToString());
            SqlDataAdapter gfTracksAdapter = new SqlDataAdapter(gfTracksSelect, connection);
            gfTracksAdapter.SelectCommand.Transaction = transaction;
            SqlCommandBuilder gfTracksBuilder = new SqlCommandBuilder(gfTracksAdapter);
            gfTracksBuilder.GetDeleteCommand();
            gfTracksBuilder.GetUpdateCommand();
            gfTracksBuilder.GetInsertCommand();
            DataTable gfTracksTable = new DataTable();
            gfTracksAdapter.Fill(gfTracksTable);
            gfTracksTable.TableName = "GFEATURES_TRACKS";
            DataView gfTracksView = new DataView(gfTracksTable) { 
                Sort = "feature_id"
            };
            WriteLog("\t\t...");
            DataRow[] liveRows = null;
            DataRow[] trackLinks = null;
            // Clone copies the schema without rows. The SqlGeom columns are added before any row
            // is imported, so ImportRow leaves them DBNull until the loop below fills them.
            DataTable changedTable = sourceTable.Clone();
            foreach (DataColumn column in sourceTable.Columns)
            {
                if (column.ColumnName.ToLower().StartsWith("geometry"))
                {
                    changedTable.Columns.Add("SqlGeom" + column.ColumnName.Substring("geometry".Length), typeof(SqlGeometry));
                }
            }
            int gfeatureTableIdFromTableName = this.GetGfeatureTableIdFromTableName(sourceTable.TableName);
            if (gfeatureTableIdFromTableName != featureId)
            {
                throw new Exception("Nem azonos a GFeature ID!");
            }
            WriteLog("\t\tChangedRows: Start");
            // Rows whose row_state is DBNull or 0 are skipped. int.Parse on the text accepts any
            // column type whose ToString gives an integer, and throws FormatException for anything
            // else.
            foreach (DataRow row in sourceTable.Rows)
            {
                if (((row["row_state"] != DBNull.Value) && (int.Parse(row["row_state"].ToString()) != 0)))
                {
                    changedTable.ImportRow(row);
                }
            }
            WriteLog("\t\tChangedRows: End");
            // When no row changed, the method returns before any Update, so neither table is
            // written.
            if (changedTable.Rows.Count == 0)
            {
                return;
            }
            foreach (DataRow changedRow in changedTable.Rows)
            {
                foreach (DataColumn column in changedRow.Table.Columns)
                {
                    if (column.ColumnName.StartsWith("SqlGeom"))
                    {
                        // As in MergeFeatureTable, each SqlGeom value is parsed from its geometry
                        // text with SRID 23700, and DBNull gives SqlGeometry.Null.
                        changedRow[column.ColumnName] = changedRow["geometry" + column.ColumnName.Substring("SqlGeom".Length)] == DBNull.Value
                            ? SqlGeometry.Null
                            : SqlGeometry.STGeomFromText(new SqlChars(changedRow["geometry" + column.ColumnName.Substring("SqlGeom".Length)].ToString().ToCharArray()), 23700);
                    }
                }
                if ((((int)changedRow["row_state"]) == 1) || (((int)changedRow["row_state"]) == 3))
                {
                    WriteLog("\t\tModifiedRows: Start");
                    liveRows = featureTable.Select("id=" + changedRow["id"]?.ToString());
                    WriteLog("\t\t\tModifiedRows Select: End");
                    int liveCount = liveRows.Count<DataRow>();
                    if (liveCount > 1)
                    {
                        throw new Exception("MergeFeatureTable/" + sourceTable.TableName + ": Nem lehet több mint egy sor!");
                    }
                    if (liveCount == 0)
                    {
                        throw new Exception("MergeFeatureTable/" + sourceTable.TableName + ": Egy sornak lennie kell!");
                    }
                    if ((liveRows != null) && (liveCount > 0))
                    {
                        // State 1 closes the live row and all its live track links by writing
                        // transId into deleted.
                        if ((((int)changedRow["row_state"]) == 1))
                        {
                            WriteLog("\t\t\tDeletedRows: Start");
                            liveRows[0]["deleted"] = transId;
                            WriteLog("\t\t\t\tDeletedRows: SELECT Start");
                            trackLinks = gfTracksTable.Select("feature_id=" + changedRow["id"]?.ToString());
                            WriteLog("\t\t\t\tDeletedRows: SELECT End");
                            WriteLog("\t\t\t\tDeletedRows: Loop Start");
                            foreach (DataRow trackLink in trackLinks)
                            {
                                trackLink["deleted"] = transId;
                            }
                            WriteLog("\t\t\t\tDeletedRows: Loop End");
                            WriteLog("\t\t\tDeletedRows: End");
                        }
                        // State 3 always creates a new version. The live row is closed, and
                        // NewTableRec returns newId. Every live server track link of the old id is
                        // then closed and copied with the same track_id to newId. Source track
                        // links are not read in this case.
                        if ((((int)changedRow["row_state"]) == 3))
                        {
                            WriteLog("\t\t\tModifiedRows: Start");
                            liveRows[0]["deleted"] = transId;
                            int newId = this.NewTableRec(sourceTable, changedRow, transId);
                            DataRow newLink = null;
                            trackLinks = gfTracksTable.Select("feature_id=" + changedRow["id"]?.ToString());
                            foreach (DataRow trackLink in trackLinks)
                            {
                                trackLink["deleted"] = transId;
                                newLink = gfTracksTable.NewRow();
                                newLink["feature_table"] = trackLink["feature_table"];
                                newLink["feature_id"] = newId;
                                newLink["track_id"] = trackLink["track_id"];
                                newLink["created"] = transId;
                                gfTracksTable.Rows.Add(newLink);
                            }
                            WriteLog("\t\t\tModifiedRows: END");
                        }
                    }
                    WriteLog("\t\tModifiedRows: End");
                }
                // State 2 inserts the new record and copies the source track links with the same
                // feature_id and feature_table to newId. track_id is used exactly as the source
                // gives it.
                if (((changedRow["row_state"] != DBNull.Value) && (((int)changedRow["row_state"]) == 2)))
                {
                    WriteLog("\t\tNewRows: Start");
                    int newId = this.NewTableRec(sourceTable, changedRow, transId);
                    DataRow newLink = null;
                    trackLinks = sourceGfeaturesTracks.Select("feature_id = " + changedRow["id"]?.ToString() + " AND feature_table = " + gfeatureTableIdFromTableName.ToString());
                    foreach (DataRow sourceLink in trackLinks)
                    {
                        newLink = gfTracksTable.NewRow();
                        newLink["feature_table"] = sourceLink["feature_table"];
                        newLink["feature_id"] = newId;
                        newLink["track_id"] = sourceLink["track_id"];
                        newLink["created"] = transId;
                        gfTracksTable.Rows.Add(newLink);
                    }
                    WriteLog("\t\tNewRows: End");
                }
            }
            // Only the feature table and its track links are written, in that order, through the
            // builder-generated commands.
            featureAdapter.Update(featureTable);
            gfTracksAdapter.Update(gfTracksTable);
        }

        /// <summary>
        /// Compares the row with the given id in two tables, using the source table's columns minus
        /// row_state and SqlGeom*. Values are compared by their string form, so DBNull and an empty
        /// string count as equal because both give "". One mismatch makes the result false; the
        /// loop still runs to the end, but the result cannot change back.
        /// </summary>
        private bool AreRowsEquals(DataTable sourceTable, DataTable destTable, int id)
        {
            bool equal = true;
            List<string> columnNames = new List<string>();
            foreach (DataColumn column in sourceTable.Columns)
            {
                if ((column.ColumnName != "row_state") && !column.ColumnName.StartsWith("SqlGeom") )
                {
                    columnNames.Add(column.ColumnName);
                }
            }
            // Both tables must hold a row with this id and every compared column, or indexing
            // throws. In MergeFeatureTable the caller has already found exactly one live server
            // row. When several source rows share the id, the first is used.
            DataRow[] sourceRows = sourceTable.Select("id=" + id);
            DataRow[] destRows = destTable.Select("id=" + id);
            foreach (string columnName in columnNames)
            {
                // A destination geometry column must hold a SqlGeometry for the cast to succeed.
                // Its ToString gives well-known text, which is compared with the source text
                // character for character. Texts that describe the same shape but differ in
                // spacing or number format therefore count as a change, and the row gets a new
                // version.
                if (columnName.StartsWith("geometry"))
                {
                    string destText = ((SqlGeometry) destRows[0][columnName]).ToString();
                    if (!sourceRows[0][columnName].ToString().Equals(destText))
                    {
                        equal = false;
                    }
                }
                else if (!(sourceRows[0][columnName].ToString() == destRows[0][columnName].ToString()))
                {
                    equal = false;
                }
            }
            return equal;
        }

        /// <summary>
        /// The GFEATURES id of a feature table, -1 when GFEATURES does not name it.
        /// </summary>
        private int GetGfeatureTableIdFromTableName(string tableName)
        {
            // The name is passed as a parameter. The command joins the pending transaction, which
            // SqlClient requires for any command on this connection while that transaction is
            // open.
            SqlCommand command = new SqlCommand("SELECT [id] FROM [dbo].[GFEATURES] WHERE [table_name] = @tableName", connection, transaction);
            command.Parameters.AddWithValue("@tableName", tableName);
            object id = command.ExecuteScalar();
            // ExecuteScalar returns null when no row matches and DBNull when the id found is NULL;
            // both give -1. With several matching rows, the first row's id is used.
            return (id == null || id == DBNull.Value) ? -1 : Convert.ToInt32(id);
        }
    }
}
