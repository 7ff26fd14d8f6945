/*
 * Checks the check-in path of SylelinConnection: tracks 1 and 2 are exported to an MDB for alice,
 * rows are edited there through a Jet connection, and the merge back into SQL is read from the
 * database. A merge is expected to open transaction 4 and stamp versions with it, closing old rows
 * with deleted = 4 and writing successors with created = 4 under server ids. Refusal tests check
 * that an MDB naming another database, or none, throws with nothing written; the safety-zone test
 * checks that only zone rows and their links merge.
 */
extern alias lib;

using System;
using System.Data;
using System.IO;
using System.Linq;
using lib::SQLVb6Connection;
using Xunit;
using JetConnection = lib::ADODB.Connection;

public class CheckInTests
{
    // tracks 1 and 2 checked out by alice
    private static string Export(TestDatabase db)
    {
        string mdb = Path.Combine(db.Folder, "out.mdb");
        db.Connect().LoadTracksToMdb("1;2", "", mdb, true, "alice", "");
        return mdb;
    }

    // edits in the MDB, as the VB6 program makes them
    private static void Edit(string mdb, params string[] statements)
    {
        var connection = new JetConnection();
        connection.Open("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + mdb);
        foreach (string statement in statements)
        {
            object affected;
            connection.Execute(statement, out affected);
        }
        connection.Close();
    }

    private static int Count(TestDatabase db, string sql)
    {
        // Scalar returns object; converting lets Assert.Equal compare the count with an int.
        return Convert.ToInt32(db.Scalar(sql));
    }

    [Fact]
    public void MergeTracksToSqlWritesTheEditsAsNewVersions()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            // Links segment 1 also to track 3; the MDB edit below moves this link to track 2.
            db.Execute("INSERT INTO [dbo].[GFEATURES_TRACKS] ([feature_table], [feature_id], [track_id], [created]) VALUES (1, 1, 3, 1)");
            string mdb = Export(db);
            // row_state 3 marks a changed row, 2 an added row under a negative local id and 1 a
            // deleted row; local ids let new rows refer to each other, as link -2 does to track
            // -1.
            Edit(mdb,
                "UPDATE TRACKS SET megj = 'edited', row_state = 3 WHERE id = 1",
                "UPDATE SEGMENTS SET geometry = 'LINESTRING (0 0 NULL 100, 100 5 NULL 110)', row_state = 3 WHERE id = 1",
                "UPDATE GFEATURES_TRACKS SET track_id = 2, row_state = 3 WHERE feature_id = 1 AND track_id = 3",
                "INSERT INTO TRACKS (id, nev, row_state) VALUES (-1, 'T new', 2)",
                "UPDATE SEGMENTS SET row_state = 3 WHERE id = 3",
                "INSERT INTO GFEATURES_TRACKS (id, feature_table, feature_id, track_id, row_state) VALUES (-2, 1, 3, -1, 2)",
                "UPDATE SEGMENTS SET row_state = 1 WHERE id = 4",
                "INSERT INTO SEGMENTS (id, geometry, megj, row_state) VALUES (-1, 'LINESTRING (10 10, 20 20)', 'new', 2)",
                "INSERT INTO GFEATURES_TRACKS (id, feature_table, feature_id, track_id, row_state) VALUES (-1, 1, -1, 1, 2)",
                "INSERT INTO DOCUMENTS_GFEATURES (id, feature_table, feature_id, doc_id, row_state) VALUES (-1, 1, 2, 1, 2)");

            db.Connect().MergeTracksToSQL(mdb, "alice", "my edit");

            // Id 4 is the transaction this merge opens, whereas a refused merge leaves three.
            DataRow transaction = db.Query("SELECT * FROM [dbo].[TRANSACTIONS] WHERE [id] = 4").Rows[0];
            Assert.Equal("alice", transaction["created_by"]);
            Assert.Equal("my edit", transaction["note"]);
            // Track 1's old version is closed with deleted 4 and the edited one opened with
            // created 4.
            Assert.Equal(4, db.Scalar("SELECT [deleted] FROM [dbo].[TRACKS] WHERE [id] = 1 AND [megj] = 'current'"));
            Assert.Equal(4, db.Scalar("SELECT [created] FROM [dbo].[TRACKS] WHERE [id] = 1 AND [megj] = 'edited' AND [deleted] IS NULL"));

            // the moved segment: a new version under a new id, its links moved to it
            Assert.Equal(4, db.Scalar("SELECT [deleted] FROM [dbo].[SEGMENTS] WHERE [id] = 1"));
            // The moved segment keeps megj 's1' but not id 1, so its new version is looked up by
            // megj.
            int moved = Convert.ToInt32(db.Scalar("SELECT [id] FROM [dbo].[SEGMENTS] WHERE [megj] = 's1' AND [deleted] IS NULL"));
            Assert.Equal("LINESTRING (0 0 NULL 100, 100 5 NULL 110)", db.Scalar("SELECT [geometry].AsTextZM() FROM [dbo].[SEGMENTS] WHERE [id] = @p0", moved));
            // No link stays live on id 1; the new id carries tracks 1 and 2, the second as the MDB
            // edit moved it from track 3.
            Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM [dbo].[GFEATURES_TRACKS] WHERE [feature_id] = 1 AND [deleted] IS NULL"));
            Assert.Equal(new object[] { 1, 2 }, db.Query("SELECT [track_id] FROM [dbo].[GFEATURES_TRACKS] WHERE [feature_id] = @p0 AND [deleted] IS NULL ORDER BY [track_id]", moved).Rows.Cast<DataRow>().Select(r => r[0]));
            // A document link of the segment is expected to follow it to the new id.
            Assert.Equal(1, db.Scalar("SELECT [doc_id] FROM [dbo].[DOCUMENTS_GFEATURES] WHERE [feature_id] = @p0 AND [deleted] IS NULL", moved));

            // the deleted segment and its links closed
            Assert.Equal(4, db.Scalar("SELECT [deleted] FROM [dbo].[SEGMENTS] WHERE [id] = 4"));
            Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM [dbo].[GFEATURES_TRACKS] WHERE [feature_id] = 4 AND [deleted] IS NULL"));

            // the new segment under a server id, tied to track 1; the new document link
            int added = Convert.ToInt32(db.Scalar("SELECT [id] FROM [dbo].[SEGMENTS] WHERE [megj] = 'new'"));
            // The local id -1 is replaced by a server id.
            Assert.True(added > 5);
            // Its link, written in the MDB with feature_id -1, is stored with the server id and
            // created 4.
            Assert.Equal(1, db.Scalar("SELECT [track_id] FROM [dbo].[GFEATURES_TRACKS] WHERE [feature_id] = @p0 AND [created] = 4", added));
            Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM [dbo].[DOCUMENTS_GFEATURES] WHERE [feature_id] = 2 AND [doc_id] = 1 AND [created] = 4"));

            // an unchanged segment's new link to the new track takes the track's server id
            Assert.Equal(4, db.Scalar("SELECT [id] FROM [dbo].[TRACKS] WHERE [nev] = 'T new'"));
            Assert.Equal(4, db.Scalar("SELECT [track_id] FROM [dbo].[GFEATURES_TRACKS] WHERE [feature_id] = 3 AND [created] = 4"));
            // Segment 3 was flagged changed with no field edited, and keeps its version.
            Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM [dbo].[SEGMENTS] WHERE [id] = 3 AND [deleted] IS NOT NULL"));

            DataTable locks = db.Query("SELECT [lockstate_kod] FROM [dbo].[TRACK_LOCK]");
            Assert.All(locks.Rows.Cast<DataRow>(), r => Assert.Equal((int)LockStates.UserUpload, r["lockstate_kod"]));
            // No out.xml is left beside the MDB after the merge.
            Assert.False(File.Exists(Path.Combine(db.Folder, "out.xml")));
        }
    }

    [Fact]
    public void MergeTracksToSqlWithoutEditsChangesNoFeature()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            string mdb = Export(db);
            DataTable before = db.Query("SELECT * FROM [dbo].[SEGMENTS]");

            db.Connect().MergeTracksToSQL(mdb, "alice", "nothing");

            DataTable after = db.Query("SELECT * FROM [dbo].[SEGMENTS]");
            // With no row_state set in the MDB, no segment version is added or closed and no link
            // is closed.
            Assert.Equal(before.Rows.Count, after.Rows.Count);
            Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM [dbo].[SEGMENTS] WHERE [deleted] IS NOT NULL"));
            Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM [dbo].[GFEATURES_TRACKS] WHERE [deleted] IS NOT NULL"));
            // No lock stays at 0, so the locks change even when no feature did.
            Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM [dbo].[TRACK_LOCK] WHERE [lockstate_kod] = 0"));
        }
    }

    [Fact]
    public void MergeTracksToSqlRefusesAnMdbOfAnotherDatabase()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            string mdb = Export(db);
            // In _sqlconnection, the row with kulcs 'database' names the SQL database the MDB was
            // exported from.
            Edit(mdb, "UPDATE TRACKS SET megj = 'edited', row_state = 3 WHERE id = 1",
                "UPDATE [_sqlconnection] SET ertek = 'OTHER_DB' WHERE kulcs = 'database'");

            Exception error = Assert.ThrowsAny<Exception>(() => db.Connect().MergeTracksToSQL(mdb, "alice", "wrong"));

            Assert.Contains("Hiba történt! A feltöltendő adat a [OTHER_DB] adatbázisból származik", error.Message);
            // Three transactions, both locks still at 0 and no edited track: the refused merge
            // writes nothing.
            Assert.Equal(3, Count(db, "SELECT COUNT(*) FROM [dbo].[TRANSACTIONS]"));
            Assert.Equal(2, Count(db, "SELECT COUNT(*) FROM [dbo].[TRACK_LOCK] WHERE [lockstate_kod] = 0"));
            Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM [dbo].[TRACKS] WHERE [megj] = 'edited'"));
        }
    }

    [Fact]
    public void MergeTracksToSqlRefusesAnMdbWithoutItsDatabaseName()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            string mdb = Export(db);
            // With the table gone the MDB no longer says which database it came from.
            Edit(mdb, "DROP TABLE [_sqlconnection]");

            Exception error = Assert.ThrowsAny<Exception>(() => db.Connect().MergeTracksToSQL(mdb, "alice", "no name"));

            Assert.Contains("nem tartalmaz '_sqlconnection' táblát", error.Message);
            // No transaction is added here either.
            Assert.Equal(3, Count(db, "SELECT COUNT(*) FROM [dbo].[TRANSACTIONS]"));
        }
    }

    [Fact]
    public void UploadSafetyZoneToSqlMergesOnlyTheSafetyZones()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            // Safety zone 1, linked to track 1 through feature_table 2009, the code the zone links
            // in the MDB use too.
            db.Execute("INSERT INTO [dbo].[SEGMENTS_BIZTONSAGI_OVEZET] ([geometry], [megj], [created]) VALUES (geometry::STGeomFromText('POLYGON ((0 -5, 100 -5, 100 5, 0 5, 0 -5))', 23700), 'zone', 1)");
            db.Execute("INSERT INTO [dbo].[GFEATURES_TRACKS] ([feature_table], [feature_id], [track_id], [created]) VALUES (2009, 1, 1, 1)");
            string mdb = Export(db);
            // Beside the zone edits, a zone with NULL geometry and a SEGMENTS edit that this
            // upload is expected to ignore.
            Edit(mdb,
                "UPDATE SEGMENTS_BIZTONSAGI_OVEZET SET megj = 'zone edited', row_state = 3 WHERE id = 1",
                "INSERT INTO SEGMENTS_BIZTONSAGI_OVEZET (id, geometry, megj, row_state) VALUES (-1, 'POLYGON ((0 0, 1 0, 1 1, 0 0))', 'zone new', 2)",
                "INSERT INTO GFEATURES_TRACKS (id, feature_table, feature_id, track_id, row_state) VALUES (-1, 2009, -1, 2, 2)",
                "INSERT INTO SEGMENTS_BIZTONSAGI_OVEZET (id, geometry, megj, row_state) VALUES (-2, NULL, 'zone without shape', 2)",
                "UPDATE SEGMENTS SET megj = 'not merged', row_state = 3 WHERE id = 2");

            // The note given is a prefix; the stored note adds a fixed text after it.
            db.Connect().UploadSafetyZoneToSQL(mdb, "alice", "zones: ");

            Assert.Equal("zones: Biztonsági övezetek feltöltése", db.Scalar("SELECT [note] FROM [dbo].[TRANSACTIONS] WHERE [id] = 4"));
            Assert.Equal(4, db.Scalar("SELECT [deleted] FROM [dbo].[SEGMENTS_BIZTONSAGI_OVEZET] WHERE [id] = 1"));
            int edited = Convert.ToInt32(db.Scalar("SELECT [id] FROM [dbo].[SEGMENTS_BIZTONSAGI_OVEZET] WHERE [megj] = 'zone edited' AND [created] = 4"));
            // The edited zone's new version keeps its link to track 1, and the added zone's link
            // to track 2 takes its server id.
            Assert.Equal(1, db.Scalar("SELECT [track_id] FROM [dbo].[GFEATURES_TRACKS] WHERE [feature_table] = 2009 AND [feature_id] = @p0", edited));
            int added = Convert.ToInt32(db.Scalar("SELECT [id] FROM [dbo].[SEGMENTS_BIZTONSAGI_OVEZET] WHERE [megj] = 'zone new' AND [created] = 4"));
            Assert.Equal(2, db.Scalar("SELECT [track_id] FROM [dbo].[GFEATURES_TRACKS] WHERE [feature_table] = 2009 AND [feature_id] = @p0", added));
            Assert.Equal(0, Count(db, "SELECT COUNT(*) FROM [dbo].[SEGMENTS] WHERE [megj] = 'not merged'"));
            // A NULL geometry in the MDB stays NULL on the server.
            Assert.Equal(DBNull.Value, db.Scalar("SELECT [geometry] FROM [dbo].[SEGMENTS_BIZTONSAGI_OVEZET] WHERE [megj] = 'zone without shape'"));

            // the same upload again: zone 1 is closed already, so nothing is written
            Assert.ThrowsAny<Exception>(() => db.Connect().UploadSafetyZoneToSQL(mdb, "alice", "again: "));
            // The failed second run leaves zone 1 as the first run closed it and adds no second
            // edited version.
            Assert.Equal(4, db.Scalar("SELECT [deleted] FROM [dbo].[SEGMENTS_BIZTONSAGI_OVEZET] WHERE [id] = 1"));
            Assert.Equal(1, Count(db, "SELECT COUNT(*) FROM [dbo].[SEGMENTS_BIZTONSAGI_OVEZET] WHERE [megj] = 'zone edited'"));
        }
    }

    [Fact]
    public void AMergedSegmentIsFoundInItsMunicipality()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            // A 2024 year folder and one municipality, A, covering 1000..2000 on both axes.
            Directory.CreateDirectory(Path.Combine(db.Folder, "maps", "2024"));
            db.Execute("INSERT INTO [dbo].[SETTINGS] ([id], [value]) VALUES ('ServerAlapterkepFolder', @p0)", Path.Combine(db.Folder, "maps"));
            db.Execute(@"INSERT INTO [dbo].[TELEPULESEK] ([nev], [date], [geometry], [geomEnvelope]) VALUES ('A', 2024,
                geometry::STGeomFromText('POLYGON ((1000 1000, 2000 1000, 2000 2000, 1000 2000, 1000 1000))', 23700),
                geometry::STGeomFromText('POLYGON ((1000 1000, 2000 1000, 2000 2000, 1000 2000, 1000 1000))', 23700))");
            string mdb = Export(db);
            // The new segment runs from x 900 to 1500 at y 1500, crossing into A, and is linked to
            // track 1.
            Edit(mdb, "INSERT INTO SEGMENTS (id, geometry, megj, row_state) VALUES (-1, 'LINESTRING (900 1500, 1500 1500)', 'across A', 2)",
                "INSERT INTO GFEATURES_TRACKS (id, feature_table, feature_id, track_id, row_state) VALUES (-1, 1, -1, 1, 2)");
            SylelinConnection connection = db.Connect();
            connection.MergeTracksToSQL(mdb, "alice", "across");

            // Year 0 names A for track 1, so the lookup finds the segment the merge wrote.
            Assert.Equal("A", connection.GetTelepulesNamesFromTrackId(0, 1));
        }
    }
}
