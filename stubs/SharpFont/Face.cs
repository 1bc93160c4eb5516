// Stand-in for the SharpFont binding: Face, GlyphSlot and FTBitmap over FreeType's face records.
using System;
using System.Runtime.InteropServices;
using SharpFont.MultipleMasters;
using SharpFont.TrueType;

namespace SharpFont
{
	public sealed class Face : IDisposable
	{
		public Face(Library _library, string _path)
			: this(_library, _path, 0)
		{
		}

		public Face(Library _library, string _path, int _faceIndex)
		{
			m_library = _library;
			FreeTypeException.Check(FT.FT_New_Face(_library.Reference, _path, _faceIndex, out m_reference));
		}

		public Face(Library _library, byte[] _file, string _faceName, string _styleName)
			: this(_library, _file, _faceName, _styleName, 0)
		{
		}

		/// <summary>
		/// A face read from memory, as system fonts are handed over; the names are those the system
		/// gave the face, and the style name is kept as SystemFontStyleName.
		/// </summary>
		public Face(Library _library, byte[] _file, string _faceName, string _styleName, int _faceIndex)
		{
			m_library = _library;
			m_memory = Marshal.AllocHGlobal(_file.Length);
			Marshal.Copy(_file, 0, m_memory, _file.Length);
			Error err = FT.FT_New_Memory_Face(_library.Reference, m_memory, _file.Length, _faceIndex, out m_reference);
			if (err != Error.Ok)
			{
				Marshal.FreeHGlobal(m_memory);
				m_memory = IntPtr.Zero;
				throw new FreeTypeException(err);
			}
			SystemFontStyleName = _styleName;
		}

		private readonly Library m_library;
		private IntPtr m_reference;
		private IntPtr m_memory;
		private GlyphSlot m_glyph;
		private string m_systemFontStyleName;

		private FT_FaceRec Rec { get { return Marshal.PtrToStructure<FT_FaceRec>(m_reference); } }

		public IntPtr Reference { get { return m_reference; } }

		/// <summary>When set, a glyph whose hinting program runs too long loads as false instead of throwing.</summary>
		public bool DontThrowExecutionTooLong { get; set; }

		/// <summary>The style name before a named instance was chosen.</summary>
		public string CachedStyleName { get; set; }

		public int NamedStyleIndex { get; set; }

		/// <summary>The style name the system gave the face; the face's own style name when there is none.</summary>
		public string SystemFontStyleName
		{
			get { return m_systemFontStyleName ?? CachedStyleName ?? StyleName; }
			private set { m_systemFontStyleName = value; }
		}

		public int FaceCount { get { return (int)Rec.num_faces; } }
		public int FaceIndex { get { return (int)Rec.face_index; } }
		public FaceFlags FaceFlags { get { return (FaceFlags)Rec.face_flags; } }
		public StyleFlags StyleFlags { get { return (StyleFlags)(Rec.style_flags & 0xFFFF); } }
		public int GlyphCount { get { return (int)Rec.num_glyphs; } }
		public string FamilyName { get { return Marshal.PtrToStringUTF8(Rec.family_name); } }
		public string StyleName { get { return Marshal.PtrToStringUTF8(Rec.style_name); } }

		public bool IsFixedWidth { get { return (FaceFlags & FaceFlags.FixedWidth) != 0; } }
		public bool IsTricky { get { return (FaceFlags & FaceFlags.Tricky) != 0; } }
		public bool HasKerning { get { return (FaceFlags & FaceFlags.Kerning) != 0; } }
		public bool HasMultipleMasters { get { return (FaceFlags & FaceFlags.MultipleMasters) != 0; } }

		public GlyphSlot Glyph
		{
			get
			{
				IntPtr slot = Rec.glyph;
				if (m_glyph == null || m_glyph.Reference != slot)
				{
					m_glyph = new GlyphSlot(slot);
				}
				return m_glyph;
			}
		}

		public FTSize Size { get { return new FTSize(Rec.size); } }

		public CharMap CharMap
		{
			get
			{
				IntPtr cm = Rec.charmap;
				return cm == IntPtr.Zero ? null : new CharMap(cm);
			}
		}

		public CharMap[] CharMaps
		{
			get
			{
				FT_FaceRec rec = Rec;
				CharMap[] maps = new CharMap[rec.num_charmaps];
				for (int i = 0; i < maps.Length; i++)
				{
					maps[i] = new CharMap(Marshal.ReadIntPtr(rec.charmaps, i * IntPtr.Size));
				}
				return maps;
			}
		}

		public void SetCharmap(CharMap _charmap)
		{
			FreeTypeException.Check(FT.FT_Set_Charmap(m_reference, _charmap.Reference));
		}

		public void SetCharSize(Fixed26Dot6 _width, Fixed26Dot6 _height, uint _hres, uint _vres)
		{
			FreeTypeException.Check(FT.FT_Set_Char_Size(m_reference, _width.Value, _height.Value, _hres, _vres));
		}

		public uint GetCharIndex(uint _charCode)
		{
			return FT.FT_Get_Char_Index(m_reference, _charCode);
		}

		public uint GetFirstChar(out uint _glyphIndex)
		{
			return (uint)FT.FT_Get_First_Char(m_reference, out _glyphIndex);
		}

		public uint GetNextChar(uint _charCode, out uint _glyphIndex)
		{
			return (uint)FT.FT_Get_Next_Char(m_reference, _charCode, out _glyphIndex);
		}

		/// <summary>
		/// Unlike SharpFont, whose LoadGlyph and LoadChar return nothing and throw on every error,
		/// this stub's LoadGlyph and LoadChar return a bool, and true means the glyph was loaded.
		/// </summary>
		public bool LoadGlyph(uint _glyphIndex, LoadFlags _flags, LoadTarget _target)
		{
			return Loaded(FT.FT_Load_Glyph(m_reference, _glyphIndex, (int)_flags | (int)_target));
		}

		public bool LoadChar(uint _charCode, LoadFlags _flags, LoadTarget _target)
		{
			return Loaded(FT.FT_Load_Char(m_reference, _charCode, (int)_flags | (int)_target));
		}

		private bool Loaded(Error _err)
		{
			if (_err == Error.ExecutionTooLong && DontThrowExecutionTooLong)
			{
				return false;
			}
			FreeTypeException.Check(_err);
			return true;
		}

		public FTVector26Dot6 GetKerning(uint _left, uint _right, KerningMode _mode)
		{
			FreeTypeException.Check(FT.FT_Get_Kerning(m_reference, _left, _right, _mode, out FT_Vector v));
			return new FTVector26Dot6(v.x, v.y);
		}

		public uint GetSfntNameCount()
		{
			return FT.FT_Get_Sfnt_Name_Count(m_reference);
		}

		public SfntName GetSfntName(uint _index)
		{
			FreeTypeException.Check(FT.FT_Get_Sfnt_Name(m_reference, _index, out FT_SfntName name));
			return new SfntName(name);
		}

		public MMVar GetMMVar()
		{
			FreeTypeException.Check(FT.FT_Get_MM_Var(m_reference, out IntPtr master));
			try
			{
				FT_MM_Var mm = Marshal.PtrToStructure<FT_MM_Var>(master);
				VarNamedStyle[] styles = new VarNamedStyle[mm.num_namedstyles];
				int size = Marshal.SizeOf<FT_Var_Named_Style>();
				for (int i = 0; i < styles.Length; i++)
				{
					FT_Var_Named_Style s = Marshal.PtrToStructure<FT_Var_Named_Style>(mm.namedstyle + i * size);
					styles[i] = new VarNamedStyle(s.strid);
				}
				return new MMVar(styles);
			}
			finally
			{
				FT.FT_Done_MM_Var(m_library.Reference, master);
			}
		}

		public void SetNamedInstance(uint _instanceIndex)
		{
			FreeTypeException.Check(FT.FT_Set_Named_Instance(m_reference, _instanceIndex));
		}

		/// <summary>The face's family name, the name fonts are looked up by.</summary>
		public override string ToString()
		{
			return FamilyName;
		}

		public void Dispose()
		{
			if (m_reference != IntPtr.Zero)
			{
				FT.FT_Done_Face(m_reference);
				m_reference = IntPtr.Zero;
			}
			if (m_memory != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(m_memory);
				m_memory = IntPtr.Zero;
			}
		}
	}

	public sealed class GlyphSlot
	{
		internal GlyphSlot(IntPtr _reference)
		{
			Reference = _reference;
		}

		internal IntPtr Reference { get; }

		private FT_GlyphSlotRec Rec { get { return Marshal.PtrToStructure<FT_GlyphSlotRec>(Reference); } }

		public GlyphMetrics Metrics { get { return new GlyphMetrics(Rec); } }

		public FTVector26Dot6 Advance
		{
			get
			{
				FT_GlyphSlotRec rec = Rec;
				return new FTVector26Dot6(rec.advance.x, rec.advance.y);
			}
		}

		public int BitmapLeft { get { return Rec.bitmap_left; } }

		public int BitmapTop { get { return Rec.bitmap_top; } }

		/// <summary>The rendered image; null while the slot holds an outline not yet rendered.</summary>
		public FTBitmap Bitmap
		{
			get
			{
				FT_GlyphSlotRec rec = Rec;
				return rec.format == FormatBitmap ? new FTBitmap(rec.bitmap) : null;
			}
		}

		public void RenderGlyph(RenderMode _mode)
		{
			FreeTypeException.Check(FT.FT_Render_Glyph(Reference, _mode));
		}

		private const uint FormatBitmap = ('b' << 24) | ('i' << 16) | ('t' << 8) | 's';
	}

	public sealed class FTBitmap
	{
		internal FTBitmap(in FT_Bitmap _bitmap)
		{
			m_bitmap = _bitmap;
		}

		private readonly FT_Bitmap m_bitmap;

		public int Width { get { return (int)m_bitmap.width; } }

		public int Rows { get { return (int)m_bitmap.rows; } }

		public int Pitch { get { return m_bitmap.pitch; } }

		/// <summary>
		/// Copies the glyph into the top-left corner of a _destWidth x _destHeight image of 4 bytes a
		/// pixel (red, green, blue, alpha): every pixel gets the given colour, its alpha scaled by the
		/// glyph's coverage. Pixels outside the glyph become transparent.
		/// </summary>
		public void ToARGBByteArray(byte _a, byte _r, byte _g, byte _b, int _width, int _height, int _destWidth, int _destHeight, byte[] _result)
		{
			Array.Clear(_result, 0, Math.Min(_result.Length, _destWidth * _destHeight * 4));
			int w = Math.Min(Math.Min(_width, Width), _destWidth);
			int h = Math.Min(Math.Min(_height, Rows), _destHeight);
			for (int y = 0; y < h; y++)
			{
				IntPtr row = m_bitmap.buffer + y * m_bitmap.pitch;
				for (int x = 0; x < w; x++)
				{
					int coverage;
					switch (m_bitmap.pixel_mode)
					{
						case 1: // mono, 1 bit a pixel
							coverage = ((Marshal.ReadByte(row, x >> 3) >> (7 - (x & 7))) & 1) * 255;
							break;
						case 5: // LCD, three sub-pixels a pixel
						case 6:
							coverage = Marshal.ReadByte(row, x * 3 + 1);
							break;
						default: // grey, 1 byte a pixel
							coverage = Marshal.ReadByte(row, x);
							break;
					}
					int o = (y * _destWidth + x) * 4;
					_result[o] = _r;
					_result[o + 1] = _g;
					_result[o + 2] = _b;
					_result[o + 3] = (byte)(coverage * _a / 255);
				}
			}
		}
	}
}
