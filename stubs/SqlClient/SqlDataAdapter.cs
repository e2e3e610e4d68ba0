// Stand-in for Microsoft.Data.SqlClient.SqlDataAdapter: DbDataAdapter filling DataTable/DataSet from SqlCommand.
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// UpdateBatchSize keeps the base limit of one, unlike SqlDataAdapter.
    /// </summary>
    public sealed class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter() { }
        public SqlDataAdapter(SqlCommand selectCommand) { SelectCommand = selectCommand; }
        public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection) { SelectCommand = new SqlCommand(selectCommandText, selectConnection); }
        public SqlDataAdapter(string selectCommandText, string selectConnectionString)
        {
            SelectCommand = new SqlCommand(selectCommandText, new SqlConnection(selectConnectionString));
        }

        public new SqlCommand? SelectCommand { get => (SqlCommand?)base.SelectCommand; set => base.SelectCommand = value; }
        public new SqlCommand? InsertCommand { get => (SqlCommand?)base.InsertCommand; set => base.InsertCommand = value; }
        public new SqlCommand? UpdateCommand { get => (SqlCommand?)base.UpdateCommand; set => base.UpdateCommand = value; }
        public new SqlCommand? DeleteCommand { get => (SqlCommand?)base.DeleteCommand; set => base.DeleteCommand = value; }
    }
}
