// Stand-in for the SharpFont binding: P/Invoke declarations and record layouts of Debian's
// libfreetype6 (FreeType 2.12, LP64: FT_Long and FT_Pos are 64-bit).
using System;
using System.Runtime.InteropServices;

namespace SharpFont
{
	/// <summary>
	/// Declares FreeType entry points for direct P/Invoke into libfreetype.so.6, so callers pass
	/// raw handles as IntPtr and get status codes back. The structs below lay out FreeType records
	/// for reading fields through those handles.
	/// </summary>
	public static class FT
	{
		internal const string Lib = "libfreetype.so.6";

		[DllImport(Lib)] internal static extern Error FT_Init_FreeType(out IntPtr alibrary);
		[DllImport(Lib)] internal static extern Error FT_Done_FreeType(IntPtr library);
		[DllImport(Lib)] internal static extern void FT_Library_Version(IntPtr library, out int major, out int minor, out int patch);
		[DllImport(Lib)] internal static extern Error FT_New_Face(IntPtr library, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, long index, out IntPtr face);
		[DllImport(Lib)] internal static extern Error FT_New_Memory_Face(IntPtr library, IntPtr file, long size, long index, out IntPtr face);
		[DllImport(Lib)] internal static extern Error FT_Done_Face(IntPtr face);
		[DllImport(Lib)] internal static extern Error FT_Set_Char_Size(IntPtr face, long width, long height, uint hres, uint vres);
		[DllImport(Lib)] internal static extern uint FT_Get_Char_Index(IntPtr face, ulong charcode);
		[DllImport(Lib)] internal static extern ulong FT_Get_First_Char(IntPtr face, out uint agindex);
		[DllImport(Lib)] internal static extern ulong FT_Get_Next_Char(IntPtr face, ulong charcode, out uint agindex);
		[DllImport(Lib)] internal static extern Error FT_Load_Glyph(IntPtr face, uint index, int flags);
		[DllImport(Lib)] internal static extern Error FT_Load_Char(IntPtr face, ulong charcode, int flags);
		[DllImport(Lib)] internal static extern Error FT_Render_Glyph(IntPtr slot, RenderMode mode);
		[DllImport(Lib)] internal static extern Error FT_Get_Kerning(IntPtr face, uint left, uint right, KerningMode mode, out FT_Vector kerning);
		[DllImport(Lib)] internal static extern Error FT_Set_Charmap(IntPtr face, IntPtr charmap);
		[DllImport(Lib)] internal static extern uint FT_Get_Sfnt_Name_Count(IntPtr face);
		[DllImport(Lib)] internal static extern Error FT_Get_Sfnt_Name(IntPtr face, uint idx, out FT_SfntName name);
		[DllImport(Lib)] internal static extern Error FT_Get_MM_Var(IntPtr face, out IntPtr amaster);
		[DllImport(Lib)] internal static extern Error FT_Done_MM_Var(IntPtr library, IntPtr amaster);
		[DllImport(Lib)] internal static extern Error FT_Set_Named_Instance(IntPtr face, uint instance_index);

		[DllImport(Lib)]
		public static extern Error FT_Property_Set(IntPtr library, [MarshalAs(UnmanagedType.LPStr)] string module_name, [MarshalAs(UnmanagedType.LPStr)] string property_name, IntPtr value);

		[DllImport(Lib)]
		public static extern Error FT_Property_Get(IntPtr library, [MarshalAs(UnmanagedType.LPStr)] string module_name, [MarshalAs(UnmanagedType.LPStr)] string property_name, IntPtr value);
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_Vector { public long x, y; }

	/// <summary>
	/// FreeType's FT_FaceRec continues past charmap with driver, memory, stream and more. This
	/// layout stops at charmap, so it can be read through a face pointer but cannot size or
	/// allocate a whole record.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_FaceRec
	{
		public long num_faces, face_index, face_flags, style_flags, num_glyphs;
		public IntPtr family_name, style_name;
		public int num_fixed_sizes;
		public IntPtr available_sizes;
		public int num_charmaps;
		public IntPtr charmaps;
		public IntPtr generic_data, generic_finalizer;
		public long bbox_xMin, bbox_yMin, bbox_xMax, bbox_yMax;
		public ushort units_per_EM;
		public short ascender, descender, height, max_advance_width, max_advance_height, underline_position, underline_thickness;
		public IntPtr glyph, size, charmap;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_Bitmap
	{
		public uint rows, width;
		public int pitch;
		public IntPtr buffer;
		public ushort num_grays;
		public byte pixel_mode, palette_mode;
		public IntPtr palette;
	}

	/// <summary>
	/// The glyph slot record also stops early, at bitmap_top, before FreeType's outline and later
	/// fields.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_GlyphSlotRec
	{
		public IntPtr library, face, next;
		public uint glyph_index;
		public IntPtr generic_data, generic_finalizer;
		public long width, height, horiBearingX, horiBearingY, horiAdvance, vertBearingX, vertBearingY, vertAdvance;
		public long linearHoriAdvance, linearVertAdvance;
		public FT_Vector advance;
		public uint format;
		public FT_Bitmap bitmap;
		public int bitmap_left, bitmap_top;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_SizeRec
	{
		public IntPtr face, generic_data, generic_finalizer;
		public ushort x_ppem, y_ppem;
		public long x_scale, y_scale, ascender, descender, height, max_advance;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_CharMapRec
	{
		public IntPtr face;
		public uint encoding;
		public ushort platform_id, encoding_id;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_SfntName
	{
		public ushort platform_id, encoding_id, language_id, name_id;
		public IntPtr str;
		public uint string_len;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_MM_Var
	{
		public uint num_axis, num_designs, num_namedstyles;
		public IntPtr axis, namedstyle;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct FT_Var_Named_Style
	{
		public IntPtr coords;
		public uint strid, psid;
	}
}
