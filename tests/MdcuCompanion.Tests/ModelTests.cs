/*
 * These tests build view models and helper sets in memory and check how they derive tooltips,
 * links, numbers and read marks. Read marks go through UserSettings.Instance, so that test also
 * checks the saved settings.xml.
 */
using System;
using System.IO;
using System.Linq;
using MdcuCompanion.Data;
using MdcuCompanion.Model;
using Xunit;

namespace MdcuCompanion.Tests
{
	public sealed class ModelTests
	{
		[Fact]
		public void NumberToolTipGivesTheEarliestDateOfTheDatedIssues()
		{
			// The tooltip is expected to end with the earliest ReleaseDate among the issues that
			// have one. The variant's 2011-5-1 beats 2012-4-1, and the undated digital issue is
			// ignored.
			var number = new NumberVM { Number = 1, DigitalCount = 1, PaperCount = 2 };
			number.Issues.Add(new IssueVM { Name = "X #1", PaperID = 1, ReleaseDate = new DateTime(2012, 4, 1) });
			number.Issues.Add(new IssueVM { Name = "X #1", DigitalID = 2 });
			number.Issues.Add(new IssueVM { Name = "X #1 (variant)", PaperID = 3, ReleaseDate = new DateTime(2011, 5, 1) });

			Assert.EndsWith(Environment.NewLine + IssueVM.GetDateString(new DateTime(2011, 5, 1)), number.ToolTip);
		}

		[Fact]
		public void ReadMarksAreStoredByDigitalIdAndSaved()
		{
			// Marking an issue as read stores its DigitalID in ReadIssues and writes settings.xml
			// right away.
			new IssueVM { Name = "A", DigitalID = 77 }.HaveReadIt = true;
			Assert.Contains(77, UserSettings.Instance.ReadIssues);
			Assert.Contains("<int>77</int>", File.ReadAllText(UserSettings.GetLocalPath("settings.xml")));

			var number = new NumberVM();
			number.Issues.Add(new IssueVM { Name = "B", PaperID = 10 });
			number.Issues.Add(new IssueVM { Name = "B", DigitalID = 88 });
			number.Issues.Add(new IssueVM { Name = "B (variant)", DigitalID = 89 });
			// Only 88 is expected to be marked: not the paper-only issue, and not the variant 89.
			number.HaveReadIt = true;
			Assert.True(number.HaveReadIt);
			Assert.Contains(88, UserSettings.Instance.ReadIssues);
			Assert.DoesNotContain(89, UserSettings.Instance.ReadIssues);

			// After the variant is also marked, clearing the number must still make it report
			// unread.
			number.Issues[2].HaveReadIt = true;
			number.HaveReadIt = false;
			Assert.False(number.HaveReadIt);
		}

		[Fact]
		public void NumberLinksListDigitalBeforePaperEachByName()
		{
			var number = new NumberVM();
			number.Issues.Add(new IssueVM { Name = "A", PaperID = 1 });
			number.Issues.Add(new IssueVM { Name = "C", DigitalID = 2 });
			number.Issues.Add(new IssueVM { Name = "B", DigitalID = 3, PaperID = 4 });

			// An issue with both IDs gives two links. Digital links, sorted by name, come before
			// paper links, also sorted by name.
			Assert.Equal(new[] { "(d) B", "(d) C", "(p) A", "(p) B" }, number.Links.Select(x => x.FullName));
			Assert.Equal("http://marvel.com/digital_comics/issue/3/B", number.Links.First().Url);
			// The number is taken from "#" onward, and a name without "#" gives an empty string.
			Assert.Equal("#12", new IssueVM { Name = "Hulk #12" }.ExtendedNumber);
			Assert.Equal("", new IssueVM { Name = "Hulk Annual" }.ExtendedNumber);
		}

		[Fact]
		public void SparseSetEnumeratesOnlyTheSlotsThatWereSet()
		{
			// Count is the highest index set plus one: setting slot 5 gives 6. Unset slots read as
			// null and are skipped when enumerating.
			var set = new MdcuSet<object>();
			object a = new object(), b = new object();
			set[2] = a;
			set[5] = b;
			Assert.Null(set[9]);

			Assert.Equal(6, set.Count);
			Assert.Equal(new[] { a, b }, set);
			Assert.Equal(new[] { b, a }, set.Reverse());
		}

		[Fact]
		public void SignedSetKeepsNegativesApartAndFillsTheGaps()
		{
			// Reading an index creates its item and fills the gap in between. Going from -1 to 3
			// gives five items, and -1 is a different item from 1.
			var set = new MdcuAutoSignedSet<object>();
			var minusOne = set[-1];
			var three = set[3];

			Assert.NotSame(minusOne, set[1]);
			Assert.NotSame(set[0], minusOne);
			Assert.Equal(-1, set.Min);
			Assert.Equal(3, set.Max);
			Assert.Equal(5, set.Count());
			Assert.Same(minusOne, set.First());
			Assert.Same(three, set.Last());
		}

		[Fact]
		public void NameToUrlPartFoldsOtherCharacters()
		{
			// The space and parenthesis between the words become one underscore, and the trailing
			// ")!" is dropped.
			Assert.Equal("Spider-Man_2011", WebHelper.NameToUrlPart("Spider-Man (2011)!"));
			Assert.Equal("", WebHelper.NameToUrlPart(""));
		}
	}
}
