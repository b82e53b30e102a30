// Stand-in for the Oracle.ManagedDataAccess package (Oracle's .NET Framework driver), which NuGet
// does not serve here. Written for this project from its callers: the factory that
// DbProviderFactories hands to MdcDatabase and the connection string builder that MdcWebApiConfig
// uses. Oracle Database is an engine that can't be had here: the connection is a plain stand-in
// that refuses to open.
using System;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleClientFactory : DbProviderFactory
    {
        public static readonly OracleClientFactory Instance = new OracleClientFactory();

        public override DbConnection CreateConnection()
        {
            return new OracleConnection();
        }
    }

    public sealed class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
        public OracleConnectionStringBuilder() { }

        public OracleConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }
    }

    public sealed class OracleConnection : DbConnection
    {
        public override string ConnectionString { get; set; }
        public override string Database { get { return ""; } }
        public override string DataSource { get { return ""; } }
        public override string ServerVersion { get { return ""; } }
        public override ConnectionState State { get { return ConnectionState.Closed; } }

        public override void Open()
        {
            throw new NotSupportedException("Oracle Database can't be reached here: Oracle.ManagedDataAccess is a stand-in without a database engine.");
        }

        public override void Close() { }
        public override void ChangeDatabase(string databaseName) { Open(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { Open(); return null; }
        protected override DbCommand CreateDbCommand() { Open(); return null; }
    }
}
