/*
 * Copies a font model's rendering settings onto a glyph-load descriptor, one descriptor property
 * at a time: hinting target, load flags, interpreter, warping, fixed-point rounding and kerning.
 * Each property gets a fallback value first, so an enum value without a case still leaves it
 * defined.
 */
using SharpFont;
using SolbeTec.Graphics;
using SolbeTec.Resources;


namespace SolbeTec.Utils 
{ 	
	public static class FontHelper 	{
		public static void SetFaceDescriptorFromFont(FaceOpDescriptor _descriptor, GMFont _font)
		{
			_descriptor.Hinting = LoadTarget.Normal; //(set to 0 before switch just in case)
			switch(_font.hinting)
			{
			case eFontHinting.Normal:
				_descriptor.Hinting = LoadTarget.Mono;
				break;
			case eFontHinting.Light:
				_descriptor.Hinting = LoadTarget.Light;
				break;
			default:
				break;
			}
			
			//initialise Glyph Options. We have a bitfield in the model, the descriptor wants a LoadFlags
			SolbeTec.Resources.eGlyphOperations lOps = _font.glyphOperations;
			// Each set model bit ORs in its own flag, so the checks are independent. For example,
			// DisableHinting plus NoScale yields Default | NoHinting | NoScale, and with no bits
			// set the result stays Default.
			LoadFlags lFlags = LoadFlags.Default;
			if ((lOps & eGlyphOperations.DisableHinting) != 0)
			{
                lFlags |= LoadFlags.NoHinting;
            }
			if ((lOps & eGlyphOperations.DisableAutoHinting) != 0)
			{
				lFlags |= LoadFlags.NoAutohint;
			}
			if ((lOps & eGlyphOperations.PreferAutoHinting) != 0)
			{
				lFlags |= LoadFlags.ForceAutohint;
			}
			if ((lOps & eGlyphOperations.NoScale) != 0)
			{
				lFlags |= LoadFlags.NoScale;
			}
			_descriptor.GlyphOps = lFlags;
			
			_descriptor.Interpreter = eSupportedInterpreters.GM80; //(set before switch just in case)
			if (_font.interpreter == eFontInterpreter.TrueType35)
			{
				_descriptor.Interpreter = eSupportedInterpreters.GM23;
			}
			
			// Warping comes from the same glyph-operation bitfield, not from a separate font
			// field.
			_descriptor.WarpHinting = 0 != (lOps & eGlyphOperations.Warping);
			
			_descriptor.PointConversion = ePointToIntRounding.Default; //(set to 0 before switch just in case)
			switch(_font.pointRounding)
			{
			case eFixedPointRounding.Round:
				_descriptor.PointConversion = ePointToIntRounding.Round;
				break;
			case eFixedPointRounding.Ceil:
				_descriptor.PointConversion = ePointToIntRounding.Ceil;
				break;
			default:
				break;
			}
			
			if (_font.applyKerning == eApplyKerning.On)
			{
				_descriptor.ApplyKerning = true;
			}
			else
			{
				_descriptor.ApplyKerning = false;
			}
		}
	}
}
