using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.AnimCurve;
using SolbeTec.Resources;
using AnimCurve = SolbeTec.GUI.Gadgets.Sequences.AnimCurve;

namespace SolbeTec.Sequences.Extensions
{
	/// <summary>
	/// A dope-sheet key that shows a read-only preview of an animation curve and flags reference
	/// curves with too few channels.
	/// </summary>
	public class AnimCurveDopeKey : SequenceDopeSheetKey
	{
		// --------------------------------------------------------------------
		// Class members.
		// --------------------------------------------------------------------
		private GMAnimCurve			        	m_animCurve				= null;
		private SolbeTec.GUI.Gadgets.Sequences.AnimCurve.AnimCurveGadget m_curve				= null;
		private SolbeTec.GUI.Gadgets.Button 								m_invalidCurveButton		= null; // fix broken gms2.2.2 msq, gms2.2.3 will disable blacklisting


		// --------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="_dopesheet">The parent dopesheet that owns the key.</param>
		/// <param name="_track">The track this key is on.</param>
		/// <param name="_key">The key frame this key is on.</param>
		/// <param name="_keyframe">The underlying data representing this key.</param>
		public AnimCurveDopeKey(SequenceDopeSheet _dopesheet, GMBaseTrack _track, float _key, bool _stretch, float _length, IKeyframe _keyframe)
            : base(_dopesheet, _track, _key, _stretch, _length, _keyframe)
		{
			// The row height is a multiple of 21 pixels: 21, 42 or 63 depending on the curve-track
			// height preference.
			int h = 1;

			// Check right size
			eCurveTrackHeight height = SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<eCurveTrackHeight>("machine.Sequences.CurveTrackHeight");
			if(height == eCurveTrackHeight.Double)
			{
				h = 2;
			}
			else if(height == eCurveTrackHeight.Triple)
			{
				h = 3;
			}

			DesiredHeight = new GUIAlignmentInput(21 * h, eGUIAlignmentMode.Pixel);

			// Only the first keyframe's curve is previewed, and a key with no curve gets no
			// gadget, button or handlers.
			AnimCurveKeyframe first = _keyframe.First() as AnimCurveKeyframe;
			if (first != null)
			{
				m_animCurve = first.AnimCurve;
				if (m_animCurve != null)
				{
					m_curve 						= new SolbeTec.GUI.Gadgets.Sequences.AnimCurve.AnimCurveGadget();
					m_curve.AnimCurve 				= m_animCurve;
					m_curve.ShouldRenderGrid 		= false;
					// The preview ignores the mouse and hides the grid, so clicks reach the key
					// for selection and double-click.
					m_curve.HandleMouseEvents 		= false;
					
					// Set up channel count for curve.
					GMParameterTrackAdapter adapter = _track.adapter<GMParameterTrackAdapter>();
					if (adapter != null)
					{
						// The channel count is capped to what the track expects, so a curve with
						// extra channels shows only the expected ones.
						m_curve.DisplayChannelCount = adapter.getAnimCurveChannelCount();
					}
					
					// Change notifications keep the invalid-curve button in step when the curve's
					// channels are edited elsewhere.
					m_animCurve.StartWatchingForChange(AnimCurveChanged);
					
					m_curve.Deactivated 			= true;
					m_curve.Left 					= new GUIAlignmentInput(ResizeMargin);
					m_curve.Right 					= new GUIAlignmentInput(ResizeMargin);
					m_curve.Top 					= new GUIAlignmentInput(ResizeMargin);
					m_curve.Bottom 					= new GUIAlignmentInput(ResizeMargin);
					m_curve.BindPropertyName		= "channels";
					m_curve.BindModelObject(m_animCurve);
					AddChildGadget(m_curve);

					ToolTipLocalisationCaption		= "AnimCurve_DoubleClickToEdit";
					OnMouseLeftDoubleClick.DoEveryTime(delegate(float _x, float _y, eMouseButtons _button)
					{
						OpenInEditor();
					});
					
					// This runs once at construction, so a curve that is already mismatched is
					// flagged immediately.
					ShowInvalidCurveButton();
				}
			}
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// A handly method to add a red button if we need to to indicate
		/// to the user that the animation curve optionally assigned is out
		/// of sync with what the track states it should be.
		/// </summary>
		private void ShowInvalidCurveButton()
		{
			bool isinvalid = false;
			
			// Embedded curves are never flagged, and only referenced curves are compared against
			// the track's channel count.
			if (m_animCurve != null && m_animCurve.IsEmbedded == false)
			{
				// i.e., reference to a model file.
	        	GMParameterTrackAdapter adapter = Track.adapter<GMParameterTrackAdapter>();
	        	if (adapter != null)
	        	{
	        		int channelcount = adapter.getAnimCurveChannelCount();
	        		// Only too few channels makes a curve invalid, while extra channels are
	        		// accepted.
	        		if (m_animCurve.channels.Count < channelcount)
	        		{
	        			isinvalid = true;
	        		}
	        	}
	        }
	        
	        
			if (isinvalid == true)
			{
				// The button is created once and reused while the curve stays invalid, so repeated
				// checks add no duplicates.
				if (m_invalidCurveButton == null)
	        	{
		        	// Attach a browse button to the track to open an editor
		        	m_invalidCurveButton      				= new BrowseButton();
		        	((BrowseButton) m_invalidCurveButton).StyleName = "browse_button_invalid";
		        	AddChildGadget(m_invalidCurveButton);
		        	
		        	m_invalidCurveButton.OnButtonClick.DoEveryTime(delegate() 
		        	{
		        		m_dopesheet?.ShowInvalidCurveDialog(Track, m_animCurve);
		        	});
		        }
			}
			else // no invalid curve detected
			{
				if (m_invalidCurveButton != null)
				{
					m_invalidCurveButton.Destroy();
					// The field is cleared after destroying the button, so a later invalid state
					// creates a fresh one.
					m_invalidCurveButton = null;
				}
			}
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Handler called when the user 'clicks' on the keyframe button, equally
		/// as it could be invoked by the swatch or context menu as option.
		/// </summary>
		protected override void OnClickToOpen()
		{
			OpenInEditor();
		}

		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Refresh the invalid curve indicator when the channels of the
		/// animation curve change.
		/// </summary>
		private void AnimCurveChanged(object _sender, string _propertyname)
		{
			// StartsWith also catches changes to nested channel properties reported under the
			// "channels" name.
			if (_propertyname.StartsWith("channels"))
			{
				ShowInvalidCurveButton();
			}
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Populate the context menu for this key.
		/// </summary>
		protected override bool InitContextMenu(ContextMenu _menu)
		{
			if (m_curve != null)
			{
				// Attaching the menu to the curve gadget makes right-clicks on the preview open
				// it.
				_menu.AttachToGadget(m_curve);
			}
			
			
			base.InitContextMenu(_menu);
			_menu.AddLocalisedEntry("CurveKey_OpenInEditor", OpenInEditor);
			
			
			// We don't want the context menu to stay open too long because it
			// blocks one from interacting with the swatch ( while still retaining )
			// some created bindings. Basically, let it die as soon as the user
			// tries to poke another gadget.
			_menu.OnActiveStateChange.DoEveryTime(delegate (bool _state)
			{
				// Both copy buttons are deactivated on every state change of the menu, whether it
				// opens or closes.
				if (m_copyToStart 	!= null) m_copyToStart.Deactivated 	= true;
				if (m_copyToEnd 	!= null) m_copyToEnd.Deactivated 	= true;
			});
			
			return true;
		}

		private void CalculateSequenceLimits(GMSequence _sequence, ref List<point> _limits, bool _useHalves)
		{
			if (_sequence == null)
				return;

			if (_useHalves)
			{
				float hw = _sequence.backdropWidth * 0.5f;
				float hh = _sequence.backdropHeight * 0.5f;

				// With halves, limits are centred on zero, so a 1024 by 768 backdrop gives x in
				// -512 to 512 and y in -384 to 384.
				_limits.Add(new point(-hw, hw));
				_limits.Add(new point(-hh, hh));
			}
			else
			{
				_limits.Add(new point(0.0f, _sequence.backdropWidth));
				_limits.Add(new point(0.0f, _sequence.backdropHeight));
			}

		}

        private void CalculateSpriteFrameCount(GMSprite _sprite, ref List<point> _limits)
        {
            if (_sprite == null)
            {
                return;
            }

            // The sequence length is truncated to an integer, so 7.9 frames gives the range 0 to
            // 7.
            int fc = (int)_sprite.adapter<GMSpriteAdapter>().sequenceLength;
            _limits.Add(new point(0.0f, fc));
        }

		private void CalculateSpriteLimits(GMSprite _sprite, ref List<point> _limits, bool _useHalves)
		{
			if (_sprite == null)
				return;

			if (_useHalves)
			{
				float hw = _sprite.width * 0.5f;
				float hh = _sprite.height * 0.5f;

				_limits.Add(new point(-hw, hw));
				_limits.Add(new point(-hh, hh));
			}
			else
			{
				// Without halves the range starts at zero, so a 64 by 32 sprite gives x in 0 to 64
				// and y in 0 to 32.
				_limits.Add(new point(0.0f, _sprite.width));
				_limits.Add(new point(0.0f, _sprite.height));
			}
		}

		private List<point> GetCurveLimits(out float _displayScale)
		{
			_displayScale = 1.0f;

			// Only the first builtin parameter decides the limit type, and a track with none
			// returns null, not an empty list.
			List<SequenceParameter> trackParams = SequenceExtensionManager.GetBuiltinParametersForTrack(Track).ToList();
			if (trackParams.Count == 0)
				return null;

			List<point> limits = new List<point>();
			// this should only be called by AnimCurve track
			GMParameterTrackAdapter adapter = Track.adapter<GMParameterTrackAdapter>();
			SequenceParameter param = trackParams[0];
			SequenceParameter.eValueLimit limitType = param.LimitType;
			// The canvas-size limit uses centred ranges, while item sizes below use ranges
			// starting at zero.
			if (limitType == SequenceParameter.eValueLimit.LimitCanvasSize)
			{
				// this is sequence, query canvas width & height
				GMSequence seq = adapter.getParentSequence();
				if (seq != null)
				{
					CalculateSequenceLimits(seq, ref limits, true);
				}
			}
			else if (limitType == SequenceParameter.eValueLimit.LimitItemSize)
			{
				// this is sprite / object / ... , query sprite width & height
				if (adapter.parentTrack != null)
				{
					ResourceBase resInTrack = adapter.parentTrack.adapter<GMTrackAdapter>().getDefaultResource();
					if (resInTrack != null)
					{
						if (resInTrack is GMSequence)
						{
							// A nested sequence resource uses its backdrop size from zero, unlike
							// the centred canvas case above.
							CalculateSequenceLimits(resInTrack as GMSequence, ref limits, false);
						}
						else if (resInTrack is GMSprite)
						{
							CalculateSpriteLimits(resInTrack as GMSprite, ref limits, false);
						}
						else if (resInTrack is GMObject)
						{
							GMObject obj = resInTrack as GMObject;
							if (obj.spriteId != null)
							{
								// An object is sized by its assigned sprite, and an object with no
								// sprite adds no limits.
								CalculateSpriteLimits(obj.spriteId, ref limits, false);
							}
						}
					}
				}
			}
            else if (limitType == SequenceParameter.eValueLimit.LimitSpriteFrameCount)
            {
                if (adapter.parentTrack != null)
                {
                    ResourceBase resInTrack = adapter.parentTrack.adapter<GMTrackAdapter>().getDefaultResource();
                    if (resInTrack != null)
                    {
                        if (resInTrack is GMSprite)
                        {
                            CalculateSpriteFrameCount(resInTrack as GMSprite, ref limits);
                        }
                        else if (resInTrack is GMObject)
                        {
                            GMObject obj = resInTrack as GMObject;
                            if (obj.spriteId != null)
                            {
                                CalculateSpriteFrameCount(obj.spriteId, ref limits);
                            }
                        }
                    }
                }
            }
            else
			{
				// The count comes from the adapter, and each index must exist in the matching
				// channel array of the parameter.
				int channelCount = param.AnimCurveChannels == null ? adapter.getKeyChannelCount() : adapter.getAnimCurveChannelCount();
				for (int i = 0; i < channelCount; ++i)
				{
					if (param.AnimCurveChannels != null)
						limits.Add(new point(param.AnimCurveChannels[i].LimitMin, param.AnimCurveChannels[i].LimitMax));
					else
						limits.Add(new point(param.KeyChannels[i].LimitMin, param.KeyChannels[i].LimitMax));
				}
			}

			
			// The display scale stays 1 unless the parameter supplies one.
			if(param != null)
				_displayScale = param.ValueDisplayScale;
			
		
			
			return limits;
		}

		private void OpenInEditor()
		{
			if (m_animCurve != null)
			{
				m_dopesheet.SelectTrack(Track, false);
				m_dopesheet.EnableAnimCurveMode();
				return;
			}
			
			// Reaching this point means the key has no curve, so it breaks into the debugger and
			// logs an error.
			YYDebug.BreakDebugger();
			Log.WriteLine(eLog.Critical, "Animation curve key, m_animCurve is null");
		}
		
		
		protected override bool TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
		{
			foreach(GUIBase gadget in _draggadgets)
			{
				if(gadget.Tag != null)
				{
					GMAnimCurve animCurve = gadget.Tag as GMAnimCurve;
					if(animCurve != null)
					{
						// The first dragged gadget tagged with a curve decides the result, and any
						// others are not examined.
						return Track.adapter<GMParameterTrackAdapter>()?.supportsAnimCurve(animCurve) ?? false;
					}
				}
			}
			
			return false;
		}
		
		
		protected override void DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
		{
			foreach(GUIBase gadget in _draggadgets)
			{
				if(gadget.Tag != null)
				{
					GMAnimCurve animCurve = gadget.Tag as GMAnimCurve;
					if(animCurve != null)
					{
						// Every dragged curve is assigned in turn to the same key span, so with
						// several curves the last one assigned wins.
						m_dopesheet.AssignExternalAnimCurve(Track, animCurve, Key, Length);
					}
				}
			}
		}
	}
}
