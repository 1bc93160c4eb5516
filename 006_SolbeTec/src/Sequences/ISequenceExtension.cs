using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Editor;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.IO;
using SolbeTec.IO.Resources;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

namespace SolbeTec.Sequences
{
    /// <summary>
    /// Accepts one or several canvas items through params, so one panel can edit a multi-selection.
    /// </summary>
    public interface ICanvasEditPanel
    {
        /// <summary>
        /// Indicates a panel that edits a canvas item's resource type.
        /// </summary>
        GUIBase CreatePanel(IWindowInterface _interface, params CanvasItem[] _items);
    }

    /// <summary>
    /// Provides functionality to deserialise / serialise individual keyframes in the .sqs xml file
    /// </summary>
    public interface ISequenceComponentExtension : ISequenceExtension
    {
        /// <summary>
        /// Used by the sequence spec reader to pass over track information to this track
        /// </summary>
        ComponentTrackDescriptor[] ComponentTrackDescriptors { get; }
    }

    /// <summary>
    /// T is contravariant ("in"), so an iterator written for a base type can be used where one for
    /// a derived type is expected.
    /// </summary>
    public delegate SolbeTec.Resources.GMBaseTrack GenericTrackIterator<in T>(T iter);

    /// <summary>
    /// Indicates an extension provider for the Animation Curve editor
    /// </summary>
    public interface IKeyframeValueDialog
    {
        /// <summary>
        /// The dialog is built for a single keyframe at the given key, and changes are handed back
        /// through _save.
        /// </summary>
        GUIBase CreateGadget(IWindowInterface _interface, IKeyframe _keyframe, float _key, ValueDialogCallback _save);
    }

    public interface IModifierExtension
    {
        IModifier QueryModifierType();
        /// <summary>
        /// Gates whether BeginEdit may be offered for several tracks at once.
        /// </summary>
        bool CanApplyToMultiselection(IEnumerable<GMBaseTrack> _tracks);

        /// <summary>
        /// Handle the edit of the modifier if it should exist.
        /// </summary>
        /// <param name="_interface"> The OWNED window of this operation </param>
        /// <param name="_tracks"></param>
        /// <param name="_modifier">If not null, this is the edit state. If not supplied, this is the 'create object' state</param>
        /// <param name="setupComplete"> Make sure this is called if the modifier we were passed is new, so the caller is aware they need to bind it to a track  </param>
        void BeginEdit(IWindowInterface _interface, GMBaseTrack[] _tracks, IModifier _modifier, ModifierCallback setupComplete);
    }
}
