/*
 * Implements undoable image edits: each operation's Apply changes the editor's image and returns
 * another operation that reverses it, so applying the returned op undoes the change and applying
 * that op's result redoes it. A group applies its children in order and collects their inverses in
 * reverse order. Rotation inverts by negating the angle, resizing snapshots the current image
 * state before replacing it, flip/mirror returns an op with identical settings, and bitmap edits
 * copy the pixels they overwrite before pasting. Selection edits hand the work, and the building
 * of the inverse, to the editor's selection object. A null return means there is nothing to undo.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;

using SolbeTec.Resources;

using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;




namespace SolbeTec.Plugins.CorePlugins.ImageEditor



{








abstract internal class EditOperation

{
   /// <summary>
   /// Implementations may return null when nothing changed, as BitmapEditOp does when the frame or
   /// layer is missing. EditOperationGroup skips such nulls.
   /// </summary>
   public abstract EditOperation Apply(ImageEditorModule _editor); //!returns inverse operation

   public virtual string Description { get { return m_description; } set { m_description = value; } }
   protected string m_description = string.Empty; //!< description of action

   public Guid UndoGuid = Guid.Empty;


   protected EditOperation()

   {
   }
};

internal class DelegateEditOp : EditOperation

{
   /// <summary>
   /// Passed to the delegate on Apply. Each returned inverse carries the negated flag, so repeated
   /// applies alternate true, false, true.
   /// </summary>
   private bool m_bRedo; //!< determines if this is a redo or not
   private UndoRedoAction m_action; //!< delegate


   public DelegateEditOp(string _desc, UndoRedoAction _delegate, bool _bRedo = true)

   {
      m_description = _desc;
      m_action = _delegate;
      m_bRedo = _bRedo;
   }


   public override EditOperation Apply(ImageEditorModule _editor)

   {
      // The same delegate does both directions and picks one from the flag, so the inverse reuses
      // it unchanged.
      m_action(m_bRedo);

      return new DelegateEditOp(m_description, m_action, !m_bRedo); // the last thing we do is create our undo, which is the !bRedo version of our op
   }
};

/////////////////////////////////////////////////////////////////////////////
//! a batch of operations
internal class EditOperationGroup : EditOperation

{
   public void SetDescription(string _desc)

   {
      m_description = _desc;
   }

   private List<EditOperation> m_opList = new List<EditOperation>(); //!< operation list containing multiple ops


   public EditOperationGroup(String _description)

   {
      m_description = _description;
   }

   public void AddOperation(EditOperation _op)

   {
      m_opList.Add(_op);
   }


   public override EditOperation Apply(ImageEditorModule _editor)

   {
      // The inverse group keeps this group's description.
      EditOperationGroup undoGroup = new EditOperationGroup(m_description); //!< Undo group for undo

      foreach (EditOperation op in m_opList)

      {
         EditOperation undo = op.Apply(_editor);

         if (undo != null)

         {
            // Inserting at index 0 reverses the order. Ops A, B, C yield the undo list C', B', A',
            // so the latest change is undone first. Null inverses are skipped, and a group whose
            // children all return null still returns an empty group rather than null.
            undoGroup.m_opList.Insert(0, undo);
         }
      }

      return undoGroup;
   }
};

/////////////////////////////////////////////////////////////////////////////
internal class RotateImageOp : EditOperation

{
   public int m_rotation;


   public RotateImageOp(string _description, int _rotation)

   {
      m_rotation = _rotation;
      m_description = _description;
   }


   public override EditOperation Apply(ImageEditorModule _editor)

   {
      ImageData imageData = _editor.ImageManager.GetImageData();

      imageData.RotateImageCanvas(m_rotation);

      // For example, a rotation of 90 returns an op rotating by -90.
      return new RotateImageOp(m_description, -m_rotation);
   }
};

/////////////////////////////////////////////////////////////////////////////
internal class FlipMirrorOp : EditOperation

{
   public IdReference m_frameId = null; //!< Id of a sprite frame
   public Boolean m_bFlip; //!< FALSE = MIRROR, TRUE = FLIP

   public FlipMirrorOp(string _description, Boolean _bFlip, IdReference _frameId)

   {
      m_description = _description;
      m_bFlip = _bFlip;
      m_frameId = _frameId;
   }


   public override EditOperation Apply(ImageEditorModule _editor)


   {
      // Flip / mirror the selected frame!

      ImageData imageData = _editor.ImageManager.GetImageData();
      imageData.FlipMirrorFrames(m_bFlip, m_frameId);

      // The inverse has the same flip flag and frame id as this op.
      return new FlipMirrorOp(m_description, m_bFlip, m_frameId);
   }
};

/////////////////////////////////////////////////////////////////////////////
internal class ResizeImageOp : EditOperation

{
   public ImageData.ImageState m_imageState;


   public ResizeImageOp(string _description, ImageData.ImageState _state)

   {
      m_imageState = _state;
      m_description = _description;
   }


   public override EditOperation Apply(ImageEditorModule _editor)

   {
      // Resize the sprite!

      ImageData imageData = _editor.ImageManager.GetImageData();
      // The snapshot must be taken before ReplaceImage, or the inverse would hold the new state
      // instead of the old one.
      ImageData.ImageState currentState = new ImageData.ImageState(imageData);

      imageData.ReplaceImage(m_imageState);

      return new ResizeImageOp(m_description, currentState);
   }
};

/////////////////////////////////////////////////////////////////////////////
//! does the selection editing, including undo/redo
internal class SelectionEditOp : EditOperation

{
   public Bitmap8 m_bitmap; //!< contents of selected area
   public ipoint m_pos; //!< position of insertion


   public SelectionEditOp(ipoint _pos, Bitmap8 _bitmap, String _description = null)

   {
      m_bitmap = _bitmap;
      m_pos = _pos;

      // A null description falls back to "Edit Selection".
      m_description = _description ?? "Edit Selection";
   }


   public override EditOperation Apply(ImageEditorModule _editor)

   {
      // The selection object applies the stored bitmap at m_pos and builds the returned inverse.
      return _editor.Selection.ApplySelectionEditOp(this);
   }
};

/////////////////////////////////////////////////////////////////////////////
internal class BitmapEditOp : EditOperation

{
   private int m_frame; //!< frame #
   private GMImageLayer m_layer; //!< layer #
   private Bitmap32 m_bitmap; //!< Bitmap
   private ipoint m_pos; //!< position


   public BitmapEditOp(int _frame, GMImageLayer _layer, ipoint _pos, Bitmap32 _bitmap)

   {
      m_frame = _frame;
      m_layer = _layer;
      m_pos = _pos;
      m_bitmap = _bitmap;

      m_description = string.Format("BitmapEditOp: frame:{0} layer:{1} region:{2}", m_frame, m_layer, m_pos.ToString());
   }


   public override EditOperation Apply(ImageEditorModule _editor)

   {
      // The null-conditional yields null when ImageManager is null. That case, like a missing
      // frame, returns null and so records no undo.
      ImageFrame frame = _editor.ImageManager?.GetFrame(m_frame);

      if (frame == null)

      {
         return null;
      }

      // Folders are excluded from the index lookup. A negative index means the layer was not
      // found, and the op returns null without touching any pixels.
      int layerIndex = _editor.ImageManager.GetLayerIndex(m_layer, false);

      if (layerIndex >= 0)

      {
         Bitmap32 seg = frame.GetLayerBitmap(layerIndex);

         // The old pixels are copied before the paste so the inverse can restore them. For
         // example, a 16x8 bitmap at (4,4) saves the existing 16x8 block at (4,4), and the
         // returned op pastes it back.
         Bitmap32 undo = seg.CopyRegion(new irect(m_pos.x, m_pos.y, m_bitmap.Width, m_bitmap.Height, true));

         seg.PasteBitmap(m_pos, m_bitmap);

         irect dirty = new irect(m_pos.x, m_pos.y, m_bitmap.Width, m_bitmap.Height, true);
         // Marks only the pasted rectangle dirty so that ImageDataManager.Process re-composites
         // it. It then selects the edited frame and layer in the gallery and layer views.
         _editor.ImageManager.SetDirty(m_frame, layerIndex, dirty);
         _editor.Gallery.SetSelectedFrame(m_frame);
         _editor.LayerView.SetSelectedLayer(m_layer.id);

         return new BitmapEditOp(m_frame, m_layer, m_pos, undo);
      }

      return null;
   }
};

} // namespace SolbeTec.Plugins.CorePlugins.ImageEditor
