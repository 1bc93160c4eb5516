/*
 * Draws a bookmark icon, with the bookmark's number on top of it, in a narrow gutter column beside
 * each bookmarked line of the editor. The constructor loads the shared icon and subscribes to
 * icon-load and bookmark-change events, and each of these sets a redraw flag. Setup fetches the
 * document's bookmark list and the line-number colour and font, then clears the flag.
 * RequiresRender reports the flag, and RenderLine looks up each line in the list fetched by Setup.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins
{
    // Bookmark gutter plugin. Shows bookmarked lines
    [ModuleName("Bookmark_GutterPlugin", "Handles bookmark display in the text editor")]
    internal class BookmarkGutterPlugin : IGutterPlugin
    {
        /// <summary>
        /// Shared by every instance and loaded only by the first constructor that finds it null.
        /// </summary>
        static TextureRef m_iconTex = null;

        FontTTF m_numFont;
        SolbeTec.Core.Utils.Colour m_numColour;

        const int kGutterWidth = 12;
        /// <summary>
        /// Set by the icon-load and bookmark-change callbacks and cleared only in Setup, so it
        /// stays set until the next Setup.
        /// </summary>
        bool m_bRequireRender = false;

        List<DocumentBookmark> m_bookmarkList;

        IBookmarkManager BookmarkManager
        {
            get
            {
                return IDE.BookmarkManager;
            }
        }

        public int Priority => -100;

        public int GetWidth(FendaRen.DocumentView _file)
        {
            // The fixed width is scaled by the DPI factor, so a factor of 1.5 gives 18 pixels.
            return (int)(kGutterWidth * SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion);
        }

        public eGutterPluginType PluginType => eGutterPluginType.Generic;

        public BookmarkGutterPlugin()
        {
            if (m_iconTex == null)
            {
                m_iconTex = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/Window/bookmark_icon_small.png"));
                m_iconTex.OnLoad += (ImageRef _sender) =>
                {
                    // The handler unsubscribes itself so that it runs only on the first load.
                    m_iconTex.OnLoad.RemoveThis();
                    m_bRequireRender = true;
                };
            }
            if (BookmarkManager != null)
            {
                BookmarkManager.OnBookmarksChanged += () =>
                {
                    m_bRequireRender = true;
                };
            }
        }

        public void Setup(FendaRen.DocumentView _file, Resources.ResourceBase _res, float _left)
        {
            // Reference the editor settings style config and pop colour/fonts for Line Numbers
            _file.GetDocument().Settings.StyleConfig.GetColourAndFont(FendaRen.Config.eColourType.LineNumber, out m_numColour, out m_numFont);

            // Null when there is no bookmark manager, and RenderLine then draws nothing.
            m_bookmarkList = BookmarkManager?.GetDocumentBookmarks(_res);
            m_bRequireRender = false;
        }

        public bool RequiresRender(FendaRen.DocumentView _file, Resources.ResourceBase _docId)
        {
            return m_bRequireRender;
        }

        public void RenderLine(FendaRen.DocumentView _file, int _lineNumber, rect _pluginArea, rect _fullLineArea, bool _readOnly, int _foldedLines)
        {
            // Only draw the plugin down the left hand edge of the viewing area
            if (m_iconTex == null || m_bookmarkList == null)
            {
                return;
            }
            // Search bookmarked lines
            DocumentBookmark bm = m_bookmarkList.Find((DocumentBookmark _bm) => _bm._line == _lineNumber);
            if (bm != null)
            {
                // The number drawn over the icon is the bookmark's _id field.
                int bookmarkCount = bm._id;
                
                // Draw the bookmark icon across the gutter at the bottom of _pluginArea
                float b = _pluginArea.bottom;
                // The icon's top edge sits its scaled height above the bottom, clamped to the
                // area's top. For example, bottom 100 and height 16 at scale 1 give 84, but with a
                // top of 90 the result is 90.
                float t = Math.Max(b - m_iconTex.height * GUI.GUILayout.DPIPixelToScreenConversion, _pluginArea.top);
                rect area = new rect(_pluginArea.left, t, _pluginArea.right, b);
                Scene.DrawTexturedQuadRegion(m_iconTex, area, new rect(0, 0, m_iconTex.width, m_iconTex.height), null);

                // Draw the bookmark number over the icon
                float tx = (_pluginArea.left + _pluginArea.right) * 0.5f;
                float ty = (t + b) * 0.5f;
                // The text starts at the icon's horizontal centre and is vertically centred on the
                // icon.
                TextRenderer.DrawNumber(bookmarkCount, tx, ty, m_numFont, eFontAlign.Left, eFontAlign.Middle, m_numColour);
            }
        }
    }
}
