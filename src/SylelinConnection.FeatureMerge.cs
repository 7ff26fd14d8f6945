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
        /// Applies one client table's edits to the live rows of the matching feature table and its
        /// GFEATURES_TRACKS, GFEATURES_TAVKABEL and DOCUMENTS_GFEATURES links. No row is removed. A
        /// closed row gets transId in deleted, and each new row gets transId in created. The four
        /// in-memory tables are written back only after every source row has been handled, so an
        /// exception inside the loop leaves them unwritten.
        /// </summary>
        private void MergeFeatureTable(DataTable sourceTable, int featureId, int transId, DataTable sourceGfeaturesTracks, DataTable sourceGfeaturesTavkabel, DataRow[] sourceDocumentsGfeatures, Dictionary<int, int> trackIdChanges, Dictionary<int, int> tavkabelIdChanges)
        {
            WriteLog("\t\t.");
            DateTime now = DateTime.Now;
            // Only live rows are loaded, meaning created is set and deleted is still null. The
            // one-row check further down relies on this, because older versions of the same id
            // stay in the table with deleted filled. Doubling ']' keeps the table name inside the
            // bracketed identifier.
            string selectCommandText = string.Format("SELECT *\r\n                                              FROM  [dbo].[{0}]\r\n                                              WHERE [{0}].[created] IS NOT NULL\r\n                                              AND   [{0}].[deleted] IS NULL", sourceTable.TableName.Replace("]", "]]"));
            SqlDataAdapter adapter = new SqlDataAdapter(selectCommandText, connection);
            adapter.SelectCommand.Transaction = transaction;
            // 0x3e8 is 1000 seconds. The Transaction must be set before the Get*Command calls
            // below. The builder reads the schema through this command, and SqlClient rejects a
            // command on this connection that lacks the pending transaction.
            adapter.SelectCommand.CommandTimeout = 0x3e8;
            SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
            // Generating the delete, update and insert commands now makes schema problems, such as
            // a missing key, fail here. Otherwise they would fail inside Update at the end, after
            // every row had been processed.
            builder.GetDeleteCommand();
            builder.GetUpdateCommand();
            builder.GetInsertCommand();
            DataTable table = new DataTable();
            adapter.Fill(table);
            table.TableName = sourceTable.TableName;
            DataView view = new DataView(table) { 
                Sort = "id"
            };
            WriteLog("\t\tFeatureTableAdapter: " + (DateTime.Now - now).TotalMilliseconds.ToString() + " ms");
            now = DateTime.Now;
            string str2 = string.Format("SELECT * \r\n                                                     FROM [dbo].[GFEATURES_TRACKS]\r\n                                                     WHERE [feature_table] = {0}\r\n                                                     AND   [created] IS NOT NULL\r\n                                                     AND   [deleted] IS NULL", featureId.ToString());
            SqlDataAdapter adapter2 = new SqlDataAdapter(str2, connection);
            adapter2.SelectCommand.Transaction = transaction;
            adapter2.SelectCommand.CommandTimeout = 0x3e8;
            SqlCommandBuilder builder2 = new SqlCommandBuilder(adapter2);
            builder2.GetDeleteCommand();
            builder2.GetUpdateCommand();
            builder2.GetInsertCommand();
            DataTable table2 = new DataTable();
            adapter2.Fill(table2);
            table2.TableName = "GFEATURES_TRACKS";
            DataView view2 = new DataView(table2) { 
                Sort = "feature_id"
            };
            WriteLog("\t\tGfTracksAdapter: " + (DateTime.Now - now).TotalMilliseconds.ToString() + " ms");
            now = DateTime.Now;
            string str3 = string.Format("SELECT *\r\n                                                       FROM [dbo].[GFEATURES_TAVKABEL]\r\n                                                       WHERE  [feature_table] = {0}\r\n                                                         AND   [created] IS NOT NULL\r\n                                                         AND   [deleted] IS NULL", featureId.ToString());
            SqlDataAdapter adapter3 = new SqlDataAdapter(str3, connection);
            adapter3.SelectCommand.Transaction = transaction;
            adapter3.SelectCommand.CommandTimeout = 0x3e8;
            SqlCommandBuilder builder3 = new SqlCommandBuilder(adapter3);
            builder3.GetDeleteCommand();
            builder3.GetInsertCommand();
            builder3.GetUpdateCommand();
            DataTable table3 = new DataTable("GFEATURES_TAVKABEL");
            adapter3.Fill(table3);
            table3.TableName = "GFEATURES_TAVKABEL";
            WriteLog("\t\tGfTavkabelAdapter: " + (DateTime.Now - now).TotalMilliseconds.ToString() + " ms");
            now = DateTime.Now;
            string str4 = string.Format("SELECT *\r\n                                           FROM [dbo].[DOCUMENTS_GFEATURES]\r\n                                           WHERE [feature_table] = {0}\r\n                                           AND [DOCUMENTS_GFEATURES].[created] IS NOT NULL\r\n                                           AND [DOCUMENTS_GFEATURES].[deleted] IS NULL", featureId.ToString());
            SqlDataAdapter adapter4 = new SqlDataAdapter(str4, connection);
            SqlCommandBuilder builder4 = new SqlCommandBuilder(adapter4);
            // This is set after the builder is created but still before the Get*Command calls,
            // which are the point where the transaction is needed.
            adapter4.SelectCommand.Transaction = transaction;
            adapter4.SelectCommand.CommandTimeout = 0x3e8;
            builder4.GetInsertCommand();
            builder4.GetUpdateCommand();
            builder4.GetDeleteCommand();
            DataTable table4 = new DataTable();
            adapter4.Fill(table4);
            WriteLog("\t\tDocsGfAdapter: " + (DateTime.Now - now).TotalMilliseconds.ToString() + " ms");
            DataRow[] rowArray = null;
            DataRow[] rowArray2 = null;
            DataRow[] rowArray3 = null;
            // This is a copy, so the added SqlGeom columns and the converted geometries never
            // reach the caller's table. _Start2D and _Start3D are removed because AreRowsEquals
            // compares every remaining column by name against the database row. A column the
            // database table lacks would make that lookup throw.
            DataTable table5 = sourceTable.Copy();
            if (table5.Columns.Contains("_Start2D"))
            {
                table5.Columns.Remove("_Start2D");
            }
            if (table5.Columns.Contains("_Start3D"))
            {
                table5.Columns.Remove("_Start3D");
            }
            foreach (DataColumn column in sourceTable.Columns)
            {
                // Each geometry column gets a SqlGeom column with the same suffix; for example,
                // geometry2D gets SqlGeom2D.
                if (column.ColumnName.ToLower().StartsWith("geometry"))
                {
                    table5.Columns.Add("SqlGeom" + column.ColumnName.Substring("geometry".Length), typeof(SqlGeometry));
                }
            }
            int gfeatureTableIdFromTableName = this.GetGfeatureTableIdFromTableName(sourceTable.TableName);
            // featureId feeds every link-table filter, so it must name the same table as
            // sourceTable. A mismatch throws before any row is changed. The check runs before the
            // empty-table return, so it applies to empty input too.
            if (gfeatureTableIdFromTableName != featureId)
            {
                throw new Exception("Nem azonos a GFeature ID!");
            }
            // An empty source writes nothing, and the four loaded tables are discarded.
            if (table5.Rows.Count == 0)
            {
                return;
            }
            int count = table5.Rows.Count;
            int num3 = 1;
            foreach (DataRow row in table5.Rows)
            {
                // Document links of this feature are matched by feature_id only, and feature_table
                // is not compared. sourceDocumentsGfeatures must therefore already be limited to
                // this table.
                List<DataRow> list = new List<DataRow>();
                foreach (DataRow row2 in sourceDocumentsGfeatures)
                {
                    if ((((int)row2["feature_id"]) == ((int)row["id"])))
                    {
                        list.Add(row2);
                    }
                }
                foreach (DataColumn column2 in row.Table.Columns)
                {
                    if (column2.ColumnName.StartsWith("SqlGeom"))
                    {
                        if (row["geometry" + column2.ColumnName.Substring("SqlGeom".Length)] != DBNull.Value)
                        {
                            // Converts the WKT text to a SqlGeometry. The second argument is the
                            // SRID given to the result.
                            row[column2] = SqlGeometry.STGeomFromText(new SqlChars(row["geometry" + column2.ColumnName.Substring("SqlGeom".Length)].ToString().ToCharArray()), 0x5c94);
                        }
                        else
                        {
                            row[column2] = SqlGeometry.Null;
                        }
                    }
                }
                // row_state must be a non-null Int32 here, because the unboxing cast throws on
                // DBNull or on any other type. States 1 and 3 both need the existing live row.
                if ((((int)row["row_state"]) == 1) || (((int)row["row_state"]) == 3))
                {
                    WriteLog("\t\tModifiedRows: Start");
                    rowArray = table.Select("id=" + row["id"]?.ToString());
                    // Exactly one live row must exist for the id. More than one means two live
                    // versions of the same id. None means there is no live row to close or
                    // replace. Either case throws and stops the merge of this table.
                    if (rowArray.Count<DataRow>() > 1)
                    {
                        throw new Exception("MergeFeatureTable/" + sourceTable.TableName + ": Nem lehet több mint egy sor!");
                    }
                    if (rowArray.Count<DataRow>() == 0)
                    {
                        throw new Exception("MergeFeatureTable/" + sourceTable.TableName + ": Egy sornak lennie kell!");
                    }
                    if ((rowArray != null) && (rowArray.Count<DataRow>() > 0))
                    {
                        // State 1 gives the feature and all its live track, GFEATURES_TAVKABEL and
                        // document links transId in deleted.
                        if ((((int)row["row_state"]) == 1))
                        {
                            WriteLog("\t\t\tDeletedRows: Start");
                            rowArray[0]["deleted"] = transId;
                            WriteLog("\t\t\t\tDeletedRows: SELECT Start");
                            rowArray2 = table2.Select(string.Format("feature_id={0}", row["id"]));
                            WriteLog("\t\t\t\tDeletedRows: SELECT End");
                            WriteLog("\t\t\t\tDeletedRows: Loop Start");
                            foreach (DataRow row3 in rowArray2)
                            {
                                row3["deleted"] = transId;
                            }
                            WriteLog("\t\t\t\tDeletedRows: Loop End");
                            WriteLog("\t\t\t\tDeletedRows: SELECT Start");
                            rowArray3 = table3.Select(string.Format("feature_id={0}", row["id"]));
                            WriteLog("\t\t\t\tDeletedRows: SELECT End");
                            WriteLog("\t\t\t\tDeletedRows: Loop Start");
                            foreach (DataRow row4 in rowArray3)
                            {
                                row4["deleted"] = transId;
                            }
                            WriteLog("\t\t\t\tDeletedRows: Loop End");
                            DataRow[] rowArray4 = table4.Select("feature_id=" + row["id"]?.ToString());
                            foreach (DataRow row5 in rowArray4)
                            {
                                row5["deleted"] = transId;
                            }
                            WriteLog("\t\t\tDeletedRows: End");
                        }
                        if ((((int)row["row_state"]) == 3))
                        {
                            // Equal means no attribute and no geometry text differs. The live row
                            // then stays as it is, and only the link rows flagged 1 or 2 are
                            // applied to it. Unequal means a new version of the feature is created
                            // and every link is re-pointed in the else branch.
                            bool flag = this.AreRowsEquals(table5, table, (int)((int)row["id"]));
                            if (flag)
                            {
                                // The filter includes state 3, but only 1 and 2 have a case below,
                                // so a state 3 link is skipped.
                                DataRow[] rowArray5 = sourceGfeaturesTavkabel.Select(string.Format("feature_table = {0} AND (row_state = 1 OR row_state = 2 OR row_state = 3) AND feature_id = {1}", featureId, row["id"]));
                                foreach (DataRow row6 in rowArray5)
                                {
                                    // Indexing [0] assumes a live link row with this id exists.
                                    // Without one, a state 1 entry throws
                                    // IndexOutOfRangeException.
                                    rowArray3 = table3.Select(string.Format("id={0}", row6["id"]));
                                    switch (((int)row6["row_state"]))
                                    {
                                        case 1:
                                            rowArray3[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow row7 = table3.NewRow();
                                                row7["feature_table"] = row6["feature_table"];
                                                row7["feature_id"] = row6["feature_id"];
                                                row7["track_id"] = tavkabelIdChanges.ContainsKey((int)row6["track_id"]) ? tavkabelIdChanges[(int)row6["track_id"]] : (int)row6["track_id"];
                                                row7["created"] = transId;
                                                if (row7.Table.Columns.Contains("trid"))
                                                {
                                                    row7["trid"] = transId;
                                                }
                                                table3.Rows.Add(row7);
                                                break;
                                            }
                                    }
                                }
                                DataRow[] rowArray6 = sourceGfeaturesTracks.Select(string.Format("feature_table = {0} AND (row_state = 1 OR row_state = 2) AND feature_id = {1}", featureId, row["id"]));
                                foreach (DataRow row8 in rowArray6)
                                {
                                    rowArray2 = table2.Select(string.Format("id={0}", row8["id"]));
                                    switch (((int)row8["row_state"]))
                                    {
                                        case 1:
                                            rowArray2[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow row9 = table2.NewRow();
                                                row9["feature_table"] = row8["feature_table"];
                                                row9["feature_id"] = row8["feature_id"];
                                                row9["track_id"] = trackIdChanges.ContainsKey((int)row8["track_id"]) ? trackIdChanges[(int)row8["track_id"]] : (int)row8["track_id"];
                                                row9["created"] = transId;
                                                if (row9.Table.Columns.Contains("trid"))
                                                {
                                                    row9["trid"] = transId;
                                                }
                                                table2.Rows.Add(row9);
                                                break;
                                            }
                                    }
                                }
                                foreach (DataRow row10 in list)
                                {
                                    DataRow[] rowArray7 = table4.Select(string.Format("id={0}", row10["id"]));
                                    switch (((int)row10["row_state"]))
                                    {
                                        case 1:
                                            rowArray7[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow row12 = table4.NewRow();
                                                row12["feature_table"] = row10["feature_table"];
                                                row12["feature_id"] = row10["feature_id"];
                                                row12["doc_id"] = row10["doc_id"];
                                                row12["created"] = transId;
                                                table4.Rows.Add(row12);
                                                break;
                                            }
                                    }
                                }
                            }
                            else
                            {
                                // No row_state filter is applied here. Every link of the feature,
                                // unchanged ones included, has to move to the new version.
                                rowArray2 = sourceGfeaturesTracks.Select(string.Format("feature_table = {0} AND feature_id={1}", featureId, row["id"]));
                                rowArray3 = sourceGfeaturesTavkabel.Select(string.Format("feature_table = {0} AND feature_id={1}", featureId, row["id"]));
                                // The old version is closed before the new one is created.
                                rowArray[0]["deleted"] = transId;
                                // NewTableRec returns the id of the new version. Every link that
                                // is kept or added below must refer to this id and not to the old
                                // row id. That is why links in state 0 are closed and re-created
                                // instead of being left alone.
                                int id = this.NewTableRec(sourceTable, row, transId);
                                foreach (DataRow row13 in rowArray3)
                                {
                                    int num8;
                                    // Any link in state 0, 1 or 3 must have a live row in
                                    // GFEATURES_TAVKABEL with the same id. With none, indexing [0]
                                    // throws IndexOutOfRangeException and the merge of this table
                                    // stops. A link in state 3 is closed and re-created like one in
                                    // state 0.
                                    DataRow[] rowArray8 = table3.Select(string.Format("id={0}", row13["id"]));
                                    switch (((int)row13["row_state"]))
                                    {
                                        case 0:
                                        case 3:
                                            {
                                                DataRow row14;
                                                rowArray8[0]["deleted"] = transId;
                                                row14 = table3.NewRow();
                                                row14["feature_table"] = row13["feature_table"];
                                                row14["feature_id"] = id;
                                                // A track_id found as a key in tavkabelIdChanges is
                                                // replaced by the mapped id; any other id is copied
                                                // unchanged. For example, with the map {12 → 40},
                                                // track_id 12 becomes 40 and 13 stays 13.
                                                if (tavkabelIdChanges.TryGetValue((int)row13["track_id"], out num8))
                                                {
                                                    row14["track_id"] = num8;
                                                }
                                                else
                                                {
                                                    row14["track_id"] = (int)row13["track_id"];
                                                }
                                                row14["created"] = transId;
                                                table3.Rows.Add(row14);
                                                break;
                                            }
                                        case 1:
                                            rowArray8[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow row15 = table3.NewRow();
                                                row15["feature_table"] = row13["feature_table"];
                                                row15["feature_id"] = id;
                                                if (tavkabelIdChanges.TryGetValue((int)row13["track_id"], out num8))
                                                {
                                                    row15["track_id"] = num8;
                                                }
                                                else
                                                {
                                                    row15["track_id"] = (int)row13["track_id"];
                                                }
                                                row15["created"] = transId;
                                                table3.Rows.Add(row15);
                                                break;
                                            }
                                    }
                                }
                                foreach (DataRow row16 in rowArray2)
                                {
                                    int num9;
                                    DataRow[] rowArray9 = table2.Select(string.Format("id={0}", row16["id"]));
                                    switch (((int)row16["row_state"]))
                                    {
                                        case 0:
                                        case 3:
                                            {
                                                DataRow row17;
                                                rowArray9[0]["deleted"] = transId;
                                                row17 = table2.NewRow();
                                                row17["feature_table"] = row16["feature_table"];
                                                row17["feature_id"] = id;
                                                // This uses the same mapping rule as for
                                                // GFEATURES_TAVKABEL, but through trackIdChanges.
                                                if (trackIdChanges.TryGetValue((int)row16["track_id"], out num9))
                                                {
                                                    row17["track_id"] = num9;
                                                }
                                                else
                                                {
                                                    row17["track_id"] = (int)row16["track_id"];
                                                }
                                                row17["created"] = transId;
                                                table2.Rows.Add(row17);
                                                break;
                                            }
                                        case 1:
                                            rowArray9[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow row18 = table2.NewRow();
                                                row18["feature_table"] = row16["feature_table"];
                                                row18["feature_id"] = id;
                                                if (trackIdChanges.TryGetValue((int)row16["track_id"], out num9))
                                                {
                                                    row18["track_id"] = num9;
                                                }
                                                else
                                                {
                                                    row18["track_id"] = (int)row16["track_id"];
                                                }
                                                row18["created"] = transId;
                                                table2.Rows.Add(row18);
                                                break;
                                            }
                                    }
                                }
                                foreach (DataRow row19 in list)
                                {
                                    DataRow[] rowArray10 = table4.Select(string.Format("id={0}", row19["id"]));
                                    switch (((int)row19["row_state"]))
                                    {
                                        case 0:
                                        case 3:
                                            {
                                                DataRow row20;
                                                rowArray10[0]["deleted"] = transId;
                                                row20 = table4.NewRow();
                                                row20["feature_table"] = row19["feature_table"];
                                                row20["feature_id"] = id;
                                                row20["doc_id"] = row19["doc_id"];
                                                row20["created"] = transId;
                                                table4.Rows.Add(row20);
                                                break;
                                            }
                                        case 1:
                                            rowArray10[0]["deleted"] = transId;
                                            break;

                                        case 2:
                                            {
                                                DataRow row21 = table4.NewRow();
                                                row21["feature_table"] = row19["feature_table"];
                                                row21["feature_id"] = id;
                                                row21["doc_id"] = row19["doc_id"];
                                                row21["created"] = transId;
                                                table4.Rows.Add(row21);
                                                break;
                                            }
                                    }
                                }
                            }
                        }
                    }
                    WriteLog("\t\tModifiedRows: End");
                }
                // State 0 means the feature row itself is unchanged, but its links may still have
                // been edited. The links keep the existing feature id. A link in state 3 is closed
                // and replaced by a new row carrying the possibly remapped track_id.
                if (((row["row_state"] != DBNull.Value) && (((int)row["row_state"]) == 0)))
                {
                    rowArray2 = sourceGfeaturesTracks.Select(string.Format("feature_table = {0} AND row_state IN (1,2,3) AND feature_id = {1}", featureId, row["id"]));
                    foreach (DataRow row22 in rowArray2)
                    {
                        int num10;
                        switch (((int)row22["row_state"]))
                        {
                            case 1:
                                // Throws IndexOutOfRangeException when no live link row has this
                                // id.
                                table2.Select("id=" + row22["id"].ToString())[0]["deleted"] = transId;
                                break;

                            case 2:
                                {
                                    DataRow row23 = table2.NewRow();
                                    row23["feature_table"] = row22["feature_table"];
                                    row23["feature_id"] = row22["feature_id"];
                                    if (trackIdChanges.TryGetValue((int)row22["track_id"], out num10))
                                    {
                                        row23["track_id"] = num10;
                                    }
                                    else
                                    {
                                        row23["track_id"] = (int)row22["track_id"];
                                    }
                                    row23["created"] = transId;
                                    table2.Rows.Add(row23);
                                    break;
                                }
                            case 3:
                                table2.Select("id=" + row22["id"].ToString())[0]["deleted"] = transId;
                                {
                                    DataRow row24 = table2.NewRow();
                                    row24["feature_table"] = row22["feature_table"];
                                    row24["feature_id"] = row22["feature_id"];
                                    if (trackIdChanges.TryGetValue((int)row22["track_id"], out num10))
                                    {
                                        row24["track_id"] = num10;
                                    }
                                    else
                                    {
                                        row24["track_id"] = (int)row22["track_id"];
                                    }
                                    row24["created"] = transId;
                                    table2.Rows.Add(row24);
                                }
                                break;
                        }
                    }
                    rowArray3 = sourceGfeaturesTavkabel.Select(string.Format("feature_table = {0} AND row_state IN (1,2,3) AND feature_id = {1}", featureId, row["id"]));
                    foreach (DataRow row25 in rowArray3)
                    {
                        int num11;
                        switch (((int)row25["row_state"]))
                        {
                            case 1:
                                table3.Select("id=" + row25["id"].ToString())[0]["deleted"] = transId;
                                break;

                            case 2:
                                {
                                    DataRow row26 = table3.NewRow();
                                    row26["feature_table"] = row25["feature_table"];
                                    row26["feature_id"] = row25["feature_id"];
                                    if (tavkabelIdChanges.TryGetValue((int)row25["track_id"], out num11))
                                    {
                                        row26["track_id"] = num11;
                                    }
                                    else
                                    {
                                        row26["track_id"] = (int)row25["track_id"];
                                    }
                                    row26["created"] = transId;
                                    table3.Rows.Add(row26);
                                    break;
                                }
                            case 3:
                                table3.Select("id=" + row25["id"].ToString())[0]["deleted"] = transId;
                                {
                                    DataRow row27 = table3.NewRow();
                                    row27["feature_table"] = row25["feature_table"];
                                    row27["feature_id"] = row25["feature_id"];
                                    if (tavkabelIdChanges.TryGetValue((int)row25["track_id"], out num11))
                                    {
                                        row27["track_id"] = num11;
                                    }
                                    else
                                    {
                                        row27["track_id"] = (int)row25["track_id"];
                                    }
                                    row27["created"] = transId;
                                    table3.Rows.Add(row27);
                                }
                                break;
                        }
                    }
                    // A document link in state 0 needs no action. State 3 has no case and is left
                    // unchanged.
                    foreach (DataRow row28 in list)
                    {
                        DataRow[] rowArray11 = table4.Select(string.Format("id={0}", row28["id"]));
                        switch (((int)row28["row_state"]))
                        {
                            case 0:
                                break;

                            case 1:
                                rowArray11[0]["deleted"] = transId;
                                break;

                            case 2:
                                {
                                    DataRow row29 = table4.NewRow();
                                    row29["feature_table"] = row28["feature_table"];
                                    row29["feature_id"] = row["id"];
                                    row29["doc_id"] = row28["doc_id"];
                                    row29["created"] = transId;
                                    table4.Rows.Add(row29);
                                    break;
                                }
                        }
                    }
                }
                // State 2 means the feature is new. Every track and GFEATURES_TAVKABEL link sent
                // for it is attached to the id from NewTableRec, whatever its row_state. Document
                // links are taken only when their own row_state is 2.
                if (((row["row_state"] != DBNull.Value) && (((int)row["row_state"]) == 2)))
                {
                    WriteLog("\t\tNewRows: Start");
                    int num12 = this.NewTableRec(sourceTable, row, transId);
                    DataRow row30 = null;
                    DataRow row31 = null;
                    rowArray3 = sourceGfeaturesTavkabel.Select(string.Format("feature_id = {0} AND feature_table = {1}", row["id"], gfeatureTableIdFromTableName));
                    foreach (DataRow row32 in rowArray3)
                    {
                        row31 = table3.NewRow();
                        row31["feature_table"] = row32["feature_table"];
                        row31["feature_id"] = num12;
                        int num13;
                        if (tavkabelIdChanges.TryGetValue((int)row32["track_id"], out num13))
                        {
                            row31["track_id"] = num13;
                        }
                        else
                        {
                            row31["track_id"] = (int)row32["track_id"];
                        }
                        row31["created"] = transId;
                        // trid is set only when the destination link table has that column.
                        if (row31.Table.Columns.Contains("trid"))
                        {
                            row31["trid"] = transId;
                        }
                        table3.Rows.Add(row31);
                    }
                    rowArray2 = sourceGfeaturesTracks.Select(string.Format("feature_id = {0} AND feature_table = {1}", row["id"], gfeatureTableIdFromTableName));
                    foreach (DataRow row33 in rowArray2)
                    {
                        row30 = table2.NewRow();
                        row30["feature_table"] = row33["feature_table"];
                        row30["feature_id"] = num12;
                        int num14;
                        if (trackIdChanges.TryGetValue((int)row33["track_id"], out num14))
                        {
                            row30["track_id"] = num14;
                        }
                        else
                        {
                            row30["track_id"] = (int)row33["track_id"];
                        }
                        row30["created"] = transId;
                        if (row30.Table.Columns.Contains("trid"))
                        {
                            row30["trid"] = transId;
                        }
                        table2.Rows.Add(row30);
                    }
                    DataRow row34 = null;
                    foreach (DataRow row35 in sourceDocumentsGfeatures)
                    {
                        if ((((int)row35["feature_id"]) == ((int)row["id"])) && (((int)row35["row_state"]) == 2))
                        {
                            row34 = table4.NewRow();
                            row34["feature_table"] = row35["feature_table"];
                            row34["feature_id"] = num12;
                            row34["doc_id"] = row35["doc_id"];
                            row34["created"] = transId;
                            table4.Rows.Add(row34);
                        }
                    }
                    WriteLog("\t\tNewRows: End");
                }
                // Progress is reported only for tables of more than 100 rows, and only when the
                // integer percentage (num3 * 100) / count is even. For example, with count 250 and
                // num3 5, 500 / 250 = 2 and "2%" is sent. With num3 3 the result is 1 and nothing
                // is sent. The division is integer before Math.Floor, so consecutive rows can
                // repeat the same percentage.
                if (((((double)count) > 100.0) && (Math.Floor((double)((double)((num3 * 100) / count))) % 2.0) == 0.0) && (this.OnMessage != null))
                {
                    // The message has the shape "50/<c_progress>#<table name>: <percent>%".
                    this.OnMessage(string.Format("50/{0}#{1}", this.c_progress, string.Format("{0}: {1}%", sourceTable.TableName, Math.Floor((double)((double)((num3 * 100) / count))))));
                }
                num3++;
            }
            WriteLog(string.Format("Update table {0} >>>", sourceTable.TableName));
            // All deleted marks and new rows reach the database here. The order is the feature
            // table, GFEATURES_TAVKABEL, GFEATURES_TRACKS, then DOCUMENTS_GFEATURES. Closed rows
            // are in Modified state and go out as UPDATE. New link rows are in Added state and go
            // out as INSERT.
            adapter.Update(table);
            WriteLog(string.Format("Update table {0} <<<", sourceTable.TableName));
            WriteLog(string.Format("Update GfeautresTavkabel >>>"));
            adapter3.Update(table3);
            WriteLog(string.Format("Update GfeautresTavkabel <<<"));
            WriteLog(string.Format("Update GfeautresTracks >>>"));
            adapter2.Update(table2);
            WriteLog(string.Format("Update GfeautresTracks <<<"));
            WriteLog(string.Format("Update DocumentsGfeautres >>>"));
            adapter4.Update(table4);
            WriteLog(string.Format("Update DocumentsGfeautres >>>"));
        }

        /// <summary>
        /// Applies the same versioning as MergeFeatureTable to a safety zone table, with
        /// GFEATURES_TRACKS as the only link table. A modified row is always replaced by a new
        /// version, without an equality check. Its track links are re-created with track_id copied
        /// as is.
        /// </summary>
        private void MergeSafetyZoneTable(DataTable sourceTable, int featureId, int transId, DataTable sourceGfeaturesTracks, DataRow[] sourceDocumentsGfeatures)
        {
            WriteLog("\t\t.");
            // Only live rows are read, so a row that is already closed is not closed again.
            string selectCommandText = string.Format("SELECT * FROM  [dbo].[{0}] WHERE [deleted] IS NULL", sourceTable.TableName.Replace("]", "]]"));
            SqlDataAdapter adapter = new SqlDataAdapter(selectCommandText, connection);
            // No CommandTimeout is set, so these commands use the SqlClient default of 30 seconds.
            adapter.SelectCommand.Transaction = transaction;
            SqlCommandBuilder builder = new SqlCommandBuilder(adapter);
            builder.GetDeleteCommand();
            builder.GetUpdateCommand();
            builder.GetInsertCommand();
            DataTable table = new DataTable();
            adapter.Fill(table);
            table.TableName = sourceTable.TableName;
            DataView view = new DataView(table) { 
                Sort = "id"
            };
            WriteLog("\t\t..");
            string str = string.Format("SELECT * FROM [dbo].[GFEATURES_TRACKS] WHERE [feature_table] = {0} AND [deleted] IS NULL", featureId.ToString());
            SqlDataAdapter adapter2 = new SqlDataAdapter(str, connection);
            adapter2.SelectCommand.Transaction = transaction;
            SqlCommandBuilder builder2 = new SqlCommandBuilder(adapter2);
            builder2.GetDeleteCommand();
            builder2.GetUpdateCommand();
            builder2.GetInsertCommand();
            DataTable table2 = new DataTable();
            adapter2.Fill(table2);
            table2.TableName = "GFEATURES_TRACKS";
            DataView view2 = new DataView(table2) { 
                Sort = "feature_id"
            };
            WriteLog("\t\t...");
            DataRow[] rowArray = null;
            DataRow[] rowArray2 = null;
            // Clone copies the schema only. Rows are added below through ImportRow, which keeps
            // each row's values and state.
            DataTable table3 = sourceTable.Clone();
            foreach (DataColumn column in sourceTable.Columns)
            {
                if (column.ColumnName.ToLower().StartsWith("geometry"))
                {
                    table3.Columns.Add("SqlGeom" + column.ColumnName.Substring("geometry".Length), typeof(SqlGeometry));
                }
            }
            int gfeatureTableIdFromTableName = this.GetGfeatureTableIdFromTableName(sourceTable.TableName);
            if (gfeatureTableIdFromTableName != featureId)
            {
                throw new Exception("Nem azonos a GFeature ID!");
            }
            WriteLog("\t\tChangedRows: Start");
            foreach (DataRow row in sourceTable.Rows)
            {
                // Only rows with a non-null row_state other than 0 are merged. Rows in state 0 and
                // their links are not touched.
                if (((row["row_state"] != DBNull.Value) && (int.Parse(row["row_state"].ToString()) != 0)))
                {
                    table3.ImportRow(row);
                }
            }
            WriteLog("\t\tChangedRows: End");
            // With no changed rows, the loaded tables are discarded without any write.
            if (table3.Rows.Count == 0)
            {
                return;
            }
            foreach (DataRow row2 in table3.Rows)
            {
                foreach (DataColumn column2 in row2.Table.Columns)
                {
                    if (column2.ColumnName.StartsWith("SqlGeom"))
                    {
                        row2[column2.ColumnName] = row2["geometry" + column2.ColumnName.Substring("SqlGeom".Length)] == DBNull.Value
                            ? SqlGeometry.Null
                            : SqlGeometry.STGeomFromText(new SqlChars(row2["geometry" + column2.ColumnName.Substring("SqlGeom".Length)].ToString().ToCharArray()), 0x5c94);
                    }
                }
                if ((((int)row2["row_state"]) == 1) || (((int)row2["row_state"]) == 3))
                {
                    WriteLog("\t\tModifiedRows: Start");
                    rowArray = table.Select("id=" + row2["id"]?.ToString());
                    WriteLog("\t\t\tModifiedRows Select: End");
                    int num2 = rowArray.Count<DataRow>();
                    if (num2 > 1)
                    {
                        throw new Exception("MergeFeatureTable/" + sourceTable.TableName + ": Nem lehet több mint egy sor!");
                    }
                    if (num2 == 0)
                    {
                        throw new Exception("MergeFeatureTable/" + sourceTable.TableName + ": Egy sornak lennie kell!");
                    }
                    if ((rowArray != null) && (num2 > 0))
                    {
                        if ((((int)row2["row_state"]) == 1))
                        {
                            WriteLog("\t\t\tDeletedRows: Start");
                            rowArray[0]["deleted"] = transId;
                            WriteLog("\t\t\t\tDeletedRows: SELECT Start");
                            rowArray2 = table2.Select("feature_id=" + row2["id"]?.ToString());
                            WriteLog("\t\t\t\tDeletedRows: SELECT End");
                            WriteLog("\t\t\t\tDeletedRows: Loop Start");
                            foreach (DataRow row3 in rowArray2)
                            {
                                row3["deleted"] = transId;
                            }
                            WriteLog("\t\t\t\tDeletedRows: Loop End");
                            WriteLog("\t\t\tDeletedRows: End");
                        }
                        if ((((int)row2["row_state"]) == 3))
                        {
                            WriteLog("\t\t\tModifiedRows: Start");
                            // The old version is closed and the new version created. Each live
                            // track link is then closed and re-created for the new id.
                            rowArray[0]["deleted"] = transId;
                            int num3 = this.NewTableRec(sourceTable, row2, transId);
                            DataRow row4 = null;
                            rowArray2 = table2.Select("feature_id=" + row2["id"]?.ToString());
                            foreach (DataRow row5 in rowArray2)
                            {
                                row5["deleted"] = transId;
                                row4 = table2.NewRow();
                                row4["feature_table"] = row5["feature_table"];
                                row4["feature_id"] = num3;
                                row4["track_id"] = row5["track_id"];
                                row4["created"] = transId;
                                table2.Rows.Add(row4);
                            }
                            WriteLog("\t\t\tModifiedRows: END");
                        }
                    }
                    WriteLog("\t\tModifiedRows: End");
                }
                if (((row2["row_state"] != DBNull.Value) && (((int)row2["row_state"]) == 2)))
                {
                    WriteLog("\t\tNewRows: Start");
                    int num4 = this.NewTableRec(sourceTable, row2, transId);
                    DataRow row6 = null;
                    // All track links sent for this feature are attached to the new id, whatever
                    // their row_state.
                    rowArray2 = sourceGfeaturesTracks.Select("feature_id = " + row2["id"]?.ToString() + " AND feature_table = " + gfeatureTableIdFromTableName.ToString());
                    foreach (DataRow row7 in rowArray2)
                    {
                        row6 = table2.NewRow();
                        row6["feature_table"] = row7["feature_table"];
                        row6["feature_id"] = num4;
                        row6["track_id"] = row7["track_id"];
                        row6["created"] = transId;
                        table2.Rows.Add(row6);
                    }
                    WriteLog("\t\tNewRows: End");
                }
            }
            // Feature rows are written before the track links.
            adapter.Update(table);
            adapter2.Update(table2);
        }

        /// <summary>
        /// Returns true when every column of sourceTable, except row_state and the SqlGeom columns,
        /// has the same text in both rows for the given id. Both tables must hold a row with that
        /// id, and every compared column must exist in destTable; otherwise indexing throws.
        /// </summary>
        private bool AreRowsEquals(DataTable sourceTable, DataTable destTable, int id)
        {
            bool flag = true;
            List<string> list = new List<string>();
            foreach (DataColumn column in sourceTable.Columns)
            {
                // row_state exists only in the client data, and the SqlGeom columns are derived
                // from the geometry text, so neither is compared.
                if ((column.ColumnName != "row_state") && !column.ColumnName.StartsWith("SqlGeom") )
                {
                    list.Add(column.ColumnName);
                }
            }
            DataRow[] rowArray = sourceTable.Select("id=" + id);
            DataRow[] rowArray2 = destTable.Select("id=" + id);
            foreach (string str in list)
            {
                // The destination geometry is a SqlGeometry and is compared through its WKT text.
                // The same shape written with other spacing or number formatting counts as a
                // change and leads to a new version. A DBNull in the destination column makes the
                // cast throw.
                if (str.StartsWith("geometry"))
                {
                    string str2 = ((SqlGeometry) rowArray2[0][str]).ToString();
                    if (!rowArray[0][str].ToString().Equals(str2))
                    {
                        flag = false;
                    }
                }
                else if (!(rowArray[0][str].ToString() == rowArray2[0][str].ToString()))
                {
                    flag = false;
                }
            }
            return flag;
        }

        /// <summary>
        /// The GFEATURES id of a feature table, -1 when GFEATURES does not name it.
        /// </summary>
        private int GetGfeatureTableIdFromTableName(string tableName)
        {
            SqlCommand command = new SqlCommand("SELECT [id] FROM [dbo].[GFEATURES] WHERE [table_name] = @tableName", connection, transaction);
            command.Parameters.AddWithValue("@tableName", tableName);
            object id = command.ExecuteScalar();
            return (id == null || id == DBNull.Value) ? -1 : Convert.ToInt32(id);
        }
    }
}
