/*
 * Builds the parameter list for one audio effect type and exposes it by index to a sequence's
 * audio effect track. The constructor fixes the list once, bypass first and then the type's own
 * entries with their start values, so an index names the same parameter for the object's whole
 * life. Get and Set go straight to that array, and the display name comes from the enum name
 * through TrackNameFromType.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources.YYAL.Data;
using SolbeTec.Resources.YYAL.Enums;

namespace SolbeTec.Sequences.Extensions
{
	/// <summary>
	/// Something carrying the parameters of one audio effect (an effect on a bus or emitter
	/// track), as the sequence inspector shows them.
	/// </summary>
	public interface IHasAudioParam
	{
		eAudioEffectType Type { get; }
		AudioEffectParameter[] Parameters { get; }
		string GetDisplayName();
	}
}

namespace SolbeTec.Sequences
{
	using SolbeTec.Sequences.Extensions;

	/// <summary>
	/// An audio effect animated by a sequence's audio effect track. Parameter 0 is always the
	/// bypass switch; the others follow in the order the effect's inspector lists them.
	/// </summary>
	public class GMAudioEffect : IHasAudioParam
	{
		public eAudioEffectType Type { get; private set; }
		public AudioEffectParameter[] Parameters { get; private set; }

		/// <summary>
		/// Every start value is passed as a float, even for bool and int parameters, and bypass
		/// starts at 0. A type with no case below ends up with bypass alone, so its parameter count
		/// is 1.
		/// </summary>
		public GMAudioEffect(eAudioEffectType _type)
		{
			Type = _type;
			var parameters = new List<AudioEffectParameter> { new AudioEffectParameter("bypass", typeof(bool), 0f) };
			switch (_type)
			{
				// Gain and volume share one layout: bypass, then gain at 1.
				case eAudioEffectType.eGainFx:
				case eAudioEffectType.eVolumeFx:
					parameters.Add(new AudioEffectParameter("gain", typeof(float), 1f));
					break;
				case eAudioEffectType.eBitCrusherFx:
					parameters.Add(new AudioEffectParameter("gain", typeof(float), 1f));
					parameters.Add(new AudioEffectParameter("factor", typeof(int), 20f));
					parameters.Add(new AudioEffectParameter("resolution", typeof(int), 8f));
					parameters.Add(new AudioEffectParameter("mix", typeof(float), 0.8f));
					break;
				case eAudioEffectType.eDelayFx:
					parameters.Add(new AudioEffectParameter("time", typeof(float), 0.2f));
					parameters.Add(new AudioEffectParameter("feedback", typeof(float), 0.5f));
					parameters.Add(new AudioEffectParameter("mix", typeof(float), 0.35f));
					break;
				case eAudioEffectType.eHighPassFx:
				case eAudioEffectType.eLowPassFx:
					// Both filters get freq and q, and only the start frequency differs: 1500 for
					// high-pass and 500 for low-pass.
					parameters.Add(new AudioEffectParameter("freq", typeof(float), _type == eAudioEffectType.eHighPassFx ? 1500f : 500f));
					parameters.Add(new AudioEffectParameter("q", typeof(float), 1.5f));
					break;
				case eAudioEffectType.ePeakingFx:
				case eAudioEffectType.eHighShelfFx:
				case eAudioEffectType.eLowShelfFx:
					// Low shelf starts at 500, while peaking and high shelf both start at 5000.
					parameters.Add(new AudioEffectParameter("freq", typeof(float), _type == eAudioEffectType.eLowShelfFx ? 500f : 5000f));
					parameters.Add(new AudioEffectParameter("q", typeof(float), 1f));
					parameters.Add(new AudioEffectParameter("gain", typeof(float), 1f));
					break;
				case eAudioEffectType.eReverbFx:
					parameters.Add(new AudioEffectParameter("size", typeof(float), 0.7f));
					parameters.Add(new AudioEffectParameter("damp", typeof(float), 0.1f));
					parameters.Add(new AudioEffectParameter("mix", typeof(float), 0.35f));
					break;
				case eAudioEffectType.eTremoloFx:
					parameters.Add(new AudioEffectParameter("rate", typeof(float), 5f));
					parameters.Add(new AudioEffectParameter("intensity", typeof(float), 1f));
					parameters.Add(new AudioEffectParameter("offset", typeof(float), 0f));
					parameters.Add(new AudioEffectParameter("shape", typeof(int), 0f));
					break;
				case eAudioEffectType.eCompressorFx:
					parameters.Add(new AudioEffectParameter("ingain", typeof(float), 1f));
					parameters.Add(new AudioEffectParameter("threshold", typeof(float), 0.125f));
					parameters.Add(new AudioEffectParameter("ratio", typeof(float), 4f));
					parameters.Add(new AudioEffectParameter("attack", typeof(float), 0.01f));
					parameters.Add(new AudioEffectParameter("release", typeof(float), 0.1f));
					parameters.Add(new AudioEffectParameter("outgain", typeof(float), 1f));
					break;
			}
			// The list becomes a fixed array, so later code can change values but never the number
			// or order of parameters.
			Parameters = parameters.ToArray();
		}

		public int GetParameterCount() => Parameters.Length;

		/// <summary>
		/// There is no range check here: an index outside 0 to GetParameterCount() - 1 throws
		/// IndexOutOfRangeException from the array.
		/// </summary>
		public AudioEffectParameter GetParameter(int _index) => Parameters[_index];

		public void SetParameter(int _index, object _value) => Parameters[_index].SetValue(_value);

		public string GetDisplayName() => TrackNameFromType(Type);

		/// <summary>
		/// The name of the parameter track an effect type's values are keyed under, e.g.
		/// "BitCrusher" for eBitCrusherFx.
		/// </summary>
		public static string TrackNameFromType(eAudioEffectType _type)
		{
			// Trims one leading "e" and one trailing "Fx", each only if present: eGainFx gives
			// GainFx, then Gain. A name with neither comes back unchanged.
			string name = _type.ToString();
			if (name.StartsWith("e")) name = name.Substring(1);
			if (name.EndsWith("Fx")) name = name.Substring(0, name.Length - 2);
			return name;
		}
	}
}
