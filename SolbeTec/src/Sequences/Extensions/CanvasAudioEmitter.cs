/*
 * Represents one audio-track keyframe on a sequence canvas. It draws an emitter icon, owns a
 * GMAudioEmitter linked to the track's bus, and creates sound instances for the keyframe's sound
 * that follow the playhead. UpdateHead is the central path. When the keyframe changes it stops and
 * drops the old sounds and loads new ones. It then seeks and plays or pauses each sound in
 * UpdateSound, and pushes gain, pitch, falloff and position to the emitter. The rewind handler and
 * the per-tick process both re-enter UpdateHead through UpdateFromCanvas. Nested inspectable
 * classes expose sound settings and per-effect parameters, reading and writing head values by
 * parameter-track name and channel index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;

using SolbeTec.Resources;
using SolbeTec.Sequences;

using rect = SolbeTec.Core.Utils.rect;
using point = SolbeTec.Core.Utils.point;
using ipoint = SolbeTec.Core.Utils.ipoint;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions
{
	public class CanvasAudioEmitter : CanvasItem, IInvokableProcess
	{
		/// <summary>
		/// The order of steps matters. LoadSound reads m_value.Mode and m_emitter.Handle, so it
		/// must run after both are assigned. The rewind handler registered here is removed again in
		/// Destroy.
		/// </summary>
		public CanvasAudioEmitter(SequenceCanvas _canvas, GMAudioTrack _track, Keyframe<AudioKeyframe> _keyframe, GMSequence _sequence) : base( _canvas, _track, _keyframe, _sequence )
		{
			EnableGizmoRendering = true;

			_canvas.OnRewind.DoEveryTime( RewindOrWrapAround );

			m_track = _track;
			m_track.PropertyChanged += TrackPropertyChanged;

			UpdateInspectableEffects();

			m_keyframe = _keyframe;
			// m_value is the first AudioKeyframe held by the keyframe, or null when no keyframe
			// was given; most sound code checks m_value before using it.
			m_value    = m_keyframe?.First();

			m_emitter = new GMAudioEmitter( true );
			m_emitter.LinkToBus( m_track.Bus );

			// m_hasShownDeviceError is static. Only the first emitter built while no sound devices
			// exist raises the warning, and later emitters skip it.
			if ( !m_hasShownDeviceError && SolbeTec.Sound.SoundDeviceManager.GetAllDevices().Count <= 0 )
			{
				DisplayDeviceErrorDialog();
				m_hasShownDeviceError = true;
			}

			Init();
			// LoadSound returns early when there is no value or its Id is not a GMSound, so an
			// empty keyframe creates no sound instance.
			LoadSound( m_value?.Id as GMSound );
		}

		/// <summary>
		/// Virtual hook called from the constructor before the sound loads; overriding it lets a
		/// subclass pick a different icon through SetTexture.
		/// </summary>
		protected virtual void Init()
		{
			SetTexture( "Sequence/gizmo_emitter.png" );
		}

		/// <summary>
		/// Converts a head position in keys into a seek offset in seconds within this keyframe.
		/// Example with Key=10, head=13.5, Length=10 and a key duration of 100 ms: seekposition is
		/// 3.5, the floor of |3.5-10| is 6, so the result is 3.5*0.1 = 0.35 s. When the head lies
		/// within one key of the keyframe length, the result is 0. A head before Key clamps to 0.
		/// </summary>
		private float GetSeekSeconds( float head )
		{
			// time into the keyframe we want to seek to
			float seekposition = head - m_keyframe.Key;

			// sounds load at gametime, not during a canvas seek or playback, so to prevent start/end mismatch in timing on looping sounds
			// we don't seek to the start or end of a looping sound, eg. if length of sound is 5s, and keyframe is 10s
			// seeking to position 0 in seconds is not the same as 10s because all modular factors of 5 will also start at 0s
			if ( 0 == System.Math.Floor( Math.Abs( seekposition - m_keyframe.Length ) ) )
				return 0;

			// work out how many seconds between each key (frames per sec), then make seekpos relative to this
			float seekPosInSecs = seekposition * ( m_sequence.adapter<GMSequenceAdapter>().getKeyDurationInMilliseconds() * .001f );

			// if we go negative that means we should probably be stopped, but never mind
			if ( seekPosInSecs < 0 )
				seekPosInSecs = 0;

			return seekPosInSecs;
		}

		/// <summary>
		/// Only a change to this track's "tracks" property, meaning its child tracks, triggers a
		/// rebuild; all other property notifications are ignored.
		/// </summary>
		private void TrackPropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			if ( sender != m_track || e.PropertyName != "tracks" )
				return;

			UpdateInspectableEffects();
		}

		/// <summary>
		/// Walks the child tracks in order and builds an inspectable for each GMAudioEffectTrack
		/// whose effect type is mapped. It then replaces InspectableEffects with a fresh list
		/// rather than editing the old one in place.
		/// </summary>
		private void UpdateInspectableEffects()
		{
			List<BaseAudioEffectInspectable> inspectableEffects = new List<BaseAudioEffectInspectable>();
			foreach ( GMBaseTrack track in m_track?.tracks )
			{
				if ( track is GMAudioEffectTrack gmat )
				{
					var inspectable = InspectableFromEffect( gmat.Effect );
					if ( inspectable != null )
						inspectableEffects.Add( inspectable );
				}
			}
			InspectableEffects = inspectableEffects;
		}

		/// <summary>
		/// Several effect types share one inspectable layout. High- and low-pass use
		/// FilterInspectable, gain and volume use GainInspectable, and shelf and peaking use
		/// EQFilterInspectable. Unmapped types return null, and the caller skips them.
		/// </summary>
		private BaseAudioEffectInspectable InspectableFromEffect( IHasAudioParam ihap )
		{
			switch ( ihap.Type )
			{
				case Resources.YYAL.Enums.eAudioEffectType.eBitCrusherFx: return new BitcrusherInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eDelayFx: return new DelayInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eGainFx: return new GainInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eHighPassFx: return new FilterInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eLowPassFx: return new FilterInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eVolumeFx: return new GainInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eReverbFx: return new Reverb1Inspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eTremoloFx: return new TremoloInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eCompressorFx: return new CompressorInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eLowShelfFx: return new EQFilterInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.eHighShelfFx: return new EQFilterInspectable( this, ihap );
				case Resources.YYAL.Enums.eAudioEffectType.ePeakingFx: return new EQFilterInspectable( this, ihap );
				default: return null;
			}
		}

		/// <summary>
		/// Reads the track adapter's default resource. Writes are dropped while the item is Locked
		/// or when the track has no GMAudioTrackAdapter.
		/// </summary>
		protected GMSound SoundResourceId
		{
			get => ( m_track?.adapter<GMAudioTrackAdapter>()?.getDefaultResource() ) as GMSound;
			set
			{
				if ( Locked ) return;

				var adp = m_track?.adapter<GMAudioTrackAdapter>();
				if ( adp == null ) return;

				adp.ChangeResource( value );
			}
		}

		/// <summary>
		/// These baselines are reset in BeforeEvaluateTrack. mVolume and mPitch are recomputed in
		/// QueryUnhandledParameter for the Gain and Pitch builtin tracks.
		/// </summary>
		protected float mVolume = 1;
		protected float mPitch = 1;
		protected float mFalloffRef = 100;
		protected float mFalloffMax = 10000;
		protected float mFalloffFac = 1;
		/// <summary>
		/// Holds the head from the previous UpdateHead call. It starts at -1, so the first real
		/// head always counts as a move in UpdateSound.
		/// </summary>
		protected float mPreviousHead = -1;

		/// <summary>
		/// Reads and writes the "gain" parameter track at the current head, channel 0. The last
		/// argument is the value used when the track supplies none.
		/// </summary>
		protected float Gain
		{
			get => GetHeadParameterValueF( "gain", 0, 1 );
			set => ApplyHeadParameterValue( value, "gain", 0, 1f );
		}

		protected float Pitch
		{
			get => GetHeadParameterValueF( "pitch", 0, 1 );
			set => ApplyHeadParameterValue( value, "pitch", 0, 1f );
		}

		/// <summary>
		/// The three falloff settings share the "falloff" track: channel 0 is the reference
		/// distance (default 100), 1 the maximum distance (default 10000), and 2 the factor
		/// (default 1).
		/// </summary>
		protected float FalloffRef
		{
			get => GetHeadParameterValueF( "falloff", 0, 100 );
			set => ApplyHeadParameterValue( value, "falloff", 0, 100f );
		}

		protected float FalloffMax
		{
			get => GetHeadParameterValueF( "falloff", 1, 10000 );
			set => ApplyHeadParameterValue( value, "falloff", 1, 10000f );
		}

		protected float FalloffFac
		{
			get => GetHeadParameterValueF( "falloff", 2, 1 );
			set => ApplyHeadParameterValue( value, "falloff", 2, 1f );
		}

		/// <summary>
		/// Fallback source for SoundMode when this item has no value of its own: the first entry of
		/// the track's first keyframe, or null when the track has none.
		/// </summary>
		private AudioKeyframe GetFirstKeyFrame()
		{
			var frames = m_track?.keyframes?.GetKeyframes();
			if ( frames != null && frames.Count > 0 )
			{
				return frames[ 0 ].First() as AudioKeyframe;
			}

			return null;
		}

		/// <summary>
		/// With no value and no keyframes, Single is reported and writes are ignored. A write that
		/// matches the current mode also does nothing.
		/// </summary>
		protected eSoundMode SoundMode
		{
			get => ( m_value ?? GetFirstKeyFrame() )?.Mode ?? eSoundMode.Single;
			set
			{
				var myVal = m_value ?? GetFirstKeyFrame();
				if ( myVal != null && myVal.Mode != value )
				{
					myVal.Mode = value;
					m_track.keyframes = m_track.keyframes; // trigger a ChangeTrackEventAction to fire

					if ( m_mySounds != null )
					{
						// Already-loaded sounds get their loop flag updated in place, so a mode
						// change takes effect without reloading them.
						foreach ( var sound in m_mySounds )
							sound.Loop = ( value == eSoundMode.Loop );
					}
				}
			}
		}

		/// <summary>
		/// Rebuilt by UpdateInspectableEffects whenever child tracks change;
		/// CSoundInspectable.AudioEffects hands this list to the inspector.
		/// </summary>
		protected List<BaseAudioEffectInspectable> InspectableEffects = new List<BaseAudioEffectInspectable>();

		/// <summary>
		/// Created lazily on the first request and cached in m_inspectableItem, so later calls
		/// return the same wrapper.
		/// </summary>
		public override IInspectable InspectableObject
		{
			get
			{
				if ( m_inspectableItem == null )
				{
					m_inspectableItem = new CSoundInspectable( this );
				}

				return m_inspectableItem;
			}
		}

		/// <summary>
		/// Base for per-effect inspector pages. Each property maps to one index into the effect's
		/// parameter array, and index 0 is the bypass flag for every effect. TrackName names the
		/// parameter track on the emitter, and it doubles as the Identifier.
		/// </summary>
		public class BaseAudioEffectInspectable : IInspectorArrayListElementName, IInspectorIdentifierName
		{
			// member data
			CanvasAudioEmitter Emitter;
			/// <summary>
			/// Taken from the effect at construction; it supplies default values for reads and
			/// templates for writes.
			/// </summary>
			Resources.YYAL.Data.AudioEffectParameter[] Parameters;
			private readonly string TrackName;
			public string DisplayName { get; private set; }
			public string Identifier => TrackName;

			// inspectables
			const int m_bypassIdx = 0;
			[Inspectable( "Track_AudioEffectBypass", Order = m_bypassIdx )]
			public bool Bypass { get => Get<bool>( m_bypassIdx ); set => Set( m_bypassIdx, value ); }

			protected BaseAudioEffectInspectable( CanvasAudioEmitter emitter, IHasAudioParam ihap )
			{
				Emitter = emitter;
				Parameters = ihap.Parameters;
				TrackName = GMAudioEffect.TrackNameFromType( ihap.Type );
				DisplayName = ihap.GetDisplayName();
			}

			/// <summary>
			/// Reads the head value for this effect's track at the given index, defaulting to the
			/// parameter's DefaultValue, then converts the float. For example, 7.6 becomes 8 as an
			/// int, and any nonzero value becomes true as a bool.
			/// </summary>
			protected T Get<T>( int index ) => (T)Convert.ChangeType( Emitter.GetHeadParameterValueF( TrackName, index, (float)Parameters[ index ].DefaultValue ), typeof( T ) );
			/// <summary>
			/// Copies the parameter descriptor before setting the value, so the stored Parameters
			/// entry keeps its default. The whole copy is then applied at the head.
			/// </summary>
			protected void Set( int index, object value )
			{
				var newParam = new Resources.YYAL.Data.AudioEffectParameter( Parameters[ index ] );
				newParam.SetValue( value );
				Emitter.ApplyHeadParameterValue( newParam, TrackName, index );
			}
		}
		
		/// <summary>
		/// Used for both gain and volume effects, which keep their level at parameter index 1.
		/// </summary>
		[InspectableClass]
		protected class GainInspectable : BaseAudioEffectInspectable
		{
			const int m_gainIdx = 1;

			[InspectableRange( LocalisedName = "Track_GainFxGain", MinRange = 0, CustomLayout = InspectorLayout.SINGLE, Order = m_gainIdx )]
			public float Gain { get => Get<float>( m_gainIdx ); set => Set( m_gainIdx, value ); }

			public GainInspectable( CanvasAudioEmitter emitter, IHasAudioParam ihap ) : base( emitter, ihap )
			{
			}
		}

		/// <summary>
		/// The index constants follow the effect's parameter order and also serve as the inspector
		/// Order, so rows appear in parameter order after Bypass.
		/// </summary>
		[InspectableClass]
		protected class BitcrusherInspectable : BaseAudioEffectInspectable
		{
			const int m_gainIdx = 1;
			const int m_factorIdx = 2;
			const int m_resolutionIdx = 3;
			const int m_mixIdx = 4;

			[InspectableRange( LocalisedName = "Track_BitcrusherFxGain", MinRange = 0, CustomLayout = InspectorLayout.SINGLE, Order = m_gainIdx )]
			public float Gain { get => Get<float>( m_gainIdx ); set => Set( m_gainIdx, value ); }
			[InspectableRange( LocalisedName = "Track_BitcrusherFxFactor", MinRange = 0, MaxRange = 100, DataType = eInspectorRangeType.Integer, CustomLayout = InspectorLayout.RANGE_INT, Order = m_factorIdx )]
			public int Factor { get => Get<int>( m_factorIdx ); set => Set( m_factorIdx, value ); }
			[InspectableRange( LocalisedName = "Track_BitcrusherFxResolution", MinRange = 2, MaxRange = 16, DataType = eInspectorRangeType.Integer, CustomLayout = InspectorLayout.RANGE_INT, Order = m_resolutionIdx )]
			public int Resolution { get => Get<int>( m_resolutionIdx ); set => Set( m_resolutionIdx, value ); }
			[InspectableRange( LocalisedName = "Track_BitcrusherFxMix", MinRange = 0, MaxRange = 1, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_mixIdx )]
			public float Mix { get => Get<float>( m_mixIdx ); set => Set( m_mixIdx, value ); }

			public BitcrusherInspectable( CanvasAudioEmitter emitter, IHasAudioParam ihap ) : base( emitter, ihap )
			{
			}
		}

		/// <summary>
		/// Time, feedback and mix sit at parameter indices 1 to 3 of the delay effect.
		/// </summary>
		[InspectableClass]
		protected class DelayInspectable : BaseAudioEffectInspectable
		{
			const int m_timeIdx = 1;
			const int m_feedbackIdx = 2;
			const int m_mixIdx = 3;

			[InspectableRange( LocalisedName = "Track_DelayFxTime", MinRange = 0, MaxRange = 5, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_timeIdx )]
			public float Time { get => Get<float>( m_timeIdx ); set => Set( m_timeIdx, value ); }
			[InspectableRange( LocalisedName = "Track_DelayFxFeedback", MinRange = 0, MaxRange = 1, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_feedbackIdx )]
			public float Feedback { get => Get<float>( m_feedbackIdx ); set => Set( m_feedbackIdx, value ); }
			[InspectableRange( LocalisedName = "Track_DelayFxMix", MinRange = 0, MaxRange = 1, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_mixIdx )]
			public float Mix { get => Get<float>( m_mixIdx ); set => Set( m_mixIdx, value ); }

			public DelayInspectable( CanvasAudioEmitter emitter, IHasAudioParam ihap ) : base( emitter, ihap )
			{
			}
		}

		/// <summary>
		/// Shared by high- and low-pass effects; frequency and Q are at indices 1 and 2.
		/// </summary>
		[InspectableClass]
		protected class FilterInspectable : BaseAudioEffectInspectable
		{
			const int m_frequencyIdx = 1;
			const int m_qIdx = 2;

			[InspectableRange( LocalisedName = "Track_FilterFxFrequency", MinRange = 10, MaxRange = 20000, DataType = eInspectorRangeType.Integer, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_frequencyIdx )]
			public float Frequency { get => Get<float>( m_frequencyIdx ); set => Set( m_frequencyIdx, value ); }
			[InspectableRange( LocalisedName = "Track_FilterFxQ", MinRange = 1, MaxRange = 100, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_qIdx )]
			public float Q { get => Get<float>( m_qIdx ); set => Set( m_qIdx, value ); }

			public FilterInspectable( CanvasAudioEmitter emitter, IHasAudioParam ihap ) : base( emitter, ihap )
			{
			}
		}

		/// <summary>
		/// Inherits Frequency and Q at indices 1 and 2 from FilterInspectable and adds Gain at
		/// index 3, for the shelf and peaking effects.
		/// </summary>
		[InspectableClass]
		protected class EQFilterInspectable : FilterInspectable
		{
			const int m_gainIdx = 3;
			[InspectableRange( LocalisedName = "Track_EqFilterFxGain", MinRange = 0.000001f, CustomLayout = InspectorLayout.SINGLE, Order = m_gainIdx )]
			public float Gain { get => Get<float>( m_gainIdx ); set => Set( m_gainIdx, value ); }

			public EQFilterInspectable( CanvasAudioEmitter emitter, IHasAudioParam ihap ) : base( emitter, ihap )
			{
			}
		}

		/// <summary>
		/// Size, damping and mix map to reverb parameter indices 1 to 3.
		/// </summary>
		[InspectableClass]
		protected class Reverb1Inspectable : BaseAudioEffectInspectable
		{
			const int m_sizeIdx = 1;
			const int m_dampIdx = 2;
			const int m_mixIdx = 3;

			[InspectableRange( LocalisedName = "Track_Reverb1FxSize", MinRange = 0, MaxRange = 1, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_sizeIdx )]
			public float Size { get => Get<float>( m_sizeIdx ); set => Set( m_sizeIdx, value ); }
			[InspectableRange( LocalisedName = "Track_Reverb1FxDamp", MinRange = 0, MaxRange = 1, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_dampIdx )]
			public float Damp { get => Get<float>( m_dampIdx ); set => Set( m_dampIdx, value ); }
			[InspectableRange( LocalisedName = "Track_Reverb1FxMix", MinRange = 0, MaxRange = 1, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_mixIdx )]
			public float Mix { get => Get<float>( m_mixIdx ); set => Set( m_mixIdx, value ); }

			public Reverb1Inspectable( CanvasAudioEmitter emitter, IHasAudioParam ihap ) : base( emitter, ihap )
			{
			}
		}

		/// <summary>
		/// Shape is read as an Int32 and cast to eLFOShape; writes pass the enum value to the
		/// parameter's SetValue.
		/// </summary>
		[InspectableClass]
		protected class TremoloInspectable : BaseAudioEffectInspectable
		{
			const int m_rateIdx = 1;
			const int m_intensityIdx = 2;
			const int m_offsetIdx = 3;
			const int m_shapeIdx = 4;

			[InspectableRange( LocalisedName = "Track_TremoloFxRate", MinRange = 0, MaxRange = 20, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_rateIdx )]
			public float Rate { get => Get<float>( m_rateIdx ); set => Set( m_rateIdx, value ); }
			[InspectableRange( LocalisedName = "Track_TremoloFxIntensity", MinRange = 0, MaxRange = 1, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_intensityIdx )]
			public float Intensity { get => Get<float>( m_intensityIdx ); set => Set( m_intensityIdx, value ); }
			[InspectableRange( LocalisedName = "Track_TremoloFxOffset", MinRange = 0, MaxRange = 1, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_offsetIdx )]
			public float Offset { get => Get<float>( m_offsetIdx ); set => Set( m_offsetIdx, value ); }
			[Inspectable( "Track_TremoloFxShape", Order = m_shapeIdx )]
			public Resources.YYAL.Enums.eLFOShape Shape { get => (Resources.YYAL.Enums.eLFOShape)Get<Int32>( m_shapeIdx ); set => Set( m_shapeIdx, value ); }

			public TremoloInspectable( CanvasAudioEmitter emitter, IHasAudioParam ihap ) : base( emitter, ihap )
			{
			}
		}

		/// <summary>
		/// The compressor uses six parameters after bypass, from input gain at index 1 to output
		/// gain at index 6.
		/// </summary>
		[InspectableClass]
		protected class CompressorInspectable : BaseAudioEffectInspectable
		{
			const int m_inGainIdx = 1;
			const int m_thresholdIdx = 2;
			const int m_ratioIdx = 3;
			const int m_attackIdx = 4;
			const int m_releaseIdx = 5;
			const int m_outGainIdx = 6;

			[InspectableRange( LocalisedName = "Track_CompressorFxInGain", MinRange = 0, CustomLayout = InspectorLayout.SINGLE, Order = m_inGainIdx )]
			public float InGain { get => Get<float>( m_inGainIdx ); set => Set( m_inGainIdx, value ); }
			[InspectableRange( LocalisedName = "Track_CompressorFxThreshold", MinRange = 0.001f, MaxRange = 1f, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_thresholdIdx )]
			public float Threshold { get => Get<float>( m_thresholdIdx ); set => Set( m_thresholdIdx, value ); }
			[InspectableRange( LocalisedName = "Track_CompressorFxRatio", MinRange = 0, CustomLayout = InspectorLayout.SINGLE, Order = m_ratioIdx )]
			public float Ratio { get => Get<float>( m_ratioIdx ); set => Set( m_ratioIdx, value ); }
			[InspectableRange( LocalisedName = "Track_CompressorFxAttack", MinRange = 0.001f, MaxRange = 0.1f, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_attackIdx )]
			public float Attack { get => Get<float>( m_attackIdx ); set => Set( m_attackIdx, value ); }
			[InspectableRange( LocalisedName = "Track_CompressorFxRelease", MinRange = 0.01f, MaxRange = 1f, CustomLayout = InspectorLayout.RANGE_FLOAT, Order = m_releaseIdx )]
			public float Release { get => Get<float>( m_releaseIdx ); set => Set( m_releaseIdx, value ); }
			[InspectableRange( LocalisedName = "Track_CompressorFxOutGain", MinRange = 0, CustomLayout = InspectorLayout.SINGLE, Order = m_outGainIdx )]
			public float OutGain { get => Get<float>( m_outGainIdx ); set => Set( m_outGainIdx, value ); }

			public CompressorInspectable( CanvasAudioEmitter emitter, IHasAudioParam ihap ) : base( emitter, ihap )
			{
			}
		}

		/// <summary>
		/// Inspector extension registered for CSoundInspectable that adds the align-icons panel to
		/// the transform category.
		/// </summary>
		public class CanvasSoundInspectorExt : CanvasItem.CanvasBaseItemInspectorExt
		{
			public override Type SupportedType => typeof( CSoundInspectable );

			public override IEnumerable<InspectableAttribute> ExtraAttributes => new InspectableAttribute[]
			{
				new InspectableAttribute( "Inspector_AlignIcons" )
				{
					CustomLayout = InspectorLayout.ALIGN_ICON_PANEL,
					Category = "Inspector_Category_Transform",
					Order = 5,
					AutoExpand = true,
				}
			};
		}

		/// <summary>
		/// Forwards each inspector property to the owning emitter. InspectorModifiesTrack names the
		/// parameter track that an edit writes to.
		/// </summary>
		protected class CSoundInspectable : CanvasItem.CBaseItemInspectable
		{
			public CSoundInspectable( CanvasItem _item ) : base( _item )
			{
			}

			private CanvasAudioEmitter Item => m_item as CanvasAudioEmitter;

			public override string GetTypeName( bool _plural )
			{
				return _plural ? "SeqAudioTrack_Plural" : "SeqAudioTrack_Singular";
			}

			[InspectorModifiesTrack( "rotation" )]
			[Inspectable( "Track_Rotation", CustomLayout = InspectorLayout.ROTATION_GADGET, Order = 70, Category = Inspector.Inspector.CATEGORY_TRANSFORM )]
			public float Rotation
			{
				get => Item.Rotation;
				set => Item.Rotation = value;
			}

			[InspectableAssetRef( typeof( GMSound ), "Inspector_AssetRefFW", Order = 2, Sticky = true, HasDefault = false )]
			public GMSound SoundResourceId
			{
				get => Item.SoundResourceId;
				set => Item.SoundResourceId = value;
			}

			[InspectorModifiesTrack( "gain" )]
			[InspectableRange( CustomLayout = InspectorLayout.ALIGN_SLIDER_FLOAT, MinRange = 0, MaxRange = 100, LocalisedName = "Track_Gain", Category = Inspector.Inspector.CATEGORY_SOUND_INFO, AutoExpand = true, Order = 100 )]
			public float Gain
			{
				// Shown as a percentage. An inspector value of 50 stores a gain of 0.5, and a
				// stored 0.5 reads back as 50, so the 0–100 slider covers gain 0–1.
				get => Item.Gain * 100;
				set => Item.Gain = value * .01f;
			}

			[InspectorModifiesTrack( "pitch" )]
			[InspectableRange( CustomLayout = InspectorLayout.ALIGN_SLIDER_FLOAT, LocalisedName = "Track_Pitch", MinRange = 0, MaxRange = 1000, Category = Inspector.Inspector.CATEGORY_SOUND_INFO, Order = 110 )]
			public float Pitch
			{
				// Also a percentage: the 0–1000 slider maps to a pitch of 0–10.
				get => Item.Pitch * 100;
				set => Item.Pitch = value * .01f;
			}

			[InspectorModifiesTrack( "falloff" )]
			[InspectableRange( CustomLayout = InspectorLayout.SINGLE, LocalisedName = "Track_FalloffRef", MinRange = 0, Category = Inspector.Inspector.CATEGORY_SOUND_INFO, Order = 120 )]
			public float FalloffRef
			{
				get => Item.FalloffRef;
				set => Item.FalloffRef = value;
			}

			[InspectorModifiesTrack( "falloff" )]
			[InspectableRange( CustomLayout = InspectorLayout.SINGLE, LocalisedName = "Track_FalloffMax", MinRange = 0, Category = Inspector.Inspector.CATEGORY_SOUND_INFO, Order = 121 )]
			public float FalloffMax
			{
				get => Item.FalloffMax;
				set => Item.FalloffMax = value;
			}

			[InspectorModifiesTrack( "falloff" )]
			[InspectableRange( CustomLayout = InspectorLayout.SINGLE, LocalisedName = "Track_FalloffFac", MinRange = 0, StepIncrement = 0.1f, Category = Inspector.Inspector.CATEGORY_SOUND_INFO, Order = 122 )]
			public float FalloffFac
			{
				get => Item.FalloffFac;
				set => Item.FalloffFac = value;
			}

			[Inspectable( "Track_SoundMode", Category = Inspector.Inspector.CATEGORY_SOUND_INFO, Order = 130 )]
			public eSoundMode SoundMode
			{
				get => Item.SoundMode;
				set => Item.SoundMode = value;
			}

			[Inspectable( "Track_AudioEffects", ElementName = "ElementName_AudioBusSlot" )]
			public List<BaseAudioEffectInspectable> AudioEffects => (List<BaseAudioEffectInspectable>)Item.InspectableEffects;
		}

		/// <summary>
		/// Centres the icon in the content area at its texture size times the DPI conversion;
		/// nothing is drawn before a texture has loaded.
		/// </summary>
		public override void RenderThumbnail( TimeSpan _deltatime, rect _contentarea )
		{
			if ( m_frame == null )
				return;

			point centre = _contentarea.Centre();
			rect dest = new rect( centre.x, centre.y, m_frame.width * GUILayout.DPIPixelToScreenConversion, m_frame.height * GUILayout.DPIPixelToScreenConversion, true );
			dest.x -= dest.w * 0.5f;
			dest.y -= dest.h * 0.5f;
			Scene.DrawTexturedQuadRegion( m_frame, dest, new rect( 0, 0, m_frame.width, m_frame.height, false ) );
		}

		/// <summary>
		/// Only the centre is multiplied by ClipScale while the size is not, so the icon keeps a
		/// fixed on-screen size at any zoom. Drawing is skipped unless ForceEnableGizmo is set or
		/// gizmo 2 is enabled in SequenceExtensionManager.
		/// </summary>
		protected override void RenderLocalGizmos( TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea )
		{
			if ( m_frame == null )
				return;

			if ( !ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled( 2 ) )
				return;

			point centre = _contentarea.Centre();
			rect dest = new rect( centre.x * _canvasLayout.ClipScale, centre.y * _canvasLayout.ClipScale, m_frame.width * GUILayout.DPIPixelToScreenConversion, m_frame.height * GUILayout.DPIPixelToScreenConversion, true );
			dest.x -= dest.w * 0.5f;
			dest.y -= dest.h * 0.5f;
			Scene.DrawTexturedQuadRegion( m_frame, dest, new rect( 0, 0, m_frame.width, m_frame.height, false ) );
		}

		/// <summary>
		/// Returns null when this item has no keyframe value.
		/// </summary>
		public override ResourceBase GetResourceId()
		{
			return m_value == null ? null : m_value.GetResource();
		}

		/// <summary>
		/// Main sync point for the playhead. The previous Head is captured before base.UpdateHead
		/// changes it, so UpdateSound can tell whether the head moved. m_ignoreUpdate skips the
		/// whole update, including the emitter settings.
		/// </summary>
		public override void UpdateHead( float _headPosition, IKeyframe _keyframe )
		{
			if ( m_ignoreUpdate )
				return;

			mPreviousHead = Head;
			base.UpdateHead( _headPosition, _keyframe );

			// A different keyframe means a different sound. The old instances are stopped and
			// released before the new keyframe's sound loads.
			if ( _keyframe != m_keyframe )
			{
				m_keyframe = (Keyframe<AudioKeyframe>)_keyframe;
				m_value    = m_keyframe?.First();

				if ( m_mySounds != null )
				{
					foreach ( var sound in m_mySounds )
						sound.Stop();

					m_mySounds = null;
				}

				LoadSound( m_value?.Id as GMSound );
			}

			if ( m_mySounds != null )
			{
				float soundVolume = 0f;
				// Without a value the volume stays 0; otherwise it comes from the sound asset's
				// volume setting.
				if ( m_value != null )
				{
					soundVolume = ( m_value?.Id as GMSound ).volume;
				}

				foreach ( var sound in m_mySounds )
				{
					UpdateSound( sound );
					// note the volume is zero if using buses, because buses provide master volume
					SetVolume( sound, soundVolume );
				}
			}

			// Head is assigned again after the sounds are updated, so it ends on the requested
			// position whatever base.UpdateHead stored.
			Head = _headPosition;

			// Emitter parameters are pushed on every update, even when no sounds are loaded.
			m_emitter.SetGain( Gain );
			m_emitter.SetPosition( PositionX, PositionY, 0 );
			m_emitter.SetPitch( Pitch );
			m_emitter.SetFalloff( FalloffRef, FalloffMax, FalloffFac );
		}

		/// <summary>
		/// Applies gain at two levels: the canvas master volume on the instance, which feeds the
		/// emitter, and the given volume on the sound asset.
		/// </summary>
		private void SetVolume( SolbeTec.Sound.SoundInstance _sound, float _volume )
		{
			_sound.Gain = Canvas.MasterVolume; // this ends up as an emitter volume
			SolbeTec.Sound.SoundAsset.SetGain( _sound.AssetHandle, _volume ); // this is sound instance volume
		}

		/// <summary>
		/// Restores default baselines before each evaluation, so a parameter track absent from this
		/// pass does not keep its previous value.
		/// </summary>
		protected override void BeforeEvaluateTrack()
		{
			base.BeforeEvaluateTrack();

			mVolume = 1;
			mPitch = 1;
			mFalloffRef = 100;
			mFalloffMax = 10000;
			mFalloffFac = 1;
		}

		/// <summary>
		/// For the Gain and Pitch builtin tracks, the value is inherited through the canvas with
		/// FloatMultiply starting from 1, and the pending edit delta is then applied. Other builtin
		/// tracks are ignored.
		/// </summary>
		protected override void QueryUnhandledParameter( eBuiltinTrack _int, GMBaseTrack _parameter, float _head, float _length )
		{
			switch ( _int )
			{
				case eBuiltinTrack.Gain:
					mVolume = SequenceHelper.GetInheritedParameter( Canvas, Track, _parameter.name, 0, _head, _length, CommonJoinOps.FloatMultiply, 1f );
					ApplyParameterDeltaChangeF( _parameter.name, 0, ref mVolume );
					break;

				case eBuiltinTrack.Pitch:
					mPitch = SequenceHelper.GetInheritedParameter( Canvas, Track, _parameter.name, 0, _head, _length, CommonJoinOps.FloatMultiply, 1f );
					ApplyParameterDeltaChangeF( _parameter.name, 0, ref mPitch );
					break;
			}
		}

		/// <summary>
		/// Registered on the canvas OnRewind event. Each loaded sound is stopped and the item
		/// re-synced from the canvas head; the re-sync runs once per sound.
		/// </summary>
		private void RewindOrWrapAround()
		{
			if ( m_mySounds != null )
			{
				foreach ( var sound in m_mySounds )
				{
					sound.Stop();
					UpdateFromCanvas();
				}
			}
		}

		/// <summary>
		/// Looks up the keyframe under the current sequence head on this track; when the head is
		/// outside every keyframe, nothing is updated.
		/// </summary>
		private void UpdateFromCanvas()
		{
			var head = Canvas.Sequence.headPosition;

			var kf = ( Track as GMAudioTrack ).keyframes.GetThisOrNull( head );
			if ( kf != null )
			{
				UpdateHead( head, kf );
			}
		}

		/// <summary>
		/// Per-tick entry for IInvokableProcess; it does nothing until at least one sound has been
		/// loaded.
		/// </summary>
		public void UpdateInvokableProcess()
		{
			if ( m_mySounds == null ) return;
			UpdateFromCanvas();
		}

		/// <summary>
		/// Seeks only when the sound is not playing. A looping sound wraps the position, for
		/// example 7 s into a 5 s sound gives offset 2 s. A one-shot seeks only inside [0,
		/// Duration).
		/// </summary>
		private void UpdateSound( SolbeTec.Sound.SoundInstance sound )
		{
			var position = GetSeekSeconds( Head );
			bool loop = m_value.Mode == eSoundMode.Loop;

			if ( sound.State != SolbeTec.Sound.SoundInstance.SoundState.Playing )
			{
				if ( loop )
				{
					position %= sound.Duration;
					sound.Offset = position;
				}
				else
				{
					if ( position >= 0 && position < sound.Duration )
						sound.Offset = position;
				}
			}

			if ( Canvas.IsSequencePlaying )
			{
				// if headpos isn't different don't play or pause ( eg. during tween )

				if ( Math.Abs( Head - mPreviousHead ) > float.Epsilon )
				{
					// An invisible track pauses its sound instead of playing it.
					if ( m_track?.adapter<GMAudioTrackAdapter>()?.hasModifier<InvisibleModifier>() == true )
					{
						if ( sound.State == SolbeTec.Sound.SoundInstance.SoundState.Playing )
							sound.Pause();
					}
					else
					{
						if ( loop )
						{
							if ( sound.State != SolbeTec.Sound.SoundInstance.SoundState.Playing )
								sound.Play();
						}
						else
						{
							// A one-shot plays only while the head lies inside the sound and
							// pauses once the head passes its end or comes before its start.
							if ( position >= 0 && position < sound.Duration )
							{
								if ( sound.State != SolbeTec.Sound.SoundInstance.SoundState.Playing )
									sound.Play();
							}
							else
							{
								if ( sound.State == SolbeTec.Sound.SoundInstance.SoundState.Playing )
									sound.Pause();
							}
						}
					}
				}
			}
			else
			{
				// Whenever the sequence is not playing, any playing sound is paused, which keeps
				// scrubbing silent.
				if ( sound.State == SolbeTec.Sound.SoundInstance.SoundState.Playing )
					sound.Pause();
			}
		}

		/// <summary>
		/// State recording for this item is just saving its parameter deltas, creating a keyframe
		/// when requested.
		/// </summary>
		protected override void RecordSequenceState( bool _autoCreateKeyframe )
		{
			SaveDeltas( _autoCreateKeyframe );
		}

		/// <summary>
		/// The fixed screen size is the texture size plus the canvas hull margin, then DPI-scaled.
		/// For example, a 32 px frame with margin 4 at conversion 2 gives 72. A failed load leaves
		/// the size unchanged, but the editor still redraws.
		/// </summary>
		protected void SetTexture( string _filename )
		{
			m_frame = Canvas.LoadTexture( _filename );
			if ( m_frame != null )
				FixedScreenSize = new ipoint( ( m_frame.width + ( Canvas?.ItemConvexHullMargin?.value ?? 0 ) ) * GUILayout.DPIPixelToScreenConversion, ( m_frame.height + ( Canvas?.ItemConvexHullMargin?.value ?? 0 ) ) * GUILayout.DPIPixelToScreenConversion );

			Canvas.RequireRenderEditor = true;
		}

		/// <summary>
		/// Needs m_value and m_emitter already set, since it reads the loop mode and routes the
		/// sound through the emitter handle. The new instance is seeked and its volume set before
		/// it joins m_mySounds.
		/// </summary>
		protected void LoadSound( GMSound _soundId )
		{
			if ( _soundId == null )
				return;

			var path = _soundId.adapter<GMSoundAdapter>().GetSoundPath();

			var sound = new SolbeTec.Sound.SoundInstance( new Sound.PlaybackConfiguration()
			{
				path = path,
				loop = m_value.Mode == eSoundMode.Loop,
				emitterHandle = m_emitter.Handle,
			} );
			UpdateSound( sound );
			SetVolume( sound, _soundId.volume );

			if ( m_mySounds == null )
				m_mySounds = new List<SolbeTec.Sound.SoundInstance>();

			m_mySounds.Add( sound );
		}

		/// <summary>
		/// Unregisters the rewind handler and stops every sound before base teardown, so no
		/// instance keeps playing after the item is gone.
		/// </summary>
		public override void Destroy()
		{
			Canvas.OnRewind.Remove( RewindOrWrapAround );
			if ( m_mySounds != null )
			{
				foreach ( var sound in m_mySounds )
					sound.Stop();
			}

			base.Destroy();
		}

		/// <summary>
		/// Null means no sound has been loaded yet, or the last set was released on a keyframe
		/// change; every user checks for null first.
		/// </summary>
		IList<SolbeTec.Sound.SoundInstance> m_mySounds;

		protected TextureRef m_frame;
		protected GMAudioEmitter m_emitter;

		protected Keyframe<AudioKeyframe> m_keyframe;
		protected AudioKeyframe m_value;
		protected readonly GMAudioTrack m_track;

		/// <summary>
		/// Shared by all instances so the no-device warning appears once per process.
		/// </summary>
		protected static bool m_hasShownDeviceError = false;

		/// <summary>
		/// Holds the open warning dialog and is cleared from the dialog's OnDestroyed callback once
		/// it closes.
		/// </summary>
		private static MessageDialog ms_deviceErrorDialog = null;
		private static void DisplayDeviceErrorDialog()
		{
			ms_deviceErrorDialog = MessageDialog.ShowWarning( "SoundEditor_NoDeviceWarningTitle", "SoundEditor_NoDeviceWarning" );
			if ( ms_deviceErrorDialog != null )
			{
				var onDestroyedWeakEventLazy = ms_deviceErrorDialog.OnDestroyed;
				onDestroyedWeakEventLazy.DoEveryTime( ( GUIBase base_ ) =>
				{
					ms_deviceErrorDialog = null;
				} );
			}
		}
	}
}
