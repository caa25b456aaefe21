/*
 * LINQ to SQL maps each Issue object to one row of its table, and the database generates ID on
 * insert. The nullable columns let a row leave its number, serie, paper or digital identifier and
 * either date empty.
 */
using System;
using System.Data.Linq.Mapping;

namespace MdcuCompanion.Data
{
	[Table]
	public sealed class Issue
	{
		[Column(IsPrimaryKey = true, IsDbGenerated = true)]
		public int ID { get; set; }
		[Column]
		public string Name { get; set; }
		[Column]
		public int? Number { get; set; }
		[Column]
		public bool RegularNumber { get; set; }
		[Column]
		public int? SerieID { get; set; }
		[Column]
		public int? PaperID { get; set; }
		[Column]
		public int? DigitalID { get; set; }
		[Column]
		public DateTime? ReleaseDate { get; set; }
		[Column]
		public DateTime? DigitizeDate { get; set; }
		[Column]
		public string ImageUrl { get; set; }
		[Column]
		public int ScoreCount { get; set; }
		[Column]
		public double ScoreValue { get; set; }
		/// <summary>
		/// The tests expect a long description split over these columns in 256-character pieces:
		/// 600 characters give 256, 256 and 88, and Text4 stays null.
		/// </summary>
		[Column]
		public string Text1 { get; set; }
		[Column]
		public string Text2 { get; set; }
		[Column]
		public string Text3 { get; set; }
		[Column]
		public string Text4 { get; set; }
	}
}
