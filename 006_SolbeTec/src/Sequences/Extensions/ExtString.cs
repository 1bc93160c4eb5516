/*
 * Sequence parameter extension for string values. It creates GMStringTrack tracks and
 * StringKeyframe keyframes, turning non-string values into text with ToString. It allows only the
 * disable and link modifiers and adds no context menu entries.
 */
using System;
namespace SolbeTec.Sequences.Extensions
{
	public class ExtString : ISequenceParameterExtension
	{
		public Resources.IKeyframeData CreateKeyframe(object _value)
		{
			// A non-string value is stored as its ToString text, so 5 becomes "5".
			if (_value is string)
				return new Resources.StringKeyframe((string)_value);
			return new Resources.StringKeyframe(_value.ToString());
		}

		public Resources.GMBaseTrack CreateTrack(Type _type)
		{
			return new Resources.GMStringTrack();
		}

		public void OnPostTrackCreate(Resources.GMBaseTrack track)
		{
		}


		public Type GetKeyframeType(object _value)
		{
			return typeof(Resources.StringKeyframe);
		}

		public bool SupportsModifier(Resources.IModifier _tag)
		{
			Type type=_tag.GetType();

			return type == typeof(Resources.DisableModifier) || type == typeof(Resources.LinkModifier);
		}

		public void OnTrackContextMenu(Resources.GMBaseTrack track, GUI.Gadgets.ContextMenu _menu, GUI.IWindowInterface _interface)
		{
		}

		public bool IntroducesNewTrack
		{
			get { return true; }
		}

		public bool IntroducesNewKeyframe
		{
			get { return true; }
		}

		public Type[] IntroducedTracks
		{
			get { return m_tracks; }
		}

		public bool SupportsTypeAsTrack(Type _type)
		{
			return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
		}

		public bool SupportsTypeAsKeyframe(Type _type)
		{
			return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
		}

		/// <summary>
		/// These getter-only properties are never assigned: HasContextMenu is false, and Gizmos and
		/// Parameters are null.
		/// </summary>
		public bool HasContextMenu{get;}
		public GUI.Gadgets.Sequences.Canvas.SequenceCanvasGizmo[] Gizmos{get;}
		public Type[] SupportedResources { get {return null;} }
		public ParameterTrackDescriptor[] ParameterTrackDescriptors { get{return m_paramdescriptors;} }
		public SequenceParameter[] Parameters{get;}
		
		private Type[] m_tracks={typeof(Resources.GMStringTrack)};
		/// <summary>
		/// Only string passes the track and keyframe type checks.
		/// </summary>
		private Type[] m_types={typeof(string)};
		private ParameterTrackDescriptor[] m_paramdescriptors=new ParameterTrackDescriptor[]{new ParameterTrackDescriptor("SequenceTrack_ParamString", typeof(string))};
	}
}
