using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Base of the game-options models (one per platform). Every option can differ per
	/// configuration, and each option property carries a Prefs attribute that places it on the
	/// options pages.
	/// </summary>
	[DataContract]
	public class GMOptionsBase_Model : GMResource_Model
	{
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Gives the name of the property an expression such as () => option_x reads.
		/// </summary>
		protected static class MemberInfoGetting
		{
			public static string GetPropertyName<T>(Expression<Func<T>> _expression)
			{
				return ((MemberExpression)_expression.Body).Member.Name;
			}
		}

		public new GMOptionsBase_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMOptionsBase_Controller; } }
		public new GMOptionsBase_View view { get { if (m_view == null) { CreateView(); } return m_view as GMOptionsBase_View; } }

		public new Type parentType { get { return typeof(GMResource_Model); } }
		public new GMResource_Model parent { get { return this; } }

		public GMOptionsBase_Model() : base()
		{
			m_modelName = "GMOptionsBase";
			m_mvcversion = LatestMVCVersion;
		}

		public GMOptionsBase_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMOptionsBase";
			m_mvcversion = LatestMVCVersion;
		}

		public GMOptionsBase_Model(Guid _id, ModelManager _pModelManager, GMOptionsBase_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMOptionsBase";
		}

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
			m_controller = CreateAccess(typeof(GMOptionsBase_Controller));
		}

		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMOptionsBase_View));
		}

		internal override void DeleteMVCObjectReferences() { base.DeleteMVCObjectReferences(); }
		internal override void DestroyMVCObjectReferences() { base.DestroyMVCObjectReferences(); }
		internal override void DisposeMVCObjectReferences() { base.DisposeMVCObjectReferences(); }
		internal override void PushConfig_Collections(string _configName) { base.PushConfig_Collections(_configName); }
		internal override void PopConfig_Collections() { base.PopConfig_Collections(); }
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params) { }
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas) { }

		public new GMOptionsBase_Model Clone()
		{
			return (GMOptionsBase_Model)base.Clone();
		}

		/// <summary>
		/// Game options are held per configuration, every one of them.
		/// </summary>
		internal override bool SupportsConfigs()
		{
			return true;
		}

		protected override bool IsPropConfigurable(string _name)
		{
			return true;
		}

		/// <summary>
		/// One Preference per option property of the controller that carries a Prefs attribute,
		/// with its current value and the accessors the options page edits it through (as
		/// GMOptionsAdapter does for its own properties).
		/// </summary>
		public List<Preference> GetPreferenceList()
		{
			List<Preference> preferenceList = new List<Preference>();
			object access = controller;
			foreach (PropertyInfo prop in access.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
			{
				Prefs pref = prop.GetCustomAttribute<Prefs>();
				if (pref != null)
				{
					pref.ReturnType = prop.PropertyType;
					pref.GetMethod = prop.GetMethod;
					pref.SetMethod = prop.SetMethod;
					preferenceList.Add(new Preference(pref.full_name, "", prop.GetValue(access), ePrefZone.IDE, pref));
				}
			}
			return preferenceList;
		}
	}
}
