/*
 * Plug-in contract that lets sequence extensions add track and keyframe types. Callers query the
 * Supports methods before asking for creation. An extension can also add entries to a track's
 * context menu.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GMX;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using System.Windows;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences
{
    public interface ISequenceExtension
    {
        bool HasContextMenu { get; }
        bool IntroducesNewTrack { get; }
        Type[] IntroducedTracks { get; }
        bool SupportsTypeAsTrack(Type _type);
        GMBaseTrack_Model CreateTrack(Type _type);

        bool IntroducesNewKeyframe { get; }
        bool SupportsTypeAsKeyframe(Type _type);
        IKeyframeData CreateKeyframe(object _value);
        Type GetKeyframeType(object _value);

        void OnTrackContextMenu(GMBaseTrack_Controller track, ContextMenu _menu, IWindowInterface _interface);
    }
}
