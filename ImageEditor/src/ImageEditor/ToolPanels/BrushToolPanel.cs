/*
 * Fills a stack panel from the "BrushToolPanel" layout with one toggle button per bundled brush
 * image, plus an optional custom brush button. Each button's Tag holds its BitmapBrush.
 * ButtonClickEvent keeps exactly one button pressed and hands the tagged brush to the editor. The
 * first file's button becomes active once its image is ready. That can happen during Initialise or
 * later in the image's load callback.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.ToolPanels
{
  internal class BrushToolPanel
  {
    private static string[] m_brushFiles = new string[10]
    {
      "brush_1.png",
      "brush_3.png",
      "brush_5.png",
      "brush_square3.png",
      "brush_square5.png",
      "brush_square7.png",
      "brush_soft15.png",
      "brush_soft31.png",
      "brush_test.png",
      "brush_alpha_erase.png"
    };
    private GUIBase m_rootContainer;
    private StackPanel m_panel;
    private IImageEditor m_editor;
    private Button m_selected;
    private Button m_customBrushButton;
    private const string kBrushImagePath = "Brush";

    public void Initialise(IImageEditor _hostEditor, ModulePackage _package)
    {
      m_editor = _hostEditor;
      IWindowInterface windowManager = _package.WindowManager;
      
      // Only the first gadget the layout creates is used, as the root container that PanelGadget
      // returns.
      GUIBase element = windowManager.CreateLayout("BrushToolPanel")[0] as GUIBase;
      m_panel = element.FindGadget<StackPanel>("brush_stackpanel", true);
      m_rootContainer = element;
      
      
      int fileIndex = 0;
      foreach (string brushFile in m_brushFiles)
      {
        Button button = new ToggleButton();
        ((GUIStyle)button).StyleName = "brush_button";
        button.OnButtonClick.DoEveryTime((ButtonClick)(() => this.ButtonClickEvent(button)));
        ((GUIBase)m_panel).AddGadget((GUIBase)button, -1);
        bool bSetActive = fileIndex == 0;
        string pathName = RalvoVel.Combine(kBrushImagePath, brushFile);
        ImageRef imageRef = ImageManager.Load(pathName, false);
        // An image that is still loading has its reference count raised before the OnLoad wait,
        // and the button gets its brush only when loading finishes. Clicking it before then
        // selects it without changing the editor's brush, because its Tag is still empty.
        if (imageRef.IsLoaded)
          this.SetBrushImage(imageRef, pathName, button, bSetActive);
        else
        {
          imageRef.IncRefCount();
          imageRef.OnLoad.DoOnce((ImageLoadedHandler)(_imgRef => this.SetBrushImage(_imgRef, pathName, button, bSetActive)));
        }
        ++fileIndex;
      }
    }

    private void SetBrushImage(
      ImageRef imgRef,
      string iconPath,
      Button _button,
      bool _bSetActive = false)
    {
      BitmapBrush brush = new BitmapBrush(imgRef.width, imgRef.height, imgRef.Raw);
      ((LabelAndIconCollection) _button).Icon = iconPath;
      ((GUIBase) _button).Tag = brush;
      if (!_bSetActive)
        return;
      _button.Pressed = true;
      this.ButtonClickEvent(_button);
    }

    public void SetCustomBrush(ImageRef _brushImg, BitmapBrush _brush)
    {
      // The custom button is created once, and later calls replace its brush and icon.
      if (m_customBrushButton == null)
      {
        Button button = new ToggleButton();
        ((GUIStyle)button).StyleName = "brush_button";
        button.OnButtonClick.DoEveryTime((ButtonClick)(() => this.ButtonClickEvent(button)));
        ((GUIBase)m_panel).AddGadget((GUIBase)button, -1);
        m_customBrushButton = button;
      }
      ((GUIBase) m_customBrushButton).Tag = _brush;
      ((LabelAndIconCollection) m_customBrushButton).SetIconImage(_brushImg, eImageFlags.Centre | eImageFlags.KeepAspectRatio | eImageFlags.Stretch);
      m_customBrushButton.Pressed = true;
      ((GUIBase) m_customBrushButton).RequireRender = true;
      this.ButtonClickEvent(m_customBrushButton);
    }

    public GUIBase PanelGadget => m_rootContainer;

    private void ButtonClickEvent(Button _but)
    {
      // Reselecting the current button only keeps it pressed; a new selection unpresses the old
      // one and sends its brush to the editor.
      if (m_selected != _but)
      {
        if (m_selected != null)
          m_selected.Pressed = false;
        m_selected = _but;
        if (((GUIBase) _but).Tag is BitmapBrush tag)
          m_editor.SetBrush(tag, false);
      }
      m_selected.Pressed = true;
    }
  }
}
