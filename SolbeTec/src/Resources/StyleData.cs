using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
	/// <summary>How a gradient's coordinates are given (the SVG gradientUnits values).</summary>
	public enum eGradientUnits
	{
		userSpaceOnUse,
		objectBoundingBox,
	}

	/// <summary>What a gradient does beyond its first and last stop.</summary>
	public enum eGradientSpreadMethod
	{
		Pad,
		Reflect,
		Repeat,
	}

	/// <summary>One colour stop of a gradient: its position (0..1) and colour as 0xRRGGBBAA.</summary>
	public class GradientStop
	{
		public float ratio;
		public uint colour;

		public GradientStop(float _ratio, uint _colour)
		{
			ratio = _ratio;
			colour = _colour;
		}
	}

	public class SolidFillStyleData : FillStyleData
	{
		/// <summary>Colour as 0xRRGGBBAA.</summary>
		public uint rgba = 0xffffffff;
	}

	public class BitmapFillStyleData : FillStyleData
	{
	}

	public class GradientFillStyleData : FillStyleData
	{
		public eGradientUnits GradientUnits = eGradientUnits.objectBoundingBox;
		public eGradientSpreadMethod GradientSpreadMethod = eGradientSpreadMethod.Pad;
		public List<GradientStop> GradientStops = new List<GradientStop>();
		public Matrix3d GradientMatrix;
		public Matrix3d InvGradientMatrix;

		/// <summary>
		/// The colour at _t along the gradient, as 0xAABBGGRR. Past the ends, Pad holds the end
		/// colour, Repeat starts over and Reflect runs back. Without stops the colour is opaque
		/// white.
		/// </summary>
		public uint SampleABGR(float _t)
		{
			if (GradientStops.Count == 0)
				return 0xffffffff;
			switch (GradientSpreadMethod)
			{
				case eGradientSpreadMethod.Repeat:
					_t -= (float)Math.Floor(_t);
					break;
				case eGradientSpreadMethod.Reflect:
					_t = Math.Abs(_t) % 2f;
					if (_t > 1f) _t = 2f - _t;
					break;
			}
			uint rgba = GradientStops[GradientStops.Count - 1].colour;
			if (_t <= GradientStops[0].ratio)
			{
				rgba = GradientStops[0].colour;
			}
			else
			{
				for (int i = 1; i < GradientStops.Count; i++)
				{
					GradientStop a = GradientStops[i - 1], b = GradientStops[i];
					if (_t <= b.ratio)
					{
						float f = b.ratio > a.ratio ? (_t - a.ratio) / (b.ratio - a.ratio) : 1f;
						rgba = Lerp(a.colour, b.colour, f);
						break;
					}
				}
			}
			return ((rgba & 0xff) << 24) | (((rgba >> 8) & 0xff) << 16) | (((rgba >> 16) & 0xff) << 8) | (rgba >> 24);
		}

		static uint Lerp(uint _a, uint _b, float _f)
		{
			uint result = 0;
			for (int shift = 0; shift < 32; shift += 8)
			{
				float ca = (_a >> shift) & 0xff, cb = (_b >> shift) & 0xff;
				result |= (uint)Math.Round(ca + (cb - ca) * _f) << shift;
			}
			return result;
		}
	}

	public class LinearGradientFillStyleData : GradientFillStyleData
	{
		public float x1, y1, x2, y2;
		public bool x1_ispercent, y1_ispercent, x2_ispercent, y2_ispercent;
	}

	public class RadialGradientFillStyleData : GradientFillStyleData
	{
		public float cx, cy, r, fx, fy, fr;
		public bool cx_ispercent, cy_ispercent, r_ispercent, fx_ispercent, fy_ispercent, fr_ispercent;
	}

}
