/*
 * Gives read-only access to a GMExtensionConstant_Model's name, value and hidden flag, passing
 * each straight to the model's getters so that config overrides apply.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	public class GMExtensionConstant_View:ViewBase
	{
		/// <summary>
		/// Null when the wrapped object is another type, in which case the accessors below throw.
		/// </summary>
		private GMExtensionConstant_Model	objectModel { get { return m_pObject as GMExtensionConstant_Model; } }
		internal override Type			ModelType { get { return typeof(GMExtensionConstant_Model); } }

		public Type						parentType { get { return typeof(ViewBase); } }
		public ViewBase					parent { get { return this; } }

	#region [Accessors Properties]
	// These are used by the accessors, that gather/set the data out from the collection of selected models	
		public string        constantName { get { return objectModel.constantName; } }
		public string        value { get { return objectModel.value; } }
		public bool          hidden { get { return objectModel.hidden; } }
    #endregion

		public GMExtensionConstant_View(GMExtensionConstant_Model _model) : base(_model) 
		{ 
		}

		public new GMExtensionConstant_View Clone()
		{
			return base.Clone() as GMExtensionConstant_View;
		}
	}
}
