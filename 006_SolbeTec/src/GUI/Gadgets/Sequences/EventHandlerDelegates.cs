using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public delegate void TrackCallback(GMBaseTrack _track);
	public delegate void CanvasItemUpdated(CanvasItem _item);
	/// <summary>
	/// A change is identified by parameter name plus channel. The value is boxed as object, so
	/// receivers must cast it to the parameter's type.
	/// </summary>
	public delegate void TrackDeltaUpdated(GMBaseTrack _parentTrack, string _paramName, int _channel, object _value);
	public delegate void AssetTrackAddedDel(GMBaseTrack _track, ResourceBase _assetId);
    public delegate void ToolboxSelectionCallback(IList<CanvasItem> _items);
	public delegate void AutoRecordChanged(bool _autoRecord);
	public delegate void DeleteEventPin(EventPin _pin);
	public delegate void DeleteMomentPin(MomentPin _pin);
	/// <summary>
	/// The result pairs a flag with a string; both are left to the caller to interpret.
	/// </summary>
	public delegate Tuple<bool, string> TrackFilterDelegate(GMBaseTrack _track);
	public delegate void TracksUpdated(List<Dope_Sheet.IDopeSheetModel> _items);

	/// <summary>
	/// Indicates that a sequence animation curve has been updated
	/// (ie some editor functionality).
	/// </summary>
	/// <param name="_property"></param>
	public delegate void AnimationCurveUpdated(string _property);
    /// <summary>
    /// Interface that augments the functionality of the <see cref="CanvasItem"/> for items that are able to be inspected (shown in the <see cref="Inspector.Inspector"/>)
    /// </summary>
    public interface ICanvasItemInspectable : IInspectable
    {
        /// <summary>
        /// Gives the canvas item behind the inspected object, so the inspector can reach it.
        /// </summary>
        CanvasItem CanvasItem { get; }
    }

	/// <summary>
	/// An element that can be rendered on the sequence canvas
	/// </summary>
	public interface ICanvasElement
	{
		/// <summary>
		/// Each of the four render passes gets the elapsed time and the canvas layout. Only the
		/// gizmo pass also gets the DPI pixel-to-screen factor. ChildElements is settable, so the
		/// child list can be swapped wholesale.
		/// </summary>
		rect GlobalBounds { get; }
		bool Deactivated { get; }
		bool Locked { get; }
		IList<ICanvasElement> ChildElements { get; set; }

		void RenderElement(TimeSpan _deltatime, GUILayout _canvasLayout);
		void RenderGhostedElement(TimeSpan _deltatime, GUILayout _canvasLayout);
		void RenderGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, float dpiPixelToScreenConversion);
		void RenderOverlays(TimeSpan _deltatime, GUILayout _canvasLayout);
	}

	/// <summary>
	/// Implemented by the animation curve widget, any code that uses the Animation
	/// Curve Widget to edit the parameter curve for a sequence parameter track
	/// needs to implement this interface that extends WTTrackAnimCurve.  It is used
	/// by the sequence model to manage the state of the animation curve editor when
	/// the embed state of the curve is change, or when animation of a track is
	/// turned on or off
	/// </summary>
	public interface ISequenceAnimCurveHost
	{
		/// <summary>
		/// Embeds the animation curve in the canvas
		/// </summary>
		void AnimCurve_ConvertToCurve();

		/// <summary>
		/// Bakes the animation curve into key frames on the canvas
		/// </summary>
		void AnimCurve_ConvertToKeys();

        ContextMenu AnimCurve_BuildContextMenu();

		/// <summary>
		/// Called by the sequence when the animation curve should be made the focus of the animation curve editor.
		/// </summary>
		/// <returns>True if the request was accepted</returns>
		bool RequestEdit();

		/// <summary>
		/// Mouse handlers for the curve editor panel. Only the wheel handler returns a bool; the
		/// button handlers report nothing back.
		/// </summary>
		void ACEPanel_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons);
		void ACEPanel_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons);
		void ACEPanel_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons);
		bool ACEPanel_MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons);

		/// <summary>
		/// Returns the IDE module that owns this host.
		/// </summary>
		IProvideIDE GetModuleOwner();
	}

	/// <summary>
	/// Called when a curve track needs to be removed from the canvas, but the curve still need to be used to record a track.  Used in some sqs legacy handling
	/// </summary>
	public delegate void AbortTrackLinkCallback();

	/// <summary>
	/// Called when a curve point needs to be recorded after being created by a user's editing action in the animcurve editor or the viewport.
	/// </summary>
	/// <param name="_sender"></param>
	public delegate void BeginTrackLinkCallback(SequenceTrackModel _sender);

	/// <summary>
	/// Called when a curve track needs to be completed against a track.(after the default keyframe exists)  again this is for legacy sqs handling
	/// </summary>
	/// <param name="_sender"></param>
	/// <param name="_target"></param>
	public delegate void CompleteTrackLinkCallback(SequenceTrackModel _sender, SequenceTrackModel _target);

	/// <summary>
	/// Lets the sequence push its state into the curve editor: which conversion buttons are
	/// enabled, the time range, the pixel margins and read-only mode.
	/// </summary>
	public interface ISeqAnimCurveEditor
	{
        void EnableSequenceButtons(bool _bCanEmbed, bool _bCanConvertToKeys, string _convertCurveLabel);
        void SetAnimCurveSequenceRange(float _start, float _end);
        void SetSequencePixelMargins(float _left, float _right);
		void ShowRangeDialog(point _screenPos);
        void SetReadOnlyMode(bool _readOnly);
	}

	/// <summary>
	/// Delegate called when the curve is attempted to be used on a track, and the track already has an animation curve against it.
	/// </summary>
	/// <param name="_animCurve">the anim curve attempting to be attached</param>
	/// <param name="_track">the track.</param>
	/// <returns></returns>
	public delegate bool SharedAnimCurveWarningDel(GMAnimCurve _animCurve, GMParameterTrack _track);
}
