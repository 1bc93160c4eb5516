/*
 * GUI style for drawn polygons, built from frame, line and corner sub-styles named by suffixing
 * the base style name, plus an optional edge icon texture.
 */
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class PolygonStyle : GUIStyle
{
    public readonly GUIStyle Frame;
    public readonly GUIStyle Line;
    public readonly GUIStyle Corner;
    public readonly TextureRef EdgeIcon;

    [CSS("edge_icon_margin", "", eCSSMode.Style)]
    public GUIAlignmentInput EdgeIconMargin { get; set; }
    
    public PolygonStyle(string _stylename, string _edgeicon = null)
    {
        StyleName = _stylename;
        Frame = new GUIStyle(_stylename+"_frame");
        Line = new GUIStyle(_stylename + "_line");
        Corner = new GUIStyle(_stylename + "_corner");
        // A null or empty icon name leaves EdgeIcon null instead of loading anything.
        EdgeIcon = string.IsNullOrEmpty(_edgeicon) ? null : TextureManager.Load(ResolveGUIPath(_edgeicon));
    }
}
