/*
 * Supplies the data half of the partial AttributeTestClass_Model: constructors, lazy controller
 * and view access, and the lifecycle and configuration overrides. Constructors let
 * ParentTestClass_Model run first and then stamp this class's name. The controller and view
 * getters build their objects only when first read, through CreateController and CreateView, which
 * pass the concrete types to CreateAccess. The copy, overwrite, reference-cleanup and
 * configuration-stack overrides forward to the base unchanged. The two sub-model hooks do nothing,
 * since this class has no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	[KnownType("SerializationTypes")]
	public partial class AttributeTestClass_Model : ParentTestClass_Model
	{
		/// <summary>
		/// Version stamped by the normal constructors but not by the clone constructor.
		/// </summary>
		internal static MVCVersion LatestMVCVersion
		{
			get
			{
				// Parsed again on every read; no cached instance is kept.
				return MVCVersion.Parse("1.0");
			}
		}
		public AttributeTestClass_Controller controller
		{
			get
			{
				// Created only on the first read and cached in m_controller afterwards; the as
				// cast returns null if CreateAccess built another type.
				if (m_controller == null)
				{
					CreateController();
				}
				return m_controller as AttributeTestClass_Controller;
			}
		}
		public AttributeTestClass_View view
		{
			get
			{
				// Same lazy pattern as controller, cached in m_view.
				if (m_view == null)
				{
					CreateView();
				}
				return m_view as AttributeTestClass_View;
			}
		}
		public System.Type parentType
		{
			get
			{
				return typeof(ParentTestClass_Model);
			}
		}
		public ParentTestClass_Model parent
		{
			get
			{
				// Returns this, so it is never null and is the same object.
				return this;
			}
		}
		/// <summary>
		/// _multiply goes straight to the parent model; this class adds no state.
		/// </summary>
		public AttributeTestClass_Model(int _multiply) : base(_multiply)
		{
			// Base constructors run first, so these assignments override any name or version the
			// parent set.
			m_modelName = "AttributeTestClass";
			m_mvcversion = LatestMVCVersion;
		}
		public AttributeTestClass_Model(Guid _id, ModelManager _pModelManager, int _multiply) : base(_id, _pModelManager, _multiply)
		{
			m_modelName = "AttributeTestClass";
			m_mvcversion = LatestMVCVersion;
		}
		/// <summary>
		/// The cast picks the parent clone constructor over the multiply overload.
		/// </summary>
		public AttributeTestClass_Model(Guid _id, ModelManager _pModelManager, AttributeTestClass_Model _cloneModel) : base(_id, _pModelManager, (ParentTestClass_Model)_cloneModel)
		{
			// The name is reassigned after the base clone so the copy reports this class's name,
			// not the parent's.
			m_modelName = "AttributeTestClass";
		}
		/// <summary>
		/// Nothing extra to copy; base does all the work.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
		}
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
		}
		public override List<ModelBase> AllSubMVCModels()
		{
			return base.AllSubMVCModels();
		}
		protected override void CreateController()
		{
			// The controller getter's cast depends on CreateAccess building exactly this type.
			m_controller = CreateAccess(typeof(AttributeTestClass_Controller));
		}
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(AttributeTestClass_View));
		}
		internal override void DeleteMVCObjectReferences()
		{
			base.DeleteMVCObjectReferences();
		}
		internal override void DestroyMVCObjectReferences()
		{
			base.DestroyMVCObjectReferences();
		}
		internal override void DisposeMVCObjectReferences()
		{
			base.DisposeMVCObjectReferences();
		}
		/// <summary>
		/// Forwarded unchanged: the parent's collections are the only ones to push.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}
		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}
		/// <summary>
		/// Empty: no sub-models to forward configuration calls to.
		/// </summary>
		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
		{
		}
		/// <summary>
		/// Empty because there are no sub-models whose deltas would be added.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}
		public new AttributeTestClass_Model Clone()
		{
			return base.Clone() as AttributeTestClass_Model;
		}
	}
}
