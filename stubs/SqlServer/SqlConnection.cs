// Stand-in for SQL Server, which cannot run on this machine: a look-alike of the SqlClient types
// that the project uses (SqlConnection, SqlTransaction, SqlCommand, SqlParameter(Collection),
// SqlDataReader, SqlDataAdapter, SqlCommandBuilder), on the System.Data.Common bases, handing the
// work to SQLite through Mono.Data.Sqlite. Compiled into the library, these types take the place
// of the framework's System.Data.SqlClient.
// A database is the file <Data Source>/<Initial Catalog>.db ("." is the current folder); each
// command's T-SQL is rewritten for SQLite (TSql.cs); values come back in SQL Server's types.
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        private string connectionString;
        private ConnectionState state = ConnectionState.Closed;

        static SqlConnection()
        {
            TSql.RegisterFunctions();
        }

        public SqlConnection()
        {
        }

        public SqlConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Sqlite { get; private set; }

        internal SqlTransaction PendingTransaction { get; set; }

        public override string ConnectionString
        {
            get { return connectionString; }
            // Can be changed while open here; SqlClient throws InvalidOperationException unless
            // the connection is closed.
            set { connectionString = value; }
        }

        public override string Database
        {
            get { return new SqlConnectionStringBuilder(connectionString).InitialCatalog; }
        }

        public override string DataSource
        {
            get { return new SqlConnectionStringBuilder(connectionString).DataSource; }
        }

        public override string ServerVersion
        {
            // A fixed version, where SqlClient reports the version of the server it is connected
            // to.
            get { return "13.00.0000"; }
        }

        public override ConnectionState State
        {
            get { return state; }
        }

        // the folder that holds the databases of the server named in Data Source
        internal string Folder
        {
            get
            {
                string dataSource = DataSource;
                return dataSource.Length == 0 || dataSource == "." ? Directory.GetCurrentDirectory() : dataSource;
            }
        }

        internal bool IsMaster
        {
            get { return Database.Length == 0 || string.Equals(Database, "master", StringComparison.OrdinalIgnoreCase); }
        }

        internal string DatabaseFile(string catalog)
        {
            return Path.Combine(Folder, catalog + ".db");
        }

        public override void Open()
        {
            if (state == ConnectionState.Open)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            string path = IsMaster ? ":memory:" : DatabaseFile(Database);
            if (!IsMaster && !File.Exists(path))
                throw new InvalidOperationException(string.Format(
                    "Cannot open database \"{0}\" requested by the login. The login failed.", Database));
            Sqlite = new SqliteConnection("Data Source=" + path + ";Version=3");
            Sqlite.Open();
            TSql.Prepare(Sqlite);
            state = ConnectionState.Open;
        }

        public override void Close()
        {
            if (state != ConnectionState.Open)
                return;
            if (PendingTransaction != null)
                PendingTransaction.Rollback();
            Sqlite.Close();
            Sqlite = null;
            state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
            // Always throws here, while SqlClient switches the open connection to the named
            // database.
            throw new NotSupportedException("ChangeDatabase");
        }

        public SqlTransaction BeginTransaction(string transactionName)
        {
            // The transaction name is dropped here; SqlClient names the server transaction with
            // it.
            return (SqlTransaction)BeginDbTransaction(IsolationLevel.ReadCommitted);
        }

        public new SqlCommand CreateCommand()
        {
            return new SqlCommand(null, this);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // The requested isolation level is ignored and every transaction reports
            // ReadCommitted, while SqlClient begins the transaction at the level asked for.
            if (state != ConnectionState.Open)
                throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            if (PendingTransaction != null)
                throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            PendingTransaction = new SqlTransaction(this, Sqlite.BeginTransaction());
            return PendingTransaction;
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        // CREATE DATABASE [name], run on the master database, makes an empty database file
        internal bool TryCreateDatabase(string sql)
        {
            Match create = Regex.Match(sql, @"^\s*CREATE\s+DATABASE\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
            if (!create.Success)
                return false;
            string path = DatabaseFile(create.Groups[1].Value);
            if (File.Exists(path))
                throw new InvalidOperationException(string.Format(
                    "Database '{0}' already exists. Choose a different database name.", create.Groups[1].Value));
            Directory.CreateDirectory(Folder);
            using (var database = new SqliteConnection("Data Source=" + path + ";Version=3"))
            {
                database.Open();
                TSql.Prepare(database);
            }
            return true;
        }
    }

    public sealed class SqlTransaction : DbTransaction
    {
        private SqlConnection connection;
        private SqliteTransaction sqlite;

        internal SqlTransaction(SqlConnection connection, SqliteTransaction sqlite)
        {
            this.connection = connection;
            this.sqlite = sqlite;
        }

        // null once the transaction is committed or rolled back, as in SqlClient
        public new SqlConnection Connection
        {
            get { return connection; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return IsolationLevel.ReadCommitted; }
        }

        internal SqliteTransaction Sqlite
        {
            get { return sqlite; }
        }

        public override void Commit()
        {
            Complete().Commit();
        }

        public override void Rollback()
        {
            Complete().Rollback();
        }

        private SqliteTransaction Complete()
        {
            if (connection == null)
                throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            SqliteTransaction completing = sqlite;
            connection.PendingTransaction = null;
            connection = null;
            sqlite = null;
            return completing;
        }
    }
}
