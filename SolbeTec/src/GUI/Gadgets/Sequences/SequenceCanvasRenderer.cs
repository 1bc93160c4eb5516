/*
 * Value structs holding the transform and blend state for drawing sequence elements on the canvas.
 * Vars carries position, origin, rotation, scale and two blend colours. InheritedVars carries only
 * rotation, scale and the blend colours. Clear resets either one to identity: zero offsets and
 * rotation, scale 1, NOALPHA_Black as the additive colour and White as the multiplier.
 */
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public struct Vars
    {
        public float X;
        public float Y;

        public float Rotation;
        public float ScaleX;
        public float ScaleY;

        public float OriginX;
        public float OriginY;

        [InspectableIgnore]
        public Colour BlendAdd;
        [InspectableIgnore]
        public Colour BlendMultiply;

        public void Clear()
        {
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
        /// Overwrites every field from one track evaluation. The result is passed by ref, so the
        /// struct is read in place rather than copied in as an argument.
        /// </summary>
        public void FromEval(ref TrackEvalResult _eval)
        {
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

    /// <summary>
    /// Unlike Vars, this has no position or origin and no FromEval, so its fields are only set by
    /// Clear or by direct assignment.
    /// </summary>
    public struct InheritedVars
    {
        public float Rotation;
        public float ScaleX;
        public float ScaleY;

        [InspectableIgnore]
        public Colour BlendAdd;
        [InspectableIgnore]
        public Colour BlendMultiply;

        public void Clear()
        {
            Rotation = 0f;
            ScaleX = 1f;
            ScaleY = 1f;

            BlendAdd = Colour.NOALPHA_Black;
            BlendMultiply = Colour.White;
        }
    }
}
