/*
 * Contract for sequence extensions: properties declare gizmos, parameters, supported resources and
 * any new track or keyframe types, while paired methods test a Type and build a track from it, or
 * build a keyframe and report its type from a raw value. Separate hooks receive a created track,
 * and a track with a context menu and window interface.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.GUI;

namespace SolbeTec.Sequences
{
    public interface ISequenceExtension
    {
        bool HasContextMenu { get; }
        SequenceCanvasGizmo[] Gizmos { get; }

        bool IntroducesNewTrack { get; }
        Type[] IntroducedTracks { get; }
        SequenceParameter[] Parameters { get; }
        Type[] SupportedResources { get; }

        bool SupportsTypeAsTrack(Type _type);
        GMBaseTrack CreateTrack(Type _type);
        void OnPostTrackCreate(GMBaseTrack track);

        bool IntroducesNewKeyframe { get; }

        bool SupportsTypeAsKeyframe(Type _type);
        IKeyframeData CreateKeyframe(object _value);
        Type GetKeyframeType(object _value);

        bool SupportsModifier(IModifier _tag);

        void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface);
    }

    /// <summary>
    /// Extends the base contract, so implementers supply every ISequenceExtension member plus
    /// parameter track descriptors.
    /// </summary>
    public interface ISequenceParameterExtension : ISequenceExtension
    {
        ParameterTrackDescriptor[] ParameterTrackDescriptors { get; }
    }
}
