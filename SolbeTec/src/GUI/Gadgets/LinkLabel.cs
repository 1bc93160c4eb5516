/*
 * Turns a label into a clickable link. It moves its style between the base name, "_hover" and
 * "_active" as the mouse enters, presses, releases and leaves, and pushes an optional cursor while
 * hovering. A release while the pointer is still inside opens Url through IDE.OpenBrowser and then
 * invokes OnClick. Save adds the link attributes to the label's own XML.
 */
using System;
using System.Xml;

using Graphics;

using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets
{
    public class LinkLabel : Label
    {
        private const string HOVERSTYLE = "_hover";
        private const string ACTIVESTYLE = "_active";

        private static TabItem m_linkWorkspace; // shared between link labels - only open one at a time
        private static TabControl m_linkTabControl; // page that stores image

        private TabItem m_linkTab;  // individual tab for this browser (all browser live in child tabs within the m_linkWorkspace)
        private string m_linkStyle;

        [CSS("cursor", "The cursor to use when the mouse is over this gadget")]
        public string Cursor { get; set; }

        /// <summary>
        /// The setter also sets StyleName, so this is the base that the state names are built from:
        /// "link_label" gives "link_label_hover" and "link_label_active".
        /// </summary>
        [CSSFlags(eCSSFlags.StyleName)]
        [CSS("base_style", "base name used for checkbox components")]
        public string LinkStyle
        {
            get
            {
                return m_linkStyle;
            }
            set
            {
                m_linkStyle = value;
                StyleName = value;
            }
        }

        [CSS("localise_title", "workspace title")]
        public string LocalisationTitle { get; set; }

        [CSS("title", "workspace title")]
        public string Title { get; set; }

        [CSS("url", "link destination url")]
        public string Url { get; set; }

        public Action OnClick { get; set; }

        /// <summary>Whether the link opens in the system browser rather than inside the IDE.</summary>
        public bool OpenInExternalBrowser { get; set; } = true;

        /// <summary>
        /// -1 means no cursor is currently pushed; any other value is the id to hand back to
        /// RemoveCursor.
        /// </summary>
        int m_cursorId = -1;

        public LinkLabel()
        {
            LinkStyle = "link_label";
        }

        private void ShowBrowser()
        {
            // With no Url no browser opens, but MouseReleased still invokes OnClick afterwards.
            if (string.IsNullOrEmpty(Url))
            {
                return;
            }

            if (HttpUtil.ms_logging)
                Log.WriteLine(eLog.Developer, "LinkLabel : sending browser to URL - {0}", Url);

            IDE.OpenBrowser(Url, OpenInExternalBrowser);
        }

        void MouseEntered(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The id check stops a second enter without a leave from pushing another cursor.
            if (!string.IsNullOrEmpty(Cursor) && m_cursorId == -1)
            {
                m_cursorId = IDE.WindowManager.PushCursor(Cursor);
            }

            StyleName = LinkStyle + HOVERSTYLE;
        }

        void MouseLeft(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId != -1)
            {
                IDE.WindowManager.RemoveCursor(m_cursorId);
                m_cursorId = -1;
            }

            StyleName = LinkStyle;
        }

        void MousePressed(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            StyleName = LinkStyle + ACTIVESTYLE;
        }

        void MouseReleased(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Releasing outside the gadget only restores the base style and skips both the browser
            // and OnClick, so dragging off cancels the click.
            if ((SysFlags & eSystemFlags.MouseIn) == eSystemFlags.MouseIn)
            {
                StyleName = LinkStyle + HOVERSTYLE;
                ShowBrowser();

                if (OnClick != null)
                    OnClick();
            }
            else
            {
                StyleName = LinkStyle;
            }
        }

        protected override void Init(string _caption)
        {
            base.Init(_caption);

            Title = "Browser";
            LocalisationTitle = "LinkLabel_Browser";

            // Mouse handling is switched on so that the four handlers registered below receive
            // events.
            HandleMouseEvents = true;
            OnEnter.DoEveryTime(MouseEntered);
            OnLeave.DoEveryTime(MouseLeft);
            OnMouseDown.DoEveryTime(MousePressed);
            OnMouseUp.DoEveryTime(MouseReleased);
        }

        /// <summary>
        /// Overridden to save label gadget's properties to the system file
        /// </summary>
        /// <param name="_parentNode">Parent XmlElement (either GUI or skin)</param>
        /// <param name="_parentDocument">Document that will manage node memory</param>
        /// <returns></returns>
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement node = base.Save(_parentNode, _parentDocument);

            node.SetAttribute("base_style", LinkStyle);
            node.SetAttribute("localise_title", LocalisationTitle);
            node.SetAttribute("title", Title);
            node.SetAttribute("url", Url);

            return node;
        }
       

        public override void Destroy()
        {
            base.Destroy();

            // Gives back a cursor that is still pushed when the link is destroyed mid-hover.
            if (m_cursorId != -1)
            {
                IDE.WindowManager.RemoveCursor(m_cursorId);
            }
        }
    }
}
