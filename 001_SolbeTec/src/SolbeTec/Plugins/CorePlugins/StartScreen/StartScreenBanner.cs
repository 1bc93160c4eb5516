/*
 * Runs the start-screen banner carousel. Slides are added with an image, a link and an optional
 * indicator button, then Start hooks a per-frame Tick once every pending texture load has
 * finished. Each slide rests for SlideFrameTimeMs; Tick then scrolls a shared offset toward the
 * next slide and cross-fades two slides' alpha, and settling calls Select to advance the indices.
 * LayoutUpdated sizes each slide for the current height, and RenderClient draws the strip wrapping
 * around from the current slide. A click opens the link of the slide under the pointer, and
 * indicator buttons call MoveTo to jump to their slide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
	public sealed class StartScreenBanner : ScrollPanel
	{
		[CSS("slide_wait_ms", "The time to wait in milliseconds before moving to next slide", eCSSMode.UNKNOWN)]
		public int SlideFrameTimeMs { get; set; }
		
		[CSS("default_image", "The default image to show if no cached images or offline", eCSSMode.UNKNOWN)]
		public string DefaultImage {
			get { return m_defaultImage; }
			set
			{
				// Resolved through the GUI style path rules; any earlier default texture is
				// disposed before the new one loads.
				m_defaultImage = GUIStyle.ResolveGUIPath(value);
				m_default?.Dispose();
				m_default = SolbeTec.Graphics.TextureManager.Load(m_defaultImage);
			}
		}

		/// <summary>
		/// Indicator buttons. AddSlide skips null buttons, so this list can be shorter than the
		/// image and link lists.
		/// </summary>
		private readonly List<StartScreenSlideButton> m_buttons = new List<StartScreenSlideButton>();
		private List<SolbeTec.Graphics.TextureRef> m_textures = new List<SolbeTec.Graphics.TextureRef>();
		private readonly List<string> m_images = new List<string>();
		private readonly List<string> m_links = new List<string>();
		
		private const float MIN_ALPHA = 0.5f;
		/// <summary>
		/// Alpha gained per millisecond; going from 0 to 1 takes about 1667 ms.
		/// </summary>
		private const float FADE_SPEED = 0.0006f;
		/// <summary>
		/// Per-slide size rectangles, rebuilt by LayoutUpdated with one entry per texture.
		/// </summary>
		private SolbeTec.Core.Utils.rect[] m_slidedimensions = new SolbeTec.Core.Utils.rect[0];
		/// <summary>
		/// Total width of the loaded slides, used to wrap m_slideoffset.
		/// </summary>
		private float m_slidewidthsum;
		private bool m_left_to_right;
		private float m_slideoffset;
		private SolbeTec.Core.Utils.rect m_slerpStart;
		/// <summary>
		/// m_fadeIn and m_fadeOut name the slides whose alpha follows m_alpha. m_index is the
		/// current slide, m_next the target, and m_over the slide nearest the panel centre.
		/// </summary>
		private int m_fadeOut;
		private int m_fadeIn;
		private int m_index;
		private int m_next;
		private int m_over;
		/// <summary>
		/// Above zero means the banner is resting and counting milliseconds; zero means a
		/// transition is in progress. Settling sets it to 1 so counting resumes.
		/// </summary>
		private int m_pauseTimer = 1;
		private float m_alpha = 1;
		private string m_defaultImage;
		/// <summary>
		/// Number of slide textures still loading; Start is deferred through m_startQueued until
		/// this reaches zero.
		/// </summary>
		private int m_slideLoads;
		private bool m_startQueued;

		private SolbeTec.Graphics.TextureRef m_default;

		public StartScreenBanner()
		{
			SlideFrameTimeMs = 4000;
			StyleName = "sp_banner";

			OnClientRender += RenderClient;
			OnMouseDown += MouseClick;
			OnLayoutUpdate += LayoutUpdated;

			// Shared by the three handlers below, so at most one pointer cursor is added. It is
			// added only when slides exist and is removed on leave or destroy.
			int cursorId = -1;
			OnEnter += delegate
			{
				if(cursorId != -1 || m_textures.Count == 0)
					return;

				if(StartScreenModule.Ide == null)
					return;

				cursorId = StartScreenModule.Ide.WindowManager.AddCursor("Pointer");
			};
			OnLeave += delegate
			{
				if(cursorId == -1)
					return;

				if(StartScreenModule.Ide == null)
					return;

				StartScreenModule.Ide.WindowManager.RemoveCursor(cursorId);
				cursorId = -1;
			};
			OnDestroyed += delegate
			{
				if(cursorId == -1)
					return;

				if(StartScreenModule.Ide == null)
					return;

				StartScreenModule.Ide.WindowManager.RemoveCursor(cursorId);
				cursorId = -1;
			};
		}

		public void MoveTo(StartScreenSlideButton _button)
		{
			// If the button was never added, IndexOf returns -1 and the call is ignored.
			int next = m_buttons.IndexOf(_button);
			if(next < 0)
				return;

			// Zero ends the rest, so the next Tick begins scrolling at once.
			m_pauseTimer = 0;
			m_next = next;
			if(m_next != m_index)
			{
				m_fadeOut = m_index;
				m_fadeIn = m_next;
				// Reverses a fade in progress from its current point; for example, alpha 0.3
				// becomes 0.7.
				m_alpha = 1 - m_alpha;
			}

			SetDirection();
			// The scroll starts from the slide currently nearest the centre.
			m_slerpStart = m_slidedimensions[m_over];
		}

		private void Select(int _index)
		{
			if(m_slidedimensions == null || m_slidedimensions.Length <= _index)
				return;

			// The slide being left fades out and the selected one fades in.
			m_fadeOut = m_index;
			m_index = _index;
			if(m_index < 0)
				m_index = 0;

			m_next = m_index + 1;
			// The next slide wraps around; with three slides, selecting 2 makes 0 the next.
			if(m_next >= m_images.Count)
				m_next = 0;

			SetDirection();

			m_fadeIn = m_index;
			m_slerpStart = m_slidedimensions[m_index];
		}

		private void SetDirection()
		{
			if(m_images == null)
				return;

			// Asking to move to the slide already centred just flips the direction.
			if(m_next == m_over)
			{
				// reflect
				m_left_to_right = !m_left_to_right;
				return;
			}

			// leftPos counts forward steps from m_over to m_next with wrap-around, and rightPos
			// counts backward steps; the shorter way wins and ties go left to right. Example: with
			// five slides, m_over 1 and m_next 4 give 3 forward and 2 backward steps, so
			// m_left_to_right becomes false.
			int leftPos = 0, rightPos = 0;
			int x = m_over;
			while(x != m_next)
			{
				x++;
				leftPos++;
				if(x == m_images.Count)
					x = 0;
			}

			// The adjacent forward slide is always reached going forward.
			if(leftPos <= 1)
			{
				// take it
				m_left_to_right = true;
				return;
			}

			x = m_over;
			while(x != m_next)
			{
				x--;
				rightPos++;
				if(x < 0)
					x = m_images.Count - 1;
			}

			m_left_to_right = leftPos <= rightPos;
		}

		private void Tick(TimeSpan _delta)
		{
			try
			{
				if(m_buttons == null || !m_buttons.Any() || m_index == -1 || m_textures == null || m_textures.Count == 0)
					return;

				float lastAlpha = m_alpha;

				// Milliseconds is the millisecond component of the TimeSpan, which equals the
				// elapsed time for ticks under a second.
				m_alpha += FADE_SPEED * _delta.Milliseconds;
				if(m_alpha > 1)
					m_alpha = 1;

				RequireRender = Math.Abs(lastAlpha - m_alpha) > float.Epsilon;

				// A single slide only fades in; it never rotates.
				if(m_textures.Count == 1)
					return;

				if(m_pauseTimer > 0)
				{
					m_pauseTimer += _delta.Milliseconds;
					if(m_pauseTimer >= SlideFrameTimeMs)
					{
						// Highlights the next slide's button when one exists at that index, since
						// buttons are optional.
						if(m_buttons.Count > m_next && m_buttons[m_next] != null)
							m_buttons[m_next].MakeCurrent();
					
						m_fadeOut = m_index;
						m_fadeIn = m_next;
						m_pauseTimer = 0;
						// Starting from zero makes the new slide fade in over the coming ticks
						// while the old one fades out.
						m_alpha = 0;
					}

					return;
				}

				if(m_slidedimensions == null || m_slidedimensions.Length <= m_index)
					return;

				RequireRender = true;

				// Centre of the content rect; each slide is steered so its centre lands here.
				float mx = RelativeContentRect.left + RelativeContentRect.w / 2; // mouse is irrelevant in this round
				SolbeTec.Core.Utils.rect slerp = m_slerpStart;
				SolbeTec.Core.Utils.rect endcell = m_slidedimensions[m_next];

				double prev = MathHelper.Distance(mx, 0, slerp.x + slerp.w * 0.5f, 0);
				double next = MathHelper.Distance(mx, 0, endcell.x + endcell.w * 0.5f, 0);

				// Step size in pixels: the nearest distance plus 16, scaled by 0.006 per ms with
				// the factor capped at 1. Example: 200 px away on a 16 ms tick gives 216 × 0.096 ≈
				// 20.7 px.
				float move = (((float)Math.Min(prev, next)) + 16) * Math.Min(1, 0.006f * _delta.Milliseconds);

				// Within one step of the target the slide snaps to it instead of overshooting.
				if(next <= move)
				{
					// next slide reached - settle there
					m_over = m_next;
					Select(m_next);
					m_slideoffset = 0;
					m_pauseTimer = 1;
					return;
				}

				if(m_left_to_right)
					m_slideoffset -= move;
				else
					m_slideoffset += move;

				// Keeps the offset within one full strip width in either direction.
				if(m_slideoffset > m_slidewidthsum)
					m_slideoffset %= m_slidewidthsum;
				else if(m_slideoffset < -m_slidewidthsum)
				{
					while(m_slideoffset < -m_slidewidthsum)
						m_slideoffset += m_slidewidthsum;
				}

				// Finds the slide whose centre is nearest the panel centre and stores it in
				// m_over; an exact hit stops the search.
				float dist = float.MaxValue;
				for(var i = 0; i < m_slidedimensions.Length; i++)
				{
					SolbeTec.Core.Utils.rect cell = m_slidedimensions[i];
					float relpos = Math.Abs(cell.x + cell.w * 0.5f - mx);
					if(relpos < dist)
					{
						m_over = i;
						if(relpos == 0)
							break;
						dist = relpos;
					}
				}
			}
			catch(Exception e)
			{
				YYDebug.PrintException("StartPageBanner Tick failed", e);
			}
		}

		public void AddSlide(string _image, string _link, StartScreenSlideButton _slideButton)
		{
			m_images.Add(_image);
			m_links.Add(_link);
			if(_slideButton != null)
				m_buttons.Add(_slideButton);

			var texRef = SolbeTec.Graphics.TextureManager.Load(_image);
			// A texture that is not yet loaded is counted and tracked through its image load
			// event. The handler removes itself, and the last load to finish runs a Start that was
			// queued meanwhile.
			if(!texRef.IsLoaded)
			{
				m_slideLoads++;
				Texture tex = texRef.GetActualTexture();
				tex.Filter = 0;
				tex.ImageRef.OnLoad += delegate(ImageRef _img)
				{
					m_slideLoads--;
					_img.OnLoad.RemoveThis();

					if(m_slideLoads == 0 && m_startQueued)
						Start();
				};
			}

			// Every slide's texture is kept, loaded or not; LayoutUpdated and RenderClient handle
			// unloaded ones.
			m_textures.Add( texRef );
			DirtyLayout();
		}

		public void Start()
		{
			if(Destroyed)
				return;

			if(m_slideLoads == 0)
			{
				if(m_textures == null || m_textures.Count == 0)
					return;

				DirtyLayout();
				// Removing before adding stops Tick from being hooked twice if Start runs again.
				WindowManager.OnProcess -= Tick;
				WindowManager.OnProcess += Tick;
				// One-shot handler: on the next layout pass, once slide sizes exist, it selects
				// the first slide, highlights its button and starts the rest timer.
				OnLayoutUpdate += delegate(bool _updated, SolbeTec.Core.Utils.rect _area, SolbeTec.Core.Utils.rect _clip)
				{
					OnLayoutUpdate.RemoveThis();
					Select(0);
					if(m_buttons.Any())
						m_buttons[0].MakeCurrent();
					m_pauseTimer = 1;
				};
			}
			else
				m_startQueued = true;
		}

		void MouseClick(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			try
			{
				// The first link is the fallback; with several slides, the last rect that contains
				// the pointer decides.
				string link = m_links.FirstOrDefault();
				if(m_links.Count > 1 && m_slidedimensions != null)
				{
					for(int i = 0; i < Math.Min(m_links.Count, m_slidedimensions.Length); i++)
					{
						if(m_slidedimensions[i].Contains(_mousex, _mousey))
							link = m_links[i];
					}
				}

				if(!string.IsNullOrEmpty(link) && Uri.IsWellFormedUriString(link, UriKind.Absolute))
				{
					StartScreenModule.Analytics_SendMarketingClick("banner", string.Empty, link);
					// Macros in the link are expanded before the browser opens it.
					SolbeTec.IDE.OpenBrowser(SolbeTec.Core.Utils.MacroExpansion.Expand(link), false);
				}
			}
			catch
			{
				SolbeTec.Core.Utils.Log.WriteLine(SolbeTec.Core.Utils.eLog.Critical, "Start Page: Opening link failed.");
			}
		}

		private void LayoutUpdated(bool _updated, SolbeTec.Core.Utils.rect _contentarea, SolbeTec.Core.Utils.rect _cliparea)
		{
			if(m_textures == null)
				return;

			m_slidedimensions = new SolbeTec.Core.Utils.rect[m_textures.Count];
			m_slidewidthsum = 0;

			for(int i = 0; i < m_textures.Count; i++)
			{
				SolbeTec.Graphics.TextureRef tex = m_textures[i];
				// Unloaded textures keep their native size and add nothing to the width sum.
				if(!tex.IsLoaded)
				{
					m_slidedimensions[i] = new SolbeTec.Core.Utils.rect(0, 0, tex.width, tex.height, true);
					continue;
				}

				// Scale that fits the texture height to the panel, and a whole-number factor fills
				// the content area. Otherwise, for example, a panel height of 150 and a texture
				// height of 200 give a factor of 0.75, a trim of 0.125 and 25 trimmed pixels. The
				// result is a rect at y -12 that is 0.875 of the texture width and 175 high.
				float rescaleFactor = _contentarea.h / tex.height;
				bool isFractScale = Math.Abs(rescaleFactor - (int)rescaleFactor) > float.Epsilon;
				if(isFractScale)
				{
					float trim = (1 - SolbeTec.Core.Utils.MathHelper.Clamp(rescaleFactor, 0, 1)) * 0.5f;
					float trimPix = tex.height * trim;
					m_slidedimensions[i] = new SolbeTec.Core.Utils.rect(0, (int)(-trimPix * 0.5f), (int)(tex.width * (rescaleFactor + trim)), (int)(_contentarea.h + trimPix), true);
				}
				else
					m_slidedimensions[i] = new SolbeTec.Core.Utils.rect(0, 0, _contentarea.w, _contentarea.h, true);

				m_slidewidthsum += m_slidedimensions[i].w;
			}
		}

		void RenderSingleSlide(SolbeTec.Graphics.TextureRef _tex, SolbeTec.Core.Utils.rect _contentArea)
		{
			if(_tex.GetActualTexture() == null || _tex.width <= 0 || _tex.height <= 0 || _contentArea.w <= 0 || _contentArea.h <= 0)
				return;

			// Texture width in screen units. A narrower texture is centred: 600 wide in an 800
			// area gets 100 on each side at a conversion of 1. A wider one fills the whole area,
			// with its source cropped equally on both sides.
			float texWidth = _tex.width * GUILayout.DPIPixelToScreenConversion;
			if(texWidth <= _contentArea.w)
			{
				float indent = (_contentArea.w - texWidth) * 0.5f;
				SolbeTec.Core.Utils.rect scaled = new SolbeTec.Core.Utils.rect(indent, 0, _contentArea.right - indent, _contentArea.bottom);
				Scene.DrawTexturedQuadRegion(_tex, scaled, new SolbeTec.Core.Utils.rect(0, 0, _tex.width, _tex.height));
			}
			else
			{
				float indent = (texWidth - _contentArea.w) * 0.5f * GUILayout.ScreenToDPIPixelConversion;
				SolbeTec.Core.Utils.rect cutout = new SolbeTec.Core.Utils.rect(indent, 0, (_tex.width)-indent, (_tex.height));
				Scene.DrawTexturedQuadRegion(_tex, _contentArea, cutout);
			}
		}

		void RenderClient(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentarea)
		{
			if(m_textures == null)
				return;

			// A single slide is drawn alone and centred, without the strip or fades.
			if(m_textures.Count == 1)
			{
				if(m_textures[0] != null)
					RenderSingleSlide(m_textures[0], _contentarea);

				return;
			}

			// While any slide is still loading, the default image is drawn behind the strip.
			if(m_default != null && m_textures.Any(t => !t.IsLoaded))
				Scene.DrawTexturedQuadRegion(m_default, _contentarea, new SolbeTec.Core.Utils.rect(0, 0, m_default.width, m_default.height));

			if(m_textures.Count > 0)
			{
				// These flags let only the first draw of the fading-in or fading-out slide in a
				// frame take the fade alpha. Every other draw, including repeats from wrap-around,
				// gets MIN_ALPHA.
				bool used1 = false;
				bool used2 = false;
				System.Func<int, SolbeTec.Core.Utils.Colour> getcolour =  delegate(int m_i)
				{
					if(!used1 &&  m_fadeIn == m_i)
					{
						used1 = true;
						return new SolbeTec.Core.Utils.Colour(1,1,1, Math.Max(MIN_ALPHA, m_alpha));
					}
					if(!used2 && m_fadeOut == m_i)
					{
						used2 = true;
						return new SolbeTec.Core.Utils.Colour(1, 1, 1, Math.Max(MIN_ALPHA, 1 - m_alpha));
					}
					return new SolbeTec.Core.Utils.Colour(1, 1, 1, MIN_ALPHA);
				};

				// Starts at the offset plus the indent that centres the current slide.
				int x = (int)(m_slideoffset + ((_contentarea.w - m_slidedimensions[m_index].w) * 0.5f));
				// Walks leftward from the slide before the current one, wrapping from 0 to the
				// last, until a slide ends left of the content area.
				for(int i = Math.Min(m_textures.Count-1, m_index-1); ; i--)
				{
					if(i < 0)
						i = m_textures.Count-1;

					SolbeTec.Graphics.TextureRef tex = m_textures[i];
					SolbeTec.Core.Utils.rect texdim = m_slidedimensions[i];
					x -= (int)texdim.w;
					texdim.x = x;

					if(texdim.right <= _contentarea.left)
						break;

					Scene.DrawTexturedQuadRegion(tex, texdim, new SolbeTec.Core.Utils.rect(0, 0, tex.width, tex.height), getcolour(i));
				}

				x = (int)(m_slideoffset + ((_contentarea.w - m_slidedimensions[m_index].w) * 0.5f));
				// Walks rightward from the current slide, wrapping to 0, and draws until the run
				// passes the content's right edge.
				for(int i = Math.Max(0, m_index); ; i++)
				{
					if(i >= m_textures.Count)
						i = 0;

					SolbeTec.Graphics.TextureRef tex = m_textures[i];
					SolbeTec.Core.Utils.rect texdim = m_slidedimensions[i];
					texdim.x = x;
					x += (int)texdim.w;

					if(x >= _contentarea.left)
						Scene.DrawTexturedQuadRegion(tex, texdim, new SolbeTec.Core.Utils.rect(0, 0, tex.width, tex.height), getcolour(i));

					if(x > _contentarea.right)
						break;
				}
			}
		}

		public override void Destroy()
		{
			if(m_textures != null)
			{
				foreach(SolbeTec.Graphics.TextureRef tex in m_textures)
					tex.Dispose();

				// Null makes the other handlers return early after destruction.
				m_textures = null;
			}

			m_default?.Dispose();
			m_default = null;

			// Detaches Tick from the window manager so it stops running.
			WindowManager.OnProcess -= Tick;
			base.Destroy();
		}
	}
}
