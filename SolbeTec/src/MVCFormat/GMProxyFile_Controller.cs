/*
 * Exposes a GMProxyFile_Model's proxy name and target mask to the inspector. Each getter reads the
 * model, and each setter writes only while the model is unlocked, with no validation at this
 * level.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Core;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMProxyFile", null, 254, IsLocalised = false)]
	public class GMProxyFile_Controller : ControllerBase
	{
		private GMProxyFile_Model		objectModel { get { return m_pObject as GMProxyFile_Model; } }
		internal override Type			ModelType { get { return typeof(GMProxyFile_Model); } }
		/// <summary>
		/// Casts with as, so this is null when the model's view is of another type.
		/// </summary>
		public new GMProxyFile_View		view { get { return (m_pObject.view as GMProxyFile_View); } }

		public Type						parentType			{ get { return typeof(ControllerBase); } }
		public ControllerBase			parent				{ get { return this; } }

	#region [Inspectable Properties]
	// Inspectable properties that map to the model, but that are never saved, with special setters used to modify the model in memory

		[Inspectable("proxyName", "Inspector_Tooltip_proxyName", 283, IsLocalised = false)]
		public string proxyName { get { return objectModel.proxyName; } set { if (!objectModel.locked) { objectModel.proxyName = value; } } }


		/// <summary>
		/// Passed through as a long with no range or bit check here.
		/// </summary>
		[Inspectable("TargetMask", "Inspector_Tooltip_TargetMask", 293, IsLocalised = false)]
		public long TargetMask { get { return objectModel.TargetMask; } set { if (!objectModel.locked) { objectModel.TargetMask = value; } } }

	#endregion

		public GMProxyFile_Controller(GMProxyFile_Model _model) : base(_model) 
		{ 
		}

		/// <summary>
		/// Casts with as, so this returns null if the base clone is not a GMProxyFile_Controller.
		/// </summary>
		public new GMProxyFile_Controller Clone()
		{
			return base.Clone() as GMProxyFile_Controller;
		}
	}
}
