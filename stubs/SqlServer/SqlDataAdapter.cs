// Part of the SQL Server stand-in (see SqlConnection.cs): the data adapter, and the command
// builder that makes its INSERT, UPDATE and DELETE from the select through DbCommandBuilder.
// UPDATE and DELETE find their row by its key.
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter()
        {
        }

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection)
            : this(new SqlCommand(selectCommandText, selectConnection))
        {
        }

        public event EventHandler<RowUpdatingEventArgs> RowUpdating;

        public new SqlCommand SelectCommand
        {
            get { return (SqlCommand)base.SelectCommand; }
            set { base.SelectCommand = value; }
        }

        protected override void OnRowUpdating(RowUpdatingEventArgs value)
        {
            if (RowUpdating != null)
                RowUpdating(this, value);
        }
    }

    public sealed class SqlCommandBuilder : DbCommandBuilder
    {
        public SqlCommandBuilder()
        {
            QuotePrefix = "[";
            QuoteSuffix = "]";
            ConflictOption = ConflictOption.OverwriteChanges;
        }

        public SqlCommandBuilder(SqlDataAdapter adapter)
            : this()
        {
            DataAdapter = adapter;
        }

        public new SqlCommand GetInsertCommand()
        {
            return (SqlCommand)base.GetInsertCommand();
        }

        public new SqlCommand GetUpdateCommand()
        {
            return (SqlCommand)base.GetUpdateCommand();
        }

        public new SqlCommand GetDeleteCommand()
        {
            return (SqlCommand)base.GetDeleteCommand();
        }

        /// <summary>
        /// Empty here, so generated parameters keep their defaults; SqlClient sets each one's
        /// SqlDbType, size, precision and scale from the schema row.
        /// </summary>
        protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
        {
        }

        protected override string GetParameterName(int parameterOrdinal)
        {
            return "@p" + parameterOrdinal;
        }

        protected override string GetParameterName(string parameterName)
        {
            return "@" + parameterName;
        }

        protected override string GetParameterPlaceholder(int parameterOrdinal)
        {
            return "@p" + parameterOrdinal;
        }

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
            var sqlAdapter = (SqlDataAdapter)adapter;
            if (adapter == DataAdapter)
                sqlAdapter.RowUpdating -= Handler;
            else
                sqlAdapter.RowUpdating += Handler;
        }

        private void Handler(object sender, RowUpdatingEventArgs e)
        {
            RowUpdatingHandler(e);
        }
    }
}
