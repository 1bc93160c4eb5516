/*
 * Provides the scroll panel for a document window. It computes its scrollable extent from the
 * layout's child area plus padding for overscroll, the scroll bars and one extra line. That extent
 * is cached until the child area's size changes. When the scroll-bar adjustments change, the
 * cached child rect is cleared, so the next read rebuilds the extent with the new values. Key
 * presses go to the owning window's handler, and both scroll bars are built around that window.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.TextEditor2;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
	public sealed class DocumentScrollPanel : ScrollPanel
	{
		#region Fields

		private float prevRightAdjust;
		private float prevBottomAdjust;
		private rect prevChildAreaRect;
		private rect totalScrollAreaRect;
		private readonly DocumentWindow window;

		#endregion

		#region Properties

		public override rect TotalScrollAreaRect
		{
			get
			{
				rect childAreaRect = m_layout.ChildAreaRect;
				// Recomputes only when nothing is cached or the width or height has moved. Example
				// with overscroll on: child 800x1000, line height 20, page 400, adjustments 12 and
				// 12 give height 1000+380+12+20=1412 and width 812.
				if (prevChildAreaRect is null ||
				    Math.Abs(prevChildAreaRect.w - childAreaRect.w) > float.Epsilon ||
				    Math.Abs(prevChildAreaRect.h - childAreaRect.h) > float.Epsilon)
				{
					totalScrollAreaRect = new rect(childAreaRect);
					if (TextEditorPanel.Options.AllowOverscroll)
						totalScrollAreaRect.h += VerticalPageSize - TextEditorPanel.Theme.LineHeight;
					totalScrollAreaRect.w += ScrollBarRightAdjustment;
					totalScrollAreaRect.h += ScrollBarBottomAdjustment;
					totalScrollAreaRect.h += TextEditorPanel.Theme.LineHeight;
					prevChildAreaRect = new rect(childAreaRect);
				}
				return totalScrollAreaRect;
			}
		}

		#endregion

		#region Constructors

		public DocumentScrollPanel(DocumentWindow window)
		{
			this.window = window ?? throw new ArgumentNullException(nameof(window));

			ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.HorizontalScroll |
			                   eScrollPanelFlags.AdjustToScrollBars;
			OverridesFlowKey = true;
			AcceptsFlow = true;
			OnKeyDown.DoEveryTime(window.DocumentWindow_OnKeyDown);
			OnAdjustedForScrollBars.DoEveryTime(DocumentScrollPanel_OnAdjustedForScrollBars);
		}

		#endregion

		protected override ScrollBar NewHorizontalScrollBar() =>
			new TextEditorPanelHorizontalScrollBar(window);

		protected override ScrollBar NewVerticalScrollBar() =>
			new TextEditorPanelVerticalScrollBar(window, this);

		private void DocumentScrollPanel_OnAdjustedForScrollBars(float left, float top, float right, float bottom)
		{
			// Unchanged right and bottom adjustments keep the cached extent.
			if (Math.Abs(right - prevRightAdjust) < float.Epsilon &&
			    Math.Abs(bottom - prevBottomAdjust) < float.Epsilon) return;

			prevChildAreaRect = null;
			prevRightAdjust = right;
			prevBottomAdjust = bottom;
		}
	}
}
