/*
 * Gives COM clients one SQL Server session that downloads track, feature and lookup data into
 * Access MDB files by way of an intermediate XML DataSet file. It also releases or checks the
 * TRACK_LOCK and TAVKABEL_LOCK rows. Connect or ConnectByDef first stores a SqlConnection in a
 * static field, so every instance in the process shares it. Each load or unlock method then calls
 * Open, which retries, and begins a transaction in the static transaction field. It runs its work
 * under that transaction, commits or rolls back, and calls Close in its finally block. Failures
 * are logged, including any rollback error, and rethrown as a plain Exception carrying the full
 * text. Progress is reported to clients through the OnMessage event.
 */
using Microsoft.SqlServer.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.EnterpriseServices;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SqlConnection = System.Data.SqlClient.SqlConnection;
using SqlDataReader = System.Data.SqlClient.SqlDataReader;

namespace SQLVb6Connection
{
    [ComVisible(true)]
    [Guid("AAAAAAA2-45C3-4BC5-BC0B-E474F4C3C83F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(global::SQLVb6Connection.ISqlVb6ConnectionEvents))]
    public partial class SylelinConnection : ServicedComponent, ISqlVb6Connection
    {
        private const string quote = "\"";

        // connection string of ConnectByDef: the TTR_TEST database of this machine
        private const string DefaultConnectionStringToSylelin = "Data Source=.;Initial Catalog=TTR_TEST;Integrated Security=True";

        // event declaration
        public event SqlVb6ConnectionOnMessage OnMessage;

        // static properties
        private static SqlConnection connection = null;
        /// <summary>
        /// Static like the connection, so each load or unlock call on any instance overwrites it
        /// with its own transaction. Every command run on the connection while that transaction is
        /// pending must be given this object.
        /// </summary>
        private static SqlTransaction transaction = null;

        // instance properties
        private string userName = null;
        /// <summary>
        /// Filled only by getDatabaseName and only while still null, so the first Connect on an
        /// instance fixes the bracketed catalog name for that instance.
        /// </summary>
        private string sqlDatabaseName = null;

        /// <summary>
        /// Step counter placed in OnMessage progress texts. LoadTrackTableToMdb increments it after
        /// each message; the other loads only reset it to 1.
        /// </summary>
        private int c_progress = 1;

        #region public methods (COM interface)
        /// <summary>
        /// COM clients create the object through this public parameterless constructor. It does no
        /// setup, so Connect or ConnectByDef must run before Open can do anything.
        /// </summary>
        public SylelinConnection()
        {
        }

        // initialize (member of ISqlVb6Connection interface)
        public void Connect(string ConnectionString, string UserName)
        {
            WriteLog("Connect:\tbegin");

            // The connection is only constructed here, not opened; Open does that. Because the
            // field is static, this replaces the connection a previous Connect or ConnectByDef
            // stored for every instance.
            connection = new SqlConnection(ConnectionString);
            // The builder is a separate copy used only for the log line, so masking the password
            // changes nothing in the string the connection uses.
            var logBuilder = new SqlConnectionStringBuilder(ConnectionString);
            if (logBuilder.Password.Length > 0)
                logBuilder.Password = "*****";
            WriteLog(string.Format("Connect:\t0 {0}", logBuilder.ConnectionString));

            userName = UserName;
            WriteLog(string.Format("Connect:\t1 {0}", userName));

            // Derives the bracketed database name from the Initial Catalog of the string just
            // stored; for the default string it would be "[TTR_TEST]".
            getDatabaseName();

            WriteLog(string.Format("Connect:\t end {0}", sqlDatabaseName));
        }

        // connect with the default connection string
        public void ConnectByDef()
        {
            // Sets only the shared connection; userName and sqlDatabaseName keep whatever values
            // they had.
            connection = new SqlConnection(DefaultConnectionStringToSylelin);
        }

        // open connection (member of ISqlVb6Connection interface)
        public void Open()
        {
            // Up to four attempts to open the shared connection. ix counts attempts, and a failure
            // on the fourth attempt is rethrown.
            int ix = 1;
            while (ix < 5)
            {
                try
                {
                    // When the connection is null or already open, nothing is attempted and the
                    // method returns quietly after the try block.
                    if (connection != null && connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    WriteLog(string.Format("Open exception (ix={0}):\t{1}", ix, ex.ToString()));
                    // On the fourth failure the exception is rethrown to the caller after being
                    // logged like the others.
                    if (ix == 4)
                        throw ex;
                    // The wait grows with the square of the attempt number: 1 s after the first
                    // failure, 4 s after the second and 9 s after the third, so 14 s in total
                    // before the last try.
                    Thread.Sleep(1000 * ix * ix);
                    ix++;
                    continue;
                }
                // Reached when the connection is null or not in the Closed-to-Open case, so the
                // loop always ends after one pass unless Open threw.
                return;
            }
        }// member of ISqlVb6Connection interface

        // close connection (member of ISqlVb6Connection interface)
        public void Close()
        {
            // Only an Open connection is closed. A null connection, or one in any other state, is
            // left as it is.
            if (connection != null && connection.State == ConnectionState.Open)
                connection.Close();
        }// member of ISqlVb6Connection interface

        public void UnlockUser(string UserName)
        {
            unlockUser(UserName);
        }

        /// <summary>
        /// Marks every open lock (lockstate_kod 0) of the user as state 2 and stamps unlock_time,
        /// first in TRACK_LOCK and then in TAVKABEL_LOCK. No transaction is used, so the first
        /// update stays even if the second fails.
        /// </summary>
        private void unlockUser(string UserName)
        {
            // Opens the shared connection and leaves it open; this method never calls Close.
            Open();

            // TRACK_LOCK
            var sqlCommand = new SqlCommand(
                "UPDATE [dbo].[TRACK_LOCK] \r\n" +
                "        SET [lockstate_kod] = 2, [unlock_time] = GETDATE()\r\n" +
                "        WHERE [user_name] = @userName\r\n" +
                "        \tAND [lockstate_kod] = 0",
                connection);
            // AddWithValue with a null value leaves the parameter unsupplied and the command
            // fails, so a null user name is sent as an empty string.
            sqlCommand.Parameters.AddWithValue("@userName", UserName ?? string.Empty);
            sqlCommand.ExecuteNonQuery();

            // TAVKABEL_LOCK
            sqlCommand = new SqlCommand(
                "UPDATE [dbo].[TAVKABEL_LOCK] \r\n" +
                "        SET [lockstate_kod] = 2, [unlock_time] = GETDATE()\r\n" +
                "        WHERE [user_name] = @userName\r\n" +
                "        \tAND [lockstate_kod] = 0",
                connection);
            sqlCommand.Parameters.AddWithValue("@userName", UserName ?? string.Empty);
            sqlCommand.ExecuteNonQuery();
        }

        public bool HasLockedTracks(string UserName)
        {
            return hasLockedTracks(UserName);
        }

        /// <summary>
        /// Does not call Open. SqlDataAdapter.Fill opens a closed connection for the query and
        /// returns it to its previous state afterwards.
        /// </summary>
        private bool hasLockedTracks(string userName)
        {
            var trackLockAdapter = new SqlDataAdapter(
                                                "SELECT * " +
                                                  "FROM [dbo].[TRACK_LOCK] " +
                                                  "WHERE [user_name] = @userName " +
                                                  "    AND [lockstate_kod] = 0", connection);
            trackLockAdapter.SelectCommand.Parameters.AddWithValue("@userName", userName ?? string.Empty);

            DataTable TrackLockDataTable = new DataTable("TRACK_LOCK");
            trackLockAdapter.Fill(TrackLockDataTable);
            // True as soon as at least one TRACK_LOCK row for the user still has lockstate_kod 0.
            return TrackLockDataTable.Rows.Count > 0 ? true : false;
        }

        public bool CheckDeletePassword(string password)
        {
            return checkDeletePassword(password);
        }

        /// <summary>
        /// Reads two SETTINGS rows and accepts the password only if its MD5 hex matches the stored
        /// hash and the stored validity text equals today's date.
        /// </summary>
        private bool checkDeletePassword(string password)
        {
            // delete password hash
            string settingName = "ItrDeletePasswordHash";

            // delete password valid date
            string settingDate = "ItrDeletePasswordValid";

            // ORDER BY id fixes the row positions: "ItrDeletePasswordHash" sorts before
            // "ItrDeletePasswordValid" (H before V), so Rows[0] holds the hash and Rows[1] the
            // date. Both rows must exist, or indexing Rows throws.
            var settingsAdapter = new SqlDataAdapter(
                                                string.Format(
                                                "SELECT *\r\n" +
                                                "  FROM [dbo].[SETTINGS] T1\r\n" +
                                                "  WHERE [T1].[id] IN ('{0}', '{1}')\r\n" +
                                                "  ORDER BY [T1].[id]"
                                                , settingName, settingDate), connection);

            DataTable SettingsDataTable = new DataTable("SETTINGS");
            settingsAdapter.Fill(SettingsDataTable);

            // The date is compared as text in the form yyyy.MM.dd. with a trailing dot, so the
            // stored value must use exactly that layout and zero-padded month and day.
            return PasswordHash(password) == SettingsDataTable.Rows[0]["value"].ToString()
                    && DateTime.Today.ToString("yyyy.MM.dd.") == SettingsDataTable.Rows[1]["value"].ToString();
        }

        /// <summary>
        /// MD5 of the UTF-8 bytes of the password, returned as 32 lowercase hex characters. A null
        /// password makes GetBytes throw.
        /// </summary>
        protected string PasswordHash(string password)
        {
            string result = "";

            // get MD5 hasher
            MD5 md5Hasher = new MD5Cng();

            //hash and save the encrypted password
            result = ByteArrayToString(md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(password)));

            return result;
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so the result is exactly twice the array
        /// length; for example {0x0F, 0xA0} gives "0fa0".
        /// </summary>
        private string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        private void getDatabaseName()
        {
            // Runs only once per instance: a name already set is never recalculated, even after
            // the shared connection is replaced.
            if (connection != null && null == sqlDatabaseName)
            {
                // Example: Initial Catalog MyDb gives "[MyDb]". An empty catalog gives "[]".
                sqlDatabaseName = "[" + new SqlConnectionStringBuilder(connection.ConnectionString).InitialCatalog + "]";
            }
        }

        /// <summary>
        /// True only for a non-null shared connection in the Open state; a broken or connecting
        /// state reports false.
        /// </summary>
        public bool ConState()
        {
            bool bConState = false;
            if (connection != null && connection.State == ConnectionState.Open)
                bConState = true;

            return bConState;
        }

        /// <summary>
        /// Lets a COM client write an arbitrary line into the same log the class uses.
        /// </summary>
        public void testLog(string logMsg)
        {
            WriteLog(logMsg);
        }

        /// <summary>
        /// Metódus a felhasználó Active_Directory-ban szereplő csoporttagsághoz tartozó csoportok
        /// lekérdezéséhez
        /// </summary>
        /// <param name="UserName">felhasználó loginja</param>
        /// <returns></returns>
        public string MemberOf(string UserName)
        {
            // Returns each group name followed by a semicolon. An unknown user or any directory
            // error yields an empty or partial string instead of an exception.
            string grMemberOf = String.Empty;
            try
            {
                using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain))
                using (UserPrincipal user = UserPrincipal.FindByIdentity(ctx, UserName))
                {
                    // FindByIdentity returns null when no matching account exists in the domain,
                    // and then no groups are added.
                    if (user != null)
                    {
                        using (PrincipalSearchResult<Principal> groups = user.GetAuthorizationGroups())
                        {
                            foreach (Principal p in groups)
                            {
                                if (p is GroupPrincipal)
                                {
                                    // Only GroupPrincipal entries are kept. Groups named Staff and
                                    // Editors produce "Staff;Editors;", always with a trailing
                                    // separator.
                                    grMemberOf = grMemberOf + ((GroupPrincipal)p).Name + ";";
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so callers get
                // whatever was collected before the failure.
                WriteLog(ex.Message);
            }
            return grMemberOf;
        }

        /// <summary>
        /// Builds the XML next to the target MDB, copies a template MDB from the user's Documents
        /// folder into place and fills it from the XML. It reports four progress steps through
        /// OnMessage.
        /// </summary>
        public void LoadTrackTableToMdb(string MdbFilePath)
        {
            // progress steps are counted from 1 on every call
            c_progress = 1;
            // Progress texts have the form "4#n#label" with n running from 1 to 4 across this
            // method. The event is raised only when a client has subscribed.
            if (null != OnMessage)
                OnMessage(string.Format("4#{0}#{1}", c_progress, "Kezdés"));
            c_progress++;

            // delete logs older than 1 day
            DeleteOldLogs();

            WriteLog("LoadTrackTableToMdb:\tbegin -1");

            // Open before BeginTransaction, because a transaction can only start on an open
            // connection.
            Open();

            WriteLog("LoadTrackTableToMdb:\tbegin -2");

            // The shared transaction field is set here, so the XML loader called below runs under
            // it.
            transaction = connection.BeginTransaction("LoadTracksAndTransactions");
            try
            {
                WriteLog("LoadTrackTableToMdb:\tbegin");

                if (null != OnMessage)
                    OnMessage(string.Format("4#{0}#{1}", c_progress, "Letöltés"));
                c_progress++;

                WriteLog("LoadTrackNTransactionTableToXML: >>>");
                // The XML path replaces the last four characters of the MDB path, for example
                // C:\data\a.mdb becomes C:\data\a.xml. A path shorter than four characters makes
                // Remove throw.
                LoadTrackNTransactionTableToXML(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml");
                WriteLog("LoadTrackNTransactionTableToXML: <<<");

                if (null != OnMessage)
                    OnMessage(string.Format("4#{0}#{1}", c_progress, "Írás"));
                c_progress++;

                try
                {
                    // Copies the template over any existing file at MdbFilePath (overwrite is
                    // true).
                    File.Copy(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tracks_temp.mdb", MdbFilePath, true);
                    // létezik az XML output JetDB
                    try
                    {
                        DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
                    }
                    catch (Exception x)
                    {
                        WriteLog(x.Message);
                        // Recovery when filling the copied template fails: the template itself is
                        // first rebuilt from the XML schema, then copied again and filled a second
                        // time.
                        DatasetToJet.CopyDatasetSchemaToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tracks_temp.mdb");

                        File.Copy(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tracks_temp.mdb", MdbFilePath, true);

                        DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
                    }
                }
                catch (Exception)
                {
                    // The same rebuild, copy and fill sequence also runs when the first template
                    // copy throws; an error in this path reaches the outer catch.
                    DatasetToJet.CopyDatasetSchemaToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tracks_temp.mdb");

                    File.Copy(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\TTR\Schema\ttr_tracks_temp.mdb", MdbFilePath, true);

                    DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
                }


                if (null != OnMessage)
                    OnMessage(string.Format("4#{0}#{1}", c_progress, "Befejezés"));
                c_progress++;

                // The XML is deleted only after the MDB is filled. On any failure it stays on disk
                // next to the MDB.
                File.Delete(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml");

                // Committed only after the MDB and XML file steps succeeded, so a failure in file
                // handling also rolls back the database work.
                transaction.Commit();
                WriteLog("LoadTrackTableToMdb:\tcommitted\r\n***\r\n");
            }
            catch (Exception ex)
            {
                string errMsg = ex.ToString();
                try
                {
                    // A failing rollback is not allowed to hide the first error; its text is
                    // appended to the original one.
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    errMsg += "\n" + ex2.ToString();
                }
                WriteLog("LoadTrackTableToMdb:\t ERROR:" + errMsg);
                // Callers receive a new Exception whose message holds the full text of the
                // original error and any rollback error.
                throw new Exception(errMsg);
            }
            finally
            {
                // Runs on success and failure alike and closes the shared connection.
                Close();
            }
        }

        /// <summary>
        /// Both arguments are ignored. The method only opens and then closes the shared connection,
        /// using the retry logic of Open.
        /// </summary>
        public void TestXmlStream(string xmlPath, string tableName)
        {
            Open();

            Close();
        }


        /// <summary>
        /// Parses the id lists and date, opens a transaction, and, for ILock, writes a lock for
        /// every track and TAVKABEL id before the download. The locks and the download are
        /// committed together or rolled back together.
        /// </summary>
        public void LoadTracksToMdb(
                string TrackIds, string TavkabelIds, string MdbFilePath,
                bool ILock, string UserName, string MaxDate)
        {
            WriteLog(string.Format(
                  "LoadTracksToMdb(TrackIds: {0}, TavkabelIds: {1}, MdbFilePath: {2}, ILock: {3}, UserName: {4}, MaxDate: {5})",
                                        TrackIds, TavkabelIds, MdbFilePath, ILock.ToString(), UserName, MaxDate));
            c_progress = 1;


            // Track id-k számmá alakítása
            List<int> trackIds = new List<int>();

            // A null or empty string leaves the list empty and is only logged.
            if (null == TrackIds || "" == TrackIds || TrackIds.Equals(string.Empty))
            {
                // üres string van - nem dolgozunk vele
                WriteLog(string.Format(
                    "LoadTracksToMdb: TrackIds: Empty"
                    ));
            }
            else
            {
                // Ids may be separated by semicolons, commas or spaces in any mix, for example "1;
                // 2,3" gives [1, 2, 3]. Any non-numeric part makes int.Parse throw before the
                // connection is opened.
                trackIds = TrackIds.Split(";, ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                    .Select(int.Parse).ToList<int>();
            }

            // Tavkabel id-k számmá alakítása
            List<int> tavkabelIds = new List<int>();

            if (null == TavkabelIds || "" == TavkabelIds || TavkabelIds.Equals(string.Empty))
            {
                // üres string van - nem dolgozunk vele
                WriteLog(string.Format(
                    "LoadTracksToMdb: TavkabelIds: Empty"
                    ));
            }
            else
            {
                tavkabelIds = TavkabelIds
                                .Split(";, ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                                .Select(int.Parse).ToList<int>();
            }

            // dátum stringből datetime
            DateTime maxDate;

            // Without MaxDate the cutoff is today at midnight. A given MaxDate is parsed with
            // Convert.ToDateTime, which follows the current culture.
            if (null == MaxDate || MaxDate == string.Empty || MaxDate == "")
            {
                // üres
                string todayString = DateTime.Now.ToString("yyyy-MM-dd");
                WriteLog("LoadTracksToMdb\tDateTime.Now: " + todayString);
                // Formatting Now as yyyy-MM-dd and parsing it back drops the time of day, leaving
                // today at 00:00.
                maxDate = Convert.ToDateTime(todayString);
                WriteLog("LoadTracksToMdb\tMaxDate is empty | maxDate: " + maxDate.ToString("yyyy-MM-dd"));
            }
            else
            {
                // nem üres
                maxDate = Convert.ToDateTime(MaxDate);
                WriteLog("LoadTracksToMdb\tMaxDate is NOT empty | maxDate: " + maxDate.ToString("yyyy-MM-dd"));
            }

            Open();

            // The transaction starts before any lock is written, so a failure during the download
            // also removes the locks taken in this call.
            transaction = connection.BeginTransaction("Load tracks To mdb");
            int transactionId;

            try
            {
                WriteLog("LoadTracksToMdb:\tbegin");

                if (true == ILock)   // exkluzív letöltés
                {
                    // An exclusive download ignores MaxDate and the parsed cutoff and uses the
                    // current date and time, including the time of day.
                    maxDate = DateTime.Now;
                    WriteLog("LoadTracksToMdb\tILock | maxDate: " + maxDate.ToString("yyyy-MM-dd"));
                    foreach (int trackId in trackIds)
                    {
                        LockTrack(trackId, UserName);
                    }

                    foreach (int tavkabelId in tavkabelIds)
                    {
                        LockTavkabel(tavkabelId, UserName);
                    }

                    // The transaction id for the cutoff is looked up inside the transaction, after
                    // the locks are written.
                    transactionId = GetTransactionId(maxDate);
                    LoadTracksToMdb(trackIds, tavkabelIds, MdbFilePath, transactionId);
                }

                // ILock is a bool, so exactly one of the two branches runs.
                if (false == ILock) // nem exkluzív letöltés
                {
                    WriteLog("LoadTracksToMdb\tNOT ILock | maxDate: " + maxDate.ToString("yyyy-MM-dd"));

                    transactionId = GetTransactionId(maxDate);
                    LoadTracksToMdb(trackIds, tavkabelIds, MdbFilePath, transactionId);
                }

                // Reached only when every lock and the download succeeded.
                transaction.Commit();
                WriteLog("LoadTracksToMdb:\tcommitted\r\n***");
            }
            catch (Exception ex)
            {
                string errMsg = ex.ToString();
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    errMsg += "\n" + ex2.ToString();
                }
                WriteLog("LoadTracksToMdb:\t ERROR: " + errMsg);
                throw new Exception(errMsg);
            }
            finally
            {
                Close();
            }
        }


        /// <summary>
        /// Same frame as the other loads: Open, begin the shared transaction, fill the MDB, then
        /// commit. On error it rolls back and rethrows, and it always closes the connection.
        /// </summary>
        public void LoadUnconnected( string MdbFilePath)
        {
            WriteLog(string.Format(
                  "LoadUnconnected(MdbFilePath: {0})"
                                        , MdbFilePath));
            c_progress = 1;
            Open();

            // BeginTransaction fails if Open could not open the shared connection, and that
            // exception goes straight to the caller.
            transaction = connection.BeginTransaction("Load unconnected To mdb");

            try
            {
                WriteLog("LoadUnconnected:\tbegin");
                
                LoadUnconnectedToMdb(MdbFilePath);

                transaction.Commit();
                WriteLog("LoadUnconnected:\tcommitted\r\n***");
            }
            catch (Exception ex)
            {
                string errMsg = ex.ToString();
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    errMsg += "\n" + ex2.ToString();
                }
                WriteLog("LoadTracksToMdb:\t ERROR: " + errMsg);
                throw new Exception(errMsg);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Downloads the data-service snapshot as of the current moment into a new MDB, under the
        /// shared transaction.
        /// </summary>
        public void LoadDataServiceDataToMdb(string MdbFilePath)
        {
            DateTime maxDate = DateTime.Now;
            Open();

            transaction = connection.BeginTransaction("LoadDataServiceDataToMdb");
            try
            {
                // The current time is turned into a transaction id that filters every versioned
                // query in LoadDataServiceDataToXml.
                int transactionId = GetTransactionId(maxDate);
                LoadDataServiceDataToMdb(MdbFilePath, transactionId);
            }
            catch (Exception ex)
            {
                string errMsg = ex.ToString();
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    errMsg += "\n" + ex2.ToString();
                }
                WriteLog("LoadTracksToMdb:\t ERROR: " + errMsg);
                throw new Exception(errMsg);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// Writes the XML first. The MDB tables are then created from the XML schema, and the rows
        /// are copied in a second pass. No template MDB is involved here, and the XML file is left
        /// next to the MDB.
        /// </summary>
        private void LoadDataServiceDataToMdb(string MdbFilePath, int transId)
        {
            LoadDataServiceDataToXml(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", transId);

            WriteLog("CopyDatasetSchemaToJetDB >>>");
            DatasetToJet.CopyDatasetSchemaToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
            WriteLog("CopyDatasetSchemaToJetDB <<<");

            WriteLog("CopyDataToJetDB >>>");
            DatasetToJet.CopyDataToJetDB(MdbFilePath.Remove(MdbFilePath.Length - 4) + ".xml", MdbFilePath);
            WriteLog("CopyDataToJetDB <<<");
        }

        /// <summary>
        /// Collects static tables, code tables, live tracks, each feature table and the
        /// track-feature links into one DataSet, then writes it with its schema to xmlPath. Every
        /// query runs under the shared transaction.
        /// </summary>
        private void LoadDataServiceDataToXml(string xmlPath, int transId)
        {
            DataSet dataSet = new DataSet();
            
            // fixed script tábla
            WriteLog("LoadDataServiceDataToXml >>>");

            DataColumn newColumn;
            
            SqlDataAdapter tableAdapter = null;
            SqlCommandBuilder builder = null;
            
            // gfeautures_tracks kiterjesztése tmp táblával
            DataTable tempLinetrackTable = null;

            // nyomvonalhoz mart elemek ID-jei szotarban
            Dictionary<string, int> trackToFeatureNumbersDictionary = null;


            // fix
            WriteLog("\\tLoadDataServiceDataToXml: Static >>>");

            // gfeatures
            tableAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[GFEATURES]", connection);
            // SqlClient refuses commands on a connection with a pending local transaction unless
            // they carry that transaction, so each SelectCommand is given it before Fill.
            tableAdapter.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(tableAdapter);
            tableAdapter.Fill(dataSet);
            // Fill into a DataSet without a table mapping creates a table with a default name.
            // Renaming it at once makes the next Fill create a new table instead of merging rows
            // into this one.
            dataSet.Tables[dataSet.Tables.Count - 1].TableName = "GFEATURES";
            tableAdapter.Dispose();

            // gfeatures_line_layer
            tableAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[GFEATURES_LINE_LAYER]", connection);
            tableAdapter.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(tableAdapter);
            tableAdapter.Fill(dataSet);
            dataSet.Tables[dataSet.Tables.Count - 1].TableName = "GFEATURES_LINE_LAYER";
            tableAdapter.Dispose();

            // gfeatures_sid
            tableAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[GFEATURES_SID]", connection);
            tableAdapter.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(tableAdapter);
            tableAdapter.Fill(dataSet);
            dataSet.Tables[dataSet.Tables.Count - 1].TableName = "GFEATURES_SID";
            tableAdapter.Dispose();

            // relations
            tableAdapter = new SqlDataAdapter("SELECT * FROM RELATIONS", connection);
            tableAdapter.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(tableAdapter);
            tableAdapter.Fill(dataSet);
            // RELATIONS is read before the code-table loop, which takes its table names from the
            // source_table column.
            dataSet.Tables[dataSet.Tables.Count - 1].TableName = "RELATIONS";

            // namekey
            tableAdapter = new SqlDataAdapter("SELECT * FROM NameKey", connection);
            tableAdapter.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(tableAdapter);
            tableAdapter.Fill(dataSet);
            dataSet.Tables[dataSet.Tables.Count - 1].TableName = "NameKey";

            // field dictionary
            tableAdapter = new SqlDataAdapter("SELECT * FROM FieldDictionary", connection);
            tableAdapter.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(tableAdapter);
            tableAdapter.Fill(dataSet);
            dataSet.Tables[dataSet.Tables.Count - 1].TableName = "FieldDictionary";

            // NON_NULLABLE_COLUMNS
            tableAdapter = new SqlDataAdapter("SELECT * FROM [dbo].[NON_NULLABLE_COLUMNS] ORDER BY TABLE_NAME, COLUMN_NAME", connection);
            tableAdapter.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(tableAdapter);
            tableAdapter.Fill(dataSet);
            dataSet.Tables[dataSet.Tables.Count - 1].TableName = "NON_NULLABLE_COLUMNS";
            WriteLog("\\tLoadDataServiceDataToXml: Static <<<");
            
            // kódtáblák
            WriteLog("\\tLoadDataServiceDataToXml: CodeTables: >>>");

            // Each distinct source_table named in RELATIONS is loaded in full and added to the
            // DataSet under that name.
            DataTable relationTable = dataSet.Tables["RELATIONS"];
            List<string> usedCodeTables = new List<string>();
            
            foreach (DataRow elem in relationTable.Rows)
            {
                // Prevents loading a table twice: two relations sharing one source_table produce a
                // single DataSet table.
                if (!usedCodeTables.Contains(elem["source_table"].ToString()))
                {
                    tableAdapter = new SqlDataAdapter("SELECT * FROM " + elem["source_table"],
                    connection);
                    tableAdapter.SelectCommand.Transaction = transaction;
                    builder = new SqlCommandBuilder(tableAdapter);
                    tableAdapter.Fill(dataSet);
                    dataSet.Tables[dataSet.Tables.Count - 1].TableName = elem["source_table"].ToString();
                    tableAdapter.Dispose();

                    // adott kódtábla betöltve, szerepel a listában
                    usedCodeTables.Add(elem["source_table"].ToString());
                }
            }
            WriteLog("\\tLoadDataServiceDataToXml: CodeTables: <<<");

            // nyomvonalak, vágányszámok
            WriteLog("\\tLoadDataServiceDataToXml: Tracks: >>>");
            // track
            tableAdapter = new SqlDataAdapter(string.Format(
                 @"SELECT * 
                                      FROM [dbo].[TRACKS]
                                      WHERE (([created] <= {0})
                                      AND ((deleted IS NULL) OR (deleted > '{0}')))",
                                          transId),
                                      connection);
            // Only tracks that exist at the snapshot are kept: created no later than transId, and
            // either never deleted or deleted after transId.
            tableAdapter.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(tableAdapter);
            tableAdapter.Fill(dataSet);
            dataSet.Tables[dataSet.Tables.Count - 1].TableName = "TRACKS";
            tableAdapter.Dispose();
            
            // TRACKS
            newColumn = new DataColumn("row_state", System.Type.GetType("System.Int32"));
            // Every downloaded track gets row_state 0. The feature tables and the link table get
            // the same column below.
            newColumn.DefaultValue = 0;
            dataSet.Tables["TRACKS"].Columns.Add(newColumn);
            WriteLog("\\tLoadDataServiceDataToXml: Tracks: <<<");


            // vezetékek
            WriteLog("\\tLoadDataServiceDataToXml: Tracks: Gfeatures >>>");

            // gfeature-tracks
            tempLinetrackTable = new DataTable("GFEATURES_TRACKS");

            // Keys are "tableId-featureId": feature table id 3 with row id 17 gives "3-17", always
            // mapped to 0.
            trackToFeatureNumbersDictionary = new Dictionary<string, int>();

            string strSelectCommand = "";

            foreach (DataRow gfeaturesTRow in dataSet.Tables["GFEATURES"].Rows)
            {
                // Lists the columns of the feature table in column order. DISTINCT collapses rows
                // repeated when several sys.types entries share a system_type_id.
                string selectColumnsCommand =
                            @"SELECT DISTINCT c.name, c.system_type_id, c.column_id
                                          FROM sys.columns c
                                          INNER JOIN sys.tables t ON t.object_id = c.object_id
                                          INNER JOIN sys.types typ ON typ.system_type_id = c.system_type_id
                                          AND t.name = @tableName AND t.type = 'U'
						  ORDER BY c.column_id";

                SqlCommand command = new SqlCommand(selectColumnsCommand, connection);
                command.Parameters.AddWithValue("@tableName", gfeaturesTRow["table_name"].ToString());
                command.Transaction = transaction;
                command.CommandTimeout = 200;

                // system_type_id is a tinyint, which is why GetByte reads it below.
                SqlDataReader columnReader = command.ExecuteReader();

                string columnSelect = "";
                string colSelectTxt = "";
                string colTxtAsColName = "";
                while (columnReader.Read())
                {
                    string columnName = columnReader.GetString(0);
                    byte columnTypeId = columnReader.GetByte(1);
                    // Columns of type id 240 are selected as AsTextZM() text under an alias with a
                    // _txt suffix; all other columns are selected as they are. For columns id and
                    // geometry this gives "[T1].[id],[T1].[geometry].AsTextZM() as geometry_txt,"
                    // and records "geometry_txt,".
                    if (columnTypeId == 240)
                    {
                        columnSelect += "[T1].[" + columnName + "].AsTextZM() " + "as " + columnName + "_txt" + ",";
                        colSelectTxt += "[T1].[" + columnName + "].AsTextZM()" + ",";
                        colTxtAsColName += columnName + "_txt" + ",";
                    }
                    else
                    {
                        columnSelect += "[T1].[" + columnName + "]" + ",";
                        colSelectTxt += "[T1].[" + columnName + "]" + ",";
                    }
                }

                command.Dispose();
                columnReader.Dispose();

                // Both branches build the same query shape: feature rows with geometry that, like
                // their GFEATURES_TRACKS link, are live at transId. GROUP BY over every selected
                // column collapses a feature linked to several tracks into one row.
                if (gfeaturesTRow["table_name"].ToString().Equals("SEGMENTS"))
                {
                    strSelectCommand =
                        string.Format(
                @"SELECT {0} [T1].[geometry].STLength() '2dLength'
                      FROM [dbo].[{1}] T1 INNER JOIN [dbo].[GFEATURES_TRACKS] T2 ON [T1].[id] = [T2].[feature_id]
                      WHERE [T2].[feature_table] = {2}
                        AND ([T1].[geometry] IS NOT NULL)
                        AND (([T1].[created] <= {3})
                        AND (([T1].[deleted] IS NULL) OR ([T1].[deleted] > {3})) )
                        AND ( ([T2].[created] <= {3})
                        AND (([T2].[deleted] IS NULL) OR ([T2].[deleted] > {3})) )
                        GROUP BY {4} [T1].[geometry].STLength()"
                        , columnSelect, gfeaturesTRow["table_name"], gfeaturesTRow["id"], transId, colSelectTxt);
                }
                else
                {
                    strSelectCommand =
                        string.Format(
                        @"SELECT {0} [T1].[geometry].STLength() '2dLength'
                        FROM [dbo].[{1}] T1 INNER JOIN [dbo].[GFEATURES_TRACKS] T2 ON [T1].[id] = [T2].[feature_id]
                        WHERE [T2].[feature_table] = {2}
                        AND ([T1].[geometry] IS NOT NULL)
                        AND ( ([T1].[created] <= {3})
                        AND (([T1].[deleted] IS NULL) OR ([T1].[deleted] > {3})) )
                        AND ( ([T2].[created] <= {3})
                        AND (([T2].[deleted] IS NULL) OR ([T2].[deleted] > {3})) )
                        GROUP BY {4} [T1].[geometry].STLength()"
                        , columnSelect, gfeaturesTRow["table_name"], gfeaturesTRow["id"], transId, colSelectTxt);
                }


                // A longer timeout is set because these joins can run past the default command
                // timeout.
                tableAdapter = new SqlDataAdapter(strSelectCommand,
                    connection);
                tableAdapter.SelectCommand.Transaction = transaction;
                tableAdapter.SelectCommand.CommandTimeout = 200;
                builder = new SqlCommandBuilder(tableAdapter);
                tableAdapter.Fill(dataSet);
                dataSet.Tables[dataSet.Tables.Count - 1].TableName = gfeaturesTRow["table_name"].ToString();

                // Each _txt alias loses its last four characters, so geometry_txt is stored under
                // geometry again. The empty entry after the trailing comma matches no column and
                // is skipped.
                foreach (string columnName in colTxtAsColName.Split(','))
                {
                    if (dataSet.Tables[dataSet.Tables.Count - 1].Columns.Contains(columnName))
                    {
                        dataSet.Tables[dataSet.Tables.Count - 1].Columns[columnName].ColumnName = columnName.Substring(0, columnName.Length - 4);
                    }
                }

                // Every feature row gets row_state 0, like the tracks and links.
                DataColumn featureRowState = new DataColumn("row_state", System.Type.GetType("System.Int32"));
                featureRowState.DefaultValue = 0;
                dataSet.Tables[dataSet.Tables.Count - 1].Columns.Add(featureRowState);

                foreach (DataRow dr in dataSet.Tables[gfeaturesTRow["table_name"].ToString()].Rows)
                {
                    // The TryGetValue check avoids the exception Add would throw when the same
                    // table and row id pair appears twice.
                    string key = gfeaturesTRow["id"].ToString() + "-" + dr["id"].ToString();
                    int val;
                    if (!trackToFeatureNumbersDictionary.TryGetValue(key, out val))
                    {
                        trackToFeatureNumbersDictionary.Add(key, 0);
                    }
                }
                tableAdapter.Dispose();

                WriteLog(string.Format("\\t\\tLoadDataServiceDataToXml: Tracks: Gfeature: {0} <<<", gfeaturesTRow["table_name"].ToString()));
            }

            WriteLog("\\tLoadDataServiceDataToXml: Tracks: Gfeatures <<<");
            WriteLog("\\tLoadDataServiceDataToXml: Tracks: Gfeatures_Tracks >>>");

            // Links are filtered with the same snapshot rule as the features: created no later
            // than transId and not deleted by then.
            strSelectCommand =
                string.Format(
                        @"SELECT *
                                        FROM [dbo].[GFEATURES_TRACKS] T1
                                        WHERE [T1].[created] <= {0}
                                        AND ([T1].[deleted] IS NULL OR [T1].[deleted] > {0})"
                        , transId);


            tableAdapter = new SqlDataAdapter(strSelectCommand, connection);
            tableAdapter.SelectCommand.Transaction = transaction;
            builder = new SqlCommandBuilder(tableAdapter);
            // Filled into a separate DataTable named GFEATURES_TRACKS, which is added to the
            // DataSet only after its extra columns exist.
            tableAdapter.Fill(tempLinetrackTable);
            tableAdapter.Dispose();

            DataColumn rowStateColumn = new DataColumn("row_state", System.Type.GetType("System.Int32"));
            rowStateColumn.DefaultValue = 0;
            tempLinetrackTable.Columns.Add(rowStateColumn);

            // szelveny defaults to 0.0. vezetekpont has no default, so it stays DBNull in every
            // downloaded link row.
            DataColumn szelvenyColumn = new DataColumn("szelveny", System.Type.GetType("System.Double"));
            szelvenyColumn.DefaultValue = 0d;
            tempLinetrackTable.Columns.Add(szelvenyColumn);

            DataColumn vezetekpont = new DataColumn("vezetekpont", System.Type.GetType("System.Int32"));
            tempLinetrackTable.Columns.Add(vezetekpont);

            dataSet.Tables.Add(tempLinetrackTable);
            WriteLog("\\tLoadDataServiceDataToXml: Tracks: Gfeatures_Tracks <<<");

            // xml write
            WriteLog("\\tLoadDataServiceDataToXml: WriteXml >>>");
            // WriteSchema embeds the table definitions, including the added columns and their
            // defaults, in the XML next to the data.
            dataSet.WriteXml(xmlPath, XmlWriteMode.WriteSchema);
            WriteLog("\\tLoadDataServiceDataToXml: WriteXml <<<");

            // fixed script tábla
            WriteLog("LoadDataServiceDataToXml <<<");
        }

        /// <summary>
        /// Releases the locks of the listed tracks in one transaction and aborts the whole batch at
        /// the first track that is not locked.
        /// </summary>
        public void UnlockTracks(string TrackIds, string UserName)
        {
            // Track id-k számmá alakítása
            string[] trackIdStringArray = TrackIds.Split(";, ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            List<int> trackIdList = new List<int>();

            foreach (string elem in trackIdStringArray)
            {
                trackIdList.Add(int.Parse(elem));
            }

            // Unlike LoadTracksToMdb, a null TrackIds is not checked, so Split throws before this
            // point. An empty string gives an empty list and an empty transaction.
            Open();

            transaction = connection.BeginTransaction("Unlock tracks");

            WriteLog("UnlockTracks(" + TrackIds + "):\t begin");
            try
            {
                foreach (int elem in trackIdList)
                {
                    // Check lockstate
                    bool state = CheckTrackIsLocked(elem);

                    // A track that is not locked throws, so for "5,6" with only 5 locked, the
                    // unlock already done for 5 is rolled back.
                    if (!state)
                    {
                        // nem zárolt
                        throw new Exception("A nyomvonal nincs zárolva! Id: " + elem);
                    }

                    // Always true here, because the unlocked case has already thrown. The release
                    // is recorded with the UserDismiss lock state.
                    if (true == state)
                        UnlockTrack(elem, LockStates.UserDismiss, UserName);

                    WriteLog("\tUnlockTracks(trackId: " + elem + "): end");
                }

                transaction.Commit();
                WriteLog("UnlockTracks(" + TrackIds + "):\t committed\r\n***");
            }
            catch (Exception ex)
            {
                string errMsg = ex.ToString();
                try
                {
                    transaction.Rollback();
                }
                catch (Exception ex2)
                {
                    errMsg += "\n" + ex2.ToString();
                }
                WriteLog("UnlockTracks:\t ERROR: " + errMsg);
                throw new Exception(errMsg);
            }
            finally
            {
                Close();
            }
        }

        #endregion
    }
}
