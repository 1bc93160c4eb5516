using System;
using System.Globalization;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// An RGBA colour; a class, so "no colour" is null. Value packs it as 0xAABBGGRR, the byte
	/// order of the renderer's vertices and of image pixels. Cloneable, as the style manager gives
	/// each styled gadget its own copy of a style's value.
	/// </summary>
	public class Colour : IEquatable<Colour>, ICloneable
	{
		public uint Value;

		public static Colour White => new Colour(0xFFFFFFFFu);
		public static Colour Black => new Colour(0xFF000000u);
		public static Colour Transparent => new Colour(0x00000000u);
		public static Colour Red => new Colour(255, 0, 0, 255);
		public static Colour Green => new Colour(0, 255, 0, 255);
		public static Colour Blue => new Colour(0, 0, 255, 255);
		public static Colour Yellow => new Colour(255, 255, 0, 255);
		public static Colour Cyan => new Colour(0, 255, 255, 255);
		public static Colour Orange => new Colour(255, 165, 0, 255);
		public static Colour Gray => new Colour(128, 128, 128, 255);
		public static Colour LightGray => new Colour(211, 211, 211, 255);
		public static Colour DarkGray => new Colour(169, 169, 169, 255);
		public static Colour SlateGrey => new Colour(112, 128, 144, 255);
		public static Colour LightBlue => new Colour(173, 216, 230, 255);
		public static Colour DarkBlue => new Colour(0, 0, 139, 255);
		public static Colour DarkRed => new Colour(139, 0, 0, 255);
		/// <summary>No alpha at all: for blends that only take the colour.</summary>
		public static Colour NOALPHA_Black => new Colour(0x00000000u);
		public static Colour NOALPHA_White => new Colour(0x00FFFFFFu);
		public static Colour HALFALPHA_White => new Colour(0x80FFFFFFu);

		public Colour()
		{
			Value = 0xFF000000u;
		}

		public Colour(uint _value)
		{
			Value = _value;
		}

		public Colour(int _value) : this(unchecked((uint)_value))
		{
		}

		public Colour(Colour _other)
		{
			Value = _other.Value;
		}

		public object Clone() => new Colour(this);

		/// <summary>
		/// From "#AARRGGBB", "#RRGGBB" or "0x" and the packed value in hex.
		/// </summary>
		public Colour(string _text)
		{
			ValueFromString(_text, out Value);
		}

		/// <summary>
		/// From components 0 to 255.
		/// </summary>
		public Colour(int _r, int _g, int _b, int _a = 255)
		{
			Value = Pack(_r, _g, _b, _a);
		}

		/// <summary>
		/// From components 0 to 1.
		/// </summary>
		public Colour(float _r, float _g, float _b, float _a = 1.0f)
		{
			Value = Pack(ToByte(_r), ToByte(_g), ToByte(_b), ToByte(_a));
		}

		private static int ToByte(float _f) => (int)MathF.Round(Math.Clamp(_f, 0.0f, 1.0f) * 255.0f);

		private static uint Pack(int _r, int _g, int _b, int _a) =>
			((uint)(_a & 0xFF) << 24) | ((uint)(_b & 0xFF) << 16) | ((uint)(_g & 0xFF) << 8) | (uint)(_r & 0xFF);

		public int red
		{
			get => (int)(Value & 0xFF);
			set => Value = Pack(value, green, blue, alpha);
		}

		public int green
		{
			get => (int)((Value >> 8) & 0xFF);
			set => Value = Pack(red, value, blue, alpha);
		}

		public int blue
		{
			get => (int)((Value >> 16) & 0xFF);
			set => Value = Pack(red, green, value, alpha);
		}

		public int alpha
		{
			get => (int)(Value >> 24);
			set => Value = Pack(red, green, blue, value);
		}

		public float redf { get => red / 255.0f; set => red = ToByte(value); }
		public float greenf { get => green / 255.0f; set => green = ToByte(value); }
		public float bluef { get => blue / 255.0f; set => blue = ToByte(value); }
		public float alphaf { get => alpha / 255.0f; set => alpha = ToByte(value); }

		/// <summary>
		/// The colour without its alpha, for comparing colours alone.
		/// </summary>
		public uint NOALPHA_Value => Value & 0x00FFFFFFu;

		/// <summary>
		/// Black or white, whichever reads best on this colour.
		/// </summary>
		public Colour HighContrastColour => (0.299f * red + 0.587f * green + 0.114f * blue) > 140.0f ? Black : White;

		/// <summary>
		/// Reads "#AARRGGBB" / "#RRGGBB" (CSS order) or a packed hex value ("0x..." or plain
		/// digits). Returns false, and opaque black, when the text is not a colour.
		/// </summary>
		public static bool ValueFromString(string _text, out uint _value)
		{
			_value = 0xFF000000u;
			if (string.IsNullOrWhiteSpace(_text))
				return false;
			string t = _text.Trim();
			if (t.StartsWith("#"))
			{
				string hex = t.Substring(1);
				if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
					return false;
				if (hex.Length <= 6)
					argb |= 0xFF000000u;
				_value = (argb & 0xFF000000u) | ((argb & 0xFF) << 16) | (argb & 0xFF00) | ((argb >> 16) & 0xFF);
				return true;
			}
			if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				t = t.Substring(2);
			return uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _value);
		}

		/// <summary>
		/// "#RRGGBBAA".
		/// </summary>
		public string ToRGBAString() => $"#{red:X2}{green:X2}{blue:X2}{alpha:X2}";

		public static Colour Lerp(Colour _a, Colour _b, float _t)
		{
			return new Colour(
				(int)MathF.Round(_a.red + (_b.red - _a.red) * _t),
				(int)MathF.Round(_a.green + (_b.green - _a.green) * _t),
				(int)MathF.Round(_a.blue + (_b.blue - _a.blue) * _t),
				(int)MathF.Round(_a.alpha + (_b.alpha - _a.alpha) * _t));
		}

		/// <summary>
		/// Each component scaled (clamped to 0..255).
		/// </summary>
		public static Colour operator *(Colour _c, float _s) => new Colour(
			Math.Clamp((int)MathF.Round(_c.red * _s), 0, 255), Math.Clamp((int)MathF.Round(_c.green * _s), 0, 255),
			Math.Clamp((int)MathF.Round(_c.blue * _s), 0, 255), Math.Clamp((int)MathF.Round(_c.alpha * _s), 0, 255));

		/// <summary>
		/// Component by component product (modulation).
		/// </summary>
		public static Colour operator *(Colour _a, Colour _b) => new Colour(
			_a.red * _b.red / 255, _a.green * _b.green / 255, _a.blue * _b.blue / 255, _a.alpha * _b.alpha / 255);

		/// <summary>
		/// Component by component sum (clamped to 255).
		/// </summary>
		public static Colour operator +(Colour _a, Colour _b) => new Colour(
			Math.Min(255, _a.red + _b.red), Math.Min(255, _a.green + _b.green), Math.Min(255, _a.blue + _b.blue), Math.Min(255, _a.alpha + _b.alpha));

		public static bool operator ==(Colour _a, Colour _b)
		{
			if (ReferenceEquals(_a, _b)) return true;
			if (_a is null || _b is null) return false;
			return _a.Value == _b.Value;
		}

		public static bool operator !=(Colour _a, Colour _b) => !(_a == _b);

		public static explicit operator Colour(string _text) => _text == null ? null : new Colour(_text);

		public bool Equals(Colour _other) => this == _other;
		public override bool Equals(object _obj) => _obj is Colour c && this == c;
		public override int GetHashCode() => (int)Value;
		public override string ToString() => ToRGBAString();
	}
}
