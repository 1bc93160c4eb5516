/*
 * Runs an image carousel that scrolls a ring of slides sideways, cross-fading the arriving and
 * leaving slides, and opens a slide's link on click. AddSlide appends image, link, texture and
 * optional button entries and counts textures still loading. Start waits for those loads, then
 * hooks Tick into the window manager's process loop. LayoutUpdated sizes each slide, Tick advances
 * the pause, fade and scroll state, and RenderClient draws the strip from that state. Slide
 * buttons jump the carousel to their slide through MoveTo.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;


using global::Core.CoreOS.Graphics;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;

using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
	public sealed class StartScreenBanner : ScrollPanel
	{
		[CSS("slide_wait_ms", "The time to wait in milliseconds before moving to next slide")]
		public int SlideFrameTimeMs { get; set; }

		[CSS("default_image", "The default image to show if no cached images or offline")]
		public string DefaultImage
		{
			get
			{
				return m_defaultImage;
			}
			set
			{
				// Setting a new path releases the earlier default texture before loading the
				// replacement.
				m_defaultImage = GUIStyle.ResolveGUIPath(value);
				if (m_default != null)
					m_default.Dispose();
				m_default = TextureManager.Load(m_defaultImage, RendererTextureFlags.Linear);
			}
		}

		private const float MIN_ALPHA = 0.5f;
		private const float FADE_SPEED = 0.0006f;
		private readonly List<StartScreenSlideButton> m_buttons = new List<StartScreenSlideButton>();
		private List<TextureRef> m_textures = new List<TextureRef>();
		private readonly List<string> m_images = new List<string>();
		private readonly List<string> m_links = new List<string>();
		private rect[] m_slidedimensions = new rect[0];
		private float m_slidewidthsum;
		/// <summary>
		/// Above zero, the carousel is waiting and this counts milliseconds up from 1. Zero means
		/// it is scrolling toward m_next.
		/// </summary>
		private int m_pauseTimer = 1;
		private bool m_left_to_right;
		private float m_slideoffset;
		private rect m_slerpStart;
		private int m_fadeOut = 0;
		private int m_fadeIn = 0;
		/// <summary>
		/// m_index is the settled slide, m_next the slide to scroll to, and m_over the slide whose
		/// centre is nearest the content centre.
		/// </summary>
		private int m_index = 0;
		private int m_next = 0;
		private int m_over = 0;
		/// <summary>
		/// Fade progress from 0 to 1. The fade-in slide is drawn at this alpha and the fade-out
		/// slide at one minus it, neither below MIN_ALPHA.
		/// </summary>
		private float m_alpha = 1.0f;
		private string m_defaultImage;
		private int m_slideLoads;
		private bool m_startQueued;
		private TextureRef m_default;

		public StartScreenBanner()
		{
			SlideFrameTimeMs = 4000;
			StyleName = "sp_banner";
			OnClientRender.DoEveryTime(RenderClient);
			OnMouseDown.DoEveryTime(MouseClick);
			OnLayoutUpdate.DoEveryTime(LayoutUpdated);

			//Cursor handling
			int cursorId = -1;
			OnEnter.DoEveryTime(delegate (float a, float b, eMouseButtons c)
			{
				if (cursorId != -1)
					return;
				if (m_textures.Count == 0)
					return;
				if (StartScreenModule.Ide == null)
					return;
				cursorId = StartScreenModule.Ide.WindowManager.AddCursor("Pointer");
			});
			OnLeave.DoEveryTime(delegate (float a, float b, eMouseButtons c)
			{
				if (cursorId == -1)
					return;
				if (StartScreenModule.Ide == null)
					return;
				StartScreenModule.Ide.WindowManager.RemoveCursor(cursorId);
				cursorId = -1;
			});
			OnDestroyed.DoEveryTime(delegate
			{
				if (cursorId == -1)
					return;
				if (StartScreenModule.Ide == null)
					return;
				StartScreenModule.Ide.WindowManager.RemoveCursor(cursorId);
				cursorId = -1;
			});
		}

		public void MoveTo(StartScreenSlideButton _button)
		{
			m_pauseTimer = 0;
			m_next = m_buttons.IndexOf(_button);
			if (m_next != m_index)
			{
				m_fadeOut = m_index;
				m_fadeIn = m_next;
				// The slide that was fading in becomes the fade-out slide, so flipping alpha keeps
				// its opacity unchanged. For example, 0.8 becomes 0.2, and 1 - 0.2 is still 0.8.
				m_alpha = 1 - m_alpha;
			}
			SetDirection();
			// Scrolling restarts from the slide under the centre, so a click during a scroll
			// continues from where the strip is.
			m_slerpStart = m_slidedimensions[m_over];
		}

		private void Select(int _index)
		{
			if (m_slidedimensions == null || m_slidedimensions.Length <= _index)
				return;
			m_fadeOut = m_index;
			m_index = _index;
			if (m_index < 0) m_index = 0;
			m_next = m_index + 1;
			if (m_next >= m_images.Count) m_next = 0;
			SetDirection();
			m_fadeIn = m_index;
			m_slerpStart = m_slidedimensions[m_index];
		}

		/// <summary>
		/// Picks the shorter way round the ring from m_over to m_next. With 5 slides, m_over 0 and
		/// m_next 3, forward takes 3 steps and backward 2, so m_left_to_right becomes false.
		/// </summary>
		private void SetDirection()
		{
			if (m_images == null)
				return;
			//hit the turn around case
			if (m_next == m_over)
			{
				m_left_to_right = !m_left_to_right;
				return;
			}
			int steps_left = 0;
			int steps_right = 0;
			int i = m_over;
			//count how many steps we would take going forwards, eg. 1 2 3 4 5 - 1 -> 4 = 3
			while (i != m_next)
			{
				i++; steps_left++;
				if (i == m_images.Count) i = 0;
			}
			if (steps_left <= 1)
			{
				m_left_to_right = true;
				return;
			}
			i = m_over;
			//count how many steps we would take going backwards, eg. 1 2 3 4 5 - 1 -> 4 = 2
			while (i != m_next)
			{
				i--; steps_right++;
				if (i < 0) i = m_images.Count - 1;
			}
			m_left_to_right = steps_left <= steps_right;
		}

		private void Tick(TimeSpan _delta)
		{
			try
			{
				if (m_buttons == null || !m_buttons.Any() || m_index == -1 || m_textures == null || m_textures.Count == 0)
					return;

				//Get a current slowly increasing alpha so that single images look nice too
				float prevalpha = m_alpha;
				// With a 16 ms step, alpha rises by 0.0096, so a fade from 0 to 1 takes about 1.7
				// seconds.
				m_alpha += FADE_SPEED * _delta.Milliseconds;
				if (m_alpha > 1.0f)
					m_alpha = 1f;
				RequireRender = Math.Abs(prevalpha - m_alpha) > float.Epsilon;

				if (m_textures.Count == 1)
					return;

				//Waiting a while before moving on to next slide
				if (m_pauseTimer > 0)
				{
					m_pauseTimer += _delta.Milliseconds;
					// When the pause runs out, the next button is highlighted, the fade pair is
					// set and alpha is reset. The scroll begins on the following Tick.
					if (m_pauseTimer >= SlideFrameTimeMs)
					{
						if (m_buttons.Count > m_next && m_buttons[m_next] != null)
							m_buttons[m_next].MakeCurrent();
						m_fadeOut = m_index;
						m_fadeIn = m_next;
						m_pauseTimer = 0;
						m_alpha = 0;
					}
					return;
				}

				if (m_slidedimensions == null || m_slidedimensions.Length <= m_index)
					return;

				//Moving the slides to next image
				RequireRender = true;
				float centerx = RelativeContentRect.left + (RelativeContentRect.w * 0.5f);

				rect a = m_slerpStart;
				rect b = m_slidedimensions[m_next];

				double a_point = MathHelper.Distance(centerx, 0.0f, a.x + (a.w * 0.5f), 0.0f);
				double b_point = MathHelper.Distance(centerx, 0.0f, b.x + (b.w * 0.5f), 0.0f);

				// Speed follows the distance to the nearer end, so the scroll eases in and out,
				// and the +16 keeps it moving at both ends. For example, a nearer distance of 200
				// with a 16 ms step gives 216 * 0.096, about 20.7 pixels.
				float pixelspeed = ((float)Math.Min(a_point, b_point) + 16) * Math.Min(1f, 0.006f * _delta.Milliseconds);
				if (b_point <= pixelspeed)
				{
					//We (so close to) arrived at the position
					m_over = m_next;
					Select(m_next);
					m_slideoffset = 0;
					m_pauseTimer = 1;
					return;
				}

				if (m_left_to_right)
					m_slideoffset -= pixelspeed;
				else
					m_slideoffset += pixelspeed;

				// Keeps the offset within one strip width either way.
				if (m_slideoffset > m_slidewidthsum)
					m_slideoffset %= m_slidewidthsum;
				else if (m_slideoffset < -m_slidewidthsum)
				{
					while (m_slideoffset < -m_slidewidthsum) m_slideoffset += m_slidewidthsum;
				}

				float dist = float.MaxValue;
				for (int i = 0; i < m_slidedimensions.Length; i++)
				{
					rect r = m_slidedimensions[i];
					float d = Math.Abs((r.x + (r.w * 0.5f)) - centerx);
					if (d < dist)
					{
						m_over = i;
						if (d == 0.0f)
							return;
						dist = d;
					}
				}
			}
			catch (Exception e)
			{
				YYDebug.PrintException("StartPageBanner Tick failed", e);
			}
		}

		/// <summary>
		/// Images, links and textures stay aligned by index. A null button is skipped, so button
		/// indices match slide indices only when every slide has a button.
		/// </summary>
		public void AddSlide(string _image, string _link, StartScreenSlideButton _slideButton)
		{
			m_images.Add(_image);
			m_links.Add(_link);
			if (_slideButton != null)
				m_buttons.Add(_slideButton);

			TextureRef t = TextureManager.Load(_image);
			// A pending texture is counted and given linear filtering. The last load to finish
			// reruns a queued Start, so selection sees real sizes.
			if (!t.IsLoaded)
			{
				m_slideLoads++;
				Texture tube = t.GetActualTexture();
				tube.Filter = RendererTextureFlags.Linear;
				tube.ImageRef.OnLoad.DoOnce((ImageRef _img) =>
				{
					m_slideLoads--;
					if (m_slideLoads == 0 && m_startQueued)
					{
						Start(); //some things might be initialized too late due to async loading, so run Start() again when all images are loaded
					}
				});
			}
			m_textures.Add(t);
			DirtyLayout();
		}

		public void Start()
		{
			if (Destroyed)
				return;
			if (m_slideLoads == 0)
			{
				if (m_textures == null || m_textures.Count == 0)
					return;
				DirtyLayout();
				// Removing before adding keeps Tick registered once when Start runs again.
				WindowManager.OnProcess.Remove(Tick);
				WindowManager.OnProcess.DoEveryTime(Tick);
				// Selection waits for a layout pass, so m_slidedimensions covers every texture
				// before slide 0 is chosen.
				OnLayoutUpdate.DoOnce(delegate
				{
					Select(0);
					if (m_buttons.Any())
						m_buttons[0].MakeCurrent();
					m_pauseTimer = 1;
				});
			}
			else
			{
				m_startQueued = true;
			}
		}

		private void MouseClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			try
			{
				// The first link is the default. With several links, the last slide rectangle
				// containing the click point wins.
				string url = m_links.FirstOrDefault();
				if (m_links.Count > 1 && m_slidedimensions != null)
				{
					for (int i = 0; i < Math.Min(m_links.Count, m_slidedimensions.Length); i++)
					{
						rect d = m_slidedimensions[i];
						if (d.Contains(_mousex, _mousey))
						{
							url = m_links[i];
						}
					}
				}

				if (!String.IsNullOrEmpty(url) && Uri.IsWellFormedUriString(url, UriKind.Absolute))
				{
					StartScreenModule.Analytics_SendMarketingClick("banner", string.Empty, url);
					IDE.OpenBrowser(MacroExpansion.Expand(url));
				}
			}
			catch
			{
				Log.WriteLine(eLog.Critical, $"Start Page: Opening link failed.");
			}
		}

		private void LayoutUpdated(bool _updated, rect _contentarea, rect _cliparea)
		{
			if (m_textures == null)
				return;
			m_slidedimensions = new rect[m_textures.Count];

			m_slidewidthsum = 0f;
			for (int i = 0; i < m_textures.Count; i++)
			{
				TextureRef t = m_textures[i];
				if (!t.IsLoaded)
				{
					// Unloaded textures keep their raw size and add nothing to m_slidewidthsum.
					m_slidedimensions[i] = new rect(0, 0, t.width, t.height, true);
					continue;
				}

				//Fit and center
				float heightDifference = _contentarea.h / t.height;
				if (Math.Abs(heightDifference - (int)heightDifference) > float.Epsilon)
				{
					//Crop
					float cropAmount = MathHelper.Clamp((1f - heightDifference), 0f, 1f) * 0.5f;
					float cropHeight = t.height * cropAmount;
					m_slidedimensions[i] = new rect(0, (int)(-cropHeight * 0.5f), (int)(t.width * (heightDifference + cropAmount)), (int)(_contentarea.h + cropHeight), true);
				}
				else
				{
					//Perfect fit
					m_slidedimensions[i] = new rect(0, 0, _contentarea.w, _contentarea.h, true);
				}

				m_slidewidthsum += m_slidedimensions[i].w;
			}
		}

		/// <summary>
		/// Draws the specified _tex image to fill _contentArea, if image is wider than _contentArea it's clipped.
		/// Based on Scene.DrawTexturedQuadRegion.
		/// </summary>
		/// <param name="_tex"></param>
		/// <param name="_contentArea"></param>
		private void RenderSingleSlide(TextureRef _tex, rect _contentArea)
		{
			// Checks for 1 image carousel; needed to center-scale images properly (image width depends on area width).
			if(_tex.GetActualTexture() is null || _tex.width <= 0 || _tex.height <= 0 || _contentArea.w <= 0 || _contentArea.h <= 0)
				return;

			float imageWidthScaled = _tex.width * GUILayout.DPIPixelToScreenConversion;
			if (imageWidthScaled <= _contentArea.w)
			{
				// Width smaller, center image on screen. y not screen-scaled.

				float offset = (_contentArea.w - imageWidthScaled) * 0.5f;
				Scene.DrawTexturedQuadRegion(
					_tex,
					new rect(offset, 0, _contentArea.right - offset, _contentArea.bottom),
					new rect(0, 0, _tex.width, _tex.height));
			}
			else
			{
				// Clip image sides to fit on screen (image wider than contentArea, which is the clip area).

				float healthyOffset = ((imageWidthScaled - _contentArea.w) * 0.5f) * GUILayout.ScreenToDPIPixelConversion;
				rect texQuadRect = new rect(healthyOffset, 0, _tex.width - healthyOffset, _tex.height);
				Scene.DrawTexturedQuadRegion(_tex, _contentArea, texQuadRect);
			}
		}

		private void RenderClient(TimeSpan _deltatime, rect _contentarea)
		{
			if (m_textures == null)
				return;

			// Single display image - not a carousel, but proper aspect-scaled to fit rectangle.
			if (m_textures.Count == 1)
			{
				if (m_textures[0] is not null)
					RenderSingleSlide(m_textures[0], _contentarea);
				return;
			}

			if (m_default != null && m_textures.Any(t => !t.IsLoaded))
				Scene.DrawTexturedQuadRegion(m_default, _contentarea, new rect(0, 0, m_default.width, m_default.height));

			if (m_textures.Count <= 0)
				return;

			// The used flags apply the fade colours only to the first draw of each fade slide,
			// because a narrow ring can draw a slide twice. Every other draw uses MIN_ALPHA.
			bool used1 = false;
			bool used2 = false;
			var colourFunc = delegate (int _i)
			{
				Colour colour;
				if (!used1 && m_fadeIn == _i)
				{
					colour = new Colour(1.0f, 1.0f, 1.0f, Math.Max(MIN_ALPHA, m_alpha));
					used1 = true;
				}
				else if (!used2 && m_fadeOut == _i)
				{
					colour = new Colour(1.0f, 1.0f, 1.0f, Math.Max(MIN_ALPHA, 1.0f - m_alpha));
					used2 = true;
				}
				else
				{
					colour = new Colour(1.0f, 1.0f, 1.0f, MIN_ALPHA);
				}
				return colour;
			};

			//Left of wanted
			int position = (int)(m_slideoffset + ((_contentarea.w - m_slidedimensions[m_index].w) * 0.5f));
			int i = Math.Min(m_textures.Count - 1, m_index - 1);
			while (true)
			{
				if (i < 0)
					i = m_textures.Count - 1;
				TextureRef t = m_textures[i];
				rect d = m_slidedimensions[i];
				position -= (int)d.w;
				d.x = position;
				if (d.right <= _contentarea.left)
					break;
				Scene.DrawTexturedQuadRegion(t, d, new rect(0, 0, t.width, t.height), colourFunc(i));
				i--;
			}

			//Right of wanted
			position = (int)(m_slideoffset + ((_contentarea.w - m_slidedimensions[m_index].w) * 0.5f));
			i = Math.Max(0, m_index);
			while (true)
			{
				if (i >= m_textures.Count)
					i = 0;
				TextureRef t = m_textures[i];
				rect d = m_slidedimensions[i];
				d.x = position;
				position += (int)d.w;
				if (position >= _contentarea.left)
					Scene.DrawTexturedQuadRegion(t, d, new rect(0, 0, t.width, t.height), colourFunc(i));
				if (position > _contentarea.right)
					break;
				i++;
			}

		}

		/// <summary>
		/// A null texture list makes Tick, layout and rendering return early. Tick is also
		/// unregistered.
		/// </summary>
		public override void Destroy()
		{
			if (m_textures != null)
			{
				foreach (TextureRef t in m_textures)
				{
					t.Dispose();
				}
				m_textures = null;
			}
			if (m_default != null)
			{
				m_default.Dispose();
				m_default = null;
			}

			WindowManager.OnProcess.Remove(Tick);
			base.Destroy();
		}
	}

	public class StartScreenSlideButton : PointerToggleButton
	{
		/// <summary>
		/// Because this field is static, only one slide button across every banner carries the
		/// active style at a time.
		/// </summary>
		private static StartScreenSlideButton m_activeButton = null;
		public StartScreenBanner Banner;

		public StartScreenSlideButton()
			: base()
		{
			StyleName = "sp_banner_slide_button";
			OnMouseUp.DoEveryTime(MouseClick);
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
			// Clicks are ignored unless the lowest bit of SysFlags is set.
			if (((long)SysFlags & 1) == 0)
				return;
			MakeCurrent();
			if (Banner != null)
				Banner.MoveTo(this);
		}
	}
}
