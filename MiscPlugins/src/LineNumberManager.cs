/*
 * Supplies the line-number column of the text editor gutter. GetWidth sizes the column for the
 * document's line count, and RenderLine draws each one-based number right-aligned inside it.
 * Fonts, colours, the margin and the left edge are static and shared by every instance. Setup
 * refills the font and colour fields whenever a line from a different document view is drawn.
 */
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.TextEditor;
using FendaRen;
using FendaRen.Config;
using System;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module( "Line Numbers", "Displays line numbers in the text editor" )]
    class LineNumberManager : IGutterPlugin
    {
        static DocumentView ms_currentFile = null;
        static FontTTFforDPI ms_lineNumFont;
        static FontTTFforDPI ms_readOnlyFont;
        static Colour ms_lineNumColour;
        static Colour ms_readOnlyColour;

        static float m_margin;
        static float m_left;

        public int Priority { get { return 100; } }
        public eGutterPluginType PluginType { get { return eGutterPluginType.LineNumber; } }

        public int GetWidth( DocumentView _file, float dpiPixelToScreenConversion )
        {
            if( _file != null )
            {
                Document file = _file.GetDocument();
                if( file.Options.ShowLineNumbers )
                {
                    int lineCount = file.GetLineCount(); // line count is number of current lines of code
                    // At least three digit widths are reserved, so short files keep a steady
                    // width. Example: 1234 lines gives 4 digits; if "0" is 7 pixels wide and the
                    // DPI conversion is 1, the width is 7 * 4 + 8 = 36.
                    int maxWidth = Math.Max( lineCount.ToString().Length, 3 );
                    float lineNumWidth = ms_lineNumFont != null ? ms_lineNumFont.Parent.GetWidth( "0", 0 ) : 0;
                    // RenderLine insets each number by the margin last stored here.
                    m_margin = 8 * GUILayout.DPIPixelToScreenConversion;
                    return ( int )( lineNumWidth * maxWidth + m_margin );
                }
            }
            return 0;
        }

        public void Setup( DocumentView _file, ResourceBase res, float _left )
        {
            ms_currentFile = _file;
            ITextStyleConfig style = _file.GetDocument().Settings.StyleConfig;
            style.GetColourAndFont( eColourType.LineNumbers, out ms_lineNumColour, out ms_lineNumFont );
            style.GetColourAndFont( eColourType.ReadOnlyLineNumbers, out ms_readOnlyColour, out ms_readOnlyFont );
            m_left = _left;
        }

        public bool RequiresRender( DocumentView _file, ResourceBase res )
        {
            return false;
        }
        public void RenderLine( DocumentView _file, int _lineNumber, rect _pluginArea, rect _fullLineArea, bool _readOnly, int _foldedLines, float dpiPixelToScreenConversion )
        {
            // Comparing against the cached view means switching documents reloads the styles; the
            // previous left edge is kept, since none is passed in.
            if( _file != ms_currentFile )
            {
                Setup( _file, null, m_left );
            }

            Colour textCol = _readOnly ? ms_readOnlyColour : ms_lineNumColour;
            FontTTFforDPI font = _readOnly ? ms_readOnlyFont : ms_lineNumFont;

            Document file = _file.GetDocument();
            if( file?.Options.ShowLineNumbers == true )
            {
                // _lineNumber is zero-based, hence the +1.
                TextRenderer.DrawNumber( _lineNumber + 1, _pluginArea.right - m_margin, _pluginArea.bottom, font, eFontAlign.Right, eFontAlign.Bottom, textCol );
            }
        }
    }
}
