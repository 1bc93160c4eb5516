/*
 * Declares callbacks that receive old and new values from audio effect, colour and real base value
 * dialogs, and an updatable process interface.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences.Extensions;

public delegate void AudioEffectBaseValueDialogCallback(double[] _oldvalue, double[] _newvalue);

public delegate void ColourBaseValueDialogCallback(Colour _oldvalue, Colour _newvalue);

public interface IInvokableProcess
{
	void UpdateInvokableProcess();
}

public delegate void RealBaseValueDialogCallback(float _oldvalue, float _newvalue);
