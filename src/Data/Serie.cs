/*
 * Maps a serie row. Unlike Issue.ID, this ID is not generated by the database, so the code that
 * inserts a row must set it.
 */
using System.Data.Linq.Mapping;

namespace MdcuCompanion.Data
{
	[Table]
	public sealed class Serie
	{
		[Column(IsPrimaryKey = true)]
		public int ID { get; set; }
		[Column]
		public string Name { get; set; }
		[Column]
		public string FullName { get; set; }
		[Column]
		public bool Ongoing { get; set; }
		[Column]
		public int? StartYear { get; set; }
	}
}
