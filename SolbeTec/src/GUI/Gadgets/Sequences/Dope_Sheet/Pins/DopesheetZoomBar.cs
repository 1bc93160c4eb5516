/*
 * Turns a mouse drag on a styled scroll panel into horizontal deltas raised through BarDragged.
 * Mouse down records the pointer x and subscribes the move handler, each move with a new x raises
 * the distance from the recorded x, and mouse up unsubscribes the handler and clears IsDragging.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	using Core.Utils;

	public class DopesheetZoomBar : ScrollPanel
	{
		public WeakEventStruct<DopesheetZoomBarMovedCallback> BarDragged = new WeakEventStruct<DopesheetZoomBarMovedCallback>();
		private float m_mouseX;
		private float m_parentScroll;
		public bool IsDragging { get; set; }

		public DopesheetZoomBar()
		{
			StyleName = "dope_sheet_zoom_bar";
			HandleMouseEvents = true;

			OnMouseDown.DoEveryTime(ZoomBar_MouseDown);
			OnMouseUp.DoEveryTime(ZoomBar_MouseUp);
		}

		private void ZoomBar_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// The guard stops a second press from subscribing Bar_Drag twice before a release.
			if (!IsDragging)
			{
				m_mouseX = _mousex;
				OnMouseMove.DoEveryTime(Bar_Drag);
				IsDragging = true;
			}
		}

		private void Bar_Drag(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (!IsDragging)
			{
				return;
			}

			var prevX = Left == null ? 0.0f : Left.value;

			if (_mousex != m_mouseX)
			{
				OnMouseDragged(m_mouseX, _mousex);
			}
			else
			{
				return;
			}

			// The anchor advances only by how far listeners moved the bar: pressed at 100 and
			// moved to 110 with Left going from 20 to 30, the anchor becomes 110; if Left stays
			// put, it stays 100.
			m_mouseX += (Left != null ? Left.value : 0.0f) - prevX;
		}

		protected virtual void OnMouseDragged(float _prevX, float _newX)
		{
			float delta = _newX - _prevX;
			BarDragged.Throw(delta);
		}

		private void ZoomBar_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (!IsDragging)
			{
				return;
			}

			OnMouseMove.Remove(Bar_Drag);
			IsDragging = false;
		}
	}
}
