/*
 * Registers a real-number parameter track with the sequence extension system. Int and float values
 * map to a GMRealTrack whose keyframes are RealKeyframes built from either an animation curve or a
 * number. The track accepts only the Disable and Link modifiers. Its context menu switches
 * interpolation between linear and off as undoable actions.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences.Extensions
{
    public class ExtReal : ISequenceParameterExtension
    {
        public bool HasContextMenu { get; } = true;

        /// <summary>
        /// There is no initialiser or setter, so this is always null.
        /// </summary>
        public SequenceCanvasGizmo[] Gizmos { get; }

        private Type[] m_tracks = { typeof( GMRealTrack ) };

        public bool IntroducesNewTrack => true;

        private Type[] m_types = { typeof( int ), typeof( float ) };

        private ParameterTrackDescriptor[] m_paramdescriptors = { new ParameterTrackDescriptor( "SequenceTrack_ParamReal", typeof( float ) ) };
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
            // Only int and float pass, as listed in m_types.
            return SequenceExtensionManager.DefaultTypeSupportCheck( m_types, _type );
        }

        public GMBaseTrack CreateTrack( Type _type )
        {
            // The requested type is ignored; a GMRealTrack is always made.
            return new GMRealTrack();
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
            GMAnimCurve anim_curve;
            // A curve value makes a curve-driven keyframe instead of a constant.
            if( ( anim_curve = _value as GMAnimCurve ) != null )
            {
                return new RealKeyframe( anim_curve );
            }

            try
            {
                // Any value Convert can turn into Single is accepted. For example, an int 3
                // becomes 3.0f.
                return new RealKeyframe( (float)Convert.ChangeType( _value, TypeCode.Single ) );
            }
            catch
            {
                // A value that cannot be converted breaks into the debugger and gives no keyframe.
                YYDebug.BreakDebugger( $"SeqReal_Extension got unknown value type: { _value.GetType() }" );
                return null;
            }
        }

        public Type GetKeyframeType( object _value )
        {
            return typeof( RealKeyframe );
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
            GMRealTrack realTrack = (GMRealTrack)track;
            ContextMenu interpmenu = _menu.AddLocalisedSubMenu( "ContextMenu_TrackInterpolation" );

            // Declared before lerp so that lerp's callback can clear it once it has been assigned.
            MenuEntry off = null;
            MenuEntry lerp = interpmenu.AddLocalisedCheckBoxEntry( "ContextMenu_TrackInterpLerp", realTrack.interpolation == eInterpolationMode.Linear, ( bool _value ) =>
            {
                // Unticking an entry does nothing. Only ticking a mode that differs from the
                // current one changes the track, and the other tick is then cleared by hand.
                if( _value && realTrack.interpolation != eInterpolationMode.Linear )
                {
                    UndoManager.DoUndoableAction( "Change real mode", track, () => realTrack.interpolation = eInterpolationMode.Linear );
                    if( off != null )
                        off.Checked = false;
                }
            } );
            // With any mode other than Linear or None, both entries start unticked.
            off = interpmenu.AddLocalisedCheckBoxEntry( "ContextMenu_TrackInterpOff", realTrack.interpolation == eInterpolationMode.None, ( bool _value ) =>
            {
                if( _value && realTrack.interpolation != eInterpolationMode.None )
                {
                    UndoManager.DoUndoableAction( "Change real mode", track, () => realTrack.interpolation = eInterpolationMode.None );
                    lerp.Checked = false;
                }
            } );
        }

        #endregion
    }
}
