using System;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.Sequences.Extensions;


namespace SolbeTec.Sequences.Extensions
{
	// -------------------------------------------------------------------------
	// Extended component track. Does not introduce any keyframes and only holds
	// Modifiers. Used for grouping multiple tracks together.
	// -------------------------------------------------------------------------
	public class ExtClippingMask : ISequenceComponentExtension
	{
		// ---------------------------------------------------------------------
		// The member variables;
		// ---------------------------------------------------------------------
		private Type[]                      m_tracks            = new Type[3] {
            typeof(GMClipMaskTrack), 
            typeof(GMClipMask_Mask), 
            typeof(GMClipMask_Subject) 
		};

        // ---------------------------------------------------------------------
        // The list of component templates for this track
        // ---------------------------------------------------------------------
        private ComponentTrackDescriptor[]  m_compdescriptors   = new ComponentTrackDescriptor[1] {
            new ComponentTrackDescriptor ("Track_ClipMask", "Alice/component_clipmask.png", typeof(GMClipMaskTrack))
        };


		// ---------------------------------------------------------------------
		// Construction and assignment
		// ---------------------------------------------------------------------
		public ExtClippingMask()
        {
		}
		
		
		// ---------------------------------------------------------------------
        /// <summary>
        /// Draw the parameters say Menus etc
        /// </summary>
		public bool         HasContextMenu
		{
			// This has no setter or initialiser, so it always reads false.
			get;
		}

		
		// ---------------------------------------------------------------------
        /// <summary>
        /// Overlay gizmos which are drawn by the Sequence canvas when the parameters
        /// are attached to a corresponsding element 
        /// </summary>
        public SequenceCanvasGizmo[] Gizmos          { get; }
        

		// ---------------------------------------------------------------------
		/// <summary>
		/// The component track will always introduce a new track, so returning true.
		/// </summary>
		public bool             IntroducesNewTrack
		{
			// Creating this component always adds a container track to the sequence.
			get
			{
				return true;
			}
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Return null because component tracks don't support resources and are
		/// not filtered by them.
		/// </summary>
		public Type[]           SupportedResources
		{
			get
			{
				// A null here means that no resource type filters this component.
				return null;
			}
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Returns all possible component compositions that this component supports,
		/// which is a combination of simple track types.
		/// </summary>
		public ComponentTrackDescriptor[]   ComponentTrackDescriptors
		{
			get
			{
				// The single descriptor ties the "Track_ClipMask" template to GMClipMaskTrack.
				return m_compdescriptors;
			}
		}
		
	
		// ---------------------------------------------------------------------
		/// <summary>
		/// Returns the types of track object that are introduced by default
		/// when a new instance of this track is created.
		/// </summary>
		public Type[]             IntroducedTracks
		{
			get
			{
				// The container, mask and subject types are all listed, so SupportsTypeAsTrack
				// recognises any of the three.
				return m_tracks;
			}
		}
		
		/// <summary>
		/// No parameters are defined, so this stays null, unlike the group extension.
		/// </summary>
		public SequenceParameter[]      Parameters  { get; }

		// ---------------------------------------------------------------------
		/// <summary>
		/// Returns true if this extension supports the give type as a new track.
		/// </summary>
		public bool SupportsTypeAsTrack(Type _type)
		{
			// The check is made against all three types in m_tracks, including the mask and
			// subject children.
			return SequenceExtensionManager.DefaultTypeSupportCheck(m_tracks, _type);
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Create a new track instance given the type.
		/// </summary>
		/// <param name="_type">The type of track that will be created.</param>
		public GMBaseTrack CreateTrack(Type _type)
		{
			// A container is always built whatever _type is, so passing a mask or subject type
			// still yields a full clip-mask track.
			GMClipMaskTrack maskcontainer = new GMClipMaskTrack();


			// The children are named and parented before they are added, so each one points back
			// to the container from the start.
			GMClipMask_Mask mask = new GMClipMask_Mask();
			mask.name = "mask";
			mask.parent = maskcontainer;

            GMClipMask_Subject subject = new GMClipMask_Subject();
			subject.name = "subject";
			subject.parent = maskcontainer;


			// The mask is added first and the subject second, and the canvas item finds them
			// through the adapter rather than by position.
			maskcontainer.tracks.Add(mask);
			maskcontainer.tracks.Add(subject);

            return maskcontainer;
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Sometimes there is a need to perform some additional localised response
		/// after the track has been created.
		/// </summary>
		public void OnPostTrackCreate(GMBaseTrack track)
		{
		}
		
		
		
		// ---------------------------------------------------------------------
		// Keyframes.
		// ---------------------------------------------------------------------
		public bool             IntroducesNewKeyframe
		{
			get
			{
				// Clipping masks hold no keyframes of their own, only those of their child tracks.
				return false;
			}
		}

		// ---------------------------------------------------------------------
		/// <summary>
		/// Returns true if this extension holds parameters that the given keyframe supports.
		/// </summary>
		public bool SupportsTypeAsKeyframe(Type _type)
		{
			return false;
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Create an instance of a keyframe based on the given data value.
		/// </summary>
		/// <param name="_value">The keyframe value.</param>
		/// <returns>An instance of an IKeyframeData representing the value.</returns>
		public IKeyframeData CreateKeyframe(object _value)
		{
			// No keyframes are supported, so creation always returns null.
			return null;
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Returns the Type representing the given value when it is to be used
		/// as keyframe.
		/// </summary>
		/// <param name="_value">The keyframe value.</param>
		/// <returns>The keyframe type that will be assigned.</returns>
		public Type GetKeyframeType(object _value)
		{
			return null;
		}
		
		
		// ---------------------------------------------------------------------
		// Tags/Modifiers
		// ---------------------------------------------------------------------
		public bool             SupportsModifier(IModifier _tag)
		{
			// The exact runtime type is compared, so a subclass of either modifier is not
			// accepted.
			Type t = _tag.GetType();
			return ((t == typeof(InvisibleModifier)) ||
					(t == typeof(DisableModifier)));
		}

		// ---------------------------------------------------------------------
		/// <summary>
		/// Allow the extension a chance to add additional specialised context menus.
		/// </summary>
		public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
		{
		}
	}
}
