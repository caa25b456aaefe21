// Stand-in for SQL Server Compact 3.5's ADO.NET provider, which is Windows-only and served by no
// registry: the factory that LINQ to SQL finds under the invariant name System.Data.SqlServerCe.3.5.
using System.Data.Common;

namespace System.Data.SqlServerCe
{
	public sealed class SqlCeProviderFactory : DbProviderFactory
	{
		public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

		public override DbConnection CreateConnection()
		{
			return new SqlCeConnection();
		}
	}
}
