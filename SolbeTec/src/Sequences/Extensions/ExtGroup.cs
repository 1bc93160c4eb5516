using System;
using System.Text;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.Sequences.Extensions;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;


namespace SolbeTec.Sequences.Extensions
{
	// -------------------------------------------------------------------------
	// Extended component track. Does not introduce any keyframes and only holds
	// Modifiers. Used for grouping multiple tracks together.
	// -------------------------------------------------------------------------
	public class ExtGroup : ISequenceComponentExtension
	{
		// ---------------------------------------------------------------------
		// The member variables;
		// ---------------------------------------------------------------------
		private Type[]                      m_tracks            = new Type[1] {
            typeof(GMGroupTrack)
		};

        // ---------------------------------------------------------------------
        // The list of component templates for this track
        // ---------------------------------------------------------------------
        private ComponentTrackDescriptor[]  m_compdescriptors   = new ComponentTrackDescriptor[1] {
			new ComponentTrackDescriptor ("Track_Group", "Alice/component_group.png", typeof(GMGroupTrack))                                                    
		};

		/// <summary>
		/// These defaults define the group's parameters: scale starts at (1,1) with no limit, and
		/// origin starts at (0,0) limited to the item size.
		/// </summary>
		private SequenceParameter[]         m_parameters        = new SequenceParameter[2]
		{
			SequenceParameter.CreationLinearFloat("scale", eBuiltinTrack.Scale, SequenceParameter.eValueLimit.LimitNone,
				new SequenceParameter.KeyChannel[]
				{
					new SequenceParameter.KeyChannel(1.0f, "Track_Param_Channel_X", ChannelColours.Blue, 0.0f, 0.0f),
					new SequenceParameter.KeyChannel(1.0f, "Track_Param_Channel_Y", ChannelColours.Red, 0.0f, 0.0f)
				}
			),
			SequenceParameter.CreationLinearFloat("origin", eBuiltinTrack.Origin, SequenceParameter.eValueLimit.LimitItemSize,
				new SequenceParameter.KeyChannel[]
				{
					new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_X", ChannelColours.Blue, 0.0f, 0.0f),
					new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_Y", ChannelColours.Red, 0.0f, 0.0f)
				}
			)
		};

		
		// ---------------------------------------------------------------------
		// Construction and assignment
		// ---------------------------------------------------------------------
		public ExtGroup()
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
			// Creating a group always adds a new track.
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
				// A null here means that group tracks are not filtered by resource.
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
				// The single descriptor maps the "Track_Group" template to GMGroupTrack.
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
				// Only the group track itself is introduced, and children are added in
				// OnPostTrackCreate.
				return m_tracks;
			}
		}
		
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Returns true if this extension supports the give type as a new track.
		/// </summary>
		public bool SupportsTypeAsTrack(Type _type)
		{
			// Only GMGroupTrack is recognised as a track type.
			return SequenceExtensionManager.DefaultTypeSupportCheck(m_tracks, _type);
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Create a new track instance given the type.
		/// </summary>
		/// <param name="_type">The type of track that will be created.</param>
		public GMBaseTrack CreateTrack(Type _type)
		{
			// Every request gets a group track, named with the localised default group name.
			return new GMGroupTrack()
			{
				name = Language.GetString("SequenceTrackGroupName")
			};
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Sometimes there is a need to perform some additional localised response
		/// after the track has been created.
		/// </summary>
		public void OnPostTrackCreate(GMBaseTrack track)
		{
			// If the track is not a GMGroupTrack, the `as` cast passes null to the helper.
			GroupTrackHelper.AddGroupCreationTracks(track as GMGroupTrack);
		}
		
		
		/// <summary>
		/// Exposes scale and origin, which the dope sheet key's curve limits read through the
		/// builtin parameter lookup.
		/// </summary>
		public SequenceParameter[]      Parameters  => m_parameters;
		
		
		// ---------------------------------------------------------------------
		// Keyframes.
		// ---------------------------------------------------------------------
		public bool             IntroducesNewKeyframe
		{
			get
			{
				// Groups carry only parameter tracks and introduce no keyframe type of their own.
				return false;
			}
		}

		// ---------------------------------------------------------------------
		/// <summary>
		/// Returns true if this extension holds parameters that the given keyframe supports.
		/// </summary>
		public bool SupportsTypeAsKeyframe(Type _type)
		{
			// No keyframe type belongs to the group itself.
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
			// No keyframes are supported, so no keyframe type is ever returned.
			return null;
		}
		
		
		// ---------------------------------------------------------------------
		// Tags/Modifiers
		// ---------------------------------------------------------------------
		public bool             SupportsModifier(IModifier _tag)
		{
			// The exact runtime type is compared, so only Invisible and Disable modifiers are
			// accepted, not subclasses.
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
