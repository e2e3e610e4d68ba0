namespace Microsoft.Data.SqlClient
{
    public class SqlConnection : System.Data.Common.DbConnection { public SqlConnection(string s){} public override string ConnectionString {get;set;} = ""; public override string Database=>""; public override string DataSource=>""; public override string ServerVersion=>""; public override System.Data.ConnectionState State=>default; public override void ChangeDatabase(string d){} public override void Close(){} public override void Open(){} protected override System.Data.Common.DbTransaction BeginDbTransaction(System.Data.IsolationLevel l)=>null!; protected override System.Data.Common.DbCommand CreateDbCommand()=>null!; }
}
