/*
 * A view model for one comic issue, filled from a database Issue by Update, that exposes display
 * strings, a brush, visibility flags and web URLs derived from its IDs and dates. Read status is
 * kept in UserSettings.Instance.ReadIssues, keyed by digital ID. Setting HaveReadIt saves those
 * settings and raises change notifications for HaveReadIt and Foreground. Links yields one entry
 * for each ID that is present.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using MdcuCompanion.Data;
using System.Text;

namespace MdcuCompanion.Model
{
	public sealed class IssueVM : IssueLinkProviderVM
	{
		#region Properties

		/// <summary>
		/// True until Update has been called once.
		/// </summary>
		public bool IsNew
		{
			get { return m_isNew; }
		}
		public string ImageUrl { get; set; }
		/// <summary>
		/// Set only by Update, so assigning Name directly leaves it stale.
		/// </summary>
		public string LowerName { get; set; }
		public string Name { get; set; }
		public string Text { get; set; }
		public int? Number { get; set; }
		public int? PaperID { get; set; }
		public int? DigitalID { get; set; }
		public DateTime? ReleaseDate { get; set; }
		public DateTime? DigitizeDate { get; set; }
		public string ExtendedNumber
		{
			// Returns the text from the last "#" to the end, e.g. "Hulk #12" gives "#12", and an
			// empty string for a name with no "#".
			get { int index = this.Name.LastIndexOf("#"); return index < 0 ? "" : Name.Substring(index); }
		}
		public string ReleaseDateStatus
		{
			// "d" is the current culture's short date pattern; a missing date shows "?".
			get { return ("Release date: " + (ReleaseDate.HasValue ? ReleaseDate.Value.ToString("d") : "?")); }
		}
		public string DigitizeDateStatus
		{
			get
			{
				// Without a digital ID this shows "never", even if DigitizeDate has a value.
				if (!DigitalID.HasValue)
					return ("Added to MDCU: never");
				return ("Added to MDCU: " + (DigitizeDate.HasValue ? DigitizeDate.Value.ToString("d") : "?"));
			}
		}
		/// <summary>
		/// "Y" is the culture's year-month pattern. The first letter is upper-cased for cultures
		/// that write month names in lower case.
		/// </summary>
		public static string GetDateString(DateTime date)
		{
			var month = date.ToString("Y");
			month = char.ToUpper(month[0]) + month.Substring(1);
			return month;
		}
		public bool HaveReadIt
		{
			// Always false when there is no digital ID.
			get { return DigitalID.HasValue && UserSettings.Instance.ReadIssues.Contains(DigitalID.Value); }
			set
			{
				// Settings are changed and saved only on a real change, but both notifications are
				// raised on every set so the brush is refreshed as well.
				if (value != this.HaveReadIt)
				{
					if (value)
						UserSettings.Instance.ReadIssues.Add(DigitalID.Value);
					else
						UserSettings.Instance.ReadIssues.Remove(DigitalID.Value);
					UserSettings.Instance.Save();
				}

				NotifyPropertyChanged("HaveReadIt");
				NotifyPropertyChanged("Foreground");
			}
		}
		public string ToolTip
		{
			get
			{
				// Each part is added only when its value exists, and the full name is added when
				// it is longer than 30 characters.
				StringBuilder tip = new StringBuilder();
				if (this.DigitalID.HasValue)
					tip.Append("<Wheel-click to read online.>");
				if (this.ReleaseDate.HasValue)
					tip.AppendLine().Append("Release date: ").Append(GetDateString(ReleaseDate.Value));
				if (this.DigitizeDate.HasValue)
					tip.AppendLine().Append("Added to MDCU: ").Append(GetDateString(DigitizeDate.Value));
				if (this.Name.Length > 30)
					tip.AppendLine().Append(Name);
				return tip.ToString();
			}
		}

		public Brush Foreground
		{
			get
			{
				// Red means read digital, blue unread digital, black print only, and dark gray
				// neither ID.
				if (DigitalID.HasValue)
					return (HaveReadIt ? Brushes.Red : Brushes.Blue);
				if (PaperID.HasValue)
					return Brushes.Black;
				return Brushes.DarkGray;
			}
		}
		public string ReadOnlineUrl
		{
			// A missing ID is formatted as 0.
			get { return string.Format("http://marvel.com/digitalcomics/view.htm?iid={0}", DigitalID ?? 0); }
		}
		public string DigitalUrl
		{
			get { return string.Format("http://marvel.com/digital_comics/issue/{0}/{1}", DigitalID ?? 0, WebHelper.NameToUrlPart(Name)); }
		}
		public string PaperUrl
		{
			get { return string.Format("http://marvel.com/comic_books/issue/{0}/{1}", PaperID ?? 0, WebHelper.NameToUrlPart(Name)); }
		}
		/// <summary>
		/// Each Yes/No pair is complementary, so exactly one of the two is visible.
		/// </summary>
		public Visibility PaperLinkYesVisibility
		{
			get { return (PaperID.HasValue ? Visibility.Visible : Visibility.Collapsed); }
		}
		public Visibility PaperLinkNoVisibility
		{
			get { return (PaperID.HasValue ? Visibility.Collapsed : Visibility.Visible); }
		}
		public Visibility DigitalLinkYesVisibility
		{
			get { return (DigitalID.HasValue ? Visibility.Visible : Visibility.Collapsed); }
		}
		public Visibility DigitalLinkNoVisibility
		{
			get { return (DigitalID.HasValue ? Visibility.Collapsed : Visibility.Visible); }
		}

		#endregion Properties

		public void Update(Issue issue)
		{
			m_isNew = false;
			Name = issue.Name;
			Number = issue.Number;
			PaperID = issue.PaperID;
			DigitalID = issue.DigitalID;
			ReleaseDate = issue.ReleaseDate;
			DigitizeDate = issue.DigitizeDate;
			LowerName = issue.Name.ToLower();
			ImageUrl = issue.ImageUrl;
			// Joins the up-to-four stored chunks with no separator, restoring the description that
			// was split at 256-character boundaries.
			var txt = new StringBuilder();
			if (!string.IsNullOrEmpty(issue.Text1))
				txt.Append(issue.Text1);
			if (!string.IsNullOrEmpty(issue.Text2))
				txt.Append(issue.Text2);
			if (!string.IsNullOrEmpty(issue.Text3))
				txt.Append(issue.Text3);
			if (!string.IsNullOrEmpty(issue.Text4))
				txt.Append(issue.Text4);
			Text = txt.ToString();
		}

		private bool m_isNew = true;

		/// <summary>
		/// Yields the digital link before the print link, and nothing when neither ID is set.
		/// </summary>
		public override IEnumerable<IssueLinkVM> Links
		{
			get
			{
				if (DigitalID.HasValue)
					yield return new IssueLinkVM {
						Name = Name,
						Digital = true,
						Url = this.DigitalUrl };
				if (PaperID.HasValue)
					yield return new IssueLinkVM {
						Name = Name,
						Digital = false,
						Url = this.PaperUrl };
			}
		}
	}
}
