/*
 * Shows an audio track keyframe on the sequence canvas as a spatial sound emitter. It creates
 * audio instances through Command.execute and keeps their seek offset and play or pause state in
 * step with the sequence playhead. It also pushes gain, pitch, position and falloff to a
 * GMAudioEmitter linked to the track's bus. Nested inspectable classes expose these values, and
 * each audio effect sub-track's parameters, to the inspector; they read and write through
 * GetHeadParameterValueF and ApplyHeadParameterValue. The constructor hooks the track and the
 * canvas rewind event, then loads the first sound, and UpdateHead does most of the per-frame work.
 * Destroy unhooks the rewind handler and stops the instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Resources.YYAL.Data;
using SolbeTec.Resources.YYAL.Enums;
using SolbeTec.Plugins;

namespace SolbeTec.Sequences.Extensions
{
	/// <summary>
	/// Implements IInvokableProcess through UpdateInvokableProcess, which re-syncs with the canvas
	/// playhead only while sound instances exist.
	/// </summary>
	public class CanvasAudioEmitter : CanvasItem, IInvokableProcess
	{
		/// <summary>
		/// Inspector extension that adds an alignment-icon entry to the Transform category, but
		/// only for CSoundInspectable objects.
		/// </summary>
		public class CanvasSoundInspectorExt : CanvasItem.CanvasBaseItemInspectorExt
		{
			public override Type SupportedType { get { return typeof(CSoundInspectable);} }

			public override IEnumerable<InspectableAttribute> ExtraAttributes
			{
				get
				{
					// A new attribute array is built on every get; the strings are localisation
					// and layout keys, not display text.
					return new InspectableAttribute[] {

						new InspectableAttribute( 	"Inspector_AlignIcons", 
										null, 
										(int)eInspectorEditType.BRM_ALIGN) {
										CustomLayout = "Inspector_AlignIconPanel", 
										Category = "Inspector_Category_Transform",
										Order = 5,
										AutoExpand = true }
					};
				}
			}
			
		}

		/// <summary>
		/// Inspector proxy in which each property forwards to the owning emitter. Its "gain",
		/// "pitch" and "falloff" track tags match the parameter track names that the emitter's own
		/// properties read.
		/// </summary>
		protected class CSoundInspectable : CBaseItemInspectable
		{
			public CSoundInspectable(CanvasItem _item) : base(_item) 
			{}

			private CanvasAudioEmitter Item
			{
				// Uses an "as" cast, so if m_item is not a CanvasAudioEmitter this is null and
				// every property below throws NullReferenceException.
				get { return m_item as CanvasAudioEmitter; }
			}

			/// <summary>
			/// Returns localisation keys for the singular and plural type names.
			/// </summary>
			public override string GetTypeName(bool _plural)
			{
				if (!_plural) return "SeqAudioTrack_Singular";
				return "SeqAudioTrack_Plural";
        }

			[InspectorModifiesTrack("rotation")]
			[Inspectable("Track_Rotation", CustomLayout = "Inspector_RotationGadget", Category = "Inspector_Category_Transform", Order = 70)]
			public float Rotation
			{
				get{ return Item.Rotation; }
				set{ Item.Rotation = value; }
			}

			[InspectableAssetRef(typeof(GMSound), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 2)]
			public GMSound SoundResourceId
			{
				get { return Item.SoundResourceId; }
				set { Item.SoundResourceId = value; }
			}

			[InspectorModifiesTrack("gain")]
			[InspectableRange(CustomLayout = "Inspector_AlignedSlider_Float", MinRange = 0, MaxRange = 100, LocalisedName = "Track_Gain", Category = "Category_SoundInfo", AutoExpand=true, Order = 100)]
			public float Gain
			{
				// The inspector shows gain as a percentage. A stored 0.75 shows as 75, and
				// entering 50 stores 0.5, so the 0–100 slider covers stored gain 0.0–1.0.
				get { return Item.Gain * 100; }
				set { Item.Gain = value * 0.01f; }
			}

			[InspectorModifiesTrack("pitch")]
			[InspectableRange(CustomLayout = "Inspector_AlignedSlider_Float", MinRange = 0, MaxRange = 1000, LocalisedName = "Track_Pitch", Category = "Category_SoundInfo", Order = 110)]
			public float Pitch
			{
				// Uses the same ×100 scaling as gain. The 0–1000 slider spans stored pitch
				// 0.0–10.0, and 100 corresponds to the stored default of 1.0.
				get { return Item.Pitch * 100; }
				set { Item.Pitch = value * 0.01f; }
			}

			[InspectorModifiesTrack("falloff")]
			[InspectableRange(LocalisedName = "Track_FalloffRef", CustomLayout = "Inspector_Single", MinRange = 0, Category = "Category_SoundInfo", Order = 120)]
			public float FalloffRef
			{
				// The three falloff values share the single "falloff" parameter track, at indices
				// 0, 1 and 2 respectively.
				get { return Item.FalloffRef; }
				set { Item.FalloffRef = value; }
			}

			[InspectorModifiesTrack("falloff")]
			[InspectableRange(LocalisedName = "Track_FalloffMax", CustomLayout = "Inspector_Single", MinRange = 0, Category = "Category_SoundInfo", Order = 121)]
			public float FalloffMax
			{
				get { return Item.FalloffMax; }
				set { Item.FalloffMax = value; }
			}

			[InspectorModifiesTrack("falloff")]
			[InspectableRange(LocalisedName = "Track_FalloffFac", CustomLayout = "Inspector_Single", MinRange = 0, StepIncrement = 0.1f, Category = "Category_SoundInfo", Order = 122)]
			public float FalloffFac
			{
				get { return Item.FalloffFac; }
				set { Item.FalloffFac = value; }
			}

			/// <summary>
			/// Changes the mode on a keyframe rather than a parameter track; see the emitter's
			/// SoundMode setter for how live instances follow.
			/// </summary>
			[Inspectable("Track_SoundMode", Category = "Category_SoundInfo", Order = 130)]
			public eSoundMode SoundMode
			{
				get { return Item.SoundMode; }
				set { Item.SoundMode = value; }
			}

			[Inspectable("Track_AudioEffects", ElementName = "ElementName_AudioBusSlot")]			
			public List<BaseAudioEffectInspectable> AudioEffects { get { return Item.InspectableEffects; } }
		}

		/// <summary>
		/// Base for the per-effect inspectors. Each instance binds one effect's parameter
		/// descriptors to the emitter's parameter track named after the effect type. Parameter
		/// index 0 is Bypass for every subclass.
		/// </summary>
		public class BaseAudioEffectInspectable : IInspectorArrayListElementName, IInspectorIdentifierName
		{
			#region IInspectorArrayListElementName
			public string DisplayName { get; private set; }
			/// <summary>
			/// The identifier comes from the effect type alone, so two effects of the same type get
			/// the same Identifier and the same TrackName.
			/// </summary>
			public string Identifier { get { return TrackName; } }
			#endregion

			private CanvasAudioEmitter Emitter;
			/// <summary>
			/// Subclass index constants point into this array by position, so an array shorter than
			/// the highest index a subclass uses throws IndexOutOfRangeException on access.
			/// </summary>
			private AudioEffectParameter[] Parameters;
			private readonly string TrackName;


			const int m_bypassIdx = 0;
			[Inspectable("Track_AudioEffectBypass", Order = m_bypassIdx, EditType = (int)eInspectorEditType.STD_BOOL)]
			public bool Bypass
			{
				get { return Get<bool>(m_bypassIdx); }
				set { Set(m_bypassIdx, value); }
			}

			/// <summary>
			/// Only reachable from subclass constructors, which InspectableFromEffect calls with
			/// the emitter and the effect.
			/// </summary>
			protected BaseAudioEffectInspectable(CanvasAudioEmitter emitter, IHasAudioParam ihap)
			{
				Emitter = emitter;
				Parameters = ihap.Parameters;
				TrackName = GMAudioEffect.TrackNameFromType(ihap.Type);
				DisplayName = ihap.GetDisplayName();
			}

			protected T Get<T>(int index) 
			{ 
				// Reads the value at the head as a float, using the descriptor's default as the
				// fallback, then converts it. For bool, 0 gives false and any nonzero value gives
				// true; for int, Convert rounds to nearest, so 2.6 becomes 3.
				return (T)Convert.ChangeType( Emitter.GetHeadParameterValueF(TrackName, index, (float)Parameters[index].DefaultValue), typeof(T) ); 
			}
			protected void Set(int index, object value)
			{
				// Builds a new AudioEffectParameter from the descriptor and sets the value on
				// that, rather than calling SetValue on the Parameters entry itself, before
				// applying it at the head.
				var param = new AudioEffectParameter(Parameters[index]);
				param.SetValue(value);
				Emitter.ApplyHeadParameterValue(param, TrackName, index);
			}
		}

		/// <summary>
		/// Exposes only Bypass (index 0) and a gain at index 1.
		/// </summary>
		[InspectableClass]
		protected class GainInspectable : BaseAudioEffectInspectable
		{
			const int m_gainIdx = 1;
			[InspectableRange(LocalisedName = "Track_GainFxGain", CustomLayout = "Inspector_Single", MinRange = 0, Order = m_gainIdx)]
			public float Gain
			{
					get { return Get<float>(m_gainIdx); }
					set { Set(m_gainIdx, value); }
			}

			public GainInspectable(CanvasAudioEmitter emitter, IHasAudioParam ihap) : base(emitter, ihap) { }
		}

		[InspectableClass]
		protected class EQFilterInspectable : FilterInspectable
		{
			const int m_gainIdx = 3;
			[InspectableRange(LocalisedName = "Track_EqFilterFxGain", CustomLayout = "Inspector_Single", MinRange = 0.000001f, Order = m_gainIdx)]
			public float Gain
			{
					get { return Get<float>(m_gainIdx); }
					set { Set(m_gainIdx, value); }
			}

			public EQFilterInspectable(CanvasAudioEmitter emitter, IHasAudioParam ihap) : base(emitter, ihap) { }
		}

		[InspectableClass]
		protected class FilterInspectable : BaseAudioEffectInspectable
		{
			const int m_frequencyIdx = 1;
			/// <summary>
			/// Declared as an integer range of 10–20000 in the inspector although the property type
			/// is float.
			/// </summary>
			[InspectableRange(LocalisedName = "Track_FilterFxFrequency", CustomLayout = "Inspector_Range_Float", MinRange = 10, MaxRange = 20000, Order = m_frequencyIdx, DataType = eInspectorRangeType.RANGE_INT)]
			public float Frequency
			{
					get { return Get<float>(m_frequencyIdx); }
					set { Set(m_frequencyIdx, value); }
			}

			const int m_qIdx = 2;
			[InspectableRange(LocalisedName = "Track_FilterFxQ", CustomLayout = "Inspector_Range_Float", MinRange = 1, MaxRange = 100, Order = m_qIdx)]
			public float Q
			{
					get { return Get<float>(m_qIdx); }
					set { Set(m_qIdx, value); }
			}

			public FilterInspectable(CanvasAudioEmitter emitter, IHasAudioParam ihap) : base(emitter, ihap) { }
		}

		[InspectableClass]
		protected class DelayInspectable : BaseAudioEffectInspectable
		{
			const int m_timeIdx = 1;
			[InspectableRange(LocalisedName = "Track_DelayFxTime", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 5, Order = m_timeIdx)]
			public float Time
			{
					get { return Get<float>(m_timeIdx); }
					set { Set(m_timeIdx, value); }
			}

			const int m_feedbackIdx = 2;
			[InspectableRange(LocalisedName = "Track_DelayFxFeedback", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 1, Order = m_feedbackIdx)]
			public float Feedback
			{
					get { return Get<float>(m_feedbackIdx); }
					set { Set(m_feedbackIdx, value); }
			}

			const int m_mixIdx = 3;
			[InspectableRange(LocalisedName = "Track_DelayFxMix", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 1, Order = m_mixIdx)]
			public float Mix
			{
					get { return Get<float>(m_mixIdx); }
					set { Set(m_mixIdx, value); }
			}

			public DelayInspectable(CanvasAudioEmitter emitter, IHasAudioParam ihap) : base(emitter, ihap) { }
		}

		[InspectableClass]
		protected class Reverb1Inspectable : BaseAudioEffectInspectable
		{
			const int m_sizeIdx = 1;
			[InspectableRange(LocalisedName = "Track_Reverb1FxSize", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 1, Order = m_sizeIdx)]
			public float Size
			{
					get { return Get<float>(m_sizeIdx); }
					set { Set(m_sizeIdx, value); }
			}

			const int m_dampIdx = 2;
			[InspectableRange(LocalisedName = "Track_Reverb1FxDamp", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 1, Order = m_dampIdx)]
			public float Damp
			{
					get { return Get<float>(m_dampIdx); }
					set { Set(m_dampIdx, value); }
			}

			const int m_mixIdx = 3;
			[InspectableRange(LocalisedName = "Track_Reverb1FxMix", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 1, Order = m_mixIdx)]
			public float Mix
			{
					get { return Get<float>(m_mixIdx); }
					set { Set(m_mixIdx, value); }
			}

			public Reverb1Inspectable(CanvasAudioEmitter emitter, IHasAudioParam ihap) : base(emitter, ihap) { }
		}

		[InspectableClass]
		protected class TremoloInspectable : BaseAudioEffectInspectable
		{
			const int m_rateIdx = 1;
			[InspectableRange(LocalisedName = "Track_TremoloFxRate", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 20, Order = m_rateIdx)]
			public float Rate
			{
					get { return Get<float>(m_rateIdx); }
					set { Set(m_rateIdx, value); }
			}

			const int m_intensityIdx = 2;
			[InspectableRange(LocalisedName = "Track_TremoloFxIntensity", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 1, Order = m_intensityIdx)]
			public float Intensity
			{
					get { return Get<float>(m_intensityIdx); }
					set { Set(m_intensityIdx, value); }
			}

			const int m_offsetIdx = 3;
			[InspectableRange(LocalisedName = "Track_TremoloFxOffset", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 1, Order = m_offsetIdx)]
			public float Offset
			{
					get { return Get<float>(m_offsetIdx); }
					set { Set(m_offsetIdx, value); }
			}

			const int m_shapeIdx = 4;
			[Inspectable("Track_TremoloFxShape", Order = m_shapeIdx, EditType = (int)eInspectorEditType.STD_INT)]
			public eLFOShape Shape
			{
					// The stored value is read back through Get<int> and then cast to the enum.
					// The setter passes the boxed enum on to AudioEffectParameter.SetValue.
					get { return (eLFOShape)(int)Get<int>(m_shapeIdx); }
					set { Set(m_shapeIdx, value); }
			}

			public TremoloInspectable(CanvasAudioEmitter emitter, IHasAudioParam ihap) : base(emitter, ihap) { }
		}

		[InspectableClass]
		protected class BitcrusherInspectable : BaseAudioEffectInspectable
		{
			const int m_gainIdx = 1;
			[InspectableRange(LocalisedName = "Track_BitcrusherFxGain", CustomLayout = "Inspector_Single", MinRange = 0, Order = m_gainIdx)]
			public float Gain
			{
					get { return Get<float>(m_gainIdx); }
					set { Set(m_gainIdx, value); }
			}

			const int m_factorIdx = 2;
			/// <summary>
			/// Factor and Resolution go through Get&lt;int&gt;, so a stored fractional value is
			/// rounded by Convert before it is shown.
			/// </summary>
			[InspectableRange(LocalisedName = "Track_BitcrusherFxFactor", CustomLayout = "Inspector_Range_Int", MinRange = 0, MaxRange = 100, Order = m_factorIdx, DataType = eInspectorRangeType.RANGE_INT)]
			public int Factor
			{
					get { return Get<int>(m_factorIdx); }
					set { Set(m_factorIdx, value); }
			}

			const int m_resolutionIdx = 3;
			[InspectableRange(LocalisedName = "Track_BitcrusherFxResolution", CustomLayout = "Inspector_Range_Int", MinRange = 2, MaxRange = 16, Order = m_resolutionIdx, DataType = eInspectorRangeType.RANGE_INT)]
			public int Resolution
			{
					get { return Get<int>(m_resolutionIdx); }
					set { Set(m_resolutionIdx, value); }
			}

			const int m_mixIdx = 4;
			[InspectableRange(LocalisedName = "Track_BitcrusherFxMix", CustomLayout = "Inspector_Range_Float", MinRange = 0, MaxRange = 1, Order = m_mixIdx)]
			public float Mix
			{
					get { return Get<float>(m_mixIdx); }
					set { Set(m_mixIdx, value); }
			}

			public BitcrusherInspectable(CanvasAudioEmitter emitter, IHasAudioParam ihap) : base(emitter, ihap) { }
		}

		[InspectableClass]
		protected class CompressorInspectable : BaseAudioEffectInspectable
		{
			const int m_inGainIdx = 1;
			[InspectableRange(LocalisedName = "Track_CompressorFxInGain", CustomLayout = "Inspector_Single", MinRange = 0, Order = m_inGainIdx)]
			public float InGain
			{
					get { return Get<float>(m_inGainIdx); }
					set { Set(m_inGainIdx, value); }
			}

			const int m_thresholdIdx = 2;
			/// <summary>
			/// The threshold minimum is 0.001, not 0, so the inspector cannot set a zero threshold.
			/// </summary>
			[InspectableRange(LocalisedName = "Track_CompressorFxThreshold", CustomLayout = "Inspector_Range_Float", MinRange = 0.001f, MaxRange = 1, Order = m_thresholdIdx)]
			public float Threshold
			{
					get { return Get<float>(m_thresholdIdx); }
					set { Set(m_thresholdIdx, value); }
			}

			const int m_ratioIdx = 3;
			[InspectableRange(LocalisedName = "Track_CompressorFxRatio", CustomLayout = "Inspector_Single", MinRange = 0, Order = m_ratioIdx)]
			public float Ratio
			{
					get { return Get<float>(m_ratioIdx); }
					set { Set(m_ratioIdx, value); }
			}

			const int m_attackIdx = 4;
			[InspectableRange(LocalisedName = "Track_CompressorFxAttack", CustomLayout = "Inspector_Range_Float", MinRange = 0.001f, MaxRange = 0.1f, Order = m_attackIdx)]
			public float Attack
			{
					get { return Get<float>(m_attackIdx); }
					set { Set(m_attackIdx, value); }
			}

			const int m_releaseIdx = 5;
			[InspectableRange(LocalisedName = "Track_CompressorFxRelease", CustomLayout = "Inspector_Range_Float", MinRange = 0.01f, MaxRange = 1, Order = m_releaseIdx)]
			public float Release
			{
					get { return Get<float>(m_releaseIdx); }
					set { Set(m_releaseIdx, value); }
			}

			const int m_outGainIdx = 6;
			[InspectableRange(LocalisedName = "Track_CompressorFxOutGain", CustomLayout = "Inspector_Single", MinRange = 0, Order = m_outGainIdx)]
			public float OutGain
			{
					get { return Get<float>(m_outGainIdx); }
					set { Set(m_outGainIdx, value); }
			}

			public CompressorInspectable(CanvasAudioEmitter emitter, IHasAudioParam ihap) : base(emitter, ihap) { }
		}

		/// <summary>
		/// Maps an effect type to its inspector. HighPass and LowPass get Filter (frequency and Q).
		/// The shelf filters and EQ5Band get EQFilter (adding gain). EQ3Band gets the Gain
		/// inspector. Any other type returns null, and UpdateInspectableEffects skips it.
		/// </summary>
		BaseAudioEffectInspectable InspectableFromEffect(IHasAudioParam ihap)
		{
			switch (ihap.Type)
			{
				case eAudioEffectType.Gain:				return new GainInspectable(this, ihap);
				case eAudioEffectType.Bitcrusher:	return new BitcrusherInspectable(this, ihap);
				case eAudioEffectType.Compressor:	return new CompressorInspectable(this, ihap);
				case eAudioEffectType.Delay:			return new DelayInspectable(this, ihap);
				case eAudioEffectType.EQ3Band:		return new GainInspectable(this, ihap);
				case eAudioEffectType.EQ5Band:		return new EQFilterInspectable(this, ihap);
				case eAudioEffectType.EQHighPass:	return new FilterInspectable(this, ihap);
				case eAudioEffectType.EQHighShelf: return new EQFilterInspectable(this, ihap);
				case eAudioEffectType.EQLowPass:	return new FilterInspectable(this, ihap);
				case eAudioEffectType.EQLowShelf:	return new EQFilterInspectable(this, ihap);
				case eAudioEffectType.Reverb1:		return new Reverb1Inspectable(this, ihap);
				case eAudioEffectType.Tremolo:		return new TremoloInspectable(this, ihap);
			}
			return null;
		}

		/// <summary>
		/// Creates the CSoundInspectable on first access and caches it in m_inspectableItem, so
		/// later reads return the same instance.
		/// </summary>
		public override IInspectable InspectableObject
		{
			get 
			{
				if (m_inspectableItem == null) 
				{
					m_inspectableItem = new CSoundInspectable(this);					
				}
				return m_inspectableItem; 
			}
		}

		/// <summary>
		/// Rebuilds the effect list only when the "tracks" property changes on this emitter's own
		/// track; events from other senders or for other properties are ignored.
		/// </summary>
		void TrackPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender != m_track || e.PropertyName != "tracks")
				return;

			UpdateInspectableEffects();
		}

		/// <summary>
		/// Builds a new list from the child tracks. Children that are not GMAudioEffectTrack, and
		/// effects with no inspector mapping, are left out.
		/// </summary>
		void UpdateInspectableEffects()
		{
			var effects = new List<BaseAudioEffectInspectable>();
			foreach (var t in m_track?.tracks)
				if (t is GMAudioEffectTrack et)
				{	var trk = InspectableFromEffect(et.Effect);
					if (trk != null)					
						effects.Add(trk);
				}
			InspectableEffects = effects;
		}

		/// <summary>
		/// The getter reads the track's default resource as a GMSound. The setter does nothing when
		/// the item is Locked or when the track or its adapter is null; it changes the resource
		/// through the adapter and does not reload any sound instance here.
		/// </summary>
		protected GMSound SoundResourceId
		{
			get { return m_track?.getDefaultResource() as GMSound; }
			set 
			{
				if (Locked) return;
				
				var ad = m_track?.adapter<GMAudioTrackAdapter>();
				ad?.ChangeResource(value);
			}
		}

		/// <summary>
		/// These are reset in BeforeEvaluateTrack. QueryUnhandledParameter recomputes only mVolume
		/// and mPitch; in this class the falloff fields are assigned only in BeforeEvaluateTrack.
		/// </summary>
		protected float mVolume = 1.0f;
		protected float mPitch = 1.0f;
		protected float mFalloffRef = 100.0f;
		protected float mFalloffMax = 10000.0f;
		protected float mFalloffFac = 1.0f;
		/// <summary>
		/// Replaced wholesale by UpdateInspectableEffects, never edited in place.
		/// </summary>
		protected List<BaseAudioEffectInspectable> InspectableEffects = new List<BaseAudioEffectInspectable>();

		/// <summary>
		/// Gain, Pitch and the falloff values all read their parameter track at the current head
		/// through GetHeadParameterValueF. Each passes its own default, which is the same value
		/// BeforeEvaluateTrack resets the matching field to.
		/// </summary>
		protected float Gain
		{
			get { return GetHeadParameterValueF("gain", 0, 1.0f); }
			set 
			{ 
				ApplyHeadParameterValue(value, "gain", 0, 1.0f);
			}
		}

		protected float Pitch
		{
			get { return GetHeadParameterValueF("pitch", 0, 1.0f); }
			set 
			{ 
				ApplyHeadParameterValue(value, "pitch", 0, 1.0f); 
			}
		}

		protected float FalloffRef
		{
			get { return GetHeadParameterValueF("falloff", 0, 100.0f); }
			set 
			{ 
				ApplyHeadParameterValue(value, "falloff", 0, 100.0f); 
			}
		}

		protected float FalloffMax
		{
			get { return GetHeadParameterValueF("falloff", 1, 10000.0f); }
			set 
			{ 
				ApplyHeadParameterValue(value, "falloff", 1, 10000.0f); 
			}
		}

		protected float FalloffFac
		{
			get { return GetHeadParameterValueF("falloff", 2, 1.0f); }
			set 
			{ 
				ApplyHeadParameterValue(value, "falloff", 2, 1.0f); 
			}
		}

		/// <summary>
		/// Takes the first entry of the first keyframe group on the track. It returns null when the
		/// track, its keyframes or the list is missing or empty, or when that entry is not an
		/// AudioKeyframe.
		/// </summary>
		AudioKeyframe GetFirstKeyFrame()
		{
			var k = m_track?.keyframes?.GetKeyframes();
			if (k != null && k.Count > 0)
				return k[0].First() as AudioKeyframe;
			return null;
		}

		protected eSoundMode SoundMode
		{
			get
			{
				// Prefers the current keyframe value, then the track's first keyframe, and falls
				// back to PLAY_ONCE when neither exists.
				return (m_value ?? GetFirstKeyFrame())?.Mode ?? eSoundMode.PLAY_ONCE;
			}
			set 
			{
				var sound = m_value ?? GetFirstKeyFrame();
				// Does nothing when there is no keyframe or when the mode is already the requested
				// one.
				if (sound != null && sound.Mode != value)
				{
					sound.Mode = value;
					// Assigns keyframes to itself so that the track's keyframes setter runs after
					// the in-place change to sound.Mode.
					m_track.keyframes = m_track.keyframes;
					// Switches existing instances to looping or non-looping to match the new mode,
					// without recreating them.
					if (m_mySounds != null)
						foreach (var s in m_mySounds)
							Command.execute("audio_instance_set_loop_state", s, value == eSoundMode.LOOP);
				}
			}
		}

		/// <summary>
		/// Assignment order matters here. m_value and m_emitter must be set before LoadSound,
		/// because LoadSound reads m_value.Mode and passes m_emitter.Handle to
		/// audio_instance_create.
		/// </summary>
		public CanvasAudioEmitter(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas _canvas, GMAudioTrack _track, Keyframe<AudioKeyframe> _keyframe, GMSequence _sequence) : base (_canvas, _track, _keyframe, _sequence)
		{
			EnableGizmoRendering = true;
			
			// Destroy removes this handler again by passing the same method to OnRewind.Remove.
			_canvas.OnRewind.DoEveryTime(RewindOrWrapAround);

			m_track = _track;
			m_track.PropertyChanged += TrackPropertyChanged;
			UpdateInspectableEffects();

			m_keyframe = _keyframe;
			m_value = m_keyframe?.First();
			
			m_emitter = new GMAudioEmitter(isSpatialEmitter: true);
			// Links the spatial emitter to the track's bus before any sound instance is created on
			// it.
			m_emitter.LinkToBus(m_track.Bus);
			

			// The flag is static and shared by all emitters, and it is set only after a missing
			// device has been reported. While devices exist, each new emitter queries the device
			// list again.
			if (!m_hasShownDeviceError)
			{
				var availableDevices = (List<string>)Command.execute("audio_device_manager_list", new object());
				if (availableDevices.Count <= 0)
				{
					DisplayDeviceErrorDialog();
					m_hasShownDeviceError = true;
				}
			}
			
			Init();
			// Loads the keyframe's asset as a GMSound. When there is no keyframe value, or the Id
			// is not a GMSound, the argument is null and LoadSound returns without creating an
			// instance.
			LoadSound(((AssetKeyframe)m_value)?.Id as GMSound);
		}

		/// <summary>
		/// Called from the base constructor path, so an override runs before the body of any
		/// derived constructor; by default it sets the emitter gizmo image.
		/// </summary>
		protected virtual void Init()
		{
			SetTexture("Sequence/gizmo_emitter.png");
		}

		/// <summary>
		/// Converts a head position into seconds into the sound: (head − keyframe start) × key
		/// duration in ms × 0.001. For example, with the key at 10, head 12.5 and 50 ms per key,
		/// the result is 2.5 × 0.05 = 0.125 s. It returns 0 when the head is less than one key away
		/// from the keyframe's end, or when the head is before the start.
		/// </summary>
		private float GetSeekSeconds(float head)
		{
			// fix sound restarting in the check below
			var isSelf = head - m_keyframe.Key;
			// Floor of the absolute difference is 0 only when the difference is under one key. For
			// example, with Length 8 and offset 7.4, the difference is |−0.6|, which floors to 0.
			if (0 == Math.Floor(Math.Abs(isSelf - m_keyframe.Length)))
				return 0;
    	
			var seek = isSelf * ((m_sequence.adapter<GMSequenceAdapter>().getKeyDurationInMilliseconds())*0.001f);
			if (seek < 0)
				return 0;
			return seek;
		}

		/// <summary>
		/// Draws the gizmo texture at its pixel size scaled by the DPI factor, centred in the
		/// content area; nothing is drawn when no texture is loaded.
		/// </summary>
		public override void RenderThumbnail(TimeSpan _deltatime, rect _contentarea, float dpiPixelToScreenConversion)
		{	
			if (m_frame == null)
				return;

			// render in center 
			point centre = _contentarea.Centre();

			rect renderarea = new rect(centre.x, centre.y,
				m_frame.width * dpiPixelToScreenConversion, m_frame.height * dpiPixelToScreenConversion);

			// Shifting by half the width and height moves the rectangle's top-left corner so its
			// centre sits on the centre point.
			renderarea.x -= renderarea.w * 0.5f;
			renderarea.y -= renderarea.h * 0.5f;
			
			rect uvs = new rect(0, 0, m_frame.width, m_frame.height);

			Scene.DrawTexturedQuadRegion(m_frame, renderarea, uvs);
		}

		protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea, float dpiPixelToScreenConversion)
		{
			if (m_frame == null)
				return;

			// Skips drawing when the emitter gizmo is globally disabled, unless this item forces
			// its gizmo on.
			if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled((int)eEmitterGizmo.RENDER_TEXTURE))
			{
				return;
			}
			point centre = _contentarea.Centre();

			// Only the centre is scaled by ClipScale; the size stays in DPI-scaled pixels. For
			// example, a centre of (200, 100) at ClipScale 2 becomes (400, 200).
			rect renderarea = new rect(centre.x*(float)_canvasLayout.ClipScale, centre.y*(float)_canvasLayout.ClipScale,
				m_frame.width * dpiPixelToScreenConversion, m_frame.height * dpiPixelToScreenConversion);

			renderarea.x -= renderarea.w * 0.5f;
			renderarea.y -= renderarea.h * 0.5f;
			
			rect uvs = new rect(0, 0, m_frame.width, m_frame.height);

			Scene.DrawTexturedQuadRegion(m_frame, renderarea, uvs);
		}

		public override ResourceBase GetResourceId()
		{
			// Null when there is no current keyframe value.
			return m_value?.GetResource();
		}

		/// <summary>
		/// Records the previous head and runs the base update. On a keyframe change it stops and
		/// releases the old instances and loads the new sound. It then refreshes each instance's
		/// offset, play state and volume. Finally it stores the new head and pushes gain, position,
		/// pitch and falloff to the emitter.
		/// </summary>
		public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
		{
			// While m_ignoreUpdate is set, nothing runs, not even the head bookkeeping.
			if (m_ignoreUpdate)
				return ;
			
			// Always update head
			mPreviousHead = Head;
			base.UpdateHead(_headPosition, _keyframe);

			if (_keyframe != m_keyframe)
			{
				// The cast throws InvalidCastException for any keyframe type other than
				// Keyframe<AudioKeyframe>; a null keyframe leaves m_value null.
				m_keyframe = (Keyframe<AudioKeyframe>)_keyframe;
				m_value = m_keyframe?.First();
				if (m_mySounds != null)
				{
					foreach (var s in m_mySounds)
					{
						// Each instance is stopped and its resource's change watch is removed
						// before the list is dropped, so OnSoundChanged no longer fires for
						// released instances.
						Command.execute("audio_instance_stop", s);
						((GMSound)Command.execute("audio_instance_get_resource", s)).StopWatchingForChange(OnSoundChanged);
					}
					m_mySounds = null;
				}
				LoadSound(((AssetKeyframe)m_value)?.Id as GMSound);
			}
			if (m_mySounds != null)
			{
				// Volume stays 0 when there is no keyframe value; otherwise it is the keyframe
				// sound's own volume.
				float vol = 0;
				if (m_value != null)				
					vol = (((AssetKeyframe)m_value)?.Id as GMSound).volume;
				
				foreach (var s in m_mySounds)
				{
					UpdateSound(s);
					SetVolume(s, vol);
				}
			}

			// Head is assigned only after the instances have been updated above, and mPreviousHead
			// was captured at the start of this method.
			Head = _headPosition;
			
			// These getters read the parameter tracks at the head, so animated gain, pitch and
			// falloff reach the emitter on every head update.
			m_emitter.SetGain(Gain);
			m_emitter.SetPosition(PositionX, PositionY, 0);
			m_emitter.SetPitch(Pitch);

			m_emitter.SetFalloff(FalloffRef, FalloffMax, FalloffFac);
		}

		protected override void BeforeEvaluateTrack()
		{
			base.BeforeEvaluateTrack();

			// Restores the defaults before each evaluation so that values from an earlier
			// evaluation do not carry over into parameters this one does not touch.
			mVolume = 1.0f;
			mPitch = 1.0f;
		        mFalloffRef = 100.0f;
		        mFalloffMax = 10000.0f;
		        mFalloffFac = 1.0f;
		}

		/// <summary>
		/// Handles only SOUND_GAIN and SOUND_PITCH. Each is fetched as an inherited value joined
		/// with CommonJoinOps.FloatMultiply (default 1.0), then adjusted in place by
		/// ApplyParameterDeltaChangeF. Other built-in tracks are ignored here.
		/// </summary>
		protected override void QueryUnhandledParameter(eBuiltinTrack _int, GMBaseTrack _parameter, float _head, float _length)
		{
			switch (_int)
			{
				case eBuiltinTrack.SOUND_GAIN:
				{
					mVolume = SequenceHelper.GetInheritedParameter<float>(Canvas, Track, _parameter.name, 0, _head, _length, CommonJoinOps.FloatMultiply, 1.0f);
					ApplyParameterDeltaChangeF(_parameter.name, 0, ref mVolume);
					break;
				}
				case eBuiltinTrack.SOUND_PITCH:
				{
					mPitch = SequenceHelper.GetInheritedParameter<float>(Canvas, Track, _parameter.name, 0, _head, _length, CommonJoinOps.FloatMultiply, 1.0f);
					ApplyParameterDeltaChangeF(_parameter.name, 0, ref mPitch);
					break;
				}				
			}
		}

		/// <summary>
		/// The instance gain is set to the canvas master volume. The sound's own volume goes to the
		/// underlying asset's gain, and only when that asset still exists.
		/// </summary>
		void SetVolume(object _sound, float _volume)
		{
			Command.execute("audio_instance_set_gain", _sound, Canvas.MasterVolume);

			int asset = (int)Command.execute("audio_instance_get_asset_handle", _sound);
			if ((bool)Command.execute("audio_asset_exists", asset))
			{
				Command.execute("audio_asset_set_gain", asset, _volume, 0);
			}
		}
		
		/// <summary>
		/// Stops each instance and re-syncs from the canvas head. UpdateFromCanvas runs once per
		/// instance inside the loop.
		/// </summary>
		void RewindOrWrapAround()
		{
			if (m_mySounds != null)
			{
				foreach (var s in m_mySounds)
				{
					Command.execute("audio_instance_stop", s);
					UpdateFromCanvas();
				}
			}
		}

		private void UpdateFromCanvas()
		{
			float head = Canvas.Sequence.headPosition;
			// Looks up the keyframe at the current sequence head on this track; when there is
			// none, no update happens.
			var keyframe = (Track as GMAudioTrack).keyframes.GetThisOrNull(head);
			if (keyframe != null)
				UpdateHead(head, keyframe);
		}

		public void UpdateInvokableProcess()
		{
			// Returns immediately until at least one sound instance has been created.
			if (m_mySounds == null) return;

			UpdateFromCanvas();
		}

		/// <summary>
		/// While stopped, the seek offset is set (wrapped for loops, range-checked otherwise).
		/// While the sequence plays and the head has moved, the instance is paused if the track has
		/// InvisibleModifier, played if looping or in range, and paused otherwise. When the
		/// sequence is not playing, the instance is paused; if the head has not moved, the play
		/// state is left alone.
		/// </summary>
		private void UpdateSound(object sound)
		{
			float seekSeconds = GetSeekSeconds(Head);
			var isLooping = (m_value.Mode == eSoundMode.LOOP);

			/* check if the sound is already playing */
			var isSoundPlaying = (bool)Command.execute("audio_instance_is_playing", sound);
			var duration = (float)Command.execute("audio_instance_get_duration", sound);
			if (!isSoundPlaying)
			{
				if (isLooping)
				{
					// Wraps the seek offset into the clip for loops; for example, 7.5 s into a 3 s
					// clip gives 1.5 s. A zero duration makes the result NaN.
					seekSeconds = seekSeconds % duration;
					Command.execute("audio_instance_set_offset", sound, seekSeconds);
				}
				else if (seekSeconds >= 0 && seekSeconds < duration)
				{
					Command.execute("audio_instance_set_offset", sound, seekSeconds);
				}
			}

			if (Canvas.IsSequencePlaying)
			{
				// if head has changed and sequence playing:
				if (Math.Abs(Head - mPreviousHead) > float.Epsilon)
				{
					if (m_track?.adapter<GMAudioTrackAdapter>()?.hasModifier<InvisibleModifier>() ?? false)
					{
						if (isSoundPlaying)
						{
							Command.execute("audio_instance_pause", sound);
						}
					}
					else if (isLooping)
					{
						if (!isSoundPlaying)
						{
							Command.execute("audio_instance_play", sound);
						}
					}
					else if (seekSeconds >= 0 && seekSeconds < duration)
					{
						if (!isSoundPlaying)
						{
							Command.execute("audio_instance_play", sound);
						}
					}
					else
					{
						if (isSoundPlaying)
						{					
							Command.execute("audio_instance_pause", sound);
						}
					}
				}
			}
			else
			{
				if (isSoundPlaying)
				{
					Command.execute("audio_instance_pause", sound);
				}
			}
		}

		protected override void RecordSequenceState(bool _autoCreateKeyframe)
		{
      		// Hands the recording on to SaveDeltas with the same auto-create flag.
      		SaveDeltas(_autoCreateKeyframe);
    		}

		/// <summary>
		/// Loads the texture and sets FixedScreenSize to its size plus the convex hull margin (0
		/// when there is none), times the DPI factor. For example, a 32 px width with a 4 px margin
		/// at a factor of 1.5 gives 54. A redraw is requested even when loading fails.
		/// </summary>
		protected void SetTexture(string _filename)
		{
			m_frame = Canvas.LoadTexture(_filename);
			if (m_frame != null)
				FixedScreenSize = new ipoint((m_frame.width + (Canvas?.ItemConvexHullMargin?.ToPixels(Canvas) ?? 0))
						* Canvas.DPIPixelToScreenConversion, (m_frame.height + (Canvas?.ItemConvexHullMargin?.ToPixels(Canvas) ?? 0))
						* Canvas.DPIPixelToScreenConversion);

			Canvas.RequireRenderEditor = true;
		}

		void OnSoundChanged(object sender, string property)
		{
			// Finds the instance whose resource is the sender by comparing object references. It
			// returns when no instance matches.
			var handle = m_mySounds.FirstOrDefault(snd => sender == Command.execute("audio_instance_get_resource", snd));
			if (handle == null)
				return;

			// Only these format-related property changes are forwarded to the instance; any other
			// property change is ignored.
			if (property == "compression"
				|| property == "channelFormat"
				|| property == "sampleRate"
				|| property == "bitDepth"
				|| property == "compressionQuality")
			{
				Command.execute("audio_instance_property_updated", handle, property);
			}
		}

		/// <summary>
		/// Does nothing for a null sound. It creates an instance on this emitter with the loop flag
		/// taken from m_value.Mode, syncs its offset, play state and volume, then stores it and
		/// starts watching the resource for changes.
		/// </summary>
		protected void LoadSound(GMSound _soundId)
		{
			if (_soundId == null)
				return;
			var s = Command.execute("audio_instance_create", _soundId, m_value.Mode == eSoundMode.LOOP, m_emitter.Handle);
			UpdateSound(s);
			SetVolume(s, _soundId.volume);
			// The list is created on the first load, and it is set back to null whenever
			// UpdateHead switches keyframes.
			if (m_mySounds == null)
				m_mySounds = new List<object>();
			m_mySounds.Add(s);
			_soundId.StartWatchingForChange(OnSoundChanged);
		}

		public override void Destroy()
		{
			// Unhooks the rewind handler and stops every instance before base cleanup; the
			// instance list itself is left as it is.
			Canvas.OnRewind.Remove(RewindOrWrapAround);
			if (m_mySounds != null)
				foreach (var s in m_mySounds)
					Command.execute("audio_instance_stop", s);
			base.Destroy();
		}

		private static void DisplayDeviceErrorDialog()
		{
			// The title and message are localisation keys. The static reference is cleared when
			// the dialog is destroyed.
			ms_deviceErrorDialog = MessageDialog.ShowWarning("SoundEditor_NoDeviceWarningTitle", "SoundEditor_NoDeviceWarning");
			if (ms_deviceErrorDialog != null)
				ms_deviceErrorDialog.OnDestroyed.DoEveryTime((GUIBase a) => { ms_deviceErrorDialog = null; });
		}

		protected SolbeTec.Resources.GMAudioEmitter m_emitter;
		protected Keyframe<AudioKeyframe> m_keyframe;
		/// <summary>
		/// The first AudioKeyframe of m_keyframe; it supplies the asset Id and the sound mode.
		/// </summary>
		protected AudioKeyframe m_value;
		protected readonly GMAudioTrack m_track;

		protected TextureRef m_frame;
		/// <summary>
		/// Opaque handles returned by audio_instance_create, which are passed back to every
		/// audio_instance_* command.
		/// </summary>
		private IList<object> m_mySounds;

		/// <summary>
		/// Starts at -1, so during the constructor's LoadSound, before any UpdateHead, a head
		/// change registers unless Head is also -1.
		/// </summary>
		protected float mPreviousHead = -1;

		protected static bool m_hasShownDeviceError = false;

		private static MessageDialog ms_deviceErrorDialog = null;
	}
}
