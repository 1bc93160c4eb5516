/*
 * Shows an animation curve's motion path in a borderless, closable IDE window. Initialise builds
 * the window and a PanArea, centres the pan view, creates the MotionPathDisplay and ties its
 * Cleanup to the window being destroyed. Render, key and mouse events from the pan area go to the
 * display, with mouse positions first mapped from render space to curve space. When the curve has
 * fewer than two channels, no handler is attached.
 */
using System;

using Core.CoreOS;
using Core.CoreOS.Input;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layouts;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Graphics.Sprites;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Plugins.CorePlugins.RoomEditor;

using CurvePoint = SolbeTec.Resources.GMAnimCurvePoint;
using CurvePointCol = SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMAnimCurvePoint>;

namespace SolbeTec.Plugins.CorePlugins.AnimCurveEditor
{
	class MotionPathWindow
	{
		#region Public Interface

		/// <summary>
		/// Only stores its arguments; Window stays null until Initialise runs.
		/// </summary>
		public MotionPathWindow(ModulePackage _ide, GMAnimCurve _animCurve)
		{
			Ide = _ide;
			m_animCurve = _animCurve;
		}

		public Window Window { get { return m_window; } }

		#endregion

		#region Internal

		void Destroy()
		{
			m_pathEditor.Cleanup();
		}

		#endregion

		#region Coordinate Conversions

		/// <summary>
		/// Undoes the view transform by dividing by ClipScale and then adding the clip offset. With
		/// scale 2 and offset (-100, -50), render (40, 20) becomes (-80, -40).
		/// </summary>
		private void RenderToCurve(float _rx, float _ry, out float _cx, out float _cy)
		{
			float cx = m_panArea.Layout.ClipOffsetX;
			float cy = m_panArea.Layout.ClipOffsetY;
			float cscale = m_panArea.Layout.ClipScale;
			_cx = _rx / cscale + cx;
			_cy = _ry / cscale + cy;
		}
		#endregion

		#region Render Handling

		private void ClientRender(TimeSpan _deltatime, rect _contentArea)
		{
			m_pathEditor.ClientRender(_deltatime, _contentArea);
		}

		public void OverlayRender(TimeSpan _deltatime, rect _contentArea)
		{
			m_pathEditor.OverlayRender(_deltatime, _contentArea);
		}

		#endregion

		#region Input Handling

		void MouseDownEvent(float _x, float _y, eMouseButtons _buttons)
		{
			float mx, my;
			RenderToCurve(_x, _y, out mx, out my);

			m_pathEditor.MouseDownEvent(mx, my, _buttons);
		}

		void MouseUpEvent(float _x, float _y, eMouseButtons _buttons)
		{
			float mx, my;
			RenderToCurve(_x, _y, out mx, out my);

			m_pathEditor.MouseUpEvent(mx, my, _buttons);
		}

		/// <summary>
		/// Hover state is updated before the move is handled, and both get the same curve
		/// coordinates and buttons.
		/// </summary>
		void MouseMoveEvent(float _x, float _y, eMouseButtons _buttons)
		{
			float mx, my;
			RenderToCurve(_x, _y, out mx, out my);

			m_pathEditor.MouseOver(mx, my, _buttons);
			m_pathEditor.MouseMoveEvent(mx, my, _buttons);
		}

		private bool KeyDownEvent(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
		{
			return m_pathEditor.KeyDownEvent(_key, _scanCode, _modifiers, _repeat);
		}

		/// <summary>
		/// The position and buttons are dropped; the display gets no arguments.
		/// </summary>
		void MouseDoubleClickEvent(float _x, float _y, eMouseButtons _buttons)
		{
			m_pathEditor.MouseDoubleClickEvent();
		}

		#endregion

		#region Private

		public void Initialise()
		{
			m_window = new Window(eWindowFlags.NO_BORDER
				| eWindowFlags.CLOSABLE);
			Ide.WindowManager.SetOwner(m_window);
			Ide.WindowManager.AddWindow(m_window, false);
			Ide.WindowManager.SetFocus(m_window, true);

			m_panArea = new PanArea();
			m_window.AddChildGadget(m_panArea);

			// Attach the render callbacks
			if (m_animCurve.channels.Count >= 2)
			{
				m_panArea.OnClientRender += ClientRender;
				m_panArea.OnPostRender += OverlayRender;
                m_panArea.OnMouseDown += MouseDownEvent;
				m_panArea.OnMouseUp += MouseUpEvent;
				m_panArea.OnMouseMove += MouseMoveEvent;
				m_panArea.OnKeyDown += KeyDownEvent;
                m_panArea.OnMouseLeftDoubleClick += MouseDoubleClickEvent;
			}

			// Apply center based panning to the gadget by default
			GUILayout layout = m_panArea.Layout;
			// The scale is set first because both offsets below divide by it.
			layout.ClipScale = 1.0f;
			// Negative half-size offsets put curve (0, 0) at render (width/2, height/2). With an
			// 800x600 window and scale 1, the offsets are -400 and -300, so render (400, 300) maps
			// to (0, 0).
			layout.ClipOffsetX = -(m_window.Width.value / 2.0f) / layout.ClipScale;
			layout.ClipOffsetY = -(m_window.Height.value / 2.0f) / layout.ClipScale;

			m_pathEditor = new MotionPathDisplay(m_panArea, m_animCurve);

			// Setup destroyed callback
			m_window.OnDestroyed += _g => { Destroy(); return; };
		}

		#endregion

		#region Member Data

		ModulePackage Ide;
		Window m_window;
		PanArea m_panArea;
		GMAnimCurve m_animCurve;

		/// <summary>
		/// Receives every forwarded call and is assigned in Initialise.
		/// </summary>
		MotionPathDisplay m_pathEditor;

		#endregion
	}
}
