// Stand-in for SQL Server Compact 3.5's engine: CreateDatabase makes the empty database file, here
// an SQLite file through Mono.Data.Sqlite.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public sealed class SqlCeEngine
	{
		readonly string m_connectionString;

		public SqlCeEngine(string connectionString)
		{
			m_connectionString = connectionString;
		}

		public void CreateDatabase()
		{
			var builder = new DbConnectionStringBuilder { ConnectionString = m_connectionString };
			SqliteConnection.CreateFile((string)builder["Data Source"]);
		}
	}
}
