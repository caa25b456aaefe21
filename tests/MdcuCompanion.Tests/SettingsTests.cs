/*
 * These tests check how UserSettings.Instance is loaded from settings.xml and settings.bak. Each
 * read runs in a new AppDomain, so Instance is built there from the files on disk. The result
 * comes back as one string in a fixed field order.
 */
using System;
using System.IO;
using MdcuCompanion.Data;
using MdcuCompanion.Model;
using Xunit;

namespace MdcuCompanion.Tests
{
	public sealed class SettingsTests
	{
		static string FirstRead()
		{
			// A new domain with the same setup starts with no Instance built. Its result is passed
			// back through the domain's data, as a string.
			var domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(ReadInstance);
				return (string)domain.GetData("settings");
			}
			finally
			{
				// The domain is unloaded even if the read throws.
				AppDomain.Unload(domain);
			}
		}

		static void ReadInstance()
		{
			var s = UserSettings.Instance;
			// Fields are joined in this order: status, both sorts, start year, minimum digital
			// issues, one-shot year, formats, one-shot sort, then the read ids joined with commas.
			AppDomain.CurrentDomain.SetData("settings", string.Join(" ", s.SerieStatusFilter, s.SerieSortCriteria1, s.SerieSortCriteria2,
				s.SerieStartYear, s.SerieMinDigitalIssues, s.OneShotStartReleaseYear, s.OneShotFormats, s.OneShotSort, string.Join(",", s.ReadIssues)));
		}

		[Fact]
		public void TruncatedFileFallsBackToTheBackup()
		{
			// settings.xml is cut off in the middle of an element, so loading is expected to fall
			// back to settings.bak.
			File.WriteAllText(UserSettings.GetLocalPath("settings.xml"), "<UserSettings><ReadIssues><int>3");
			File.WriteAllText(UserSettings.GetLocalPath("settings.bak"),
				"<UserSettings><ReadIssues><int>7</int></ReadIssues><SerieStartYear>1975</SerieStartYear></UserSettings>");

			// From the backup come 1975 and read id 7. Every other field keeps its default: All,
			// NameAsc, NameAsc, 1, 1939, Digital, NameAsc.
			Assert.Equal("All NameAsc NameAsc 1975 1 1939 Digital NameAsc 7", FirstRead());
		}

		[Fact]
		public void SaveIsReadBackAndMovesThePreviousFileToTheBackup()
		{
			// This first save creates the file that the second save is expected to move to
			// settings.bak.
			new UserSettings { SerieStartYear = 1990 }.Save();
			var previous = File.ReadAllText(UserSettings.GetLocalPath("settings.xml"));
			var settings = new UserSettings
			{
				SerieStatusFilter = SerieStatusFilter.OngoingOnly,
				SerieSortCriteria1 = SerieSort.StartYearDesc,
				SerieSortCriteria2 = SerieSort.DigitizePercentAsc,
				SerieStartYear = 2001,
				SerieMinDigitalIssues = 4,
				OneShotStartReleaseYear = 1980,
				OneShotFormats = OneShotFormats.Both,
				OneShotSort = OneShotSort.ReleaseDateDesc,
			};
			settings.ReadIssues.Add(5);
			settings.ReadIssues.Add(6);
			settings.Save();

			Assert.Equal("OngoingOnly StartYearDesc DigitizePercentAsc 2001 4 1980 Both ReleaseDateDesc 5,6", FirstRead());
			Assert.Equal(previous, File.ReadAllText(UserSettings.GetLocalPath("settings.bak")));
		}
	}
}
