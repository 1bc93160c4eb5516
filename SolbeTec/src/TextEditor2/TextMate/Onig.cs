using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolbeTec.TextEditor2.TextMate;

// Oniguruma (Debian's libonig5) driven through its regset API. Text is handed over as UTF-16LE,
// so byte offsets halve to character offsets.
// The served Onigwrap package wraps single regexes only (no regset, no search options such as
// NotBeginPosition), so the tokenizer's sets go to the library itself.

public static class OnigInterop
{
	const string Lib = "libonig.so.5";
	static bool s_initialised;
	internal static IntPtr Utf16Le;
	internal static IntPtr Syntax;

	[DllImport(Lib)] static extern int onig_initialize(IntPtr[] encodings, int n);
	[DllImport(Lib)] internal static extern int onig_new(out IntPtr reg, IntPtr pattern, IntPtr patternEnd, int option, IntPtr enc, IntPtr syntax, IntPtr einfo);
	[DllImport(Lib)] internal static extern void onig_free(IntPtr reg);
	[DllImport(Lib)] internal static extern int onig_regset_new(out IntPtr set, int n, IntPtr[] regs);
	[DllImport(Lib)] internal static extern void onig_regset_free(IntPtr set);
	[DllImport(Lib)] internal static extern int onig_regset_search(IntPtr set, IntPtr str, IntPtr end, IntPtr start, IntPtr range, int lead, int option, out int matchPos);
	[DllImport(Lib)] internal static extern IntPtr onig_regset_get_region(IntPtr set, int at);

	public static void Initialize()
	{
		if (s_initialised)
			return;
		IntPtr lib = NativeLibrary.Load(Lib);
		Utf16Le = NativeLibrary.GetExport(lib, "OnigEncodingUTF16_LE");
		Syntax = NativeLibrary.GetExport(lib, "OnigSyntaxOniguruma");
		onig_initialize(new[] { Utf16Le }, 1);
		s_initialised = true;
	}
}

/// <summary>
/// A line of text held in native memory for searching.
/// </summary>
public sealed class OnigString : IDisposable
{
	internal IntPtr m_text;
	internal int m_bytes;
	public string Text { get; }

	public OnigString(string text, bool utf16)
	{
		Text = text;
		byte[] data = Encoding.Unicode.GetBytes(text);
		m_bytes = data.Length;
		m_text = Marshal.AllocHGlobal(Math.Max(1, m_bytes));
		Marshal.Copy(data, 0, m_text, m_bytes);
	}

	public void Dispose()
	{
		if (m_text != IntPtr.Zero)
			Marshal.FreeHGlobal(m_text);
		m_text = IntPtr.Zero;
	}
}

/// <summary>
/// The groups of one match: Matches[0] is the whole match.
/// </summary>
public sealed class OnigRegion
{
	public readonly record struct Match(int Start, int End)
	{
		public int Length => End - Start;
	}

	public int RuleIndex { get; init; }
	public Match[] Matches { get; init; }
}

/// <summary>
/// Patterns searched together; a match reports the earliest position, the lowest index first.
/// </summary>
public sealed class OnigSet : IDisposable
{
	IntPtr m_set;

	public OnigSet(string[] patterns, OnigRegexOptions options)
	{
		OnigInterop.Initialize();
		var regs = new IntPtr[patterns.Length];
		for (int i = 0; i < patterns.Length; i++)
		{
			byte[] data = Encoding.Unicode.GetBytes(patterns[i] ?? "");
			IntPtr p = Marshal.AllocHGlobal(Math.Max(1, data.Length));
			Marshal.Copy(data, 0, p, data.Length);
			int r = OnigInterop.onig_new(out regs[i], p, p + data.Length, (int)options, OnigInterop.Utf16Le, OnigInterop.Syntax, IntPtr.Zero);
			Marshal.FreeHGlobal(p);
			if (r != 0)
				throw new ArgumentException($"Bad pattern ({r}): {patterns[i]}");
		}
		int rs = OnigInterop.onig_regset_new(out m_set, regs.Length, regs);
		if (rs != 0)
			throw new ArgumentException($"Bad pattern set ({rs})");
	}

	public OnigRegion Match(OnigString input, int startAt, OnigRegexOptions options)
	{
		IntPtr end = input.m_text + input.m_bytes;
		int at = OnigInterop.onig_regset_search(m_set, input.m_text, end, input.m_text + startAt * 2, end, 0, (int)options, out _);
		if (at < 0)
			return null;
		// OnigRegion: int allocated, int num_regs, int* beg, int* end
		IntPtr region = OnigInterop.onig_regset_get_region(m_set, at);
		int count = Marshal.ReadInt32(region, 4);
		IntPtr beg = Marshal.ReadIntPtr(region, 8), fin = Marshal.ReadIntPtr(region, 8 + IntPtr.Size);
		var matches = new OnigRegion.Match[count];
		for (int i = 0; i < count; i++)
		{
			int b = Marshal.ReadInt32(beg, i * 4), e = Marshal.ReadInt32(fin, i * 4);
			matches[i] = b < 0 ? new OnigRegion.Match(0, 0) : new OnigRegion.Match(b / 2, e / 2);
		}
		return new OnigRegion { RuleIndex = at, Matches = matches };
	}

	public void Dispose()
	{
		if (m_set != IntPtr.Zero)
			OnigInterop.onig_regset_free(m_set);
		m_set = IntPtr.Zero;
	}
}
