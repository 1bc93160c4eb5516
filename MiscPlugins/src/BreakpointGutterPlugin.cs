using System;
using System.Collections.Generic;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using FendaRen;

namespace SolbeTec.Plugins.MiscPlugins;

/// <summary>
/// Manages the drawing of breakpoints in the text editor gutter
/// </summary>
[global::CorePlugins.Attributes.Module("Breakpoints", "Handles breakpoints in the text editor")]
class BreakpointGutterPlugin : GUIBase, IGutterPlugin
{
	/// <summary>
	/// The current document's breakpoints, if any
	/// </summary>
	List<BreakpointDef> m_currentDocBreakpoints;
	
	/// <summary>
	/// The breakpoint texture
	/// </summary>
	static TextureRef breakpointTexture = null;
	
	/// <summary>
	/// The disabled breakpoint texture
	/// </summary>
	static TextureRef disabledTexture = null;
	
	/// <summary>
	/// If true, a repaint is requested.
	/// </summary>
	bool RenderRequired = false;
	
	/// <summary>
	/// The size of the breakpoint icon.
	/// </summary>
	int m_size = 0;

	/// <inheritdoc/>
	public int Priority => 0;

	/// <inheritdoc/>
    public eGutterPluginType PluginType => eGutterPluginType.Breakpoint;

    /// <inheritdoc/>
    public int GetWidth(DocumentView _document, float dpiPixelToScreenConversion)
    {
	    // A null view reserves no gutter width.
	    if (_document is null)
		    return 0;
	    var dpi = GUILayout.DPIPixelToScreenConversion;
	    // The same sizing as the component: line height minus 4 scaled pixels, capped at 16 scaled
	    // pixels.
	    var textureSize = (int)Math.Min(_document.GetDocument().Settings.StyleConfig.LineHeight - 4f * dpi, 16f * dpi);
	    // The size is cached here and reused by RenderLine, so GetWidth must run before lines are
	    // drawn.
	    m_size = textureSize;
	    return textureSize;
    }
    
    float m_aspectRatio = 1.0f;
    
    /// <summary>
    /// CTOR
    /// </summary>
	public BreakpointGutterPlugin()
	{
		if (breakpointTexture is null)
		{
			// Load the breakpoint texture
			breakpointTexture = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/BreakPoint.png"));
			
			// Calculate the aspect ratio
			if (breakpointTexture.IsLoaded)
			{
				// Integer texture sizes divide as integers, so a 16 by 24 image gives 0, not 0.67.
				m_aspectRatio = breakpointTexture.height / breakpointTexture.width;
			}
			
			// When it's loaded, request a repaint
			breakpointTexture.GetActualTexture().ImageRef.OnLoad.DoOnce((_sender) =>
			{
				// The aspect ratio and repaint flag are set on the first instance only, which is
				// the only one that loads the texture.
				m_aspectRatio = breakpointTexture.height / breakpointTexture.width;
				RenderRequired = true;
			});
		}
		
		if (disabledTexture is null)
		{
			// Load the disabled breakpoint texture
			disabledTexture = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/BreakPoint_disabled.png"));
		}
	}

	/// <inheritdoc/>
	public void Setup(DocumentView _document, ResourceBase _res, float _left)
	{
		// Update the current document's breakpoints
		if (_res != null)
		{
			// The list is kept by reference, so later changes by the manager show up without
			// calling Setup again.
			m_currentDocBreakpoints = BreakpointManager.GetBreakpointsForDocument(_res);
		}
		else
		{
			m_currentDocBreakpoints = null;
		}
	}

	/// <inheritdoc/>
	public bool RequiresRender(DocumentView _document, ResourceBase _res)
	{
		// If any breakpoints are added or removed, a repaint is requested.
		return RenderRequired || BreakpointManager.BreakpointsChangedForDocument(_res);
	}

	/// <inheritdoc/>
	public void RenderLine(DocumentView _document, int _lineNumber, rect _pluginArea, rect _fullLineArea, bool _readOnly, int _foldedLines, float dpiPixelToScreenConversion)
	{
		// The flag is cleared on the first line drawn, so one repaint consumes any pending
		// request.
		RenderRequired = false;
		
		// If this line has a breakpoint, draw its icon
		if (m_currentDocBreakpoints != null)
		{
			var bp = m_currentDocBreakpoints.Find(x => x.LineNumber == _lineNumber);
			if (bp != null)
			{
				var texture = bp.Disabled ? disabledTexture : breakpointTexture;
				// The icon is centred vertically in the plugin area; an area of 20 with a 16 pixel
				// icon gives a 2 pixel offset.
				float top = _pluginArea.y + (_pluginArea.h - m_size) / 2;
				var texPos = new rect(_pluginArea.x, top, m_size, m_size, true);
				
				Scene.DrawTexturedQuadRegion(texture, texPos, new rect(0, 0, texture.width, texture.height));
			}
		}
	}
}
