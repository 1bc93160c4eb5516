/*
 * A style object for the multi-select origin gizmo button: it holds the gizmo's origin and size,
 * plus separate on and off styles that CSS can name. GetCurrentStyle lets a delegate supplied by
 * the caller pick a style for each MultiSelectOriginMode.
 */
using SolbeTec.GUI.Gadgets.Sequences.Timeline;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
	public class MultiSelectOriginGizmoButton : GUIStyle
	{
		#region CSS Properties
		[CSS("origin")]
		public ipoint Origin
		{ get; set; }
		[CSS("on")]
		public string Style_On
		{
			get { return On?.StyleName; }
			set
			{
				// The first assignment creates the style from the given name; later assignments
				// rename the existing On object in place, so it stays the same object.
				if (On == null)
				{
					On = new GUIStyle(value);
				}
				else
				{
					On.StyleName = value;
				}
			}
		}
		[CSS("off")]
		public string Style_Off
		{
			get { return Off?.StyleName; }
			set
			{
				if (Off == null)
				{
					Off = new GUIStyle(value);
				}
				else
				{
					Off.StyleName = value;
				}
			}
		}
		[CSS("gizmo_width")]
		public int Width
		{ get; set; }
		[CSS("gizmo_height")]
		public int Height
		{ get; set; }
		#endregion

		public GUIStyle On
		{ get; set; }

		public GUIStyle Off
		{ get; set; }

		public DetermineStyle StyleDelegate
		{ get; set; }

		public point position = new point(0, 0);

		public MultiSelectOriginGizmoButton(string _stylename, DetermineStyle _styleSelect)
		{
			this.StyleName = _stylename;
			StyleDelegate = _styleSelect;
		}

		public override void Destroy()
		{
			base.Destroy();
		}

		public GUIStyle GetCurrentStyle(MultiSelectOriginMode _mode)
		{
			// Falls back to On when no delegate is set or when the delegate returns null.
			return StyleDelegate?.Invoke(_mode) ?? On;
		}

		public delegate GUIStyle DetermineStyle(MultiSelectOriginMode _mode);
	}
}
