/*
 * A GUI length stored as a float plus a unit: native screen pixels, DPI-independent pixels scaled
 * by a gadget's conversion factor, or a percentage of a parent dimension. Values convert to pixels
 * or percentages and round-trip through strings such as "12.5dpi_px". They combine by converting
 * to native pixels, doing the arithmetic and converting back to the original unit. Instances are
 * immutable, and equality compares value and mode.
 */
namespace SolbeTec.GUI
{
	using System;
	using System.Globalization;
	using Core.Utils;

	public sealed class GUIMeasurement
	{
		public readonly float value;
		public readonly eGUIMeasurementMode mode;

		public const string PercentageSuffix = "%";
		public const string PixelSuffix = "px";
		public const string DpiPixelSuffix = "dpi_px";

		public GUIMeasurement(float _value, eGUIMeasurementMode _mode = eGUIMeasurementMode.Pixel)
		{
			value = _value;
			mode = _mode;
		}

		/// <summary>
		/// The measurement in screen pixels at the current desktop's DPI, with no parent (so a
		/// percentage gives 0).
		/// </summary>
		public float CalculateValue()
		{
			return GUILayout.CalculateValue(this);
		}

		public GUIMeasurement WithValue(float _value)
		{
			return new GUIMeasurement(_value, mode);
		}

		#region Common constants

		public static readonly GUIMeasurement ZeroNativePixels = new GUIMeasurement(0f, eGUIMeasurementMode.Pixel);
		public static readonly GUIMeasurement ZeroDpiPixels = new GUIMeasurement(0f, eGUIMeasurementMode.DpiPixel);
		public static readonly GUIMeasurement ZeroPercent = new GUIMeasurement(0f, eGUIMeasurementMode.Percentage);
		public static readonly GUIMeasurement OneHundredPercent = new GUIMeasurement(100f, eGUIMeasurementMode.Percentage);

		#endregion Common constants

		#region Construction utilities

		/// <summary>
		/// Zero returns the shared constant rather than a new object; equality by value and mode
		/// makes the two interchangeable.
		/// </summary>
		public static GUIMeasurement NativePixels(float value)
		{
			if (value == 0f)
			{
				return ZeroNativePixels;
			}

			return new GUIMeasurement(value, eGUIMeasurementMode.Pixel);
		}

		public static GUIMeasurement DpiPixels(float value)
		{
			if (value == 0f)
			{
				return ZeroDpiPixels;
			}

			return new GUIMeasurement(value, eGUIMeasurementMode.DpiPixel);
		}

		public static GUIMeasurement Percentage(float value)
		{
			if (value == 0f)
			{
				return ZeroPercent;
			}
			else if (value == 100f)
			{
				return OneHundredPercent;
			}

			return new GUIMeasurement(value, eGUIMeasurementMode.Percentage);
		}

		#endregion Construction utilities

		public bool IsPixelish => mode == eGUIMeasurementMode.Pixel || mode == eGUIMeasurementMode.DpiPixel;
		public bool IsZero => value == 0f;
		public bool IsNonZero => value != 0f;

		//This version is appropriate to use when we expect the value to potentially be a % mode measurement,
		//on which we mean to perform the calculation if the mode is % mode itself, not to ignore  and override
		//with a pixel mode measurement
		public float ToPixels(float _oneHundredPercentDim, GUIBase dpiProvider)
		{
			if (mode == eGUIMeasurementMode.Pixel)
			{
				return value;
			}
			else if (mode == eGUIMeasurementMode.DpiPixel)
			{
				// For example, 10 dpi pixels with a conversion of 1.5 give 15 screen pixels;
				// dpiProvider is only read in this branch.
				return value * dpiProvider.DPIPixelToScreenConversion;
			}
			else if (mode == eGUIMeasurementMode.Percentage)
			{
				// Percent is scaled by 0.01, so 50 against a 200-pixel parent gives 100.
				return value * 0.01f * _oneHundredPercentDim;
			}

			throw new Exception("Cannot convert dimension to pixels");
		}

		public float ToPixels(GUIBase dpiProvider)
		{
			if (mode == eGUIMeasurementMode.Pixel)
			{
				return value;
			}
			else if (mode == eGUIMeasurementMode.DpiPixel)
			{
				return value * dpiProvider.DPIPixelToScreenConversion;
			}
			else if (mode == eGUIMeasurementMode.Percentage)
			{
				//don't have a valid whole button size reference with which to convert %, so must ignore
				return 0;
			}
			throw new Exception("Cannot convert dimension to pixels");
		}

		/// <summary>
		/// Takes the conversion factor directly rather than from a gadget, which lets Add work
		/// without one.
		/// </summary>
		public float ToPixelsWithSpecificDpi(float dpiPixelToScreenConversion)
		{
			if (mode == eGUIMeasurementMode.Pixel)
			{
				return value;
			}
			else if (mode == eGUIMeasurementMode.DpiPixel)
			{
				return value * dpiPixelToScreenConversion;
			}
			else if (mode == eGUIMeasurementMode.Percentage)
			{
				//don't have a valid whole button size reference with which to convert %, so must ignore
				return 0;
			}
			throw new Exception("Cannot convert dimension to pixels");
		}

		/// <summary>
		/// Only Pixel and DpiPixel targets are handled, and a percentage mode throws. The division
		/// inverts ToPixels: 15 native pixels at factor 1.5 become 10 dpi pixels.
		/// </summary>
		public static GUIMeasurement ToModeFromNativePixels(eGUIMeasurementMode mode, float nativePixels, float dpiToScreen)
		{
			if (mode == eGUIMeasurementMode.Pixel)
			{
				return GUIMeasurement.NativePixels(nativePixels);
			}
			else if (mode == eGUIMeasurementMode.DpiPixel)
			{
				return GUIMeasurement.DpiPixels(nativePixels / dpiToScreen);
			}

			throw new Exception("Cannot convert pixels to given mode");
		}

		/// <summary>
		/// Pixel values go through GUILayout against the parent dimension; DPI values are first
		/// scaled to native pixels.
		/// </summary>
		public float ToPercentage(GUIBase dpiProvider, float _oneHundredPercentDim)
		{
			if (mode == eGUIMeasurementMode.Percentage)
			{
				return value;
			}
			else if (mode == eGUIMeasurementMode.Pixel)
			{
				return GUILayout.ConvertPixelToPercentage(value, _oneHundredPercentDim);
			}
			else if (mode == eGUIMeasurementMode.DpiPixel)
			{
				return GUILayout.ConvertPixelToPercentage(value * dpiProvider.DPIPixelToScreenConversion, _oneHundredPercentDim);
			}

			throw new Exception("Cannot convert dimension to percentage");
		}

		/// <summary>
		/// Compares value and mode only, matching GetHashCode, so two separately built 10px
		/// measurements are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			GUIMeasurement otherGUIMeasurement = obj as GUIMeasurement;
			if (otherGUIMeasurement == null)
			{
				return false;
			}
			return Equals(otherGUIMeasurement);
		}

		public override int GetHashCode()
		{
			return HashCode.Combine((int)mode, value);
		}

		public bool Equals(GUIMeasurement other)
		{
			return other != null && value == other.value && mode == other.mode;
		}

		public bool Equals(float _value, eGUIMeasurementMode _mode)
		{
			return value == _value && mode == _mode;
		}

		public override string ToString()
		{
			return ToPersistentString();
		}

		/// <summary>
		/// Invariant culture keeps the decimal point fixed, so Parse reads the text back on any
		/// locale. An unknown mode gives an empty string.
		/// </summary>
		public string ToPersistentString()
		{
			switch (mode)
			{
				case eGUIMeasurementMode.Percentage: return value.ToString(CultureInfo.InvariantCulture) + PercentageSuffix;
				case eGUIMeasurementMode.Pixel: return value.ToString(CultureInfo.InvariantCulture) + PixelSuffix;
				case eGUIMeasurementMode.DpiPixel: return value.ToString(CultureInfo.InvariantCulture) + DpiPixelSuffix;
			}
			return string.Empty;
		}

		public static GUIMeasurement Parse(string _string)
		{
			if (string.IsNullOrEmpty(_string)) { return null; }

			float f = 0.0f;

			// dpi_px must be tested before px because it also ends in px; otherwise "10dpi_px"
			// would be read as pixels with an unparsable number.
			if (_string.EndsWith(DpiPixelSuffix))
			{
				// If the number part fails to parse, f stays 0, so a suffixed string yields a zero
				// measurement rather than null.
				float.TryParse(_string.Substring(0, _string.Length - DpiPixelSuffix.Length), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out f);
				return GUIMeasurement.DpiPixels(f);
			}
			else if (_string.EndsWith(PixelSuffix))
			{
				float.TryParse(_string.Substring(0, _string.Length - PixelSuffix.Length), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out f);
				return GUIMeasurement.NativePixels(f);
			}
			else if (_string.EndsWith(PercentageSuffix))
			{
				float.TryParse(_string.Substring(0, _string.Length - PercentageSuffix.Length), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out f);
				return GUIMeasurement.Percentage(f);
			}
			else
			{
				//legacy backward compat - assume no suffix as pixels
				if (float.TryParse(_string, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out f))
				{
					return GUIMeasurement.NativePixels(f);
				}
			}

			return null;
		}

		/// <summary>
		/// Null gives an empty string instead of throwing.
		/// </summary>
		public static string ToString(GUIMeasurement _input)
		{
			if (_input == null) { return ""; }
			return _input.ToString();
		}

		public static GUIMeasurement operator *(GUIMeasurement m, float f)
		{
			return m.MultipliedBy(f);
		}

		/// <summary>
		/// Percentages throw here; only pixel-based modes scale, and zero results come back as the
		/// shared constants.
		/// </summary>
		public GUIMeasurement MultipliedBy(float ratio)
		{
			if (mode == eGUIMeasurementMode.Pixel)
			{
				return NativePixels(value * ratio);
			}
			else if (mode == eGUIMeasurementMode.DpiPixel)
			{
				return DpiPixels(value * ratio);
			}
			throw new Exception("Unexpected GUIMeasurement case");
		}

		/// <summary>
		/// Unlike MultipliedBy, this leaves DPI pixels, percentages and zero untouched and never
		/// throws, returning this same instance.
		/// </summary>
		public GUIMeasurement ScalePixelValue(float ratio)
		{
			if (mode == eGUIMeasurementMode.Pixel && value != 0)
			{
				return NativePixels(value * ratio);
			}
			return this;
		}

		/// <summary>
		/// Both operands are converted to native pixels with the given factor and summed. The sum
		/// is clamped to constraints.x..constraints.y when constraints exist, then converted back
		/// to this measurement's mode. For example, 10 dpi px plus 6 px at factor 2 gives 20 + 6 =
		/// 26, which becomes 13 dpi px. A percentage delta counts as 0, and a percentage receiver
		/// throws.
		/// </summary>
		public GUIMeasurement Add(GUIMeasurement delta, float dpiToScreen, ipoint constraints)
		{
			float eTemp = ToPixelsWithSpecificDpi(dpiToScreen);
			float dTemp = delta.ToPixelsWithSpecificDpi(dpiToScreen);

			float sum = eTemp + dTemp;

			if (constraints != null)
			{
				sum = MathHelper.Clamp(sum, constraints.x, constraints.y);
			}

			return ToModeFromNativePixels(mode, sum, dpiToScreen);
		}

		/// <summary>
		/// The reference check covers two nulls and the same instance. After the null mismatch
		/// test, Equals is reached only with two non-null instances.
		/// </summary>
		public static bool operator ==(GUIMeasurement _a, GUIMeasurement _b)
		{
			if ((object)_a == (object)_b) return true;
			if (((object)_a == null) != ((object)_b == null)) return false; //xor okay, only fail if one but not the other is null
			return _a.Equals(_b);
		}

		public static bool operator !=(GUIMeasurement _a, GUIMeasurement _b)
		{
			return !(_a == _b);
		}
	}
}
