/*
 * A clickable side-panel tile that shows one downloaded image and opens its link in the browser.
 * Init stores the link and title and asks the download cache for the image; the cache callback
 * records the file path and requests a redraw. ClientRender draws the image when a path is known,
 * and a theme background colour when no image is there yet or loading failed. Enter and leave
 * events track hovering, which draws a frame while the image is still uploading.
 */
using System;
using global::Core.CoreOS.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Themes;
using ThemeManager = SolbeTec.GUI.Themes.ThemeManager;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
	class SSMediaPanel : GUIBase
	{
		public SSMediaPanel(int _position)
		{
			m_position = _position;
			HandleMouseEvents = true;
			this.OnClientRender.DoEveryTime(ClientRender);
			this.OnEnter.DoEveryTime(MouseEnterEvent);
			this.OnLeave.DoEveryTime(MouseLeaveEvent);
			this.OnMouseDown.DoEveryTime(MouseDownEvent);
			
			StyleName = "ss_tooltip_frame";

			// If the theme palette has no "base_bg" entry, the fallback stays black.
			var palette = ThemeManager.CurrentTheme.ColourPalette;
			m_themeBaseBgColour = Colour.Black;
			if (palette.TryGetValue("base_bg", out var colString))
				m_themeBaseBgColour = new Colour(colString);
		}

		public void Init(SidePanelItem _data)
		{
			m_link = _data.link;
			m_title = _data.title;

			// The callback may run after Init returns. A null filename leaves the path empty, so
			// the tile keeps drawing its background colour.
			SSDownloadCache.GetImageFile(
				_data.image_url,
				"Media",
				delegate (string _filename)
				{
					if (_filename != null)
					{
						m_imageFilePath = _filename;
						RequireRender = true;
					}
				}
				);
		}

		private void ClientRender(TimeSpan _deltatime, rect _contentArea)
		{
			// Starting at STARTED means a tile without an image path still takes the background
			// branch below.
			var uploadResult = CachedTextureManager.DrawImageFromFileResult.STARTED;
			if (m_imageFilePath.Length > 0)
			{
				uploadResult = Scene.DrawImageFromFile(
					m_imageFilePath, _contentArea,
					Scene.eImageStretchAndAlignment.CentrePreservingAspect, RendererTextureFlags.Linear, RendererTextureMode.Clamp
				);
			}

			var baseRect = _contentArea;
			if (uploadResult == CachedTextureManager.DrawImageFromFileResult.STARTED || uploadResult == CachedTextureManager.DrawImageFromFileResult.EMPTY_WITH_ERROR)
			{
				// Show this colour if media was blank or errored for any reason.
				Scene.DrawQuad(baseRect, m_themeBaseBgColour);
			}
			else if (uploadResult == CachedTextureManager.DrawImageFromFileResult.UPLOADING && m_bMouseOver)
			{
				// When mouse is hovering over an uploading image with no other info, shade the background and border.
				Scene.DrawFrameBox(baseRect, baseRect.LongestSide * 0.02f, Colour.Black, Colour.White);
			}
		}

		private void MouseEnterEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			m_bMouseOver = true;
			RequireRender = true;
		}

		private void MouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			m_bMouseOver = false;
			RequireRender = true;
		}

		private void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if(!String.IsNullOrEmpty(m_link) && Uri.IsWellFormedUriString(m_link, UriKind.Absolute))
			{
				// The analytics label carries the tile position; position 2 gives "side_panel:2".
				StartScreenModule.Analytics_SendMarketingClick(String.Format("side_panel:{0}", m_position), m_title, m_link);
				IDE.OpenBrowser(m_link);
			}
		}

		private string m_link;
		private string m_title;
		private bool m_bMouseOver;
		private int m_position;
		/// <summary>
		/// Starts empty, not null, so the Length check in ClientRender works before the download
		/// finishes.
		/// </summary>
		private string m_imageFilePath = String.Empty;
		private Colour m_themeBaseBgColour;
	};
}
