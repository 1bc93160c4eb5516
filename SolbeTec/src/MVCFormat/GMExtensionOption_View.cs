/*
 * Gives read-only access to every field of a GMExtensionOption_Model, passing each through the
 * model's getters so that config overrides and the value-to-default fallback apply. parameters is
 * returned as a new list, or null, so callers cannot change the model's list through the view.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	public class GMExtensionOption_View:ViewBase
	{
		/// <summary>
		/// Null when the wrapped object is another type, in which case every accessor below throws.
		/// </summary>
		private GMExtensionOption_Model	objectModel { get { return m_pObject as GMExtensionOption_Model; } }
		internal override Type			ModelType { get { return typeof(GMExtensionOption_Model); } }

		public Type						parentType { get { return typeof(ViewBase); } }
		public ViewBase					parent { get { return this; } }

	#region [Accessors Properties]
	// These are used by the accessors, that gather/set the data out from the collection of selected models	
		public Guid          extensionId { get { return objectModel.extensionId; } }
		public string        name { get { return objectModel.name; } }
		public string        displayName { get { return objectModel.displayName; } }
		public string        description { get { return objectModel.description; } }
		public string        type { get { return objectModel.type; } }
		public string        default_value { get { return objectModel.default_value; } }
		/// <summary>
		/// A fresh copy on each read, so two reads return distinct list instances.
		/// </summary>
		public List<string>  parameters { get { return (objectModel.parameters == null) ? null : new List<string>(objectModel.parameters); } }
		public string        output_dir { get { return objectModel.output_dir; } }
		public long       copyToTargets { get { return objectModel.copyToTargets; } }
        /// <summary>
        /// Returns default_value while the model stores no value of its own.
        /// </summary>
        public string        value { get { return objectModel.value; } }
    #endregion

		public GMExtensionOption_View(GMExtensionOption_Model _model) : base(_model) 
		{ 
		}

		public new GMExtensionOption_View Clone()
		{
			return base.Clone() as GMExtensionOption_View;
		}
	}
}
