using System;
using System.Collections.Generic;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Utils;
using FendaRen;
using FendaRen.Config;

namespace SolbeTec.Plugins.MiscPlugins;

/// <summary>
/// Manages the drawing of bookmarks in the text editor gutter
/// </summary>
[global::CorePlugins.Attributes.Module("Bookmark_GutterPlugin", "Handles bookmark display in the text editor")]
class BookmarkGutterPlugin : IGutterPlugin
{
	/// <summary>
	/// This bookmark icon texture.
	/// </summary>
	static TextureRef m_iconTex = null;
	
	/// <summary> 
	/// Sorts the plugins should they have the same layout priority   
	/// </summary>
	public int Priority
	{
		// Negative so this gutter sorts ahead of plugins with the same layout priority but a
		// higher value.
		get { return -100; }
	}
	
	public int GetWidth(DocumentView _file, float dpiPixelToScreenConversion)
	{
		// A fixed 12 pixel column scaled by DPI, so at a conversion of 1.5 the gutter is 18 screen
		// pixels wide.
		return (int)(kGutterWidth * GUILayout.DPIPixelToScreenConversion);
	}
	
	/// <summary>
	/// This gutter belongs on the left.
	/// </summary>
	public eGutterPluginType PluginType
	{
		get
		{
			return eGutterPluginType.Bookmark;
		}
	}

	Utils.IBookmarkManager BookmarkManager => IDE.BookmarkManager;

	FontTTFforDPI m_numFont;
	Colour m_numColour;

	/// <summary>
	/// A reference to the list of bookmars in the current document.
	/// </summary>
	List<DocumentBookmark> m_bookmarkList;

	/// <summary>
	/// The width of the area reserved for bookmark icons
	/// </summary>
	const int kGutterWidth = 12;
	
	/// <summary>
	/// True if a rendering update is required.
	/// </summary>
	bool m_bRequireRender;
	
	
	/// <summary>
	/// CTOR
	/// </summary>
	public BookmarkGutterPlugin()
	{
		// The texture is static and loaded once for every instance, so only the first plugin built
		// hooks its load event.
		if (m_iconTex == null)
		{
			// Load the icon texture
			m_iconTex = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/Window/bookmark_icon_small.png"));
			
			// When it's loaded, request a repaint for all documents
			m_iconTex.OnLoad.DoOnce((ImageRef _sender) =>
			{
				// This lambda sets the flag on the first instance only, since later instances skip
				// the load branch.
				m_bRequireRender = true;
			});
		}

		if (BookmarkManager != null)
		{
			// Each instance subscribes and never unsubscribes, so the manager keeps every plugin
			// alive.
			BookmarkManager.OnBookmarksChanged += () =>
			{
				m_bRequireRender = true;
			};
		}
	}

	/// <inheritdoc/>
	public void Setup(DocumentView _file, SolbeTec.Resources.ResourceBase _res, float _left)
	{
		// Fetch the font and colour for the lines' numbers
		_file.GetDocument().Settings.StyleConfig.GetColourAndFont(eColourType.LineNumbers, out m_numColour, out m_numFont);
		
		// Get the bookmark list way up here
		m_bookmarkList = BookmarkManager?.GetDocumentBookmarks(_res);
		
		// Setup clears the pending repaint because the list has just been refetched for this
		// document.
		m_bRequireRender = false;
	}

	/// <inheritdoc/>
	public bool RequiresRender(DocumentView _file, ResourceBase _docId)
	{
		return m_bRequireRender;
	}

	/// <inheritdoc/>
	public void RenderLine(DocumentView _file, int _lineNumber, rect _pluginArea, rect _fullLineArea, bool _readOnly, int _foldedLines, float dpiPixelToScreenConversion)
	{
		// Return if the icon texture isn't loaded or the document bookmark list isn't valid.
		if (m_iconTex == null || m_bookmarkList == null)
			return;
		
		// Only the first bookmark on a line is drawn, even if several share it.
		var bookmark = m_bookmarkList.Find(_bm => _bm._line == _lineNumber);
		if (bookmark != null)
		{
			// The cast assumes every document bookmark is a Bookmark; any other subtype throws
			// here.
			int bookmarkID = ((Bookmark)bookmark)._id;
			float bottom = _pluginArea.bottom;
			// The icon sits on the line's bottom edge and is clamped so it never rises above the
			// plugin area when the line is shorter than the scaled icon.
			float top = Math.Max(bottom - (m_iconTex.height * GUILayout.DPIPixelToScreenConversion), _pluginArea.top);
			
			// Render the icon texture
			rect rect = new(_pluginArea.left, top, _pluginArea.right, bottom);
			Scene.DrawTexturedQuadRegion(m_iconTex, rect, new rect(0f, 0f, m_iconTex.width, m_iconTex.height));
			
			float numCenter = (_pluginArea.left + _pluginArea.right) / 2f;
			float numMiddle = (top + bottom) / 2f;
			
			// Render bookmark ID number
			TextRenderer.DrawNumber(bookmarkID, numCenter, numMiddle,
				m_numFont, eFontAlign.Centre, eFontAlign.Middle, m_numColour);
		}
	}
}
