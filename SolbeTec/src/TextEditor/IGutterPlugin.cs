/*
 * Gutter plugin contract for a DocumentView: each plugin has a Priority and a type, reports a
 * width for a DPI conversion factor, is set up at a left offset, and renders one line at a time.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using FendaRen;

namespace SolbeTec.TextEditor
{
    public enum eGutterPluginType
    {
        Bookmark,
        Breakpoint,
        LineNumber,
        SyntaxErrors,
    }

    public interface IGutterPlugin
    {
        int Priority { get; }

        int GetWidth(DocumentView _file, float dpiPixelToScreenConversion);

        void Setup(DocumentView _file, ResourceBase _resource, float _left);

        bool RequiresRender(DocumentView _file, ResourceBase _resource);

        /// <summary>
        /// Receives both the plugin's own area and the full line rect, plus a read-only flag and a
        /// folded line count.
        /// </summary>
        void RenderLine(DocumentView _file, int _lineNumber, rect _pluginArea, rect _fullLineArea, bool _readOnly,
            int _foldedLines, float dpiPixelToScreenConversion);

        eGutterPluginType PluginType { get; }
    }
}
