/*
 * Defines a canvas element with bounds, deactivated and locked state, a child element list and
 * four render passes that share the same time and layout arguments. It also defines an inspectable
 * that exposes its canvas item, and two animation curve interfaces. One takes range, margin,
 * button and read-only settings; the other converts curves, builds menus, grants edits and takes
 * panel mouse input.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets.Sequences;

public interface ICanvasElement
{
	rect GlobalBounds { get; }

	bool Deactivated { get; }

	bool Locked { get; }

	IList<ICanvasElement> ChildElements { get; set; }

	void RenderElement(TimeSpan _deltatime, GUILayout _canvasLayout);

	void RenderGhostedElement(TimeSpan _deltatime, GUILayout _canvasLayout);

	void RenderGizmos(TimeSpan _deltatime, GUILayout _canvasLayout);

	void RenderOverlays(TimeSpan _deltatime, GUILayout _canvasLayout);
}

public interface ICanvasItemInspectable : IInspectable
{
	CanvasItem CanvasItem { get; }
}

public interface ISeqAnimCurveEditor
{
	void EnableSequenceButtons(bool _bCanEmbed, bool _bCanConvertToKeys, string _convertCurveLabel);

	void SetAnimCurveSequenceRange(float _start, float _end);

	void SetSequencePixelMargins(float _left, float _right);

	void ShowRangeDialog(point _screenPos);

	void SetReadOnlyMode(bool _readOnly);
}

public interface ISequenceAnimCurveHost
{
	void AnimCurve_ConvertToCurve();

	void AnimCurve_ConvertToKeys();

	ContextMenu AnimCurve_BuildContextMenu();

	bool RequestEdit();

	void ACEPanel_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons);

	void ACEPanel_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons);

	void ACEPanel_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons);

	/// <summary>
	/// The only panel mouse handler that returns a bool, and it receives both the vertical and
	/// horizontal wheel delta and value.
	/// </summary>
	bool ACEPanel_MouseWheel(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, eMouseButtons _buttons);

	IProvideIDE GetModuleOwner();
}
