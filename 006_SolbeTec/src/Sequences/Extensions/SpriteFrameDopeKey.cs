/*
 * Draws a sprite frame thumbnail as a dope-sheet key and handles reordering and resizing of frame
 * keys. The constructor finds the owning sprite's frame by matching the keyframe Id. Vector
 * sprites keep a vector composite image; other sprites keep the frame texture and re-render when
 * it loads. Render and key handlers are attached only when the frame is found. Dragging repacks
 * the whole track contiguously from zero with the selected keys inserted at the drop point.
 * Resizing is passed to the SpriteDopeSheet as a whole-number length change applied to the
 * selected keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Input;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Graphics.Utils;
using SolbeTec.Managers;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Resources.Render;
using SolbeTec.Sequences;

namespace SolbeTec.Sequences.Extensions
{
  public class SpriteFrameDopeKey : SequenceDopeSheetKey
  {
    private TextureRef m_frame;
    private GMSpriteVector m_vector;
    private GMSprite m_sprite;
    /// <summary>
    /// Fixed border colours for selected and unselected keys, shared by every instance.
    /// </summary>
    private static Colour m_selectedBorderCol = new Colour(4284194051U);
    private static Colour m_unselectedBorderCol = new Colour(4282992969U);

    /// <summary>
    /// Styled inset in pixels between the key's edge and the drawn frame; used on both sides of
    /// each axis.
    /// </summary>
    [CSS("frame_inset_margin", "The margin between the key edge and the frame", eCSSMode.PIXELS)]
    public int FrameInsetMargin { get; set; }

    public SpriteFrameDopeKey(
      SequenceDopeSheet _dopesheet,
      GMBaseTrack _track,
      float _key,
      bool _stretch,
      float _length,
      IKeyframe _keyframe)
      : base(_dopesheet, _track, _key, _stretch, _length, _keyframe)
    {
      this.DesiredHeight = GUIMeasurement.DpiPixels(60f);
      this.OnMouseLeftDoubleClick.DoEveryTime((MouseCallback) ((a, b, c) => this.OnClickToOpen()));
      SpriteFrameKeyframe keyframe = (SpriteFrameKeyframe) this.Keyframe.First();
      GMSpriteFrame foundFrame;
      if ((object) (this.m_sprite = _dopesheet.Sequence.Owner as GMSprite) == null)
      {
        foundFrame = (GMSpriteFrame) null;
      }
      else
      {
        ResourceList<GMSpriteFrame> frames = this.m_sprite.frames;
        // The frame is matched by reference against the keyframe Id, not by index or name.
        foundFrame = frames != null ? frames.FirstOrDefault<GMSpriteFrame>((Func<GMSpriteFrame, bool>) (f => (object) f == keyframe.Id as GMSpriteFrame)) : (GMSpriteFrame) null;
      }
      GMSpriteFrame frame = foundFrame;
      if (frame == null)
      {
        YYDebug.BreakDebugger();
        Log.WriteLine(eLog.Default, "Sprite doesn't contain frame " + keyframe?.ToString() + " present in the dope sheet");
      }
      else
      {
        // A bitmap composite on a vector sprite is converted first, so m_vector always holds a
        // vector image when a composite exists.
        if (this.m_sprite.type == eGMSpriteType.VECTOR)
        {
          GMSpriteImage compositeImage = frame.GetCompositeImage();
          if (compositeImage != null)
          {
            if (compositeImage is GMSpriteBitmap)
              frame.CreateVectorCompositeImage();
            this.m_vector = (GMSpriteVector) frame.GetCompositeImage();
          }
        }
        else
        {
          this.m_frame = (TextureRef) frame.GetCompositeImage().GetTexture();
          if (this.m_frame != null)
            this.m_frame.OnLoad.DoEveryTime(new ImageLoadedHandler(this.ImageReloaded));
        }
        this.OnRender.DoEveryTime(new RenderCallback(this.RenderFrame));
        // Key presses are forwarded only when the dope sheet is a SpriteDopeSheet; otherwise the
        // handler returns false.
        this.OnKeyDown.DoEveryTime((KeyDownCallback) ((key, _scanCode, _modifiers, _repeat) => ((_dopesheet as SpriteDopeSheet)?.Handle_KeyPressed(this, key)).GetValueOrDefault()));
      }
      this.ResizeMargin = GUIMeasurement.DpiPixels(8f);
    }

    private void RenderFrame(TimeSpan _deltatime, rect _contentarea)
    {
      Colour colour = this.IsSelected ? SpriteFrameDopeKey.m_selectedBorderCol : SpriteFrameDopeKey.m_unselectedBorderCol;
      Scene.DrawBox(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, colour, (PrimitiveBuilder<VertexFormatXYC>) null, 1f);
      float spriteWidth = (float) this.m_sprite.width;
      float spriteHeight = (float) this.m_sprite.height;
      float availableWidth = _contentarea.w - (float) (this.FrameInsetMargin * 2);
      float availableHeight = _contentarea.h - (float) (this.FrameInsetMargin * 2);
      // Keys narrower or shorter than twice the margin draw only the border.
      if ((double) availableWidth < 0.0 || (double) availableHeight < 0.0)
        return;
      // Shrinks to fit but never enlarges. Example: a 100x60 area with margin 4 leaves 92x52, and
      // a 64x64 sprite fails to fit in height, so scale = min(92/64, 52/64) = 0.8125. That gives a
      // 52x52 frame offset (92-52)/2 = 20 pixels to centre it horizontally.
      float scale = (double) availableWidth <= (double) spriteWidth || (double) availableHeight <= (double) spriteHeight ? Math.Min(availableWidth / spriteWidth, availableHeight / spriteHeight) : 1f;
      float frameWidth = spriteWidth * scale;
      float frameHeight = spriteHeight * scale;
      float x = _contentarea.x + (float) this.FrameInsetMargin + (float) (((double) availableWidth - (double) frameWidth) * 0.5);
      float y = _contentarea.y + (float) this.FrameInsetMargin + (float) (((double) availableHeight - (double) frameHeight) * 0.5);
      rect _area = new rect(x, y, frameWidth, frameHeight, true);
      if (this.m_vector != null && this.m_vector.shape != null)
      {
        GMShape shape = this.m_vector.shape;
        // Uniform scale on the diagonal, with the frame's top-left as the translation in the
        // fourth row, so the shape is drawn in sprite units scaled into _area.
        Matrix4 matrix4 = new Matrix4(scale, 0f, 0f, 0f, 0f, scale, 0f, 0f, 0f, 0f, 1f, 0f, _area.x, _area.y, 0f, 1f);
        ColorTransform colInfo = new ColorTransform();
        ShapeRenderer.DrawShape(shape, matrix4, colInfo, true);
      }
      else
      {
        if (this.m_frame == null)
          return;
        // The whole texture is mapped onto the fitted area.
        Scene.DrawTexturedQuadRegion((ITextureRef) this.m_frame, _area, new rect(0.0f, 0.0f, (float) this.m_frame.width, (float) this.m_frame.height, false));
      }
    }

    protected override void OnClickToOpen()
    {
      GMSpriteFramesTrack track = (GMSpriteFramesTrack) this.Track;
      GMSprite parentSequence = track.adapter<GMTrackAdapter>().getParentSequence().spriteId;
      SpriteFrameKeyframe keyframe = (SpriteFrameKeyframe) this.Keyframe.First();
      // The frame index is the position of this key's keyframe value in the track; it is passed
      // with the sprite to the image editor command.
      int frameIndex = track.keyframes.Keyframes.FindIndex((Predicate<Keyframe<SpriteFrameKeyframe>>) (kf => kf.GetValue(0) == keyframe));
      if (frameIndex == -1)
      {
        YYDebug.BreakDebugger();
        Log.WriteLine(eLog.Default, "Sprite frame track " + track.name + " doesn't contain keyframe " + this.KeyframeId.ToString() + " present in the dope sheet");
      }
      else
        Plugins.Command.execute("open_image_editor", (object) parentSequence, (object) frameIndex);
    }

    protected override void Key_Drag(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      if (this.IsReadOnly)
        return;
      // Converts the mouse x into key units along the track; m_dragKey is the reference position
      // for the drag.
      float dragPos = (float) ((double) _mousex / (double) this.KeyWidth - (double) this.KeyframeOffset);
      float delta = dragPos - this.m_dragKey;
      if (this.IsMoving)
      {
        bool movingLeft = (double) dragPos < (double) this.m_dragKey;
        // Only unselected keys are candidates for the drop point; selected keys move as one block.
        List<DopeSheetKey> otherKeys = this.OwnerTrack.Keyframes.Except<DopeSheetKey>((IEnumerable<DopeSheetKey>) this.m_dopesheet.SelectedKeys).ToList<DopeSheetKey>();
        int insertKey = -1;
        foreach (DopeSheetKey dopeSheetKey in otherKeys)
        {
          float keyStart = dopeSheetKey.Key;
          float keyEnd = dopeSheetKey.Key + dopeSheetKey.Length;
          // Dragging past the middle of another key in the direction of travel picks an insert
          // point. Example: keys A at 0 (length 2) and B at 2 (length 3), with selected S at 5.
          // Dragging left to 3.2 gives ratio 0.4, so insertKey is 2; repacking then sets A to 0, S
          // to 2 and B to 3.
          if ((double) dragPos >= (double) keyStart && (double) dragPos < (double) keyEnd)
          {
            float ratio = (dragPos - keyStart) / dopeSheetKey.Length;
            if (movingLeft && (double) ratio < 0.5)
              insertKey = (int) keyStart;
            else if (!movingLeft && (double) ratio > 0.5)
              insertKey = (int) Math.Ceiling((double) keyEnd);
          }
        }
        if (insertKey != -1)
        {
          // Repacking starts at 0 and lays keys end to end, so gaps on the track are closed. Keys
          // before the insert point go first, then the selected keys in their current order, then
          // the rest.
          float position = 0.0f;
          List<DopeSheetKey> keysBefore = otherKeys.Where<DopeSheetKey>((Func<DopeSheetKey, bool>) (_k => (double) _k.Key < (double) insertKey)).ToList<DopeSheetKey>();
          foreach (DopeSheetKey dopeSheetKey in keysBefore)
          {
            dopeSheetKey.Key = position;
            position += dopeSheetKey.Length;
          }
          foreach (DopeSheetKey dopeSheetKey in this.m_dopesheet.SelectedKeys.OrderBy<DopeSheetKey, float>((Func<DopeSheetKey, float>) (_k => _k.Key)))
          {
            dopeSheetKey.Key = position;
            position += dopeSheetKey.Length;
          }
          foreach (DopeSheetKey dopeSheetKey in otherKeys.Except<DopeSheetKey>((IEnumerable<DopeSheetKey>) keysBefore).ToList<DopeSheetKey>())
          {
            dopeSheetKey.Key = position;
            position += dopeSheetKey.Length;
          }
          // Resetting the reference stops the same midpoint crossing from firing again on the next
          // mouse move.
          this.m_dragKey = dragPos;
        }
      }
      else
      {
        // Movement under 0.1 key units is ignored, so a click does not start a move.
        if ((double) Math.Abs(delta) <= 0.100000001490116)
          return;
        this.IsMoving = true;
        this.m_dragKey = dragPos;
        if (!this.OnBeginMove.HasListeners)
          return;
        this.OnBeginMove.Throw();
      }
    }

    protected override void Key_MouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      if (this.IsMoving || this.IsResizing || this.KeyLocked || this.KeyInteractionDisabled || this.IsReadOnly || !this.IsSelected)
        return;
      this.m_resizeFlags = this.GetResizeFlags(_mousex, _mousey);
      // Only edge-resize cursors are shown on hover; the move zone is cleared so the body shows no
      // move cursor.
      if (this.m_resizeFlags.HasFlag((Enum) eResizeFlags.IS_MOVE))
        this.m_resizeFlags = eResizeFlags.NONE;
      this.SetCursorByResizeFlags(this.m_resizeFlags);
    }

    protected override void Key_Resize(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      if (!this.IsResizing || !(this.m_dopesheet is SpriteDopeSheet dopesheet))
        return;
      // The mouse offset from m_dragKey, in key units, gives the proposed new length after
      // snapping; lengths never drop below 1.
      float delta = (float) ((double) _mousex / (double) this.KeyWidth - (double) this.KeyframeOffset - (double) this.m_dragKey);
      float snappedSize = SequenceUtils.SnapToKey(this.Length + delta, 0.5f, ref this.m_snapped);
      float _newSize = Math.Max(snappedSize, 1f);
      // The change is truncated to whole units. Example: length 3 with a snapped size of 4.5 gives
      // a change of 1; m_dragKey advances by 1.5, so later deltas are measured from there.
      int sizeChange = (int) ((double) _newSize - (double) this.Length);
      if (sizeChange == 0)
        return;
      this.m_dragKey += _newSize - this.Length;
      dopesheet.ResizeSelectedKeys(sizeChange);
    }

    private void ImageReloaded(ImageRef _sender) => this.RequireRender = true;

    public override void Destroy()
    {
      // The texture reference is disposed and cleared before base.Destroy, and the vector
      // reference is dropped.
      if (this.m_frame != null)
      {
        this.m_frame.Dispose();
        this.m_frame = (TextureRef) null;
      }
      this.m_vector = (GMSpriteVector) null;
      base.Destroy();
    }
  }
}
