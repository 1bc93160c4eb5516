/*
 * Holds the string names of the image editor's hotkey commands as constants. The string values,
 * not the field names, are the identifiers. Some values are readable phrases and others use an
 * "ImageEditor." dotted form. Each value differs from every other one, and that must stay true for
 * each name to identify a single command. Because these are const fields, C# copies each value
 * into every assembly that references it at compile time. Changing a value therefore only reaches
 * callers once they are rebuilt.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.ImageEditor.Hotkeys
{
  public class HotkeyNames
  {

    public const string ToggleVerticalSplit = "Toggle Vertical Split";

    public const string ToggleHorizontalSplit = "Toggle Horizontal Split";

    public const string RemoveSplits = "Remove Horizontal and Vertical Split";

    public const string CentreImageWithUnitScale = "Centre Image with Unit Scale";
        
    /// <summary>
    /// The field name is used as spelled here. Its value is the plain phrase shown.
    /// </summary>
    public const string CentreImageWIthZoom = "Centre Image with Zoom";

    public const string SelectNextFrame = "Select Next Frame";

    public const string SelectPrevFrame = "Select Previous Frame";

    public const string MakeBrushFromSelection = "Make Brush From Selection";

    public const string ImportFromFile = "Import Frame From File";

    public const string ImportFromStrip = "Import From Strip";

    public const string ExportToPng = "Export To PNG";

    public const string SelectPixelBrush = "Select Pixel Brush";

    public const string ToggleSelectionBrush = "Toggle Selection Brush";

    public const string AutoTrimFrames = "Auto Trim Frames";

    public const string SelectArcTool = "Select Arc Tool";

    public const string SelectColourPicker = "Select Colour Picker";

    public const string SelectColourRemover = "Select Colour Remover";

    public const string SelectColourReplacer = "Select Colour Replacer";

    /// <summary>
    /// The value carries an outline suffix, which keeps it distinct from SelectEllipseToolFilled.
    /// </summary>
    public const string SelectEllipseTool = "Select Ellipse Tool - Outline";

    public const string SelectEllipseToolFilled = "Select Ellipse Tool - Filled";

    /// <summary>
    /// This value uses the dotted form, unlike the phrase-style values around it. Any lookup must
    /// use this exact text.
    /// </summary>
    public const string SelectEraseTool = "ImageEditor.SelectEraseTool";

    public const string SelectFillTool = "ImageEditor.SelectFillTool";

    public const string SelectFlipTool = "ImageEditor.SelectFlipTool";

    public const string SelectFreeRotateTool = "Select Free Rotate Tool";

    public const string SelectLineTool = "ImageEditor.SelectLineTool";

    public const string SelectMagicWandTool = "Select Magic Wand Tool";

    public const string SelectMirrorTool = "ImageEditor.SelectMirrorTool";

    public const string SelectPaintbrushTool = "ImageEditor.SelectPaintbrushTool";

    public const string SelectPanTool = "Select Pan Tool";

    public const string SelectPolygonTool = "Select Polygon Tool - Outline";

    public const string SelectPolygonToolFilled = "Select Polygon Tool - Filled";

    public const string SelectRectangleTool = "Select Rectangle Tool - Outline";

    public const string SelectRectangleToolFilled = "Select Rectangle Tool - Filled";

    /// <summary>
    /// The value says RotateImageTool while the field is SelectRotateTool. Searches by string must
    /// use the value.
    /// </summary>
    public const string SelectRotateTool = "ImageEditor.SelectRotateImageTool";

    /// <summary>
    /// This is a separate value from the SelectRectangleTool pair above, and it must not be
    /// confused with them.
    /// </summary>
    public const string SelectRectTool = "Select Rect Tool";

    public const string SelectionPaintTool = "Selection Paint Tool";

    public const string SelectTextTool = "Select Text Tool";

    public const string OpenColourPanelOnSelect = "Open Colour Panel On Select";

    /// <summary>
    /// The value names a modifier rather than a tool selection.
    /// </summary>
    public const string SnapTool = "Snap Tool Modifier";

    public const string ArcMoveControlPoint = "Arc Tool Move Control Point";

    /// <summary>
    /// This value differs from ArcMoveControlPoint only by its trailing word.
    /// </summary>
    public const string ArcMoveControlPointAlt = "Arc Tool Move Control Point Alt";

    public const string ColourReplaceWithAlpha = "Colour Replacer Tool Replace With Alpha";

    public const string DrawRegularShape = "Draw Regular Shape";

    public const string DrawCentredShape = "Draw Centred Shape";

    public const string FillToolTileWithBrush = "Fill Tool Tile With Brush";

    public const string ColourPickerSubtool = "Colour Picker Subtool";

    public const string BrushScalerSubtool = "Brush Scaler Subtool";

    /// <summary>
    /// This entry and the remaining ones all use the dotted naming form.
    /// </summary>
    public const string InvertSelection = "ImageEditor.InvertSelection";

    public const string IncreaseBrushSize = "ImageEditor.IncreaseBrushSize";

    public const string DecreaseBrushSize = "ImageEditor.DecreaseBrushSize";

    public const string Duplicate = "ImageEditor.Duplicate";

    public const string MoveSelectionUp = "ImageEditor.MoveSelectionUp";

    public const string MoveSelectionDown = "ImageEditor.MoveSelectionDown";

    public const string MoveSelectionLeft = "ImageEditor.MoveSelectionLeft";

    public const string MoveSelectionRight = "ImageEditor.MoveSelectionRight";

    public const string AddFrame = "ImageEditor.AddFrame";

    public const string Play = "ImageEditor.Play";

  }
}
