/*
 * Downloads paged catalog listings of comic issues released after the stored last-update date,
 * parses series and issues out of the HTML, and merges them into the database through an
 * MdcuContext. BeginUpdate runs DoUpdate on the thread pool, which loads the static indexes from
 * the context and then has ScanMarvelDotCom walk every print listing page followed by every
 * digital listing page, reporting progress from 0 to 2. Each page runs ImportSeries before
 * ImportIssuesHelper, so new series are indexed before issue names are matched to them.
 * InsertOrUpdateIssue then merges each parsed IssueTemplate into the issue found by ID or name, or
 * creates a new one, and keeps the static indexes in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using MdcuCompanion.Model;
using System.Threading;
using System.Web;

namespace MdcuCompanion.Data
{
	// Utility class to download and parse the Marvel.com Digital Comics Unlimited catalog, and to save the result into the database.
	public static class MarvelSpider
	{
		#region Private Helpers

		/// <summary>
		/// GetMonth tests these prefixes in order and returns the position plus one, so "Mar" gives
		/// 3.
		/// </summary>
		private static readonly string[] s_months = new string[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
		/// <summary>
		/// Matches a bracketed range such as "(1990 - 1995)", which is 13 characters long; each
		/// year must begin with 1 or 2.
		/// </summary>
		private static string s_yearRangePattern = @"(\([1-2][0-9][0-9][0-9] - [1-2][0-9][0-9][0-9]\))";
		private static string s_simpleYearPattern = @"(\([1-2][0-9][0-9][0-9]\))";
		/// <summary>
		/// Both regexes are built once and shared by all ImportSeries calls.
		/// </summary>
		private static Regex s_yearRangeRegex = new Regex(s_yearRangePattern);
		private static Regex s_simpleYearRegex = new Regex(s_simpleYearPattern);

		#endregion Private Helpers
		#region Caching

		// Indexes loaded from database
		private static Dictionary<string, Serie> s_seriesByName = new Dictionary<string, Serie>();
		/// <summary>
		/// These indexes are static, so they persist across updates; entries are added or
		/// overwritten but never removed. The code treats a null lookup result as "not found".
		/// </summary>
		private static Dictionary<string, Issue> s_issuesByName = new Dictionary<string, Issue>();
		private static MdcuSet<Issue> s_issuesByDigitalID = new MdcuSet<Issue>();
		private static MdcuSet<Issue> s_issuesByPaperID = new MdcuSet<Issue>();
		private static MdcuSet<Serie> s_seriesById = new MdcuSet<Serie>();
		/// <summary>
		/// Loads every series and issue from the context into the indexes. Where two rows share a
		/// name, the one enumerated last wins the name entry. Issues without a digital or print ID
		/// are indexed only by name.
		/// </summary>
		private static void UpdateIndexes(MdcuContext context)
		{
			foreach (var s in context.Series)
			{
				s_seriesById[s.ID] = s;
				s_seriesByName[s.Name] = s;
			}
			foreach (var i in context.Issues)
			{
				if (i.DigitalID.HasValue)
					s_issuesByDigitalID[i.DigitalID.Value] = i;
				if (i.PaperID.HasValue)
					s_issuesByPaperID[i.PaperID.Value] = i;
				s_issuesByName[i.Name] = i;
			}
		}

		#endregion Caching
		#region Update

		/// <summary>
		/// Returns at once. On the same-day path the worker sets progress to its maximum and
		/// returns without calling OnUpdateCompleted.
		/// </summary>
		public static void BeginUpdate(IUpdaterClient client)
		{
			ThreadPool.QueueUserWorkItem(s =>
			{
				DoUpdate(client);
			});
		}

		private static void DoUpdate(IUpdaterClient client)
		{
			using (var context = MdcuContext.Open())
			{
				// The first PropertySet row stores the last update date. With no row, one is
				// created with an early fixed date so the scan covers the whole catalog, and
				// WebHelper.UseCache is set.
				var props = context.PropertySets.FirstOrDefault();
				if (props == null)
				{
					props = new PropertySet { LastUpdate = new DateTime(1939, 1, 1), };
					context.PropertySets.InsertOnSubmit(props);
					WebHelper.UseCache = true;
				}

				var utcnow = DateTime.UtcNow;
				// Compares only the date parts of the current UTC time and the stored value, so at
				// most one scan runs per UTC day.
				if (utcnow.Date == props.LastUpdate.Date)
				{
					client.UpdateProgress = client.UpdateProgressMax;
					return;
				}

				// Must run before the scan, because InsertOrUpdateIssue finds existing issues only
				// through these indexes.
				UpdateIndexes(context);

				ScanMarvelDotCom(context, props.LastUpdate, client);

				// The new last-update date is WebHelper.OldestCacheHit, not utcnow. SubmitChanges
				// also commits a newly inserted PropertySet.
				props.LastUpdate = WebHelper.OldestCacheHit;
				context.SubmitChanges();
			}

			client.OnUpdateCompleted();
		}

		/// <summary>
		/// Queues deletion of all issues and then all series, and commits both in one SubmitChanges
		/// call.
		/// </summary>
		private static void Clear(MdcuContext context)
		{
			context.Issues.DeleteAllOnSubmit(context.Issues.ToArray());
			context.Series.DeleteAllOnSubmit(context.Series.ToArray());
			context.SubmitChanges();
		}

		public static void ScanMarvelDotCom(MdcuContext context, DateTime lastUpdate, IUpdaterClient client)
		{
			// Setup Progress.  Total = new comics + new releases.
			client.IsScanning = false;
			// Progress runs from 0 to 1 for the print listing and from 1 to 2 for the digital
			// listing.
			client.UpdateProgressMax = 2.0;

			// Month is written unpadded and day padded to two digits. The page size of 100 matches
			// the step GetOffsets uses.
			string limitDateFormatted = "http://marvel.com/comic_books/browse/date/{0}-{1}-{2:00}/after?&limit=100";
			string paperUrl = string.Format(limitDateFormatted, lastUpdate.Year, lastUpdate.Month, lastUpdate.Day);
			HtmlDocument doc = ImportPaperIssues(context, paperUrl);

			int[] offsets = GetOffsets(doc).ToArray();
			// With a total of 250, offsets are {100, 200}, so progress goes 1/3 after the first
			// page, then 2/3, then 3/3.
			client.UpdateProgress = 1.0 / (offsets.Length + 1); // First query was done, update.

			for (int i = 0; i < offsets.Length; i++)
			{
				// Each later page reuses the same query and adds only the offset.
				ImportPaperIssues(context, paperUrl + "&offset=" + offsets[i]);
				client.UpdateProgress = (i + 2.0) / (offsets.Length + 1);
			}

			// Digital release of the new comics
			limitDateFormatted = "http://marvel.com/digital_comics/browse/date/{0}-{1}-{2:00}/after?&limit=100";
			string digitalUrl = string.Format(limitDateFormatted, lastUpdate.Year, lastUpdate.Month, lastUpdate.Day);
			doc = ImportDigitalIssues(context, digitalUrl);

			offsets = GetOffsets(doc).ToArray();
			// The same fractions as above, shifted into the second half of the range.
			client.UpdateProgress = 1.0 + (1.0 / (offsets.Length + 1)); // First query was done, update.

			for (int i = 0; i < offsets.Length; i++)
			{
				ImportDigitalIssues(context, digitalUrl + "&offset=" + offsets[i]);
				client.UpdateProgress = 1.0 + ((i + 2.0) / (offsets.Length + 1));
			}
		}

		#endregion Update
		#region Html -> Database

		/// <summary>
		/// Parsed values for one listing item. ID is the print or the digital ID depending on the
		/// page type, and Text1 to Text4 hold the description in chunks of at most 256 characters.
		/// </summary>
		private class IssueTemplate
		{
			public int ID;
			public int? Number;
			public int? SerieID;
			public bool RegularNumber;
			public string Name;
			public string ImageUrl;
			public DateTime? ReleaseDate;
			public DateTime? DigitizeDate;
			public double Score;
			public int ScoreCount;
			public string Text1;
			public string Text2;
			public string Text3;
			public string Text4;
		}

		/// <summary>
		/// Locates the series filter by its input named "seriesId" and goes up two parents to reach
		/// the region holding one label per series. The first integer in each label's "for"
		/// attribute is the series ID. Only unknown IDs create a Serie; known series are left
		/// unchanged.
		/// </summary>
		private static void ImportSeries(MdcuContext context, HtmlDocument doc)
		{
			// Detect region
			var inputRegion = doc.DocumentNode.Descendants("input").FirstOrDefault(x => x.HasAttributeValue("name", "seriesId"));
			if (inputRegion == null)
				return; // Not series region detected.
			inputRegion = inputRegion.ParentNode.ParentNode;

			// Scan series
			foreach (var elemLabel in inputRegion.Descendants("label"))
			{
				var id = ExtractFirstInt(elemLabel.Attributes["for"].Value).Value;
				var serie = s_seriesById[id];
				if (serie == null)
				{
					int? start = null;
					bool ongoing = false;
					var fullname = elemLabel.InnerText;
					var name = fullname;
					if (name.Contains(" - Present"))
					{
						ongoing = true;
						// For "Hulk (2008 - Present)", the index of " - Present" minus 4 points at
						// "2008", and the name becomes "Hulk (2008)".
						start = ExtractFirstInt(name, name.IndexOf(" - Present") - 4);
						name = name.Replace(" - Present", "");
					}
					else
					{
						var match = s_yearRangeRegex.Match(name);
						if (match.Success)
						{
							start = ExtractFirstInt(name, match.Index);
							// Removes the 7 characters " - 1995" that follow "(1990", so "X (1990
							// - 1995)" becomes "X (1990)" with StartYear 1990.
							name = name.Remove(match.Index + 5, 7);
						}
						else
						{
							match = s_simpleYearRegex.Match(name);
							if (match.Success)
							{
								start = ExtractFirstInt(name, match.Index);
							}
						}
					}

					serie = new Serie {  ID = id, Name = name, Ongoing = ongoing, StartYear = start, FullName = fullname };
					context.Series.InsertOnSubmit(serie);
					// Indexed under the shortened name, because issue titles are matched against
					// that form, e.g. "Hulk (2008)".
					s_seriesByName[name] = serie;
					s_seriesById[id] = serie;
				}
			}
			context.SubmitChanges();
		}

		/// <summary>
		/// Returns the downloaded page so the caller can read the paging summary from the first
		/// page.
		/// </summary>
		private static HtmlDocument ImportPaperIssues(MdcuContext context, string url)
		{
			var doc = WebHelper.DownloadHtml(url);
			ImportSeries(context, doc);
			var issues = ImportIssuesHelper(context, doc, scanDigitals: false);
			foreach (var i in issues)
				InsertOrUpdateIssue(context, i, false);
			context.SubmitChanges();
			return doc;
		}

		private static HtmlDocument ImportDigitalIssues(MdcuContext context, string url)
		{
			var doc = WebHelper.DownloadHtml(url);
			ImportSeries(context, doc);
			var issues = ImportIssuesHelper(context, doc, scanDigitals: true);
			foreach (var i in issues)
				InsertOrUpdateIssue(context, i, true);
			context.SubmitChanges();
			return doc;
		}

		/// <summary>
		/// Looks up the issue first by the ID index for this page type, then by exact name. The
		/// name lookup lets a digital listing attach to an issue first seen on a print page.
		/// </summary>
		private static void InsertOrUpdateIssue(MdcuContext context, IssueTemplate tpl, bool isDigital)
		{
			Issue issue;
			bool isNew = false;
			if (isDigital)
				issue = s_issuesByDigitalID[tpl.ID];
			else
				issue = s_issuesByPaperID[tpl.ID];

			if (issue == null)
				s_issuesByName.TryGetValue(tpl.Name, out issue);

			if (issue == null)
			{
				isNew = true;
				issue = new Issue();
			}

			// Update issue
			if (isDigital)
			{
				issue.DigitalID = tpl.ID;
				issue.DigitizeDate = tpl.DigitizeDate;
			}
			else
			{
				issue.PaperID = tpl.ID;
			}
			
			// Name, number and series are always overwritten by the latest page.
			issue.Name = tpl.Name;
			issue.Number = tpl.Number;
			issue.RegularNumber = tpl.RegularNumber;
			issue.SerieID = tpl.SerieID;
			// Release date and image keep the first non-null value ever stored.
			issue.ReleaseDate = issue.ReleaseDate ?? tpl.ReleaseDate;
			issue.ImageUrl = issue.ImageUrl ?? tpl.ImageUrl;

			// The score is replaced only when it is based on more ratings; for example, a stored
			// count of 10 is replaced by 12 but not by 8.
			if (tpl.ScoreCount > issue.ScoreCount)
			{
				issue.ScoreCount = tpl.ScoreCount;
				issue.ScoreValue = tpl.Score;
			}
			// The description is written only once, while Text1 is still empty.
			if (string.IsNullOrEmpty(issue.Text1))
			{
				issue.Text1 = tpl.Text1;
				issue.Text2 = tpl.Text2;
				issue.Text3 = tpl.Text3;
				issue.Text4 = tpl.Text4;
			}

			if (isNew)
			{
				context.Issues.InsertOnSubmit(issue);
				if (isDigital)
					s_issuesByDigitalID[tpl.ID] = issue;
				else
					s_issuesByPaperID[tpl.ID] = issue;
				s_issuesByName[issue.Name] = issue;
			}
		}

		/// <summary>
		/// Parses each li child of "browse_results". Items without a link of class "thumbnail" are
		/// skipped and produce no template.
		/// </summary>
		private static IEnumerable<IssueTemplate> ImportIssuesHelper(MdcuContext context, HtmlDocument doc, bool scanDigitals)
		{
			List<IssueTemplate> templates = new List<IssueTemplate>();

			var resultsBrowse = doc.GetElementbyId("browse_results");
			var itemsNodes = resultsBrowse.ChildNodes.Where(x => x.Name == "li").ToArray();
			foreach (var item in itemsNodes)
			{
				IssueTemplate issue = new IssueTemplate();

				var linkNode = item.Descendants("a").FirstOrDefault(x => MarvelSpider.HasClass(x, "thumbnail"));
				if (linkNode != null)
				{
					// Read Name
					var titleHtml = linkNode.Attributes["title"].Value.Trim();
					if (!scanDigitals)
						titleHtml = titleHtml.Substring(6); // Remove "View: " part
					titleHtml = HttpUtility.HtmlDecode(titleHtml);
					issue.Name = titleHtml;

					// Read ID
					var urlPart = linkNode.Attributes["href"].Value;
					// The ID is the first integer in the link's href, e.g. "/issue/1234/x" gives
					// 1234.
					issue.ID = ExtractFirstInt(urlPart).Value;

					var cleanNamePart = titleHtml;
					var poundSignIndex = titleHtml.LastIndexOf("#");
					// The "#" must be neither the first nor the last character. "Hulk (2008) #12"
					// gives the series part "Hulk (2008)" and the regular number 12. "#1.5" fails
					// int.TryParse, so ExtractInt reads only "1" and RegularNumber stays false.
					if (poundSignIndex > 0 && poundSignIndex < titleHtml.Length - 1)
					{
						// Series and Issue Number
						cleanNamePart = titleHtml.Substring(0, poundSignIndex).Trim();
						var numberPart = titleHtml.Substring(poundSignIndex + 1);
						int result;
						if (int.TryParse(numberPart, out result))
						{
							// Regular number
							issue.Number = result;
							issue.RegularNumber = true;
						}
						else
						{
							// Irregular issue number
							issue.Number = ExtractInt(titleHtml, poundSignIndex + 1);
						}
					}
					Serie serie;
					// SerieID is set only when the text before "#" exactly equals an indexed
					// series name.
					if (s_seriesByName.TryGetValue(cleanNamePart, out serie))
					{
						issue.SerieID = serie.ID;
					}
					var img = linkNode.Descendants("img").First();
					issue.ImageUrl = img.Attributes["src"].Value;

					// Score and number of ratings
					var ratingsNode = item.Descendants("ul").FirstOrDefault(x => MarvelSpider.HasClass(x, "ratingPanel aggregateRating"));
					if (ratingsNode != null)
					{
						var nodes = ratingsNode.Descendants("li").ToArray();
						var score = 0.0;
						for (int i = 0; i < 5; i++)
						{
							var val = nodes[i].Attributes["class"].Value;
							if (val.Contains("half-filled"))
							{
								score = i + 0.5;
								break;
							}
							else if (val.Contains("filled"))
								score = i + 1;
							else
								break;
						}
						issue.ScoreCount = ExtractFirstInt(nodes[5].InnerText).Value;
						issue.Score = score;
					}


					// Description
					var descriptionNode = item.Descendants("p").FirstOrDefault(x => MarvelSpider.HasClass(x, "browse_result_description"));
					if (descriptionNode != null)
					{
						string description = HttpUtility.HtmlDecode(descriptionNode.InnerText.Trim());
						// A 600-character description gives Text1 = 0–255, Text2 = 256–511 and
						// Text3 = 512–599. Anything beyond 1024 characters is dropped.
						if (description.Length <= 256)
							issue.Text1 = description;
						else
						{
							issue.Text1 = description.Substring(0, 256);
							if (description.Length <= 512)
								issue.Text2 = description.Substring(256);
							else
							{
								issue.Text2 = description.Substring(256, 256);
								if (description.Length <= 768)
									issue.Text3 = description.Substring(512);
								else
								{
									issue.Text3 = description.Substring(512, 256);
									if (description.Length <= 1024)
										issue.Text4 = description.Substring(768);
									else
										issue.Text4 = description.Substring(768, 256);
								}
							}
						}
					}

					// Release date
					const string searchStr = "Orig. Published: ";
					// HasClass compares the whole class attribute, so both class names must appear
					// exactly in this order.
					var dateHtml = item.Descendants("p").FirstOrDefault(x => MarvelSpider.HasClass(x, "browse_result_sale grid-hidden"));
					if (scanDigitals)
					{
						// A datetime of "0000-00-00" is skipped. Zero month or day becomes 01 and
						// a zero year becomes a fixed year, so "2010-05-00" parses as May 1. Text
						// starting with the label sets the release date; any other time sets the
						// digitize date.
						var dateNodes = dateHtml.SelectNodes("span/time").ToArray();
						foreach (var dateNode in dateNodes)
						{
							var attr = dateNode.Attributes["datetime"].Value;
							if (attr != "0000-00-00")
							{
								attr = attr.Replace("-00", "-01").Replace("0000", "1939");
								DateTime result;
								if (DateTime.TryParse(attr, out result))
								{
									if (dateNode.InnerText.StartsWith(searchStr))
										issue.ReleaseDate = result;
									else
										issue.DigitizeDate = result;
								}
							}
						}
					}
					else
					{
						// Paper Release Date "Orig. Published: ..", "Price: ..", "UPC: .."
						string str = dateHtml.InnerHtml;
						// For text like "Mar 5, 2008": GetMonth gives 3, the first integer gives
						// the day 5, and the year is read from two characters past the comma.
						int start = str.IndexOf(searchStr) + searchStr.Length;
						string releaseDate = str.Substring(start);
						int indexComma = releaseDate.IndexOf(",") + 2;

						int month = GetMonth(releaseDate);
						int day = ExtractFirstInt(releaseDate).Value;
						int year = ExtractFirstInt(releaseDate, indexComma).Value;

						issue.ReleaseDate = new DateTime(year, month, day);
					}
					templates.Add(issue);
				}
			}
			return templates;
		}

		/// <summary>
		/// Reads the total from the first span of "cl_total_summary" and yields one offset per
		/// extra page: a total of 100 gives none, and 101 gives {100}. If there is no summary,
		/// nothing is yielded.
		/// </summary>
		private static IEnumerable<int> GetOffsets(HtmlDocument doc)
		{
			var summaryNode = doc.GetElementbyId("cl_total_summary");
			if (summaryNode != null)
			{
				var totalStr = summaryNode.ChildNodes.First(x => x.Name == "span").InnerText;
				int total = int.Parse(totalStr);
				int additionalQueries = (total - 1) / 100;
				for (int i = 0; i < additionalQueries; i++)
					yield return (i + 1) * 100;
			}
		}

		#endregion Html -> Database
		#region Helpers

		/// <summary>
		/// Exact match on the whole attribute: class "thumbnail big" does not match "thumbnail".
		/// </summary>
		public static bool HasClass(this HtmlNode node, string value)
		{
			return node.Attributes["class"] != null &&
				   node.Attributes["class"].Value == value;
		}

		public static bool HasAttributeValue(this HtmlNode node, string attribute, string value)
		{
			return node.Attributes[attribute] != null &&
				   node.Attributes[attribute].Value == value;
		}


		/// <summary>
		/// Any text not starting with a known abbreviation falls back to month 1.
		/// </summary>
		private static int GetMonth(string str)
		{
			for (int m = 0; m < 12; m++)
				if (str.StartsWith(s_months[m]))
					return m + 1;
			return 1;
		}

		/// <summary>
		/// Splits a trailing bracketed year part: "X (1990-1995)" returns "X" with 1990 and 1995.
		/// Names not ending in ")" are returned unchanged with both years null.
		/// </summary>
		private static string ParseName(string str, out int? startYear, out int? endYear)
		{
			startYear = endYear = null;
			if (!str.EndsWith(")"))
				return str;

			int yearPart = str.LastIndexOf("(");
			startYear = ExtractInt(str, yearPart + 1);
			int yearRange = str.IndexOf("-", yearPart);
			if (yearRange > 0)
				endYear = ExtractInt(str, yearRange + 1);
			return (str.Substring(0, yearPart).Trim());
		}

		/// <summary>
		/// Skips to the first digit at or after startIndex and reads the whole run of digits;
		/// returns null if there is no digit.
		/// </summary>
		private static int? ExtractFirstInt(string str, int startIndex = 0)
		{
			for (int i = startIndex; i < str.Length; i++)
			{
				if (char.IsDigit(str[i]))
					return ExtractInt(str, i);
			}
			return null;
		}

		/// <summary>
		/// Reads digits only from exactly startIndex and returns null if that character is not a
		/// digit. A run too long for int makes int.Parse throw.
		/// </summary>
		private static int? ExtractInt(string str, int startIndex = 0)
		{
			int count = CountDigits(str, startIndex);
			if (count == 0)
				return null;
			return int.Parse(str.Substring(startIndex, count));
		}

		/// <summary>
		/// Counts consecutive digits from startIndex and stops at the end of the string.
		/// </summary>
		private static int CountDigits(string str, int startIndex = 0)
		{
			int count = 0;
			while (startIndex + count < str.Length && char.IsDigit(str[startIndex + count]))
				count++;
			return count;
		}

		#endregion Helpers
	}
}
