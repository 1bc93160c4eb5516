/*
 * Style for drawing polygons that derives frame, line and corner sub-styles from one name and can
 * optionally load an edge icon texture.
 */
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class PolygonStyle : GUIStyle
{
  public readonly GUIStyle Frame;
  public readonly GUIStyle Line;
  public readonly GUIStyle Corner;
  public readonly TextureRef EdgeIcon;

  [CSS("edge_icon_margin", "", eCSSMode.STYLE)]
  public GUIMeasurement EdgeIconMargin { get; set; }

  public PolygonStyle(string _stylename, string _edgeicon = null)
  {
    this.StyleName = _stylename;
    // Each sub-style name adds a suffix to the base name, so "poly" yields "poly_frame",
    // "poly_line" and "poly_corner".
    this.Frame = new GUIStyle(_stylename + "_frame");
    this.Line = new GUIStyle(_stylename + "_line");
    this.Corner = new GUIStyle(_stylename + "_corner");
    // A null or empty icon name leaves EdgeIcon null. Otherwise the name is resolved as a GUI path
    // and loaded through TextureManager.
    this.EdgeIcon = string.IsNullOrEmpty(_edgeicon) ? (TextureRef) null : TextureManager.Load(GUIStyle.ResolveGUIPath(_edgeicon));
  }
}
