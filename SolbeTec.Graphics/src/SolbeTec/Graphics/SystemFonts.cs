/*
 * Font files (.ttf, .otf, .ttc, .otc) are found by walking the fixed Unix font folders and the
 * user's folders, every face in each file is opened with FreeType, and the faces are grouped into
 * families keyed by family name. Faces only record their file path, so the font bytes are read
 * later, on demand, through LoadTypeFace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpFont;

namespace SolbeTec.Core.Utils.SystemFonts
{
	/// <summary>
	/// The fonts installed on the machine: every TrueType and OpenType face found in the system's
	/// and the user's font folders, grouped by family name, read with FreeType.
	/// </summary>
	public static class SystemFonts
	{
		private sealed class SystemFontFace : ISystemFontFace
		{
			public string FaceName { get; init; }
			public string StyleName { get; init; }
			public string FileName { get; init; }

			/// <summary>
			/// Reads the whole file on every call; for a .ttc or .otc collection this is every face
			/// in the file, not just this one.
			/// </summary>
			public byte[] LoadTypeFace()
			{
				return File.ReadAllBytes(FileName);
			}
		}

		private sealed class SystemFontFamily : ISystemFontFamily
		{
			public string Family { get; init; }
			public List<ISystemFontFace> FaceList { get; } = new List<ISystemFontFace>();
			/// <summary>
			/// Read-only view over the same list the scanner fills.
			/// </summary>
			public IReadOnlyList<ISystemFontFace> Faces => FaceList;
		}

		/// <summary>
		/// Evaluated lazily on each enumeration; folders that do not exist are filtered out by the
		/// caller, not here.
		/// </summary>
		public static IEnumerable<string> FontDirectories
		{
			get
			{
				string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
				yield return "/usr/share/fonts";
				yield return "/usr/local/share/fonts";
				// The two per-user folders are added only when the profile path is known.
				if (!string.IsNullOrEmpty(home))
				{
					yield return Path.Combine(home, ".local", "share", "fonts");
					yield return Path.Combine(home, ".fonts");
				}
			}
		}

		public static IList<ISystemFontFamily> GetSystemFonts()
		{
			// Ordinal, case-insensitive keys, so "Arial" and "arial" merge into one family,
			// spelled as first seen, and the result comes out sorted by name.
			var families = new SortedDictionary<string, SystemFontFamily>(StringComparer.OrdinalIgnoreCase);
			using Library library = new Library();
			// One FreeType library instance serves every face opened below.
			foreach (string dir in FontDirectories.Where(Directory.Exists))
			{
				foreach (string file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
				{
					// Extension matching ignores case, so ".TTF" is accepted.
					string ext = Path.GetExtension(file).ToLowerInvariant();
					if (ext != ".ttf" && ext != ".otf" && ext != ".ttc" && ext != ".otc")
					{
						continue;
					}
					// The count starts at 1 so face 0 is always tried; after it opens, FaceCount
					// widens the loop, e.g. a collection with 3 faces visits indexes 0, 1 and 2.
					int count = 1;
					for (int i = 0; i < count; i++)
					{
						try
						{
							using Face face = new Face(library, file, i);
							count = face.FaceCount;
							// A face without a family name is skipped, but later faces in the same
							// file are still tried.
							if (string.IsNullOrEmpty(face.FamilyName))
							{
								continue;
							}
							if (!families.TryGetValue(face.FamilyName, out SystemFontFamily family))
							{
								family = new SystemFontFamily { Family = face.FamilyName };
								families.Add(face.FamilyName, family);
							}
							// FaceName carries the family name; the style is stored separately.
							family.FaceList.Add(new SystemFontFace { FaceName = face.FamilyName, StyleName = face.StyleName, FileName = file });
						}
						catch (FreeTypeException)
						{
							// A FreeType error stops reading further faces from this file only;
							// other files continue.
							break;
						}
					}
				}
			}
			// Families come out in the dictionary's sorted order.
			return families.Values.Cast<ISystemFontFamily>().ToList();
		}
	}
}
