/*
 * Samples image colours while a mouse button is held. A press starts a pick and remembers which
 * button began it. Moves keep picking with that button, and the release picks once more and ends
 * the drag. While m_BrushDown is set, further presses are ignored until release, so only one
 * button drives a drag at a time.
 */
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
  [ImageToolAttribute(40, ImageToolAttribute.eCategory.SELECTION, "ColourPicker")]
  class ColourPickerTool : BaseTool
  {
    /// <summary>
    /// True between an accepted press and its release; m_Button then holds the button index, and -1
    /// otherwise.
    /// </summary>
    bool m_BrushDown = false;
    int m_Button = -1;

    public override ToolKeybinding[] DefaultKeyBindings
    {
      get
      {
        return MakeKeyBinding("O");
      }
    }

    public override string LocalisedName
    {
      get
      {
        return "ImageEditor_Tool_ColourPicker";
      }
    }

    public override string IconFile
    {
      get
      {
        return "icon_IE_colourpicker.png";
      }
    }

    public override string GetInfoMessage(ref string[] _retLocArgs)
    {
      return "ImageEditor_ColourPicker_Info";
    }

    public override string ToolCursor
    {
      get { return "NEW_colourpicker"; }
    }

    public override bool UsesBrush
    {
      get
      {
        return false;
      }
    }

    public override bool ReadOnlyTool
    {
      get
      {
        return true;
      }
    }

    public override EditResult MouseInputDown(float _px, float _py, int _buttonIndex, object _params = null)
    {
      if (-1 == _buttonIndex || m_BrushDown)
        return null;

      m_BrushDown = true;
      m_Button = _buttonIndex;

      // Floor maps a fractional image position to the pixel that contains it, so -0.3 becomes -1
      // rather than the 0 a plain cast would give.
      int px = (int)System.Math.Floor(_px);
      int py = (int)System.Math.Floor(_py);

      m_editor.PickColourAt(px, py, _buttonIndex, true, false);

      return null;
    }

    public override EditResult MouseInputMove(float _px, float _py, object _params = null)
    {
      int px = (int)System.Math.Floor(_px);
      int py = (int)System.Math.Floor(_py);

      if (m_BrushDown)
        m_editor.PickColourAt(px, py, m_Button, true, false);

      return null;
    }

    public override EditResult MouseInputUp(float _px, float _py, int _buttonIndex, object _params = null)
    {
      if (-1 == _buttonIndex)
        return null;

      if (m_BrushDown)
      {
        int px = (int)System.Math.Floor(_px);
        int py = (int)System.Math.Floor(_py);

        // The release pick passes true as the last argument, where the press and move picks pass
        // false.
        m_editor.PickColourAt(px, py, _buttonIndex, true, true);

        m_BrushDown = false;
        m_Button = -1;
      }

      return null;
    }
  }
}
