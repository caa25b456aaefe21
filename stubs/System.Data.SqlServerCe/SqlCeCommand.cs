// Stand-in for SQL Server Compact 3.5's command: an SQLite command that rewrites the SQL CE forms
// LINQ to SQL sends which SQLite does not take (TOP, @@IDENTITY and IDENTITY columns).
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
	public sealed class SqlCeCommand : DbCommand
	{
		static readonly Regex s_top = new Regex(@"^SELECT TOP \((\d+)\) (.*)$", RegexOptions.Singleline);

		readonly SqliteCommand m_inner = new SqliteCommand();
		SqlCeConnection m_connection;
		SqlCeTransaction m_transaction;

		public override string CommandText { get; set; }
		public override int CommandTimeout
		{
			get { return m_inner.CommandTimeout; }
			set { m_inner.CommandTimeout = value; }
		}
		public override CommandType CommandType
		{
			get { return m_inner.CommandType; }
			set { m_inner.CommandType = value; }
		}
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource
		{
			get { return m_inner.UpdatedRowSource; }
			set { m_inner.UpdatedRowSource = value; }
		}
		protected override DbConnection DbConnection
		{
			get { return m_connection; }
			set
			{
				m_connection = (SqlCeConnection)value;
				m_inner.Connection = m_connection == null ? null : m_connection.Inner;
			}
		}
		protected override DbTransaction DbTransaction
		{
			get { return m_transaction; }
			set
			{
				m_transaction = (SqlCeTransaction)value;
				m_inner.Transaction = m_transaction == null ? null : m_transaction.Inner;
			}
		}
		protected override DbParameterCollection DbParameterCollection { get { return m_inner.Parameters; } }

		protected override DbParameter CreateDbParameter()
		{
			return m_inner.CreateParameter();
		}

		public override void Cancel()
		{
			m_inner.Cancel();
		}

		/// <summary>
		/// In this stub Prepare does nothing, whereas SQL Server Compact's command prepares the
		/// statement on the data source.
		/// </summary>
		public override void Prepare()
		{
		}

		public override int ExecuteNonQuery()
		{
			return Rewritten().ExecuteNonQuery();
		}

		public override object ExecuteScalar()
		{
			return Rewritten().ExecuteScalar();
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return new SqlCeDataReader(Rewritten().ExecuteReader(behavior));
		}

		/// <summary>
		/// This stub rewrites the text before each run, so "SELECT TOP (1) x" becomes "SELECT x
		/// LIMIT 1". SQL Server Compact runs the text as given.
		/// </summary>
		SqliteCommand Rewritten()
		{
			var text = s_top.Replace(CommandText, "SELECT $2 LIMIT $1");
			text = text.Replace("CONVERT(Int,@@IDENTITY)", "last_insert_rowid()");
			m_inner.CommandText = text.Replace("Int NOT NULL IDENTITY", "INTEGER NOT NULL");
			return m_inner;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				m_inner.Dispose();
			base.Dispose(disposing);
		}
	}
}
