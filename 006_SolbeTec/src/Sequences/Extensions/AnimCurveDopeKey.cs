/*
 * A dope sheet key that draws an animation curve inside its key block on a parameter track. The
 * constructor takes the curve from the keyframe's first element and builds a non-interactive curve
 * gadget bound to the curve's channels. It also subscribes to curve changes, so channel edits
 * re-run ShowInvalidCurveButton. That method adds or removes a button for a linked curve with
 * fewer channels than the track expects. A double-click, the context-menu entry and OnClickToOpen
 * all go through OpenInEditor. Dropping a dragged gadget tagged with a GMAnimCurve assigns that
 * curve to this key's span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.AnimCurve;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions;

/// <summary>
/// The curve gadget and the invalid-curve button are child gadgets of the key. The button is
/// created and destroyed as the channel check changes.
/// </summary>
public class AnimCurveDopeKey : SequenceDopeSheetKey
{
    private GMAnimCurve m_animCurve;
    private AnimCurveGadget m_curve;
    private Button m_invalidCurveButton;

    public AnimCurveDopeKey(SequenceDopeSheet _dopesheet, GMBaseTrack _track, float _key, bool _stretch, float _length, IKeyframe _keyframe)
        : base(_dopesheet, _track, _key, _stretch, _length, _keyframe)
    {
        // The height is 21 DPI-scaled pixels times the preference multiplier. For example, Triple
        // gives 63 before DPI scaling, and any value other than Double or Triple keeps 21.
        int multiplier = 1;
        eCurveTrackHeight curveTrackHeight = PreferencesManager.Get<eCurveTrackHeight>("machine.Sequences.CurveTrackHeight");
        if (curveTrackHeight == eCurveTrackHeight.Double)
        {
            multiplier = 2;
        }
        else if (curveTrackHeight == eCurveTrackHeight.Triple)
        {
            multiplier = 3;
        }
        DesiredHeight = GUIMeasurement.DpiPixels(21.0f * multiplier);

        // If the first element is not an AnimCurveKeyframe, or it has no curve, the key gets no
        // gadget, no change watcher, no tooltip and no double-click handler.
        AnimCurveKeyframe curvekey = _keyframe.First() as AnimCurveKeyframe;
        if (curvekey != null)
        {
            m_animCurve = curvekey.AnimCurve;
            
            if (m_animCurve != null)
            {
                m_curve = new AnimCurveGadget();
                m_curve.AnimCurve = m_animCurve;
                m_curve.ShouldRenderGrid = false;
                m_curve.HandleMouseEvents = false;
                
                // Only parameter tracks set the gadget's channel count; on other tracks the gadget
                // keeps its own default.
                GMParameterTrackAdapter track = _track.adapter<GMParameterTrackAdapter>();
                if (track != null)
                {
                    m_curve.DisplayChannelCount = track.getAnimCurveChannelCount();
                }

                // The subscription comes before the first ShowInvalidCurveButton call, so later
                // channel changes keep the button in step with the curve.
                m_animCurve.StartWatchingForChange(AnimCurveChanged);
            
                // The gadget does not take mouse input and is inset by ResizeMargin on every side
                // inside the key.
                m_curve.Deactivated = true;
                m_curve.Left = ResizeMargin;
                m_curve.Right = ResizeMargin;
                m_curve.Top = ResizeMargin;
                m_curve.Bottom = ResizeMargin;
                m_curve.BindPropertyName = "channels";
                m_curve.BindModelObject(m_animCurve);

                AddChildGadget(m_curve);
                
                ToolTipLocalisationCaption = "AnimCurve_DoubleClickToEdit";
                OnMouseLeftDoubleClick.DoEveryTime((a, b, c) => OpenInEditor());

                ShowInvalidCurveButton();
            }
        }
    }

    /// <summary>
    /// The button shows only when the curve is not embedded, the track is a parameter track and the
    /// curve has fewer channels than the track needs. For example, a 2-channel curve on a track
    /// needing 3 shows it. Repeated calls create the button once and destroy it once the condition
    /// clears.
    /// </summary>
    private void ShowInvalidCurveButton()
    {
        bool showButton = false;
        if (m_animCurve != null && !m_animCurve.IsEmbedded)
        {
            GMParameterTrackAdapter track = Track.adapter<GMParameterTrackAdapter>();

            if (track != null)
            {
                int channelcount = track.getAnimCurveChannelCount();
                if (m_animCurve.channels.Count < channelcount)
                {
                    showButton = true;
                }
            }
        }

        if (showButton)
        {
            if (m_invalidCurveButton == null)
            {
                m_invalidCurveButton = new BrowseButton();
                m_invalidCurveButton.StyleName = "browse_button_invalid";
                AddChildGadget(m_invalidCurveButton);
                
                m_invalidCurveButton.OnButtonClick.DoEveryTime(() =>
                {
                    // The null-conditional means nothing happens if the key has no dope sheet.
                    m_dopesheet?.ShowInvalidCurveDialog(Track, m_animCurve);
                });
            }
        }
        else
        {
            if (m_invalidCurveButton != null)
            {
                m_invalidCurveButton.Destroy();
                m_invalidCurveButton = null;
            }
        }
    }

    protected override void OnClickToOpen()
    {
        OpenInEditor();
    }

    private void AnimCurveChanged(object _sender, string _propertyname)
    {
        // The prefix test matches "channels" and any property name that begins with it.
        if (_propertyname.StartsWith("channels"))
        {
            ShowInvalidCurveButton();
        }
    }

    protected override bool InitContextMenu(ContextMenu _menu)
    {
        if (m_curve != null)
        {
            // The menu is attached to the curve gadget as well as to the key, because the gadget
            // covers the key's inner area.
            _menu.AttachToGadget(m_curve, true);
        }

        base.InitContextMenu(_menu);

        _menu.AddLocalisedEntry("CurveKey_OpenInEditor", OpenInEditor);
        // Each time the menu's active state changes, the base class's copy-to-start and
        // copy-to-end entries are turned off again for curve keys.
        _menu.OnActiveStateChange.DoEveryTime(a =>
        {
            if (m_copyToStart != null)
            {
                m_copyToStart.Deactivated = true;
            }

            if (m_copyToEnd != null)
            {
                m_copyToEnd.Deactivated = true;
            }
        });
        return true;
    }

    /// <summary>
    /// Appends two ranges, x first and then y. With halves, a 1920x1080 backdrop gives (-960,960)
    /// and (-540,540); otherwise it gives (0,1920) and (0,1080). A null sequence appends nothing.
    /// </summary>
    private void CalculateSequenceLimits(GMSequence _sequence, ref List<point> _limits, bool _useHalves)
    {
        if (_sequence == null)
        {
            return;
        }

        float x;
        float y;
        
        if (_useHalves)
        {
            x = _sequence.backdropWidth * 0.5f;
            y = _sequence.backdropHeight * 0.5f;
            
            _limits.Add(new point(-x, x));
            _limits.Add(new point(-y, y));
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

        // The length is truncated, so 12.7 gives the range (0,12).
        int numFrames = (int) _sprite.sequenceLength ;
        _limits.Add( new point( 0, numFrames ) );
    }

    /// <summary>
    /// Works like CalculateSequenceLimits but uses the sprite's width and height.
    /// </summary>
    private void CalculateSpriteLimits(GMSprite _sprite, ref List<point> _limits, bool _useHalves)
    {
        if (_sprite == null)
        {
            return;
        }

        float x;
        float y;
        
        if (_useHalves)
        {
            x = _sprite.width * 0.5f;
            y = _sprite.height * 0.5f;
            
            _limits.Add(new point(-x, x));
            _limits.Add(new point(-y, y));
        }
        else
        {
            _limits.Add(new point(0.0f, _sprite.width));
            _limits.Add(new point(0.0f, _sprite.height));
        }
    }
    
    /// <summary>
    /// Returns null when the track has no built-in parameters. Otherwise it returns ranges chosen
    /// by the first parameter's LimitType, and the list stays empty when no resource matches.
    /// _displayScale starts at 1 and is then set to that parameter's ValueDisplayScale.
    /// </summary>
    private List<point> GetCurveLimits(out float _displayScale)
    {
        _displayScale = 1.0f;
        List<SequenceParameter> parameters = SequenceExtensionManager.GetBuiltinParametersForTrack(Track).ToList();
        if (parameters.Count == 0)
        {
            return null;
        }

        List<point> _limits = new List<point>();
        GMParameterTrackAdapter track = Track.adapter<GMParameterTrackAdapter>();

        SequenceParameter param = parameters[0];
        switch (param.LimitType)
        {
            case SequenceParameter.eValueLimit.LimitCanvasSize:
                GMSequence gmSequence = track.getParentSequence();
                if (gmSequence != null)
                {
                    // Canvas-size limits come from the parent sequence's backdrop, centred on
                    // zero.
                    CalculateSequenceLimits(gmSequence, ref _limits, true);
                }

                break;
            case SequenceParameter.eValueLimit.LimitItemSize:

                // Item-size limits come from the parent track's default resource and start at
                // zero. An object resource falls back to its sprite.
                if (track.parentTrack != null)
                {
                    ResourceBase resource = track.parentTrack.getDefaultResource();

                    if (resource != null)
                    {
                        if (resource is GMSequence)
                        {
                            CalculateSequenceLimits(resource as GMSequence, ref _limits, false);
                        }
                        else if (resource is GMSprite)
                        {
                            CalculateSpriteLimits(resource as GMSprite, ref _limits, false);
                        }
                        else if (resource is GMObject)
                        {
                            GMObject gmObject = resource as GMObject;

                            if (gmObject.spriteId != null)
                            {
                                CalculateSpriteLimits(gmObject.spriteId, ref _limits, false);
                            }
                        }
                    }
                }

                break;
            case SequenceParameter.eValueLimit.LimitSpriteFrameCount:

                if (track.parentTrack != null)
                {
                    ResourceBase resource = track.parentTrack.getDefaultResource();

                    if (resource != null)
                    {
                        if (resource is GMSprite)
                        {
                            CalculateSpriteFrameCount( resource as GMSprite, ref _limits );
                        }
                        else if (resource is GMObject)
                        {
                            GMObject gmObject = resource as GMObject;

                            if (gmObject.spriteId != null)
                            {
                                CalculateSpriteFrameCount( gmObject.spriteId, ref _limits );
                            }
                        }
                    }
                }

                break;
            default:
                
                // There is one range per channel: curve channels when the parameter defines them,
                // otherwise key channels.
                int channelcount = param.AnimCurveChannels == null ? track.getKeyChannelCount() : track.getAnimCurveChannelCount();

                for (int i = 0; i < channelcount; i++)
                {
                    if (param.AnimCurveChannels != null)
                    {
                        _limits.Add(new point(param.AnimCurveChannels[i].LimitMin, param.AnimCurveChannels[i].LimitMax));
                    }
                    else
                    {
                        _limits.Add(new point(param.KeyChannels[i].LimitMin, param.KeyChannels[i].LimitMax));
                    }
                }
                break;
        }

        if (param != null)
        {
            _displayScale = param.ValueDisplayScale;
        }

        return _limits;
    }

    private void OpenInEditor()
    {
        if (m_animCurve != null)
        {
            // The track is selected before curve mode is turned on, so the editor opens on this
            // key's track.
            m_dopesheet.SelectTrack(Track);
            m_dopesheet.EnableAnimCurveMode(true);
        }
        else
        {
            // A null curve breaks into the debugger and logs a critical message instead of opening
            // anything.
            YYDebug.BreakDebugger();
            Log.WriteLine(eLog.Critical, "Animation curve key, m_animCurve is null");
        }
    }

    protected override bool TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
    {
        // The first dragged gadget tagged with a GMAnimCurve decides the result, and later gadgets
        // are not examined. The result is false when there is no such gadget or the track is not a
        // parameter track.
        foreach (GUIBase gadget in _draggadgets)
        {
            if (gadget.Tag != null)
            {
                GMAnimCurve _anim = gadget.Tag as GMAnimCurve;
                if (_anim != null)
                {
                    GMParameterTrackAdapter track = Track.adapter<GMParameterTrackAdapter>();
                    return track?.supportsAnimCurve(_anim, true) ?? false;
                }
            }
        }

        return false;
    }

    protected override void DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
    {
        foreach (GUIBase gadget in _draggadgets)
        {
            if (gadget.Tag != null)
            {
                GMAnimCurve _anim = gadget.Tag as GMAnimCurve;
                if (_anim != null)
                {
                    // Each tagged curve is assigned in turn at this key's start and length, so
                    // with several curves every call targets the same span.
                    m_dopesheet.AssignExternalAnimCurve(Track, _anim, Key, Length);
                }
            }
        }
    }
}
