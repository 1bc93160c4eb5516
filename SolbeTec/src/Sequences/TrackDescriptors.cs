using System;
using SolbeTec.Resources;

namespace SolbeTec.Sequences
{
    //This descriptor describes a track that has an owning sequence, and that's it
    public struct ComponentTrackDescriptor
    {
        /// <summary>
        /// Field access is kept as a plain field because it is read on every pass while tracks are
        /// highlighted.
        /// </summary>
        public readonly string Icon; //Public so that the accessors used to call it are fast as this is iterated constantly when highlighting tracks on parameter selection
        public readonly string LocalisedName;
        public readonly Type TrackType;

        public ComponentTrackDescriptor(string _localisedname, string _icon, Type _tracktype)
        {
            LocalisedName = _localisedname;
            Icon = _icon;
            TrackType = _tracktype;
        }
    }

    //This descriptor describes a track that can be displayed in the parameter dropdown of the timeline
    public struct ParameterTrackDescriptor
    {
        /// <summary>
        /// Value type of the parameter, which decides the kind of track the timeline dropdown
        /// offers for it.
        /// </summary>
        public readonly Type ValueType;
        public readonly string LocalisedName;

        public ParameterTrackDescriptor(string _localisedname, Type _valuetype)
        {
            LocalisedName = _localisedname;
            ValueType = _valuetype;
        }
    }

    /// <summary>
    /// Describes a gizmo the sequence canvas can toggle; Key identifies it, and EnabledByDefault
    /// gives its starting state.
    /// </summary>
    public struct SequenceCanvasGizmo
    {
        public readonly string LocalisedName;
        public readonly string Icon;
        public readonly int Key;
        public readonly bool EnabledByDefault;

        public SequenceCanvasGizmo(int _key, string _localisedname, string _icon, bool _enabled = true)
        {
            Key = _key;
            LocalisedName = _localisedname;
            Icon = _icon;
            EnabledByDefault = _enabled;
        }
    }
}
