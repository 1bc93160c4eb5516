/*
 * Hold the transform and colour-blend values used when rendering sequences. Vars covers position,
 * rotation, scale, origin and two blend colours, while InheritedVars keeps only rotation, scale
 * and the colours.
 */
using System.Numerics;
using SolbeTec.GUI;
using SolbeTec.GUI.Inspector;
using SolbeTec.GUI.Payloads;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public struct Vars {
		public float X;
		public float Y;
		public float Rotation;
		public float ScaleX;
		public float ScaleY;
		public float OriginX;
		public float OriginY;
		[InspectableIgnore] public Colour BlendAdd;
		[InspectableIgnore] public Colour BlendMultiply;

		/// <summary>
		/// Resets to neutral values: zero offsets and rotation, unit scale, a White multiply colour
		/// and a NOALPHA_Black add colour.
		/// </summary>
		public void Clear() {
			X = 0f;
			Y = 0f;
			OriginX = 0f;
			OriginY = 0f;
			Rotation = 0f;
			ScaleX = 1f;
			ScaleY = 1f;
			BlendAdd = Colour.NOALPHA_Black;
			BlendMultiply = Colour.White;
		}

		/// <summary>
		/// Copies every field from an evaluated track result, which is passed by ref.
		/// </summary>
		public void FromEval(ref TrackEvalResult _eval) {
			Rotation = _eval.rotation;
			ScaleX = _eval.xscale;
			ScaleY = _eval.yscale;
			X = _eval.x;
			Y = _eval.y;
			OriginX = _eval.xorig;
			OriginY = _eval.yorig;
			BlendAdd = _eval.colorAdd;
			BlendMultiply = _eval.colorMultiply;
		}
	}

	public struct InheritedVars {
		public float Rotation;
		public float ScaleX;
		public float ScaleY;
		[InspectableIgnore] public Colour BlendAdd;
		[InspectableIgnore] public Colour BlendMultiply;

		public void Clear() {
			Rotation = 0f;
			ScaleX = 1f;
			ScaleY = 1f;
			BlendAdd = Colour.NOALPHA_Black;
			BlendMultiply = Colour.White;
		}
	}

}
