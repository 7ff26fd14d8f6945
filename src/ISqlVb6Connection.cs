/*
 * Declares the COM contract of SylelinConnection. It has a dual interface, callable through early
 * binding or IDispatch, and a dispatch-only source interface through which the host receives
 * OnMessage. The managed delegate carries the same single string and is hidden from COM. The
 * methods are grouped as connection, locks, check-out into an MDB, check-in from an MDB,
 * documents, base maps and settings.
 */
using System;
using System.Runtime.InteropServices;

namespace SQLVb6Connection
{
    // event delegate of the COM event OnMessage
    [ComVisible(false)]
    public delegate void SqlVb6ConnectionOnMessage(string message);

    // COM interface of SylelinConnection (ClassInterfaceType.None exposes only this one)
    [ComVisible(true)]
    [Guid("AAAAAAA1-45C3-4BC5-BC0B-E474F4C3C83F")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISqlVb6Connection
    {
        // connection
        void Connect(string ConnectionString, string UserName);
        /// <summary>
        /// On a dual interface the member order fixes the vtable slots and default DispIds, so
        /// inserting or reordering methods breaks clients compiled against the registered layout.
        /// </summary>
        void ConnectByDef();
        void Open();
        void Close();
        /// <summary>
        /// A bool return marshals to COM as VARIANT_BOOL, which VB6 reads as a Boolean.
        /// </summary>
        bool ConState();
        void testLog(string logMsg);

        // locks, password, directory
        void UnlockUser(string UserName);
        bool HasLockedTracks(string UserName);
        void UnlockTracks(string TrackIds, string UserName);
        bool CheckDeletePassword(string password);
        string MemberOf(string UserName);

        // check-out
        void LoadTrackTableToMdb(string MdbFilePath);
        void TestXmlStream(string xmlPath, string tableName);
        void LoadTracksToMdb(string TrackIds, string TavkabelIds, string MdbFilePath, bool ILock, string UserName, string MaxDate);
        void LoadUnconnected(string MdbFilePath);
        void LoadDataServiceDataToMdb(string MdbFilePath);

        // check-in
        void MergeTracksToSQL(string MdbFilePath, string UserName, string TransactionNote);
        void UploadSafetyZoneToSQL(string MdbFilePath, string UserName, string TransactionNote);
        void NewTrackToSQL();

        // documents
        int UploadDocToSql(string filePath, string aliasName, int docTypeKod, string docNote, string userName);
        void NewDocToSql(string filePath, string aliasName, int docTypeKod, string docNote, string featureTables, string featureIds, string userName, string transactionNote);
        int GetExistingDocsId(string path);
        int GetExistingDocId(string docPath);
        string GetExistingDocData(string docPath);
        /// <summary>
        /// A managed byte array marshals as a SAFEARRAY, which VB6 receives as a Byte array.
        /// </summary>
        byte[] GetFileHash(string path);
        void LoadDocFromSql(int fileId, string fileName, string destFilePath);

        // base maps and municipalities
        string GetAlapterkepIbnPathsToRect(string ServerAlapterkepFolder, string LocalAlapterkepFolder, double x0, double y0, double x1, double y1);
        string GetAndCopyAlapterkepIbnPaths(int Year, string TelepulesNevek, string LocalAlapterkepFolder);
        string GetAlapterkepEvek();
        /// <summary>
        /// Returned to COM as a SAFEARRAY of BSTR, which VB6 receives as a String array.
        /// </summary>
        string[] GetTelepulesKontur(int year, double x0, double y0);
        string GetTelepulesNamesFromTrackId(int Year, int TrackId);
        string GetTelepulesNamesFromTavkabelId(int Year, int TavkabelId);

        // other
        double[] GetTerrainLength();
        string GetSettingValue(string SettingName);
        /// <summary>
        /// Each element is a NameKeyRow, whose AutoDual class interface lets VB6 read its fields.
        /// </summary>
        NameKeyRow[] NameKeyTable();
        void testTransaction(string userName);
        /// <summary>
        /// DateTime marshals as a COM DATE, a VB6 Date, while LoadTracksToMdb takes its MaxDate as
        /// a string.
        /// </summary>
        void ShowTransactionId(DateTime maxDate);
    }

    // COM source interface of SylelinConnection's events
    [ComVisible(true)]
    [Guid("AAAAAAA3-45C3-4BC5-BC0B-E474F4C3C83F")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISqlVb6ConnectionEvents
    {
        /// <summary>
        /// The host's event sink dispatches on DispId 1, and the event on SylelinConnection is
        /// connected to this method by its name OnMessage.
        /// </summary>
        [DispId(1)]
        void OnMessage(string message);
    }
}
