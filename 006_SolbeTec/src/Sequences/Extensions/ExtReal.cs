/*
 * Sequence parameter extension for real values. It creates GMRealTrack tracks and RealKeyframe
 * keyframes, either from an animation curve or from any value convertible to Single. It accepts
 * int and float as track and keyframe types, and allows the disable and link modifiers. Its track
 * context menu holds two interpolation check entries that behave like a pair of radio buttons,
 * each change being undoable.
 */
using System;

namespace SolbeTec.Sequences.Extensions
{
	public class ExtReal : ISequenceParameterExtension
	{
		public Resources.IKeyframeData CreateKeyframe(object _value)
		{
			// A curve is wrapped directly. Other values go through Convert.ChangeType, so int 3
			// becomes 3f; a value that cannot be converted is passed to YYDebug.BreakDebugger and
			// null is returned.
			Resources.GMAnimCurve curve = _value as Resources.GMAnimCurve;

			if (curve != null)
				return new Resources.RealKeyframe(curve, false);
				
			try
			{
				return new Resources.RealKeyframe((float)Convert.ChangeType(_value, TypeCode.Single));
			}
			catch
			{
				Core.Utils.YYDebug.BreakDebugger("SeqReal_Extension got unknown value type: " + _value.GetType(), "CreateKeyframe");
			}
			return null;
		}

		public Resources.GMBaseTrack CreateTrack(Type _type)
		{
			// _type is ignored; every track created here is a GMRealTrack.
			return new Resources.GMRealTrack();
		}

		public void OnPostTrackCreate(Resources.GMBaseTrack track)
		{
			
		}

		public Type GetKeyframeType(object _value)
		{
			return typeof(Resources.RealKeyframe);
		}

		public bool SupportsModifier(Resources.IModifier _tag)
		{
			// Exact type comparison, so subclasses of these two modifiers are rejected.
			Type type=_tag.GetType();

			return type == typeof(Resources.DisableModifier) || type == typeof(Resources.LinkModifier);
		}

		public void OnTrackContextMenu(Resources.GMBaseTrack track, GUI.Gadgets.ContextMenu _menu, GUI.IWindowInterface _interface)
		{
			Resources.GMRealTrack realTrack = (Resources.GMRealTrack)track;
			GUI.Gadgets.ContextMenu interpMenu=_menu.AddLocalisedSubMenu("ContextMenu_TrackInterpolation");
			// Declared before checkLerp's callback so that closure can untick it. It is still null
			// until checkOff is assigned, hence the guard.
			GUI.Gadgets.MenuEntry checkOff=null;
			GUI.Gadgets.MenuEntry checkLerp=interpMenu.AddLocalisedCheckBoxEntry("ContextMenu_TrackInterpLerp", (realTrack.interpolation==Resources.eInterpolationMode.LINEAR), delegate(bool _value)
			{
				if (_value && realTrack.interpolation!=Resources.eInterpolationMode.LINEAR)
				{
					Core.Utils.UndoManager.DoUndoableAction("Change real mode", track, delegate(){realTrack.interpolation = Resources.eInterpolationMode.LINEAR;});
					
					if (checkOff!=null)
						checkOff.Checked=false;
				}
			});
			checkOff=interpMenu.AddLocalisedCheckBoxEntry("ContextMenu_TrackInterpOff", (realTrack.interpolation==Resources.eInterpolationMode.NONE), delegate(bool _value)
			{
				// Ticking one mode changes the track inside an undoable action and unticks the
				// other entry. Unticking an entry does nothing.
				if (_value && realTrack.interpolation!=Resources.eInterpolationMode.NONE)
				{
					Core.Utils.UndoManager.DoUndoableAction("Change real mode", track, delegate(){realTrack.interpolation = Resources.eInterpolationMode.NONE;});
					checkLerp.Checked=false;
				}
			});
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

		public GUI.Gadgets.Sequences.Canvas.SequenceCanvasGizmo[] Gizmos{get; private set;}
		/// <summary>
		/// The context menu is on; Gizmos and Parameters are never assigned and stay null.
		/// </summary>
		public bool HasContextMenu{get; private set;} = true;
		public Type[] SupportedResources { get {return null;} }
		public ParameterTrackDescriptor[] ParameterTrackDescriptors { get{return m_paramdescriptors;} }
		public SequenceParameter[] Parameters{get; private set;}

		private Type[] m_tracks={typeof(Resources.GMRealTrack)};
		/// <summary>
		/// Both int and float pass the type checks for tracks and keyframes.
		/// </summary>
		private Type[] m_types={typeof(int), typeof(float)};
		private ParameterTrackDescriptor[] m_paramdescriptors=new ParameterTrackDescriptor[]{new ParameterTrackDescriptor("SequenceTrack_ParamReal", typeof(float))};
	}
}
