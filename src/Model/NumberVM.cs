/*
 * Gathers all issues that share one issue number into a single view model supplying colour, label,
 * read state, tooltip, links and text for display. Each derived value is computed on demand from
 * the issue list and the digital and paper counts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace MdcuCompanion.Model
{
	public sealed class NumberVM
		: IssueLinkProviderVM
	{
		public int Number { get; set; }
		public int DigitalCount { get; set; }
		public int PaperCount { get; set; }
		readonly List<IssueVM> m_issues = new List<IssueVM>();
		public List<IssueVM> Issues
		{
			get { return m_issues; }
		}
		
		public Brush Foreground
		{
			get
			{
				// Blue marks an unread digital number, red one already read, black a number with
				// only paper issues and dark gray one with neither.
				if (DigitalCount != 0)
				{
					if (!HaveReadIt)
						return Brushes.Blue;
					return Brushes.Red;
				}
				if (PaperCount != 0)
					return Brushes.Black;
				return Brushes.DarkGray;
			}
		}
		
		public string Name
		{
			get
			{
				return "#" + Number;
			}
		}
		
		public bool HaveReadIt
		{
			get { return m_issues.Any(x => x.HaveReadIt); }
			set
			{
				// Marks the first digital issue, and unmarking clears every read issue; First throws
				// when the number has no digital issue, so callers must check first.
				m_issues.First(x => x.DigitalID != null).HaveReadIt = value;
				// Setting false also clears every other issue already marked read, so the
				// any-issue getter really turns false; change notices go out for HaveReadIt and
				// for the colour that depends on it.
				if (!value)
					foreach (var issue in m_issues.Where(x => x.HaveReadIt))
						issue.HaveReadIt = false;
				NotifyPropertyChanged("HaveReadIt");
				NotifyPropertyChanged("Foreground");
			}
		}
		
		public string ToolTip
		{
			get
			{
				if (m_issues.Count == 0)
					return "Not found on Marvel.com. \r\nMDCU Companion only assumes this number exists.";
				
				var strb = new System.Text.StringBuilder();
				if (DigitalCount != 0)
					strb.AppendLine("<Wheel-click to read online.>");
				// With 2 digital and 1 paper issue the text holds the wheel-click hint, 2 digital
				// issue(s). and 1 paper issue(s)., then the earliest known release date.
				strb.Append(DigitalCount).AppendLine(" digital issue(s).");
				strb.Append(PaperCount).Append(" paper issue(s).");
				
				if (m_issues.Any(x => x.ReleaseDate != null))
				{
					var minDate = m_issues.Where(x => x.ReleaseDate.HasValue).Min(x => x.ReleaseDate.Value);
					strb.AppendLine().Append(IssueVM.GetDateString(minDate));
				}
				return strb.ToString();
			}
		}
		
		public override IEnumerable<IssueLinkVM> Links
		{
			get
			{
				foreach (var item in m_issues.Where(x => x.DigitalID != null).OrderBy(x => x.Name))
				{
					yield return new IssueLinkVM()
					{
						Name = item.Name,
						Digital = true,
						Url = item.DigitalUrl
					};
				}
				foreach (var item in m_issues.Where(x => x.PaperID != null).OrderBy(x => x.Name))
				{
					yield return new IssueLinkVM()
					{
						Name = item.Name,
						Digital = false,
						Url = item.PaperUrl
					};
				}
			}
		}
		
		public string Text
		{
			get
			{
				var first = m_issues.FirstOrDefault(x => !string.IsNullOrEmpty(x.Text));
				if (first != null)
					return first.Text;
				return "";
			}
		}
	}
}
