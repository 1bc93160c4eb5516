/*
 * Draws 1-based line numbers, right-aligned, in a text-editor gutter column whose width follows
 * the document's line count. Setup caches fonts and colours in static fields, and RenderLine calls
 * it again whenever it receives a different view. GetWidth sets m_margin, which RenderLine then
 * uses, so the width should be requested before lines are drawn. The column shows nothing and has
 * zero width when the document's ShowLineNumbers option is off.
 */
using System;
using SolbeTec;
using SolbeTec.TextEditor;
using SolbeTec.GUI;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.Preferences;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins
{
#pragma warning disable 0162
    [ModuleName( "Line Numbers", "Displays line numbers in the text editor" )]
    class LineNumberManager : IGutterPlugin
    {
        static FendaRen.DocumentView ms_currentFile;
        static FontTTF ms_lineNumFont;
        static FontTTF ms_readOnlyFont;
        static Colour ms_lineNumColour;
        static Colour ms_readOnlyColour;
        static float m_margin;
        static float m_left;

        public int Priority
        {
            get
            {
                return 100;
            }
        }

        public eGutterPluginType PluginType
        {
            get
            {
                return eGutterPluginType.CUSTOM;
            }
        }

        public int GetWidth( FendaRen.DocumentView _file )
        {
            if ( _file != null )
            {
                FendaRen.Document doc = _file.GetDocument();
                if ( doc.Options.ShowLineNumbers )
                {
                    int loc = doc.GetLineCount( );
                    // At least three digit widths are reserved. Example: 12345 lines gives 5
                    // digits, so the width is 5 times the width of "0" plus the 8-pixel margin
                    // scaled for DPI. Without a font, only the margin is counted.
                    int digits = Math.Max( loc.ToString( ).Length, 3 );
                    float width = ms_lineNumFont != null ? ms_lineNumFont.GetWidth( "0" ) : 0;
                    m_margin = 8 * GUILayout.DPIPixelToScreenConversion;
                    return (int)(width * digits + m_margin);
                }
            }
            return 0;
        }       
               
        public void Setup( FendaRen.DocumentView _file, ResourceBase res, float _left )
        {
            ms_currentFile = _file;
            FendaRen.ITextStyleConfig config = _file.GetDocument().Settings.StyleConfig;
            // Normal and read-only lines each get their own colour and font from the document's
            // style configuration.
            config.GetColourAndFont( FendaRen.Config.eColourType.LineNumbers, out ms_lineNumColour, out ms_lineNumFont );
            config.GetColourAndFont( FendaRen.Config.eColourType.ReadOnly, out ms_readOnlyColour, out ms_readOnlyFont );
            
            m_left = _left;
        }

        public bool RequiresRender( FendaRen.DocumentView _file, ResourceBase res )
        {
            return false;
        }

        public void RenderLine( FendaRen.DocumentView _file, int _lineNumber, rect _pluginArea, rect _fullLineArea, bool _readOnly, int _foldedLines )
        {
            if( _file != ms_currentFile )
            {
                // Switching views re-runs Setup with no resource and the previous left offset, so
                // the cached styles match the new document.
                Setup( _file, null, m_left );
            }

            // Read-only lines use the ReadOnly style instead of the line-number style.
            Colour colour = _readOnly ? ms_readOnlyColour : ms_lineNumColour;
            FontTTF font = _readOnly ? ms_readOnlyFont : ms_lineNumFont;

            FendaRen.Document doc = _file.GetDocument( );
            if ( doc != null && doc.Options.ShowLineNumbers )
            {
                // _lineNumber is zero-based, so 0 is drawn as "1", bottom-aligned at the right
                // edge minus the margin.
                TextRenderer.DrawNumber( _lineNumber + 1, _pluginArea.right - m_margin, _pluginArea.bottom, font, eFontAlign.Right, eFontAlign.Bottom, colour );
            }

        }
    }
#pragma warning restore 0162
}
