/*
 * Indicator button for one banner slide. Clicking it highlights the button, restores the
 * previously active button's normal style, and asks the banner to move to this slide.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
	public class StartScreenSlideButton : PointerToggleButton
	{
		public StartScreenBanner Banner;

		/// <summary>
		/// Static, so a single active button is shared by all instances.
		/// </summary>
		private static StartScreenSlideButton m_activeButton;

		public StartScreenSlideButton()
		{
			StyleName = "sp_banner_slide_button";
			OnMouseUp += MouseClick;
		}

		public void MakeCurrent()
		{
			if(m_activeButton != null)
				m_activeButton.StyleName = "sp_banner_slide_button";

			m_activeButton = this;
			StyleName = "sp_banner_slide_button_active";
		}

		void MouseClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Returns unless the lowest bit of SysFlags is set.
			if(((long)SysFlags & 1L) == 0)
				return;

			MakeCurrent();

			if(Banner != null)
				Banner.MoveTo(this);
		}
	}
}
