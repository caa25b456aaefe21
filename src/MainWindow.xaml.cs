/*
 * Drives the main window: it wires startup and crash handling, fills the serie issue list from
 * MainVM.Instance and turns keyboard and mouse gestures into focus, refresh, scrolling and opening
 * web pages. OnLoaded builds the controls and subscribes to the selected-numbers event, then calls
 * the handler once so the list shows the current selection. Middle clicks on numbers or issues
 * open their online or paper page, and digital ones are marked as read through the view models.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MdcuCompanion.Model;

namespace MdcuCompanion
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			Dispatcher.UnhandledException += OnUnhandledException;
			Loaded += OnLoaded;
		}
		
		void OnLoaded(object sender, RoutedEventArgs e)
		{
			SetIcon();
			InitializeComponent();
			SearchTextBox.Focus();
			MainVM.Instance.SelectedSerieNumbersChanged += OnSelectedSerieNumbersChanged;
			OnSelectedSerieNumbersChanged(null, null);
		}
		
		void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			// Marking the exception handled stops WPF from ending the process, so the handler can
			// write a log, close the window and tell the user the log's name.
			e.Handled = true;
			
			// create a log
			int i = 1;
			string logName;
			string logPath;
			// Picks the first free log name, counting up from errorlog-01.txt; with 01 and 02
			// present it writes errorlog-03.txt, and past 99 the format widens to three digits.
			for (;; i++)
			{
				logName = "errorlog-" + i.ToString("00") + ".txt";
				logPath = Data.UserSettings.GetLocalPath(logName);
				if (System.IO.File.Exists(logPath))
					continue;
				break;
			}
			System.IO.File.WriteAllText(logPath, e.Exception.ToString());
			
			// and close
			Close();
			
			MessageBox.Show("An error log has been written so that you can report it to us.\r\n" +
				"<UserDirectory>/AppData/MdcuCompanion/" + logName, "MdcuCompanion crashed.");
		}
		
		void OnSelectedSerieNumbersChanged(object sender, EventArgs e)
		{
			var style = Resources["SerieIssueItemStyle"] as Style;
			var serieNumberTemplate = Resources["SerieNumberTemplate"] as DataTemplate;
			
			// ListBoxItems are reused rather than rebuilt: with 10 items and 4 selected numbers,
			// the first 4 are refilled and shown and the other 6 are collapsed, so the item count
			// only grows.
			int i = 0;
			foreach (var issue in MainVM.Instance.SelectedSerieNumbers)
			{
				if (i == SerieIssuesList.Items.Count)
					SerieIssuesList.Items.Add(new ListBoxItem());
				
				var item = (ListBoxItem) SerieIssuesList.Items[i];
				item.Content = issue;
				item.ContentTemplate = serieNumberTemplate;
				item.Style = style;
				item.Visibility = System.Windows.Visibility.Visible;
				
				i++;
			}
			for (; i < SerieIssuesList.Items.Count; i++)
			{
				var item = (ListBoxItem) SerieIssuesList.Items[i];
				item.Visibility = Visibility.Collapsed;
			}
		}
		
		void SetIcon()
		{
			System.Drawing.Icon icon = Properties.Resources.Icon;
			System.IO.MemoryStream strm = new System.IO.MemoryStream();
			icon.Save(strm);
			strm.Seek(0,System.IO.SeekOrigin.Begin);
			this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(strm);
		}
		
		protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.F && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
			{
				SearchTextBox.Focus();
				e.Handled = true;
			}
			else if (e.Key == System.Windows.Input.Key.F5 && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
			{
				MainVM.Instance.OnUpdateCompleted(); // refresh GUI
				e.Handled = true;
			}
			base.OnPreviewKeyDown(e);
		}
		
		void OnSerieIssuePreviewMouseWheel(object sender, RoutedEventArgs e)
		{
			var me = (System.Windows.Input.MouseWheelEventArgs)e;
			// Delta is positive when the wheel turns away from the user, so subtracting it scrolls
			// up; a Delta of 120 moves the view 120 units toward the top.
			SerieIssueScrollViewer.ScrollToVerticalOffset(SerieIssueScrollViewer.VerticalOffset - me.Delta);
		}
		
		void OnSerieIssuePreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			var element = (sender as FrameworkElement);
			if (e.ChangedButton != System.Windows.Input.MouseButton.Middle)
				return;
			
			// A number opens its first digital issue; a single issue prefers its digital reading
			// page and falls back to its paper page, and only the digital paths mark anything as
			// read.
			string url = null;
			if (element.DataContext is NumberVM)
			{
				var number = (NumberVM) element.DataContext;
				var issue = number.Issues.FirstOrDefault(x => x.DigitalID != null);
				if (issue != null)
				{
					url = issue.ReadOnlineUrl;
					number.HaveReadIt = true;
				}
			}
			else if (element.DataContext is IssueVM)
			{
				var issue = (IssueVM)element.DataContext;
				if (issue.DigitalID != null)
				{
					url = issue.ReadOnlineUrl;
					issue.HaveReadIt = true;
				}
				else if (issue.PaperID != null)
					url = issue.PaperUrl;
			}
			
			if (!string.IsNullOrEmpty(url))
			{
				System.Diagnostics.Process.Start(url);
				e.Handled = true;
			}
		}
		
		void OnSerieIssueListBoxItemMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			var item = (sender as ListBoxItem);
			// by default, selection only occurs on MouseUp.
			// this makes selection occur on MouseDown, which is faster.
			item.IsSelected = !item.IsSelected;
			e.Handled = true;
		}
		
		void OnLinkPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			var element = (sender as FrameworkElement);
			if (element == null)
				return;
			var url = element.Tag as string;
			if (string.IsNullOrEmpty(url))
				return;
			System.Diagnostics.Process.Start(url);
			e.Handled = true;
		}
	}
}
