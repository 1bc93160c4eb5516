/*
 * Holds the editable description of an extension function: names, help text, a hidden flag,
 * integer codes for kind and return type, an argument count and a list of argument type codes.
 * Scalar setters do nothing while the model is locked or deleted, or when the value is unchanged.
 * Otherwise they store through SetConfigProperty and raise a change by name. The args list has no
 * equality check and is handled separately. Copy and OverwriteWithModel give args a fresh list,
 * and config push and pop restore or record its list changes through the named ConfigDelta.
 * GetArgsString turns either the help text or the args codes into a bracketed signature.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region Model

	/// <summary>
	/// Data of a GMExtensionFunction: the values its controller (GMExtensionFunction_Controller) edits and its view
	/// (GMExtensionFunction_View) shows.
	/// </summary>
	[DataContract]
	public class GMExtensionFunction_Model : ModelBase
	{
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		private String m_externalName;
		private Int32 m_kind;
		private String m_name;
		private String m_help;
		private Boolean m_hidden;
		private Int32 m_returnType;
		private Int32 m_argCount;
		/// <summary>
		/// Starts as an empty list, so a new model's args is not null. Copy and OverwriteWithModel
		/// can still set it to null when the source list is null.
		/// </summary>
		private List<Int32> m_args = new List<Int32>();

		/// <summary>
		/// Created on first read through CreateController and cast with "as". The property returns
		/// null if the stored object has another type; the view property works the same way.
		/// </summary>
		public new GMExtensionFunction_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMExtensionFunction_Controller; } }
		public new GMExtensionFunction_View view { get { if (m_view == null) { CreateView(); } return m_view as GMExtensionFunction_View; } }

		public Type parentType { get { return typeof(ModelBase); } }
		public ModelBase parent { get { return this; } }

		#region Construction
		public GMExtensionFunction_Model() : base()
		{
			m_modelName = "GMExtensionFunction";
			m_mvcversion = LatestMVCVersion;
		}

		public GMExtensionFunction_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMExtensionFunction";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Sets only the model name. Unlike the other two constructors, it does not assign
		/// m_mvcversion.
		/// </summary>
		public GMExtensionFunction_Model(Guid _id, ModelManager _pModelManager, GMExtensionFunction_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMExtensionFunction";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public String externalName
		{
			get { return (String)GetConfigProperty("externalName", m_externalName); }
			// Compares against the getter's value, so the value seen through GetConfigProperty
			// decides whether the write and notification happen. The other scalar setters use the
			// same guard.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, externalName)) { SetConfigProperty("externalName", value, ref m_externalName); Throw_OnChange("externalName"); } }
		}

		[DataMember]
		public Int32 kind
		{
			get { return (Int32)GetConfigProperty("kind", m_kind); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, kind)) { SetConfigProperty("kind", value, ref m_kind); Throw_OnChange("kind"); } }
		}

		[DataMember]
		public String name
		{
			get { return (String)GetConfigProperty("name", m_name); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, name)) { SetConfigProperty("name", value, ref m_name); Throw_OnChange("name"); } }
		}

		[DataMember]
		public String help
		{
			get { return (String)GetConfigProperty("help", m_help); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, help)) { SetConfigProperty("help", value, ref m_help); Throw_OnChange("help"); } }
		}

		[DataMember]
		public Boolean hidden
		{
			get { return (Boolean)GetConfigProperty("hidden", m_hidden); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hidden)) { SetConfigProperty("hidden", value, ref m_hidden); Throw_OnChange("hidden"); } }
		}

		[DataMember]
		public Int32 returnType
		{
			get { return (Int32)GetConfigProperty("returnType", m_returnType); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, returnType)) { SetConfigProperty("returnType", value, ref m_returnType); Throw_OnChange("returnType"); } }
		}

		[DataMember]
		public Int32 argCount
		{
			get { return (Int32)GetConfigProperty("argCount", m_argCount); }
			// Stored on its own; nothing here keeps argCount equal to args.Count.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, argCount)) { SetConfigProperty("argCount", value, ref m_argCount); Throw_OnChange("argCount"); } }
		}

		[DataMember]
		public List<Int32> args
		{
			get { return (List<Int32>)GetConfigProperty("args", m_args); }
			// Has no value comparison. Every assignment made while the model is unlocked and not
			// deleted is stored and announced, even one that passes the same list.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("args", value, ref m_args); Throw_OnChange("args"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// The base copy runs first, and only that base part is copied when _copyModel is not a
		/// GMExtensionFunction_Model. Scalar fields are written only when they differ, and are
		/// announced only if _sendEvents is true. Fields are assigned directly, bypassing the
		/// setters' locked and deleted checks.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMExtensionFunction_Model copyModel = _copyModel as GMExtensionFunction_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_externalName, copyModel.m_externalName)) { m_externalName = copyModel.m_externalName; if (_sendEvents) { Throw_OnChange("externalName"); } }
				if (!ComparePropertyValue(m_kind, copyModel.m_kind)) { m_kind = copyModel.m_kind; if (_sendEvents) { Throw_OnChange("kind"); } }
				if (!ComparePropertyValue(m_name, copyModel.m_name)) { m_name = copyModel.m_name; if (_sendEvents) { Throw_OnChange("name"); } }
				if (!ComparePropertyValue(m_help, copyModel.m_help)) { m_help = copyModel.m_help; if (_sendEvents) { Throw_OnChange("help"); } }
				if (!ComparePropertyValue(m_hidden, copyModel.m_hidden)) { m_hidden = copyModel.m_hidden; if (_sendEvents) { Throw_OnChange("hidden"); } }
				if (!ComparePropertyValue(m_returnType, copyModel.m_returnType)) { m_returnType = copyModel.m_returnType; if (_sendEvents) { Throw_OnChange("returnType"); } }
				if (!ComparePropertyValue(m_argCount, copyModel.m_argCount)) { m_argCount = copyModel.m_argCount; if (_sendEvents) { Throw_OnChange("argCount"); } }
				// args is never compared. It is always replaced, with a new list holding the
				// source's items or with null, and its change is announced whenever events are on.
				// Building a new list means later edits to one model's list do not show up in the
				// other.
				m_args = copyModel.m_args != null ? new List<Int32>(copyModel.m_args) : null; if (_sendEvents) { Throw_OnChange("args"); }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMExtensionFunction_Model copyModel = _copyModel as GMExtensionFunction_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_externalName, copyModel.m_externalName)) { m_externalName = copyModel.m_externalName; _changeList.Add(new ModelPropertyChange(this, "externalName")); }
				if (!ComparePropertyValue(m_kind, copyModel.m_kind)) { m_kind = copyModel.m_kind; _changeList.Add(new ModelPropertyChange(this, "kind")); }
				if (!ComparePropertyValue(m_name, copyModel.m_name)) { m_name = copyModel.m_name; _changeList.Add(new ModelPropertyChange(this, "name")); }
				if (!ComparePropertyValue(m_help, copyModel.m_help)) { m_help = copyModel.m_help; _changeList.Add(new ModelPropertyChange(this, "help")); }
				if (!ComparePropertyValue(m_hidden, copyModel.m_hidden)) { m_hidden = copyModel.m_hidden; _changeList.Add(new ModelPropertyChange(this, "hidden")); }
				if (!ComparePropertyValue(m_returnType, copyModel.m_returnType)) { m_returnType = copyModel.m_returnType; _changeList.Add(new ModelPropertyChange(this, "returnType")); }
				if (!ComparePropertyValue(m_argCount, copyModel.m_argCount)) { m_argCount = copyModel.m_argCount; _changeList.Add(new ModelPropertyChange(this, "argCount")); }
				// As in Copy, args is always replaced and always recorded in _changeList, even
				// when its contents match.
				m_args = copyModel.m_args != null ? new List<Int32>(copyModel.m_args) : null; _changeList.Add(new ModelPropertyChange(this, "args"));
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMExtensionFunction_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMExtensionFunction_View)); }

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
		/// If a delta is stored under _configName, its list changes for args are restored into
		/// m_args before the base call runs. If no such delta exists, args is left untouched.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_args, "args");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			// Uses Peek, so the top delta stays on ConfigStack for the base call. With an empty
			// stack the args step is skipped.
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				// Uses the key "args", the same key PushConfig_Collections restores from. Both
				// keys must match for recorded list changes to be found again.
				config.EnumerateListChanges(m_args, "args");
			}
			base.PopConfig_Collections();
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		public new GMExtensionFunction_Model Clone() { return (GMExtensionFunction_Model)base.Clone(); }
		#endregion MVC Functions

		#region User Code
		/// <summary>
		/// Builds a signature such as "(string, number)": from help text when there is any, or else
		/// from argument type codes where 1 means string and every other code means number (as
		/// GMExtensionFunctionAdapter does).
		/// </summary>
		public string GetArgsString()
		{
			// Each read of help and args goes through the property getters. The returned text is
			// therefore built from the values seen through GetConfigProperty, not from the raw
			// fields.
			string text = "(";
			if (string.IsNullOrEmpty(help))
			{
				if (args != null)
				{
					// With empty help, args [1, 0, 3] gives "(string, number, number)". A null or
					// empty args list gives "()".
					for (int i = 0; i < args.Count; i++)
					{
						text += (i > 0 ? ", " : "") + ((args[i] == 1) ? "string" : "number");
					}
				}
			}
			else
			{
				// Only the first '(' and the first ')' are used, so help "f(a, b) x" gives "(a,
				// b)". If the first ')' comes before the '(', or there is no ')', the result is
				// "()".
				int open = help.IndexOf('(');
				if (open > -1)
				{
					int close = help.IndexOf(')');
					if (close > open)
					{
						text += help.Substring(open + 1, close - open - 1);
					}
				}
				else
				{
					// Without a '(' the whole help text is used with spaces removed, so "real,
					// string" becomes "(real,string)".
					text += help.Replace(" ", string.Empty);
				}
			}
			return text + ")";
		}
		#endregion User Code
	}

	#endregion Model
}
