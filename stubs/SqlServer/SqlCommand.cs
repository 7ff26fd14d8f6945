// Part of the SQL Server stand-in (see SqlConnection.cs): commands and their parameters.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Types;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand
    {
        private SqlConnection connection;
        private SqlTransaction transaction;
        private readonly SqlParameterCollection parameters = new SqlParameterCollection();

        public SqlCommand()
        {
            CommandTimeout = 30;
        }

        public SqlCommand(string cmdText)
            : this()
        {
            CommandText = cmdText;
        }

        public SqlCommand(string cmdText, SqlConnection connection)
            : this(cmdText)
        {
            this.connection = connection;
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction)
            : this(cmdText, connection)
        {
            this.transaction = transaction;
        }

        public override string CommandText { get; set; }

        /// <summary>
        /// Stored but never applied to the SQLite command, so no command times out here; SqlClient
        /// stops a command that runs longer than this many seconds.
        /// </summary>
        public override int CommandTimeout { get; set; }

        /// <summary>
        /// Stored but never read: CommandText always runs as a T-SQL batch here, while SqlClient
        /// runs it as a stored procedure name under CommandType.StoredProcedure.
        /// </summary>
        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        public new SqlTransaction Transaction
        {
            get { return transaction; }
            set { transaction = value; }
        }

        public new SqlParameterCollection Parameters
        {
            get { return parameters; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (SqlConnection)value; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = (SqlTransaction)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameters; }
        }

        public new SqlParameter CreateParameter()
        {
            return new SqlParameter();
        }

        public new SqlDataReader ExecuteReader()
        {
            return (SqlDataReader)ExecuteDbDataReader(CommandBehavior.Default);
        }

        public override int ExecuteNonQuery()
        {
            if (connection.IsMaster && connection.State == ConnectionState.Open && connection.TryCreateDatabase(CommandText))
                return -1;
            // Each statement counts at least zero rows, so a batch of only DDL gives 0 here, where
            // SqlClient returns -1.
            return Statements().Sum(statement => Run(statement));
        }

        public override object ExecuteScalar()
        {
            using (SqlDataReader reader = ExecuteReader())
                return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
        }

        /// <summary>
        /// Does nothing here, unlike SqlClient, which prepares the command on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        /// <summary>
        /// Does nothing here; SqlClient tries to cancel the running command.
        /// </summary>
        public override void Cancel()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            List<string> statements = Statements();
            // Earlier statements only run and their results are dropped, so the reader gives just
            // the last statement's rows; SqlClient returns each result set through NextResult.
            for (int i = 0; i < statements.Count - 1; i++)
                Run(statements[i]);
            SqliteCommand last = Sqlite(statements.Last());
            var reader = new SqlDataReader(last, last.ExecuteReader(), behavior, connection);
            TSql.NoteSchemaChange(statements.Last(), connection.Sqlite, transaction == null ? null : transaction.Sqlite);
            return reader;
        }

        private int Run(string statement)
        {
            int affected;
            using (SqliteCommand command = Sqlite(statement))
                affected = Math.Max(0, command.ExecuteNonQuery());
            TSql.NoteSchemaChange(statement, connection.Sqlite, transaction == null ? null : transaction.Sqlite);
            return affected;
        }

        // checks the connection and transaction as SqlClient does, and splits the batch
        private List<string> Statements()
        {
            if (connection == null)
                throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
            if (connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");
            // a completed transaction is ignored
            if (transaction != null && transaction.Connection == null)
                transaction = null;
            if (connection.PendingTransaction != transaction)
                throw new InvalidOperationException(transaction == null
                    ? "ExecuteReader requires the command to have a transaction when the connection assigned to the command is in a pending local transaction.  The Transaction property of the command has not been initialized."
                    : "The transaction is either not associated with the current connection or has been completed.");
            if (string.IsNullOrEmpty(CommandText))
                throw new InvalidOperationException("ExecuteReader: CommandText property has not been initialized");
            List<string> statements = TSql.Statements(CommandText)
                .Select(s => TSql.Rewrite(s, connection.Database))
                .Where(s => s.Trim().Length > 0)
                .ToList();
            if (statements.Count == 0)
                statements.Add("SELECT NULL WHERE 0");
            return statements;
        }

        private SqliteCommand Sqlite(string sql)
        {
            var command = new SqliteCommand(sql, connection.Sqlite, transaction == null ? null : transaction.Sqlite);
            // Only parameters named in the SQL are passed, all as input; Direction is ignored, so
            // output parameters never get a value back, unlike SqlClient.
            foreach (SqlParameter parameter in parameters)
            {
                string name = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
                if (Regex.IsMatch(sql, Regex.Escape(name) + @"(?!\w)", RegexOptions.IgnoreCase))
                    command.Parameters.Add(new SqliteParameter(name, Stored(parameter.Value)));
            }
            return command;
        }

        // a parameter value as the stand-in keeps it
        private static object Stored(object value)
        {
            if (value == null || value == DBNull.Value)
                return DBNull.Value;
            if (value is SqlGeometry)
                return (object)TSql.StoredGeometry((SqlGeometry)value) ?? DBNull.Value;
            if (value is DateTime)
                return ((DateTime)value).ToString(TSql.DateTimeFormat, CultureInfo.InvariantCulture);
            if (value is Guid)
                return ((Guid)value).ToString("N");
            if (value is bool)
                return (bool)value ? 1 : 0;
            if (value is Enum)
                return Convert.ToInt32(value);
            return value;
        }
    }

    public sealed class SqlParameter : DbParameter
    {
        private SqlDbType sqlDbType = SqlDbType.NVarChar;

        public SqlParameter()
        {
            SourceVersion = DataRowVersion.Current;
            Direction = ParameterDirection.Input;
        }

        public SqlParameter(string parameterName, object value)
            : this()
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// SqlDbType and DbType are kept apart here; in SqlClient setting either one sets the other
        /// to match.
        /// </summary>
        public SqlDbType SqlDbType
        {
            get { return sqlDbType; }
            set { sqlDbType = value; }
        }

        public override DbType DbType { get; set; }

        public override ParameterDirection Direction { get; set; }

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> items = new List<SqlParameter>();

        public override int Count
        {
            get { return items.Count; }
        }

        public override object SyncRoot
        {
            get { return items; }
        }

        public override bool IsFixedSize
        {
            get { return false; }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override bool IsSynchronized
        {
            get { return false; }
        }

        public new SqlParameter this[string parameterName]
        {
            // A missing name gives the list's ArgumentOutOfRangeException here; SqlClient throws
            // IndexOutOfRangeException.
            get { return items[IndexOf(parameterName)]; }
        }

        public SqlParameter Add(SqlParameter value)
        {
            // Accepts null and a parameter already held by another collection; SqlClient rejects
            // both with an exception.
            items.Add(value);
            return value;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return Add(new SqlParameter(parameterName, null) { SqlDbType = sqlDbType });
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
        {
            return Add(new SqlParameter(parameterName, null) { SqlDbType = sqlDbType, Size = size });
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }

        public override int Add(object value)
        {
            items.Add((SqlParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
                Add(value);
        }

        public override void Clear()
        {
            items.Clear();
        }

        public override bool Contains(object value)
        {
            return items.Contains(value as SqlParameter);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return items.IndexOf(value as SqlParameter);
        }

        public override int IndexOf(string parameterName)
        {
            return items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value)
        {
            items.Insert(index, (SqlParameter)value);
        }

        public override void Remove(object value)
        {
            items.Remove(value as SqlParameter);
        }

        public override void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            items.RemoveAt(IndexOf(parameterName));
        }

        protected override DbParameter GetParameter(int index)
        {
            return items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return this[parameterName];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            items[index] = (SqlParameter)value;
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            items[IndexOf(parameterName)] = (SqlParameter)value;
        }
    }
}
