// Stand-in for the SharpFont binding: Library, the FreeType library handle, and the values it hands out.
using System;
using System.Runtime.InteropServices;

namespace SharpFont
{
	public class FreeTypeException : Exception
	{
		public FreeTypeException(Error error)
			: base("FreeType error " + (int)error)
		{
			Error = error;
		}

		public Error Error { get; }

		internal static void Check(Error _error)
		{
			if (_error != Error.Ok)
			{
				throw new FreeTypeException(_error);
			}
		}
	}

	public sealed class Library : IDisposable
	{
		public Library()
		{
			FreeTypeException.Check(FT.FT_Init_FreeType(out IntPtr reference));
			Reference = reference;
		}

		public IntPtr Reference { get; private set; }

		public Version Version
		{
			get
			{
				FT.FT_Library_Version(Reference, out int major, out int minor, out int patch);
				return new Version(major, minor, patch);
			}
		}

		/// <summary>
		/// Unlike SharpFont's Library, which keeps the faces made from it and disposes them first,
		/// this stub keeps no faces and releases only its own handle.
		/// </summary>
		public void Dispose()
		{
			if (Reference != IntPtr.Zero)
			{
				FT.FT_Done_FreeType(Reference);
				Reference = IntPtr.Zero;
			}
		}
	}

	/// <summary>A FreeType memory manager record, wrapped for a library.</summary>
	public sealed class Memory
	{
		public Memory(IntPtr reference)
		{
			Reference = reference;
		}

		public IntPtr Reference { get; }
	}

	public delegate IntPtr AllocFunc(IntPtr memory, long size);

	public delegate void FreeFunc(IntPtr memory, IntPtr block);

	public delegate IntPtr ReallocFunc(IntPtr memory, long currentSize, long newSize, IntPtr block);

	/// <summary>A 26.6 fixed point value, as FreeType gives sizes and positions.</summary>
	public struct Fixed26Dot6
	{
		public Fixed26Dot6(double _value)
		{
			Value = (int)Math.Round(_value * 64.0);
		}

		internal static Fixed26Dot6 FromRaw(long _raw)
		{
			return new Fixed26Dot6 { Value = (int)_raw };
		}

		public int Value { get; private set; }

		public static implicit operator Fixed26Dot6(int _value)
		{
			return new Fixed26Dot6 { Value = _value << 6 };
		}

		public static bool operator ==(Fixed26Dot6 _a, Fixed26Dot6 _b) { return _a.Value == _b.Value; }

		public static bool operator !=(Fixed26Dot6 _a, Fixed26Dot6 _b) { return _a.Value != _b.Value; }

		public override bool Equals(object _obj) { return _obj is Fixed26Dot6 other && other.Value == Value; }

		public override int GetHashCode() { return Value; }

		public int ToInt32() { return Value / 64; }

		public int Floor() { return Value >> 6; }

		public int Round() { return (Value + 32) >> 6; }

		public int Ceiling() { return (Value + 63) >> 6; }

		public double ToDouble() { return Value / 64.0; }

		public override string ToString() { return ToDouble().ToString(); }
	}

	public struct FTVector26Dot6
	{
		internal FTVector26Dot6(long _x, long _y)
		{
			X = Fixed26Dot6.FromRaw(_x);
			Y = Fixed26Dot6.FromRaw(_y);
		}

		public Fixed26Dot6 X { get; }

		public Fixed26Dot6 Y { get; }
	}

	public sealed class GlyphMetrics
	{
		internal GlyphMetrics(in FT_GlyphSlotRec _rec)
		{
			Width = Fixed26Dot6.FromRaw(_rec.width);
			Height = Fixed26Dot6.FromRaw(_rec.height);
			HorizontalBearingX = Fixed26Dot6.FromRaw(_rec.horiBearingX);
			HorizontalBearingY = Fixed26Dot6.FromRaw(_rec.horiBearingY);
			HorizontalAdvance = Fixed26Dot6.FromRaw(_rec.horiAdvance);
		}

		public Fixed26Dot6 Width { get; }
		public Fixed26Dot6 Height { get; }
		public Fixed26Dot6 HorizontalBearingX { get; }
		public Fixed26Dot6 HorizontalBearingY { get; }
		public Fixed26Dot6 HorizontalAdvance { get; }
	}

	public sealed class SizeMetrics
	{
		internal SizeMetrics(in FT_SizeRec _rec)
		{
			NominalWidth = _rec.x_ppem;
			NominalHeight = _rec.y_ppem;
			Ascender = Fixed26Dot6.FromRaw(_rec.ascender);
			Descender = Fixed26Dot6.FromRaw(_rec.descender);
			Height = Fixed26Dot6.FromRaw(_rec.height);
			MaxAdvance = Fixed26Dot6.FromRaw(_rec.max_advance);
		}

		public ushort NominalWidth { get; }
		public ushort NominalHeight { get; }
		public Fixed26Dot6 Ascender { get; }
		public Fixed26Dot6 Descender { get; }
		public Fixed26Dot6 Height { get; }
		public Fixed26Dot6 MaxAdvance { get; }
	}

	/// <summary>The face's active size. It belongs to the face, so Dispose releases nothing.</summary>
	public sealed class FTSize : IDisposable
	{
		internal FTSize(IntPtr _reference)
		{
			Metrics = new SizeMetrics(Marshal.PtrToStructure<FT_SizeRec>(_reference));
		}

		public SizeMetrics Metrics { get; }

		public void Dispose()
		{
		}
	}

	public sealed class CharMap
	{
		internal CharMap(IntPtr _reference)
		{
			Reference = _reference;
			FT_CharMapRec rec = Marshal.PtrToStructure<FT_CharMapRec>(_reference);
			PlatformId = (TrueType.PlatformId)rec.platform_id;
			EncodingId = rec.encoding_id;
		}

		internal IntPtr Reference { get; }

		public TrueType.PlatformId PlatformId { get; }

		public ushort EncodingId { get; }
	}
}

namespace SharpFont.Internal
{
	/// <summary>FreeType's FT_MemoryRec: user data and the three allocation callbacks.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct MemoryRec
	{
		public IntPtr user;
		public AllocFunc alloc;
		public FreeFunc free;
		public ReallocFunc realloc;
	}
}

namespace SharpFont.TrueType
{
	public sealed class SfntName
	{
		internal SfntName(in FT_SfntName _rec)
		{
			PlatformId = (PlatformId)_rec.platform_id;
			EncodingId = _rec.encoding_id;
			LanguageId = _rec.language_id;
			NameId = _rec.name_id;
			m_bytes = new byte[_rec.string_len];
			if (_rec.string_len > 0)
			{
				Marshal.Copy(_rec.str, m_bytes, 0, m_bytes.Length);
			}
		}

		private readonly byte[] m_bytes;

		public PlatformId PlatformId { get; }
		public ushort EncodingId { get; }
		public ushort LanguageId { get; }
		public ushort NameId { get; }

		public string StringAnsi { get { return System.Text.Encoding.Latin1.GetString(m_bytes); } }

		public string StringUniBE { get { return System.Text.Encoding.BigEndianUnicode.GetString(m_bytes); } }
	}
}

namespace SharpFont.MultipleMasters
{
	public sealed class VarNamedStyle
	{
		internal VarNamedStyle(uint _strId)
		{
			StrId = _strId;
		}

		public uint StrId { get; }
	}

	public sealed class MMVar
	{
		internal MMVar(VarNamedStyle[] _styles)
		{
			NamedStyles = _styles;
		}

		public VarNamedStyle[] NamedStyles { get; }
	}
}
