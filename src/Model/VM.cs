/*
 * Builds and queries an in-memory view model of series and issues loaded from MdcuContext. Update
 * must run before any query: it refreshes series entries, stores each new issue under its series
 * number (or as a special) while accumulating paper and digital counts, then renumbers each
 * series' numbers and finds its longest digital run. GetSeries and GetOneShots then filter and
 * sort the static s_series and s_issues collections that Update filled. SerieVM holds the
 * per-series totals and derives percentages, display strings and a cached timeline bitmap from
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MdcuCompanion.Data;

namespace MdcuCompanion.Model
{
    public static class VM
    {
        static readonly MdcuAutoSet<SerieVM> s_series = new MdcuAutoSet<SerieVM>(); 
        static readonly MdcuAutoSet<IssueVM> s_issues = new MdcuAutoSet<IssueVM>(); 

        /// <summary>
        /// Series are refreshed on every call, but an issue is updated and counted only when its
        /// view model reports IsNew, so calling Update again does not add the counts of already
        /// stored issues a second time.
        /// </summary>
        public static void Update()
        {
            using (MdcuContext context = MdcuContext.Open())
            {
                foreach (var serie in context.Series)
                {
                    s_series[serie.ID].Update(serie);
                }

                foreach (var issue in context.Issues)
                {
                    IssueVM issueVM = s_issues[issue.ID];
                    if (issueVM.IsNew)
                    {
                        issueVM.Update(issue);
                        if (issue.SerieID != null)
                            StoreSerieIssue(issueVM, issue.SerieID.Value);
                    }
                }
            }

            // Runs after the context is disposed, once every issue has been stored, because the
            // numbering and digital-run pass needs each series' complete Numbers set.
            foreach (SerieVM series in s_series)
            {
                if (series.Numbers.Count == 0)
                    continue;
                
                // Applies only when no numbered issue was released in or before the series'
                // StartYear and the lowest stored number is above 1.
                if (series.IsAsOldAsFirstIssue == false && series.Numbers.Min > 1)
                {
                    series.Numbers[1].Number = 1;
                }

                int tempChunk = 0;
                int longestChunk = 0;
                // Entries are renumbered in enumeration order, counting up from Numbers.Min, and
                // each is linked back to its series.
                int issueNumber = series.Numbers.Min;
                foreach (var numberVM in series.Numbers)
                {
                    numberVM.Serie = series;
                    numberVM.Number = issueNumber;
                    ++issueNumber;

                    // A run of consecutive entries with digital issues resets on any entry without
                    // one; for example digital counts 1, 1, 0, 1 give a longest run of 2.
                    if (numberVM.DigitalCount == 0)
                        tempChunk = 0;
                    else
                    {
                        ++tempChunk;
                        longestChunk = Math.Max(longestChunk, tempChunk); 
                    }
                }

                series.LongestDigitalChunk = longestChunk;
            }
        }

        /// <summary>
        /// Links the issue and its series both ways, then updates counts depending on whether the
        /// issue has a number or is a special.
        /// </summary>
        static void StoreSerieIssue(IssueVM issueVM, int serieID)
        {
            var serieVM = s_series[serieID];
            serieVM.Issues.Add(issueVM);
            issueVM.Serie = serieVM;

            // Number or special

            if (issueVM.Number != null)
            {
                var numberVM = serieVM.Numbers[issueVM.Number.Value];
                numberVM.Issues.Add(issueVM);
                numberVM.Number = issueVM.Number.Value;

                if (issueVM.DigitalID != null)
                {
                    // DigitalNumberCount counts distinct numbers with at least one digital issue,
                    // so it grows only on a number's first digital issue; DigitalTotalCount counts
                    // every digital issue. The paper counters below follow the same rule.
                    if (numberVM.DigitalCount == 0)
                        ++serieVM.DigitalNumberCount;
                    ++serieVM.DigitalTotalCount;
                    ++numberVM.DigitalCount;
                }

                if (issueVM.PaperID != null)
                {
                    if (numberVM.PaperCount == 0)
                        ++serieVM.PaperNumberCount;
                    ++serieVM.PaperTotalCount;
                    ++numberVM.PaperCount;
                }

                // Marks the series as having a numbered issue released in or before its StartYear.
                if (issueVM.ReleaseDate != null && serieVM.StartYear != null && issueVM.ReleaseDate.Value.Year <= serieVM.StartYear.Value)
                    serieVM.IsAsOldAsFirstIssue = true;
            }
            else
            {
                // Specials add to the total counts only, never to the per-number counts, so they
                // don't affect DigitizePercent when the series has numbers.
                serieVM.SpecialIssues.Add(issueVM);

                if (issueVM.PaperID != null)
                    ++serieVM.PaperTotalCount;
                if (issueVM.DigitalID != null)
                    ++serieVM.DigitalTotalCount;
            }

            // ~Number or special

            if (issueVM.ReleaseDate != null)
            {
                // FirstIssueYear keeps the earliest release year seen across numbered and special
                // issues.
                int year = issueVM.ReleaseDate.Value.Year;
                if (serieVM.FirstIssueYear == null)
                    serieVM.FirstIssueYear = year;
                else
                    serieVM.FirstIssueYear = Math.Min(serieVM.FirstIssueYear.Value, year);
            }
        }

        /// <summary>
        /// Pairs each item with its original position and breaks key ties by that position, since
        /// List.Sort alone is not stable; the list is built and sorted immediately, and only the
        /// final projection is deferred.
        /// </summary>
        public static IEnumerable<T> StableOrderBy<T, TKey>(this IEnumerable<T> list, Func<T, TKey> keySelector)
        {
            Comparer<TKey> comparer = Comparer<TKey>.Default;

            List<Tuple<T, int>> keys = list.Select((value, index) => Tuple.Create(value, index)).ToList();
            keys.Sort((x, y) =>
            {
                int diff = comparer.Compare(keySelector(x.Item1), keySelector(y.Item1));
                if (diff == 0)
                    diff = x.Item2 - y.Item2;
                return diff;
            });

            return keys.Select(key => key.Item1);
        }

        static IEnumerable<SerieVM> Sort(IEnumerable<SerieVM> series, SerieSort sortCriteria)
        {
            switch (sortCriteria)
            {
                case SerieSort.None:
                    return series;
                case SerieSort.NameAsc:
                    return series.StableOrderBy(x => x.FullName);
                case SerieSort.NameDesc:
                    // Reverse, stable ascending sort, then reverse gives descending keys while
                    // tied items keep their input order: A(b), B(a), C(b) becomes C, B, A, then B,
                    // C, A, and finally A, C, B.
                    return series.Reverse().StableOrderBy(x => x.FullName).Reverse();
                case SerieSort.StartYearAsc:
                    return series.StableOrderBy(x => x.ComparableStartYear);
                case SerieSort.StartYearDesc:
                    return series.Reverse().StableOrderBy(x => x.ComparableStartYear).Reverse();
                case SerieSort.DigitizeNumbersAsc:
                    return series.StableOrderBy(x => x.DigitalNumberCount);
                case SerieSort.DigitizeNumbersDesc:
                    // Negating the key gives a descending order with ties still kept in input
                    // order, without the double reverse used for names.
                    return series.StableOrderBy(x => -x.DigitalNumberCount);
                case SerieSort.DigitizePercentAsc:
                    return series.StableOrderBy(x => x.DigitizePercent);
                case SerieSort.DigitizePercentDesc:
                    return series.StableOrderBy(x => -x.DigitizePercent);
                case SerieSort.LargestDigitizedSegmentAsc:
                    return series.StableOrderBy(x => x.LongestDigitalChunk);
                case SerieSort.LargestDigitizedSegmentDesc:
                    return series.StableOrderBy(x => -x.LongestDigitalChunk);
            }

            throw new ArgumentOutOfRangeException("sortCriteria");
        }

        /// <summary>
        /// Filters are combined lazily as chained Where clauses over s_series.
        /// </summary>
        public static IEnumerable<SerieVM> GetSeries(string searchText, int minDigitalIssues, int startYear, SerieStatusFilter filter, SerieSort sortCriteria1, SerieSort sortCriteria2)
        {
            IEnumerable<SerieVM> series = s_series;

            if (string.IsNullOrEmpty(searchText) == false)
            {
                searchText = searchText.ToLower();
                series = series.Where(x => x.LowerName.Contains(searchText));
            }
            if (minDigitalIssues > 0)
                series = series.Where(x => x.DigitalTotalCount >= minDigitalIssues);

            // The year filter is applied only for values above 1939; series with an unknown
            // StartYear always pass it.
            if (startYear > 1939)
                series = series.Where(x => x.StartYear == null || x.StartYear.Value > startYear);

            if (filter == SerieStatusFilter.OngoingOnly)
                series = series.Where(x => x.Ongoing);
            else if (filter == SerieStatusFilter.CompletedOnly)
                series = series.Where(x => x.Ongoing == false);

            // The secondary sort runs first; because the primary sort is stable, items tied on the
            // primary key stay in secondary order. Equal criteria skip the redundant pass.
            if (sortCriteria2 != sortCriteria1)
                series = Sort(series, sortCriteria2);

            series = Sort(series, sortCriteria1);

            return series;
        }

        public static IEnumerable<IssueVM> GetOneShots(string searchText, int minReleaseYear, OneShotFormats format, OneShotSort sort)
        {
            // One-shots are issues that StoreSerieIssue never attached to a series.
            IEnumerable<IssueVM> issues = s_issues.Where(x => x.Serie == null);

            if (string.IsNullOrEmpty(searchText) == false)
            {
                searchText = searchText.ToLower();
                issues = issues.Where(x => x.LowerName.Contains(searchText));
            }

            if (minReleaseYear > 1939)
                issues = issues.Where(x => x.ReleaseDate == null || x.ReleaseDate.Value.Year > minReleaseYear);

            // Both keeps only issues that have both a digital and a paper ID; any other format
            // value leaves the list unfiltered.
            if (format == OneShotFormats.Both)
                issues = issues.Where(x => x.DigitalID != null && x.PaperID != null);
            else if (format == OneShotFormats.Digital)
                issues = issues.Where(x => x.DigitalID != null);
            else if (format == OneShotFormats.Paper)
                issues = issues.Where(x => x.PaperID != null);

            // Descending variants reverse an ascending OrderBy, so items with equal keys also come
            // out in reverse input order.
            if (sort == OneShotSort.NameAsc)
                issues = issues.OrderBy(x => x.Name);
            else if (sort == OneShotSort.NameDesc)
                issues = issues.OrderBy(x => x.Name).Reverse();

            else if (sort == OneShotSort.DigitizeDateAsc)
                issues = issues.OrderBy(x => x.DigitizeDate);
            else if (sort == OneShotSort.DigitizeDateDesc)
                issues = issues.OrderBy(x => x.DigitizeDate).Reverse();

            else if (sort == OneShotSort.ReleaseDateAsc)
                issues = issues.OrderBy(x => x.ReleaseDate);
            else if (sort == OneShotSort.ReleaseDateDesc)
                issues = issues.OrderBy(x => x.ReleaseDate).Reverse();

            return issues;
        }
    }

    public sealed class SerieVM
    {
        public int ID { get; set; }
        public string FullName { get; set; }
        public string LowerName { get; set; }
        public int? StartYear { get; set; }
        public bool Ongoing { get; set; }

        List<IssueVM> m_issues = new List<IssueVM>();
        public List<IssueVM> Issues { get { return m_issues; } }

        List<IssueVM> m_specialIssues = new List<IssueVM>();
        public List<IssueVM> SpecialIssues { get { return m_specialIssues; } }

        /// <summary>
        /// Indexed by issue number and filled by StoreSerieIssue; Min and Max give the numbered
        /// range used in Update and DigitizePercent.
        /// </summary>
        MdcuAutoSignedSet<NumberVM> m_numbers = new MdcuAutoSignedSet<NumberVM>();
        public MdcuAutoSignedSet<NumberVM> Numbers { get { return m_numbers; } }

        public int PaperTotalCount { get; set; }
        public int DigitalTotalCount { get; set; }
        public int PaperNumberCount { get; set; }
        public int DigitalNumberCount { get; set; }
        public int LongestDigitalChunk { get; set; }

        public bool IsAsOldAsFirstIssue { get; set; }

        public string Status { get { return Ongoing ? "Ongoing" : "Stopped"; } }
        /// <summary>
        /// With numbers, the result is the share of the whole Min to Max span that has a digital
        /// issue, truncated by integer division: numbers 1 to 10 with 4 digital give 40. Without
        /// numbers, it compares total digital to total paper issues. The first branch returns 0
        /// when neither applies, which keeps the divisor from being zero.
        /// </summary>
        public int DigitizePercent
        {
            get
            {
                if (Numbers.Count == 0 && PaperTotalCount == 0)
                    return 0;
                else if (Numbers.Count > 0)
                    return (100 * DigitalNumberCount) / (Numbers.Max + 1 - Numbers.Min);
                else
                    return (DigitalTotalCount * 100) / PaperTotalCount;
            }
        }
        public string Digitization
        {
            get
            {
                if (Numbers.Count == 0 && PaperTotalCount == 0)
                    return "Digitization: n/a";
                return "Digitization: " + DigitizePercent + "%";
            }
        }
        /// <summary>
        /// LongestDigitalChunk is only computed for series with numbers, so others show n/a.
        /// </summary>
        public string LongestDigitizedChunkString { get { return "LDS: " + (Numbers.Count != 0 ? LongestDigitalChunk.ToString() : "n/a"); } }

        public int? FirstIssueYear { get; set; }
        /// <summary>
        /// Takes the earlier of FirstIssueYear and StartYear, or whichever one is known, and is
        /// null only when both are unknown.
        /// </summary>
        public int? ComparableStartYear
        {
            get
            {
                if (FirstIssueYear != null && StartYear != null)
                    return Math.Min(FirstIssueYear.Value, StartYear.Value);
                if (FirstIssueYear != null)
                    return FirstIssueYear.Value;
                if (StartYear != null)
                    return StartYear.Value;
                return null;
            }
        }

        public void Update(MdcuCompanion.Data.Serie serie)
        {
            ID = serie.ID;
            // A null FullName becomes empty, so LowerName always holds a string for the Contains
            // search in GetSeries.
            FullName = serie.FullName ?? "";
            LowerName = FullName.ToLower();
            StartYear = serie.StartYear;
            Ongoing = serie.Ongoing;
        }

        /// <summary>
        /// validNumberCount counts numbers with at least one matching issue, and the excess counts
        /// further matching issues on those same numbers. For example, number 1 with two digital
        /// issues, number 2 with one, and one digital special give "Digital: 2 +1 (+1)".
        /// </summary>
        string CreateIssuesString(string prefix, Func<IssueVM, bool> predicate)
        {
            int validNumberCount = Numbers.Count(x => x.Issues.Any(predicate));
            int excessiveNumbersCount = Numbers.SelectMany(x => x.Issues).Count(predicate) - validNumberCount;
            int specialsCount = SpecialIssues.Count(predicate);

            // Series without numbers report only their specials count.
            if (Numbers.Count == 0)
                return prefix + specialsCount;

            StringBuilder sb = new StringBuilder(prefix);
            sb.Append(validNumberCount);
            if (specialsCount > 0)
                sb.Append(" +").Append(specialsCount);
            if (excessiveNumbersCount > 0)
                sb.Append(" (+").Append(excessiveNumbersCount).Append(")");

            return sb.ToString();
        }
        public string DigitalIssues { get { return CreateIssuesString("Digital: ", x => x.DigitalID != null); } }
        public string PaperIssues { get { return CreateIssuesString("Paper: ", x => x.PaperID != null); } }

        public string PaperUrl
        {
            get
            {
                return string.Format("http://marvel.com/comic_books/browse/comic_series/{0}/{1}", ID, WebHelper.NameToUrlPart(FullName));
            }
        }

        public string DigitalUrl
        {
            get
            {
                return string.Format("http://marvel.com/digital_comics/browse/comic_series/{0}/{1}", ID, WebHelper.NameToUrlPart(FullName));
            }
        }

        System.Windows.Media.Imaging.BitmapSource m_bitmap;
        /// <summary>
        /// Built on the first read and reused afterwards; later Update calls don't rebuild it.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource TimelineBitmap
        {
            get
            {
                if (m_bitmap == null)
                    m_bitmap = TimelineHelper.CreateTimelineBitmap(this);
                return m_bitmap;
            }
        }
    }
}
