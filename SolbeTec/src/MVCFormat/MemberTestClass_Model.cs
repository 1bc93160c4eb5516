/*
 * Serializable model holding an enum, two integers and one integer root exposed as two derived
 * properties, z2 (its square) and halfZ (its half). The enum and integers read through
 * GetConfigProperty and write through SetConfigProperty with their backing fields, while z2 and
 * halfZ read and write the root field directly. Each setter does nothing when the model is locked,
 * deleted or given an equal value, and otherwise raises a change notice. Copy and
 * OverwriteWithModel move raw field values from another model of this type, one raising notices
 * and the other recording them in a change list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class MemberTestClass_Model : GMResource_Model
	{
		/// <summary>
		/// Field defaults are eTest1, x 100, y 200 and a root of 0, so z2 and halfZ both start at
		/// 0.
		/// </summary>
		private eTestEnum m_myenum = eTestEnum.eTest1;
		private int m_x = 100;
		private int m_y = 200;
		private int m_rootZ = 0;

		internal static MVCVersion LatestMVCVersion
		{
			get
			{
				// Parsed afresh on each access; both non-clone constructors stamp this value on
				// new models.
				return MVCVersion.Parse("1.0");
			}
		}
		public MemberTestClass_Controller controller
		{
			get
			{
				// The controller is created on first access and cached in m_controller, so later
				// calls return the same object; view below works the same way.
				if (m_controller == null)
				{
					CreateController();
				}
				return m_controller as MemberTestClass_Controller;
			}
		}
		public MemberTestClass_View view
		{
			get
			{
				if (m_view == null)
				{
					CreateView();
				}
				return m_view as MemberTestClass_View;
			}
		}
		public System.Type parentType
		{
			get
			{
				return typeof(GMResource_Model);
			}
		}
		public GMResource_Model parent
		{
			get
			{
				return this;
			}
		}
		[DataMember]
		public eTestEnum myenum
		{
			get
			{
				return (eTestEnum)GetConfigProperty("myenum", m_myenum);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, myenum))
				{
					this.SetConfigProperty<eTestEnum>("myenum", value, ref m_myenum);
					Throw_OnChange("myenum");
				}
			}
		}
		[DataMember]
		public int x
		{
			get
			{
				return (int)GetConfigProperty("x", m_x);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, x))
				{
					this.SetConfigProperty<int>("x", value, ref m_x);
					Throw_OnChange("x");
				}
			}
		}
		[DataMember]
		public int y
		{
			get
			{
				return (int)GetConfigProperty("y", m_y);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, y))
				{
					this.SetConfigProperty<int>("y", value, ref m_y);
					Throw_OnChange("y");
				}
			}
		}
		[DataMember]
		public int z2
		{
			get
			{
				// The root is the only stored state for z2 and halfZ; both are computed from it on
				// every read.
				return m_rootZ * m_rootZ;
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, z2))
				{
					// Truncating square root: setting z2 to 10 from a root of 0 stores 3, after
					// which z2 reads 9 and halfZ reads 1.5.
					m_rootZ = (int)Math.Sqrt(value);
					// halfZ shares the root, so it is announced with z2.
					Throw_OnChange("z2");
					Throw_OnChange("halfZ");
				}
			}
		}
		[DataMember]
		public float halfZ
		{
			get
			{
				return m_rootZ * 0.5f;
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, halfZ))
				{
					// Doubled and truncated: setting halfZ to 1.3 stores (int)2.6 = 2, so halfZ
					// then reads 1 and z2 reads 4.
					m_rootZ = (int)(value * 2f);
					Throw_OnChange("z2");
					Throw_OnChange("halfZ");
				}
			}
		}
		public MemberTestClass_Model()
		{
			m_modelName = "MemberTestClass";
			m_mvcversion = LatestMVCVersion;
		}
		public MemberTestClass_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "MemberTestClass";
			m_mvcversion = LatestMVCVersion;
		}
		public MemberTestClass_Model(Guid _id, ModelManager _pModelManager, MemberTestClass_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			// Unlike the other constructors, this one leaves m_mvcversion to the base constructor
			// that receives the clone source.
			m_modelName = "MemberTestClass";
		}
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base state is copied first, so a source of another type still has its base state
			// copied before the early return.
			base.Copy(_copyModel, _sendEvents);
			MemberTestClass_Model _source = _copyModel as MemberTestClass_Model;
			if (_source == null)
			{
				return;
			}
			// Raw fields are compared, not values from GetConfigProperty, and a notice is raised
			// only for a field that actually changed.
			if (m_myenum != _source.m_myenum)
			{
				m_myenum = _source.m_myenum;
				if (_sendEvents)
				{
					Throw_OnChange("myenum");
				}
			}
			if (m_x != _source.m_x)
			{
				m_x = _source.m_x;
				if (_sendEvents)
				{
					Throw_OnChange("x");
				}
			}
			if (m_y != _source.m_y)
			{
				m_y = _source.m_y;
				if (_sendEvents)
				{
					Throw_OnChange("y");
				}
			}
			// One root change alters both derived properties, so both are announced.
			if (m_rootZ != _source.m_rootZ)
			{
				m_rootZ = _source.m_rootZ;
				if (_sendEvents)
				{
					Throw_OnChange("z2");
					Throw_OnChange("halfZ");
				}
			}
		}
		/// <summary>
		/// Same field-by-field transfer as Copy, but changes are appended to _changeList instead of
		/// raising notices; a root change adds two entries, z2 then halfZ.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			MemberTestClass_Model _source = _copyModel as MemberTestClass_Model;
			if (_source == null)
			{
				return;
			}
			if (m_myenum != _source.m_myenum)
			{
				m_myenum = _source.m_myenum;
				_changeList.Add(new ModelPropertyChange(this, "myenum"));
			}
			if (m_x != _source.m_x)
			{
				m_x = _source.m_x;
				_changeList.Add(new ModelPropertyChange(this, "x"));
			}
			if (m_y != _source.m_y)
			{
				m_y = _source.m_y;
				_changeList.Add(new ModelPropertyChange(this, "y"));
			}
			if (m_rootZ != _source.m_rootZ)
			{
				m_rootZ = _source.m_rootZ;
				_changeList.Add(new ModelPropertyChange(this, "z2"));
				_changeList.Add(new ModelPropertyChange(this, "halfZ"));
			}
		}
		public override List<ModelBase> AllSubMVCModels()
		{
			return base.AllSubMVCModels();
		}
		/// <summary>
		/// Called by the controller getter only when no controller exists yet.
		/// </summary>
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(MemberTestClass_Controller));
		}
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(MemberTestClass_View));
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
		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}
		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}
		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
		{
		}
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}
		public new MemberTestClass_Model Clone()
		{
			return base.Clone() as MemberTestClass_Model;
		}
		internal override bool SupportsConfigs()
		{
			return true;
		}
		/// <summary>
		/// Every property name counts as configurable, and SupportsConfigs above also returns true
		/// unconditionally.
		/// </summary>
		protected override bool IsPropConfigurable(string _name)
		{
			return true;
		}
	}
}
