/*
 * Builds the brush tool panel as rows of toggle buttons: one row per brush plugin found in the
 * calling assembly, plus a last row of custom brushes. The custom brushes live in a static store
 * shared by every panel instance. Initialise must run first; it fills the rows through each
 * plugin's load callback and subscribes to the store's change event, and Destroy removes that
 * subscription. BrushButtonClickEvent is the single path that changes the selected button. It also
 * records the last stock (plugin) brush so ToggleSelectionBrush can swap between it and the last
 * custom brush. Size changes rebuild a scaled brush from the selected button's BrushInfo and hand
 * it to the editor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.ToolPanels
{
  internal class BrushPluginToolPanel : IToolPanel, IBrushToolPanel
  {
    private List<IBrushPlugin> m_brushPlugins = new List<IBrushPlugin>();
    private IImageEditor m_editor;
    private List<StackPanel> m_brushPanels;
    private List<ToggleButton>[] m_brushButtons;
    private StackPanel m_customBrushPanel;
    private ToggleButton m_selected;
    private bool m_bSelectionBrushSelected;
    private int m_brushSizeAdjust;
    private ToggleButton m_pixelBrushButton;
    private ToggleButton m_lastSelectionBrushButton;
    private ToggleButton m_lastStockBrushButton;
    private Colour m_lastStockButtonColour;
    private float m_lastStockButtonSize;

    public void Initialise(IImageEditor _hostEditor, ModulePackage _package, IGadget _hostPanel)
    {
      GUIBase hostPanel = _hostPanel as GUIBase;
      m_editor = _hostEditor;
      // Subscribed before any rows exist, so a store change made by another editor also rebuilds
      // this panel's custom row.
      BrushPluginToolPanel.CustomBrushStore.OnBrushesChanged.DoEveryTime(new BrushPluginToolPanel.CustomBrushStore.BrushChangedEvent(RefreshCustomBrushes));
      RegisterBrushes(Assembly.GetCallingAssembly());
      // One extra row beyond the plugin count; the last row holds the custom brushes.
      int count = m_brushPlugins.Count + 1;
      IWindowInterface windowManager = _package.WindowManager;
      StackPanel rowsPanel = new StackPanel();
      ((GUIStyle) rowsPanel).StyleName = "brush_vstack_panel";
      m_brushPanels = new List<StackPanel>(count);
      for (int index = 0; index < count; ++index)
      {
        StackPanel rowPanel = new StackPanel();
        ((GUIStyle) rowPanel).StyleName = "brush_row_stack_panel";
        m_brushPanels.Add(rowPanel);
        ((GUIBase) rowsPanel).AddChildGadget((GUIBase) rowPanel, -1);
      }
      m_customBrushPanel = m_brushPanels[m_brushPanels.Count - 1];
      hostPanel.AddChildGadget((GUIBase) rowsPanel, -1);
      m_brushButtons = new List<ToggleButton>[m_brushPlugins.Count];
      for (int index = 0; index < m_brushPlugins.Count; ++index)
      {
        IBrushPlugin brushPlug = m_brushPlugins[index];
        // Copies the loop index so each load callback writes its own slot rather than the final
        // value of index.
        int slot = index;
        // m_brushButtons[slot] stays null until the plugin runs this callback.
        brushPlug.LoadBrushes((BrushPluginLoadCallback) (() =>
        {
          List<ToggleButton> brushButtons = InitBrushPlug(slot, brushPlug);
          m_brushButtons[slot] = brushButtons;
        }));
      }
      // Passing -1 builds the custom row without pressing any of it and then selects the pixel
      // brush, if its button exists by now.
      RefreshCustomBrushes(-1);
    }

    public string LocaliseTitle => "ImageEditor_BrushPanelTitle";

    public int Priority => 0;

    public void Destroy()
    {
        BrushPluginToolPanel.CustomBrushStore.OnBrushesChanged.Remove(new BrushPluginToolPanel.CustomBrushStore.BrushChangedEvent(RefreshCustomBrushes));
    }

    private List<ToggleButton> InitBrushPlug(
      int _slot,
      IBrushPlugin _brushPlug)
    {
      StackPanel brushPanel = m_brushPanels[_slot];
      int brushCount = _brushPlug.BrushCount;
      List<ToggleButton> brushButtons = new List<ToggleButton>(brushCount);
      for (int brushIndex = 0; brushIndex < brushCount; ++brushIndex)
      {
        BitmapBrush brush = _brushPlug.GetBrush(brushIndex, 0, false);
        ToggleButton button = CreateBrushButton(brush, _brushPlug, brushIndex, ((GUIBase) brushPanel).DPIPixelToScreenConversion);
        if (button != null)
        {
          ((GUIBase) brushPanel).AddChildGadget((GUIBase) button, -1);
          brushButtons.Add(button);
          // The first brush of the first plugin after the priority sort becomes the default
          // selection and the pixel brush that SelectPixelBrush returns to.
          if (_slot == 0 && brushIndex == 0)
          {
            BrushButtonClickEvent(button);
            m_pixelBrushButton = button;
          }
        }
      }
      return brushButtons;
    }

    private ToggleButton CreateBrushButton(
      BitmapBrush _brush,
      IBrushPlugin _owner,
      int _slot,
      float dpiScale)
    {
      if (_brush == null)
        return null;
      ToggleButton button = new ToggleButton();
      ((GUIStyle) button).StyleName = "brush_button";
      ((GUIBase) button).Tag = new BrushPluginToolPanel.BrushInfo(_brush, _owner, _slot);
      ((GUIBase) button).OnMouseDown.DoEveryTime((MouseCallback) ((_x, _y, _buttons) =>
      {
        if (!_buttons.HasFlag(eMouseButtons.Left))
          return;
        BrushButtonClickEvent(button);
      }));
      ((Button) button).OnButtonClick.DoEveryTime((ButtonClick) (() =>
      {
        // Clicking the already selected button would otherwise toggle it off; this keeps it
        // pressed.
        if (button == m_selected)
          ((Button) m_selected).Pressed = true;
        else
          BrushButtonClickEvent(button);
      }));
      // The icon is the brush with a one-pixel frame on every side; a 3x3 brush gives a 5x5 icon,
      // with copying starting at offset iconWidth + 1 (row 1, column 1).
      int iconWidth = _brush.Width + 2;
      int iconHeight = _brush.Height + 2;
      uint[] iconPixels = new uint[iconWidth * iconHeight];
      int srcOffset = 0;
      int destOffset = iconWidth + 1;
      // Copies one brush row per pass; the count runs over iconHeight - 2, the brush height.
      for (int index = 1; index < iconHeight - 1; ++index)
      {
        Buffer.BlockCopy(_brush.Bitmap.Data, srcOffset * 4, iconPixels, destOffset * 4, _brush.Width * 4);
        srcOffset += _brush.Width;
        destOffset += iconWidth;
      }
      ImageRef image = new ImageRef(iconWidth, iconHeight, iconPixels, false);
      eImageFlags flags = eImageFlags.KeepAspectRatio | eImageFlags.Stretch;
      // Only when the icon is larger than the button at this DPI is it centred and its frame
      // filled with a fixed pixel value; otherwise the frame stays at the zeroed value of the new
      // array.
      if (image.width > ((GUIStyle) button).Width.ToPixelsWithSpecificDpi(dpiScale) || image.height > ((GUIStyle) button).Height.ToPixelsWithSpecificDpi(dpiScale))
      {
        flags |= eImageFlags.Centre;
        int lastRowOffset = (iconHeight - 1) * iconWidth;
        for (int index = 0; index < iconWidth; ++index)
        {
          iconPixels[index] = 16777215U;
          iconPixels[index + lastRowOffset] = 16777215U;
        }
        for (int index = 0; index < iconHeight; ++index)
        {
          iconPixels[index * iconWidth] = 16777215U;
          iconPixels[index * iconWidth + iconWidth - 1] = 16777215U;
        }
      }
      ((LabelAndIconCollection) button).SetIconImage(image, flags);
      return button;
    }

    private void BrushButtonClickEvent(ToggleButton _but)
    {
      if (m_selected != null)
      {
        m_selected.Pressed = false;
        // Only a stock brush (one with a plugin parent) being left is remembered, together with
        // the current draw colour and its last custom size, for ToggleSelectionBrush.
        if (((GUIBase) m_selected).Tag is BrushPluginToolPanel.BrushInfo tag && tag.parent != null)
        {
          m_lastStockBrushButton = m_selected;
          m_lastStockButtonColour = m_editor.GetDrawColour(0);
          m_lastStockButtonSize = tag.customSize;
        }
      }
      m_selected = _but;
      m_bSelectionBrushSelected = false;
      // Each new selection starts a fresh AdjustBrushSize offset.
      m_brushSizeAdjust = 0;
      if (((GUIBase) _but).Tag is BrushPluginToolPanel.BrushInfo brushInfo)
      {
        bool smoothBrush = m_editor.SmoothBrush;
        // A null parent marks a custom brush, which counts as the selection brush.
        if (brushInfo.parent == null)
        {
          m_editor.SetBrush(brushInfo.brush, true);
          m_lastSelectionBrushButton = _but;
          m_bSelectionBrushSelected = true;
        }
        else
        {
          BitmapBrush brush = brushInfo.parent.GetBrush(brushInfo.slot, 0, m_editor.SmoothBrush);
          // A stock brush is reloaded at its base size, so any earlier SetBrushSize value is
          // cleared.
          brushInfo.customSize = 0;
          m_editor.SetBrush(brush, true);
        }
      }
      m_selected.Pressed = true;
    }

    private void RegisterBrushes(Assembly _assembly)
    {
      foreach (Type definedType in _assembly.DefinedTypes)
      {
        if (definedType.GetInterface("IBrushPlugin") != (Type) null)
        {
          // Each type that implements IBrushPlugin is created through its parameterless
          // constructor.
          IBrushPlugin instance = (IBrushPlugin) Activator.CreateInstance(definedType);
          if (instance != null)
            m_brushPlugins.Add(instance);
        }
      }
      // Ascending Priority decides the row order, and so which plugin supplies the pixel brush.
      m_brushPlugins.Sort((Comparison<IBrushPlugin>) ((_a, _b) => _a.Priority - _b.Priority));
    }

    /// <summary>
    /// Rebuilds the whole custom row from the store. _activeSlot is the store index to press, or
    /// negative to fall back to the pixel brush. Focus moves to the selection only in the editor
    /// whose id matches _editorId.
    /// </summary>
    private void RefreshCustomBrushes(int _activeSlot, int _editorId = -1)
    {
      List<BrushPluginToolPanel.CustomBrushStore.CustomBrushData> customBrushes = BrushPluginToolPanel.CustomBrushStore.GetCustomBrushes();
      m_customBrushPanel.RemoveStackedGadgets(true);
      // The old custom buttons were just removed, so the reference is cleared. Pressing a button
      // below sets it again.
      m_lastSelectionBrushButton = null;
      int slot = 0;
      foreach (BrushPluginToolPanel.CustomBrushStore.CustomBrushData customBrushData in customBrushes)
      {
        ImageRef brushImg = customBrushData.BrushImg;
        BitmapBrush bitmapBrush = customBrushData.BitmapBrush;
        ToggleButton button = new ToggleButton();
        ((GUIStyle) button).StyleName = "brush_button";
        ((GUIBase) button).OnMouseDown.DoEveryTime((MouseCallback) ((_x, _y, _buttons) =>
        {
          if (!_buttons.HasFlag(eMouseButtons.Left))
            return;
          BrushButtonClickEvent(button);
        }));
        eImageFlags flags = eImageFlags.KeepAspectRatio | eImageFlags.Stretch;
        if (brushImg.width > ((GUIStyle) button).Width.ToPixels((GUIBase) m_customBrushPanel) || brushImg.height > ((GUIStyle) button).Height.ToPixels((GUIBase) m_customBrushPanel))
          flags |= eImageFlags.Centre;
        ((LabelAndIconCollection) button).SetIconImage(brushImg, flags);
        ((GUIBase) button).Tag = new BrushPluginToolPanel.BrushInfo(bitmapBrush, (IBrushPlugin) null, -1);
        ((GUIBase) m_customBrushPanel).AddChildGadget((GUIBase) button, -1);
        if (_activeSlot == slot)
        {
          ((Button) button).Pressed = true;
          BrushButtonClickEvent(button);
        }
        ++slot;
      }
      if (_activeSlot < 0)
        SelectPixelBrush();
      else if (m_selected != null && _editorId == m_editor.id)
        m_editor.SetFocusGadget((GUIBase) m_selected);
    }

    public void SetCustomBrush(ImageRef _brushImg, BitmapBrush _brush) => BrushPluginToolPanel.CustomBrushStore.SetCustomBrush(_brushImg, _brush, m_editor.id);

    /// <summary>
    /// A button's position in the custom row matches its store index, because RefreshCustomBrushes
    /// adds buttons in list order.
    /// </summary>
    public bool RemoveCustomBrush(GUIBase _gadget)
    {
      ReadOnlyCollection<GUIBase> stackedGadgets = m_customBrushPanel.StackedGadgets;
      for (int _slot = 0; _slot < stackedGadgets.Count; ++_slot)
      {
        if (stackedGadgets[_slot] == _gadget)
        {
          BrushPluginToolPanel.CustomBrushStore.RemoveCustomBrush(_slot, m_editor.id);
          return true;
        }
      }
      return false;
    }

    public void SetBrushSize(int _size, bool _bSmooth)
    {
      if (m_selected == null || !(((GUIBase) m_selected).Tag is BrushPluginToolPanel.BrushInfo tag))
        return;
      // A negative size means the longest side of the editor's current brush.
      if (_size < 0)
      {
        BitmapBrush brush = m_editor.GetBrush(-1);
        _size = Math.Max(brush.Width, brush.Height);
      }
      BitmapBrush scaledBrush = null;
      if (tag.parent != null)
      {
        scaledBrush = tag.parent.GetBrush(_size, _bSmooth);
        tag.customSize = _size;
      }
      else
      {
        // Custom brushes keep their aspect ratio. A 10x4 bitmap with _size 5 gives scale 0.5, so
        // the result is ceil(5) x ceil(2) = 5x2.
        Bitmap32 bitmap = tag.brush.Bitmap;
        int longestSide = Math.Max(bitmap.Width, bitmap.Height);
        float scale = (float) _size / (float) longestSide;
        int newW = (int) Math.Ceiling((double) (bitmap.Width * scale));
        int newH = (int) Math.Ceiling((double) (bitmap.Height * scale));
        scaledBrush = this.MakeScaledBrush(bitmap, newW, newH, _bSmooth);
      }
      if (scaledBrush == null)
        return;
      m_editor.SetBrush(scaledBrush, false);
    }

    private BitmapBrush MakeScaledBrush(Bitmap32 srcBm, int _w, int _h, bool _bSmooth)
    {
      // Clamps each side to at least one pixel, so a tiny scale never yields an empty bitmap.
      int width = Math.Max(_w, 1);
      int height = Math.Max(_h, 1);
      IInterpolator interpolator = _bSmooth ? (IInterpolator) new LinearInterpolater() : (IInterpolator) new NearestInterpolator();
      return new BitmapBrush(srcBm.ScaleBitmap(width, height, interpolator));
    }

    public void AdjustBrushSize(int _sizeIncrement, bool _bSmooth)
    {
      if (m_selected == null || !(((GUIBase) m_selected).Tag is BrushPluginToolPanel.BrushInfo tag))
        return;
      // The offset is relative to the brush as selected, not to the previous result.
      int _size = m_brushSizeAdjust + _sizeIncrement;
      BitmapBrush _brush = null;
      if (tag.parent != null)
      {
        _brush = tag.parent.GetBrush(tag.slot, _size, _bSmooth);
      }
      else
      {
        Bitmap32 bitmap = tag.brush.Bitmap;
        int newW = bitmap.Width + _size;
        int newH = bitmap.Height + _size;
        // Custom brushes grow or shrink by the same amount on both sides. With a 5x5 bitmap, an
        // offset of -5 gives 0x0, no brush is made, and m_brushSizeAdjust stays unchanged.
        if (newW > 0 && newH > 0)
          _brush = this.MakeScaledBrush(bitmap, newW, newH, _bSmooth);
      }
      if (_brush == null)
        return;
      // Committed only after a brush was produced, so failed steps do not accumulate.
      m_brushSizeAdjust += _sizeIncrement;
      m_editor.SetBrush(_brush, false);
    }

    public void SelectPixelBrush()
    {
      if (m_pixelBrushButton == null)
        return;
      BrushButtonClickEvent(m_pixelBrushButton);
    }

    public void ToggleSelectionBrush()
    {
      if (m_selected == null)
        return;
      // From the selection brush, return to the remembered stock brush and restore its colour, and
      // its size when one was set. Otherwise switch to the last custom brush and draw in white.
      if (m_bSelectionBrushSelected)
      {
        if (m_lastStockBrushButton == null)
          return;
        BrushButtonClickEvent(m_lastStockBrushButton);
        m_editor.SetDrawColour(m_lastStockButtonColour, 0, true, false);
        if ((double) m_lastStockButtonSize <= 0.0)
          return;
        m_editor.ToolBox.SetBrushSize(m_lastStockButtonSize);
      }
      else
      {
        if (m_lastSelectionBrushButton == null)
          return;
        BrushButtonClickEvent(m_lastSelectionBrushButton);
        m_editor.SetDrawColour(Colour.White, 0, true, false);
      }
    }

    private class CustomBrushStore
    {
      /// <summary>
      /// Capacity of the shared list; the literal 5 used below matches it.
      /// </summary>
      private const int kCustomBrushCount = 5;
      private static List<BrushPluginToolPanel.CustomBrushStore.CustomBrushData> m_brushList = new List<BrushPluginToolPanel.CustomBrushStore.CustomBrushData>(5);
      public static WeakEventStruct<BrushPluginToolPanel.CustomBrushStore.BrushChangedEvent> OnBrushesChanged = new WeakEventStruct<BrushPluginToolPanel.CustomBrushStore.BrushChangedEvent>();

      public static List<BrushPluginToolPanel.CustomBrushStore.CustomBrushData> GetCustomBrushes() => m_brushList;

      public static void SetCustomBrush(ImageRef _brushImg, BitmapBrush _brush, int _editorId)
      {
        BrushPluginToolPanel.CustomBrushStore.CustomBrushData customBrushData = ((IEnumerable<BrushPluginToolPanel.CustomBrushStore.CustomBrushData>) m_brushList).LastOrDefault<BrushPluginToolPanel.CustomBrushStore.CustomBrushData>();
        if (customBrushData != null)
        {
          Bitmap32 bitmap = customBrushData.BitmapBrush?.Bitmap;
          // Re-adding a brush identical to the newest entry adds nothing and only re-announces
          // that entry as active.
          if (_brush.Bitmap.IsContentEqual(bitmap))
          {
            OnBrushesChanged.Throw(new object[] { m_brushList.Count - 1, _editorId });
            return;
          }
        }
        // When full, the oldest brush is released and dropped before the new one is appended.
        if (m_brushList.Count >= 5)
        {
          m_brushList[0].Dispose();
          m_brushList.RemoveAt(0);
        }
        m_brushList.Add(new BrushPluginToolPanel.CustomBrushStore.CustomBrushData(_brushImg, _brush));
        int _activeSlot = m_brushList.Count - 1;
        if (!OnBrushesChanged.HasListeners)
          return;
        OnBrushesChanged.Throw(new object[] { _activeSlot, _editorId });
      }

      public static void RemoveCustomBrush(int _slot, int _editorId)
      {
        if (_slot < 0 || _slot >= m_brushList.Count)
          return;
        m_brushList[_slot].Dispose();
        m_brushList.RemoveAt(_slot);
        // The selection moves to the brush that took the removed place, or the new last one.
        // Removing a single brush gives -1, which makes listeners select the pixel brush.
        int _activeSlot = Math.Min(_slot, m_brushList.Count - 1);
        if (!OnBrushesChanged.HasListeners)
          return;
        OnBrushesChanged.Throw(new object[] { _activeSlot, _editorId });
      }

      public delegate void BrushChangedEvent(int _activeSlot, int _editorId);

      public class CustomBrushData
      {
        public ImageRef BrushImg;
        public BitmapBrush BitmapBrush;

        public CustomBrushData(ImageRef _img, BitmapBrush _bmBrush)
        {
          this.BrushImg = _img;
          this.BitmapBrush = _bmBrush;
          // Holds a reference on the icon image for as long as the entry lives; Dispose releases
          // it.
          this.BrushImg.IncRefCount();
        }

        public void Dispose()
        {
          this.BrushImg.DecRefCount();
          this.BrushImg = null;
          this.BitmapBrush = null;
        }
      }
    }

    private class BrushInfo
    {
      /// <summary>
      /// For stock brushes, slot is the index inside the parent plugin and customSize the size last
      /// applied by SetBrushSize; custom brushes use a null parent and slot -1.
      /// </summary>
      public BitmapBrush brush;
      public IBrushPlugin parent;
      public int slot;
      public int customSize;

      public BrushInfo(BitmapBrush _brush, IBrushPlugin _parent, int _slot)
      {
        this.brush = _brush;
        this.parent = _parent;
        this.slot = _slot;
      }
    }
  }
}
