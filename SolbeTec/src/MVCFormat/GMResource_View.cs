/*
 * Read-only access to a resource's name and to the model's resourceDirectory and resourceName;
 * edits go through GMResource_Controller.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	public class GMResource_View : ViewBase
	{
		private GMResource_Model			objectModel	{ get { return m_pObject as GMResource_Model; } }
		internal override Type 				ModelType   { get { return typeof(GMResource_Model); } }

		
		
		
		public Type					parentType		{ get { return typeof(ViewBase); } }
		public ViewBase				parent			{ get { return this; } }
		
		
		public	string		name	{ get { return objectModel.name;  } }

		public GMResource_View(GMResource_Model _model) : base(_model)
		{
		}
		/// <summary>
		/// With a model that is not a GMResource_Model, objectModel is null and every member below
		/// throws.
		/// </summary>
		public GMResource_View(ModelBase _model) : base(_model)
		{
		}
			

		public new GMResource_View Clone() {
			return (GMResource_View)base.Clone();
		}


		# region User Code
		public string resourceDirectory()
		{
			return objectModel.resourceDirectory();
		}

		public virtual string resourceName()
		{
			return objectModel.resourceName();
		}
		# endregion

	}
}
