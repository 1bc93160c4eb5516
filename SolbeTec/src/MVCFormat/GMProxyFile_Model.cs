using System;
using System.Collections.Generic;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using System.Drawing.Imaging;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Only the members marked DataMember, proxyName and TargetMask, are serialized by the data
	/// contract.
	/// </summary>
	[DataContract]
	public class GMProxyFile_Model : ModelBase
	{
		#region Constructors

		public GMProxyFile_Model
			( ) : base( )
		{
			// Both the parameterless and the id constructors stamp the latest version.
			m_modelName = "GMProxyFile";
			m_mvcversion = LatestMVCVersion;
		}

		public GMProxyFile_Model
			( Guid _id, ModelManager _pModelManager ) : base( _id, _pModelManager )
		{
			m_modelName = "GMProxyFile";
			m_mvcversion = LatestMVCVersion;
		}

		public GMProxyFile_Model
			( Guid _id, ModelManager _pModelManager, GMProxyFile_Model _cloneModel )
                : base(_id, _pModelManager, _cloneModel)
		{
			// No version is set here, so a clone keeps whatever the base constructor takes from
			// the source.
			m_modelName = "GMProxyFile";
		}
		#endregion //Constructors

		/// <summary>
		/// This function copies all the values of the passed model.
		/// </summary>
		/// <param name="_copyModel">The model to copy values from.</param>
        /// <param name="_sendEvents">Are the copied properties sent as events, defaults to true.</param>
		public override void Copy( ModelBase _copyModel, bool _sendEvents = true )
		{
			// Copy all the values from the source model to this one.
			base.Copy( _copyModel, _sendEvents );

			// A source of another type leaves the proxy fields untouched, and only the base values
			// are copied.
			GMProxyFile_Model _sourceModel = _copyModel as GMProxyFile_Model;

			if ( _sourceModel != null )
			{

				// Compare and copy VALUE PROPERTIES only
				if ( m_proxyName != _sourceModel.m_proxyName )
				{
					// Writes the backing field directly, bypassing the lock and deleted checks and
					// the config handling of the property setter.
					m_proxyName = _sourceModel.m_proxyName;
					// With events off the value still changes, but listeners are not told.
					if (_sendEvents)
						Throw_OnChange( "proxyName" );
				}

				// A change event fires only on an actual difference, so copying an equal model
				// raises no events.
				if ( m_TargetMask != _sourceModel.m_TargetMask )
				{
					m_TargetMask = _sourceModel.m_TargetMask;
					if (_sendEvents)
						Throw_OnChange( "TargetMask" );
				}
			}
		}
		
		/// <summary>
		/// This function copies all the values of the passed model into the current model.
		/// </summary>
		/// <param name="_copyModel">The model to copy values from.</param>
		/// <param name="_changeList">This list is filled with the property name that have change, allowing the overwrite to force a refresh in the IDE.</param>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			// Copy all the values from the source model to this one.
			base.OverwriteWithModel(_copyModel, _changeList);

			GMProxyFile_Model _sourceModel = _copyModel as GMProxyFile_Model;

			if (_sourceModel != null)
			{

				// Compare and copy VALUE PROPERTIES only
				if ( m_proxyName != _sourceModel.m_proxyName )
				{
					m_proxyName = _sourceModel.m_proxyName;
                    // Records the change instead of raising it, so the caller can refresh the IDE
                    // in a batch afterwards.
                    _changeList.Add(new ModelPropertyChange(this, "proxyName" ));
				}

				if ( m_TargetMask != _sourceModel.m_TargetMask )
				{
					m_TargetMask = _sourceModel.m_TargetMask;
                    _changeList.Add(new ModelPropertyChange(this, "TargetMask" ));
				}
			}
		}
		/// <summary>
		/// This function returns all Model objects contained by this model.
		/// </summary>
		/// <returns>A list of all objects inherited from ModelBase contained by this model.</returns>
		public override List<ModelBase> AllSubMVCModels()
		{
			// Add the base child objects
			List<ModelBase> _allChildObjects = base.AllSubMVCModels();



			// Return the child objects list.
			return _allChildObjects;
		}

		protected override void CreateController()
		{
			m_controller = CreateAccess( typeof( GMProxyFile_Controller ) );
		}

		protected override void CreateView()
		{
			m_view = CreateAccess( typeof( GMProxyFile_View ) );
		}

		internal override void DeleteMVCObjectReferences()
		{
		}

		internal override void DestroyMVCObjectReferences()
		{
		}

		internal override void DisposeMVCObjectReferences()
		{
		}

		internal override void PushConfig_Collections( string _configName )
		{
			base.PushConfig_Collections( _configName );
		}
		internal override void PopConfig_Collections( )
		{
			base.PopConfig_Collections( );
		}

		protected override void MVCConfigsFunction( System.Reflection.MethodBase _method, Object[] _params )
		{
		}

		protected override void AddSubMVCDeltas( Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas )
		{
		}
        public new GMProxyFile_Model Clone() { return(GMProxyFile_Model)base.Clone(); }

		private string m_proxyName = "";

		private long m_TargetMask;


        [DataMember]
		public string proxyName
		{
			// The getter reads through the config layer with the field as fallback, so the active
			// config can override the stored name.
			get { return (string)GetConfigProperty("proxyName", m_proxyName); }
			set
			{
				// Locked or deleted models ignore writes, and writing an equal value neither
				// stores it nor raises an event.
				if ( !m_locked && !m_deleted &&!ComparePropertyValue(value, proxyName ) )
				{
                    // The config layer decides whether the value lands in the field or in a config
                    // override.
                    this.SetConfigProperty<string>("proxyName", value, ref m_proxyName);
					Throw_OnChange("proxyName");
				}
			}
		}
		[DataMember]
		public Int64 TargetMask
		{
			// The cast assumes the config layer returns a boxed Int64; any other stored type
			// throws.
			get { return (Int64)GetConfigProperty("TargetMask", m_TargetMask ); }
			set
			{
				// Compares against the property, which is the config-resolved value, not the raw
				// field.
				if ( !m_locked && !m_deleted &&!ComparePropertyValue(value, TargetMask ) )
				{
                    this.SetConfigProperty<Int64>("TargetMask", value, ref m_TargetMask);
					Throw_OnChange("TargetMask");
				}
			}
		}



		//contants
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } } 

		//Configs and Properties

		public GMProxyFile_Controller controller
		{
			get
			{
				// The controller is created lazily on first access and then reused.
				if(m_controller == null)
					CreateController();

				return m_controller as GMProxyFile_Controller;
			}
		}
		public GMProxyFile_View view
		{
			get
			{
				// The view is created lazily in the same way as the controller.
				if(m_view == null)
					CreateView();

				return m_view as GMProxyFile_View;
			}
		}
		public Type parentType{ get{ return typeof( ModelBase ); } }
		/// <summary>
		/// Returns this instance, typed as ModelBase.
		/// </summary>
		public ModelBase parent{ get{ return this; } }
	}
}
