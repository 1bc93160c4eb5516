/*
 * Holds one set of platform build options as a model object: a package id, a passcode, comms
 * values, text fields, image paths, input and display flags, a scale and a texture page size. Each
 * option lives in a private m_ field with a default value. It is read and written through a public
 * property that routes the value through GetConfigProperty and SetConfigProperty and raises
 * Throw_OnChange when a setter stores a new value. Copy and OverwriteWithModel both call the base
 * class first. They then copy every field from a model of the same type, differing only in how
 * they report each change. Controller and view objects are created lazily on first access.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
  
namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// The DataContract serializer reads and writes only the members marked DataMember, which here
    /// are the public option properties and not the m_ fields. Serialized values therefore pass
    /// through the config-aware getters on write and through the guarded setters on read. The
    /// controller, view, parentType and parent properties carry no DataMember and are never
    /// serialized. Adding an option needs four edits kept in step: a field, a property, a block in
    /// Copy and a block in OverwriteWithModel, all using the same option_psvita_ name string.
    /// </summary>
    [DataContract]
    public class GMPSVitaOptions_Model : GMOptionsBase_Model
    {
        /// <summary>
        /// The version starts as a freshly constructed BuildVersion, so each new model owns its own
        /// instance rather than starting from null.
        /// </summary>
        private BuildVersion m_option_psvita_version = new BuildVersion();
        private string m_option_psvita_package_id = "IV0002-NPXS00020_00-GAMEMAKERGAME001";
        private string m_option_psvita_passcode = "<PSVITA_PASSCODE>";
        private string m_option_psvita_comms_id = "";
        private string m_option_psvita_comms_sig = "";
        private string m_option_psvita_comms_pass = "";
        private string m_option_psvita_company = "";
        private string m_option_psvita_product = "";
        private string m_option_psvita_copyright = "";
        private string m_option_psvita_description = "";
        /// <summary>
        /// Image paths keep the literal ${base_options_dir} token and backslash separators as text.
        /// Nothing in this class substitutes the token or checks that the file exists.
        /// </summary>
        private string m_option_psvita_splash_screen = "${base_options_dir}\\psvita\\sce_sys\\pic0.png";
        private string m_option_psvita_background = "${base_options_dir}\\psvita\\sce_sys\\livearea\\contents\\bg0.png";
        private string m_option_psvita_startup = "${base_options_dir}\\psvita\\sce_sys\\livearea\\contents\\startup.png";
        /// <summary>
        /// Boolean defaults: pixel interpolation is on, and the cursor, front touch and rear touch
        /// flags are off until changed.
        /// </summary>
        private bool m_option_psvita_interpolate_pixels = true;
        private bool m_option_psvita_display_cursor = false;
        private bool m_option_psvita_fronttouch = false;
        private bool m_option_psvita_reartouch = false;
        /// <summary>
        /// Plain integer with a default of 1. Neither the setter nor Copy checks its range, so zero
        /// or negative values are stored as given.
        /// </summary>
        private int m_option_psvita_scale = 1;
        /// <summary>
        /// The texture page size is stored as one string such as "2048x2048", not as two integers.
        /// This class never parses it, so any width or height split happens in the code that reads
        /// it.
        /// </summary>
        private string m_option_psvita_texture_page = "2048x2048";
        private string m_option_psvita_icon = "${base_options_dir}\\psvita\\sce_sys\\icon0.png";

        /// <summary>
        /// Parses "1.0" on every read instead of caching the result. The constructors stamp this
        /// onto m_mvcversion so a newly built model records the format version it was created with.
        /// </summary>
        internal static MVCVersion LatestMVCVersion
        {
            get
            {
                return MVCVersion.Parse("1.0");
            }
        }

        /// <summary>
        /// Parameterless constructor. It sets the model name used to identify this kind of model
        /// and marks the model with the latest MVC version after the base constructor has run.
        /// </summary>
        public GMPSVitaOptions_Model() : base()
        {
            m_modelName = "GMPSVitaOptions";
            m_mvcversion = LatestMVCVersion;
        }
		
        /// <summary>
        /// Constructor used when a ModelManager creates the model under a known id. It sets the
        /// same name and version as the parameterless constructor, so both ways of creating a model
        /// start identically.
        /// </summary>
        public GMPSVitaOptions_Model(System.Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
            m_modelName = "GMPSVitaOptions";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Clone constructor. Unlike the other two it does not assign m_mvcversion, so the version
        /// comes from whatever the base clone constructor sets and a clone is not forced up to
        /// LatestMVCVersion.
        /// </summary>
        public GMPSVitaOptions_Model(System.Guid _id, ModelManager _pModelManager, GMPSVitaOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
        {
            m_modelName = "GMPSVitaOptions";
        }

        /// <summary>
        /// Copies every option from another model into this one, comparing each field first.
        /// Example: if this scale is 1 and the other model's scale is 2, the field becomes 2 and
        /// "option_psvita_scale" is raised once. If both are 1, nothing is assigned and no event
        /// fires. With _sendEvents false the values are still copied but no events are raised.
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            // The base copy runs first, so base-class state is already updated before any
            // option-specific change event fires.
            base.Copy(_copyModel, _sendEvents);
            // When _copyModel is null or of another model type, the cast yields null and only the
            // base-class part is copied. The options here are left untouched.
            GMPSVitaOptions_Model otherModel = _copyModel as GMPSVitaOptions_Model;
            if (otherModel != null)
            {
                // Compares and assigns the raw m_ fields directly, not the properties. Config
                // lookups in the getters and the lock and deleted checks in the setters are
                // bypassed, so Copy works even on a locked model.
                if(m_option_psvita_version != otherModel.m_option_psvita_version)
                {
                    m_option_psvita_version = otherModel.m_option_psvita_version;
                    if (_sendEvents == true)
                    {
                        // Events are raised one per changed field, in the order the fields are
                        // declared, after each assignment. A handler for an earlier option can
                        // therefore still see later options holding their old values.
                        Throw_OnChange("option_psvita_version");
                    }
                }
                if(m_option_psvita_package_id != otherModel.m_option_psvita_package_id)
                {
                    m_option_psvita_package_id = otherModel.m_option_psvita_package_id;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_package_id");
                    }
                }
                if(m_option_psvita_passcode != otherModel.m_option_psvita_passcode)
                {
                    m_option_psvita_passcode = otherModel.m_option_psvita_passcode;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_passcode");
                    }
                }
                if(m_option_psvita_comms_id != otherModel.m_option_psvita_comms_id)
                {
                    m_option_psvita_comms_id = otherModel.m_option_psvita_comms_id;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_comms_id");
                    }
                }
                if(m_option_psvita_comms_sig != otherModel.m_option_psvita_comms_sig)
                {
                    m_option_psvita_comms_sig = otherModel.m_option_psvita_comms_sig;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_comms_sig");
                    }
                }
                if(m_option_psvita_comms_pass != otherModel.m_option_psvita_comms_pass)
                {
                    m_option_psvita_comms_pass = otherModel.m_option_psvita_comms_pass;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_comms_pass");
                    }
                }
                if(m_option_psvita_company != otherModel.m_option_psvita_company)
                {
                    m_option_psvita_company = otherModel.m_option_psvita_company;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_company");
                    }
                }
                if(m_option_psvita_product != otherModel.m_option_psvita_product)
                {
                    m_option_psvita_product = otherModel.m_option_psvita_product;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_product");
                    }
                }
                if(m_option_psvita_copyright != otherModel.m_option_psvita_copyright)
                {
                    m_option_psvita_copyright = otherModel.m_option_psvita_copyright;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_copyright");
                    }
                }
                if(m_option_psvita_description != otherModel.m_option_psvita_description)
                {
                    m_option_psvita_description = otherModel.m_option_psvita_description;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_description");
                    }
                }
                if(m_option_psvita_splash_screen != otherModel.m_option_psvita_splash_screen)
                {
                    m_option_psvita_splash_screen = otherModel.m_option_psvita_splash_screen;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_splash_screen");
                    }
                }
                if(m_option_psvita_background != otherModel.m_option_psvita_background)
                {
                    m_option_psvita_background = otherModel.m_option_psvita_background;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_background");
                    }
                }
                if(m_option_psvita_startup != otherModel.m_option_psvita_startup)
                {
                    m_option_psvita_startup = otherModel.m_option_psvita_startup;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_startup");
                    }
                }
                if(m_option_psvita_interpolate_pixels != otherModel.m_option_psvita_interpolate_pixels)
                {
                    m_option_psvita_interpolate_pixels = otherModel.m_option_psvita_interpolate_pixels;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_interpolate_pixels");
                    }
                }
                if(m_option_psvita_display_cursor != otherModel.m_option_psvita_display_cursor)
                {
                    m_option_psvita_display_cursor = otherModel.m_option_psvita_display_cursor;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_display_cursor");
                    }
                }
                if(m_option_psvita_fronttouch != otherModel.m_option_psvita_fronttouch)
                {
                    m_option_psvita_fronttouch = otherModel.m_option_psvita_fronttouch;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_fronttouch");
                    }
                }
                if(m_option_psvita_reartouch != otherModel.m_option_psvita_reartouch)
                {
                    m_option_psvita_reartouch = otherModel.m_option_psvita_reartouch;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_reartouch");
                    }
                }
                if(m_option_psvita_scale != otherModel.m_option_psvita_scale)
                {
                    m_option_psvita_scale = otherModel.m_option_psvita_scale;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_scale");
                    }
                }
                if(m_option_psvita_texture_page != otherModel.m_option_psvita_texture_page)
                {
                    m_option_psvita_texture_page = otherModel.m_option_psvita_texture_page;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_texture_page");
                    }
                }
                if(m_option_psvita_icon != otherModel.m_option_psvita_icon)
                {
                    m_option_psvita_icon = otherModel.m_option_psvita_icon;
                    if (_sendEvents == true)
                    {
                        Throw_OnChange("option_psvita_icon");
                    }
                }
            }
        }
        /// <summary>
        /// Same field-by-field copy as Copy, but changes are recorded instead of raised. Each
        /// differing field appends one ModelPropertyChange to _changeList in declaration order.
        /// Example: if only the company and scale differ, two entries are added, company first. The
        /// caller owns the list and decides when to act on it.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            // The base overwrite runs first and may add its own entries to _changeList ahead of
            // the option entries added below.
            base.OverwriteWithModel(_copyModel, _changeList);
            // As in Copy, a null or differently typed source leaves every option unchanged and
            // adds nothing beyond what the base call added.
            GMPSVitaOptions_Model otherModel = _copyModel as GMPSVitaOptions_Model;
            if (otherModel != null)
            {
                
                // Again compares raw fields rather than properties, so the list records only real
                // differences in stored values, regardless of lock state.
                if(m_option_psvita_version != otherModel.m_option_psvita_version)
                {
                    m_option_psvita_version = otherModel.m_option_psvita_version;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_version"));
                }
                
                if(m_option_psvita_package_id != otherModel.m_option_psvita_package_id)
                {
                    m_option_psvita_package_id = otherModel.m_option_psvita_package_id;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_package_id"));
                }
                
                if(m_option_psvita_passcode != otherModel.m_option_psvita_passcode)
                {
                    m_option_psvita_passcode = otherModel.m_option_psvita_passcode;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_passcode"));
                }
                
                if(m_option_psvita_comms_id != otherModel.m_option_psvita_comms_id)
                {
                    m_option_psvita_comms_id = otherModel.m_option_psvita_comms_id;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_comms_id"));
                }
                
                if(m_option_psvita_comms_sig != otherModel.m_option_psvita_comms_sig)
                {
                    m_option_psvita_comms_sig = otherModel.m_option_psvita_comms_sig;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_comms_sig"));
                }
                
                if(m_option_psvita_comms_pass != otherModel.m_option_psvita_comms_pass)
                {
                    m_option_psvita_comms_pass = otherModel.m_option_psvita_comms_pass;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_comms_pass"));
                }
                
                if(m_option_psvita_company != otherModel.m_option_psvita_company)
                {
                    m_option_psvita_company = otherModel.m_option_psvita_company;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_company"));
                }
                
                if(m_option_psvita_product != otherModel.m_option_psvita_product)
                {
                    m_option_psvita_product = otherModel.m_option_psvita_product;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_product"));
                }
                
                if(m_option_psvita_copyright != otherModel.m_option_psvita_copyright)
                {
                    m_option_psvita_copyright = otherModel.m_option_psvita_copyright;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_copyright"));
                }
                
                if(m_option_psvita_description != otherModel.m_option_psvita_description)
                {
                    m_option_psvita_description = otherModel.m_option_psvita_description;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_description"));
                }
                
                if(m_option_psvita_splash_screen != otherModel.m_option_psvita_splash_screen)
                {
                    m_option_psvita_splash_screen = otherModel.m_option_psvita_splash_screen;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_splash_screen"));
                }
                
                if(m_option_psvita_background != otherModel.m_option_psvita_background)
                {
                    m_option_psvita_background = otherModel.m_option_psvita_background;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_background"));
                }
                
                if(m_option_psvita_startup != otherModel.m_option_psvita_startup)
                {
                    m_option_psvita_startup = otherModel.m_option_psvita_startup;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_startup"));
                }
                
                if(m_option_psvita_interpolate_pixels != otherModel.m_option_psvita_interpolate_pixels)
                {
                    m_option_psvita_interpolate_pixels = otherModel.m_option_psvita_interpolate_pixels;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_interpolate_pixels"));
                }
                
                if(m_option_psvita_display_cursor != otherModel.m_option_psvita_display_cursor)
                {
                    m_option_psvita_display_cursor = otherModel.m_option_psvita_display_cursor;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_display_cursor"));
                }
                
                if(m_option_psvita_fronttouch != otherModel.m_option_psvita_fronttouch)
                {
                    m_option_psvita_fronttouch = otherModel.m_option_psvita_fronttouch;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_fronttouch"));
                }
                
                if(m_option_psvita_reartouch != otherModel.m_option_psvita_reartouch)
                {
                    m_option_psvita_reartouch = otherModel.m_option_psvita_reartouch;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_reartouch"));
                }
                
                if(m_option_psvita_scale != otherModel.m_option_psvita_scale)
                {
                    m_option_psvita_scale = otherModel.m_option_psvita_scale;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_scale"));
                }
                
                if(m_option_psvita_texture_page != otherModel.m_option_psvita_texture_page)
                {
                    m_option_psvita_texture_page = otherModel.m_option_psvita_texture_page;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_texture_page"));
                }
                
                if(m_option_psvita_icon != otherModel.m_option_psvita_icon)
                {
                    m_option_psvita_icon = otherModel.m_option_psvita_icon;
                    _changeList.Add(new ModelPropertyChange(this, "option_psvita_icon"));
                }
            }
        }
        /// <summary>
        /// Returns exactly the base list. This model contributes no sub-models of its own.
        /// </summary>
        public override List<ModelBase> AllSubMVCModels()
        {
            return base.AllSubMVCModels();
        }
        
        /// <summary>
        /// Builds the controller through CreateAccess with the concrete controller type. The
        /// controller getter calls this only while m_controller is null.
        /// </summary>
        protected override void CreateController()
        {
            // The as cast leaves m_controller null if CreateAccess returns an object of another
            // type. The controller getter would then try again on its next read.
            m_controller = CreateAccess(typeof(GMPSVitaOptions_Controller)) as GMPSVitaOptions_Controller;
        }
        /// <summary>
        /// Builds the view the same way as the controller, through CreateAccess with the concrete
        /// view type, for lazy creation by the view getter.
        /// </summary>
        protected override void CreateView()
        {
            m_view = CreateAccess(typeof(GMPSVitaOptions_View)) as GMPSVitaOptions_View;
        }
        /// <summary>
        /// The delete, destroy and dispose overrides only pass through to the base class. This
        /// model holds no object references or collections of its own to release.
        /// </summary>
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
        /// The push and pop overrides only pass through to the base class. This model keeps no
        /// collections that need saving or restoring per configuration.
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
        /// Empty body, so this model adds nothing to the config handling done elsewhere in the MVC
        /// layer for the given method and parameters.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
        {
        }
        /// <summary>
        /// Empty body: this model has no sub-models, so it adds no per-config deltas to the
        /// dictionary it is given.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, ConfigDelta>> _configDeltas)
        {
        }
        /// <summary>
        /// Every option property follows this pattern. The getter asks GetConfigProperty for the
        /// value under the option's name, passing the backing field. The setter stores through
        /// SetConfigProperty and then raises Throw_OnChange with that same name.
        /// </summary>
        [DataMember]
        public BuildVersion option_psvita_version
        {
            // The cast assumes GetConfigProperty hands back a BuildVersion for this key. A value
            // of another type would make the cast throw.
            get { return (BuildVersion)GetConfigProperty("option_psvita_version", m_option_psvita_version); }
            set
            {
                // Three guards must all pass before anything is stored. A locked or deleted model
                // silently ignores the assignment, and a value that ComparePropertyValue finds
                // equal to the current getter result raises no event. The comparison uses the
                // getter, not m_option_psvita_version directly, so it sees the value
                // GetConfigProperty reports.
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_version)))
                {
                    // Passes the backing field by ref, so SetConfigProperty can write it, and the
                    // option name, which must match the name used by the getter.
                    SetConfigProperty("option_psvita_version", value, ref m_option_psvita_version);
                    // Raised only after the store, so a change handler that reads the property
                    // gets the new value.
                    Throw_OnChange("option_psvita_version");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_package_id
        {
            // The string options are cast back to string. A null from GetConfigProperty passes the
            // cast unchanged, but the m_ defaults are empty strings, not null.
            get { return (string)GetConfigProperty("option_psvita_package_id", m_option_psvita_package_id); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_package_id)))
                {
                    SetConfigProperty("option_psvita_package_id", value, ref m_option_psvita_package_id);
                    Throw_OnChange("option_psvita_package_id");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_passcode
        {
            get { return (string)GetConfigProperty("option_psvita_passcode", m_option_psvita_passcode); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_passcode)))
                {
                    SetConfigProperty("option_psvita_passcode", value, ref m_option_psvita_passcode);
                    Throw_OnChange("option_psvita_passcode");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_comms_id
        {
            get { return (string)GetConfigProperty("option_psvita_comms_id", m_option_psvita_comms_id); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_comms_id)))
                {
                    SetConfigProperty("option_psvita_comms_id", value, ref m_option_psvita_comms_id);
                    Throw_OnChange("option_psvita_comms_id");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_comms_sig
        {
            get { return (string)GetConfigProperty("option_psvita_comms_sig", m_option_psvita_comms_sig); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_comms_sig)))
                {
                    SetConfigProperty("option_psvita_comms_sig", value, ref m_option_psvita_comms_sig);
                    Throw_OnChange("option_psvita_comms_sig");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_comms_pass
        {
            get { return (string)GetConfigProperty("option_psvita_comms_pass", m_option_psvita_comms_pass); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_comms_pass)))
                {
                    SetConfigProperty("option_psvita_comms_pass", value, ref m_option_psvita_comms_pass);
                    Throw_OnChange("option_psvita_comms_pass");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_company
        {
            get { return (string)GetConfigProperty("option_psvita_company", m_option_psvita_company); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_company)))
                {
                    SetConfigProperty("option_psvita_company", value, ref m_option_psvita_company);
                    Throw_OnChange("option_psvita_company");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_product
        {
            get { return (string)GetConfigProperty("option_psvita_product", m_option_psvita_product); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_product)))
                {
                    SetConfigProperty("option_psvita_product", value, ref m_option_psvita_product);
                    Throw_OnChange("option_psvita_product");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_copyright
        {
            get { return (string)GetConfigProperty("option_psvita_copyright", m_option_psvita_copyright); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_copyright)))
                {
                    SetConfigProperty("option_psvita_copyright", value, ref m_option_psvita_copyright);
                    Throw_OnChange("option_psvita_copyright");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_description
        {
            get { return (string)GetConfigProperty("option_psvita_description", m_option_psvita_description); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_description)))
                {
                    SetConfigProperty("option_psvita_description", value, ref m_option_psvita_description);
                    Throw_OnChange("option_psvita_description");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_splash_screen
        {
            get { return (string)GetConfigProperty("option_psvita_splash_screen", m_option_psvita_splash_screen); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_splash_screen)))
                {
                    SetConfigProperty("option_psvita_splash_screen", value, ref m_option_psvita_splash_screen);
                    Throw_OnChange("option_psvita_splash_screen");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_background
        {
            get { return (string)GetConfigProperty("option_psvita_background", m_option_psvita_background); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_background)))
                {
                    SetConfigProperty("option_psvita_background", value, ref m_option_psvita_background);
                    Throw_OnChange("option_psvita_background");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_startup
        {
            get { return (string)GetConfigProperty("option_psvita_startup", m_option_psvita_startup); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_startup)))
                {
                    SetConfigProperty("option_psvita_startup", value, ref m_option_psvita_startup);
                    Throw_OnChange("option_psvita_startup");
                }
            }
        }
        
        [DataMember]
        public bool option_psvita_interpolate_pixels
        {
            // Bool and int options are cast back to value types, so GetConfigProperty must return
            // a bool here. A value of another type makes the cast throw.
            get { return (bool)GetConfigProperty("option_psvita_interpolate_pixels", m_option_psvita_interpolate_pixels); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_interpolate_pixels)))
                {
                    SetConfigProperty("option_psvita_interpolate_pixels", value, ref m_option_psvita_interpolate_pixels);
                    Throw_OnChange("option_psvita_interpolate_pixels");
                }
            }
        }
        
        [DataMember]
        public bool option_psvita_display_cursor
        {
            get { return (bool)GetConfigProperty("option_psvita_display_cursor", m_option_psvita_display_cursor); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_display_cursor)))
                {
                    SetConfigProperty("option_psvita_display_cursor", value, ref m_option_psvita_display_cursor);
                    Throw_OnChange("option_psvita_display_cursor");
                }
            }
        }
        
        [DataMember]
        public bool option_psvita_fronttouch
        {
            get { return (bool)GetConfigProperty("option_psvita_fronttouch", m_option_psvita_fronttouch); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_fronttouch)))
                {
                    SetConfigProperty("option_psvita_fronttouch", value, ref m_option_psvita_fronttouch);
                    Throw_OnChange("option_psvita_fronttouch");
                }
            }
        }
        
        [DataMember]
        public bool option_psvita_reartouch
        {
            get { return (bool)GetConfigProperty("option_psvita_reartouch", m_option_psvita_reartouch); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_reartouch)))
                {
                    SetConfigProperty("option_psvita_reartouch", value, ref m_option_psvita_reartouch);
                    Throw_OnChange("option_psvita_reartouch");
                }
            }
        }
        
        [DataMember]
        public int option_psvita_scale
        {
            // Cast to int, so the value behind this key must be an int. A stored scale of 1 comes
            // back as 1. GetConfigProperty is called with m_option_psvita_scale, so any lookup it
            // does starts from that field.
            get { return (int)GetConfigProperty("option_psvita_scale", m_option_psvita_scale); }
            set
            {
                // Same guard as the other setters. Setting the scale to 1 when the getter already
                // reports 1 changes nothing and raises no event, while setting it to 3 stores 3
                // and raises one "option_psvita_scale" event.
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_scale)))
                {
                    SetConfigProperty("option_psvita_scale", value, ref m_option_psvita_scale);
                    Throw_OnChange("option_psvita_scale");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_texture_page
        {
            get { return (string)GetConfigProperty("option_psvita_texture_page", m_option_psvita_texture_page); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_texture_page)))
                {
                    SetConfigProperty("option_psvita_texture_page", value, ref m_option_psvita_texture_page);
                    Throw_OnChange("option_psvita_texture_page");
                }
            }
        }
        
        [DataMember]
        public string option_psvita_icon
        {
            get { return (string)GetConfigProperty("option_psvita_icon", m_option_psvita_icon); }
            set
            {
                if ((m_locked == false) && (m_deleted == false) && (!ComparePropertyValue(value, option_psvita_icon)))
                {
                    SetConfigProperty("option_psvita_icon", value, ref m_option_psvita_icon);
                    Throw_OnChange("option_psvita_icon");
                }
            }
        }
        
        /// <summary>
        /// Typed access to the controller, created on first read through CreateController.
        /// </summary>
        public GMPSVitaOptions_Controller controller
        {
            get {
                // Creates the controller only when none exists yet, so repeated reads reuse one
                // instance.
                if (m_controller == null)
                {
                    CreateController();
                }
                // Returns null if m_controller holds an object of another type, because of the as
                // cast.
                return m_controller as GMPSVitaOptions_Controller;
            }
        }

        /// <summary>
        /// Typed access to the view, created on first read through CreateView in the same lazy way
        /// as the controller.
        /// </summary>
        public GMPSVitaOptions_View view
        {
            get {
                if (m_view == null)
                {
                    CreateView();
                }
                return m_view as GMPSVitaOptions_View;
            }
        }
        
        /// <summary>
        /// Reports the base options type rather than this class, matching the parent property
        /// below.
        /// </summary>
        public System.Type parentType
        {
            get {return typeof(GMOptionsBase_Model);}
        }
        
        /// <summary>
        /// Returns this same object typed as its base class. It is not a separate parent instance,
        /// so changes made through parent are changes to this model.
        /// </summary>
        public GMOptionsBase_Model parent
        {
            get {return this;}
        }
        
        /// <summary>
        /// Hides the base Clone with new rather than overriding it. A caller holding a base-class
        /// reference still calls the base version and gets a base-typed result.
        /// </summary>
        public new GMPSVitaOptions_Model Clone()
        {
            // The explicit cast throws InvalidCastException if base.Clone returns an object that
            // is not a GMPSVitaOptions_Model.
            return (GMPSVitaOptions_Model)base.Clone();
        }
    }
}
