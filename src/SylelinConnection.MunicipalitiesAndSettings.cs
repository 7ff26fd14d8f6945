/*
 * Finds which TELEPULESEK rows of a chosen year a track or a TAVKABEL row touches, and keeps the
 * joined "nev" list on that row. The public lookups load the year's TELEPULESEK rows and read live
 * segment geometries through GetSegments or GetHirkSegments. They test each segment against each
 * row's envelope and then its full geometry, and join the distinct names with ';'. Changed lists
 * are written back for the newest year only. The other members read settings, year folders,
 * NameKey rows and a new TRANSACTIONS identity, all through the shared connection, and some
 * through the shared transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.EnterpriseServices;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Microsoft.SqlServer.Types;
using System.Security.Cryptography;
using ADOX;
using ADODB;
using System.DirectoryServices.AccountManagement;

namespace SQLVb6Connection
{
    public partial class SylelinConnection : ServicedComponent, ISqlVb6Connection
    {

        #region STOREDPROCEDURES

        /// <summary>
        /// Returns the names in first-found order, so rows named A and then B give "A;B", and no
        /// hits give "". A Year of 0 means the largest numeric year folder.
        /// </summary>
        public string GetTelepulesNamesFromTrackId(int Year, int TrackId)
        {
            if (Year == 0)
            {
                // Max throws InvalidOperationException when no subfolder name parses as an int.
                Year = GetAlapterkepYears().Max();
            }
            string TelepulesNames = "";
            List<string> TelepulesList = new List<string>();
            // Year is an int, so formatting it into the SQL text can only insert digits.
            string sqlstr = string.Format(@"SELECT *
                              FROM [dbo].[TELEPULESEK]
                              WHERE [date] = {0}", Year);
            SqlDataAdapter da = new SqlDataAdapter(sqlstr, connection);
            SqlCommandBuilder cb = new SqlCommandBuilder(da);
            
            DataTable telepulesek = new DataTable("SELECTED_telepulesek");
            da.Fill(telepulesek);

            sqlstr = string.Format(@"SELECT *
                              FROM [dbo].[TRACKS]
                              WHERE [id] = {0} AND [deleted] IS NULL", TrackId);
            // da is reassigned here, so the Update further down goes through this TRACKS adapter,
            // using the UPDATE command the builder on the next line generates from its SELECT.
            da = new SqlDataAdapter(sqlstr, connection);
            cb = new SqlCommandBuilder(da);
            
            DataTable track = new DataTable("tracks");
            da.Fill(track);

            // Segments are read at the current transaction id, while the TELEPULESEK rows come
            // from the requested year.
            DataTable Segments = GetSegments(TrackId);
            foreach (DataRow segment in Segments.Rows)
            {
                SqlGeometry SegmentGeom = (SqlGeometry)segment["geom"];
                foreach (DataRow telep in telepulesek.Rows)
                {
                    SqlGeometry TelepGeomEnv = (SqlGeometry)telep["geomEnvelope"];
                    SqlGeometry TelepGeom = (SqlGeometry)telep["geometry"];
                    // The envelope test is a first filter, and only rows whose envelope is touched
                    // get the full-geometry test. A pass on any of the three predicates counts as
                    // touching.
                    if (SegmentGeom.STOverlaps(TelepGeomEnv) || SegmentGeom.STContains(TelepGeomEnv) || SegmentGeom.STIntersects(TelepGeomEnv))
                    {
                        // The Contains check lists each name once. This holds when several
                        // segments hit the same row, and when two rows share a "nev".
                        if (!TelepulesList.Contains((string)telep["nev"]) && (SegmentGeom.STOverlaps(TelepGeom) || SegmentGeom.STContains(TelepGeom) || SegmentGeom.STIntersects(TelepGeom)))
                        {
                            TelepulesList.Add((string)telep["nev"]);
                        }
                    }
                }
            }
            foreach (string s in TelepulesList)
            {
                TelepulesNames = TelepulesNames + s + ";";
            }
            // Removes the separator left after the last name, so "A;B;" becomes "A;B".
            TelepulesNames = TelepulesNames.TrimEnd(';');
            // Rows[0] throws if no track has this id. The stored value is rewritten only when it
            // differs from the new list and the newest year was queried, so older-year queries
            // never change the row.
            if (track.Rows[0]["telepulesek"].ToString() != TelepulesNames
                && Year == GetAlapterkepYears().Max())
            {
                track.Rows[0]["telepulesek"] = TelepulesNames;
                da.Update(track);
            }
            
            WriteLog("GetTelepulesNamesFromTrackId2: " + TrackId.ToString() + " <<<");
            return TelepulesNames;
        }

        /// <summary>
        /// Works like the track version, but uses TAVKABEL and its HIRKSEGMENTS geometries.
        /// </summary>
        public string GetTelepulesNamesFromTavkabelId(int Year, int TavkabelId)
        {
            if (Year == 0)
            {
                Year = GetAlapterkepYears().Max();
            }
            string TelepulesNames = "";
            List<string> TelepulesList = new List<string>();
            string sqlstr = string.Format(@"SELECT *
                              FROM [dbo].[TELEPULESEK]
                              WHERE [date] = {0}", Year);
            SqlDataAdapter da = new SqlDataAdapter(sqlstr, connection);
            SqlCommandBuilder cb = new SqlCommandBuilder(da);
            
            DataTable telepulesek = new DataTable("SELECTED_telepulesek");
            da.Fill(telepulesek);

            sqlstr = string.Format(@"SELECT *
                              FROM [dbo].[TAVKABEL]
                              WHERE [id] = {0} AND [deleted] IS NULL", TavkabelId);
            // As with tracks, this adapter and its builder are the ones the later Update uses to
            // write TAVKABEL.
            da = new SqlDataAdapter(sqlstr, connection);
            cb = new SqlCommandBuilder(da);
            
            DataTable tavkabel = new DataTable("tavkabel");
            da.Fill(tavkabel);

            DataTable Segments = GetHirkSegments(TavkabelId);
            foreach (DataRow segment in Segments.Rows)
            {
                // Every geometry goes through MakeValid before the spatial predicates run on it.
                SqlGeometry SegmentGeom = ((SqlGeometry)segment["geom"]).MakeValid();
                foreach (DataRow telep in telepulesek.Rows)
                {
                    SqlGeometry TelepGeomEnv = ((SqlGeometry)telep["geomEnvelope"]).MakeValid();
                    SqlGeometry TelepGeom = ((SqlGeometry)telep["geometry"]).MakeValid();
                    if (SegmentGeom.STOverlaps(TelepGeomEnv) || SegmentGeom.STContains(TelepGeomEnv) || SegmentGeom.STIntersects(TelepGeomEnv))
                    {
                        if (!TelepulesList.Contains((string)telep["nev"]) && (SegmentGeom.STOverlaps(TelepGeom) || SegmentGeom.STContains(TelepGeom) || SegmentGeom.STIntersects(TelepGeom)))
                        {
                            TelepulesList.Add((string)telep["nev"]);
                        }
                    }
                }
            }
            foreach (string s in TelepulesList)
            {
                TelepulesNames = TelepulesNames + s + ";";
            }
            TelepulesNames = TelepulesNames.TrimEnd(';');
            // Same write-back rule as for tracks: a changed list, and the newest year only.
            if (tavkabel.Rows[0]["telepulesek"].ToString() != TelepulesNames
                && Year == GetAlapterkepYears().Max())
            {
                tavkabel.Rows[0]["telepulesek"] = TelepulesNames;
                da.Update(tavkabel);
            }
            
            WriteLog("GetTelepulesNamesFromTrackId2: " + TavkabelId.ToString() + " <<<");
            return TelepulesNames;
        }

        /// <summary>
        /// Returns only the "geom" column of the SEGMENTS linked through GFEATURES_TRACKS with
        /// feature_table 1, either to this track or to no track. The segment must also have a
        /// geometry and be live at the id GetTransactionId gives for now. If that id is 100, a
        /// segment with created 90 and deleted 120 is kept, while one with deleted 100 is dropped.
        /// </summary>
        private DataTable GetSegments(int TrackId)
        {
            WriteLog("GetSegments >>>");

            // The track id is an int, so the IN list holds a single number.
            string sqlstr = string.Format(@"SELECT [SEGMENTS].[geometry] as geom
                  FROM SEGMENTS INNER JOIN GFEATURES_TRACKS ON SEGMENTS.id = GFEATURES_TRACKS.feature_id
                  WHERE (GFEATURES_TRACKS.feature_table = 1
                  AND (GFEATURES_TRACKS.track_id IN ({0}) OR (GFEATURES_TRACKS.track_id IS NULL)) )
                  AND (SEGMENTS.geometry IS NOT NULL)
                  AND ((SEGMENTS.created <= {1})
                  AND ((SEGMENTS.deleted IS NULL) OR (SEGMENTS.deleted > {1})) )", TrackId, GetTransactionId(DateTime.Now));
            SqlDataAdapter da = new SqlDataAdapter(sqlstr, connection);
            SqlCommandBuilder cb = new SqlCommandBuilder(da);

            DataTable Features = new DataTable("SEGMENTS_WKT");
            da.Fill(Features);

            WriteLog("GetSegments <<<");
            return Features;
        }

        /// <summary>
        /// Works like GetSegments, but the link table is GFEATURES_TAVKABEL and feature_table is
        /// looked up in GFEATURES by the name HIRKSEGMENTS. The track_id column here is matched
        /// against the TAVKABEL id.
        /// </summary>
        private DataTable GetHirkSegments(int TavkabelId)
        {
            WriteLog("GetHirkSegments >>>");

            string sqlstr = string.Format(@"SELECT s.[geometry] as geom
                  FROM [dbo].[HIRKSEGMENTS] s INNER JOIN [dbo].[GFEATURES_TAVKABEL] gt  ON s.id = gt.feature_id
                  WHERE (gt.feature_table = (SELECT id FROM [dbo].[GFEATURES] WHERE [table_name] = 'HIRKSEGMENTS' )
                  AND (gt.track_id IN ({0}) OR (gt.track_id IS NULL)) )
                  AND (s.geometry IS NOT NULL)
                  AND ((s.created <= {1})
                  AND ((s.deleted IS NULL) OR (s.deleted > {1})) )", TavkabelId, GetTransactionId(DateTime.Now));
            SqlDataAdapter da = new SqlDataAdapter(sqlstr, connection);
            SqlCommandBuilder cb = new SqlCommandBuilder(da);

            DataTable Features = new DataTable("SEGMENTS_WKT");
            da.Fill(Features);

            WriteLog("GetHirkSegments <<<");
            return Features;
        }
        
        /// <summary>
        /// Public entry to GetSetting, and any exception still reaches the caller.
        /// </summary>
        public string GetSettingValue(string SettingName)
        {
            try
            {
                return GetSetting(SettingName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Looks up SETTINGS by id through a parameter. An unknown id returns "", and a null name
        /// is searched as "".
        /// </summary>
        private string GetSetting(string SettingName)
        {
            string Value = "";
            string sqlstr = @"SELECT *
                  FROM [dbo].[SETTINGS]
                  WHERE [id] = @id";
            SqlDataAdapter da = new SqlDataAdapter(sqlstr, connection);
            da.SelectCommand.Parameters.AddWithValue("@id", SettingName ?? "");
            SqlCommandBuilder cb = new SqlCommandBuilder(da);

            DataTable settings = new DataTable("SETTINGS");
            da.Fill(settings);
            if (settings.Rows.Count > 0)
            {
                // Only the first matching row is read. The string cast throws when "value" is
                // NULL.
                Value = (string)settings.Rows[0]["value"];
            }
            return Value;
        }

        /// <summary>
        /// Returns the immediate subfolders of the ServerAlapterkepFolder setting whose names parse
        /// as an int, in the order GetDirectories lists them. For example, folders 2019, old and
        /// 2021 give [2019, 2021].
        /// </summary>
        private List<int> GetAlapterkepYears()
        {
            List<int> res = new List<int>();
            int year = 0;
            string AlapterkepFolderPath = GetSetting("ServerAlapterkepFolder");
            foreach (var yeardir in Directory.GetDirectories(AlapterkepFolderPath))
            {
                // Splitting on both slash kinds and taking the last part gives the bare folder
                // name.
                string dirname = yeardir.Split("\\/".ToCharArray()).Last();
                if (int.TryParse(dirname, out year))
                {
                    res.Add(year);
                }
            }
            return res;
        }

        /// <summary>
        /// Copies the server file when the local copy is missing or was last written earlier than
        /// the server file. Newer or equal local files are left as they are.
        /// </summary>
        private void UpdateAlapterkepFile(string ServerFilePath, string LocalFilePath)
        {
            if (File.Exists(LocalFilePath))
            {
                FileInfo localFile = new FileInfo(LocalFilePath);
                FileInfo serverFile = new FileInfo(ServerFilePath);
                // Write time is compared, so a server file overwritten in place counts as newer.
                if (localFile.LastWriteTimeUtc < serverFile.LastWriteTimeUtc)
                {
                    System.IO.File.Copy(ServerFilePath, LocalFilePath, true);
                }
            }
            else
            {
                // The overwrite flag is not needed here, because the local file does not exist
                // yet.
                System.IO.File.Copy(ServerFilePath, LocalFilePath);
            }
        }

        /// <summary>
        /// Maps the NameKey columns by position, 0 to 3, into description, tablename, colname and
        /// colindex. Reordering the table's columns would therefore shift these fields.
        /// </summary>
        public NameKeyRow[] NameKeyTable()
        {
            List<NameKeyRow> rows = new List<NameKeyRow>();
            NameKeyRow nkr = null;
            string sqlstr = @"SELECT * FROM [dbo].[NameKey]";
            SqlDataAdapter da = new SqlDataAdapter(sqlstr, connection);
            // While the connection has a pending local transaction, a command must be enlisted in
            // it or the read fails.
            da.SelectCommand.Transaction = transaction;

            DataTable NameKey = new DataTable("NameKey");
            da.Fill(NameKey);
            foreach (DataRow row in NameKey.Rows)
            {
                nkr = new NameKeyRow();
                nkr.description = row[0].ToString();
                nkr.tablename = row[1].ToString();
                nkr.colname = row[2].ToString();
                nkr.colindex = Convert.ToInt32(row[3]);
                rows.Add(nkr);
            }
            return rows.ToArray();
        }

        public  void ShowTransactionId(DateTime maxDate)
        {
            MessageBox.Show(GetTransactionId(maxDate).ToString());
        }

        /// <summary>
        /// Inserts one TRANSACTIONS row with created_by and note inside the current transaction,
        /// and returns the id the server assigned. Columns other than these two take their defaults
        /// or NULL.
        /// </summary>
        private int NewTransactionRow(string UserName, string TransactionNote)
        {
            string sqlstr = "SELECT * FROM TRANSACTIONS";
            SqlDataAdapter da = new SqlDataAdapter(sqlstr, connection);
            da.SelectCommand.Transaction = transaction;
            SqlCommandBuilder cb = new SqlCommandBuilder(da);
            SqlCommand updateCommand = cb.GetUpdateCommand();
            SqlCommand insertCommand = cb.GetInsertCommand();
            DataTable dt = new DataTable();
            // The whole table is loaded so that dt gets the schema that NewRow and the builder's
            // INSERT rely on.
            da.Fill(dt);
            dt.TableName = "TRANSACTIONS";
            DataRow row = dt.NewRow();
            row["created_by"] = UserName;
            row["note"] = TransactionNote;
            dt.Rows.Add(row);
            // Only the new row goes to Update, so only its INSERT runs against the server.
            DataRow[] rows = new DataRow[1];
            rows[0] = row;
            da.Update(rows);
            // @@Identity returns the last identity value created in this session, so this reads
            // back the id of the row just inserted.
            sqlstr = "SELECT id FROM TRANSACTIONS WHERE id = @@Identity";
            SqlCommand cmd = new SqlCommand(sqlstr, connection);
            cmd.Transaction = transaction;
            // The cast expects an int id. If the SELECT finds no row, ExecuteScalar returns null
            // and the cast throws.
            int newId = (int)cmd.ExecuteScalar();
            return newId;
        }

        #endregion

    }
}
