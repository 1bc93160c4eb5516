/*
 * Undoable edits on the image editor. Each EditOperation.Apply performs its change against the
 * ImageEditorModule and returns a new operation that reverses it, or null when nothing changed, so
 * undo and redo are the same call on whichever operation is stored. Groups collect operations and
 * build an inverse group in reverse order. Bitmap, resize and rotate operations capture or derive
 * the state they replace before changing it.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor
{
	abstract class EditOperation
	{
		protected string m_description = String.Empty;
		public virtual string Description { get { return m_description; } set { m_description = value; } }
		public Guid UndoGuid = Guid.Empty;
		public abstract EditOperation Apply(ImageEditorModule _editor);
	}


	/// <summary>
	/// Wraps one UndoRedoAction that receives the redo flag; each Apply calls it with the current
	/// flag and returns a twin with the flag inverted, so repeated undo/redo alternates true,
	/// false, true.
	/// </summary>
	class DelegateEditOp : EditOperation
	{
		bool m_bRedo;
		UndoRedoAction m_action;

		public DelegateEditOp(String _desc, UndoRedoAction _delegate, bool _bRedo = true)
		{
			m_description = _desc;
			m_action = _delegate;
			m_bRedo = _bRedo;
		}

		public override EditOperation Apply(ImageEditorModule _editor)
		{
			m_action(m_bRedo);
			return new DelegateEditOp(m_description, m_action, !m_bRedo);
		}
	}


	class EditOperationGroup : EditOperation
	{
		List<EditOperation> m_opList = new List<EditOperation>();

		public void SetDescription(String _desc)
		{
			m_description = _desc;
		}

		public EditOperationGroup(String _description)
		{
			m_description = _description;
		}

		public void AddOperation(EditOperation _op)
		{
			m_opList.Add(_op);
		}

		/// <summary>
		/// Operations run in stored order and each inverse is inserted at the front, so applying A,
		/// B, C yields an inverse group that runs C's, B's, then A's inverse; operations returning
		/// null are left out.
		/// </summary>
		public override EditOperation Apply(ImageEditorModule _editor)
		{
			EditOperationGroup invOp = new EditOperationGroup(m_description);

			foreach (EditOperation op in m_opList)
			{
				EditOperation inv = op.Apply(_editor);
				if (inv != null)
					invOp.m_opList.Insert(0, inv); //Undo the operations in reverse order
			}

			return invOp;
		}
	}

	class RotateImageOp : EditOperation
	{
		public int m_rotation;

		public RotateImageOp(string _description, int _rotation)
		{
			m_rotation = _rotation;
			m_description = _description;
		}

		/// <summary>
		/// The inverse rotates by the negated amount, e.g. 90 is undone by -90.
		/// </summary>
		public override EditOperation Apply(ImageEditorModule _editor)
		{
			_editor.ImageManager.GetImageData().RotateImageCanvas(m_rotation);
			return new RotateImageOp(m_description, -m_rotation);
		}
	}




	class FlipMirrorOp : EditOperation
	{
		public GMSpriteFrame m_frameId;
		public bool m_bFlip;

		public FlipMirrorOp(String _description, bool _bFlip, GMSpriteFrame _frameId)
		{
			m_description = _description;
			m_bFlip = _bFlip;
			m_frameId = _frameId;
		}

		/// <summary>
		/// The inverse repeats the same flip or mirror on the same frame.
		/// </summary>
		public override EditOperation Apply(ImageEditorModule _editor)
		{
			_editor.ImageManager.GetImageData().FlipMirrorFrames(m_bFlip, m_frameId);
			return new FlipMirrorOp(m_description, m_bFlip, m_frameId);
		}
	}


	class ResizeImageOp : EditOperation
	{
		public ImageData.ImageState m_imageState;

		public ResizeImageOp(String _description, ImageData.ImageState _state)
		{
			m_imageState = _state;
			m_description = _description;
		}

		public override EditOperation Apply(ImageEditorModule _editor)
		{
			ImageData data = _editor.ImageManager.GetImageData();
			// Snapshot taken before ReplaceImage, so it holds the image being replaced rather than
			// the new one.
			ImageData.ImageState state = new ImageData.ImageState(data);
			data.ReplaceImage(m_imageState);
			//The state of the current image now becomes an edit op we can use to recreate it later
			//ie. the state of the previous image. this is how we handle unbounded undo for images
			return new ResizeImageOp(m_description, state);
		}
	}


	class SelectionEditOp : EditOperation
	{
		public Bitmap8 m_bitmap = null;
		public ipoint m_pos = null;

		public SelectionEditOp(ipoint _pos, Bitmap8 _bitmap, String _description = null)
		{
			m_bitmap = _bitmap;
			m_pos = _pos;
			m_description = _description ?? "Edit Selection";
		}

		/// <summary>
		/// The editor's selection applies the stored mask at m_pos and supplies the inverse
		/// operation.
		/// </summary>
		public override EditOperation Apply(ImageEditorModule _editor)
		{
			return _editor.Selection.ApplySelectionEditOp(this);
		}
	}



	/// <summary>
	/// Holds a pixel block to paste into one layer of one frame at m_pos; the layer is kept as an
	/// object and resolved to an index only when applied.
	/// </summary>
	class BitmapEditOp : EditOperation
	{
		private int m_frame;
		private GMImageLayer m_layer;
		private Bitmap32 m_bitmap;
		private ipoint m_pos;

		public BitmapEditOp(int _frame, GMImageLayer _layer, ipoint _pos, Bitmap32 _bitmap)
		{
			m_frame = _frame;
			m_layer = _layer;
			m_pos = _pos;
			m_bitmap = _bitmap;
			this.m_description = String.Format("BitmapEditOp: frame:{0} layer:{1} region:{2}", m_frame, m_layer, m_pos.ToString());
		}

		public override EditOperation Apply(ImageEditorModule _editor)
		{
			ImageFrame targetImage = _editor.ImageManager?.GetFrame(m_frame);
			// Returns null, so no inverse is recorded, when the frame or the layer cannot be
			// found.
			if (targetImage == null)
				return null;

			int layerIndex = _editor.ImageManager.GetLayerIndex(m_layer, false);
			if (layerIndex >= 0)
			{
				Bitmap32 target = targetImage.GetLayerBitmap(layerIndex);
				// The region about to be overwritten is copied first; the inverse pastes it back
				// at the same spot, e.g. a 16x16 block at (4,8) is saved before the new block
				// covers it.
				Bitmap32 inverse = target.CopyRegion(new irect(m_pos.x, m_pos.y, m_bitmap.Width, m_bitmap.Height, true));
				target.PasteBitmap(m_pos, m_bitmap);
				irect modified = new irect(m_pos.x, m_pos.y, m_bitmap.Width, m_bitmap.Height, true);
				// Only the pasted rectangle is marked dirty, and the frame and layer are selected
				// so the user sees where the change happened.
				_editor.ImageManager.SetDirty(m_frame, layerIndex, modified);
				_editor.Gallery.SetSelectedFrame(m_frame);
				_editor.LayerView.SetSelectedLayer(m_layer);
				return new BitmapEditOp(m_frame, m_layer, m_pos, inverse);
			}
			else
				return null;
		}
	}
}
