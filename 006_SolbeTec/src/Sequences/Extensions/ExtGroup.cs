/*
 * Registers the group track with the sequence extension system. It supplies one track type, a
 * component descriptor, and scale and origin parameters with X and Y channels. CreateTrack makes a
 * group track named from a localised string. OnPostTrackCreate then passes it to GroupTrackHelper
 * to add its creation tracks. No keyframe types are added, and only the invisible and disable
 * modifiers are accepted.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions;

public class ExtGroup : ISequenceComponentExtension
{
    private Type[] m_tracks =
    {
        typeof(GMGroupTrack),        
    };

    private ComponentTrackDescriptor[] m_compdescriptors =
    {
        new ("Track_Group", "Alice/component_group.png", typeof(GMGroupTrack)),
    };
    
    /// <summary>
    /// Scale defaults to 1 on each channel and has no limit. Origin defaults to 0 and is limited by
    /// item size, which AnimCurveDopeKey turns into ranges from the parent track's resource size.
    /// </summary>
    private SequenceParameter[] m_parameters =
    {
        SequenceParameter.CreationLinearFloat("scale", eBuiltinTrack.Parameter_Scale, SequenceParameter.eValueLimit.LimitNone, new SequenceParameter.KeyChannel[]
        {
            new SequenceParameter.KeyChannel(1.0f, "Track_Param_Channel_X", ChannelColours.Blue),
            new SequenceParameter.KeyChannel(1.0f, "Track_Param_Channel_Y", ChannelColours.Red)
        }),
        SequenceParameter.CreationLinearFloat("origin", eBuiltinTrack.Parameter_Origin, SequenceParameter.eValueLimit.LimitItemSize, new SequenceParameter.KeyChannel[]
        {
            new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_X", ChannelColours.Blue),
            new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_Y", ChannelColours.Red)
        }),
    };

    /// <summary>
    /// These getter-only auto-properties are never assigned, so they stay false or null.
    /// </summary>
    public bool HasContextMenu { get; }
    public SequenceCanvasGizmo[] Gizmos { get; }
    public bool IntroducesNewTrack => true;
    public Type[] SupportedResources => null;
    public ComponentTrackDescriptor[] ComponentTrackDescriptors => m_compdescriptors;

    public bool SupportsTypeAsTrack(Type _type)
    {
        return SequenceExtensionManager.DefaultTypeSupportCheck(m_tracks, _type);
    }

    public Type[] IntroducedTracks => m_tracks;
    public SequenceParameter[] Parameters => m_parameters;

    public GMBaseTrack CreateTrack(Type _type)
    {
        // _type is ignored and the result is always a GMGroupTrack.
        return new GMGroupTrack { name = Language.GetString("SequenceTrackGroupName")};
    }

    public void OnPostTrackCreate(GMBaseTrack track)
    {
        // The cast gives null when the track is not a GMGroupTrack.
        GroupTrackHelper.AddGroupCreationTracks(track as GMGroupTrack);
    }

    public bool IntroducesNewKeyframe => false;
    public bool SupportsTypeAsKeyframe(Type _type) => false;
    public IKeyframeData CreateKeyframe(object _value) => null;
    public Type GetKeyframeType(object _value) => null;

    public bool SupportsModifier(IModifier _tag)
    {
        Type modifiertype = _tag.GetType();
        // The comparison is by exact type, so subclasses of these modifiers are not accepted.
        return (modifiertype == typeof(InvisibleModifier) ||
                modifiertype == typeof(DisableModifier));
    }

    public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
    {
    }
}
