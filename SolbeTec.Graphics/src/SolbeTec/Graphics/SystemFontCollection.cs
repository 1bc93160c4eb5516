/*
 * Keeps a map from family name to the system font family records that FontManager reports, and
 * turns those records into FreeType faces on request. The map starts empty and RegisterAll
 * (reached through Initialise) fills it, so loads return null until it has run. LoadFont loads
 * every usable face of a family, and LoadFace loads one face by its face and style name. Both read
 * from the record's file when it names one and from in-memory bytes otherwise, and keep only faces
 * that pass FontManager.ValidateFont and have character maps. For variable fonts, LoadFont picks a
 * named instance through MM_GetStyleIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpFont;
using SharpFont.MultipleMasters;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SystemFonts;

namespace SolbeTec.Graphics
{
	internal static class SystemFontCollection
	{
		public static void Initialise()
		{
			SystemFontCollection.RegisterAll();
		}

		public static void UnregisterAll()
		{
			// Only the family map is cleared; the cached variable-font style tables stay.
			SystemFontCollection.m_fontFamilyMap.Clear();
		}

		public static void RegisterAll()
		{
			if (FontManager.DebugLogging)
			{
				Log.WriteLine(eLog.Developer, "Getting system fonts", Array.Empty<object>());
			}
			foreach (ISystemFontFamily systemFontFamily in FontManager.AvailableFonts)
			{
				// Uses assignment rather than Add, so a repeated family name replaces the earlier
				// record instead of throwing, and running again keeps existing entries.
				SystemFontCollection.m_fontFamilyMap[systemFontFamily.Family] = systemFontFamily;
			}
			if (FontManager.DebugLogging)
			{
				Log.WriteLine(eLog.Developer, "Done getting system fonts", Array.Empty<object>());
			}
		}

		public static IEnumerable<string> GetFontFamilyNames()
		{
			// Returns the live key view, so it reflects later registrations and removals.
			return SystemFontCollection.m_fontFamilyMap.Keys;
		}

		public static List<Face> LoadFont(Library _library, string _font)
		{
			ISystemFontFamily systemFontFamily;
			if (SystemFontCollection.m_fontFamilyMap.TryGetValue(_font, out systemFontFamily))
			{
				List<Face> faces = new List<Face>(systemFontFamily.Faces.Count);
				foreach (ISystemFontFace systemFontFace in systemFontFamily.Faces)
				{
					try
					{
						Face face;
						if (!string.IsNullOrEmpty(systemFontFace.FileName))
						{
							face = new Face(_library, systemFontFace.FileName);
						}
						else
						{
							byte[] fontData = systemFontFace.LoadTypeFace();
							if (fontData == null || fontData.Length == 0)
							{
								if (FontManager.DebugLogging)
								{
									Log.WriteLine(eLog.Critical, "LoadFont(): Failed to load system font face " + systemFontFace.FaceName + " in family " + systemFontFamily.Family + " (empty buffer)", Array.Empty<object>());
								}
								// An empty buffer skips only this face; the loop goes on with the
								// rest of the family.
								continue;
							}
							face = new Face(_library, fontData, systemFontFace.FaceName, systemFontFace.StyleName, 0);
						}
						if (face.HasMultipleMasters)
						{
							int styleIndex = SystemFontCollection.MM_GetStyleIndex(face);
							if (styleIndex != -1)
							{
								face.CachedStyleName = face.StyleName;
								// FreeType numbers named instances from 1, with 0 meaning the
								// default instance, which is why MM_GetStyleIndex returns position
								// + 1. The style name is saved before the switch.
								face.SetNamedInstance((uint)styleIndex);
								face.NamedStyleIndex = styleIndex;
							}
						}
						if (FontManager.ValidateFont(face, systemFontFace.FileName ?? (systemFontFace.FaceName + " " + systemFontFace.StyleName)) && face.CharMaps != null && face.CharMaps.Length != 0)
						{
							faces.Add(face);
						}
					}
					catch (Exception e)
					{
						// A face that throws is reported and left out, and the other faces are
						// still loaded.
						YYDebug.PrintException(string.Concat(new string[]
						{
							"Failed to load system font face ",
							systemFontFace.FaceName,
							" in family ",
							systemFontFamily.Family,
							" (file ",
							systemFontFace.FileName ?? "NULL",
							")"
						}), e, "LoadFont", "/home/runner/work/SolbeTec/SolbeTec/SolbeTec/IDE/Core/Graphics/FontManager.cs", 1140);
					}
				}
				if (faces.Count > 0)
				{
					return faces;
				}
				// A family with no usable face is dropped from the map, so GetFontFamilyNames no
				// longer lists it and later calls for it return null.
				SystemFontCollection.m_fontFamilyMap.Remove(_font);
				Log.WriteLine(eLog.Critical, "Removed font " + _font + " as we were unable to retrieve useful information from it", Array.Empty<object>());
			}
			return null;
		}

		public static Face LoadFace(Library _library, string _font, string _face, string _style)
		{
			ISystemFontFamily systemFontFamily;
			if (SystemFontCollection.m_fontFamilyMap.TryGetValue(_font, out systemFontFamily))
			{
				foreach (ISystemFontFace systemFontFace in systemFontFamily.Faces)
				{
					// Both names must match exactly, using ordinal string equality. If a matching
					// entry fails to load, later entries with the same names are still tried.
					if (!(systemFontFace.FaceName != _face) && !(systemFontFace.StyleName != _style))
					{
						try
						{
							Face face;
							if (!string.IsNullOrEmpty(systemFontFace.FileName))
							{
								face = new Face(_library, systemFontFace.FileName);
							}
							else
							{
								byte[] fontData = systemFontFace.LoadTypeFace();
								if (fontData == null || fontData.Length == 0)
								{
									if (FontManager.DebugLogging)
									{
										Log.WriteLine(eLog.Critical, "LoadFace(): Failed to load system font face " + systemFontFace.FaceName + " in family " + systemFontFamily.Family + " (empty buffer)", Array.Empty<object>());
									}
									continue;
								}
								face = new Face(_library, fontData, systemFontFace.FaceName, systemFontFace.StyleName, 0);
							}
							// Unlike LoadFont, this selects no named instance, and the validation
							// label never uses the file name.
							if (FontManager.ValidateFont(face, systemFontFace.FaceName + " " + systemFontFace.StyleName) && face.CharMaps != null && face.CharMaps.Length != 0)
							{
								return face;
							}
						}
						catch (Exception e)
						{
							YYDebug.PrintException(string.Concat(new string[]
							{
								"Failed to load system font face ",
								systemFontFace.FaceName,
								" in family ",
								systemFontFamily.Family,
								" (file ",
								systemFontFace.FileName ?? "NULL",
								")"
							}), e, "LoadFace", "/home/runner/work/SolbeTec/SolbeTec/SolbeTec/IDE/Core/Graphics/FontManager.cs", 1203);
						}
					}
				}
			}
			return null;
		}

		private static int MM_GetStyleIndex(Face _face)
		{
			try
			{
				string familyName = _face.FamilyName;
				if (SystemFontCollection.m_MMStyleMap == null)
				{
					SystemFontCollection.m_MMStyleMap = new Dictionary<string, Dictionary<string, int>>();
				}
				Dictionary<string, int> styleIndices;
				int result;
				// The style table is built once per family name and cached, even if it ends up
				// empty.
				if (!SystemFontCollection.m_MMStyleMap.TryGetValue(familyName, out styleIndices))
				{
					styleIndices = new Dictionary<string, int>();
					SystemFontCollection.m_MMStyleMap[familyName] = styleIndices;
					Dictionary<uint, string> namesById = new Dictionary<uint, string>();
					uint sfntNameCount = _face.GetSfntNameCount();
					for (uint nameIndex = 0U; nameIndex < sfntNameCount; nameIndex += 1U)
					{
						SharpFont.TrueType.SfntName sfntName = _face.GetSfntName(nameIndex);
						// Microsoft-platform entries with encoding 1 (Unicode BMP) are read as
						// UTF-16 big-endian, and all others as ANSI. A later entry with the same
						// name ID, such as one in another language, overwrites an earlier one.
						string name = (sfntName.EncodingId == 1 && sfntName.PlatformId == SharpFont.TrueType.PlatformId.Microsoft) ? sfntName.StringUniBE : sfntName.StringAnsi;
						if (!string.IsNullOrEmpty(name))
						{
							namesById[(uint)sfntName.NameId] = name;
						}
					}
					// Each named style's StrId points into the name table, and the style's
					// position in this list becomes its 0-based index.
					uint[] styleNameIds = _face.GetMMVar().NamedStyles.Select((VarNamedStyle _vs) => _vs.StrId).ToArray<uint>();
					for (int i = 0; i < styleNameIds.Length; i++)
					{
						uint id = styleNameIds[i];
						string key;
						if (namesById.TryGetValue(id, out key))
						{
							styleIndices[key] = i;
						}
					}
				}
				if (styleIndices.TryGetValue(_face.SystemFontStyleName, out result))
				{
					// Example: named styles with StrIds [258, 259], where 259 names "Bold", and a
					// face whose SystemFontStyleName is "Bold", give i = 1 and a return value of
					// 2.
					return result + 1;
				}
			}
			catch (Exception ex)
			{
				Log.WriteLine(eLog.Critical, "MM_GetStyleIndex for face: {0} exception:{1}", new object[]
				{
					_face.FamilyName,
					ex.Message
				});
			}
			// -1 means no style matched or reading the tables failed; the caller then leaves the
			// face at its default instance.
			return -1;
		}

		private static IDictionary<string, ISystemFontFamily> m_fontFamilyMap = new Dictionary<string, ISystemFontFamily>(128);

		private static Dictionary<string, Dictionary<string, int>> m_MMStyleMap;
	}
}
