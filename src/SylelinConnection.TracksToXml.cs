/*
 * Exports a snapshot of the database, as it stood at a given transaction id, into one XML file
 * with an embedded schema. LoadTracksToXML fills a single DataSet under the shared static
 * transaction in a fixed order. First come the lookup tables and the code tables named in
 * RELATIONS. Then come the selected TRACKS and TAVKABEL rows, every geometry table listed in
 * GFEATURES (limited to features linked to the selection or to nothing), the link tables pruned to
 * features that were actually loaded, and the tracks and cables those links reach, marked with
 * row_state 4. TableContains supplies the id lookup that keeps the cable pass from importing a
 * feature twice, and each stage reports progress through OnMessage and c_progress.
 */
using System;
using System.Collections.Generic;
using System.EnterpriseServices;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

namespace SQLVb6Connection
{
  public partial class SylelinConnection : ServicedComponent, ISqlVb6Connection
  {
    #region Helper methods
    /// <summary>
    /// Builds the whole DataSet and writes it to XmlPath. A row counts as alive at TransId when
    /// created &lt;= TransId and deleted is NULL or greater than TransId, and every versioned query
    /// here applies that test. Empty id lists still produce TRACKS and TAVKABEL tables with their
    /// columns but no selected rows, because of the TOP 0 queries below.
    /// </summary>
    private void LoadTracksToXML(
      List<int> TrackIds,
      List<int> TavkabelIds,
      string XmlPath,
      int TransId)
    {
      // Progress messages are sent only when a handler is attached, but c_progress is advanced
      // either way, so the counter matches the number of stages passed. Each message is "60", the
      // counter and a label, joined by '#'.
      if(this.OnMessage != null)
      {
        OnMessage(string.Format("60#{0}#{1}", this.c_progress, "Kezdés"));
      }
      this.c_progress++;

      // Every table ends up in this one DataSet, which is written out at the end. After each
      // Fill(ds), the new table is renamed at once. Fill without a source table name targets a
      // table called "Table", so skipping the rename would make the next Fill append its rows into
      // the previous table.
      DataSet ds = new DataSet();

      if(this.OnMessage != null) OnMessage(string.Format("60#{0}#{1}", this.c_progress, "Statikus táblák"));
      this.c_progress++;
      WriteLog("LoadTracksToXML(adapter: GFEATURES)\t start");
      // GFEATURES must stay the first table filled, because the geometry section later reads it as
      // ds.Tables[0].
      SqlDataAdapter dataAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[GFEATURES]", connection);
      dataAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      SqlCommandBuilder commandBuilder = new SqlCommandBuilder(dataAdapter);
      dataAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "GFEATURES";
      dataAdapter.Dispose();
      WriteLog("LoadTracksToXML(adapter: GFEATURES)\t end");

      WriteLog("LoadTracksToXML(adapter: GFEATURES_LINE_LAYER)\t start");
      dataAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[GFEATURES_LINE_LAYER]", connection);
      dataAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      commandBuilder = new SqlCommandBuilder(dataAdapter);
      dataAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "GFEATURES_LINE_LAYER";
      dataAdapter.Dispose();
      WriteLog("LoadTracksToXML(adapter: GFEATURES_LINE_LAYER)\t end");

      WriteLog("LoadTracksToXML(adapter: GFEATURES_SID)\t start");
      dataAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[GFEATURES_SID]", connection);
      dataAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      commandBuilder = new SqlCommandBuilder(dataAdapter);
      dataAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "GFEATURES_SID";
      dataAdapter.Dispose();
      WriteLog("LoadTracksToXML(adapter: GFEATURES_SID)\t end");

      WriteLog("LoadTracksToXML(adapter: RELATIONS)\t start");
      // The rows of RELATIONS decide which code tables are loaded in the code tables region.
      SqlDataAdapter RelationsAdapter = new SqlDataAdapter("SELECT * FROM RELATIONS", connection);
      RelationsAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      commandBuilder = new SqlCommandBuilder(RelationsAdapter);
      RelationsAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "RELATIONS";
      WriteLog("LoadTracksToXML(adapter: RELATIONS)\t end");

      WriteLog("LoadTracksToXML(adapter: NameKey)\t start");
      SqlDataAdapter NameKeyAdapter = new SqlDataAdapter("SELECT * FROM NameKey", connection);
      NameKeyAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      commandBuilder = new SqlCommandBuilder(NameKeyAdapter);
      NameKeyAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "NameKey";
      WriteLog("LoadTracksToXML(adapter: NameKey)\t end");

      WriteLog("LoadTracksToXML(adapter: FieldDictionary)\t start");
      SqlDataAdapter FieldDictAdapter = new SqlDataAdapter("SELECT * FROM FieldDictionary", connection);
      FieldDictAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      commandBuilder = new SqlCommandBuilder(FieldDictAdapter);
      FieldDictAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "FieldDictionary";
      WriteLog("LoadTracksToXML(adapter: FieldDictionary)\t end");

      WriteLog("LoadTracksToXML(adapter: NON_NULLABLE_COLUMNS)\t start");
      // Ordering by TABLE_NAME and then COLUMN_NAME fixes the row order these entries have in the
      // exported XML.
      SqlDataAdapter NonNullableColAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[NON_NULLABLE_COLUMNS] ORDER BY TABLE_NAME, COLUMN_NAME", connection);
      NonNullableColAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      commandBuilder = new SqlCommandBuilder(NonNullableColAdapter);
      NonNullableColAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "NON_NULLABLE_COLUMNS";
      WriteLog("LoadTracksToXML(adapter: NON_NULLABLE_COLUMNS)\t end");

      SqlDataAdapter computedColAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[COMPUTED_COLUMNS]", connection);
      computedColAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      commandBuilder = new SqlCommandBuilder(computedColAdapter);
      computedColAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "COMPUTED_COLUMNS";

      // Only lock rows whose lockstate_kod is 0 are exported, for tracks here and for cables
      // below.
      SqlDataAdapter trackLocksAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[TRACK_LOCK] WHERE [lockstate_kod] = 0 ", connection);
      trackLocksAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      commandBuilder = new SqlCommandBuilder(trackLocksAdapter);
      trackLocksAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "TRACK_LOCK";

      SqlDataAdapter tavkabelLocksAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[TAVKABEL_LOCK] WHERE [lockstate_kod] = 0 ", connection);
      tavkabelLocksAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      commandBuilder = new SqlCommandBuilder(tavkabelLocksAdapter);
      tavkabelLocksAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "TAVKABEL_LOCK";

      if(this.OnMessage != null) OnMessage(string.Format("60#{0}#{1}", this.c_progress, "Kódtáblák"));
      this.c_progress++;
      // kódtáblák kinyerése
      #region code tables
      DataTable relation = ds.Tables["RELATIONS"];
      // Holds the code table names already loaded. If two RELATIONS rows name the same
      // source_table X, X is queried once and appears as one table named X.
      List<string> addedTables = new List<string>();
      WriteLog("LoadTracksToXML(codetables: )\t start");
      foreach(DataRow row in relation.Rows)
      {
        if(!addedTables.Contains(row["source_table"].ToString()))
        {
          // The table name is taken straight from the RELATIONS row and put into the SELECT, and
          // the resulting table is named after it.
          dataAdapter = new SqlDataAdapter("SELECT * FROM " + row["source_table"]?.ToString(), connection);
          dataAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
          commandBuilder = new SqlCommandBuilder(dataAdapter);
          dataAdapter.Fill(ds);
          ds.Tables[ds.Tables.Count - 1].TableName = row["source_table"].ToString();
          dataAdapter.Dispose();
          addedTables.Add(row["source_table"].ToString());
        }
      }
      #endregion
      WriteLog("LoadTracksToXML(codetables: )\t end");

      // geometriák kinyerése
      #region geometry tables
      DataTable gfeaturesTable = ds.Tables[0];

      string commandText = string.Empty;
      string trackWhereIds = string.Empty;
      string tavkabelWhereIds = string.Empty;

      // Builds an OR chain for the TRACKS WHERE clause. For example, TrackIds [5, 7] gives "id = 5
      // OR id = 7", while an empty list leaves the string empty.
      if(TrackIds.Count > 0)
      {
        foreach(int trackId in TrackIds)
        {
          if(trackWhereIds.Equals(string.Empty))
          {
            trackWhereIds = "id = " + trackId.ToString();
          }
          else
          {
            trackWhereIds = trackWhereIds + " OR id = " + trackId.ToString();
          }
        }
      }

      if(TavkabelIds.Count > 0)
      {
        foreach(int tavkabelId in TavkabelIds)
        {
          if(tavkabelWhereIds.Equals(string.Empty))
          {
            tavkabelWhereIds = "id = " + tavkabelId.ToString();
          }
          else
          {
            tavkabelWhereIds = tavkabelWhereIds + " OR id = " + tavkabelId.ToString();
          }
        }
      }

      if(this.OnMessage != null) OnMessage(string.Format("60#{0}#{1}", this.c_progress, "Nyomvonalak"));
      this.c_progress++;
      WriteLog("LoadTracksToXML(adapter: TRACKS)\t start");
      // When no track ids were given, {2} becomes TOP 0 and {1} stays empty, so the query returns
      // no rows but still creates TRACKS with its full column set. The linked-track Fill near the
      // end relies on that table existing. Otherwise the id filter is ANDed onto the
      // alive-at-TransId test.
      dataAdapter = new SqlDataAdapter(
        string.Format(
          @"SELECT {2} *
        FROM TRACKS
        WHERE ((created <= '{0}')
        AND ( (deleted IS NULL) OR (deleted > '{0}')) ) {1}",
          TransId,
          (trackWhereIds == string.Empty ? string.Empty : "AND (" + trackWhereIds + ")"),
          (trackWhereIds == string.Empty ? "TOP 0" : string.Empty)),
        connection);
      dataAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      dataAdapter.SelectCommand.CommandTimeout = 1000;
      commandBuilder = new SqlCommandBuilder(dataAdapter);
      dataAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "TRACKS";
      dataAdapter.Dispose();

      // Adding a column with a default also fills that default into rows already present. Selected
      // tracks therefore carry row_state 0, while linked tracks added later arrive with 4.
      DataColumn state = new DataColumn("row_state", System.Type.GetType("System.Int32"));
      state.DefaultValue = 0;
      ds.Tables[ds.Tables.Count - 1].Columns.Add(state);
      WriteLog("LoadTracksToXML(adapter: TRACKS)\t end");

      WriteLog("LoadTracksToXML(adapter: tavkabel)\t start");
      // Same pattern as TRACKS: TOP 0 when no cable ids were given, otherwise the OR chain is
      // appended.
      dataAdapter = new SqlDataAdapter(
        string.Format(
          @"SELECT {2} *
        FROM [dbo].[TAVKABEL]
        WHERE (([created] <= {0})
          AND (([deleted] IS NULL) OR (deleted > {0}))) {1}",
          TransId,
          (tavkabelWhereIds == string.Empty ? string.Empty : "AND (" + tavkabelWhereIds + ")"),
          (tavkabelWhereIds == string.Empty ? "TOP 0" : string.Empty)),
        connection);
      dataAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      dataAdapter.SelectCommand.CommandTimeout = 1000;
      commandBuilder = new SqlCommandBuilder(dataAdapter);
      dataAdapter.Fill(ds);
      ds.Tables[ds.Tables.Count - 1].TableName = "TAVKABEL";
      dataAdapter.Dispose();

      state = new DataColumn("row_state", System.Type.GetType("System.Int32"));
      state.DefaultValue = 0;
      ds.Tables[ds.Tables.Count - 1].Columns.Add(state);
      WriteLog("LoadTracksToXML(adapter: tavkabel)\t end");

      // These collect the track_id values of link rows whose feature was loaded. They decide which
      // extra tracks and cables are pulled in at the end.
      List<int> linkedTracks = new List<int>();
      List<int> linkedTavkabels = new List<int>();

      // The id strings are rebuilt as comma lists for IN (...) clauses. For example, [5, 7] gives
      // "5,7".
      trackWhereIds = string.Empty;
      tavkabelWhereIds = string.Empty;

      //kijelölt nyomvonalak gridattr. filter-hez
      foreach(int trackId in TrackIds)
      {
        if(trackWhereIds.Equals(string.Empty))
        {
          trackWhereIds = trackId.ToString();
        }
        else
        {
          trackWhereIds = trackWhereIds + "," + trackId.ToString();
        }
      }

      foreach(int tavkabelId in TavkabelIds)
      {
        if(tavkabelWhereIds.Equals(string.Empty))
        {
          tavkabelWhereIds = tavkabelId.ToString();
        }
        else
        {
          tavkabelWhereIds = tavkabelWhereIds + "," + tavkabelId.ToString();
        }
      }

      // Both link tables are created empty here and filled only after every feature table has been
      // loaded.
      DataTable gFeaturesTracks = new DataTable("GFEATURES_TRACKS");
      DataTable gFeaturesTavkabel = new DataTable("GFEATURES_TAVKABEL");

      // Used as a set of loaded features. The key is the GFEATURES id, a dash and the feature row
      // id; for GFEATURES id 3 and feature id 42 it is "3-42". The stored int value is never read.
      Dictionary<string, int> createdFeatures = new Dictionary<string, int>();
      foreach(DataRow featureRow in gfeaturesTable.Rows)
      {
        // One progress step is reported per geometry table, labelled with that table's name.
        if(this.OnMessage != null) OnMessage(string.Format("60#{0}#{1}", this.c_progress, featureRow["table_name"].ToString()));
        this.c_progress++;
        WriteLog("LoadTracksToXML(GFEATURE: " + featureRow["table_name"].ToString() + "):\tstart");
        // Lists the column names of the user table named in this GFEATURES row. The list becomes
        // an explicit column list for the feature queries.
        string sqlCommand = string.Format(@"SELECT c.name
                                                     FROM sys.columns c
                                                     INNER JOIN sys.tables t ON t.object_id = c.object_id
                                                     AND t.name = '{0}' AND t.type = 'U'", featureRow["table_name"]);
        SqlCommand columnCommand = new SqlCommand(sqlCommand, connection);
        columnCommand.Transaction = SylelinConnection.transaction;
        columnCommand.CommandTimeout = 1000;
        SqlDataReader columnReader = columnCommand.ExecuteReader();
        string featureColumns = "";
        while(columnReader.Read())
        {
          // Columns whose name starts with "geometry" are read through the SQL Server spatial
          // method AsTextZM(), which returns well-known text including Z and M values. The text is
          // aliased back to the same column name, so the DataTable gets a string column instead of
          // a spatial value.
          if(columnReader.GetString(0).StartsWith("geometry"))
          {
            featureColumns += string.Format("[{0}].[{1}].AsTextZM() as {1}, ", featureRow["table_name"], columnReader.GetSqlString(0));
          }
          else
          {
            featureColumns += string.Format("[{0}].[{1}], ", featureRow["table_name"], columnReader.GetString(0));
          }
        }
        // TrimEnd removes every trailing comma and space, which drops the last separator. For
        // example, "[T].[id], [T].[nev], " becomes "[T].[id], [T].[nev]".
        featureColumns = featureColumns.TrimEnd(", ".ToCharArray());
        columnCommand.Dispose();
        columnReader.Dispose();

        // The table name chooses the query shape. SEGMENTS and HIRKSEGMENTS get two extra float
        // columns; every other table uses the generic query.
        switch(featureRow["table_name"].ToString())
        {
          case "SEGMENTS":
            #region SEGMENTS
            // Selects features joined to GFEATURES_TRACKS with feature_table equal to this
            // GFEATURES id and a non-null geometry. The link must point to a selected track or
            // have a NULL track_id, and both the feature and the link must be alive at TransId.
            // When trackWhereIds is empty, {3} is empty too, so only unlinked features match.
            // _Start2D and _Start3D are added as NULL floats.
            commandText = string.Format(
              @"SELECT {0} , CAST(null as float) as _Start2D, CAST(null as float) as _Start3D
                              FROM [dbo].[{1}] INNER JOIN [dbo].[GFEATURES_TRACKS] ON [{1}].[id] = [GFEATURES_TRACKS].[feature_id]
                              WHERE ([GFEATURES_TRACKS].[feature_table] = {2}
                                AND ( {3} ([GFEATURES_TRACKS].[track_id] IS NULL)) )
                                AND ([{1}].[geometry] IS NOT NULL)
                                AND (([{1}].[created] <= {4})
                                AND (([{1}].[deleted] IS NULL) OR ([{1}].[deleted] > {4})) )
                                AND ( ([GFEATURES_TRACKS].[created] <= {4})
                                AND (([GFEATURES_TRACKS].[deleted] IS NULL) OR ([GFEATURES_TRACKS].[deleted] > {4})) )",
              featureColumns,
              featureRow["table_name"],
              featureRow["id"],
              ((trackWhereIds.Equals(string.Empty)) ? string.Empty : " [GFEATURES_TRACKS].[track_id] IN (" + trackWhereIds + ") OR"),
              TransId
              );
            break;
            #endregion
          // TOP 0 returns no rows, only the column shape including _Start2D and _Start3D.
          // HIRKSEGMENTS rows can come only from the cable pass below.
          case "HIRKSEGMENTS":
            #region HIRKSEGMENTS
            commandText = string.Empty;

            commandText = string.Format(
@"SELECT TOP 0 {0}, CAST(null as float) as _Start2D, CAST(null as float) as _Start3D
                                FROM [dbo].[HIRKSEGMENTS] INNER JOIN [dbo].[GFEATURES_TRACKS] ON [HIRKSEGMENTS].[id] = [GFEATURES_TRACKS].[feature_id]",
              featureColumns);
            break;
            #endregion
          default:
            #region OTHER, S&V, HIRK
            // Same filter as SEGMENTS, but without the two extra columns.
            commandText = string.Format(
                    @"SELECT {0}
                                FROM [dbo].[{1}] INNER JOIN [dbo].[GFEATURES_TRACKS] ON [{1}].[id] = [GFEATURES_TRACKS].[feature_id]
                                WHERE ([GFEATURES_TRACKS].[feature_table] = {2}
                                AND ( {3} ([GFEATURES_TRACKS].[track_id] IS NULL)) )
                                AND ([{1}].[geometry] IS NOT NULL)
                                AND ( ([{1}].[created] <= {4})
                                AND (([{1}].[deleted] IS NULL) OR ([{1}].[deleted] > {4})) )
                                AND ( ([GFEATURES_TRACKS].[created] <= {4})
                                AND (([GFEATURES_TRACKS].[deleted] IS NULL) OR ([GFEATURES_TRACKS].[deleted] > {4})) )",
                    featureColumns, featureRow["table_name"],
                    featureRow["id"],
                    ((trackWhereIds.Equals(string.Empty)) ? string.Empty : " [GFEATURES_TRACKS].[track_id] IN (" + trackWhereIds + ") OR"),
                    TransId
                    );
            break;
            #endregion
        }
        // Runs the chosen query and loads the reader into a fresh table.
        SqlCommand featureCommand = new SqlCommand(commandText, connection);
        featureCommand.Transaction = SylelinConnection.transaction;
        featureCommand.CommandTimeout = 1000;
        SqlDataReader featureReader = featureCommand.ExecuteReader();
        DataTable featureTable = new DataTable();
        featureTable.Load(featureReader);
        // The join yields one row per link, so a feature linked to tracks 5 and 7 comes back
        // twice. Grouping by id keeps the first row of each group. CopyToDataTable throws on an
        // empty sequence, which is why the empty case adds the loaded table unchanged.
        if(featureTable.Rows.Count > 0)
        {
          DataTable distinctFeatures = featureTable.AsEnumerable()
            .GroupBy(r => r.Field<int>("id"))
            .Select(g => g.First())
            .CopyToDataTable();
          ds.Tables.Add(distinctFeatures);
        }
        else
          ds.Tables.Add(featureTable);
        // The table is named after the GFEATURES table_name, so later lookups such as
        // ds.Tables[name] and the createdFeatures loop find it.
        ds.Tables[ds.Tables.Count - 1].TableName = featureRow["table_name"].ToString();
        DataColumn featureState = new DataColumn("row_state", System.Type.GetType("System.Int32"));
        featureState.DefaultValue = 0;
        ds.Tables[ds.Tables.Count - 1].Columns.Add(featureState);
        // A second pass runs only when cable ids exist, so tavkabelWhereIds is non-empty and the
        // IN (...) list is valid. It uses GFEATURES_TAVKABEL instead of GFEATURES_TRACKS and
        // otherwise applies the same liveness filter.
        if(TavkabelIds.Count > 0)
        {
          if(featureRow["table_name"].ToString().Equals("HIRKSEGMENTS"))
          {
            // For HIRKSEGMENTS, _Start2D and _Start3D are selected as 0.0, so the result has the
            // same column names as the TOP 0 table built in the first pass.
            commandText = string.Format(@"SELECT {0}, 0.0 as _Start2D, 0.0 as _Start3D
            FROM [dbo].[{1}] INNER JOIN [dbo].[GFEATURES_TAVKABEL] ON [{1}].[id] = [GFEATURES_TAVKABEL].[feature_id]
            WHERE ([GFEATURES_TAVKABEL].[feature_table] = {2}
            AND ([GFEATURES_TAVKABEL].[track_id] IN ({3}) OR ([GFEATURES_TAVKABEL].[track_id] IS        NULL)) )
            AND ([{1}].[geometry] IS NOT NULL)
            AND (([{1}].[created] <= {4})
            AND (([{1}].[deleted] IS NULL) OR ([{1}].[deleted] > {4})) )
            AND ( ([GFEATURES_TAVKABEL].[created] <= {4})
            AND (([GFEATURES_TAVKABEL].[deleted] IS NULL) OR ([GFEATURES_TAVKABEL].[deleted] > {4})) )",
                  featureColumns,
                  featureRow["table_name"],
                  featureRow["id"],
                  tavkabelWhereIds,
                  TransId);
          }
          else
          {
            commandText = string.Format(@"SELECT {0}
                    FROM [dbo].[{1}] INNER JOIN [dbo].[GFEATURES_TAVKABEL] ON [{1}].[id] = [GFEATURES_TAVKABEL].[feature_id]
                    WHERE ([GFEATURES_TAVKABEL].[feature_table] = {2}
                    AND ([GFEATURES_TAVKABEL].[track_id] IN ({3}) OR [GFEATURES_TAVKABEL].[track_id] IS NULL))
                    AND ([{1}].[geometry] IS NOT NULL)
                    AND ( ([{1}].[created] <= {4})
                    AND (([{1}].[deleted] IS NULL) OR ([{1}].[deleted] > {4})) )
                    AND ( ([GFEATURES_TAVKABEL].[created] <= {4})
                    AND (([GFEATURES_TAVKABEL].[deleted] IS NULL) OR [GFEATURES_TAVKABEL].[deleted] > {4}))",
                    featureColumns,
                    featureRow["table_name"],
                    featureRow["id"],
                    tavkabelWhereIds,
                    TransId
                    );
          }
          featureCommand = new SqlCommand(commandText, connection);
          featureCommand.Transaction = SylelinConnection.transaction;
          featureCommand.CommandTimeout = 1000;
          featureReader = featureCommand.ExecuteReader();
          featureTable = new DataTable();
          featureTable.Load(featureReader);
          if(featureTable.Rows.Count > 0)
          {
            // Rows are deduplicated by id and then imported one at a time, skipping ids already in
            // the table. A feature linked both to a selected track and to a selected cable
            // therefore appears only once. ImportRow copies values by column name into the
            // existing table.
            DataTable distinctFeatures = featureTable.AsEnumerable().GroupBy(r => r.Field<int>("id")).Select(g => g.First()).CopyToDataTable();

            foreach(DataRow rowToFind in distinctFeatures.Rows)
            {
              if(!TableContains(ds.Tables[featureRow["table_name"].ToString()], rowToFind))
              {
                ds.Tables[featureRow["table_name"].ToString()].ImportRow(rowToFind);
              }
            }
          }
          else
          {
            if(!ds.Tables.Contains(featureRow["table_name"].ToString()))
            {
              ds.Tables.Add(featureTable);
              ds.Tables[ds.Tables.Count - 1].TableName = featureRow["table_name"].ToString();
              featureState = new DataColumn("row_state", System.Type.GetType("System.Int32"));
              featureState.DefaultValue = 0;
              ds.Tables[ds.Tables.Count - 1].Columns.Add(featureState);
            }
          }
        }

        DateTime timeStart = DateTime.Now;
        // összeállítjuk a created feature-kat használattal.
        foreach(DataRow row in ds.Tables[featureRow["table_name"].ToString()].Rows)
        {
          string key = featureRow["id"].ToString() + "-" + row["id"].ToString();
          int i;
          if(!createdFeatures.TryGetValue(key, out i))
          {
            createdFeatures.Add(key, 0);
          }
        }
        dataAdapter.Dispose();
        WriteLog("LoadTracksToXML(GFEATURE: " + featureRow["table_name"].ToString() + "):\tend");
      }
      #endregion

      if(this.OnMessage != null) OnMessage(string.Format("60#{0}#{1}", this.c_progress, "Kapcsolatok"));
      this.c_progress++;
      WriteLog("LoadTracksToXML(adapter: GFEATURES_TRACKS)\t start");
      // Loads every GFEATURES_TRACKS row alive at TransId, regardless of track. The loop below
      // discards links to features that were not exported.
      commandText = @"SELECT * FROM [dbo].[GFEATURES_TRACKS] WHERE (([dbo].[GFEATURES_TRACKS].[created] <= '" + TransId.ToString() + "') AND (([dbo].[GFEATURES_TRACKS].[deleted] IS NULL) OR ([dbo].[GFEATURES_TRACKS].[deleted] > '" + TransId.ToString() + "')) )";
      dataAdapter = new SqlDataAdapter(commandText, connection);
      dataAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      dataAdapter.SelectCommand.CommandTimeout = 1000;
      commandBuilder = new SqlCommandBuilder(dataAdapter);
      dataAdapter.Fill(gFeaturesTracks);
      // The key is built as feature_table, a dash and feature_id, which matches the
      // createdFeatures keys because feature_table holds the GFEATURES id. Fill accepts changes by
      // default, so Delete only marks a row as deleted instead of removing it during the loop.
      // WriteXml outside DiffGram mode omits deleted rows. A NULL track_id is kept but not
      // collected.
      foreach(DataRow row in gFeaturesTracks.Rows)
      {
        //Looking for the created feature.
        string key = row["feature_table"].ToString() + "-" + row["feature_id"]?.ToString();
        int i;
        if(createdFeatures.TryGetValue(key, out i))
        {
          if(row["track_id"] != DBNull.Value && !linkedTracks.Contains((int)row["track_id"]))
          {
            linkedTracks.Add((int)row["track_id"]);
          }
        }
        else row.Delete();
      }
      dataAdapter.Dispose();
      WriteLog("LoadTracksToXML(adapter: GFEATURES_TRACKS)\t end");
      // The link table gets row_state 0 and szelveny 0.0 as defaults. vezetekpont has no default,
      // so it stays null.
      state = new DataColumn("row_state", System.Type.GetType("System.Int32"));
      state.DefaultValue = 0;
      gFeaturesTracks.Columns.Add(state);

      DataColumn szelveny = new DataColumn("szelveny", System.Type.GetType("System.Double"));
      szelveny.DefaultValue = 0d;
      gFeaturesTracks.Columns.Add(szelveny);

      DataColumn vezPont = new DataColumn("vezetekpont", System.Type.GetType("System.Int32"));
      gFeaturesTracks.Columns.Add(vezPont);

      // Added under the name given at creation, GFEATURES_TRACKS.
      ds.Tables.Add(gFeaturesTracks);

      if(this.OnMessage != null) OnMessage(string.Format("60#{0}#{1}", this.c_progress, "HIRK-Kapcsolatok"));
      this.c_progress++;
      WriteLog("LoadTracksToXML(adapter: GFEATURES_TAVKABEL)\t start");
      // Same load and prune as the track links, this time collecting track_id values into
      // linkedTavkabels.
      commandText = string.Format(
        @"SELECT *
        FROM [dbo].[GFEATURES_TAVKABEL]
        WHERE (([dbo].[GFEATURES_TAVKABEL].[created] <= '{0}')
        AND (([dbo].[GFEATURES_TAVKABEL].[deleted] IS NULL) OR ([dbo].[GFEATURES_TAVKABEL].[deleted] > '{0}')) )", TransId);
      dataAdapter = new SqlDataAdapter(commandText, connection);
      dataAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
      dataAdapter.SelectCommand.CommandTimeout = 1000;
      commandBuilder = new SqlCommandBuilder(dataAdapter);
      dataAdapter.Fill(gFeaturesTavkabel);
      foreach(DataRow row in gFeaturesTavkabel.Rows)
      {
        //Looking for the created feature.
        string key = row["feature_table"].ToString() + "-" + row["feature_id"]?.ToString();
        int i;
        if(createdFeatures.TryGetValue(key, out i))
        {
          if(row["track_id"] != DBNull.Value && !linkedTavkabels.Contains((int)row["track_id"]))
          {
            linkedTavkabels.Add((int)row["track_id"]);
          }
        }
        else row.Delete();
      }
      dataAdapter.Dispose();
      WriteLog("LoadTracksToXML(adapter: GFEATURES_TAVKABEL)\t end");
      state = new DataColumn("row_state", System.Type.GetType("System.Int32"));
      state.DefaultValue = 0;
      gFeaturesTavkabel.Columns.Add(state);

      szelveny = new DataColumn("szelveny", System.Type.GetType("System.Double"));
      szelveny.DefaultValue = 0d;
      gFeaturesTavkabel.Columns.Add(szelveny);

      vezPont = new DataColumn("vezetekpont", System.Type.GetType("System.Int32"));
      gFeaturesTavkabel.Columns.Add(vezPont);

      ds.Tables.Add(gFeaturesTavkabel);

      WriteLog("LoadTracksToXML(LinkedTracks)\t start");
      //Együtt kell másoljuk a kapcsolt nyomvonalakat is.
      #region HandleLinkedTracks

      foreach(int id in TrackIds)
      {
        linkedTracks.Remove(id); //In case it was a linked too.
      }

      foreach(int id in linkedTracks)
      {
        // Each linked track alive at TransId is appended to the existing TRACKS table with
        // row_state 4. Only the listed columns are selected, so any other TRACKS column stays
        // empty for these rows.
        string commandstr = @"SELECT [id] ,[nev] ,[hosszu_nev] ,[nevl_atmero_fk] ,[szall_kozeg_fk] ,[terv_nyomas_fk] ,[eng_nyomas_fk] ,[eng_erv] ,[uzem_ido] ,[megj], [created], [deleted], 4 as row_state FROM [dbo].[TRACKS] WHERE ([id] = '" + id.ToString() + "') AND (([created] <= '" + TransId.ToString() + "') AND (([deleted] IS NULL) OR ([deleted] > '" + TransId.ToString() + "')) )";
        SqlDataAdapter linkedTrackAdapter = new SqlDataAdapter(commandstr, connection);
        linkedTrackAdapter.SelectCommand.Transaction = SylelinConnection.transaction;
        linkedTrackAdapter.Fill(ds.Tables["TRACKS"]);
      }
      #endregion
      WriteLog("LoadTracksToXML(LinkedTracks)\t end");
      //Távkábelek is.
      #region HandleLinkedTavkabel
      foreach(int id in TavkabelIds)
      {
        // Removes selected cables from the linked list for the same reason as the track case.
        linkedTavkabels.Remove(id); //In case it was a linked too.
      }

      foreach(int id in linkedTavkabels)
      {
        // Linked cables use SELECT * and are appended to TAVKABEL with row_state 4.
        string commandstr = string.Format(
          @"SELECT *, 4 as row_state
          FROM [dbo].[TAVKABEL]
          WHERE [id] = '{0}'
          AND (([created] <= '{1}')
          AND (([deleted] IS NULL) OR ([deleted] > '{1}')) )", id, TransId);
        SqlDataAdapter adapter = new SqlDataAdapter(commandstr, connection);
        adapter.SelectCommand.Transaction = SylelinConnection.transaction;
        adapter.Fill(ds.Tables["TAVKABEL"]);
      }
      #endregion

      if(this.OnMessage != null) OnMessage(string.Format("60#{0}#{1}", this.c_progress, "Dokumentumok"));
      this.c_progress++;
      #region Documents
      WriteLog("LoadTracksToXML(adapter: DOCUMENTS)\t start");
      // The DataSet returned by GetDocsList is merged in. The following lines index DOCUMENTS and
      // DOCUMENTS_GFEATURES by name, so the merged result must contain both tables.
      ds.Merge(GetDocsList(TrackIds, ds, TransId));

      // _path is added with no default and stays null in the export.
      DataColumn pathColumn = new DataColumn("_path", System.Type.GetType("System.String"));
      ds.Tables["DOCUMENTS"].Columns.Add(pathColumn);

      state = new DataColumn("row_state", System.Type.GetType("System.Int32"));
      state.DefaultValue = 0;
      ds.Tables["DOCUMENTS"].Columns.Add(state);
      WriteLog("LoadTracksToXML(adapter: DOCUMENTS)\t end");

      WriteLog("LoadTracksToXML(adapter: DOCUMENTS_GFEATURES)\t start");
      state = new DataColumn("row_state", System.Type.GetType("System.Int32"));
      state.DefaultValue = 0;
      ds.Tables["DOCUMENTS_GFEATURES"].Columns.Add(state);
      WriteLog("LoadTracksToXML(adapter: DOCUMENTS_GFEATURES)\t end");
      #endregion

      // After the TransId filtering, the version columns are dropped from every table that has
      // both created and deleted. A table with only one of the two keeps it.
      foreach(DataTable dt in ds.Tables)
      {
        if(dt.Columns.Contains("created") && dt.Columns.Contains("deleted"))
        {
          dt.Columns.Remove("created");
          dt.Columns.Remove("deleted");
        }
      }


      //create a datatable to transfer connection string parameters
      DataTable sqlConnectionDT = new DataTable("_sqlconnection");
      sqlConnectionDT.Columns.Add(new DataColumn("kulcs", typeof(String)));
      sqlConnectionDT.Columns.Add(new DataColumn("ertek", typeof(String)));
      DataRow dr = sqlConnectionDT.NewRow();
      dr[0] = "database";
      // Any connection string segment containing "catalog", in any case, supplies its value as the
      // text after the first '='. For example, "Initial Catalog=Db1" gives "Db1". If no segment
      // matches, ertek stays DBNull.
      foreach(string cparam in connection.ConnectionString.Split(';'))
      {
        if(cparam.ToLower().Contains("catalog"))
        {
          dr[1] = cparam.Split('=')[1];
        }
      }
      sqlConnectionDT.Rows.Add(dr);
      ds.Tables.Add(sqlConnectionDT);
      WriteLog("LoadTracksToXML(Write xml file)\t start");
      if(this.OnMessage != null) OnMessage(string.Format("60#{0}#{1}", this.c_progress, "XML fájl írása"));
      this.c_progress++;
      // The schema is written together with the data, so a reader can rebuild the column types,
      // including the row_state, szelveny and _path columns added here.
      ds.WriteXml(XmlPath, XmlWriteMode.WriteSchema);
      ds.Dispose();
      WriteLog("LoadTracksToXML(Write xml file)\t end");
    }

    /// <summary>
    /// Reports whether any row of dataTable has the same integer id as rowToFind. It scans every
    /// row without stopping at the first match, so each call costs one full pass, and both id
    /// values must be non-null ints for the casts.
    /// </summary>
    private bool TableContains(DataTable dataTable, DataRow rowToFind)
    {
      bool contains = false;
      foreach(DataRow row in dataTable.Rows)
      {
        if((int)row["id"] == (int)rowToFind["id"])
        {
          contains = true;
        }
      }
      return contains;
    }
    #endregion
  }
}
