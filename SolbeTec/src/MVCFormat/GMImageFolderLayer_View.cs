using System.Collections.Generic;
using System;

namespace SolbeTec.MVCFormat
{
	public class GMImageFolderLayer_View : GMImageLayer_View
	{
		/// <summary>
		/// Resolves the held object as a folder model on each use; it is null when m_pObject is any
		/// other type.
		/// </summary>
		GMImageFolderLayer_Model objectModel => m_pObject as GMImageFolderLayer_Model;

		internal override Type ModelType
		{
			get
			{
				return typeof(GMImageFolderLayer_Model);
			}
		}

		public Type parentType => typeof(GMImageLayer_View);
		/// <summary>
		/// Returns this same instance, typed as its base view.
		/// </summary>
		public GMImageLayer_View parent => this;

		/// <summary>
		/// Builds a new list on every read from each non-null child model's view, so edits to it
		/// don't reach the model. It returns null, not an empty list, when the model has none.
		/// </summary>
		public List<GMImageLayer_View> layers
		{
			get
			{
				if (objectModel.layers is null) return null;
				List<GMImageLayer_View> _layers = new List<GMImageLayer_View>();
				foreach (GMImageLayer_Model _layer in objectModel.layers)
				{
					if (_layer is not null) _layers.Add(_layer.view);
				}
				return _layers;
			}
		}

		public GMImageFolderLayer_View(GMImageFolderLayer_Model _model) : base(_model)
		{

		}

		public new GMImageFolderLayer_View Clone()
		{
			return (GMImageFolderLayer_View)base.Clone();
		}

		/// <summary>
		/// Delegates to the model and hands back a controller, not a view.
		/// </summary>
		public GMImageLayer_Controller AddLayer()
		{
			return objectModel.AddLayer();
		}

		public GMImageFolderLayer_Controller AddLayerFolder()
		{
			return objectModel.AddLayerFolder();
		}

		public List<GMImageLayer_Controller> GetChildLayers()
		{
			return objectModel.GetChildLayers();
		}
	}
}
