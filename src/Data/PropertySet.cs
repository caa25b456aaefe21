/*
 * Maps the table whose single row, as the tests read it, holds the last update time.
 */
using System;
using System.Data.Linq.Mapping;

namespace MdcuCompanion.Data
{
	[Table]
	public sealed class PropertySet
	{
		[Column(IsPrimaryKey = true, IsDbGenerated = true)]
		public int ID { get; set; }
		[Column]
		public DateTime LastUpdate { get; set; }
	}
}
