/*
 * Carries the per-font glyph loading options: FreeType load flags and hinting target, point
 * rounding, interpreter, warp hinting and kerning. FontTTF copies these at construction and reads
 * its settings from the copy.
 */
using System;
using System.Collections.Concurrent;
using HarfBuzzSharp;
using SharpFont;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.SystemFonts;

namespace SolbeTec.Graphics
{
	public class FaceOpDescriptor : IEquatable<FaceOpDescriptor>
	{
		public FaceOpDescriptor()
		{
		}

		/// <summary>
		/// Copies all six fields, so FontTTF keeps its own copy and later edits to the caller's
		/// descriptor don't reach it.
		/// </summary>
		public FaceOpDescriptor(FaceOpDescriptor _copy)
		{
			this.GlyphOps = _copy.GlyphOps;
			this.Hinting = _copy.Hinting;
			this.PointConversion = _copy.PointConversion;
			this.Interpreter = _copy.Interpreter;
			this.WarpHinting = _copy.WarpHinting;
			this.ApplyKerning = _copy.ApplyKerning;
		}

		public bool Equals(FaceOpDescriptor other)
		{
			return other != null && other.GlyphOps == this.GlyphOps && other.Hinting == this.Hinting && other.Interpreter == this.Interpreter && other.WarpHinting == this.WarpHinting && other.PointConversion == this.PointConversion && other.ApplyKerning == this.ApplyKerning;
		}

		public LoadFlags GlyphOps;

		public LoadTarget Hinting;

		public ePointToIntRounding PointConversion;

		/// <summary>
		/// When this holds the enum's default value, FontTTF leaves ShouldChangeInterpreter false.
		/// </summary>
		public eSupportedInterpreters Interpreter;

		public bool WarpHinting;

		public bool ApplyKerning;
	}
}
