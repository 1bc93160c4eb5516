using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Read-only view of a proxy file: getters only, so callers gathering data from selected models
	/// cannot change it through here.
	/// </summary>
	public class GMProxyFile_View:ViewBase
	{
		private GMProxyFile_Model	objectModel { get { return m_pObject as GMProxyFile_Model; } }
		internal override Type		ModelType { get { return typeof(GMProxyFile_Model); } }

		public Type					parentType { get { return typeof(ViewBase); } }
		public ViewBase				parent { get { return this; } }

	#region [Accessors Properties]
	// These are used by the accessors, that gather/set the data out from the collection of selected models	
        public string         proxyName { get { return objectModel.proxyName; } }
        /// <summary>
        /// Returns the model's mask unchanged; a view holds no copy of its own.
        /// </summary>
        public long       TargetMask { get { return objectModel.TargetMask; } }
    #endregion

		public GMProxyFile_View(GMProxyFile_Model _model) : base(_model) 
		{ 
		}

		public new GMProxyFile_View Clone()
		{
			return base.Clone() as GMProxyFile_View;
		}
	}
}
