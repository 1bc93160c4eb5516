/*
 * Describes one language file: its English and native names, its code, its path, a table of string
 * lookups and a priority. The file constructor scans only header lines for the three names and
 * leaves Lookups empty, so IsLoaded stays false until the table is filled. The other constructor
 * builds a pack from values in memory, without a file.
 */
using System.Collections.Generic;
using System.Text;
using System.IO;
using System;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// Represents data of a Language file
	/// </summary>
	public sealed class LanguagePack
	{
		public string LanguageName { get; init; }
		public string LanguageName_Native { get; init; }
		public string LanguageCode { get; init; }
		public string File { get; init; }
		/// <summary>
		/// IsLoaded depends on this table being non-empty, so an empty table counts as not loaded.
		/// </summary>
		public Dictionary<string, string> Lookups { get; set; } = [];
		public bool IsLoaded => Lookups.Count > 0;
		public int Priority { get; set; } = -1;
		public string UiName => LanguageName + " / " + LanguageName_Native;


		/// <summary>
		/// Creates a language pack object from a file.  It does <b>not</b> load the lookups.
		/// </summary>
		public LanguagePack(string filepath)
		{
			if (!System.IO.File.Exists(filepath))
				throw new ArgumentException(filepath + " does not exist.");
			string langIdent = null;
			string langNative = null;
			string langCode = null;
			StringBuilder sb = new StringBuilder(256);
			foreach (var line in System.IO.File.ReadLines(filepath))
			{
				// The longer prefixes are tested first because _LanguageNative and _LanguageCode
				// also start with _Language. Each value is the third element that
				// Language.Separate returns for the line.
				if (line.StartsWith("_LanguageNative", StringComparison.Ordinal))
					langNative = Language.Separate(line, sb)[2];
				else if (line.StartsWith("_LanguageCode"))
					langCode = Language.Separate(line, sb)[2];
				else if (line.StartsWith("_Language", StringComparison.Ordinal))
					langIdent = Language.Separate(line, sb)[2];
				// Reading stops once all three values are found, so the rest of the file is not
				// scanned.
				if (langIdent != null && langNative != null && langCode != null)
					break;
			}
			if (langIdent == null || langNative == null || langCode == null)
				throw new Exception("DiscoverLanguage :: " + Path.GetFileName(filepath) +
				                    " does not contain all _Language, _LanguageNative, and _LanguageCode entries, ignoring...");
			LanguageName = langIdent;
			LanguageName_Native = langNative;
			LanguageCode = langCode;
			File = filepath;
		}

		public LanguagePack(string languageName, string languageName_Native, string languageCode, Dictionary<string, string> lookups)
		{
			// File stays null for packs built this way.
			LanguageName = languageName;
			LanguageName_Native = languageName_Native;
			LanguageCode = languageCode;
			Lookups = lookups;
		}
	}
}
