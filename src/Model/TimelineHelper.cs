/*
 * Draws a serie's publication history as a 200 by 16 pixel strip covering the time from the start
 * of 1939 until the program started. GetChunks walks the serie's numbers in order and groups them
 * into pixel-wide spans whose colour shows whether those numbers are only on paper, digitized, or
 * a mix. Adjacent spans with the same status are merged before drawing. The shared axis bitmap,
 * built once on first use, marks each decade with a tick and a two-digit label using the same
 * date-to-pixel mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MdcuCompanion.Model
{
    public sealed class ChunkVM
    {
        /// <summary>
        /// Gets the width of the chunk.
        /// </summary>
        public int Width
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the digitization status.
        /// </summary>
        public ChunkStatus Digitization
        {
            get;
            set;
        }

        public Brush Foreground
        {
            get
            {
                // Each status maps to one brush: empty spans are transparent, paper-only is gray,
                // mixed is light pink and fully digitized is pink; any other value throws.
                switch (Digitization)
                {
                    case ChunkStatus.None: // Nothing released
                        return Brushes.Transparent;
                    case ChunkStatus.PaperOnly: // Only on paper
                        return Brushes.Gray;
                    case ChunkStatus.Partial: // Partially digitized
                        return Brushes.LightPink;
                    case ChunkStatus.Full: // Maximum digitization
                        return Brushes.Pink;
                    default:
                        throw new InvalidOperationException("Unknown chunk status.");
                }
            }
        }
    }

    public static class TimelineHelper
    {
        /// <summary>
        /// Fixed once, when the class is first used, so the timeline ends when the program started
        /// rather than moving while it runs.
        /// </summary>
        private static readonly DateTime TimelineEnd = DateTime.UtcNow;
        private static readonly DateTime TimelineOrigin = new DateTime(1939, 1, 1);
        private static readonly TimeSpan TimelineSpan = DateTime.UtcNow - TimelineOrigin;

        public const int TimelineWidth = 200;
        public const int TimelineHeight = 16;
        public const int TimelineAdornerHeight = 16;

        private static BitmapSource s_timelineBitmap;

        public static BitmapSource TimelineAdornerBitmap
        {
            get
            {
                if (s_timelineBitmap == null)
                    s_timelineBitmap = CreateTimelineAdornerBitmap();
                return s_timelineBitmap;
            }
        }

        private static int GetCoord(int year)
        {
            return GetCoord(new DateTime(year, 1, 1));
        }

        private static int GetCoord(DateTime date)
        {
            TimeSpan span = date - TimelineOrigin;
            // Integer days are scaled to the 200-pixel width and truncated, e.g. with a span of
            // 30,000 days a date 15,000 days after the origin gives 15000 * 200 / 30000 = 100.
            return (span.Days * TimelineWidth) / TimelineSpan.Days;
        }

        private static BitmapSource CreateTimelineAdornerBitmap()
        {
            Typeface tf = new Typeface("Times New Roman");
            Brush brush = new SolidColorBrush(Color.FromArgb(255, 96, 96, 96));

            var drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                const int fontSize = 12;
                int end = TimelineEnd.Year;

                // One tick per decade from 1940 up to but not including the end year; the label is
                // skipped for the last decade whose next decade would reach the end.
                for (int y = 1940; y < end; y += 10)
                {
                    int x = GetCoord(y);
                    // The half-pixel offset places the one-pixel line on a pixel centre so it
                    // renders sharp; it runs from the bottom edge up 2 pixels.
                    dc.DrawLine(new Pen(brush, 1), new Point(x + 0.5, TimelineAdornerHeight), new Point(x + 0.5, TimelineAdornerHeight - 2));

                    if ((y + 10) < end)
                    {
                        // Two-digit year, e.g. 1940 gives "40" and 2000 gives "00".
                        FormattedText ft = new FormattedText((y % 100).ToString("00"), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, fontSize, brush);
                        // The label is centred in a box that starts at the tick and shrinks as the
                        // total span grows, e.g. with 30,000 days the box is 730500 / 30000, about
                        // 24.35 pixels wide.
                        ft.MaxTextWidth = (730500) / TimelineSpan.TotalDays;
                        ft.TextAlignment = TextAlignment.Center;
                        dc.DrawText(ft, new Point(x, TimelineAdornerHeight - fontSize + 1));
                    }
                }
            }

            // RenderTargetBitmap renders the visual at 96dpi.
            var bmp = new RenderTargetBitmap(TimelineWidth, TimelineAdornerHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(drawingVisual);
            return bmp;
        }

        public static BitmapSource CreateTimelineBitmap(SerieVM serie)
        {
            var drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                int x = 0;
                // Chunks are laid left to right, each starting where the previous one ended.
                foreach (ChunkVM chunk in GetChunks(serie))
                {
                    dc.DrawRectangle(chunk.Foreground, null, new Rect(x, 0, chunk.Width, TimelineHeight));
                    x += chunk.Width;
                }
            }

            // RenderTargetBitmap renders the visual at 96dpi.
            var bmp = new RenderTargetBitmap(TimelineWidth, TimelineHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(drawingVisual);
            return bmp;
        }

        public static IEnumerable<ChunkVM> GetChunks(SerieVM serie)
        {
            // Number of days per pixel
            int daysPerWidth = TimelineSpan.Days / TimelineWidth;

            // Result list
            List<ChunkVM> chunks = new List<ChunkVM>();

            // Running variables
            DateTime chunkDate = TimelineOrigin;
            int nFullyDigitized = 0;
            int nPaperOnly = 0;
            int endCoord = 0;

            foreach (NumberVM number in serie.Numbers)
            {
                // Release date of number
                DateTime numberDate = chunkDate;

                // A number's date is its earliest known issue release, kept between the current
                // chunk's start and the timeline end; with no release dates, it is at least
                // January 1 of the serie's start year, or else it stays at the chunk start.
                if (number.Issues.Any(x => x.ReleaseDate.HasValue))
                {
                    // There are release infos about some of the issues of this number.
                    // Determine release date of this number as the first release of any issue.
                    DateTime date = number.Issues.Where(x => x.ReleaseDate.HasValue).Min(x => x.ReleaseDate.Value);
                    if (date < chunkDate)
                        date = chunkDate;
                    if (date > TimelineEnd)
                        date = TimelineEnd;
                    numberDate = date;
                }
                else if (serie.StartYear != null)
                {
                    // No release infos, "infer" the release date from the serie start year.
                    if (numberDate.Year < serie.StartYear.Value)
                        numberDate = new DateTime(serie.StartYear.Value, 1, 1);
                }

                // A chunk is closed only when the gap is strictly more than one pixel's worth of
                // days, and it holds only the numbers counted before this one, e.g. with 150 days
                // per pixel a number 400 days out closes a chunk 2 pixels wide, and the 100
                // leftover days carry into the next gap.
                int nCoord = (int)(numberDate - chunkDate).TotalDays;
                if (nCoord > daysPerWidth)
                {
                    int width = nCoord / daysPerWidth;
                    chunks.Add(CreateChunk(nPaperOnly, nFullyDigitized, width));

                    chunkDate = chunkDate.AddDays(width * daysPerWidth);
                    endCoord += width;

                    nFullyDigitized = 0;
                    nPaperOnly = 0;
                }

                // Any number with at least one digital issue counts as digitized; the rest count
                // as paper-only.
                if (number.DigitalCount != 0)
                    nFullyDigitized++;
                else
                    nPaperOnly++;
            }

            // The numbers still counted go into a final 1-pixel chunk, and the strip is then
            // padded with an empty chunk up to the full width.
            chunks.Add(CreateChunk(nPaperOnly, nFullyDigitized, 1));
            endCoord += 1;

            if (TimelineWidth > endCoord)
                chunks.Add(CreateChunk(0, 0, TimelineWidth - endCoord));

            return SimplifyChunks(chunks);
        }

        /// <summary>
        /// The list always holds at least the final chunk, so indexing the first element is valid.
        /// Adjacent chunks with the same status are merged by growing the earlier chunk's width in
        /// place, so the merged chunk objects are changed as the sequence is read.
        /// </summary>
        private static IEnumerable<ChunkVM> SimplifyChunks(List<ChunkVM> chunks)
        {
            ChunkVM previous = chunks[0];

            for (int i = 1; i < chunks.Count; i++)
            {
                ChunkVM chunk = chunks[i];

                if (chunk.Digitization == previous.Digitization)
                {
                    previous.Width += chunk.Width;
                }
                else
                {
                    yield return previous;
                    previous = chunk;
                }
            }

            yield return previous;
        }

        private static ChunkVM CreateChunk(int nPaperOnly, int nFullyDigitized, int width)
        {
            // Both kinds counted gives Partial, only digitized gives Full, only paper gives
            // PaperOnly, and no numbers gives None.
            if (nPaperOnly != 0 && nFullyDigitized != 0) // Mixed
                return new ChunkVM() { Digitization = ChunkStatus.Partial, Width = width };
            else if (nFullyDigitized != 0) // Digitized
                return new ChunkVM() { Digitization = ChunkStatus.Full, Width = width };
            else if (nPaperOnly != 0) // Paper only
                return new ChunkVM() { Digitization = ChunkStatus.PaperOnly, Width = width };
            else
                return new ChunkVM() { Digitization = ChunkStatus.None, Width = width };
        }
    }
}
