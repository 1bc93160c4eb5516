/*
 * Three delegate signatures that each pass an old and a new base value, as double arrays, Colour
 * pairs or float pairs.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences.Extensions
{
    public delegate void AudioEffectBaseValueDialogCallback(double[] _oldvalue, double[] _newvalue);
    public delegate void ColourBaseValueDialogCallback(Colour _oldvalue, Colour _newvalue);
    public delegate void RealBaseValueDialogCallback(float _oldvalue, float _newvalue);
}
