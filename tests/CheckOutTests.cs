/*
 * Checks the check-out side of SylelinConnection against a database filled by TrackData. Each test
 * calls one export method, reads the MDB back through TrackData.ReadMdb and queries the lock
 * tables directly with the TestDatabase helpers. Tests that check progress subscribe a list
 * through Listen before the call, because messages raised earlier are not captured. The expected
 * ids follow TrackData's rows: segment 4 is shared by tracks 1 and 3, and segment 3 belongs to no
 * track.
 */
extern alias lib;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using lib::SQLVb6Connection;
using Xunit;

public class CheckOutTests
{
    /// <summary>
    /// Hooks the list's Add onto OnMessage and returns that same list, which keeps filling for as
    /// long as the connection raises messages.
    /// </summary>
    private static List<string> Listen(SylelinConnection connection)
    {
        var messages = new List<string>();
        connection.OnMessage += messages.Add;
        return messages;
    }

    private static int[] Ids(DataTable table)
    {
        // Sorting the ids keeps the assertions independent of the row order in the MDB; an id not
        // boxed as int makes the cast throw.
        return table.Rows.Cast<DataRow>().Select(r => (int)r["id"]).OrderBy(id => id).ToArray();
    }

    [Fact]
    public void LoadTracksToMdbExportsAndLocksTheTracks()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            SylelinConnection connection = db.Connect();
            List<string> messages = Listen(connection);
            string mdb = Path.Combine(db.Folder, "out.mdb");

            // Tracks are passed as a semicolon list, the empty second argument asks for no
            // tavkabel, and true asks for locks under the given user.
            connection.LoadTracksToMdb("1;2", "", mdb, true, "alice", "");

            DataSet ds = TrackData.ReadMdb(mdb);
            foreach (string table in new[] { "GFEATURES", "GFEATURES_LINE_LAYER", "GFEATURES_SID", "RELATIONS", "NameKey", "FieldDictionary",
                                             "NON_NULLABLE_COLUMNS", "NYOMAS_KOD", "DOCTYPE_KOD", "HIRKSEGMENTS", "GFEATURES_TAVKABEL" })
                Assert.True(ds.Tables.Contains(table), table);

            DataTable tracks = ds.Tables["TRACKS"];
            // Track 3 was not requested but comes along because it shares segment 4 with track 1;
            // its row_state 4 sets it apart from the requested tracks, which carry 0.
            Assert.Equal(new[] { 1, 2, 3 }, Ids(tracks));
            // Track 1 has two versions, and with no date given the one whose deleted column is
            // NULL is exported, so its note is the current one.
            Assert.Equal("current", tracks.Select("id = 1")[0]["megj"]);
            Assert.Equal(0, tracks.Select("id = 2")[0]["row_state"]);
            Assert.Equal(4, tracks.Select("id = 3")[0]["row_state"]);

            // Segments 1, 2 and 4 belong to the requested tracks and 3 belongs to no track, while
            // segment 5, linked only to track 3, is left out.
            Assert.Equal(new[] { 1, 2, 3, 4 }, Ids(ds.Tables["SEGMENTS"]));
            // The M values 100 and 110 survive in the text, with NULL standing where the line has
            // no Z.
            Assert.Equal("LINESTRING (0 0 NULL 100, 100 0 NULL 110)", ds.Tables["SEGMENTS"].Select("id = 1")[0]["geometry"]);
            // The first five link rows are exported; the sixth, which joins segment 5 to track 3,
            // is the one left out.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids(ds.Tables["GFEATURES_TRACKS"]));
            // The single document comes along because it is linked to segment 1.
            Assert.Equal(new[] { 1 }, Ids(ds.Tables["DOCUMENTS"]));
            Assert.Equal(new[] { 1 }, Ids(ds.Tables["DOCUMENTS_GFEATURES"]));
            Assert.Equal("TTR_TEST", ds.Tables["_sqlconnection"].Select("kulcs = 'database'")[0]["ertek"]);

            // Only the two requested tracks get locks, both open with state 0 and held by the
            // calling user; track 3 stays unlocked.
            DataTable locks = db.Query("SELECT [track_id], [user_name] FROM [dbo].[TRACK_LOCK] WHERE [lockstate_kod] = 0 ORDER BY [track_id]");
            Assert.Equal(new object[] { 1, 2 }, locks.Rows.Cast<DataRow>().Select(r => r["track_id"]).ToArray());
            Assert.All(locks.Rows.Cast<DataRow>(), r => Assert.Equal("alice", r["user_name"]));
            // No XML with the MDB's base name may be left beside it once the call returns.
            Assert.False(File.Exists(Path.Combine(db.Folder, "out.xml")));

            // Progress messages have the form 60#step#text, and the steps must start at 1 and rise
            // by one with no gap, so a skipped number fails the test.
            List<string> steps = messages.Where(m => m.StartsWith("60#")).ToList();
            Assert.Equal("60#1#Kezdés", steps.First());
            Assert.EndsWith("#XML törlése", steps.Last());
            Assert.Equal(Enumerable.Range(1, steps.Count).ToArray(), steps.Select(m => int.Parse(m.Split('#')[1])).ToArray());
        }
    }

    [Fact]
    public void LoadTracksToMdbWithoutLockGivesTheTracksAsOfTheDate()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            string mdb = Path.Combine(db.Folder, "old.mdb");

            // With locking off and a date given, each track is exported as it stood then: the date
            // falls between transactions 1 and 2, so the live version of track 1 is the one they
            // created and deleted, whose note is old.
            db.Connect("bob").LoadTracksToMdb("1", "", mdb, false, "bob", "2020-06-01");

            DataTable tracks = TrackData.ReadMdb(mdb).Tables["TRACKS"];
            Assert.Equal("old", tracks.Select("id = 1")[0]["megj"]);
            // Locking was off, so the lock table stays empty.
            Assert.Equal(0, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM [dbo].[TRACK_LOCK]")));
        }
    }

    [Fact]
    public void LoadTracksToMdbExportsAndLocksATavkabel()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            string mdb = Path.Combine(db.Folder, "cable.mdb");

            // An empty track list with tavkabel 7 exports only the cable and its features.
            db.Connect().LoadTracksToMdb("", "7", mdb, true, "alice", "");

            DataSet ds = TrackData.ReadMdb(mdb);
            Assert.Equal(new[] { 7 }, Ids(ds.Tables["TAVKABEL"]));
            // The HIRKSEGMENTS row reaches the MDB through its GFEATURES_TAVKABEL link to cable 7.
            Assert.Equal("LINESTRING (0 0, 50 50)", ds.Tables["HIRKSEGMENTS"].Rows[0]["geometry"]);
            Assert.Equal("alice", db.Scalar("SELECT [user_name] FROM [dbo].[TAVKABEL_LOCK] WHERE [tavkabel_id] = 7 AND [lockstate_kod] = 0"));

            // A second check-out of the same cable by another user must fail while the first lock
            // is open, and the message names the cable id.
            Exception error = Assert.ThrowsAny<Exception>(() => db.Connect("bob").LoadTracksToMdb("", "7", mdb, true, "bob", ""));
            Assert.Contains("Szerkesztésre zárolt távkábel! Id: 7", error.Message);
        }
    }

    [Fact]
    public void LoadTracksToMdbRefusesATrackThatAnotherUserHolds()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            db.Execute("INSERT INTO [dbo].[TRACK_LOCK] ([track_id], [user_name]) VALUES (2, 'bob')");
            string mdb = Path.Combine(db.Folder, "out.mdb");

            // One held track among the two rejects the whole call: no lock is written for track 1
            // and no MDB is made, so the check has to come before any lock or export.
            Exception error = Assert.ThrowsAny<Exception>(() => db.Connect().LoadTracksToMdb("1;2", "", mdb, true, "alice", ""));

            Assert.Contains("Szerkesztésre zárolt nyomvonal! Id: 2", error.Message);
            Assert.Equal(0, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM [dbo].[TRACK_LOCK] WHERE [user_name] = 'alice'")));
            Assert.False(File.Exists(mdb));
        }
    }

    [Fact]
    public void LoadTrackTableToMdbExportsTracksCablesAndTheirTransactions()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            SylelinConnection connection = db.Connect();
            List<string> messages = Listen(connection);
            string mdb = Path.Combine(db.Folder, "tracks.mdb");

            // Exports every track and cable rather than a chosen list, into tables with the _mod
            // suffix.
            connection.LoadTrackTableToMdb(mdb);

            DataSet ds = TrackData.ReadMdb(mdb);
            Assert.Equal(new[] { 1, 2, 3 }, Ids(ds.Tables["TRACKS_mod"]));
            // TrackData inserts five TRACKS rows, old versions included, and five rows are
            // expected here.
            Assert.Equal(5, ds.Tables["TRACKS_TRANSACTIONS"].Rows.Count);
            Assert.Equal(new[] { 7 }, Ids(ds.Tables["TAVKABEL_mod"]));
            Assert.Single(ds.Tables["TAVKABEL_TRANSACTIONS"].Rows);
            // All six link rows are exported here, including the one with no track and the one for
            // track 3's own segment.
            Assert.Equal(6, ds.Tables["GFEATURES_TRACKS"].Rows.Count);
            Assert.Single(ds.Tables["GFEATURES_TAVKABEL"].Rows);
            // Exactly four progress messages are expected, in this order, numbered 1 to 4 behind
            // the 4# prefix.
            Assert.Equal(new[] { "4#1#Kezdés", "4#2#Letöltés", "4#3#Írás", "4#4#Befejezés" }, messages);
            // The call leaves its template in the TTR\Schema folder under the user's documents.
            Assert.True(File.Exists(TrackData.TemplatePath("ttr_tracks_temp.mdb")));
        }
    }

    [Fact]
    public void LoadUnconnectedCopiesTheXmlBesideTheMdbIntoIt()
    {
        using (var db = new TestDatabase())
        {
            var points = new DataSet();
            DataTable table = points.Tables.Add("PONTOK");
            table.Columns.Add("id", typeof(int));
            table.Columns.Add("nev", typeof(string));
            table.Rows.Add(1, "p1");
            table.Rows.Add(2, "p2");
            string mdb = Path.Combine(db.Folder, "points.mdb");
            // Writing the schema along with the data makes the id column read back as int, which
            // Ids casts to.
            points.WriteXml(Path.Combine(db.Folder, "points.xml"), XmlWriteMode.WriteSchema);

            // LoadUnconnected takes the XML with the same base name beside the given MDB, copies
            // its tables in and deletes the XML.
            db.Connect().LoadUnconnected(mdb);

            Assert.Equal(new[] { 1, 2 }, Ids(TrackData.ReadMdb(mdb).Tables["PONTOK"]));
            Assert.False(File.Exists(Path.Combine(db.Folder, "points.xml")));
        }
    }

    [Fact]
    public void LoadDataServiceDataToMdbExportsEveryLiveFeatureTwice()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            string mdb = Path.Combine(db.Folder, "service.mdb");

            // The second run writes into an MDB already left by the first, and both runs must give
            // the same content.
            for (int run = 0; run < 2; run++)
            {
                db.Connect().LoadDataServiceDataToMdb(mdb);

                DataSet ds = TrackData.ReadMdb(mdb);
                Assert.True(ds.Tables.Contains("RELATIONS") && ds.Tables.Contains("NYOMAS_KOD"));
                Assert.Equal(new[] { 1, 2, 3 }, Ids(ds.Tables["TRACKS"]));
                Assert.Equal(0, ds.Tables["TRACKS"].Rows[0]["row_state"]);
                DataRow segment = ds.Tables["SEGMENTS"].Select("id = 1")[0];
                Assert.Equal("LINESTRING (0 0 NULL 100, 100 0 NULL 110)", segment["geometry"]);
                // Segment 1 runs from (0 0) to (100 0), so its 2D length is 100; the M values do
                // not count.
                Assert.Equal(100.0, segment["2dLength"]);
                // All five segments are exported here, including the one with no track.
                Assert.Equal(5, ds.Tables["SEGMENTS"].Rows.Count);
                DataRow link = ds.Tables["GFEATURES_TRACKS"].Rows[0];
                Assert.Equal(0, link["row_state"]);
                Assert.Equal(0.0, link["szelveny"]);
                Assert.True(link.Table.Columns.Contains("vezetekpont"));
            }
        }
    }

    [Fact]
    public void TheMdbTemplateIsReusedUntilATableChanges()
    {
        using (var db = new TestDatabase())
        {
            TrackData.Add(db);
            SylelinConnection connection = db.Connect();
            string template = TrackData.TemplatePath("ttr_tmp.mdb");
            // The first export leaves the template file in place, so its write time can be set
            // below.
            connection.LoadTracksToMdb("1", "", Path.Combine(db.Folder, "a.mdb"), false, "bob", "");

            // made after every table's change: reused
            DateTime made = DateTime.Today.AddDays(1);
            File.SetLastWriteTime(template, made);
            connection.LoadTracksToMdb("1", "", Path.Combine(db.Folder, "b.mdb"), false, "bob", "");
            // An unchanged write time shows that the template was not rebuilt.
            Assert.Equal(made, File.GetLastWriteTime(template));

            // made before a table changed: rebuilt with the new column
            File.SetLastWriteTime(template, DateTime.Today.AddDays(-1));
            // Changing SEGMENTS after the template's write time forces a rebuild on the next
            // export.
            db.Execute("ALTER TABLE [dbo].[SEGMENTS] ADD [anyag] nvarchar(50) NULL");
            connection.LoadTracksToMdb("1", "", Path.Combine(db.Folder, "c.mdb"), false, "bob", "");
            Assert.True(File.GetLastWriteTime(template) >= DateTime.Today);
            // The rebuilt template carries the new column into the exported SEGMENTS table.
            Assert.True(TrackData.ReadMdb(Path.Combine(db.Folder, "c.mdb")).Tables["SEGMENTS"].Columns.Contains("anyag"));
        }
    }
}
