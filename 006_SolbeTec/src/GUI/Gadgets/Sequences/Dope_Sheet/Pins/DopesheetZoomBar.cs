/*
 * Turns a drag on the dope sheet zoom bar into pixel distances, reported through BarDragged. A
 * press records the mouse x and subscribes Bar_Drag to mouse moves, and a release unsubscribes it.
 * IsDragging stops a second press from subscribing twice.
 */
using System.Collections.Generic;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI;
using SolbeTec.Storage;
using SolbeTec.Graphics.Utils;
using SolbeTec.Graphics;
using SolbeTec.Sequences;
using SolbeTec.Core.Utils.Undo;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Undo.Undos;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	public delegate void DopesheetZoomBarMovedCallback(float _distance);

	public class DopesheetZoomBar : ScrollPanel
	{
		private float m_mouseX;

		public bool IsDragging { get; set; }

		public WeakEventStruct<DopesheetZoomBarMovedCallback> BarDragged = new WeakEventStruct<DopesheetZoomBarMovedCallback>();
		private float m_parentScroll;

		public DopesheetZoomBar() 
		{
			this.StyleName = "dope_sheet_zoom_bar";
			this.HandleMouseEvents = true;
			this.OnMouseDown.DoEveryTime(ZoomBar_MouseDown);
			this.OnMouseUp.DoEveryTime(ZoomBar_MouseUp);
		}

		void ZoomBar_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (this.IsDragging == false)
			{
				this.m_mouseX = _mousex;
				this.OnMouseMove.DoEveryTime(Bar_Drag);
				this.IsDragging = true;
			}
		}
		
		private void Bar_Drag(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (this.IsDragging == false) return;

			// m_mouseX stays at the press point unless the bar moves, so each move reports the
			// distance from the press. If a handler shifts Left by 5 pixels after a drag from 10
			// to 15, m_mouseX becomes 15.
			float PrevLeft = (Left == null) ? 0 : Left.ToPixels(this);

			if (_mousex != m_mouseX)
			{
				OnMouseDragged(m_mouseX, _mousex);
			}
			else return; //no need to adjust our left if the mouse is still at the same place

			//adjust our mouse cos our left may have changed...
			this.m_mouseX += (Left != null ? Left.ToPixels(this) : 0) - PrevLeft;
		}

		protected virtual void OnMouseDragged(float _prevX, float _newX)
		{
			float dist = _newX - _prevX;
			BarDragged.Throw(dist);
		}

		void ZoomBar_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (this.IsDragging == false) return;
			this.OnMouseMove.Remove(Bar_Drag);
			this.IsDragging = false;
		}
	}
}
