/*
 * Toggle button for the start-page banner's slides; the static m_activeButton, shared across all
 * instances, lets only one button wear the active style at a time. A click makes the button
 * current and asks its Banner to move to it.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SmartAssembly.Attributes;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
	[DoNotObfuscateType]
	public class StartPageSlideButton : PointerToggleButton
	{
		// Current button
		private static StartPageSlideButton m_activeButton;
		// Banner
		public StartPageBanner Banner;

		public StartPageSlideButton()
		{
			StyleName = "sp_banner_slide_button";

			OnMouseUp += MouseClick;
		}

		/// <summary>
		/// Reverts the previous active button to the normal style before claiming the active style,
		/// so switching never leaves two buttons highlighted.
		/// </summary>
		public void MakeCurrent()
		{
			if (m_activeButton != null)
				m_activeButton.StyleName = "sp_banner_slide_button";

			m_activeButton = this;
			StyleName = "sp_banner_slide_button_active";
		}

		private void MouseClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if ((SysFlags & GUIFlags.Disabled) != GUIFlags.Disabled)
				return;

			MakeCurrent();

			// Notify banner to transition
			if (Banner != null)
				Banner.MoveTo(this);
		}
	}
}
