/*
 * Holds a value, mode and snap flag and leaves most of its work to GUIMeasurement. Calculation and
 * measurement equality convert this object through the implicit operators at the end, and those
 * operators decide what survives a round trip. Parse and ToString handle the text form, using
 * GUIMeasurement's suffixes and the invariant culture.
 */
using System.Globalization;

namespace SolbeTec.GUI
{
	/// <summary>
	/// The older form of a gadget measurement: a value, its unit (pixels or percent) and whether it
	/// snaps to whole pixels. It converts both ways to GUIMeasurement, which the layout uses.
	/// </summary>
	public class GUIAlignmentInput : System.ICloneable
	{
		public float value;
		public eGUIAlignmentMode mode = eGUIAlignmentMode.Pixel;
		public bool snapToInt;

		public GUIAlignmentInput()
		{
		}

		public GUIAlignmentInput(float _value)
			: this(_value, eGUIAlignmentMode.Pixel, false)
		{
		}

		public GUIAlignmentInput(float _value, eGUIAlignmentMode alignTo)
			: this(_value, alignTo, false)
		{
		}

		public GUIAlignmentInput(float _value, eGUIAlignmentMode alignTo, bool _snapToInt)
		{
			value = _value;
			mode = alignTo;
			snapToInt = _snapToInt;
		}

		public GUIAlignmentInput(GUIAlignmentInput _other)
			: this(_other.value, _other.mode, _other.snapToInt)
		{
		}

		/// <summary>
		/// Each field comes through the implicit conversion below, so a pixel measurement arrives
		/// with snapToInt set and a percentage arrives without it.
		/// </summary>
		public GUIAlignmentInput(GUIMeasurement _other)
			: this(((GUIAlignmentInput)_other).value, ((GUIAlignmentInput)_other).mode, ((GUIAlignmentInput)_other).snapToInt)
		{
		}

		/// <summary>
		/// See GUILayout.CalculateValue: a percentage is of _parentDimension, offset by _parentValue.
		/// </summary>
		public float CalculateValue(float _parentValue, float _parentDimension)
		{
			return GUILayout.CalculateValue((GUIMeasurement)this, _parentValue, _parentDimension);
		}

		/// <summary>
		/// See GUIMeasurement.CalculateValue.
		/// </summary>
		public float CalculateValue()
		{
			return ((GUIMeasurement)this).CalculateValue();
		}

		public GUIAlignmentInput Clone()
		{
			return new GUIAlignmentInput(value, mode, snapToInt);
		}

		object System.ICloneable.Clone() => Clone();

		public bool Equals(GUIMeasurement _other)
		{
			return _other != null && (GUIMeasurement)this == _other;
		}

		public override bool Equals(object _obj)
		{
			if (_obj is GUIAlignmentInput other)
			{
				// snapToInt takes no part in equality, so a value of 10 that snaps equals a value
				// of 10 that does not. GetHashCode also leaves it out, to match.
				return other.value == value && other.mode == mode;
			}
			if (_obj is GUIMeasurement measurement)
			{
				return Equals(measurement);
			}
			return false;
		}

		public override int GetHashCode()
		{
			return value.GetHashCode() ^ (int)mode;
		}

		public static bool operator ==(GUIAlignmentInput _a, GUIAlignmentInput _b)
		{
			// The same instance, or two nulls, are equal; one null against a non-null value is
			// not.
			if (ReferenceEquals(_a, _b))
				return true;
			if (_a is null || _b is null)
				return false;
			return _a.Equals(_b);
		}

		public static bool operator !=(GUIAlignmentInput _a, GUIAlignmentInput _b)
		{
			return !(_a == _b);
		}

		public override string ToString()
		{
			return ToString(false);
		}

		/// <summary>
		/// "10px" or "50%"; with _snap, a snapping pixel value is written as a whole number.
		/// </summary>
		public string ToString(bool _snap)
		{
			// Rounding applies only when both _snap and snapToInt are set. A snapping 10.6 gives
			// 11 with _snap and 10.6 without it. A snapping 10.5 gives 10, because Math.Round
			// rounds halves to even.
			float v = (_snap && snapToInt) ? (float)System.Math.Round(value) : value;
			return v.ToString(CultureInfo.InvariantCulture) + (mode == eGUIAlignmentMode.Percentage ? GUIMeasurement.PercentageSuffix : GUIMeasurement.PixelSuffix);
		}

		/// <summary>
		/// Reads "10", "10px" or "50%"; returns null for text that is neither.
		/// </summary>
		public static GUIAlignmentInput Parse(string _string)
		{
			if (string.IsNullOrWhiteSpace(_string))
				return null;
			string s = _string.Trim();
			eGUIAlignmentMode mode = eGUIAlignmentMode.Pixel;
			// The percentage suffix is checked first, and text with no suffix is read as pixels.
			if (s.EndsWith(GUIMeasurement.PercentageSuffix))
			{
				mode = eGUIAlignmentMode.Percentage;
				s = s.Substring(0, s.Length - GUIMeasurement.PercentageSuffix.Length);
			}
			else if (s.EndsWith(GUIMeasurement.PixelSuffix))
			{
				s = s.Substring(0, s.Length - GUIMeasurement.PixelSuffix.Length);
			}
			// The number is read with NumberStyles.Float in the invariant culture. "1.5%" gives
			// 1.5 percent, while "1,5" and "abc" fail and return null.
			if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
				return null;
			// Parsed pixel values always snap to whole pixels, and parsed percentages never do.
			return new GUIAlignmentInput(v, mode, mode == eGUIAlignmentMode.Pixel);
		}

		public static implicit operator GUIMeasurement(GUIAlignmentInput _input)
		{
			if (_input is null)
				return null;
			// snapToInt is dropped here, because the GUIMeasurement is built from value and mode
			// only.
			return new GUIMeasurement(_input.value, _input.mode == eGUIAlignmentMode.Percentage ? eGUIMeasurementMode.Percentage : eGUIMeasurementMode.Pixel);
		}

		public static implicit operator GUIAlignmentInput(GUIMeasurement _measurement)
		{
			if (_measurement is null)
				return null;
			// Snapping is inferred from the mode. A pixel measurement converts to a snapping
			// input, so a non-snapping pixel input comes back snapping after a round trip.
			return new GUIAlignmentInput(_measurement.value, _measurement.mode == eGUIMeasurementMode.Percentage ? eGUIAlignmentMode.Percentage : eGUIAlignmentMode.Pixel, _measurement.mode != eGUIMeasurementMode.Percentage);
		}
	}
}
