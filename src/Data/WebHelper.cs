using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Threading;
using HtmlAgilityPack;

namespace MdcuCompanion.Data
{
  /// <summary>
  /// Helper methods for downloading pages from MDCU.
  /// </summary>
  public static class WebHelper
  {
    private const int MaxTries = 5;

    public static bool UseCache { get; set; }

    // This will be the date of the oldest cached file found.
    private static DateTime s_oldestFileInCache = DateTime.UtcNow.Date;
    public static DateTime OldestCacheHit { get { return s_oldestFileInCache; } }

    // Simulate typical behavior and remember our previous page to report in referer header to MDCU.
    private static string s_previousPage = "";

    private static string CacheDirectory
    {
      get
      {
        // The directory is only created when caching is on; otherwise the path is returned even if
        // it does not exist.
        string path = UserSettings.GetLocalPath(@"cache");
        if (UseCache && !Directory.Exists(path))
          Directory.CreateDirectory(path);
        return path;
      }
    }

    /// <summary>
    /// Generates a resulting string that consists only of letters, numbers, and dashes.
    /// All runs of any other characters are consolidated into single underscores.
    /// Ending underscores are removed if present.
    /// </summary>
    public static string NameToUrlPart(string str)
    {
      var chars = new List<char>();
      var lastUnderscore = false;
      for (int i = 0; i < str.Length; i++)
      {
        if (Char.IsLetterOrDigit(str[i]) || str[i] == '-')
        {
          lastUnderscore = false;
          chars.Add(str[i]);
        }
        else
        {
          if (!lastUnderscore)
          {
            chars.Add('_');
            lastUnderscore = true;
          }
        }
      }
      // Example: "Spider-Man (2011)!" becomes "Spider-Man_2011"; an empty input gives an empty
      // string.
      int end = chars.Count;
      if (end > 0 && chars[end - 1] == '_')
        --end;
      return new string(chars.ToArray(), 0, end);
    }

    private static string DownloadCore(string url)
    {
      // An empty body, a server error page or a WebException each uses up one of the MaxTries
      // attempts.
      for (int i = 0; i < MaxTries; i++)
      {
        try
        {
          // We use a US-ASCII web client.
          using (var web = new WebClient())
          {
            // Code page 20127 is US-ASCII, so any byte above 0x7F is decoded as a replacement
            // character instead of a multi-byte sequence.
            web.Encoding = Encoding.GetEncoding(20127);
            web.Headers[HttpRequestHeader.UserAgent] = "MdcuCompanion";
            web.Headers[HttpRequestHeader.Referer] = s_previousPage;
            string str = web.DownloadString(url);

            // Ensure that we didn't download malformed HTML.
            if (str == "")
              continue;
            // This mojibake sequence appears when UTF-8 text has been decoded with a single-byte
            // encoding; it ends the retry loop by throwing, because it is not a WebException.
            if (str.Contains("â€"))
            {
              Trace.WriteLine("Encoding problem.");
              throw new InvalidOperationException();
            }

            // It looks like sometimes we get a "500 Internal Server Error - Apache Shibboleam" page.
            // When this occurs, it seems safer to sleep for some time and retry.
            if (str.Contains(@"<h1 class=""header-sprite mainheader-500"">Internal Server Error</h1>"))
            {
              Thread.Sleep(10000);
              continue;
            }

            // The referer is only advanced on a successful download, so a failed page is never
            // reported as the previous one.
            s_previousPage = url;
            return str;
          }
        }
        catch (WebException ex)
        {
          Trace.WriteLine("Web exception: " + ex.ToString());
          continue;
        }
      }

      // Reached only after every attempt failed; aborting the calling thread means the empty
      // return below normally never reaches a caller.
      Thread.CurrentThread.Abort();

      return "";
    }

    private static string CheckCacheAndDownload(string url)
    {
      // The cache file name is the whole URL flattened by NameToUrlPart, so two URLs that differ
      // only in punctuation runs share a file.
      var file = Path.Combine(CacheDirectory, NameToUrlPart(url));
      if (UseCache && File.Exists(file))
      {
        s_previousPage = url;
        var dt = File.GetLastWriteTimeUtc(file);
        // Tracks the oldest write time of any cache file actually served, so OldestCacheHit shows
        // how stale the data may be.
        if (dt < s_oldestFileInCache)
          s_oldestFileInCache = dt;
        return File.ReadAllText(file);
      }

      // Sleep for 1/2 second before each web request, for politeness.
      Thread.Sleep(500);

      string page = DownloadCore(url);

      // Whatever DownloadCore returned is written to the cache, replacing any older file.
      if (UseCache)
        File.WriteAllText(file, page);

      return page;
    }

    public static HtmlDocument DownloadHtml(string url)
    {
      var page = CheckCacheAndDownload(url);

      // This page now get converted to DOM via the HTML Agility Pack.
      var doc = new HtmlDocument();
      doc.OptionUseIdAttribute = true; // parse id attributes as ids
      doc.LoadHtml(page);

      return doc;
    }

  }
}
