/*
 * Turns a caption containing `<a href="...">text</a>` tags into plain text plus a list of link
 * records, draws that text run by run with links in their own colours, and reports clicks on them.
 * SetCaption sends every caption through ExtractLinks, which fills m_links with each link's
 * character offset in the stripped text. RenderEvent walks the render caption using the same
 * offsets, drawing runs and rebuilding m_linkRects as hit rectangles on every render. The mouse
 * handlers hit-test those rectangles, so hover and clicks reflect the text as it was last drawn. A
 * released click either opens the link's URL in a browser or, when the href is empty, raises
 * OnLinkClick with the link's zero-based order in the caption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.TextEditor;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// A Label that can contain clickable links in the form
    /// "some text <a href="http://www.example.com/page">link text</a> some more text"
    /// </summary>
    public class EmbeddedLinkLabel : Label
    {
        private const string HOVERSTYLE = "_hover";
        private const string ACTIVESTYLE = "_active";

        /// <summary>
        /// Name of the style whose colour is used for link text; the same name with "_hover"
        /// appended supplies the hover colour.
        /// </summary>
        private string m_linkStyle;

        #region PROPERTIES

        [CSS("link_style", "colours to use for links")]
        public string LinkStyle
        {
            get => m_linkStyle;
            set
            {
                // Setting the same name again does nothing, so the colours are read only when the
                // name changes.
                if (m_linkStyle != value)
                {
                    m_linkStyle = value;
                    // The style is applied to a throwaway StyleObj only to read its colour; when
                    // TextColour is null the label's ContentColour is used instead.
                    var styleobj = new StyleObj();
                    StyleManager.Set(styleobj, m_linkStyle);
                    LinkColour = styleobj.TextColour ?? ContentColour;
                    StyleManager.Set(styleobj, m_linkStyle + HOVERSTYLE);
                    LinkHoverColour = styleobj.TextColour ?? ContentColour;
                }
            }
        }

        /// <summary>
        /// Action to execute when the link is clicked
        /// </summary>
        public Action<int> OnLinkClick { get; set; }

        /// <summary>
        /// Cursor pushed while the pointer is over a link; null or empty leaves the cursor alone.
        /// </summary>
        [CSS("cursor", "The cursor to use when the mouse is over this gadget")]
        public string Cursor { get; set; } = "Pointer";
        /// <summary>
        /// Id returned by PushCursor, or -1 when no cursor is pushed; it stops a second push and is
        /// what RemoveCursor needs.
        /// </summary>
        private int m_cursorId = -1;

        #endregion PROPERTIES

        #region PRIVATE_CLASSES

        /// <summary>
        /// Target for StyleManager.Set; only its colour entry is read.
        /// </summary>
        private class StyleObj
        {
            [CSS("colour", "The colour to fill the content area with")]
            public Colour TextColour { get; set; }
        }

        /// <summary>
        /// One drawn run of a link. A link broken across lines gets one LinkRect per run, all
        /// pointing at the same LinkInfo, so hovering any part highlights the whole link.
        /// </summary>
        private class LinkRect
        {
            public rect HitRect;
            public LinkInfo Link;

            public LinkRect(LinkInfo _link)
            {
                Link = _link;
            }
        }

        /// <summary>
        /// A link found by ExtractLinks: Pos is the offset of its first character in the stripped
        /// caption, and LinkIndex its position in m_links.
        /// </summary>
        private class LinkInfo
        {
            public int LinkIndex { get; private set; }

            public string Url;
            public string LinkText;
            public int Pos;

            public int Length => LinkText.Length;

            public LinkInfo(string _url, string _text, int _pos, int _linkIndex)
            {
                Url = _url;
                LinkText = _text;
                Pos = _pos;
                LinkIndex = _linkIndex;
            }
        }

        #endregion PRIVATE_CLASSES

        /// <summary>
        /// Index in m_linkRects under the pointer, or -1.
        /// </summary>
        private int m_overRect = -1;
        /// <summary>
        /// Link under the pointer at the last move; it selects the hover colour when drawing and is
        /// the link acted on at release.
        /// </summary>
        private LinkInfo m_hiLink;
        /// <summary>
        /// Link under the pointer when the button went down; while it is set, moves with the left
        /// button held still update hover.
        /// </summary>
        private LinkInfo m_pressedLink;
        private List<LinkRect> m_linkRects = new List<LinkRect>();
        /// <summary>
        /// Replaced by each ExtractLinks call, in the order the links appear.
        /// </summary>
        private List<LinkInfo> m_links;
        private string m_originalCaption;
        private bool m_bMouseDown;
        private Colour LinkColour;
        private Colour LinkHoverColour;

        public EmbeddedLinkLabel()
        {
            LinkStyle = "login_link_label";
            SplitWordsOnly = true;
        }

        protected override void SetCaption(string _value)
        {
            // The raw caption is kept, while m_caption holds the text with tags removed and link
            // text left in place.
            m_originalCaption = _value;
            m_caption = ExtractLinks(_value);
        }

        protected override void Init(string _caption)
        {
            base.Init(_caption);

            // Mouse events must be enabled for the three handlers below to receive input.
            HandleMouseEvents = true;
            OnMouseMove.DoEveryTime(MouseMoveEvent);
            OnMouseDown.DoEveryTime(MousePressed);
            OnMouseUp.DoEveryTime(MouseReleased);
        }

        #region EVENTS

        private void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // A drag that began off a link leaves the hover state as it was.
            if (_buttons.HasFlag(eMouseButtons.Left) && m_pressedLink == null)
            {
                return;
            }
            LinkInfo prev_link = m_hiLink;
            m_overRect = -1;
            m_hiLink = null;
            // The first containing rectangle wins.
            for (int i = 0; i < m_linkRects.Count; i++)
            {
                LinkRect lr = m_linkRects[i];
                if (lr.HitRect.Contains(_mousex, _mousey))
                {
                    m_overRect = i;
                    m_hiLink = lr.Link;
                    break;
                }
            }

            // Redraws only when the hovered link changes, so the link colours swap.
            RequireRender |= prev_link != m_hiLink;
            // The cursor is pushed at most once while over links and removed as soon as the
            // pointer is over none.
            if (m_overRect != -1)
            {
                if (!string.IsNullOrEmpty(Cursor))
                {
                    if (m_cursorId == -1)
                    {
                        m_cursorId = IDE.WindowManager.PushCursor(Cursor);
                    }
                }
            }
            else
            {
                if (m_cursorId != -1)
                {
                    IDE.WindowManager.RemoveCursor(m_cursorId);
                    m_cursorId = -1;
                }
            }
        }

        private void MousePressed(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_bMouseDown = true;
            m_pressedLink = m_hiLink;
        }

        private void MouseReleased(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only a release that follows a press on this label acts; the press need not have been
            // over a link.
            if (m_bMouseDown)
            {
                m_bMouseDown = false;
                m_pressedLink = null;
                // The click goes to the link under the pointer at release, not necessarily the one
                // that was pressed.
                if (m_hiLink != null)
                {
                    string url = m_hiLink.Url;
                    if (!string.IsNullOrEmpty(url))
                    {
                        IDE.OpenBrowser(url);
                    }
                    else
                    {
                        OnLinkClick?.Invoke(m_hiLink.LinkIndex);
                    }
                }
            }
        }

        protected override void RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            // Hit rectangles are rebuilt from scratch on every render.
            m_linkRects.Clear();

            if (string.IsNullOrEmpty(m_renderCaption))
            {
                return;
            }

            // Each line is drawn separately, so a link broken by a line break gets one rectangle
            // per line.
            string[] lines = m_renderCaption.Split('\n');

            float lineHeight = Font.FontForCurrentDPI().GetHeight();

            Colour colour = ContentColour;
            float xpos = 0;
            float ypos = 0;
            VAlignment = eFontAlign.Middle;
            CalculatePosition(ref xpos, ref ypos, _contentArea);
            // Character offset into the whole caption; compared with LinkInfo.Pos to decide where
            // each run starts and ends.
            int overallPos = 0;

            // Links are consumed in order; curLink is the next link not yet fully drawn.
            LinkInfo curLink = m_links.FirstOrDefault();
            int linkIndex = 0;

            Colour linkColour = colour;

            foreach (string line in lines)
            {
                int start = 0;
                int len = line.Length;
                float lineXpos = xpos;
                while (start < len)
                {
                    string txt = null;
                    LinkRect linkrect = null;

                    if (curLink != null)
                    {
                        // A positive offset means plain text comes first. Example: for "Go here
                        // now" with link "here" at Pos 3, the first run is "Go " (offset 3), then
                        // offset 0 gives max 4 and the run "here", after which curLink moves on
                        // and " now" is drawn as plain text.
                        int offset = curLink.Pos - overallPos;
                        if (offset > 0)
                        {
                            int count = Math.Min(len - start, offset);
                            txt = line.Substring(start, count);
                            linkColour = colour;
                        }
                        else
                        {
                            // A negative offset means part of the link was drawn on an earlier
                            // line, so max is the number of link characters still to draw.
                            int max = Math.Max(curLink.Length + (offset), 0);
                            int count = Math.Min(len - start, max);
                            txt = line.Substring(start, count);
                            linkColour = curLink == m_hiLink ? LinkHoverColour : LinkColour;
                            linkrect = new LinkRect(curLink);

                            // The link counts as finished only when this run holds all of its
                            // remaining characters; otherwise it continues on the next line.
                            if (count >= max)
                            {
                                if (++linkIndex < m_links.Count)
                                {
                                    curLink = m_links[linkIndex];
                                }
                                else
                                {
                                    curLink = null;
                                }
                            }
                        }
                    }
                    else
                    {
                        txt = line.Substring(start);
                        linkColour = colour;
                    }

                    // An empty run ends the loop for this line.
                    if (string.IsNullOrEmpty(txt))
                    {
                        break;
                    }

                    FontTTFforDPI font = Font.FontForCurrentDPI();
                    TextRenderer.DrawText(txt, lineXpos, ypos, font, HAlignment, eFontAlign.Middle, linkColour);

                    font.MeasureString(txt, out float w, out float h);
                    if (linkrect != null)
                    {
                        // The hit rectangle covers the measured width of the run and the full line
                        // height.
                        linkrect.HitRect = new rect(lineXpos, ypos, w, lineHeight, true);
                        m_linkRects.Add(linkrect);
                    }

                    lineXpos += w;
                    start += txt.Length;
                    overallPos += txt.Length;
                }
                // Split removed the '\n', so it is counted here to keep overallPos in step with
                // the Pos values.
                overallPos++;
                ypos += lineHeight;
            }
        }

        /// <summary>
        /// Looks for the opening marker, the marker closing the href, and the end tag in turn
        /// (states 0, 1 and 2). Text outside tags and each link's text go into sb, and each
        /// LinkInfo records sb.Length just before its text, which is its offset in the result.
        /// Example: "Go &lt;a href=\"u\"&gt;here&lt;/a&gt; now" returns "Go here now" with one
        /// link, Url "u", text "here", Pos 3.
        /// </summary>
        private string ExtractLinks(string _text)
        {
            //Parse string, get start and end positions for each <a> tag
            m_links = new List<LinkInfo>();
            string str = _text;
            StringBuilder sb = new StringBuilder();
            int pos = 0;
            int state = 0;
            bool bFinished = false;

            int nextPos = -1;
            int startText = -1;
            string url = string.Empty;

            while (!bFinished)
            {
                switch (state)
                {
                    case 0:
                        {
                            nextPos = str.IndexOf(S0, pos);
                            if (nextPos != -1)
                            {
                                sb.Append(str.Substring(pos, nextPos - pos));
                                pos = nextPos + S0.Length;
                                startText = pos;
                                state++;
                            }
                            break;
                        }
                    case 1:
                        {
                            nextPos = str.IndexOf(S1, pos);
                            if (nextPos != -1)
                            {
                                url = str.Substring(startText, nextPos - startText);
                                pos = nextPos + S1.Length;
                                startText = pos;
                                state++;
                            }
                            break;
                        }
                    case 2:
                        {
                            nextPos = str.IndexOf(S2, pos);
                            if (nextPos != -1)
                            {
                                string linkText = str.Substring(startText, nextPos - startText);
                                pos = nextPos + S2.Length;
                                state = 0;

                                var info = new LinkInfo(url, linkText, sb.Length, m_links.Count);
                                m_links.Add(info);

                                sb.Append(linkText);
                            }
                            break;
                        }
                }
                // When a marker isn't found, in any state, everything after the last consumed
                // marker is appended as is and the scan ends.
                if (nextPos == -1)
                {
                    bFinished = true;
                    int len = str.Length - pos;
                    string remains = str.Substring(pos, len);
                    sb.Append(remains);
                }
            }

            return sb.ToString();
        }

        public override void Destroy()
        {
            base.Destroy();
            // Releases the cursor if the pointer was still over a link.
            if (m_cursorId != -1)
            {
                IDE.WindowManager.RemoveCursor(m_cursorId);
            }
        }

        #endregion EVENTS

        #region STATICS

        private const string S0 = "<a href=\"";
        private const string S1 = "\">";
        private const string S2 = "</a>";

        #endregion STATICS
    }
}
