/*
 * Lets script assets be placed on code tracks, producing code keyframes that hold the script in
 * Id. It defines no parameters and no gizmos, and its type checks use the same single-entry
 * resource array as SupportedResources.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using System;

namespace SolbeTec.Sequences.Extensions
{
    public class ExtScript : ISequenceExtension
    {
        /// <inheritdoc />
        public bool HasContextMenu { get; } = false;
        /// <inheritdoc />
        public SequenceCanvasGizmo[] Gizmos { get; } = null;

        /// <inheritdoc />
        public bool IntroducesNewTrack { get; } = true;
        /// <summary>
        /// Only the code track type is introduced.
        /// </summary>
        private Type[] m_tracks = [ typeof(GMCodeTrack) ];
        /// <inheritdoc />
        public Type[] IntroducedTracks { get { return m_tracks; } }
        /// <summary>
        /// Shared by SupportedResources and both support checks.
        /// </summary>
        private Type[] m_types = [ typeof(GMScript) ];
        /// <summary>
        /// Null rather than an empty array, so a reader of Parameters gets null here.
        /// </summary>
        public SequenceParameter[] Parameters { get; } = null; // it has no parameters
        public Type[] SupportedResources
        {
            get { return m_types; }
        }

        #region Track Creation

        /// <inheritdoc />
        public bool SupportsTypeAsTrack(Type _type)
        {
            // Delegates to the shared manager check against GMScript.
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }
        
        /// <inheritdoc />
        public GMBaseTrack CreateTrack(Type _type) 
        {
            // Ignores the requested type and returns a new code track each call.
            return new GMCodeTrack();
        }

        /// <inheritdoc />
        public void OnPostTrackCreate(GMBaseTrack track)
        {
        }

        #endregion

        #region Keyframe Creation

        /// <inheritdoc />
        public bool IntroducesNewKeyframe { get; } = true;

        /// <inheritdoc />
        public bool SupportsTypeAsKeyframe(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }
        
        /// <inheritdoc />
        public IKeyframeData CreateKeyframe(object _value)
        {
            // Null and values that are not resources go to the null return.
            if (_value is ResourceBase)
            {
                // The keyframe stores the script asset in Id.
                return new CodeKeyframe()
                {
                    Id = (GMScript)_value
                };
            }
            return null;
        }
        
        /// <inheritdoc />
        public Type GetKeyframeType(object _value)
        {
            // Constant type, independent of _value.
            return typeof(CodeKeyframe);
        }

        #endregion

        #region Modifiers

        /// <inheritdoc />
        public bool SupportsModifier(IModifier _tag)
        {
            Type tagType = _tag.GetType();
            // Exact type comparison: only the three listed modifier classes pass, not their
            // subclasses.
            return tagType == typeof(DisableModifier) || tagType == typeof(LinkModifier) || tagType == typeof(InvisibleModifier);
        }

        /// <inheritdoc />
        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, GUI.IWindowInterface _interface)
        {
        }

        #endregion
    }
}
