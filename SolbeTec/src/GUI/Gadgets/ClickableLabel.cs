/*
 * Makes a Label react to the mouse: on enter it swaps to MouseOverStyle, on leave it restores the
 * style captured at enter, and on mouse down it invokes ClickAction if one is set.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
	public class ClickableLabel : Label
	{
		/// <summary>
		/// The style name captured on the most recent mouse enter, which is restored on leave.
		/// </summary>
		string mOriginalStyle;

		public ClickableLabel ()
		{
			AttachMouseEvents ();
		}

		public ClickableLabel (string _caption)
			: base(_caption)
		{
			AttachMouseEvents ();
		}

		private void AttachMouseEvents()
		{
			// Mouse handling is switched on so the enter, leave and down callbacks below receive
			// events.
			this.HandleMouseEvents = true;

			OnEnter.DoEveryTime((_mx, _my, _buttons) =>
			{
				mOriginalStyle = StyleName;
				if(!string.IsNullOrEmpty(MouseOverStyle))
					StyleManager.Set(this, MouseOverStyle);
			});

			OnLeave.DoEveryTime((_mx, _my, _buttons) =>
			{
				if(!string.IsNullOrEmpty(mOriginalStyle))
					StyleManager.Set(this, mOriginalStyle);
			});

			// The action fires on press, not on release.
			OnMouseDown.DoEveryTime((_mx, _my, _buttons) =>
			{
				if(this.ClickAction != null)
					this.ClickAction();
			});
		}

		[CSS("mouse_over_style", "style when mouse is over the label", eCSSMode.Style)]
		public string MouseOverStyle { get; set; }
		public Action ClickAction { get; set; }
	}
}
