/*
 * Registers the clip-mask track with the sequence extension system: its track types, one component
 * descriptor and a track factory. CreateTrack builds a clip-mask track that already holds mask and
 * subject child tracks. It adds no keyframe types, and only the invisible and disable modifiers
 * are accepted.
 */
using System;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions;

public class ExtClippingMask : ISequenceComponentExtension
{
    /// <summary>
    /// The child track types are listed too, so SupportsTypeAsTrack accepts the mask and subject
    /// tracks as well as the container.
    /// </summary>
    private Type[] m_tracks =
    {
        typeof(GMClipMaskTrack),
        typeof(GMClipMask_Mask),
        typeof(GMClipMask_Subject),
    };

    private ComponentTrackDescriptor[] m_compdescriptors =
    {
        new ("Track_ClipMask", "Alice/component_clipmask.png", typeof(GMClipMaskTrack)),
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
    public SequenceParameter[] Parameters { get; }

    /// <summary>
    /// _type is ignored. The result always holds two children, mask then subject, each with its
    /// parent set to the new track.
    /// </summary>
    public GMBaseTrack CreateTrack(Type _type)
    {
        var track = new GMClipMaskTrack();
        
        var mask = new GMClipMask_Mask { name = "mask", parent = track };
        var subject = new GMClipMask_Subject { name = "subject", parent = track };

        track.tracks.Add(mask);
        track.tracks.Add(subject);

        return track;
    }

    public void OnPostTrackCreate(GMBaseTrack track)
    {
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
