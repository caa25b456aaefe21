/*
 * Keeps the user's preferences and the set of read issue IDs in one lazily created instance,
 * stored as XML under the local application data folder. The first read of Instance tries the main
 * file, then the backup, then the constructor defaults. Save serializes to a temporary file before
 * rotating the current file into the backup slot, so a failed serialization leaves both stored
 * copies as they were.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;

using SerieStatusFilter = MdcuCompanion.Model.SerieStatusFilter;
using SerieSort = MdcuCompanion.Model.SerieSort;
using OneShotFormats = MdcuCompanion.Model.OneShotFormats;
using OneShotSort = MdcuCompanion.Model.OneShotSort;

namespace MdcuCompanion.Data
{
	public sealed class UserSettings
	{
		/// <summary>
		/// XmlSerializer runs this constructor before filling properties, so any element missing
		/// from a stored file keeps the default set here.
		/// </summary>
		public UserSettings()
		{
			DBVersion = 0;
			ReadIssues = new HashSet<int>();
			SerieStatusFilter = SerieStatusFilter.All;
			SerieSortCriteria1 = SerieSort.NameAsc;
			SerieSortCriteria2 = SerieSort.NameAsc;
			SerieMinDigitalIssues = 1;
			SerieStartYear = 1939;
			
			OneShotStartReleaseYear = 1939;
			OneShotFormats = OneShotFormats.Digital;
			OneShotSort = OneShotSort.NameAsc;
		}
		
		public HashSet<int> ReadIssues { get; set; }
		public SerieStatusFilter SerieStatusFilter { get; set; }
		public SerieSort SerieSortCriteria1 { get; set; }
		public SerieSort SerieSortCriteria2 { get; set; }
		public int SerieMinDigitalIssues { get; set; }
		public int SerieStartYear { get; set; }
		public int OneShotStartReleaseYear { get; set; }
		public OneShotFormats OneShotFormats { get; set; }
		public OneShotSort OneShotSort { get; set; }
		public int DBVersion { get; set; }
		
		public static string GetLocalPath(string fileName)
		{
			var userDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			var directory = Path.Combine(userDirectory, "MdcuCompanion");
			// The app folder is created on demand, so every caller, including the error log
			// writer, can write straight to the returned path.
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);
			return Path.Combine(directory, fileName);
		}
		
		static string FileName { get { return GetLocalPath("settings.xml"); } }
		static string BackupName { get { return GetLocalPath("settings.bak"); } }
		
		static UserSettings s_instance;
		public static UserSettings Instance
		{
			get
			{
				if (s_instance != null)
					return s_instance;
				// A missing or unreadable main file falls back to the backup, and if both fail the
				// defaults are used; the result is cached, so the files are read at most once per
				// run.
				s_instance = Open(FileName) ?? Open(BackupName) ?? new UserSettings();
				return s_instance;
			}
		}
		
		static UserSettings Open(string fileName)
		{
			if (!File.Exists(fileName))
				return null;
			
			// Only InvalidOperationException is caught, which is what XmlSerializer throws for
			// malformed content; the error is traced and null lets Instance try the next source.
			try
			{
				using (var reader = File.OpenRead(fileName))
				{
					var ser = new XmlSerializer(typeof(UserSettings));
					return (UserSettings) ser.Deserialize(reader);
				}
			}
			catch (InvalidOperationException e)
			{
				Trace.WriteLine(e.ToString());
				return null;
			}
		}
		
		public void Save()
		{
			var bakName = BackupName;
			var fileName = FileName;
			var tempName = Path.GetTempFileName();
			
			// first, serialize to temp file in case of error
			using (var stream = File.Open(tempName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
			{
				var ser = new XmlSerializer(typeof(UserSettings));
				ser.Serialize(stream, this);
				stream.Flush();
			}
			
			// then move current file to backup
			if (File.Exists(bakName))
				File.Delete(bakName);
			if (File.Exists(fileName))
				File.Move(fileName, bakName);
			
			// then move temp file to current file
			File.Move(tempName, fileName);
		}
	}
}
