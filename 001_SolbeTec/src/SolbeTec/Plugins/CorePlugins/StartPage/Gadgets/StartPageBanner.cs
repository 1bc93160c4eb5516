/*
 * Runs an auto-scrolling image banner for the start page, plus a hover-animated start page button
 * and a clickable social icon. AddSlide fills parallel lists of images, links, selector buttons
 * and textures. Start hooks Tick into the window manager's per-frame process only once every
 * pending texture has loaded, and selects slide 0 on the next layout. LayoutUpdated rebuilds each
 * slide's rect and the total strip width. Tick crossfades, waits SlideFrameTimeMs on the current
 * slide, then scrolls toward the next one, and RenderClient draws the wrapped strip outward from
 * the current slide. Tick, Select, MoveTo and SetDirection all share the index, fade, offset and
 * pause fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using Math = System.Math;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public class StartPageBanner : ScrollPanel
    {
        /// <summary>
        /// Lowest alpha any slide is drawn with, so slides that are not fading sit at half opacity
        /// and a fade never drops below that.
        /// </summary>
        private const float MIN_ALPHA = 0.5f;
        /// <summary>
        /// Alpha gained per elapsed millisecond; a fade from 0 reaches 1 after about 1667 ms (1 /
        /// 0.0006).
        /// </summary>
        private const float FADE_SPEED = 0.0006f;

        /// <summary>
        /// Sum of every slide width from the last layout, used by Tick to wrap m_slideoffset.
        /// </summary>
        private float m_slidewidthsum;
        /// <summary>
        /// These four lists are parallel and are appended together by AddSlide, so index i names
        /// the same slide in each.
        /// </summary>
        private IList<StartPageSlideButton> m_buttons = new List<StartPageSlideButton>();
        private IList<SSTextureRef> m_textures = new List<SSTextureRef>();
        private IList<string> m_images = new List<string>();
        private IList<string> m_links = new List<string>();
        /// <summary>
        /// True means the offset decreases while scrolling; chosen by SetDirection.
        /// </summary>
        private bool m_left_to_right;
        /// <summary>
        /// Horizontal scroll in pixels added while moving between slides; reset to 0 on arrival.
        /// </summary>
        private float m_slideoffset;
        /// <summary>
        /// One rect per texture, rebuilt by LayoutUpdated; RenderClient sets the x of each rect it
        /// draws from the running offset.
        /// </summary>
        private rect[] m_slidedimensions = new rect[0];
        /// <summary>
        /// Rect of the slide the current move started from, used to size the scroll step in Tick.
        /// </summary>
        private rect m_slerpStart;
        private int m_fadeOut;
        private int m_fadeIn;
        /// <summary>
        /// m_index is the current slide, m_next the target slide, and m_over the slide whose rect
        /// centre Tick last found nearest the content centre.
        /// </summary>
        private int m_index;
        private int m_next;
        private int m_over;
        /// <summary>
        /// Greater than 0 means waiting on the current slide and counts elapsed milliseconds
        /// starting from 1; 0 means scrolling.
        /// </summary>
        private int m_pauseTimer = 1;
        /// <summary>
        /// Fade progress from 0 to 1; the fade-in slide uses it and the fade-out slide uses 1 minus
        /// it.
        /// </summary>
        private float m_alpha = 1;
        private string m_defaultImage;
        /// <summary>
        /// Number of slide textures still loading; Start is deferred while it is above 0.
        /// </summary>
        private int m_slideLoads;
        /// <summary>
        /// Set when Start is called during loading, so the last load handler can call Start again.
        /// </summary>
        private bool m_startQueued;
        private TextureRef m_default;

        [CSS("slide_wait_ms", "The time to wait in milliseconds before moving to next slide")]
        public int SlideFrameTimeMs { get; set; }

        [CSS("default_image", "The default image to show if no cached images or offline")]
        public string DefaultImage
        {
            get { return m_defaultImage; }
            set
            {
                // The previous default texture is disposed before the new one loads, so the banner
                // holds at most one.
                m_defaultImage = GUIStyle.ResolveGUIPath(value);

                if (m_default != null)
                    m_default.Dispose();

                m_default = TextureManager.Load(m_defaultImage);
            }
        }

        public StartPageBanner()
        {
            // Defaults:
            SlideFrameTimeMs = 4000;

            StyleName = "sp_banner";

            OnClientRender += RenderClient;
            OnMouseDown += MouseClick;
            OnLayoutUpdate += LayoutUpdated;

            // Shared by the three handlers below; -1 means no pointer cursor is pushed, which
            // keeps it to one AddCursor per hover and pairs it with one RemoveCursor.
            int cursorId = -1;
			OnEnter += (a, b, c) =>
			{
                // No pointer cursor is shown while the banner has no slides.
                if(cursorId != -1 || m_textures.Count == 0)
                    return;
			    if(StartPageModule.Ide == null)
			        return;
                cursorId = StartPageModule.Ide.WindowManager.AddCursor("Pointer");
			};
			OnLeave += (a, b, c) =>
			{
                if (cursorId == -1)
                    return;
                if (StartPageModule.Ide == null)
                    return;

                StartPageModule.Ide.WindowManager.RemoveCursor(cursorId);
                cursorId = -1;
            };
			// Destroying the banner while it is hovered still removes the pushed cursor.
			OnDestroyed += (a) =>
			{
                if (cursorId == -1)
                    return;
                if (StartPageModule.Ide == null)
                    return;

                StartPageModule.Ide.WindowManager.RemoveCursor(cursorId);
                cursorId = -1;
			};
		}

        /// <summary>
        /// Jumps to the slide owned by _button. Clearing the pause timer makes the next Tick
        /// scroll. When the target changes, the fade roles swap and alpha is inverted so the
        /// crossfade carries on from the level already shown, e.g. 0.3 becomes 0.7.
        /// </summary>
        public void MoveTo(StartPageSlideButton _button)
        {
            m_pauseTimer = 0;
            m_next = m_buttons.IndexOf(_button);
            if (m_next != m_index)
            {
                m_fadeOut = m_index;
                m_fadeIn = m_next;
                m_alpha = 1.0f - m_alpha;
            }

            SetDirection();
            // The move starts from the slide nearest the centre rather than m_index, because a
            // click can arrive in the middle of a scroll.
            m_slerpStart = m_slidedimensions[m_over];
        }

        /// <summary>
        /// Makes _index current, and m_next the following slide, wrapping to 0 after the last
        /// image; e.g. with 3 images Select(2) sets m_next to 0. Nothing changes when the layout
        /// has no rect for _index.
        /// </summary>
        private void Select(int _index)
        {
            if (m_slidedimensions == null || m_slidedimensions.Length <= _index)
                return;

            // The slide that was current becomes the one fading out.
            m_fadeOut = m_index;

            m_index = _index;
            if (m_index < 0)
                m_index = 0;
            m_next = m_index + 1;
            if (m_next >= m_images.Count)
                m_next = 0;

            // SetDirection reads m_over, which Tick sets to the arriving slide before calling
            // Select.
            SetDirection();

            m_fadeIn = m_index;
            m_slerpStart = m_slidedimensions[m_index];
        }

        /// <summary>
        /// Counts the forward steps from m_over to m_next (wrapping at the image count) and the
        /// backward steps, then picks the shorter way, preferring forward on a tie. Example with 5
        /// images, m_over 4, m_next 1: forward 4,0,1 is 2 steps and backward 4,3,2,1 is 3, so
        /// m_left_to_right becomes true.
        /// </summary>
        private void SetDirection()
        {
            if (m_images == null)
                return;

            // When the target is already the slide at the centre, the direction flips instead of
            // being counted.
            if (m_next == m_over)
            {
                m_left_to_right = !m_left_to_right;
                return;
            }

            int diff1 = 0;
            int diff2 = 0;

            int o = m_over;
            while (o != m_next)
            {
                ++o;
                ++diff1;
                if (o == m_images.Count)
                    o = 0;
            }

            // A target one step ahead is always forward, so the backward count is skipped.
            if (diff1 <= 1)
            {
                m_left_to_right = true;
                return;
            }

            o = m_over;
            while (o != m_next)
            {
                --o;
                ++diff2;
                if (o < 0)
                    o = m_images.Count - 1;
            }
            m_left_to_right = (diff1 <= diff2);
        }

        /// <summary>
        /// Called every frame through WindowManager.OnProcess. While paused it only advances the
        /// fade and the wait. Once the wait expires it starts a scroll, moving the strip each frame
        /// until the target's centre is within one step of the content centre, and then commits the
        /// target and starts waiting again.
        /// </summary>
        private void Tick(TimeSpan _delta)
        {
            try
            {
                if (m_buttons == null || m_index == -1 || m_textures == null || m_textures.Count == 0)
                    return;

                var lastAlpha = m_alpha;
                // Alpha is clamped at 1, and a render is requested only while it is still
                // changing.
                m_alpha += FADE_SPEED*_delta.Milliseconds;
                if (m_alpha > 1)
                    m_alpha = 1;

                RequireRender = lastAlpha != m_alpha;

                if (m_pauseTimer > 0)
                {
                    // The count starts at 1, not 0, because 0 marks the scrolling phase.
                    m_pauseTimer += _delta.Milliseconds;
                    if (m_pauseTimer >= SlideFrameTimeMs)
                    {
                        // The bounds check covers a button list shorter than m_next; the fade
                        // roles switch whether or not a button exists.
                        if (m_buttons.Count > m_next && m_buttons[m_next] != null)
                            m_buttons[m_next].MakeCurrent();

                        m_fadeOut = m_index;
                        m_fadeIn = m_next;
                        m_pauseTimer = 0;
                        // Alpha restarts at 0 so the incoming slide fades in during the scroll.
                        m_alpha = 0;
                    }
                    return;
                }
                if (m_slidedimensions == null || m_slidedimensions.Length <= m_index)
                    return;

                RequireRender = true;

                var ccentre = RelativeContentRect.left + RelativeContentRect.w/2;
                var startdim = m_slerpStart;
                var enddim = m_slidedimensions[m_next];

                var startdist = MathHelper.Distance(ccentre, 0, startdim.x + startdim.w*0.5f, 0);
                var enddist = MathHelper.Distance(ccentre, 0, enddim.x + enddim.w*0.5f, 0);

                // The step is the smaller centre distance plus 16 px, scaled by 0.006 per ms and
                // capped at the whole distance. Example: distance 200 and a 16 ms frame give
                // (200+16)*0.096 ≈ 20.7 px. The +16 keeps the step above 0 when a centre sits
                // exactly at the content centre.
                var diff = (float) Math.Min(startdist, enddist) + 16;
                var speed = diff*Math.Min(1f, 0.006f*_delta.Milliseconds);

                // Arrival: the target becomes both the slide nearest the centre and the current
                // slide, the offset resets, and the wait restarts.
                if (enddist <= speed)
                {
                    m_over = m_next;
                    Select(m_next);
                    m_slideoffset = 0;
                    m_pauseTimer = 1;
                    return;
                }

                if (m_left_to_right)
                    m_slideoffset -= speed;
                else
                    m_slideoffset += speed;

                // Keeps the offset within one strip width; e.g. with a sum of 900, an offset of
                // -1000 becomes -100 and 1000 becomes 100.
                if (m_slideoffset > m_slidewidthsum)
                    m_slideoffset = m_slideoffset%m_slidewidthsum;
                else if (m_slideoffset < -m_slidewidthsum)
                    while (m_slideoffset < -m_slidewidthsum)
                        m_slideoffset += m_slidewidthsum;

                // Finds the slide whose rect centre is nearest the content centre and stores it as
                // m_over; an exact hit ends the search early.
                var mdist = float.MaxValue;
                for (int i = 0; i < m_slidedimensions.Length; ++i)
                {
                    var cdim = m_slidedimensions[i];
                    var cdist = Math.Abs(cdim.x + cdim.w*0.5f - ccentre);
                    if (cdist < mdist)
                    {
                        m_over = i;
                        if (cdist == 0)
                            break;
                        mdist = cdist;
                    }
                }
            }
            catch (Exception e)
            {
                YYDebug.PrintException("StartPageBanner Tick failed", e);
            }
        }

        /// <summary>
        /// Appends the slide to all four lists and wraps its texture. A texture that is still
        /// loading counts as pending. Its load handler copies the real image size, decrements the
        /// count, unsubscribes itself, and runs a queued Start once the last pending load
        /// completes. DirtyLayout asks for new rects.
        /// </summary>
        public void AddSlide(string _image, string _link, StartPageSlideButton _slideButton)
        {
            m_images.Add(_image);
            m_links.Add(_link);
            m_buttons.Add(_slideButton);

            var tex = TextureManager.Load(_image);
            var sstex = new SSTextureRef(tex);

            if (!tex.IsLoaded)
            {
                ++m_slideLoads;
                tex.GetActualTexture().ImageRef.OnLoad += (_img) =>
                {
                    sstex.width = _img.width;
                    sstex.height = _img.height;

                    --m_slideLoads;

                    // Unsubscribe from onload events of image
                    _img.OnLoad.RemoveThis();

                    if (m_slideLoads == 0 && m_startQueued)
                        Start();
                };
            }

            m_textures.Add(sstex);

            DirtyLayout();
        }

        /// <summary>
        /// With no loads pending and at least one slide, this hooks Tick and defers picking slide 0
        /// to the next layout update, because Select needs the rects that layout builds. With loads
        /// pending it only queues the start, and AddSlide's handler retries it. With no slides it
        /// does nothing.
        /// </summary>
        public void Start()
        {
            if (m_slideLoads == 0)
            {
                if (m_textures.Count == 0)
                    return;

                DirtyLayout();

                // Removing before adding keeps Tick subscribed once if Start runs more than once.
                WindowManager.OnProcess -= Tick;
                WindowManager.OnProcess += Tick;

                OnLayoutUpdate += (a, b, c) =>
                {
                    // Move to first slide
                    OnLayoutUpdate.RemoveThis();
                    Select(0);
                    m_buttons[0].MakeCurrent();
                    // A value of 1 begins the wait on slide 0.
                    m_pauseTimer = 1;
                };
            }
            else
            {
                m_startQueued = true;
            }
        }

        /// <summary>
        /// Acts on the first slide rect that contains the point. An empty link ends the search. A
        /// well-formed absolute URI is macro-expanded and opened through the shell, and the word
        /// demo in any case runs the demos page command. Any exception is logged as critical and
        /// ends the search.
        /// </summary>
        private void MouseClick(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_slidedimensions == null)
                return;

            for (int i = 0; i < Math.Max(m_links.Count, m_slidedimensions.Length); ++i)
            {
                try
                {
                    if (!m_slidedimensions[i].Contains(_mousex, _mousey))
                        continue;

                    var link = m_links[i];
                    if (string.IsNullOrEmpty(link))
                        break;

                    if (Uri.IsWellFormedUriString(link, UriKind.Absolute))
                        Process.Start(MacroExpansion.Expand(link));
                    else if(link.ToLower() == "demo")
                        Command.execute("show_demos_page");
                }
                catch
                {
                    Log.WriteLine(eLog.Critical, "Start Page: Opening link failed.");
                }
                // The loop ends after the first rect that contains the point, whether or not its
                // action ran.
                break;
            }
        }

        /// <summary>
        /// Rebuilds every slide rect and the strip width on each layout. A texture still loading
        /// gets a rect of its stored size and adds nothing to the sum. For a loaded texture, scale
        /// is content height over texture height. A whole-number scale fills the content rect
        /// exactly, and other scales size the rect from the texture width.
        /// </summary>
        private void LayoutUpdated(bool _updated, rect _contentarea, rect _cliparea)
        {
            if (m_textures == null)
                return;

            m_slidedimensions = new rect[m_textures.Count];
            m_slidewidthsum = 0;

            for(int i = 0; i < m_textures.Count; ++i)
            {
                var tex = m_textures[i];
                if (!tex.Texture.IsLoaded)
                {
                    m_slidedimensions[i] = new rect(0, 0, tex.width, tex.height);
                    continue;
                }

                var scale = _contentarea.h/tex.height;

                if (scale != (int) scale)
                {
                    // Scales above 1 draw from a supersampled copy, built once per texture; scales
                    // below 1 draw the original.
                    if (scale > 1)
                    {
                        if (!tex.Supersampled)
                        {
                            // Supersample image
                            var mul = 2*(int) scale;
                            while (tex.Texture.width*mul > DesktopManager.Current.MaxTextureSize)
                                mul >>= 1;
                            if (mul < 2)
                                mul = 2;
                            var rt = TextureManager.CreateRenderTarget(new ImageRef(tex.Texture.width*mul, tex.Texture.height*mul, false));

                            // One/Zero blending makes the copy replace the target's pixels, alpha
                            // included, instead of blending over the cleared black; standard alpha
                            // blending is restored after the flush.
                            GL.BlendFunc(BlendingFactorSrc.One, BlendingFactorDest.Zero);

                            Scene.PushRenderTarget(rt);
                            Scene.DrawQuad(0, 0, rt.width, rt.height, Colour.NOALPHA_Black);
                            Scene.DrawTexturedQuadRegion(tex.Texture, new rect(0, 0, rt.width, rt.height, false), new rect(0, 0, tex.Texture.width, tex.Texture.height, false));
                            Scene.PopRenderTarget();

                            VertexManager.Flush();
                            ShaderManager.Clear();

                            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);

                            tex.SSTexture = rt;
                            tex.Supersampled = true;
                        }

                        // Tells RenderClient which of the two textures to draw.
                        tex.UseSupersampled = true;
                    }
                    else
                        tex.UseSupersampled = false;

                    // Downscaled images are drawn larger by half their shortfall and shifted up to
                    // stay centred. Example: content height 300 and an 800x400 texture give scale
                    // 0.75 and offset 0.125, so the rect is y -25, width 700, height 350. For
                    // scales above 1 the offset is 0.
                    float aspectoffset = MathHelper.Clamp(1 - scale, 0f, 1f)*0.5f;
                    float aspectheight = tex.height*aspectoffset;
                    m_slidedimensions[i] = new rect(0, (int) (-aspectheight*0.5f), (int)(tex.width*(scale + aspectoffset)), (int)(_contentarea.h + aspectheight));
                }
                else
                    m_slidedimensions[i] = new rect(0, 0, _contentarea.w, _contentarea.h);

                m_slidewidthsum += m_slidedimensions[i].w;
            }
        }

        /// <summary>
        /// Draws the default image over the whole content area while any slide is still loading. It
        /// then lays out the strip from an anchor that centres the current slide, plus the scroll
        /// offset. One loop walks left from the previous slide and another walks right from the
        /// current one, both wrapping indices, so a slide can be drawn more than once when the
        /// strip is narrower than the area.
        /// </summary>
        private void RenderClient(TimeSpan _deltatime, rect _contentarea)
        {
            if (m_default != null)
            {
                var showDefault = m_textures.Any(t => !t.Texture.IsLoaded);
                if (showDefault)
                    Scene.DrawTexturedQuadRegion(m_default, _contentarea, new rect(0, 0, m_default.width, m_default.height, false));
            }

            if (m_textures.Count > 0)
            {
                bool usedAlphaUp = false;
                bool usedAlphaDown = false;

                // Only the first drawn copy of the fade-in slide and of the fade-out slide gets a
                // fade alpha, and every other copy gets MIN_ALPHA. Example: at alpha 0.2 the
                // fade-in slide draws at 0.5 and the fade-out slide at 0.8.
                Func<int, Colour> imagealpha = _i =>
                {
                    Colour ret;
                    if (!usedAlphaUp && m_fadeIn == _i)
                    {
                        ret = new Colour(1, 1, 1, Math.Max(MIN_ALPHA, m_alpha));
                        usedAlphaUp = true;
                    }
                    else if (!usedAlphaDown && m_fadeOut == _i)
                    {
                        ret = new Colour(1, 1, 1, Math.Max(MIN_ALPHA, 1 - m_alpha));
                        usedAlphaDown = true;
                    }
                    else
                        ret = new Colour(1, 1, 1, MIN_ALPHA);
                    return ret;
                };

                // Example: content width 1000, current slide width 800 and offset 0 give 100, so
                // the current slide spans 100 to 900.
                int offset = (int) (m_slideoffset + (_contentarea.w - m_slidedimensions[m_index].w)*0.5f);
                // Starts at the slide before the current one; -1 wraps to the last slide at the
                // top of the loop.
                int i = Math.Min(m_textures.Count - 1, m_index - 1);
                while (true)
                {
                    if (i < 0)
                        i = m_textures.Count - 1;
                    var tex = m_textures[i];
                    var dimension = m_slidedimensions[i];
                    // Subtracting before assigning makes each slide's right edge meet the left
                    // edge of the slide drawn before it.
                    offset -= (int) dimension.w;
                    dimension.x = offset;

                    // Stops once a slide lies wholly left of the content area.
                    if (dimension.right <= _contentarea.left)
                        break;

                    var texture = tex.UseSupersampled ? tex.SSTexture : tex.Texture;
                    Scene.DrawTexturedQuadRegion(texture, dimension, new rect(0, 0, texture.width, texture.height, false), imagealpha(i));
                    --i;
                }

                offset = (int) (m_slideoffset + (_contentarea.w - m_slidedimensions[m_index].w)*0.5f);
                i = Math.Max(0, m_index);
                while (true)
                {
                    if (i >= m_textures.Count)
                        i = 0;
                    var tex = m_textures[i];
                    var dimension = m_slidedimensions[i];
                    dimension.x = offset;
                    offset += (int) dimension.w;

                    // Slides whose right edge is still left of the content area are skipped, and
                    // the loop stops once past the right edge.
                    if (offset >= _contentarea.left)
                    {
                        var texture = tex.UseSupersampled ? tex.SSTexture : tex.Texture;
                        Scene.DrawTexturedQuadRegion(texture, dimension, new rect(0, 0, texture.width, texture.height, false), imagealpha(i));
                    }

                    if (offset > _contentarea.right)
                        break;
                    ++i;
                }
            }
        }

        /// <summary>
        /// Disposes only the supersampled render targets the banner made itself, then unhooks Tick
        /// before the base teardown.
        /// </summary>
        public override void Destroy()
        {
            if (m_textures != null)
            {
                foreach (var tex in m_textures)
                    if (tex.SSTexture != null)
                        tex.SSTexture.Dispose();
            }

            WindowManager.OnProcess -= Tick;
            base.Destroy();
        }
    }

    /// <summary>
    /// Start page button with an icon image and a row of animated child gadgets. The gadgets are
    /// built in the constructor from AnimCount's value at that point. Hovering plays all of them
    /// and leaving stops them.
    /// </summary>
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public class StartPageButton : PointerButton
    {
        [CSS("image", "Image path of icon")]
        public string ImagePath
        {
            get { return m_imagePath; }
            set
            {
                // Setting the same path again skips touching the icon gadget.
                if(m_imagePath == value)
                    return;

                m_imageGadget.ImagePath = m_imagePath = value;
            }
        }

        [CSS("anim_count", "Number of animation gadgets to display")]
        public int AnimCount { get; set; }

        private readonly Image m_imageGadget = new Image();
        private readonly SP_AnimGadget[] m_animGadgets;
        private string m_imagePath;

        public StartPageButton()
        {
            StyleName = "sp_button";

            m_imageGadget.StyleName = "sp_button_icon_image";

            m_animGadgets = new SP_AnimGadget[AnimCount];
            for (int i = 0; i < AnimCount; ++i)
            {
                var animGadget = new SP_AnimGadget();
                // Each gadget's style gets its 1-based number appended, e.g.
                // sp_button_anim_gadget1 for the first.
                animGadget.StyleName = animGadget.StyleName + (i + 1);
                AddChildGadget(animGadget);
                m_animGadgets[i] = animGadget;
            }

            AddChildGadget(m_imageGadget);

            OnEnter += OnMouseEnter;
            OnLeave += OnMouseLeave;
        }

        /// <summary>
        /// These loops use AnimCount as the bound, so it must not exceed the array length fixed at
        /// construction.
        /// </summary>
        public void SetAnimationScale(float _scale)
        {
            for (int i = 0; i < AnimCount; ++i)
            {
                m_animGadgets[i].Layout.ClipScale = _scale;
            }
        }

        private void OnMouseEnter(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            for (int i = 0; i < AnimCount; ++i)
                m_animGadgets[i].Animate();
        }

        private void OnMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            for (int i = 0; i < AnimCount; ++i)
                m_animGadgets[i].Stop();
        }

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            // Writes the base button attributes plus the icon path under the same name as its
            // style attribute.
            XmlElement btnElement = base.SaveButtonAttributes(_parentNode, _parentDocument);

            btnElement.SetAttribute("image", ImagePath);

            return btnElement;
        }
    }

    /// <summary>
    /// Draws one image at (Step, YOffset), optionally rotated about its centre. Animate plays
    /// FirstAnimation, then LastAnimation when it is set, then Animate again, looping until Stop.
    /// Stop aborts the loop and can play EndAnimation before the gadget is disabled again.
    /// </summary>
    internal class SP_AnimGadget : GUIBase
    {
        [CSS("anim_first", "Slide in animation")]
        public string FirstAnimation { get; set; }
        [CSS("anim_last", "Slide out animation")]
        public string LastAnimation { get; set; }
        [CSS("anim_end", "End animation")]
        public string EndAnimation { get; set; }

        [CSS("animate_image", "Image path of the image to animate")]
        public string AnimImagePath
        {
            get { return m_animImagePath; }
            set
            {
                if(m_animImagePath == value)
                    return;
                m_animImagePath = value;
                if (m_animTexture != null)
                    m_animTexture.Dispose();
                // The old texture is disposed first. The centre is computed now if the new texture
                // is loaded, otherwise by a one-shot load handler once the real texture exists.
                m_animTexture = TextureManager.Load(GUIStyle.ResolveGUIPath(AnimImagePath));
                if (m_animTexture.IsLoaded)
                {
                    m_animTexCentre = new point(m_animTexture.width * 0.5f, m_animTexture.height * 0.5f);
                    return;
                }
                m_animTexture.OnLoad += a =>
                {
                    if (m_animTexture.GetActualTexture() == null)
                        return;
                    m_animTexture.OnLoad.RemoveThis();
                    m_animTexCentre = new point(m_animTexture.width*0.5f, m_animTexture.height*0.5f);
                };
            }
        }
        [CSS("rotation", "Image rotation")]
        public float Rotation { get; set; }
        [CSS("yoffset", "Vertical offset of the image")]
        public float YOffset { get; set; }
        [CSS("step", "Initial step of the image")]
        public float Step { get { return m_step; }set { m_step = value; RequireRender = true; } }

        private point m_animTexCentre = new point();
        private TextureRef m_animTexture;
        private SolbeTec.GUI.Animation.AnimationSequence m_anim;
        private string m_animImagePath;
        private float m_step;

        public SP_AnimGadget() : base("start_page_anim_gadget")
        {
            StyleName = "sp_button_anim_gadget";

            // Starts out ignoring the mouse and disabled; Animate and Stop's end animation enable
            // it.
            HandleMouseEvents = false;
            RequestDisabled = true;
            if (AnimImagePath == null)
                return;

            OnClientRender += RenderEvent;
        }

        /// <summary>
        /// Aborts any running sequence so only one is active, then starts FirstAnimation. _complete
        /// runs after the first pass only, because the loop below restarts Animate without it.
        /// </summary>
        public void Animate(Action _complete = null)
        {
            RequestDisabled = false;

            if (m_anim != null)
                SolbeTec.GUI.Animation.AnimationManager.Abort(m_anim);

            m_anim = SolbeTec.GUI.Animation.AnimationManager.Begin(this, FirstAnimation, () =>
            {
                if (!string.IsNullOrEmpty(LastAnimation))
                    DoLastAnimation();
                if (_complete != null)
                    _complete();
            });
        }

        private void DoLastAnimation()
        {
            if (m_anim != null)
                SolbeTec.GUI.Animation.AnimationManager.Abort(m_anim);

            // Restarting Animate from the completion makes FirstAnimation and LastAnimation repeat
            // until aborted.
            m_anim = SolbeTec.GUI.Animation.AnimationManager.Begin(this, LastAnimation, () => Animate());
        }

        /// <summary>
        /// Stops at once, then optionally plays EndAnimation; _complete runs after the end
        /// animation, or straight away when there is none.
        /// </summary>
        public void Stop(Action _complete = null)
        {
            ActuallyStop();

            if (!string.IsNullOrEmpty(EndAnimation))
            {
                RequestDisabled = false;
                // The end sequence is stored so that a later Animate or Stop can abort it.
                m_anim = SolbeTec.GUI.Animation.AnimationManager.Begin(this, EndAnimation, () =>
                {
                    ActuallyStop();
                    if (_complete != null)
                        _complete();
                });
            }
            else if (_complete != null)
                _complete();
        }

        /// <summary>
        /// Disables the gadget and aborts any stored sequence; calling it twice is harmless.
        /// </summary>
        private void ActuallyStop()
        {
            RequestDisabled = true;
            if (m_anim == null)
                return;

            SolbeTec.GUI.Animation.AnimationManager.Abort(m_anim);
            m_anim = null;
        }

        private void RenderEvent(TimeSpan _deltatime, rect _contentarea)
        {
            if (Rotation != 0f)
            {
                // Translating the centre to the origin, rotating by -Rotation degrees and
                // translating back rotates the image about its own centre.
                Scene.PushMatrix(Matrix4.CreateTranslation(-m_animTexCentre.x, -m_animTexCentre.y, 0)*
                    Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-Rotation))*
                    Matrix4.CreateTranslation(m_animTexCentre.x, m_animTexCentre.y, 0)
                );
            }

            Scene.DrawTexturedQuad(m_animTexture, new point(Step, YOffset), ContentColour, false);

            if (Rotation != 0f)
                Scene.PopMatrix();
        }

        public override void Destroy()
        {
            if (m_animTexture != null)
                m_animTexture.Dispose();

            base.Destroy();
        }
    }

    /// <summary>
    /// Icon that shows the pointer cursor on hover and, on mouse up, opens a fixed web address
    /// picked by Network, which is one of three names; any other value does nothing.
    /// </summary>
    [SmartAssembly.Attributes.DoNotObfuscateType]
    public class StartPageSocialImage : Image
    {
        [CSS("network", "The social network feed to open")]
        public string Network { get; set; }

        public StartPageSocialImage()
        {
            StyleName = "sp_social_icon";

            OnMouseUp += MouseClick;


            // Same one-cursor bookkeeping as the banner; the cursor is pushed even when the icon
            // has no network.
            int cursorId = -1;
			OnEnter += (a, b, c) =>
			{
                if(cursorId == -1 )
                {
                    if(StartPageModule.Ide == null)
			            return;
                    cursorId = StartPageModule.Ide.WindowManager.AddCursor("Pointer");
                }
			};
			OnLeave += (a, b, c) =>
			{
                if (cursorId == -1)
                    return;
                if (StartPageModule.Ide == null)
                    return;

                StartPageModule.Ide.WindowManager.RemoveCursor(cursorId);
                cursorId = -1;
            };
			OnDestroyed += (a) =>
			{
                if (cursorId == -1)
                    return;
                if (StartPageModule.Ide == null)
                    return;

                StartPageModule.Ide.WindowManager.RemoveCursor(cursorId);
                cursorId = -1;
			};
		}

        private void MouseClick(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The click is ignored unless NoDisable is among the gadget's system flags.
            if ((SysFlags & eGUIFlags.NoDisable) == 0)
                return;

            // Opening the address through the process starter can throw, and the failure is logged
            // with the network name.
            try
            {
                if (Network == "facebook")
                    Process.Start("https://www.facebook.com/examplestudio/");
                else if (Network == "twitter")
                    Process.Start("https://twitter.com/ExampleStudio");
                else if (Network == "youtube")
                    Process.Start("https://www.youtube.com/user/examplestudio");
            }
            catch
            {
                Log.WriteLine(eLog.Critical, string.Format("Start Page: Opening social feed for {0} failed.", Network));
            }
        }

        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            // Adds the network name to the base image's saved element.
            XmlElement elem = base.Save(_parentNode, _parentDocument);

            elem.SetAttribute("network", Network);

            return elem;
        }
    }
}
