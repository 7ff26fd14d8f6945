/*
 * Checks the base-map and municipality lookups of SylelinConnection, each test on its own
 * TestDatabase. Maps builds a server folder of year folders and frame files, each file holding its
 * own relative path, records the folder in SETTINGS and fills TELEPULESEK and ALAPTERKEPEK_IBN to
 * match. Paths brings ';'-separated results to one form, and InHungarian runs a call under a
 * decimal-comma culture to check fractional coordinates. The last tests check which rows get
 * municipality names stored and that terrain length is read per database.
 */
extern alias lib;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using lib::SQLVb6Connection;
using Xunit;

public class BaseMapTests
{
    private const string SquareA = "POLYGON ((0 -50, 150 -50, 150 50, 0 50, 0 -50))";
    private const string SquareB = "POLYGON ((150 -50, 700 -50, 700 50, 150 50, 150 -50))";

    // base-map years 2023 and 2024 on the server folder, municipalities A (id 1) and B (id 2) of
    // 2024 and A (id 3) of 2023, one map file per frame
    private static string Maps(TestDatabase db)
    {
        string maps = Path.Combine(db.Folder, "maps");
        // The file text lets a test read a local copy and tell which source it came from.
        foreach (string file in new[] { "2024/A/a1.ibn", "2024/A/sub/a2.ibn", "2024/A/a_BC.ibn", "2024/B/b1.ibn", "2023/A/a_old.ibn", "frames/f1.ibn", "frames/f2.ibn" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(maps, file)));
            File.WriteAllText(Path.Combine(maps, file), file);
        }
        Directory.CreateDirectory(Path.Combine(maps, "archive"));
        db.Execute("INSERT INTO [dbo].[SETTINGS] ([id], [value]) VALUES ('ServerAlapterkepFolder', @p0)", maps);
        // The 2023 A polygon spans x 0..700, covering both 2024 squares, so any point of A or B in
        // 2024 lies in A of 2023.
        db.Execute(@"INSERT INTO [dbo].[TELEPULESEK] ([nev], [date], [geometry], [geomEnvelope]) VALUES
            ('A', 2024, geometry::STGeomFromText(@p0, 23700), geometry::STGeomFromText(@p0, 23700)),
            ('B', 2024, geometry::STGeomFromText(@p1, 23700), geometry::STGeomFromText(@p1, 23700)),
            ('A', 2023, geometry::STGeomFromText('POLYGON ((0 -50, 700 -50, 700 50, 0 50, 0 -50))', 23700), geometry::STGeomFromText('POLYGON ((0 -50, 700 -50, 700 50, 0 50, 0 -50))', 23700))",
            SquareA, SquareB);
        // Frame rows, one path with a leading backslash and one without, carry no municipality or
        // year; the last three rows tie folder names A and B to municipality ids 1 to 3 and their
        // years.
        db.Execute(@"INSERT INTO [dbo].[ALAPTERKEPEK_IBN] ([ibn_rel_path], [frame], [telepules_kod], [date]) VALUES
            ('\frames\f1.ibn', geometry::STGeomFromText('POLYGON ((0 0, 10 0, 10 10, 0 10, 0 0))', 0), NULL, NULL),
            ('frames\f2.ibn', geometry::STGeomFromText('POLYGON ((100 100, 110 100, 110 110, 100 110, 100 100))', 0), NULL, NULL),
            ('A', NULL, 1, 2024), ('B', NULL, 2, 2024), ('A', NULL, 3, 2023)");
        return maps;
    }

    private static string[] Paths(string list)
    {
        // Slashes are made uniform so results compare alike whichever separator the library joins
        // with, and empty entries, as from a trailing ';', are dropped.
        return list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Replace('\\', '/')).ToArray();
    }

    // a call made where numbers are written with a decimal comma
    private static T InHungarian<T>(Func<T> call)
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        // hu-HU formats 5.5 as 5,5; the tests expect the same results under it.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("hu-HU");
        try
        {
            return call();
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void GetAlapterkepEvekListsTheYearFolders()
    {
        using (var db = new TestDatabase())
        {
            Maps(db);
            Assert.Equal("2023;2024", db.Connect().GetAlapterkepEvek());
        }
    }

    [Fact]
    public void GetAlapterkepIbnPathsToRectCopiesTheMapsMeetingTheRectangle()
    {
        using (var db = new TestDatabase())
        {
            string maps = Maps(db);
            string local = Path.Combine(db.Folder, "local");
            Directory.CreateDirectory(local);

            // The rectangle from (5, 5) to (20, 20) meets f1's frame, 0..10 on both axes, but not
            // f2's, 100..110.
            string result = db.Connect().GetAlapterkepIbnPathsToRect(maps, local, 5, 5, 20, 20);

            Assert.Equal(new[] { local + "/f1.ibn" }, Paths(result));
            Assert.Equal("frames/f1.ibn", File.ReadAllText(Path.Combine(local, "f1.ibn")));
            Assert.False(File.Exists(Path.Combine(local, "f2.ibn")));

            // a newer local copy stays
            File.WriteAllText(Path.Combine(local, "f1.ibn"), "mine");
            db.Connect().GetAlapterkepIbnPathsToRect(maps, local, 5, 5, 20, 20);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(local, "f1.ibn")));

            // coordinates with fractions, where the decimal separator is a comma
            Assert.Equal(new[] { local + "/f1.ibn" }, Paths(InHungarian(() => db.Connect().GetAlapterkepIbnPathsToRect(maps, local, 5.5, 5.5, 20.5, 20.5))));
        }
    }

    [Fact]
    public void GetAndCopyAlapterkepIbnPathsCopiesTheMunicipalitiesMaps()
    {
        using (var db = new TestDatabase())
        {
            Maps(db);
            string local = Path.Combine(db.Folder, "local");
            SylelinConnection connection = db.Connect();

            // Year 0 asks for the newest year, here 2024; C has no folder under it.
            string newest = connection.GetAndCopyAlapterkepIbnPaths(0, "A;B;C", local);
            string older = connection.GetAndCopyAlapterkepIbnPaths(2023, "A", local);

            // The result is the ';' list of copied paths, then '#', then the names that had no
            // maps.
            string[] parts = newest.Split('#');
            Assert.Equal(new[] { local + "/2024/A/a1.ibn", local + "/2024/A/a2.ibn", local + "/2024/B/b1.ibn" }, Paths(parts[0]).OrderBy(p => p));
            Assert.Equal("C", parts[1]);
            Assert.True(File.Exists(Path.Combine(local, "2024", "A", "a2.ibn")));
            // a_BC.ibn sits beside a1.ibn yet is expected not to be copied, while a_old.ibn of
            // 2023 is.
            Assert.False(File.Exists(Path.Combine(local, "2024", "A", "a_BC.ibn")));
            Assert.Equal(new[] { local + "/2023/A/a_old.ibn" }, Paths(older.TrimEnd('#')));
            // 2019 has no year folder; the call is expected to throw, naming the year.
            Exception error = Assert.ThrowsAny<Exception>(() => connection.GetAndCopyAlapterkepIbnPaths(2019, "A", local));
            Assert.Equal("Nincs 2019. évi alaptérkép a szerveren.", error.Message);
        }
    }

    [Fact]
    public void GetTelepulesKonturGivesTheMunicipalityAtThePoint()
    {
        using (var db = new TestDatabase())
        {
            Maps(db);
            SylelinConnection connection = db.Connect();

            // (50, 0) lies in A's square, x 0..150; with year 0 the newest year, 2024, is used and
            // (200, 0) falls in B.
            Assert.Equal(new[] { "A", SquareA }, connection.GetTelepulesKontur(2024, 50, 0));
            Assert.Equal(new[] { "B", SquareB }, connection.GetTelepulesKontur(0, 200, 0));
            Assert.Equal(new[] { "", "" }, connection.GetTelepulesKontur(2024, 5000, 0));
            Assert.Equal(new[] { "A", SquareA }, InHungarian(() => connection.GetTelepulesKontur(2024, 50.5, 0.5)));
        }
    }

    [Fact]
    public void GetTelepulesNamesNameTheCrossedMunicipalitiesAndStoreTheNewestYears()
    {
        using (var db = new TestDatabase())
        {
            Maps(db);
            TrackData.Add(db);
            db.Execute("INSERT INTO [dbo].[TRACKS] ([id], [nev], [telepulesek], [created], [deleted]) VALUES (3, 'T3', 'closed', 0, 1)");
            db.Execute("INSERT INTO [dbo].[TAVKABEL] ([id], [nev], [telepulesek], [created], [deleted]) VALUES (7, 'K7', 'closed', 0, 1)");
            SylelinConnection connection = db.Connect();

            // track 3: s4 (in A) and s5 (in B), and s3 (in B) that no track holds; all in A of 2023
            Assert.Equal("A", connection.GetTelepulesNamesFromTrackId(2023, 3));
            // For 2023 the names come back but are not written; the live row keeps NULL.
            Assert.Equal(DBNull.Value, db.Scalar("SELECT [telepulesek] FROM [dbo].[TRACKS] WHERE [id] = 3 AND [deleted] IS NULL"));
            // Year 0 returns the names for 2024, as B;A rather than sorted, and stores them on the
            // live row only.
            Assert.Equal("B;A", connection.GetTelepulesNamesFromTrackId(0, 3));
            Assert.Equal("B;A", db.Scalar("SELECT [telepulesek] FROM [dbo].[TRACKS] WHERE [id] = 3 AND [deleted] IS NULL"));

            Assert.Equal("A", connection.GetTelepulesNamesFromTavkabelId(0, 7));
            Assert.Equal("A", db.Scalar("SELECT [telepulesek] FROM [dbo].[TAVKABEL] WHERE [id] = 7 AND [deleted] IS NULL"));
            Assert.Equal("closed", db.Scalar("SELECT [telepulesek] FROM [dbo].[TRACKS] WHERE [id] = 3 AND [deleted] = 1"));
            Assert.Equal("closed", db.Scalar("SELECT [telepulesek] FROM [dbo].[TAVKABEL] WHERE [id] = 7 AND [deleted] = 1"));
        }
    }

    [Fact]
    public void GetTerrainLengthSumsTheLiveSegmentsBySlope()
    {
        using (var db = new TestDatabase())
        {
            // Points carry NULL Z and an M value; the third line, closed by deleted = 2, must not
            // count.
            db.Execute(@"INSERT INTO [dbo].[SEGMENTS] ([geometry], [created], [deleted]) VALUES
                (geometry::STGeomFromText('LINESTRING (0 0 NULL 100, 100 0 NULL 110, 100 10 NULL 120)', 23700), 1, NULL),
                (geometry::STGeomFromText('LINESTRING (0 0 NULL 100, 10 0 NULL 105)', 23700), 1, NULL),
                (geometry::STGeomFromText('LINESTRING (0 0 NULL 100, 500 0 NULL 100)', 23700), 1, 2)");

            double[] lengths = db.Connect().GetTerrainLength();

            // The three entries sum to 120, the length in x and y of the two live lines (110 and
            // 10); the closed 500-long line adds nothing.
            Assert.Equal(new[] { 100.0, 10.0, 10.0 }, lengths);

            // a database of another name: its own segments
            File.Copy(Path.Combine(db.Folder, "TTR_TEST.db"), Path.Combine(db.Folder, "TTR_PROD.db"));
            db.Execute("DELETE FROM [dbo].[SEGMENTS]");
            var prod = new SylelinConnection();
            prod.Connect(db.ConnectionString.Replace("TTR_TEST", "TTR_PROD"), "alice");
            Assert.Equal(new[] { 100.0, 10.0, 10.0 }, prod.GetTerrainLength());
        }
    }
}
