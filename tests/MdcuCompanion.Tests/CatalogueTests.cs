/*
 * These tests write fake listing pages into the local cache, each with a chosen write time. They
 * then run MarvelSpider.BeginUpdate through TestClient, wait on its events and read back the
 * database tables. FirstRun is the class fixture: xUnit builds it once and it fills the catalogue,
 * so the tests share one database and one set of cache files. Test parallelization is turned off
 * for the assembly because all tests use those same files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MdcuCompanion.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MdcuCompanion.Tests
{
	/// <summary>
	/// Records the progress the updater reports. Full is signalled when progress reaches the
	/// maximum, and Completed is signalled when the updater calls OnUpdateCompleted. Tests block on
	/// these events from their own thread.
	/// </summary>
	public sealed class TestClient : IUpdaterClient
	{
		public readonly ManualResetEvent Completed = new ManualResetEvent(false);
		public readonly ManualResetEvent Full = new ManualResetEvent(false);
		double m_progress;

		public bool IsScanning { get; set; }
		public double UpdateProgressMax { get; set; }
		public double UpdateProgress
		{
			get { return m_progress; }
			set
			{
				m_progress = value;
				// The comparison is exact, so Full is set only when an assigned value equals the
				// current maximum: with a maximum of 2.0, assigning 2.0 sets it but 1.999 does
				// not.
				if (value == UpdateProgressMax)
					Full.Set();
			}
		}

		public void OnUpdateCompleted()
		{
			Completed.Set();
		}
	}

	public static class Pages
	{
		/// <summary>
		/// {0} is filled with a start date in the form the tests use, such as "1939-1-01".
		/// </summary>
		public const string Paper = "http://marvel.com/comic_books/browse/date/{0}/after?&limit=100";
		public const string Digital = "http://marvel.com/digital_comics/browse/date/{0}/after?&limit=100";

		/// <summary>
		/// Builds a minimal listing page from the serie block, an optional result count and the
		/// items, then saves it in the cache.
		/// </summary>
		public static void Write(string url, DateTime time, string series, int total, params string[] items)
		{
			var directory = UserSettings.GetLocalPath("cache");
			Directory.CreateDirectory(directory);
			// The file name is NameToUrlPart of the whole URL, so a URL with "&offset=100" gets a
			// file of its own.
			var file = Path.Combine(directory, WebHelper.NameToUrlPart(url));
			File.WriteAllText(file, "<html><body>" + series +
				(total > 0 ? "<div id=\"cl_total_summary\"><span>" + total + "</span> results</div>" : "") +
				"<ul id=\"browse_results\">" + string.Concat(items) + "</ul></body></html>");
			// The later-run test writes its two pages one day apart and expects LastUpdate to
			// equal the earlier of the two times.
			File.SetLastWriteTimeUtc(file, time);
		}

		/// <summary>
		/// Label ids count up from 1001, so the first label is serie_1001 and the second is
		/// serie_1002. The tests expect these as the serie IDs.
		/// </summary>
		public static string Series(params string[] labels)
		{
			return "<div><div><input name=\"seriesId\" /></div>" +
				string.Concat(labels.Select((x, i) => "<label for=\"serie_" + (1001 + i) + "\">" + x + "</label>")) + "</div>";
		}

		/// <summary>
		/// The rating panel is written only when votes &gt; 0. Slot i is "filled" while score &gt;=
		/// i + 1 and "half-filled" when score is exactly i + 0.5. For example, 2.5 gives filled,
		/// filled, half-filled, empty, empty. Paper titles get the "View: " prefix.
		/// </summary>
		public static string Item(bool paper, int id, string title, string date, double score, int votes, string text)
		{
			var rating = "";
			if (votes > 0)
			{
				rating = "<ul class=\"ratingPanel aggregateRating\">";
				for (int i = 0; i < 5; i++)
					rating += "<li class=\"" + (score >= i + 1 ? "filled" : score == i + 0.5 ? "half-filled" : "empty") + "\"></li>";
				rating += "<li class=\"count\">(" + votes + " votes)</li></ul>";
			}
			return "<li><a class=\"thumbnail\" title=\"" + (paper ? "View: " : "") + title + "\" href=\"/issue/" + id + "/x\"><img src=\"" + id + ".jpg\" /></a>" +
				rating + "<p class=\"browse_result_description\">" + text + "</p><p class=\"browse_result_sale grid-hidden\">" + date + "</p></li>";
		}

		/// <summary>
		/// Waits up to 60 seconds for OnUpdateCompleted and fails the test if it does not come.
		/// </summary>
		public static TestClient Run()
		{
			var client = new TestClient();
			MarvelSpider.BeginUpdate(client);
			Assert.True(client.Completed.WaitOne(60000));
			return client;
		}
	}

	public sealed class FirstRun
	{
		/// <summary>
		/// 600 characters in three blocks of 256, 256 and 88, so each split point falls where the
		/// letter changes.
		/// </summary>
		public static readonly string LongText = new string('a', 256) + new string('b', 256) + new string('c', 88);
		public readonly TestClient Client;
		public readonly Serie[] Series;
		public readonly Issue[] Issues;
		public readonly PropertySet[] PropertySets;

		/// <summary>
		/// Writes the pages that a first run is expected to request, starting from 1939-1-01, then
		/// runs the update and takes a snapshot of all three tables.
		/// </summary>
		public FirstRun()
		{
			var now = DateTime.UtcNow;
			var paper = string.Format(Pages.Paper, "1939-1-01");
			Pages.Write(paper, now, Pages.Series("Spider-Man (2011 - 2013)", "Hulk (2008 - Present)"), 101,
				Pages.Item(true, 501, "Spider-Man (2011) #1", "Orig. Published: Jan 05, 2011<br />Price: $3.99", 2.5, 12, LongText),
				Pages.Item(true, 502, "Spider-Man (2011) #12.1", "Orig. Published: Feb 02, 2012", 0, 0, "Point one"));
			// The second paper page holds the 101st result, Hulk #3, after offset 100.
			Pages.Write(paper + "&offset=100", now, "", 101,
				Pages.Item(true, 503, "Hulk (2008) #3", "Orig. Published: Mar 03, 2009", 0, 0, "Smash"));
			// The digital Spider-Man #1 has the same title as paper item 501 and is expected to
			// merge with it. The "2012-03-00" date, which has day 00, is expected to read as
			// 2012-03-01.
			Pages.Write(string.Format(Pages.Digital, "1939-1-01"), now, "", 0,
				Pages.Item(false, 9001, "Spider-Man (2011) #1", "<span><time datetime=\"2011-01-05\">Orig. Published: Jan 5, 2011</time></span><span><time datetime=\"2012-03-00\">Mar 2012</time></span>", 4, 3, "Other text"),
				Pages.Item(false, 9002, "Some One-Shot", "<span><time datetime=\"2013-05-06\">May 2013</time></span>", 1, 2, "Alone"));

			Client = Pages.Run();
			using (var context = MdcuContext.Open())
			{
				Series = context.Series.ToArray();
				Issues = context.Issues.ToArray();
				PropertySets = context.PropertySets.ToArray();
			}
		}
	}

	public sealed class CatalogueTests : IClassFixture<FirstRun>
	{
		readonly FirstRun m_first;

		public CatalogueTests(FirstRun first)
		{
			m_first = first;
		}

		[Fact]
		public void FirstRunFillsTheCatalogueFromTheListingPages()
		{
			Assert.Equal(2.0, m_first.Client.UpdateProgress);
			Assert.Equal(m_first.Client.UpdateProgressMax, m_first.Client.UpdateProgress);

			// Name is FullName with the end year cut off. "2013" marks a serie as ended, while
			// "Present" marks it as ongoing.
			var spider = m_first.Series.Single(x => x.ID == 1001);
			Assert.Equal("Spider-Man (2011)", spider.Name);
			Assert.Equal("Spider-Man (2011 - 2013)", spider.FullName);
			Assert.False(spider.Ongoing);
			Assert.Equal(2011, spider.StartYear);
			var hulk = m_first.Series.Single(x => x.ID == 1002);
			Assert.Equal("Hulk (2008)", hulk.Name);
			Assert.True(hulk.Ongoing);
			Assert.Equal(2008, hulk.StartYear);

			// Five items are written, but paper 501 and digital 9001 share a title, which leaves
			// four rows.
			Assert.Equal(4, m_first.Issues.Length);
			var issue = m_first.Issues.Single(x => x.Name == "Spider-Man (2011) #1");
			Assert.Equal(501, issue.PaperID);
			Assert.Equal(9001, issue.DigitalID);
			Assert.Equal(1, issue.Number);
			Assert.True(issue.RegularNumber);
			Assert.Equal(1001, issue.SerieID);
			Assert.Equal(12, issue.ScoreCount);
			Assert.Equal(2.5, issue.ScoreValue);
			Assert.Equal(new DateTime(2011, 1, 5), issue.ReleaseDate);
			Assert.Equal(new DateTime(2012, 3, 1), issue.DigitizeDate);
			Assert.Equal("501.jpg", issue.ImageUrl);
			// The three pieces must join back into the exact original text.
			Assert.Equal(FirstRun.LongText, issue.Text1 + issue.Text2 + issue.Text3);
			Assert.Equal(new[] { 256, 256, 88 }, new[] { issue.Text1.Length, issue.Text2.Length, issue.Text3.Length });
			Assert.Null(issue.Text4);
			Assert.Equal(1002, m_first.Issues.Single(x => x.PaperID == 503).SerieID);

			Assert.Equal(DateTime.UtcNow.Date, m_first.PropertySets.Single().LastUpdate.Date);
		}

		[Fact]
		public void TitlesGiveNumberAndSerie()
		{
			// The title "#12.1" is expected to give Number 12, with RegularNumber false.
			var irregular = m_first.Issues.Single(x => x.PaperID == 502);
			Assert.Equal(12, irregular.Number);
			Assert.False(irregular.RegularNumber);
			Assert.Equal(1001, irregular.SerieID);

			// A title without "#" gives no serie and no number. Only a digital date exists, so
			// ReleaseDate stays null.
			var oneShot = m_first.Issues.Single(x => x.DigitalID == 9002);
			Assert.Null(oneShot.SerieID);
			Assert.Null(oneShot.Number);
			Assert.Equal(new DateTime(2013, 5, 6), oneShot.DigitizeDate);
			Assert.Null(oneShot.ReleaseDate);
		}

		[Fact]
		public void LaterRunUpdatesKnownRowsAndAddsNewOnes()
		{
			// Moving LastUpdate to 2014-6-1 makes the run ask for pages dated "2014-6-01", which
			// are the pages written below.
			SetLastUpdate(new DateTime(2014, 6, 1));
			var served = new DateTime(2014, 6, 2, 0, 0, 0, DateTimeKind.Utc);
			Pages.Write(string.Format(Pages.Paper, "2014-6-01"), served.AddDays(1), "", 0,
				Pages.Item(true, 501, "Spider-Man (2011) #1", "Orig. Published: Jan 09, 2015", 5, 3, "Changed"),
				Pages.Item(true, 504, "Hulk (2008) #4", "Orig. Published: Jul 07, 2014", 0, 0, "New"));
			Pages.Write(string.Format(Pages.Digital, "2014-6-01"), served, "", 0,
				Pages.Item(false, 9002, "Some One-Shot", "<span><time datetime=\"2013-05-06\">May 2013</time></span>", 4, 50, "Alone"));
			WebHelper.UseCache = true;

			Pages.Run();

			using (var context = MdcuContext.Open())
			{
				// Row 501 keeps its first-run release date, text and score even though the new
				// paper listing changed them. The digital one-shot, however, takes the new score
				// of 4 from 50 votes.
				var issue = context.Issues.Single(x => x.PaperID == 501);
				Assert.Equal(new DateTime(2011, 1, 5), issue.ReleaseDate);
				Assert.Equal(FirstRun.LongText, issue.Text1 + issue.Text2 + issue.Text3);
				Assert.Equal(12, issue.ScoreCount);
				Assert.Equal(2.5, issue.ScoreValue);

				var oneShot = context.Issues.Single(x => x.DigitalID == 9002);
				Assert.Equal(50, oneShot.ScoreCount);
				Assert.Equal(4.0, oneShot.ScoreValue);

				var added = context.Issues.Single(x => x.PaperID == 504);
				Assert.Equal(1002, added.SerieID);
				Assert.Equal(4, added.Number);
				// The four first-run rows plus new paper item 504 give five.
				Assert.Equal(5, context.Issues.Count());

				Assert.Equal(served, context.PropertySets.Single().LastUpdate);
			}
		}

		[Fact]
		public void SameDayScansNothing()
		{
			// With LastUpdate set to today, progress is expected to reach its 2.0 maximum, but
			// OnUpdateCompleted should not come within 500 ms.
			SetLastUpdate(DateTime.UtcNow.Date);
			var client = new TestClient { UpdateProgressMax = 2.0 };
			MarvelSpider.BeginUpdate(client);

			Assert.True(client.Full.WaitOne(60000));
			Assert.False(client.Completed.WaitOne(500));
		}

		/// <summary>
		/// Single requires exactly one PropertySet row, which the first run leaves behind.
		/// </summary>
		static void SetLastUpdate(DateTime date)
		{
			using (var context = MdcuContext.Open())
			{
				context.PropertySets.Single().LastUpdate = date;
				context.SubmitChanges();
			}
		}
	}
}
