extern alias lib;

using System;
using System.Data;
using System.IO;
using lib::SQLVb6Connection;

/// <summary>
/// Rows for the check-out and check-in tests: tracks 1 and 2 (each with an older, deleted
/// version), a third track linked through a shared segment, segments linked to the tracks and to
/// no track, tavkabel 7 with a HIRKSEGMENTS feature, and a document linked to segment 1.
/// Transactions 1 (2020), 2 (2021) and 3 (2022) are in the past.
/// </summary>
public static class TrackData
{
    public static void Add(TestDatabase db)
    {
        db.Execute(@"INSERT INTO [dbo].[TRANSACTIONS] ([created_by], [note], [trans_date]) VALUES
            ('admin', 'first', '2020-01-01 10:00:00.000'), ('admin', 'second', '2021-06-01 10:00:00.000'), ('admin', 'third', '2022-01-01 10:00:00.000')");
        db.Execute("INSERT INTO [dbo].[NYOMAS_KOD] ([kod], [nev]) VALUES (1, '4 bar'), (2, '16 bar')");
        db.Execute(@"INSERT INTO [dbo].[TRACKS] ([id], [nev], [megj], [terv_nyomas_fk], [created], [deleted]) VALUES
            (1, 'T1', 'old', 1, 1, 2), (1, 'T1', 'current', 2, 2, NULL),
            (2, 'T2', 'two old', 1, 1, 3), (2, 'T2', 'two', 1, 3, NULL),
            (3, 'T3', 'linked', 1, 1, NULL)");
        db.Execute("INSERT INTO [dbo].[TAVKABEL] ([id], [nev], [created]) VALUES (7, 'K7', 1)");
        db.Execute(@"INSERT INTO [dbo].[SEGMENTS] ([geometry], [megj], [created]) VALUES
            (geometry::STGeomFromText('LINESTRING (0 0 NULL 100, 100 0 NULL 110)', 23700), 's1', 1),
            (geometry::STGeomFromText('LINESTRING (100 0, 200 0)', 23700), 's2', 1),
            (geometry::STGeomFromText('LINESTRING (300 0, 400 0)', 23700), 's3 free', 1),
            (geometry::STGeomFromText('LINESTRING (0 0, 0 100)', 23700), 's4 shared', 1),
            (geometry::STGeomFromText('LINESTRING (500 0, 600 0)', 23700), 's5 of T3', 1)");
        db.Execute(@"INSERT INTO [dbo].[GFEATURES_TRACKS] ([feature_table], [feature_id], [track_id], [created]) VALUES
            (1, 1, 1, 1), (1, 2, 2, 1), (1, 3, NULL, 1), (1, 4, 1, 1), (1, 4, 3, 1), (1, 5, 3, 1)");
        db.Execute("INSERT INTO [dbo].[HIRKSEGMENTS] ([geometry], [megj], [created]) VALUES (geometry::STGeomFromText('LINESTRING (0 0, 50 50)', 23700), 'h1', 1)");
        db.Execute("INSERT INTO [dbo].[GFEATURES_TAVKABEL] ([feature_table], [feature_id], [track_id], [created]) VALUES (1065, 1, 7, 1)");
        db.Execute("INSERT INTO [dbo].[DOCUMENTS] ([doc_name], [document], [hash], [doctype_kod], [created]) VALUES ('a.txt', @p0, @p1, 1, 1)",
            new byte[] { 97, 98, 99 }, new byte[16]);
        db.Execute("INSERT INTO [dbo].[DOCUMENTS_GFEATURES] ([feature_table], [feature_id], [doc_id], [created]) VALUES (1, 1, 1, 1)");
    }

    // an MDB's tables and rows, as the check-in methods read it
    public static DataSet ReadMdb(string mdbPath)
    {
        string xmlPath = Path.ChangeExtension(mdbPath, ".read.xml");
        WriteXmlFromMdb.Write(mdbPath, xmlPath);
        var ds = new DataSet();
        ds.ReadXml(xmlPath);
        File.Delete(xmlPath);
        return ds;
    }

    public static string TemplatePath(string name)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TTR", "Schema", name);
    }
}
