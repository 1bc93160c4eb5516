using System;

namespace SolbeTec.Resources.YYAL.Enums
{
	/// <summary>
	/// The kinds of effect an audio bus or emitter can carry.
	/// </summary>
	public enum eAudioEffectType
	{
		eBitCrusherFx,
		eDelayFx,
		eGainFx,
		eHighPassFx,
		eLowPassFx,
		eReverbFx,
		eTremoloFx,
		ePeakingFx,
		eHighShelfFx,
		eLowShelfFx,
		eCompressorFx,
		eVolumeFx,
	}

	/// <summary>The wave shape of the tremolo effect's oscillator.</summary>
	public enum eLFOShape
	{
		Inverse_Sawtooth,
		Sawtooth,
		Sine,
		Square,
		Triangle,
	}
}

namespace SolbeTec.Resources.YYAL.Data
{
	/// <summary>
	/// One parameter of an audio effect (bypass, gain, mix, ...). The value is held as a float,
	/// which is what the sequence keys and curves animate; ActualValueType is the type the
	/// effect itself takes (bool for bypass, int for counts and shapes, float otherwise).
	/// </summary>
	public class AudioEffectParameter
	{
		public string Name { get; private set; }
		public Type ActualValueType { get; private set; }
		public float DefaultValue { get; private set; }
		public float CurrentValue { get; private set; }

		public AudioEffectParameter(string _name, Type _actualValueType, float _defaultValue)
		{
			Name = _name;
			ActualValueType = _actualValueType;
			DefaultValue = _defaultValue;
			CurrentValue = _defaultValue;
		}

		public AudioEffectParameter(AudioEffectParameter _copy)
		{
			Name = _copy.Name;
			ActualValueType = _copy.ActualValueType;
			DefaultValue = _copy.DefaultValue;
			CurrentValue = _copy.CurrentValue;
		}

		/// <summary>
		/// Takes a float, an int, a bool or an enum value; an int-valued parameter is rounded.
		/// </summary>
		public void SetValue(object _value)
		{
			float value = _value is bool b ? (b ? 1f : 0f) : Convert.ToSingle(_value);
			CurrentValue = ActualValueType == typeof(int) || ActualValueType == typeof(bool) ? (float)Math.Round(value) : value;
		}

		public float AsFloat() => CurrentValue;
	}
}
