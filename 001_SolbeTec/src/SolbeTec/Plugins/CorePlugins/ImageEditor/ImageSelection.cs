/*
 * Keeps a byte mask of selected pixels the size of the edited image, plus the rectangle its
 * nonzero pixels cover, and draws its outline in one of two ways. In thick mode it writes an
 * animated per-pixel edge bitmap into a texture; in thin mode it builds one-pixel line segments
 * drawn with a scrolling two-colour strip texture. Before each selection change it takes a
 * snapshot of the mask cropped to its bounds and pushes a SelectionEditOp; applying such an op
 * swaps masks and returns the op that reverses it. Picking up a selection cuts its pixels into a
 * floating layer, MoveSelection repaints that layer at a pan position while only offsetting the
 * mask for display, and DropSelection bakes the offset into the mask and blends the pixels back.
 * Editor events for frame or layer changes, tool choice, undo, settings and image resizing drop,
 * reset or rebuild this state.
 */
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;
using SolbeTec.Resources;

using System;
using System.Collections.Generic;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor
{
 class ImageSelection
 {
  public delegate void SelectionChangedCallback(bool bSelectionActive);
  public bool IsActive
  {
   get { return m_bSelectionActive; }
  }

  /// <summary>
  /// True only while pixels float, and only while a selection is active.
  /// </summary>
  public bool IsPickedUp
  {
   get { return m_bSelectionActive && m_bPickedUp; }
  }

  /// <summary>
  /// 16x2 strip texture, half one selection colour and half the other, mapped along the outline
  /// segments by DrawSelectionLines.
  /// </summary>
  public TextureRef SelectionLineTex { get { return m_selectionLineTex; } }

  ImageEditorModule m_editor;
  ImageView m_imageView;

  /// <summary>
  /// One byte per image pixel; any nonzero value counts as selected.
  /// </summary>
  Bitmap8 m_selectionMask;
  irect m_selectionBounds = new irect();
  ipoint m_selectionOffset = new ipoint(0, 0);

  /// <summary>
  /// Exists only in thick-outline mode; CalcMaskOutlineBitmap fills it and it is uploaded to
  /// m_selectionEdgeTex.
  /// </summary>
  Bitmap32 m_selectionEdgeBitmap;
  TextureRef m_selectionEdgeTex;

  bool m_bSelectionActive = false;

  //Selection animation data
  int m_counter = 0;
  /// <summary>
  /// m_selectionanim grows by this much per second of Tick time; thin mode keeps only its fraction
  /// as a texture scroll, thick mode uses its integer part as m_counter.
  /// </summary>
  const float ms_selectionAnimSpeed = 2.0f;   //Two pixels per second.
  TextureRef m_selectionLineTex;
  float m_selectionanim = 0;

  /// <summary>
  /// Last DrawThinSelection value applied, so OnSettingsChanged can tell when the render mode
  /// really changed.
  /// </summary>
  bool m_bLineRenderSelectionOutline;

  public WeakEvent<SelectionChangedCallback> OnSelectionChanged;

  //Selection stack
  ipoint m_storedSelectionOrigin = new ipoint();
  /// <summary>
  /// Null together with m_storedSelectionOrigin when no selection was active, so an undo built from
  /// them restores an empty selection.
  /// </summary>
  Bitmap8 m_storedSelectionMask;

  /// <summary>
  /// Null means stale; DrawSelectionLines rebuilds it on its next call, and RefreshSelection and
  /// CancelSelection reset it.
  /// </summary>
  List<Line> m_selectionLinePoints;

  /// <summary>
  /// Wires this selection to editor events: a resized frame texture rebuilds the mask, and a frame
  /// or layer change drops a floating selection.
  /// </summary>
  public ImageSelection(
       ImageEditorModule _imageEditorModule,
       ImageView _imageView)
  {
   m_editor = _imageEditorModule;
   m_imageView = _imageView;

   m_editor.ImageManager.OnFrameTextureCreated +=
       new ImageDataManager.FrameLoadedCallback(FrameTextureCreatedEvent);

   ImageEditorModule.OnSettingsChanged += OnSettingsChanged;

   m_bLineRenderSelectionOutline = ImageEditorModule.PrefSettings.DrawThinSelection;

   UpdateSelectionLineTexture();

   m_editor.ToolBox.OnToolSelected += OnToolSelected;

   m_editor.Gallery.OnFrameSelected +=
       (int _iFrameIndex) => { HandleSelectedImageChange(); };

   m_editor.LayerView.OnLayerSelected += (int _layerIndex) =>
   {
    HandleSelectedImageChange();
   };

   m_editor.OnUndoRedoEvent += (bool _bUndo) =>
   {
    // On undo the floating pixels are dropped without being pasted back, because the pan's undo
    // group holds the image as it was before pickup.
    if (_bUndo && m_bPickedUp)
    {
     UndoFloatingSelection();
    }
   };
  }


  /// <summary>
  /// Sizes the mask to the current image; the edge bitmap and texture are created only in thick
  /// mode, since thin mode draws lines.
  /// </summary>
  void CreateSelectionMask()
  {
   ImageData id = m_editor.ImageManager.GetImageData();
   int w = id.Width;
   int h = id.Height;

   m_selectionMask = new Bitmap8(w, h);
   m_selectionBounds = new irect();
   m_selectionOffset = new ipoint(0, 0);

   if (!ImageEditorModule.PrefSettings.DrawThinSelection)
   {
    m_selectionEdgeBitmap = new Bitmap32(w, h, null);
    ImageRef imageRef = new ImageRef(w, h, false);
    m_selectionEdgeTex = TextureManager.CreateEmpty(imageRef, RendererTextureFlags.Free);
   }
  }

  public void Destroy()
  {
   ImageEditorModule.OnSettingsChanged -= OnSettingsChanged;
   DisposeSelection();
   TextureRef.DisposeTexture(ref m_selectionLineTex);
  }

  internal bool IsSelectionActive() { return m_bSelectionActive; }

  /// <summary>
  /// The point is shifted back by the display offset, so a floating selection is tested where it is
  /// shown: with offset (5,3), point (10,10) reads mask pixel (5,7).
  /// </summary>
  internal bool PointInSelection(int _px, int _py)
  {
   if (m_bSelectionActive && m_selectionMask != null)
   {
    _px -= m_selectionOffset.x;
    _py -= m_selectionOffset.y;
    if (_px >= 0 && _px < m_selectionMask.Width && _py >= 0 && _py < m_selectionMask.Height)
    {
     return m_selectionMask.Data[_py * m_selectionMask.Width + _px] != 0;
    }
   }
   return false;
  }

  /// <summary>
  /// A render-mode switch swaps the outline resources and refreshes the mask without an undo entry;
  /// the line texture is recoloured on every settings change.
  /// </summary>
  void OnSettingsChanged()
  {
   ImageEditorSettings settings = ImageEditorModule.PrefSettings;

   if (settings.DrawThinSelection != m_bLineRenderSelectionOutline)
   {
    m_bLineRenderSelectionOutline = settings.DrawThinSelection;
    ChangeSelectionRenderType(settings.DrawThinSelection);

    UpdateSelectionMask(false);
   }
   UpdateSelectionLineTexture();
  }

  /// <summary>
  /// The mask must match the image size, so after a resize the old selection is thrown away and an
  /// empty mask is made.
  /// </summary>
  void FrameTextureCreatedEvent(ImageData _imageData, int _frameIndex)
  {
   if (m_selectionMask != null)
   {
    if (m_selectionMask.Width != _imageData.Width || m_selectionMask.Height != _imageData.Height)
    {
     DisposeSelection();
     CreateSelectionMask();
    }
   }
  }

  //Dispose the selection data. This is called when the image size is resized
  void DisposeSelection()
  {
   // Cancelling first clears the image view's selection texture before the edge texture is
   // disposed below.
   CancelSelection();

   m_selectionMask = null;

   if (m_selectionEdgeTex != null)
   {
    m_selectionEdgeTex.Dispose();
    m_selectionEdgeTex = null;
   }
  }

  public Bitmap8 GetSelectionMask()
  {
   if (m_bSelectionActive) { return m_selectionMask; }
   return null;
  }

  public irect GetSelectionMaskRegion()
  {
   // Returned as a clone so callers can't change the cached bounds.
   if (m_bSelectionActive) { return m_selectionBounds.Clone(); }
   return null;
  }

  internal Bitmap8 SelectAll()
  {
   // The undo entry is pushed before the mask changes, so it holds the previous selection.
   PushSelectionUndo("Select All");
   if (m_selectionMask == null) { CreateSelectionMask(); }
   m_selectionMask.ClearRegion(255, null);

   // Bounds are known for a full mask, so RefreshSelection is told to skip scanning the mask.
   m_selectionBounds = new irect(0, 0, m_selectionMask.Width, m_selectionMask.Height);
   RefreshSelection(false);

   return m_selectionMask;
  }

  void ThrowSelectionChangedEvent()
  {
   if (OnSelectionChanged != null)
   {
    OnSelectionChanged.Throw(m_bSelectionActive);
   }
   // Marks the selection as changed since pickup, so the next PickupSelection drops the current
   // float first.
   m_bSelectionChanged = true;
  }

  void StoreCurrentSelection()
  {
   if (m_bSelectionActive)
   {
    // Only the part inside the bounds is copied; its origin lets SelectionEditOp paste it back at
    // the same place.
    m_storedSelectionOrigin = new ipoint(m_selectionBounds.x, m_selectionBounds.y);
    m_storedSelectionMask = m_selectionMask.CopyRegion(m_selectionBounds);
   }
   else
   {
    m_storedSelectionMask = null;
    m_storedSelectionOrigin = null;
   }
  }

  /// <summary>
  /// Uses the snapshot taken earlier by StoreCurrentSelection, e.g. in RequestSelectionMask, so the
  /// op holds the state from before the edit.
  /// </summary>
  void EndEditSelection(string _opname = null)
  {
   SelectionEditOp selMod = new SelectionEditOp(m_storedSelectionOrigin, m_storedSelectionMask, _opname);
   m_editor.PushUndoOperation(selMod);
  }

  void PushSelectionUndo(string _opName)
  {
   StoreCurrentSelection();
   EndEditSelection(_opName);
  }

  /// <summary>
  /// Like PushSelectionUndo, but hands the op back so the caller can add it to a larger undo group.
  /// </summary>
  SelectionEditOp MakeSelectionUndoOp()
  {
   StoreCurrentSelection();    //Store the current selection
   return new SelectionEditOp(m_storedSelectionOrigin, m_storedSelectionMask, null);
  }

  internal Bitmap8 RequestSelectionMask(bool _bClear)
  {
   // A floating selection is dropped first so the mask is not edited while it is drawn offset; the
   // snapshot then records the state before the edit that follows.
   if (m_bPickedUp) { DropSelection(); }
   StoreCurrentSelection();

   if (m_selectionMask == null) { CreateSelectionMask(); }
   else if (_bClear)
   {
    // Clearing empties both mask and bounds; a newly created mask is already empty and needs no
    // clearing.
    m_selectionMask.Clear();
    m_selectionBounds = new irect(0, 0, 0, 0, false);
   }
   return m_selectionMask;
  }

  /// <summary>
  /// Completes a RequestSelectionMask edit: rescans the bounds, redraws, and pushes the snapshot
  /// taken at request time as the undo entry.
  /// </summary>
  internal void UpdateSelectionMask(bool _bRecordHistory = true)
  {
   RefreshSelection(true);
   if (_bRecordHistory) { EndEditSelection(); }
  }

  /// <summary>
  /// Any change to the mask resets the display offset, since the mask now holds its real position.
  /// </summary>
  void RefreshSelection(bool _bCalculateBounds = true)
  {
   if (m_selectionMask == null) { return; }

   m_selectionOffset = new ipoint(0, 0);
   if (_bCalculateBounds)
   {
    m_selectionBounds = m_selectionMask.CalcMaskRegion();
   }

   // An empty mask, with zero width or height, cancels the selection rather than showing an empty
   // one.
   if (m_selectionBounds.w <= 0 || m_selectionBounds.h <= 0)
   {
    CancelSelection();
    return;
   }

   if (!ImageEditorModule.PrefSettings.DrawThinSelection)
   {
    CalcMaskOutlineBitmap();
    m_selectionEdgeTex.GetActualTexture().UpdateTextureData(0, m_selectionEdgeBitmap.Data);
   }

   //Set the edge texture on the image view
   m_imageView.SetSelectionTexture(m_selectionEdgeTex);
   m_bSelectionActive = true;
   m_selectionLinePoints = null;

   ThrowSelectionChangedEvent();
  }

  /// <summary>
  /// Thin line mode needs no per-pixel outline, so its bitmap and texture are released; thick mode
  /// rebuilds them at the current image size.
  /// </summary>
  void ChangeSelectionRenderType(bool _bLineRender)
  {
   if (_bLineRender)
   {
    //Delete the mask outline bitmap
    m_selectionEdgeBitmap = null;
    if (m_selectionEdgeTex != null)
    {
     m_selectionEdgeTex.Dispose();
     m_selectionEdgeTex = null;
    }
   }
   else
   {
    //Create the mask outline bitmap
    ImageData id = m_editor.ImageManager.GetImageData();
    int w = id.Width;
    int h = id.Height;
    m_selectionEdgeBitmap = new Bitmap32(w, h, null);
    ImageRef imageRef = new ImageRef(w, h, false);
    m_selectionEdgeTex = TextureManager.CreateEmpty(imageRef, RendererTextureFlags.Free);
   }
  }

  /// <summary>
  /// The texture is created once and only recoloured later; columns 0 to 7 take SelectionColourA
  /// and columns 8 to 15 SelectionColourB, giving the dash pattern.
  /// </summary>
  void UpdateSelectionLineTexture()
  {
   if (m_selectionLineTex == null)
   {
    ImageRef imageRef = new ImageRef(16, 2);
    m_selectionLineTex = TextureManager.CreateEmpty(imageRef, RendererTextureFlags.Free);
   }

   uint white = ImageUtils.ColourToInt(ImageEditorModule.PrefSettings.SelectionColourA);
   uint red = ImageUtils.ColourToInt(ImageEditorModule.PrefSettings.SelectionColourB);

   int w = m_selectionLineTex.width;
   int h = m_selectionLineTex.height;
   uint[] data = new uint[w * h];
   for (int y = 0; y < h; ++y)
   {
    for (int x = 0; x < w; ++x)
    {
     uint xx = x < w / 2 ? white : red;
     data[y * w + x] = xx;
    }
   }
   m_selectionLineTex.GetActualTexture().UpdateTextureData(0, data);
  }

  internal SelectionEditOp ApplySelectionEditOp(SelectionEditOp _op)
  {
   //Get a deep copy of the current selection data
   Bitmap8 selbitmap = null;
   // The current selection is captured first so the returned op can restore it; with no bounds the
   // whole mask is cloned at origin (0,0).
   ipoint selorigin = null;
   if (m_selectionMask != null)
   {
    if (m_selectionBounds == null)
    {
     selbitmap = m_selectionMask.Clone();
     selorigin = new ipoint();
    }
    else
    {
     selbitmap = m_selectionMask.CopyRegion(m_selectionBounds);
     selorigin = new ipoint(m_selectionBounds.x, m_selectionBounds.y);
    }
   }

   //Set the new selection mask
   if (m_selectionMask != null)
   {
    // A null bitmap in the op stands for no selection; RefreshSelection then finds zero bounds and
    // cancels.
    if (_op.m_bitmap == null)
    {
     m_selectionMask.Clear();
    }
    else
    {
     m_selectionMask.Clear();
     m_selectionMask.PasteBitmap(_op.m_pos, _op.m_bitmap);
    }
   }

   RefreshSelection();

   return new SelectionEditOp(
       selorigin,
       selbitmap,
       _op.Description);
  }


  //Cancel the current selection
  internal void CancelSelection(bool _bAddUndoOp = false)
  {
   // With an undo entry requested, a floating offset is baked into the mask first, so the entry
   // records the selection where it is shown.
   if (m_bSelectionActive)
   {
    if (_bAddUndoOp)
    {
     //If the selection is floating, drop it at home base before canceling
     if (m_selectionOffset.x != 0 || m_selectionOffset.y != 0)
     {
      SetSelectionOffset(m_selectionOffset.x, m_selectionOffset.y, true);
     }

     PushSelectionUndo("Cancel Selection");
    }

    m_bSelectionActive = false;
    m_selectionMask.Clear();
    m_imageView.SetSelectionTexture(null);
    m_selectionLinePoints = null;

    ThrowSelectionChangedEvent();
   }
  }

  /// <summary>
  /// Order matters: the float is dropped, the pixels are optionally copied into a brush, then
  /// cleared in every target image under the mask, and the selection is recorded for undo before it
  /// is cancelled.
  /// </summary>
  internal bool CutSelection(bool _bMakeBrush = true)
  {
   if (m_bSelectionActive && m_editor.TargetImage != null
       && !m_editor.LayerView.IsSelectedLayerLockedOrHidden())
   {
    DropSelection();
    if (_bMakeBrush)
    {
     MakeBrushFromSelection(true);
    }
    m_editor.BeginBitmapEdit();
    foreach (Bitmap32 bitmap in m_editor.TargetImages)
    {
     bitmap.ClearToColour(new Colour(0, 0, 0, 0), m_selectionBounds, m_selectionMask);
    }
    m_editor.ImageModified(m_selectionBounds);
    EditOperationGroup undogroup = new EditOperationGroup("Cut Selection");
    // Built before CancelSelection clears the mask, so undoing the cut restores both the pixels
    // and the selection.
    undogroup.AddOperation(MakeSelectionUndoOp());
    m_editor.DoCommitBitmapEdit(m_selectionBounds, undogroup);
    CancelSelection();

    return true;
   }
   return false;
  }

  internal Bitmap32 CopyImage()
  {
   return MakeBrushFromImage(true);
  }

  internal Bitmap32 CopySelection()
  {
   if (m_bSelectionActive)
   {
    return MakeBrushFromSelection(true);
   }
   return null;
  }

  internal void InvertSelection()
  {
   if (m_bSelectionActive && m_selectionMask != null)
   {
    PushSelectionUndo("Invert Selection");
    m_selectionMask.Invert();
    UpdateSelectionMask(false);
   }
  }

  /// <summary>
  /// Any running effect is cancelled and a float dropped, so the copy reads settled pixels at the
  /// mask's real position.
  /// </summary>
  Bitmap32 MakeBrushFromSelection(bool _addBrush = true)
  {
   m_editor.EffectMan.CancelEffect();

   Bitmap32 imageBitmap = m_editor.TargetImage;
   if (imageBitmap == null) { return null; }

   DropSelection();

   // With no mask an empty one is created, and missing bounds fall back to the whole image.
   if (m_selectionMask == null) { RequestSelectionMask(true); }
   if (m_selectionBounds == null)
   {
    m_selectionBounds = new irect(0, 0, imageBitmap.Width, imageBitmap.Height);
   }

   Bitmap32 newBitmap = new Bitmap32(imageBitmap, m_selectionMask, m_selectionBounds);
   if (_addBrush)
   {
    AddBrushFromBitmap(newBitmap);
   }
   return newBitmap;
  }

  void AddBrushFromBitmap(Bitmap32 _brushBitmap)
  {
   BitmapBrush newBrush = new BitmapBrush(_brushBitmap);
   ImageRef imageRef = m_editor.SetBrush(newBrush, false);
   m_editor.ToolBox.SetCustomBrush(imageRef, newBrush);
  }

  /// <summary>
  /// Copies the whole target image, ignoring the selection.
  /// </summary>
  Bitmap32 MakeBrushFromImage(bool _addBrush = true)
  {
   Bitmap32 brush = null;
   Bitmap32 imageBitmap = m_editor.TargetImage;
   if (imageBitmap != null)
   {
    m_editor.EffectMan.CancelEffect();

    brush = imageBitmap.Clone();
    if (_addBrush)
    {
     AddBrushFromBitmap(brush);
    }
   }

   return brush;
  }

  /// <summary>
  /// Crop the image canvas to the current selection.
  /// This will be trimmed to the selection mask bounds, setting the image size to be the same
  /// as the selection mask.
  /// </summary>
  internal void CropToSelection(GMSprite _spriteRes)
  {
   // Bounds are recomputed from the mask; an empty mask or bounds matching the image size leave
   // the canvas unchanged.
   if (!IsSelectionActive()) { return; }

   irect selectionBounds = m_selectionMask.CalcMaskRegion();
   if (selectionBounds.w == 0 || selectionBounds.h == 0) { return; }

   ImageData imageData = m_editor.ImageManager.GetImageData();
   if (selectionBounds.w == imageData.Width && selectionBounds.h == imageData.Height) { return; }

   int sprW = selectionBounds.w;
   int sprH = selectionBounds.h;

   // The state before cropping is kept in the ResizeImageOp so undo can restore the canvas.
   ImageData.ImageState prevState = imageData.GetImageState();
   imageData.CropImageCanvas(selectionBounds);
   _spriteRes.width = sprW;
   _spriteRes.height = sprH;

   ResizeImageOp imageResize = new ResizeImageOp("Crop to selection", prevState);
   m_editor.PushUndoOperation(imageResize);
  }

  /// <summary>
  /// A selected pixel is an edge when it lies on the image border or has an unselected 4-neighbour.
  /// Its colour follows ((m_counter - x - y) &amp; 7) &gt; 3, giving diagonal stripes four pixels
  /// of each colour; with m_counter 0, pixel (0,0) gives 0 and takes colour A, while (1,1) gives 6
  /// and takes colour B. A rising counter moves the stripes.
  /// </summary>
  void CalcMaskOutlineBitmap()
  {
   if (m_bDebugMask) { MakeTestMaskBitmap(); return; }

   Bitmap8 mask = m_selectionMask;
   Bitmap32 edges = m_selectionEdgeBitmap;

   edges.Clear();

   irect bounds = m_selectionBounds;
   int mw = mask.Width;
   int mh = mask.Height;

   uint white = ImageUtils.ColourToInt(ImageEditorModule.PrefSettings.SelectionColourA);
   uint red = ImageUtils.ColourToInt(ImageEditorModule.PrefSettings.SelectionColourB);

   for (int y = bounds.y; y < bounds.bottom; ++y)
   {
    for (int x = bounds.x; x < bounds.right; ++x)
    {
     if (mask.Data[x + y * mw] != 0)
     {
      if (x <= 0 || x >= mw - 1 || y <= 0
          || y >= mh - 1
          || mask.Data[(y - 1) * mw + x] == 0
          || mask.Data[(y + 1) * mw + x] == 0
          || mask.Data[y * mw + x - 1] == 0
          || mask.Data[y * mw + x + 1] == 0)
      {
       bool mix = ((m_counter - x - y) & 7) > 3;
       edges.Data[y * mw + x] = mix ? red : white;
      }
     }
    }
   }
  }

  /// <summary>
  /// Used only when m_bDebugMask is set: fills every selected pixel of the whole mask with one
  /// fixed colour instead of an outline.
  /// </summary>
  void MakeTestMaskBitmap()
  {
   Bitmap8 mask = m_selectionMask;
   Bitmap32 edges = m_selectionEdgeBitmap;

   edges.Clear();

   irect bounds = new irect(0, 0, mask.Width, mask.Height, false);

   int mw = mask.Width; int mh = mask.Height;

   for (int y = bounds.y; y < bounds.bottom; ++y)
   {
    for (int x = bounds.x; x < bounds.right; ++x)
    {
     if (mask.Data[x + y * mw] != 0)
     {
      edges.Data[y * mw + x] = 0xFFFF80FF;
     }
    }
   }
  }

  /// <summary>
  /// In thin mode only the fraction is kept, ranging from 0 up to but not including 1, to scroll
  /// the line texture. In thick mode the value keeps growing and the edge texture is rebuilt only
  /// when its integer part changes, about twice a second; 0.1 s adds 0.2.
  /// </summary>
  internal void Tick(TimeSpan _elapsed, ImageView _imageView)
  {
   if (m_bSelectionActive)
   {
    if (ImageEditorModule.PrefSettings.DrawThinSelection)
    {
     m_selectionanim += (float)_elapsed.TotalSeconds * ms_selectionAnimSpeed;
     m_selectionanim -= (int)m_selectionanim;
    }
    else
    {
     int lastcount = m_counter;
     m_selectionanim += (float)_elapsed.TotalSeconds * ms_selectionAnimSpeed;
     m_counter = (int)m_selectionanim;

     if (m_counter != lastcount)
     {
      CalcMaskOutlineBitmap();
      m_selectionEdgeTex.GetActualTexture().UpdateTextureData(0, m_selectionEdgeBitmap.Data);
      _imageView.SetSelectionTexture(m_selectionEdgeTex);
     }
    }
   }
  }

  //Draws lines around the selection border
  internal void DrawSelectionLines(float _scale)
  {
   // Each segment is one pixel long and adds two vertices to a line list, drawn at the current
   // display offset.
   if (m_selectionLinePoints == null) { BuildSelectionOutline(); }

   int xoffset = m_selectionOffset.x;
   int yoffset = m_selectionOffset.y;

   // u moves 0.05 x _scale per image pixel along a segment, so at scale 1 twenty pixels span one
   // texture width; horizontal segments take u from x, vertical ones from y.
   const float texscale = 0.05f;
   float texstep = texscale * _scale;

   //Build the outline texture as a series of lines
   int nverts = m_selectionLinePoints.Count * 2;
   PrimitiveBuilder pb = new Graphics.PrimitiveBuilder(ePrimType.LineList, m_selectionLineTex, VertexFormat.Standard2D, nverts, "ImageEditorSelection");

   Colour white = Colour.White;

   foreach (Line line in m_selectionLinePoints)
   {
    float x0 = line.x0 + xoffset;
    float y0 = line.y0 + yoffset;
    if (line.bHorizontal)
    {
     float u0 = m_selectionanim + line.x0 * texstep;
     float u1 = u0 + texstep;

     pb.Position(x0, y0);
     pb.Colour(white);
     pb.TextureCoordinate(u0, 0);

     pb.Position(x0 + 1, y0);
     pb.Colour(white);
     pb.TextureCoordinate(u1, 0);
    }
    else
    {
     float v0 = m_selectionanim + line.y0 * texstep;
     float v1 = v0 + texstep;

     pb.Position(x0, y0);
     pb.Colour(white);
     pb.TextureCoordinate(v0, 0);

     pb.Position(x0, y0 + 1);
     pb.Colour(white);
     pb.TextureCoordinate(v1, 0);
    }
   }
   pb.End();
  }

  /// <summary>
  /// One pixel-edge segment: horizontal runs from (x0,y0) to (x0+1,y0), vertical from (x0,y0) to
  /// (x0,y0+1).
  /// </summary>
  class Line
  {
   public Line(float _x0, float _y0, bool _bHorizontal)
   {
    x0 = _x0; y0 = _y0;
    bHorizontal = _bHorizontal;
   }
   public float x0;
   public float y0;
   public bool bHorizontal;
  }

  //Builds the outline
  internal unsafe void BuildSelectionOutline()
  {
   // Walks the bounds with a byte pointer and, for each selected pixel, adds a segment on every
   // side facing an unselected pixel or the edge of the bounds. A lone pixel at (3,4) gives top
   // (3,4), bottom (3,5), left (3,4) and right (4,4).
   Bitmap8 mask = m_selectionMask;
   irect bounds = m_selectionBounds;

   int mw = mask.Width;
   int mh = mask.Height;

   int pos = bounds.x + bounds.y * mw;

   // Added at the end of each row to skip the mask columns outside the bounds.
   int nline = mw - bounds.w;

   int yend = bounds.bottom;
   int xend = bounds.right;
   int maxlines = Math.Max(256, (bounds.w + bounds.h) * 2);
   m_selectionLinePoints = new List<Line>(maxlines);
   fixed (byte* data = mask.Data)
   {
    byte* curPos = data + pos;

    for (int y = bounds.y; y < yend; ++y)
    {
     for (int x = bounds.x; x < xend; ++x)
     {
      if (*curPos != 0)
      {
       bool left = x <= bounds.x || *(curPos - 1) == 0;
       bool right = x >= xend - 1 || curPos[1] == 0;
       bool above = y <= bounds.y || *(curPos - mw) == 0;
       bool below = y >= yend - 1 || curPos[mw] == 0;

       if (left || right || above || below)
       {
        if (above) { m_selectionLinePoints.Add(new Line(x, y, true)); }
        if (below) { m_selectionLinePoints.Add(new Line(x, y + 1, true)); }
        if (left) { m_selectionLinePoints.Add(new Line(x, y, false)); }
        if (right) { m_selectionLinePoints.Add(new Line(x + 1, y, false)); }
       }
      }
      ++curPos;
     }
     curPos += nline;
    }
   }
  }

  /// <summary>
  /// Without _bRecreate only the display offset changes. With it the mask contents are moved by the
  /// offset and clipped to the image, and the offset goes back to zero.
  /// </summary>
  internal void SetSelectionOffset(int _xoffset, int _yoffset, bool _bRecreate = false, EditOperationGroup _undoGroup = null)
  {
   if (!IsSelectionActive()) { return; }

   if (_bRecreate)
   {
    //Add the current selection to the undo group, before we shift the selection mask...
    if (_undoGroup != null)
    {
     _undoGroup.AddOperation(MakeSelectionUndoOp());
    }

    //Shift the selection
    irect movebounds = new irect(m_selectionBounds);
    movebounds.x += _xoffset; movebounds.y += _yoffset;

    irect bounds = ImageUtils.ClampRegion(movebounds, m_selectionMask.Width, m_selectionMask.Height);
    // How far clamping moved the rectangle's origin; the copy starts that far into the old bounds.
    // If clamping turns x=-3 into 0, copying starts 3 pixels into the old bounds.
    int xoffset = bounds.x - movebounds.x;
    int yoffset = bounds.y - movebounds.y;

    irect ib = new irect(m_selectionBounds.x + xoffset, m_selectionBounds.y + yoffset, bounds.w, bounds.h);
    Bitmap8 bitmap = m_selectionMask.CopyRegion(ib);
    m_selectionMask.Clear();
    if (bitmap != null)
    {
     m_selectionMask.PasteBitmap(new ipoint(bounds.x, bounds.y), bitmap);
    }

    m_selectionOffset = new ipoint(0, 0);
    RefreshSelection();
   }
   else
   {
    m_selectionOffset = new ipoint(_xoffset, _yoffset);
   }

   m_imageView.SetSelectionOffset(m_selectionOffset);
  }

  /// <summary>
  /// Floating-selection state: m_startPos is the last pointer position, m_pan the layer's current
  /// top-left, m_panStart its top-left at pickup, and m_panSelectionArea the clamped area the layer
  /// now covers.
  /// </summary>
  ipoint m_startPos;
  ipoint m_pan;
  ipoint m_panStart;
  irect m_panSelectionArea;
  bool m_bPickedUp = false;

  bool m_bSelectionChanged = false;
  Bitmap32 m_layer;
  /// <summary>
  /// Copy of the target with the selected pixels cleared, repainted under the moving layer; null
  /// for a full-image pan.
  /// </summary>
  Bitmap32 m_baseImage;
  Bitmap32 m_targetImage;
  int m_pickupFrame = 0;
  int m_pickupLayer = 0;
  bool m_bFullPan = false;

  static bool m_bDebugMask = false;

  /// <summary>
  /// Does nothing on a hidden or locked layer. Without an editor selection mask the whole image is
  /// panned. One undo group holds the whole pre-pickup image and, when there is a mask, the
  /// selection.
  /// </summary>
  public void PickupSelection(int _posx, int _posy)
  {
   if (m_editor.TargetLayerHidden || m_editor.TargetLayerLocked)
   {
    return;
   }

   if (m_bSelectionChanged && m_bPickedUp)
   {
    //If the selection is altered, drop it home before picking it up
    DropSelection();
   }

   if (!m_bPickedUp)
   {
    m_bPickedUp = true;
    m_bFullPan = m_editor.SelectionMask == null;

    Bitmap32 prePan = m_editor.TargetImage.Clone();

    //Cut the selection from the image, and move it into a new bitmap.
    irect panBounds = m_editor.TargetImage.Rotate(0f, m_editor.SelectionMask, out m_layer);
    m_editor.TargetImage.ClearToColour(new Colour(0, 0, 0, 0), panBounds, m_editor.SelectionMask);


    if (m_bFullPan)
    {
     m_baseImage = null;
    }
    else
    {
     m_baseImage = m_editor.TargetImage.Clone();
    }
    m_pan = new ipoint(panBounds.x, panBounds.y);
    m_panStart = new ipoint(m_pan.x, m_pan.y);
    m_panSelectionArea = panBounds;
    m_targetImage = m_editor.TargetImage;

    m_bSelectionChanged = false;

    //Record the layer/frame that the panning rectangle is being performed on.
    m_pickupLayer = m_editor.LayerView.SelectedLayerIndex;
    // The frame and layer are stored so dirty regions keep pointing at the picked-up image.
    m_pickupFrame = m_editor.Gallery.SelectedFrame;

    //Set the draw rectangle for this image
    m_editor.ImageManager.SetDirty(m_pickupFrame, m_pickupLayer, panBounds);

    //Add undo events
    EditOperationGroup undGroup = new EditOperationGroup("Pan Image");

    //Set an undo event for the source layer's BEFORE state (not dragged data)
    BitmapEditOp beo = new BitmapEditOp(m_pickupFrame, m_editor.LayerView.SelectedLayer, new ipoint(0, 0), prePan);
    undGroup.AddOperation(beo);

    //Set an undo event for the selection mask
    if (m_editor.SelectionMask != null)
    {
     EditOperation selMod = MakeSelectionUndoOp();
     undGroup.AddOperation(selMod);
    }

    m_editor.PushUndoOperation(undGroup);
   }

   // Set on every call, so a second pickup while floating only re-bases the drag.
   m_startPos = new ipoint(_posx, _posy);
  }

  /// <summary>
  /// The pointer's movement since the last call is added to m_pan. A full pan clears the image and
  /// pastes the layer; otherwise the base is restored over the old area, the layer is blended at
  /// the new spot, and the union of both areas is marked dirty.
  /// </summary>
  public void MoveSelection(int _px, int _py)
  {
   if (m_editor.TargetLayerHidden || m_editor.TargetLayerLocked)
   {
    return;
   }

   if (m_bPickedUp)
   {
    //If the image being editor has changed, then drop the selection at its current location.
    if (m_editor.TargetImage != m_targetImage)
    {
     DropSelection();
     return;
    }

    m_pan = new ipoint(m_pan.x + _px - m_startPos.x, m_pan.y + _py - m_startPos.y);
    m_startPos = new ipoint(_px, _py);

    if (m_baseImage == null)
    {
     //It's a full-image pan, so just move it...
     m_editor.TargetImage.Clear();
     m_targetImage.PasteBitmap(m_pan, m_layer);

     m_editor.ImageManager.SetDirty(m_pickupFrame, m_pickupLayer, null);
    }
    else
    {
     //It's just a pan within a selected region:
     irect refreshRect = m_panSelectionArea;

     m_targetImage.PasteBitmapRegion(m_baseImage, m_panSelectionArea, new ipoint(m_panSelectionArea.x, m_panSelectionArea.y));
     m_targetImage.BlendBitmap(m_pan, m_layer, null);

     //Create a rectangle the dimensions of the pan layer, at its new location:
     m_panSelectionArea = new irect(m_pan.x, m_pan.y, m_layer.Width, m_layer.Height);
     m_panSelectionArea = ImageUtils.ClampRegion(m_panSelectionArea, m_targetImage.Width, m_targetImage.Height);

     irect dirtyrect = ImageUtils.MergeRects(refreshRect, m_panSelectionArea);
     m_editor.ImageManager.SetDirty(m_pickupFrame, m_pickupLayer, dirtyrect);
    }

    SetSelectionOffset(m_pan.x - m_panStart.x, m_pan.y - m_panStart.y, false); //Offset, don't create a new bitmap just yet
   }
  }

  //Move the selection by the given offset. If the selection is not currently being moved,
  //then start moving it.
  public void ShiftSelection(int _xoffset, int _yoffset)
  {
   // Picks up at (0,0) if needed, then moves relative to m_startPos and puts it back afterwards,
   // so repeated shifts add up in m_pan: two Shift(1,0) calls move 2 pixels.
   if (!m_bSelectionActive || m_editor.TargetImage == null)
   {
    return;
   }
   if (m_editor.TargetLayerHidden || m_editor.TargetLayerLocked)
   {
    return;
   }


   if (!m_bPickedUp)
   {
    PickupSelection(0, 0);
   }

   ipoint oldstartpos = new ipoint(m_startPos);
   MoveSelection(m_startPos.x + _xoffset, m_startPos.y + _yoffset);
   m_startPos = oldstartpos;
  }

  //Finish editing the selection
  public void DropSelection()
  {
   // The mask offset is baked in first; the target is then rebuilt from scratch as base image plus
   // the layer blended at its final position, and the float buffers are released.
   if (m_bPickedUp)
   {
    m_bPickedUp = false;

    ipoint movepixels = new ipoint(m_pan);
    SetSelectionOffset(movepixels.x - m_panStart.x, movepixels.y - m_panStart.y, true);

    //Blit the temp pixel data (plus the image base) onto the original bitmap, via the
    //edge of the mask.
    m_targetImage.Clear();
    if (m_baseImage != null)
    {
     m_targetImage.BlendBitmap(new ipoint(0, 0), m_baseImage, null);
    }
    m_targetImage.BlendBitmap(movepixels, m_layer, null);
    m_targetImage = null;
    m_baseImage = null;
    m_layer = null;
   }
  }

  //Drop the floating selection, if that is active
  void UndoFloatingSelection()
  {
   // The floating pixels are thrown away rather than blended back; only the mask offset is baked
   // in so the mask matches the undone image.
   if (m_bPickedUp)
   {
    m_bPickedUp = false;
    m_targetImage = null;

    //Reset the offset
    if (m_editor.SelectionMask != null)
    {
     if (m_selectionOffset.x != 0 || m_selectionOffset.y != 0)
     {
      SetSelectionOffset(m_selectionOffset.x, m_selectionOffset.y, true);
     }
    }
   }
  }


  /// <summary>
  /// Runs on frame or layer selection changes.
  /// </summary>
  void HandleSelectedImageChange()
  {
   if (m_bPickedUp)
   {
    DropSelection();
   }
  }

  /// <summary>
  /// Read-only tools leave the float in place, except during a full-image pan; any other tool drops
  /// it before editing.
  /// </summary>
  void OnToolSelected(IImageEditorTool _tool)
  {
   if (m_bPickedUp && _tool != null)
   {
    if (!_tool.ReadOnlyTool || m_bFullPan)
    {
     //The tool is editing, so drop the selection
     DropSelection();
    }
   }
  }

 }
}
