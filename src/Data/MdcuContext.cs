/*
 * Opens the local database file through LINQ to SQL and exposes its three tables. The constructor
 * is private, so Open is the only way in, and Open creates the database the first time.
 */
using System.Data.Linq;

namespace MdcuCompanion.Data
{
	public sealed class MdcuContext : DataContext
	{
		MdcuContext(string fileName)
			: base(fileName)
		{
		}

		public Table<Serie> Series { get { return GetTable<Serie>(); } }
		public Table<Issue> Issues { get { return GetTable<Issue>(); } }
		public Table<PropertySet> PropertySets { get { return GetTable<PropertySet>(); } }

		public static MdcuContext Open()
		{
			var context = new MdcuContext(UserSettings.GetLocalPath("MdcuCompanion.sdf"));
			if (!context.DatabaseExists())
				context.CreateDatabase();
			return context;
		}
	}
}
