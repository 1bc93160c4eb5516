/*
 * Shows one side-panel media entry as a clickable image tile that opens its link in a browser.
 * Init fetches the image through the download cache, and a callback fills the texture fields.
 * Render draws the image only once it has loaded, and hovering switches the content colour from
 * black to white. A per-frame tick from the window manager moves a fade value toward 1 while
 * hovered and toward 0 otherwise. Destroy detaches that tick and releases the image references.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
	internal class SSMediaPanel : ScrollPanel
	{
		private ImageRef m_image;
		private TextureRef m_imageTex;

		private ImageRef m_modalImage;
		private TextureRef m_modalTex;

		private string m_link;
		private string m_title;
		/// <summary>
		/// The fade value is kept in 0..1; at a rate of 3 per second a full fade takes about a
		/// third of a second.
		/// </summary>
		private float m_modalAlpha = 0;
		private bool m_bMouseOver = false;
		private static float s_fadeRate = 3.0f;
		/// <summary>
		/// Slot index used in the analytics click label; for example, position 2 gives
		/// "side_panel:2".
		/// </summary>
		private int m_position = 0;

		public SSMediaPanel(int _position)
		{
			m_position = _position;

			HandleMouseEvents = true;
			OnClientRender += ClientRender;
			OnEnter += MouseEnterEvent;
			OnLeave += MouseLeaveEvent;
			OnMouseDown += MouseDownEvent;
			WindowManager.OnProcess += TickEvent;

			StyleName = "ss_tooltip_frame";
			ContentColour = Colour.NOALPHA_Black;
		}

		public void Init(SidePanelItem _data)
		{
			m_link = _data.link;
			m_title = _data.title;

			// The callback may run later. A null filename leaves both image fields null, so the
			// tile never draws and stays black on hover.
			SSDownloadCache.GetImageFile(_data.image_url, "Media" , (_filename) =>
			{
				if(_filename != null)
				{
					m_imageTex = TextureManager.Load(_filename);
					m_image = m_imageTex.GetActualTexture().ImageRef;
					// Paired with the DecRefCount in Destroy.
					m_image?.IncRefCount();
				}
			});
		}

		private void MouseEnterEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			m_bMouseOver = true;

			if(m_imageTex != null)
			{
				// Compares against a nullable bool, so this holds only when the image exists and
				// did not fail to load.
				if(false == m_image?.LoadFailed )
				{
					ContentColour = Colour.White;
				}
			}
		}

		private void MouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			m_bMouseOver = false;
			ContentColour = Colour.NOALPHA_Black;
		}

		private void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if(!string.IsNullOrEmpty(m_link) && Uri.IsWellFormedUriString(m_link, UriKind.Absolute))
			{
				StartScreenModule.Analytics_SendMarketingClick(String.Format("side_panel:{0}", m_position), m_title, m_link);
				IDE.OpenBrowser(m_link, false);
			}
		}
		
		private void TickEvent(TimeSpan _delta)
		{
			// With no modal texture both nullable comparisons are false, so the fade still runs.
			if( false == m_modalTex?.IsLoaded || true == m_modalImage?.LoadFailed)
			{
				return;
			}

			float previousAlphaValue = m_modalAlpha;
			// Example: a 16 ms frame adds or removes 0.048.
			float amountToAdd = (float)_delta.TotalSeconds * s_fadeRate;
			if(m_bMouseOver)
			{
				m_modalAlpha += amountToAdd;
			}
			else
			{
				m_modalAlpha -= amountToAdd;
			}

			m_modalAlpha = MathHelper.Clamp(m_modalAlpha, 0, 1);	// needs to stay between 0 and 1

			// Need to request a render only if the value has changed
			if(m_modalAlpha != previousAlphaValue)
				RequireRender = true;
		}
		
		private void ClientRender(TimeSpan _deltatime, rect _contentArea)
		{
			if(m_imageTex != null)
			{
				if(false == m_image?.LoadFailed)
				{
				
					// Left and top start at 2, while right and bottom stop 2 short of the content
					// area's edges.
					rect texdim = new rect(2, 2, _contentArea.right - 2, _contentArea.bottom-2);
					
					Scene.DrawTexturedQuadRegion(m_imageTex, texdim, new rect(0, 0, m_imageTex.width, m_imageTex.height));
				}
			}
		}

		public override void Destroy()
		{
			// Without this the window manager keeps calling TickEvent on a destroyed panel.
			WindowManager.OnProcess -= TickEvent;

			if( null != m_imageTex )
			{
				m_image?.DecRefCount();
				m_imageTex.Dispose();
			}

			if( null != m_modalTex )
			{
				m_modalImage?.DecRefCount();
				m_modalTex?.Dispose();
			}

			base.Destroy();
		}
	}
}
