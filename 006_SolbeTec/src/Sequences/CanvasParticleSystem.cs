/*
 * Draws a particle track on the sequence canvas by keeping a renderer instance for the particle
 * system asset named by the track's first keyframe. The constructor hooks canvas rewinds, computes
 * bounds and loads the icon. UpdateHead runs each time the playhead moves: it swaps the asset when
 * needed and resets or advances the particles. RenderItem draws the particles, plus an icon while
 * playback is stopped. Watched asset edits recompute the bounds, and Destroy undoes the
 * constructor's hooks.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Sequences
{
	public class CanvasParticleSystem : CanvasItem, STraitBoundingBox
	{
		#region Icon rendering

		/// <summary>
		/// Resolved through the GUI style path in the constructor, and drawn as a 16x16 icon only
		/// while the sequence is stopped.
		/// </summary>
		private const String kIconImage = "particle_instance_icon.png";

		#endregion // Icon rendering

		#region Inspectables

		/// <summary>
		/// Inspector wrapper that forwards the resource and colour properties to the wrapped canvas
		/// item.
		/// </summary>
		protected class CParticleTrackInspectable : CItemInspectable
		{
			public CanvasParticleSystem Item
			{
				get { return ((CanvasParticleSystem)m_item); }
			}

			public CParticleTrackInspectable(CanvasItem _item) : base(_item)
			{
			}

			public override string GetTypeName(bool _plural)
			{
				if (!_plural) return "SeqParticleTrack_Singular";
					
				return "SeqParticleTrack_Plural";
			}

			/// <summary>
			/// Writes go through ParticleSysResourceId, so they are ignored while the item is
			/// locked.
			/// </summary>
			[InspectableAssetRef(typeof(GMParticleSystem), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 2)]
			public GMParticleSystem ParticleResourceId
			{
				get { return Item.ParticleSysResourceId; }
				set { Item.ParticleSysResourceId = value; }
			}			

			[InspectorModifiesTrack("blend_multiply")]
			[Inspectable("Track_Color", null, 293, Category = "Inspector_Category_Transform", Order = 80)]
			public Colour ColourMultiply
			{
				get { return Item.ColourMultiply; }
				set { Item.ColourMultiply = value; }
			}
		}

		#endregion // Inspectables

		/// <summary>
		/// Assign only through ParticleSystem, so that each change-watch subscription is always
		/// paired with its removal.
		/// </summary>
		private GMParticleSystem mParticleSystem;

		private GMParticleSystem ParticleSystem
		{
			get => mParticleSystem; 
			// Assigning the same reference again does nothing, so the instance survives repeated
			// UpdateHead calls. A new asset is watched and gets a fresh instance. If no renderer
			// exists, the instance stays null and nothing is drawn.
			set
			{
				if (!ReferenceEquals(value, mParticleSystem))
				{
					if (mParticleSystem != null)
					{
						mParticleSystem.StopWatchingForChange(ParticleSystemChanged);
					}

					if (m_particleSystemInstance != null)
					{
						m_particleSystemInstance = null;
					}

					mParticleSystem = value;
					
					if (mParticleSystem != null)
					{
						mParticleSystem.StartWatchingForChange(ParticleSystemChanged);
						m_particleSystemInstance = ParticleManager.ParticleRender?.CreatePSInstance(mParticleSystem);
					}
				}
			}
		}
		
		/// <summary>
		/// m_track must be set before CalculateBounds, which reads it.
		/// </summary>
		public CanvasParticleSystem(SequenceCanvas _canvas, GMParticleTrack _track, Keyframe<AssetParticleSystemKeyframe> _keyframe, GMSequence _sequence) : base(_canvas, _track, _keyframe, _sequence)
		{
			ForceHighlighted = true;
			
			m_track = _track;
			m_keyframe = _keyframe;
			m_value = m_keyframe?.First();
			
			Canvas.OnRewind.DoEveryTime(RewindOrWrapAround);
			
			CalculateBounds();
			mIconTexture = TextureManager.Load(GUI.Styles.GUIStyle.ResolveGUIPath(kIconImage));
		}

		private void CalculateBounds()
		{
			// The adapter returns the size and fills the source origin through out parameters.
			rect bbox = m_track.adapter<GMParticleTrackAdapter>().GetParticleSystemBounds(out float _xo, out float _yo);
			BoundingBoxWidth = bbox.w;
			BoundingBoxHeight = bbox.h;
			SourceOriginX = _xo;
			SourceOriginY = _yo;
		}

		/// <summary>
		/// Reverses the constructor's hooks: setting ParticleSystem to null stops the change watch
		/// and drops the instance.
		/// </summary>
		public override void Destroy()
		{
			Canvas.OnRewind.Remove(RewindOrWrapAround);

			ParticleSystem = null;
			
			mIconTexture?.Dispose();
			
			base.Destroy();
		}

		public float BoundingBoxWidth { get; private set; }
		public float BoundingBoxHeight { get; private set; }
		public polygon OrientedBoundingBox { get; set; }

		public override ResourceBase GetResourceId()
		{
			return m_value?.GetResource();
		}
		
		protected override void RecordSequenceState(bool _autoCreateKeyframe)
		{
			SaveDeltas(_autoCreateKeyframe);
		}
		
		/// <summary>
		/// Only resets while stopped; during playback, resets are handled in UpdateHead.
		/// </summary>
		private void RewindOrWrapAround()
		{
			if (!Canvas.IsSequencePlaying)
			{
				m_particleSystemInstance?.ResetParticles(false);
			}
		}

		public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
		{
			base.UpdateHead(_headPosition, _keyframe);

			// Null when the head lies between keyframes, which stops RenderItem from drawing.
			m_value = _keyframe?.First() as AssetParticleSystemKeyframe;

			AssetParticleSystemKeyframe firstKeyframe = GetFirstKeyFrame();

			// The asset always comes from the track's first keyframe, whatever the head position.
			ParticleSystem = firstKeyframe?.Id as GMParticleSystem;

			if (m_particleSystemInstance != null)
			{
				if (Canvas.IsSequencePlaying)
				{
					// The head's change since the last update, so its sign gives the play
					// direction.
					float moveSpeed = (_headPosition - m_lastHead);
					if (moveSpeed != 0)
					{
						// If we're outside of a particle system keyframe, remove all the particles
						if (_keyframe != null)	
						{ 
							float keyframeStart = _keyframe.Key;
							float keyframeEnd = _keyframe.Key + _keyframe.Length;

							// Example: the head moves from 5 to 12 over a keyframe starting at 10.
							// m_lastHead 5 is below 10, so the particles are cleared on entering
							// the keyframe.
							if ((moveSpeed > 0.0f && m_lastHead < keyframeStart) ||
							    (moveSpeed < 0.0f && m_lastHead > keyframeEnd))
							{
								m_particleSystemInstance.ResetParticles(false);
							}
						}
					}

					int newPlayDir = Math.Sign(moveSpeed);

					// m_playDirection starts at 0, so the first moving update under ping-pong also
					// resets. Under looping, a backwards jump means the head wrapped.
					if ((Canvas.Sequence.playback == eSequencePlayback.ePingPong && m_playDirection != newPlayDir) ||
					    (Canvas.Sequence.playback == eSequencePlayback.eLoop && moveSpeed < 0.0f)
					   ) 
					{
						// Rewind the particles, if the direction of sequence has changed over the last update, or if we've looped
						m_particleSystemInstance.ResetParticles(true);
					}
					m_playDirection = newPlayDir;

					// Update particles, as if no frame has passed since the last update, as we know the head has 
					// already been positioned to show the expected particle system state.
					m_particleSystemInstance.UpdateParticles(false);
				}

				// Updated only while an instance exists.
				m_lastHead = _headPosition;
			}
		}

		protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
			if (!Visible)
			{
				return;
			}
			
			if (m_value == null)
				return;
			
			if (m_particleSystemInstance == null)
				return;
			
			// Only draw the icon image if the sequence is not playing
			if (!Canvas.IsSequencePlaying && mIconTexture != null)
			{
				float w = 16.0f;
				float h = 16.0f;
				Scene.DrawTexturedQuadRegion(mIconTexture, 
					new rect(SourceOriginX - (w * 0.5f), SourceOriginY - (h * 0.5f), w, h, true),
					new rect(0, 0, mIconTexture.width, mIconTexture.height, false) );
			}

			// Example: source origin (100, 50) with asset origin (20, 10) draws particles at (80,
			// 40).
			float px = SourceOriginX - mParticleSystem.xorigin;
			float py = SourceOriginY - mParticleSystem.yorigin;

			m_particleSystemInstance.DrawParticles(px, py, FinalBlendColor);
		}

		/// <summary>
		/// Only the asset's origin or emitter list, or an emitter's region, trigger a bounds
		/// recompute, a matrix rebuild and a redraw.
		/// </summary>
		private void ParticleSystemChanged(Object _sender, String _property)
		{
			bool particleSystemChanged = false;


			// Origins on the particle system
			if (_sender is GMParticleSystem)
			{
				if (_property == "xorigin" ||
				    _property == "yorigin" ||
				    _property == "emitters")
				{
					particleSystemChanged = true;
				}
			}
			// Position, rotation on emitters
			else if (_sender is GMPSEmitter)
			{
				if (_property == "regionX" ||
				    _property == "regionY" ||
				    _property == "regionW" ||
				    _property == "regionH")
				{
					particleSystemChanged = true;
				}
			}
			
			if (particleSystemChanged)
			{
				CalculateBounds();
				RequestRebuildMatrices();
				Canvas.RequireRenderItems = true;
			}
		}

		/// <summary>
		/// Returns null when the track has no keyframes or when the first entry is not a particle
		/// keyframe.
		/// </summary>
		private AssetParticleSystemKeyframe GetFirstKeyFrame()
		{
			var keyframes = m_track?.keyframes?.GetKeyframes();
			if (keyframes is { Count: > 0 })
			{
				return keyframes[0].First() as AssetParticleSystemKeyframe;
			}

			return null;
		}

		protected GMParticleSystem ParticleSysResourceId
		{
			// Reads the track's default resource, not the current keyframe.
			get { return m_track?.getDefaultResource() as GMParticleSystem; }
			set
			{
				if (Locked) return;
				
				GMParticleTrackAdapter adapter = m_track?.adapter<GMParticleTrackAdapter>();
				if (adapter == null) return;

				adapter.ChangeResource(value);
			}	
		}

		public override IInspectable InspectableObject
		{
			get
			{
				// Created on first request and reused afterwards.
				if (m_inspectableItem == null)
				{
					m_inspectableItem = new CParticleTrackInspectable(this);
				}

				return m_inspectableItem;
			}
		}
		
		protected Keyframe<AssetParticleSystemKeyframe> m_keyframe = null;
		protected AssetParticleSystemKeyframe m_value = null;
		protected readonly GMParticleTrack m_track;

		private IParticleSystemInstance m_particleSystemInstance = null;

		private float m_lastHead = 0;
		/// <summary>
		/// Sign of the last head movement: -1, 0 or 1.
		/// </summary>
		private int m_playDirection = 0;
		
		private TextureRef mIconTexture = null;
	}
}
