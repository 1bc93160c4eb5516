/*
 * Registers a string parameter track. String values map to a GMStringTrack whose keyframes are
 * StringKeyframes, with Disable and Link as its only modifiers. The track has no context menu
 * items.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public class ExtString : ISequenceParameterExtension
    {
        private Type[] m_tracks = { typeof( GMStringTrack ) };

        /// <summary>
        /// No initialiser, so this is false.
        /// </summary>
        public bool HasContextMenu { get; }

        public SequenceCanvasGizmo[] Gizmos { get; }

        public bool IntroducesNewTrack => true;

        private Type[] m_types = { typeof( string ) };

        private ParameterTrackDescriptor[] m_paramdescriptors = { new ParameterTrackDescriptor( "SequenceTrack_ParamString", typeof( string ) ) };
        public ParameterTrackDescriptor[] ParameterTrackDescriptors => m_paramdescriptors;

        public Type[] IntroducedTracks => m_tracks;

        public SequenceParameter[] Parameters { get; }

        #region Track-Related

        /// <summary>
        /// Null means the extension is tied to no resource types.
        /// </summary>
        public Type[] SupportedResources => null;

        public bool SupportsTypeAsTrack( Type _type )
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck( m_types, _type );
        }

        public GMBaseTrack CreateTrack( Type _type )
        {
            // The requested type is ignored; a GMStringTrack is always made.
            return new GMStringTrack();
        }

        public void OnPostTrackCreate( GMBaseTrack track )
        {
        }

        #endregion

        public bool IntroducesNewKeyframe => true;

        public bool SupportsTypeAsKeyframe( Type _type )
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck( m_types, _type );
        }

        public IKeyframeData CreateKeyframe( object _value )
        {
            if( _value is string )
            {
                return new StringKeyframe( (string)_value );
            }
            else
            {
                // Values that are not strings are stored as their ToString text; for example, 42
                // becomes "42".
                return new StringKeyframe( _value.ToString() );
            }
        }

        public Type GetKeyframeType( object _value )
        {
            return typeof( StringKeyframe );
        }

        #region Tag-Related

        public bool SupportsModifier( IModifier _tag )
        {
            Type tagtype = _tag.GetType();
            // Type equality is exact, so subclasses of these modifiers are not accepted.
            return tagtype == typeof( DisableModifier ) || tagtype == typeof( LinkModifier );
        }

        #endregion

        #region Context Menu

        public void OnTrackContextMenu( GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface )
        {
        }

        #endregion
    }
}
