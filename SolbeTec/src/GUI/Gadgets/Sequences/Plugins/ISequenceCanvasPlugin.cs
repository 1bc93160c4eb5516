/*
 * Declares a disposable canvas plugin that receives its SequenceCanvas through Initialize and then
 * takes update, mouse, render and keyboard calls. OnMouseDown, OnMouseOver,
 * ConsumeKeyboardShortcut, ShowContextMenu and OnDoubleClick return a bool.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;

namespace SolbeTec.GUI.Gadgets.Sequences.Plugins;

public interface ISequenceCanvasPlugin : IDisposable
{
	string CurrentCursor { get; }

	void Initialize(SequenceCanvas _canvas);

	void OnUpdate();

	void CancelAction();

	bool OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons);

	bool OnMouseOver(float _mousex, float _mousey);

	void OnMouseMove(float _mousex, float _mousey, float _deltax, float _deltay);

	void OnMouseUp(float _mousex, float _mousey);

	void OnRender(TimeSpan _deltatime);

	point SelectedPosition { get; }

	bool ConsumeKeyboardShortcut(string _input);

	bool ShowContextMenu();

	bool OnDoubleClick();
}
