/*
 * Declares a modifier extension that names its modifier, checks multi-track support and starts an
 * edit with a completion callback. A sequence extension lists gizmos, parameters and supported
 * resources, creates tracks and keyframes for the types it accepts, and adds track menu items.
 * Component and parameter variants add track descriptors.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Sequences;

public interface IModifierExtension
{
	IModifier QueryModifierType();

	bool CanApplyToMultiselection(IEnumerable<GMBaseTrack> _tracks);

	void BeginEdit(IWindowInterface _interface, GMBaseTrack[] _tracks, IModifier _modifier, ModifierCallback setupComplete);
}

public interface ISequenceComponentExtension : ISequenceExtension
{
	ComponentTrackDescriptor[] ComponentTrackDescriptors { get; }
}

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

public interface ISequenceParameterExtension : ISequenceExtension
{
	ParameterTrackDescriptor[] ParameterTrackDescriptors { get; }
}
