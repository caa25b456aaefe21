/*
 * Holds the program's main view state as one shared instance, built by the static constructor: two
 * filtered and sorted lists (series and one-shots), the current selection in each, and the issue
 * links for the selected serie. Filter and sort values are loaded from UserSettings at start-up.
 * Any setter that changes a filter, sort or the search text rebuilds the matching list, and each
 * rebuild writes every setting back and saves it. Update completions that arrive on another thread
 * are passed to the dispatcher of the thread that built the instance before the model and both
 * lists are refreshed. Bound controls are told what changed by property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MdcuCompanion.Data;
using MdcuCompanion.Model;

namespace MdcuCompanion
{
    public class MainVM : NotifyPropertyChangedBase, IUpdaterClient
    {
        /// <summary>
        /// Captured when the instance is built, so it belongs to the thread that runs the static
        /// constructor; OnUpdateCompleted compares against that thread to decide whether to marshal
        /// the call.
        /// </summary>
        private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

        private static readonly MainVM s_instance;

        public event EventHandler SelectedSerieNumbersChanged;

        static MainVM()
        {
            // Order matters: the stored filters are loaded before the first rebuild reads them,
            // the lists are built before Instance can be reached, and only then is this instance
            // handed to MarvelSpider.BeginUpdate as its IUpdaterClient.
            s_instance = new MainVM();
            s_instance.LoadSettings();
            s_instance.OnUpdateCompleted();
            MarvelSpider.BeginUpdate(s_instance);
        }

        /// <summary>
        /// Writes the stored values straight into the backing fields, bypassing the setters, so no
        /// notifications or rebuilds happen here; these values replace the field initializer
        /// defaults.
        /// </summary>
        private void LoadSettings()
        {
            s_instance.m_statusFilter = UserSettings.Instance.SerieStatusFilter;
            s_instance.m_sortCriteria1 = UserSettings.Instance.SerieSortCriteria1;
            s_instance.m_sortCriteria2 = UserSettings.Instance.SerieSortCriteria2;
            s_instance.m_minDigitalIssues = UserSettings.Instance.SerieMinDigitalIssues;
            s_instance.m_startYear = UserSettings.Instance.SerieStartYear;
            s_instance.m_minOneShotReleaseYear = UserSettings.Instance.OneShotStartReleaseYear;
            s_instance.m_oneShotFormats = UserSettings.Instance.OneShotFormats;
            s_instance.m_oneShotSort = UserSettings.Instance.OneShotSort;
        }

        /// <summary>
        /// The reverse of LoadSettings; both rebuild methods call it last, so every filter, sort or
        /// search change is saved as soon as it is applied.
        /// </summary>
        private void SaveSettings()
        {
            UserSettings.Instance.SerieStatusFilter = s_instance.m_statusFilter;
            UserSettings.Instance.SerieSortCriteria1 = s_instance.m_sortCriteria1;
            UserSettings.Instance.SerieSortCriteria2 = s_instance.m_sortCriteria2;
            UserSettings.Instance.SerieMinDigitalIssues = s_instance.m_minDigitalIssues;
            UserSettings.Instance.SerieStartYear = s_instance.m_startYear;
            UserSettings.Instance.OneShotStartReleaseYear = s_instance.m_minOneShotReleaseYear;
            UserSettings.Instance.OneShotFormats = s_instance.m_oneShotFormats;
            UserSettings.Instance.OneShotSort = s_instance.m_oneShotSort;
            UserSettings.Instance.Save();
        }

        // IUpdaterClient

        public void OnUpdateCompleted()
        {
            // Called from another thread, it queues itself on the owning dispatcher and returns at
            // once, so VM.Update and both rebuilds only run on the thread that owns the bound
            // properties.
            if (m_dispatcher.Thread != Thread.CurrentThread)
            {
                m_dispatcher.BeginInvoke(new Action(this.OnUpdateCompleted));
                return;
            }

            // The model is refreshed first so both rebuilds below query the new data.
            VM.Update();
            this.InvalidateSerieData();
            this.InvalidateOneShotsData();
        }

        // Tabs

        public static MainVM Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// The captions show the current list sizes; the rebuild methods raise Tab1Name and
        /// Tab2Name after replacing the arrays, so the counts follow each filter change.
        /// </summary>
        public string Tab1Name { get { return "Series (" + m_series.Length + ")"; } }
        public string Tab2Name { get { return "One-shots (" + m_oneShots.Length + ")"; } }

        public bool Tab1Checked
        {
            get { return m_tab == 0; }
            // The assigned value is never read: any assignment makes tab 0 current and raises
            // change notifications for both tabs' checked and visibility properties.
            set
            {
                if (m_tab == 0)
                    return;
                m_tab = 0;
                NotifyPropertyChanged("Tab1Checked");
                NotifyPropertyChanged("Tab2Checked");
                NotifyPropertyChanged("Tab1Visibility");
                NotifyPropertyChanged("Tab2Visibility");
            }
        }
        public bool Tab2Checked
        {
            get { return m_tab == 1; }
            // Same as Tab1Checked for tab 1: any assignment selects it.
            set
            {
                if (m_tab == 1)
                    return;
                m_tab = 1;
                NotifyPropertyChanged("Tab1Checked");
                NotifyPropertyChanged("Tab2Checked");
                NotifyPropertyChanged("Tab1Visibility");
                NotifyPropertyChanged("Tab2Visibility");
            }
        }
        /// <summary>
        /// 0 is the series tab and 1 the one-shots tab; it starts at 0 and only the two checked
        /// setters change it.
        /// </summary>
        private int m_tab;

        public Visibility Tab1Visibility
        {
            get { return m_tab == 0 ? Visibility.Visible : Visibility.Collapsed; }
        }
        public Visibility Tab2Visibility
        {
            get { return m_tab == 1 ? Visibility.Visible : Visibility.Collapsed; }
        }

        // Update progress

        public bool IsScanning
        {
            get { return m_isScanning; }
            set
            {
                if (m_isScanning == value)
                    return;
                m_isScanning = value;
                NotifyPropertyChanged("IsScanning");
            }
        }
        private bool m_isScanning;

        public double UpdateProgress
        {
            get { return m_progress; }
            set
            {
                if (m_progress == value)
                    return;
                m_progress = value;
                NotifyPropertyChanged("UpdateProgress");
            }
        }
        private double m_progress;

        public double UpdateProgressMax
        {
            get { return m_progressMax; }
            set
            {
                if (m_progressMax == value)
                    return;
                m_progressMax = value;
                NotifyPropertyChanged("UpdateProgressMax");
            }
        }
        private double m_progressMax = 2d;

        // Series

        public IEnumerable<SerieVM> Series
        {
            get { return m_series; }
        }
        private SerieVM[] m_series;

        public SerieVM SelectedSerie
        {
            get { return m_selectedSerie; }
            set
            {
                if (m_selectedSerie == value)
                    return;
                m_selectedSerie = value;
                
                // A link provider picked from the previous serie's lists no longer belongs to the
                // new selection, so the container is cleared, which also blanks the issue
                // description and links.
                IssueLinkProviderVM linkProvider = this.SelectedSerieIssueLinkProvider;
                if (linkProvider != null && linkProvider.Serie != m_selectedSerie)
                    this.SelectedSerieIssueLinkProviderContainer = null;

                NotifyPropertyChanged("SelectedSerie");
                NotifyPropertyChanged("SelectedSerieNumbers");
                NotifyPropertyChanged("SelectedSerieSpecialIssues");
                NotifyPropertyChanged("SelectedSerieLinksVisibility");
                NotifyPropertyChanged("SelectedSerieDigitalUrl");
                NotifyPropertyChanged("SelectedSeriePaperUrl");

                // Raised with a null sender and null args, so handlers only learn that the numbers
                // list may have changed.
                if (SelectedSerieNumbersChanged != null)
                    SelectedSerieNumbersChanged(null, null);
            }
        }
        private SerieVM m_selectedSerie;

        public IEnumerable<NumberVM> SelectedSerieNumbers
        {
            // With no selection, an empty singleton is returned so bindings always get a non-null
            // sequence.
            get { return m_selectedSerie == null ? EmptyEnumerable<NumberVM>.Singleton : m_selectedSerie.Numbers; }
        }
        public IEnumerable<IssueVM> SelectedSerieSpecialIssues
        {
            get { return m_selectedSerie == null ? EmptyEnumerable<IssueVM>.Singleton : m_selectedSerie.SpecialIssues; }
        }
        public Visibility SelectedSerieLinksVisibility
        {
            get { return SelectedSerie != null ? Visibility.Visible : Visibility.Hidden; }
        }

        /// <summary>
        /// The container bound from the UI may be a ListBoxItem that wraps the provider or the
        /// provider itself; any other object, or a ListBoxItem holding something else, gives null.
        /// </summary>
        private IssueLinkProviderVM SelectedSerieIssueLinkProvider
        {
            get
            {
                if (m_selectedIssueLinkProviderContainer == null)
                    return null;
                ListBoxItem listBoxItem = m_selectedIssueLinkProviderContainer as ListBoxItem;
                if (listBoxItem != null)
                    return listBoxItem.Content as IssueLinkProviderVM;
                return m_selectedIssueLinkProviderContainer as IssueLinkProviderVM;
            }
        }

        public object SelectedSerieIssueLinkProviderContainer
        {
            get { return m_selectedIssueLinkProviderContainer; }
            set
            {
                if (m_selectedIssueLinkProviderContainer == value)
                    return;
                // Every issue-derived property reads this field through
                // SelectedSerieIssueLinkProvider, so all of them are re-announced together.
                m_selectedIssueLinkProviderContainer = value;
                NotifyPropertyChanged("SelectedSerieIssueDescription");
                NotifyPropertyChanged("SelectedSerieIssueLinksToggleButtonText");
                NotifyPropertyChanged("SelectedSerieIssueLinkProviderContainer");
                NotifyPropertyChanged("SelectedSerieIssueLinksVisibility");
                NotifyPropertyChanged("SelectedSerieIssueLinks");
            }
        }
        private object m_selectedIssueLinkProviderContainer;

        public string SelectedSerieIssueDescription
        {
            get
            {
                IssueLinkProviderVM linkProvider = this.SelectedSerieIssueLinkProvider;

                String s = "";

                // Only IssueVM and NumberVM carry a description; any other provider, or none,
                // gives an empty string, while a known provider with empty text gives "No
                // description.".
                if (linkProvider is IssueVM)
                    s = (linkProvider as IssueVM).Text;
                else if (linkProvider is NumberVM)
                    s = (linkProvider as NumberVM).Text;
                else
                    return "";

                if (!String.IsNullOrEmpty(s))
                    return s;

                return "No description.";
            }
        }

        public IEnumerable<IssueLinkVM> SelectedSerieIssueLinks
        {
            get
            {
                IssueLinkProviderVM linkProvider = this.SelectedSerieIssueLinkProvider;
                if (linkProvider == null)
                    return EmptyEnumerable<IssueLinkVM>.Singleton;
                return linkProvider.Links;
            }
        }

        public Visibility SelectedSerieIssueLinksVisibility
        {
            get { return this.SelectedSerieIssueLinkProvider == null ? Visibility.Collapsed : Visibility.Visible; }
        }

        public string SelectedSeriePaperUrl
        {
            get { return this.SelectedSerie != null ? this.SelectedSerie.PaperUrl : ""; }
        }

        public string SelectedSerieDigitalUrl
        {
            get { return this.SelectedSerie != null ? this.SelectedSerie.DigitalUrl : ""; }
        }

        public string SearchText
        {
            get { return m_searchText; }
            set
            {
                // The search text filters both lists, so both are rebuilt.
                if (m_searchText == value)
                    return;
                m_searchText = value;
                NotifyPropertyChanged("SearchText");
                InvalidateSerieData();
                InvalidateOneShotsData();
            }
        }
        private string m_searchText = "";

        public IEnumerable<string> SortCriterias
        {
            get
            {
                // The position of each label is its combo index, which SortCriteria1 and
                // SortCriteria2 turn into a SerieSort value; reordering these labels changes which
                // sort each one selects.
                yield return "Name (A to Z)";
                yield return "Name (Z to A)";
                yield return "Start Year (1939 to now)";
                yield return "Start Year (now to 1939)";
                yield return "Digitized Numbers (0 to max)";
                yield return "Digitized Numbers (max to 0)";
                yield return "Digitized Percent (0 to 100)";
                yield return "Digitized Percent (100 to 0)";
                yield return "Largest Digitized Segment (0 to max)";
                yield return "Largest Digitized Segment (max to 0)";
            }
        }

        public int SortCriteria1
        {
            // The combo index is one less than the enum value: the getter subtracts one and the
            // setter adds one, so index 0 maps to (SerieSort)1 and index 2 to (SerieSort)3.
            get { return (int)m_sortCriteria1 - 1; }
            set
            {
                // The conversion happens before the equality check, so choosing the index that is
                // already current neither notifies nor rebuilds.
                SerieSort candidate = (SerieSort)(value + 1);
                if (m_sortCriteria1 == candidate)
                    return;
                m_sortCriteria1 = candidate;
                NotifyPropertyChanged("SortCriteria1");
                InvalidateSerieData();
            }
        }
        private SerieSort m_sortCriteria1 = SerieSort.NameAsc;

        public int SortCriteria2
        {
            // Same one-step offset as SortCriteria1; this value is passed to VM.GetSeries as the
            // second sort criterion.
            get { return (int)m_sortCriteria2 - 1; }
            set
            {
                SerieSort candidate = (SerieSort)(value + 1);
                if (m_sortCriteria2 == candidate)
                    return;
                m_sortCriteria2 = candidate;
                NotifyPropertyChanged("SortCriteria2");
                InvalidateSerieData();
            }
        }
        private SerieSort m_sortCriteria2 = SerieSort.NameAsc;

        public int StatusFilter
        {
            // Unlike the sort criteria, the combo index and the enum value are the same number,
            // with no offset.
            get { return (int)m_statusFilter; }
            set
            {
                SerieStatusFilter candidate = (SerieStatusFilter)value;
                if (m_statusFilter == candidate)
                    return;
                m_statusFilter = candidate;
                NotifyPropertyChanged("StatusFilter");
                InvalidateSerieData();
            }
        }
        private SerieStatusFilter m_statusFilter;

        public IEnumerable<string> StatusFilters
        {
            get
            {
                // Cast directly by StatusFilter, so "All", "Ongoing" and "Stopped" become enum
                // values 0, 1 and 2.
                yield return "All";
                yield return "Ongoing";
                yield return "Stopped";
            }
        }

        public int StartYear
        {
            get { return m_startYear; }
            set
            {
                if (m_startYear == value)
                    return;
                m_startYear = value;
                NotifyPropertyChanged("StartYear");
                InvalidateSerieData();
            }
        }
        /// <summary>
        /// Default only; LoadSettings replaces it with the stored value.
        /// </summary>
        private int m_startYear = 1939;

        public int MinDigitalIssues
        {
            get { return m_minDigitalIssues; }
            set
            {
                if (m_minDigitalIssues == value)
                    return;
                m_minDigitalIssues = value;
                NotifyPropertyChanged("MinDigitalIssues");
                InvalidateSerieData();
            }
        }
        private int m_minDigitalIssues = 1;

        /// <summary>
        /// Rebuilds the series array from the search text and every serie filter and sort field,
        /// drops a selection that is no longer listed, announces the new list and tab caption, then
        /// saves all settings. A null selection is not contained in the array, but assigning null
        /// again does nothing because of the setter's equality check.
        /// </summary>
        public void InvalidateSerieData()
        {
            // Update m_series
            m_series = VM.GetSeries(
                SearchText,
                m_minDigitalIssues, m_startYear, m_statusFilter,
                m_sortCriteria1, m_sortCriteria2)
                .ToArray();

            // If selection is not in list, unselect.
            if (!m_series.Contains(m_selectedSerie))
                SelectedSerie = null;

            // Notify
            NotifyPropertyChanged("Series");
            NotifyPropertyChanged("Tab1Name");

            // Save settings
            SaveSettings();
        }

        // One-shots

        public IEnumerable<IssueVM> OneShots
        {
            get { return m_oneShots; }
        }
        private IssueVM[] m_oneShots;

        public IssueVM SelectedOneShot
        {
            get { return m_selectedOneShot; }
            set
            {
                if (m_selectedOneShot == value)
                    return;
                m_selectedOneShot = value;
                NotifyPropertyChanged("SelectedOneShot");
                NotifyPropertyChanged("SelectedOneShotText");
            }
        }
        private IssueVM m_selectedOneShot;

        public string SelectedOneShotText
        {
            get
            {
                // No selection gives an empty string; a selected one-shot with empty text gives
                // "No description.".
                if (m_selectedOneShot == null)
                    return "";

                if (!String.IsNullOrEmpty(m_selectedOneShot.Text))
                    return m_selectedOneShot.Text;

                return "No description.";
            }
        }

        public int MinOneShotReleaseYear
        {
            get { return m_minOneShotReleaseYear; }
            set
            {
                if (m_minOneShotReleaseYear == value)
                    return;
                // Only the one-shot list depends on this year, so only it is rebuilds.
                m_minOneShotReleaseYear = value;
                NotifyPropertyChanged("MinOneShotReleaseYear");
                InvalidateOneShotsData();
            }
        }

        public IEnumerable<string> OneShotFormatFilters
        {
            get
            {
                // Cast directly by OneShotFormatFilter, so "Any" is OneShotFormats value 0 and the
                // following labels are 1, 2 and 3.
                yield return "Any";
                yield return "Must be on paper";
                yield return "Must be digitized";
                yield return "Must be on both";
            }
        }

        public int OneShotFormatFilter
        {
            get { return (int)m_oneShotFormats; }
            set
            {
                OneShotFormats candidate = (OneShotFormats)value;
                if (m_oneShotFormats == candidate)
                    return;
                m_oneShotFormats = candidate;
                NotifyPropertyChanged("OneShotFormatFilter");
                InvalidateOneShotsData();
            }
        }

        public IEnumerable<string> OneShotSortCriterias
        {
            get
            {
                // As with the serie sorts, each label's position plus one is the OneShotSort value
                // it selects.
                yield return "Name (A to Z)";
                yield return "Name (Z to A)";
                yield return "Release date (oldest to newest)";
                yield return "Release date (newest to oldest)";
                yield return "Digitize date (oldest to newest)";
                yield return "Digitize date (newest to oldest)";
            }
        }

        public int OneShotSortCriteria
        {
            // Same one-step offset as the serie sort criteria: index 0 maps to (OneShotSort)1.
            get { return (int)m_oneShotSort - 1; }
            set
            {
                OneShotSort candidate = (OneShotSort)(value + 1);
                if (m_oneShotSort == candidate)
                    return;
                m_oneShotSort = candidate;
                NotifyPropertyChanged("OneShotSortCriteria");
                InvalidateOneShotsData();
            }
        }

        /// <summary>
        /// Rebuilds the one-shot array from the search text, minimum release year, format filter
        /// and sort, drops a selection that is no longer listed, announces the list and tab
        /// caption, then saves all settings.
        /// </summary>
        public void InvalidateOneShotsData()
        {
            m_oneShots = VM.GetOneShots(
                SearchText,
                m_minOneShotReleaseYear,
                m_oneShotFormats,
                m_oneShotSort)
                .ToArray();

            // If selection is not in list, unselect.
            if (!m_oneShots.Contains(m_selectedOneShot))
                SelectedOneShot = null;

            // Notify
            NotifyPropertyChanged("OneShots");
            NotifyPropertyChanged("Tab2Name");

            // Save settings
            SaveSettings();
        }

        /// <summary>
        /// Defaults only; LoadSettings overwrites all three when the instance is built.
        /// </summary>
        private OneShotFormats m_oneShotFormats = OneShotFormats.Digital;
        private OneShotSort m_oneShotSort = OneShotSort.NameAsc;
        private int m_minOneShotReleaseYear = 1939;
    }
}
