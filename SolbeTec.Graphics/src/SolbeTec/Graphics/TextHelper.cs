using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SolbeTec.Graphics
{
	/// <summary>
	/// Unicode data for right-to-left text: the bidi class of each character, the mirrored forms
	/// of brackets and the Arabic presentation forms. It is read from the Unicode Character
	/// Database files (UnicodeData.txt, BidiBrackets.txt, BidiMirroring.txt).
	/// </summary>
	public static class TextHelper
	{
		/// <summary>Where the data files are looked for when no directory is given (Debian's unicode-data).</summary>
		public const string DefaultDataDirectory = "/usr/share/unicode";

		// Bidi class values, in the order of Bidi.BidiClass.
		private const byte L = 0, LRE = 1, LRO = 2, R = 3, AL = 4, RLE = 5, RLO = 6, PDF = 7, EN = 8, ES = 9, ET = 10,
			AN = 11, CS = 12, NSM = 13, BN = 14, B = 15, S = 16, WS = 17, ON = 18, LRI = 19, RLI = 20, FSI = 21, PDI = 22;

		private static readonly string[] ms_classNames =
		{
			"L", "LRE", "LRO", "R", "AL", "RLE", "RLO", "PDF", "EN", "ES", "ET", "AN", "CS", "NSM", "BN", "B", "S", "WS", "ON", "LRI", "RLI", "FSI", "PDI"
		};

		private static byte[] ms_bidiClass;
		private static Dictionary<char, char> ms_mirror = new Dictionary<char, char>();
		// Arabic letters that join: their isolated, final, initial and medial presentation forms
		// (0 where a form does not exist).
		private static Dictionary<char, char[]> ms_arabicForms = new Dictionary<char, char[]>();
		// Lam followed by an alef: the isolated and final ligature forms.
		private static Dictionary<char, char[]> ms_lamAlef = new Dictionary<char, char[]>();
		private static HashSet<char> ms_transparent = new HashSet<char>();

		/// <summary>The class table, loaded from Debian's data on first use if nothing was loaded before.</summary>
		internal static byte[] BidiClassTable
		{
			get
			{
				if (ms_bidiClass == null)
				{
					LoadBidirectionalData("UnicodeData.txt", "BidiBrackets.txt", "BidiMirroring.txt", null);
				}
				return ms_bidiClass;
			}
		}

		public static void LoadBidirectionalData(string _unicodeData, string _bidiBrackets, string _bidiMirroring, string _directory = null)
		{
			string dir = _directory ?? DefaultDataDirectory;
			byte[] classes = DefaultClasses();
			var forms = new Dictionary<char, char[]>();
			var lamAlef = new Dictionary<char, char[]>();
			var transparent = new HashSet<char>();
			foreach (string line in File.ReadLines(Path.Combine(dir, _unicodeData)))
			{
				string[] f = line.Split(';');
				if (f.Length < 6)
				{
					continue;
				}
				int code = int.Parse(f[0], NumberStyles.HexNumber);
				if (code > 0xFFFF)
				{
					break;
				}
				int cls = Array.IndexOf(ms_classNames, f[4]);
				if (f[1].EndsWith(", First>"))
				{
					string[] next = null;
					// A range: the next line gives its last code point.
					foreach (string l2 in File.ReadLines(Path.Combine(dir, _unicodeData)))
					{
						if (l2.Contains(f[1].Replace("First", "Last")))
						{
							next = l2.Split(';');
							break;
						}
					}
					int last = Math.Min(0xFFFF, int.Parse(next[0], NumberStyles.HexNumber));
					for (int c = code; c <= last; c++)
					{
						classes[c] = (byte)cls;
					}
					continue;
				}
				if (cls >= 0)
				{
					classes[code] = (byte)cls;
				}
				if (f[2] == "Mn" || f[2] == "Me" || f[2] == "Cf")
				{
					transparent.Add((char)code);
				}
				AddPresentationForm(f[5], (char)code, forms, lamAlef);
			}
			var mirror = new Dictionary<char, char>();
			ReadPairs(Path.Combine(dir, _bidiMirroring), mirror);
			ReadPairs(Path.Combine(dir, _bidiBrackets), mirror);
			ms_mirror = mirror;
			ms_arabicForms = forms;
			ms_lamAlef = lamAlef;
			ms_transparent = transparent;
			ms_bidiClass = classes;
		}

		/// <summary>
		/// Unassigned code points take the class their block implies: right-to-left in the Hebrew
		/// and Arabic blocks, left-to-right elsewhere.
		/// </summary>
		private static byte[] DefaultClasses()
		{
			byte[] classes = new byte[0x10000];
			for (int c = 0x0590; c <= 0x08FF; c++)
			{
				classes[c] = (c < 0x0600 || (c >= 0x07C0 && c < 0x0860)) ? R : AL;
			}
			for (int c = 0xFB1D; c <= 0xFDFF; c++)
			{
				classes[c] = c < 0xFB50 ? R : AL;
			}
			for (int c = 0xFE70; c <= 0xFEFF; c++)
			{
				classes[c] = AL;
			}
			return classes;
		}

		private static void AddPresentationForm(string _decomposition, char _form, Dictionary<char, char[]> _forms, Dictionary<char, char[]> _lamAlef)
		{
			if (!_decomposition.StartsWith("<"))
			{
				return;
			}
			string[] parts = _decomposition.Split(' ');
			int index = Array.IndexOf(new[] { "<isolated>", "<final>", "<initial>", "<medial>" }, parts[0]);
			// Only the Arabic presentation forms of single letters, and the lam-alef ligatures.
			if (index < 0 || _form < 0xFB50)
			{
				return;
			}
			if (parts.Length == 2)
			{
				char letter = (char)int.Parse(parts[1], NumberStyles.HexNumber);
				if (!_forms.TryGetValue(letter, out char[] set))
				{
					_forms[letter] = set = new char[4];
				}
				if (set[index] == 0)
				{
					set[index] = _form;
				}
			}
			else if (parts.Length == 3 && parts[1] == "0644" && index < 2)
			{
				char alef = (char)int.Parse(parts[2], NumberStyles.HexNumber);
				if (!_lamAlef.TryGetValue(alef, out char[] set))
				{
					_lamAlef[alef] = set = new char[2];
				}
				set[index] = _form;
			}
		}

		private static void ReadPairs(string _path, Dictionary<char, char> _pairs)
		{
			foreach (string raw in File.ReadLines(_path))
			{
				string line = raw.Split('#')[0];
				string[] f = line.Split(';');
				if (f.Length < 2)
				{
					continue;
				}
				int a = int.Parse(f[0].Trim(), NumberStyles.HexNumber);
				int b = int.Parse(f[1].Trim(), NumberStyles.HexNumber);
				if (a <= 0xFFFF && b <= 0xFFFF)
				{
					_pairs[(char)a] = (char)b;
				}
			}
		}

		private static bool JoinsForward(char _c)
		{
			// Dual-joining letters have initial and medial forms; tatweel joins both ways too.
			return _c == '\u0640' || (ms_arabicForms.TryGetValue(_c, out char[] set) && set[2] != 0);
		}

		private static bool Joins(char _c)
		{
			return _c == '\u0640' || ms_arabicForms.ContainsKey(_c);
		}

		/// <summary>
		/// Replaces each Arabic letter with the presentation form its neighbours call for (isolated,
		/// final, initial or medial) and each lam followed by an alef with their ligature, so the
		/// result may be shorter than the text.
		/// </summary>
		public static void GetContextualShapedString(string _text, StringBuilder _result)
		{
			byte[] unused = BidiClassTable;
			_result.Clear();
			int len = _text.Length;
			for (int i = 0; i < len; i++)
			{
				char c = _text[i];
				if (!ms_arabicForms.TryGetValue(c, out char[] set))
				{
					_result.Append(c);
					continue;
				}
				int p = i - 1;
				while (p >= 0 && ms_transparent.Contains(_text[p]))
				{
					p--;
				}
				int n = i + 1;
				while (n < len && ms_transparent.Contains(_text[n]))
				{
					n++;
				}
				bool joinPrev = p >= 0 && JoinsForward(_text[p]);
				if (c == '\u0644' && n < len && ms_lamAlef.TryGetValue(_text[n], out char[] lig))
				{
					char l = lig[joinPrev ? 1 : 0];
					if (l != 0)
					{
						_result.Append(l);
						i = n;
						continue;
					}
				}
				bool joinNext = n < len && JoinsForward(c) && Joins(_text[n]);
				int form = joinPrev ? (joinNext ? 3 : 1) : (joinNext ? 2 : 0);
				char shaped = set[form];
				if (shaped == 0)
				{
					shaped = set[joinPrev && set[1] != 0 ? 1 : 0];
				}
				_result.Append(shaped != 0 ? shaped : c);
			}
		}

		/// <summary>
		/// Reorders one left-to-right paragraph for display (the implicit rules of the Unicode bidi
		/// algorithm): right-to-left runs are reversed and their mirrored characters swapped. When
		/// _orderMapping is given it receives, for each displayed character, its index in the text.
		/// </summary>
		public static string ApplyBidirectionalAlgorithm(StringBuilder _text, List<int> _orderMapping)
		{
			byte[] table = BidiClassTable;
			int len = _text.Length;
			byte[] cls = new byte[len];
			byte lastStrong = L;
			for (int i = 0; i < len; i++)
			{
				byte c = table[_text[i]];
				if (c == NSM)
				{
					c = i > 0 ? cls[i - 1] : L;
				}
				else if (c == EN && lastStrong == AL)
				{
					c = AN;
				}
				else if (c == EN && lastStrong == L)
				{
					c = L;
				}
				if (c == L || c == R || c == AL)
				{
					lastStrong = c;
				}
				cls[i] = c == AL ? R : c;
			}
			int[] levels = new int[len];
			for (int i = 0; i < len; i++)
			{
				byte c = cls[i];
				if (c == L || c == R || c == EN || c == AN)
				{
					levels[i] = c == L ? 0 : (c == R ? 1 : 2);
					continue;
				}
				// A run of neutrals between two strong characters of one direction takes that
				// direction; otherwise the paragraph's (left-to-right).
				int end = i;
				while (end < len && !IsStrongOrNumber(cls[end]))
				{
					end++;
				}
				bool before = i > 0 && cls[i - 1] != L;
				bool after = end < len && cls[end] != L;
				int level = before && after ? 1 : 0;
				for (int k = i; k < end; k++)
				{
					levels[k] = level;
				}
				i = end - 1;
			}
			// Trailing whitespace goes back to the paragraph level.
			for (int i = len - 1; i >= 0 && (table[_text[i]] == WS || table[_text[i]] == S || table[_text[i]] == B); i--)
			{
				levels[i] = 0;
			}
			int[] order = new int[len];
			for (int i = 0; i < len; i++)
			{
				order[i] = i;
			}
			for (int level = 2; level >= 1; level--)
			{
				for (int i = 0; i < len; i++)
				{
					if (levels[order[i]] < level)
					{
						continue;
					}
					int end = i;
					while (end < len && levels[order[end]] >= level)
					{
						end++;
					}
					Array.Reverse(order, i, end - i);
					i = end;
				}
			}
			var result = new StringBuilder(len);
			_orderMapping?.Clear();
			for (int i = 0; i < len; i++)
			{
				int src = order[i];
				char ch = _text[src];
				if ((levels[src] & 1) != 0 && ms_mirror.TryGetValue(ch, out char mirrored))
				{
					ch = mirrored;
				}
				result.Append(ch);
				_orderMapping?.Add(src);
			}
			return result.ToString();
		}

		private static bool IsStrongOrNumber(byte _c)
		{
			return _c == L || _c == R || _c == EN || _c == AN;
		}
	}
}
