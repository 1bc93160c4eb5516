/*
 * Models an icon drawn from a font as a font name, size and glyph code, which are turned into a
 * cached glyph only when needed and drawn as a textured quad. The text form is ["font", "icon"]:
 * the string constructor and TryParse read it, and ToString writes it. An icon name is looked up
 * in a shared name-to-glyph table, and a one-character name that is not in the table is used as
 * its own code. Changing the font name or size only sets a flag, so the font is fetched again on
 * the next GetGlyph call.
 */
using System;
using SolbeTec.Core.Utils;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using SolbeTec.Graphics;

namespace Graphics
{
	public class IconTTF : ICloneable
	{
		public static class Indirection
		{
			/// <summary>
			/// Process-wide table shared by every icon and safe for concurrent use. The lookup
			/// happens only in the IconName setter, so a name must be added here before an icon is
			/// given that name.
			/// </summary>
			static ConcurrentDictionary<string, uint> m_map = new ();

			public static bool TryGet(string _name, out uint _glyph)
			{
				if (!m_map.TryGetValue(_name, out _glyph))
				{
					_glyph = 0;
					return false;
				}
				return true;
			}

			public static void Add(string _name, uint _glyph)
			{
				// A duplicate name keeps the glyph already stored, then breaks into the debugger
				// and logs a critical error.
				if (!m_map.TryAdd(_name, _glyph))
				{
					YYDebug.BreakDebugger(null);
					Log.WriteLine(eLog.Critical, "IconTTF.Indirection failed to add glyph name {0} for glyph {1}, already exists", _name, _glyph);
				}
			}

			public static void Remove(string _name)
			{
				// When the name is missing, the logged glyph is the default 0.
				if (!m_map.TryRemove(_name, out uint _glyph))
				{
					YYDebug.BreakDebugger(null);
					Log.WriteLine(eLog.Critical, "IconTTF.Indirection failed to remove glyph name {0} for glyph {1}", _name, _glyph);
				}
			}
		}
		
		string m_iconName;

		protected string m_fontName;
		FontTTF m_font;
		public FontTTF Font
		{
			get
			{
				return m_font;
			}
			private set
			{
				if (value == m_font) return;
				m_font = value;
				if (OnFontChanged.HasListeners) OnFontChanged.Throw(value);
			}
		}

		public string FontName
		{
			get => m_fontName;
			set
			{
				if (m_fontName == value) return;
				m_fontName = value;
				m_needsUpdateFont = true;
			}
		}
		public int VectorIconSizeDPI
		{
			set
			{
				// Scales by 0.75 and adds 0.5 before truncating, which rounds positive values to
				// the nearest integer: 25 gives 18.75 + 0.5 = 19.25, so the font size becomes 19.
				int size = (int)(value * 0.75f+0.5f);
				FontSize = size;
			}
		}

		protected int m_fontSize = 9;
		public int FontSize
		{
			get => m_fontSize;
			set
			{
				if (m_fontSize == value) return;
				m_fontSize = value;
				m_needsUpdateFont = true;
			}
		}

		public uint Glyph { get; private set; }

		public string IconName
		{
			get => m_iconName;
			set
			{
				// If the name is neither in the table nor a single character, Glyph keeps its
				// previous value, which is 0 on a new icon.
				m_iconName = value;
				if (value != null && Indirection.TryGet(value, out uint _glyph))
				{
					Glyph = _glyph;
					return;
				}

				if (value!=null
					&& value.Length==1)
				{
					Glyph = value[0];
				}
			}
		}

		bool m_needsUpdateFont = true;
		public WeakEventStruct<FontChanged> OnFontChanged = new ();

		public IconTTF()
		{
		}

		public IconTTF(string _val)
		{
			string[] arr = _val.Split(',');

			// This constructor does no checks: input without a comma throws, and if there is no
			// quote, IndexOf returns -1, so the whole segment is used.
			FontName = arr[0].Substring(arr[0].IndexOf('"') + 1).Trim(' ', '"');
			IconName = arr[1].Substring(arr[1].IndexOf('"') + 1).Trim(' ', '"', ']');
		}

		public static IconTTF? FromString(string _val)
		{
			var pair = TryParse(_val);
			if (pair == null)
			{
				return null;
			}
			return new IconTTF(pair.Value.Item1, pair.Value.Item2);
		}

		public static (string, string)? TryParse(string _val)
		{
			if (string.IsNullOrEmpty(_val))
			{
				return null;
			}
			string[] arr = _val.Split(',');
			// The input must split into exactly two parts with a quote in each, so a name that
			// contains a comma is rejected.
			if (arr.Length == 2)
			{
				int indexFont = arr[0].IndexOf('"');
				int indexIcon = arr[1].IndexOf('"');
				if (indexFont >= 0 && indexIcon >= 0)
				{
					string fontName = arr[0].Substring(indexFont + 1).Trim(' ', '"');
					string iconName = arr[1].Substring(indexIcon + 1).Trim(' ', '"', ']');
					return (fontName, iconName);
				}
			}
			return null;
		}

		public IconTTF(string _fontName, string _iconName)
		{
			FontName = _fontName;
			IconName = _iconName;
		}

		public override string ToString()
		{
			return (string.Format("[\"{0}\", \"{1}\"]", FontName, IconName));
		}

		public static string ToString (string _fontName, string _iconName)
		{
			return (string.Format("[\"{0}\", \"{1}\"]", _fontName, _iconName));
		}

		public CachedGlyph? GetGlyph()
		{
			if (m_needsUpdateFont
				|| Font == null)
			{
				// The Font setter raises OnFontChanged only when the fetched instance differs from
				// the current one.
				Font = FontManager.GetFont(m_fontName, m_fontSize, eFontStyleFlags.None, eRenderMode.Normal, null, false);
				m_needsUpdateFont = false;
			}

			// Looks up the font for the current DPI on every call, and the result may be null,
			// which Draw checks for.
			CachedGlyph? glyph = Font.FontForCurrentDPI().GetGlyph(Glyph, false, false);

			return glyph;
		}

		public object Clone()
		{
			IconTTF copy = new IconTTF();
			// Only the size, font name and icon name are copied. The glyph is resolved again
			// through IconName, and the font is fetched on the copy's first GetGlyph call.
			copy.FontSize = FontSize;
			copy.FontName = FontName;
			copy.IconName = IconName;

			return copy;
		}

		public void Draw(float x, float y, bool _bCentre, Colour? _col = null, float _scale = 1)
		{
			CachedGlyph? glyph = GetGlyph();
			if (glyph == null) return;
			GlyphTextureSlot slot = glyph.slot;
			rect source = new rect(slot.loc.x, slot.loc.y, glyph.width, glyph.height, true);

			rect dst = new rect(x, y, source.w*_scale, source.h*_scale, true);
			if (_bCentre)
			{
				// Centring subtracts half the scaled size and floors it to a whole pixel: x 100,
				// width 15 and scale 1 give floor(92.5) = 92.
				dst.x = (float)Math.Floor(x - source.w * _scale * 0.5f);
				dst.y = (float)Math.Floor(y - source.h * _scale * 0.5f);
			}
			Scene.DrawTexturedQuadRegion(slot.TexturePage, dst, source, _col);
		}
	}
}
