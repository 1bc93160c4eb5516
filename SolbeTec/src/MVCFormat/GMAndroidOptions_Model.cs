/*
 * Holds the Android build options as a persisted model. Each of the 69 option properties reads
 * through GetConfigProperty, using its private m_ field as the fallback value. Writes go through a
 * setter that does nothing on a locked or deleted model, stores the value with SetConfigProperty
 * and raises Throw_OnChange. Copy and OverwriteWithModel move the same 69 backing fields from
 * another instance of this model, the first raising events when asked and the second adding
 * ModelPropertyChange entries to a caller's list. Finalise restores defaults for a null colour and
 * blank image paths and forces option_android_tv_isgame on, while FixDeprecatedValues resets image
 * paths whose files are reported missing; both go through the setters. Controller and view objects
 * are built lazily on first access.
 */
using SolbeTec.MVC;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Model class that every constructor names GMAndroidOptions. Under the DataContract attribute,
    /// only members marked DataMember take part in data contract serialization. In this class those
    /// are the option properties, not the m_ fields that back them.
    /// </summary>
    [DataContract]
    public class GMAndroidOptions_Model : GMOptionsBase_Model
    {
        /// <summary>
        /// Parses the literal "1.0" on every read rather than caching it. The two non-cloning
        /// constructors write the result into m_mvcversion, so changing the literal changes the
        /// version stamped on newly built models.
        /// </summary>
        static internal MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

        /// <summary>
        /// Typed accessor over the base class's m_controller slot. The first read builds the
        /// controller through the CreateController override further down, and later reads return
        /// the stored object.
        /// </summary>
        public GMAndroidOptions_Controller controller
        {
            get
            {
                // do a lazy controller creation - this will only create the controller when it is first requested
                if (this.m_controller == null)
                    this.CreateController();
                // The as cast yields null rather than throwing if the stored object is not a
                // GMAndroidOptions_Controller, so callers can receive null when CreateAccess
                // produced some other type.
                return this.m_controller as GMAndroidOptions_Controller;
            }
        }

        /// <summary>
        /// Same lazy pattern as the controller property, backed by m_view and filled by the
        /// CreateView override.
        /// </summary>
        public GMAndroidOptions_View view
        {
            get
            {
                // do a lazy view creation - this will only create the view when it is first requested
                if (this.m_view == null)
                    this.CreateView();
                // As with the controller, a stored object of another type comes back as null
                // rather than raising an exception.
                return this.m_view as GMAndroidOptions_View;
            }
        }

        // Parent type and object. Only one is available for any given instance of this class.
		public System.Type parentType
        {
            // Always reports the base options model type, whatever the runtime type of this
            // instance.
            get { return typeof( GMOptionsBase_Model ); }
        }
		/// <summary>
		/// Returns this same instance typed as its base class, so code that walks to the parent
		/// reaches the options model itself rather than a separate owner object.
		/// </summary>
		public GMOptionsBase_Model parent
        {
            get { return this; }
        }
        
        //Start of properties
        [System.Runtime.Serialization.DataMember]
        public bool option_android_sync_amazon{
            // The backing field is passed as the fallback value, and the object GetConfigProperty
            // returns is unboxed to bool. Unboxing needs a boxed bool, so a config value of
            // another type would throw InvalidCastException, and a null would throw
            // NullReferenceException.
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_sync_amazon", this.m_option_android_sync_amazon);
            }
            // Writes are dropped silently rather than rejected. For example, assigning true while
            // m_locked is set leaves the field as it was and raises no change event, and nothing
            // tells the caller that the assignment was ignored.
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                // The compare is made against the getter's result, not the raw field. If a config
                // currently supplies the value, assigning that same value counts as no change:
                // nothing is stored and no event fires, even when the backing field itself holds
                // something else.
                if (!this.ComparePropertyValue(value, this.option_android_sync_amazon))
                {
                    // The backing field is passed by reference so SetConfigProperty can write into
                    // it. The type argument must match both the property type and the field type,
                    // or the ref argument will not compile.
                    this.SetConfigProperty<bool>("option_android_sync_amazon", value, ref this.m_option_android_sync_amazon);
                    // Raised only after the store, so a handler that reads the property back sees
                    // the new value. The string must match the property name exactly, because that
                    // is how each event identifies the option.
                    this.Throw_OnChange("option_android_sync_amazon");
                }
            }
        }

        /// <summary>
        /// String option whose field starts with fixed display text. Casting the object from
        /// GetConfigProperty to string turns a null result into a null string rather than throwing.
        /// Finalise leaves this option alone, so a null or empty loaded value stays as it is.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_display_name{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_display_name", this.m_option_android_display_name);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_display_name))
                {
                    this.SetConfigProperty<string>("option_android_display_name", value, ref this.m_option_android_display_name);
                    this.Throw_OnChange("option_android_display_name");
                }
            }
        }

        /// <summary>
        /// BuildVersion option; each new model gets its own BuildVersion from the field
        /// initializer. Copy and OverwriteWithModel test it with the != operator that BuildVersion
        /// defines and assign the source's field when that reports a difference.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public BuildVersion option_android_version{
            // The returned object is cast to BuildVersion, so a config value of another type would
            // throw InvalidCastException here.
            get
            {
                //check to see if the property has been overriden by a config
                return (BuildVersion)this.GetConfigProperty("option_android_version", this.m_option_android_version);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                // ComparePropertyValue decides equality for BuildVersion values. When it reports a
                // match nothing is stored, so an equal but distinct version object does not
                // replace the current one.
                if (!this.ComparePropertyValue(value, this.option_android_version))
                {
                    this.SetConfigProperty<BuildVersion>("option_android_version", value, ref this.m_option_android_version);
                    this.Throw_OnChange("option_android_version");
                }
            }
        }

        /// <summary>
        /// Boolean option, false by default. It is one of the plain flags that only this setter,
        /// Copy and OverwriteWithModel ever change in this class.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_tools_from_version{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_tools_from_version", this.m_option_android_tools_from_version);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_tools_from_version))
                {
                    this.SetConfigProperty<bool>("option_android_tools_from_version", value, ref this.m_option_android_tools_from_version);
                    this.Throw_OnChange("option_android_tools_from_version");
                }
            }
        }

        /// <summary>
        /// String option starting as an empty string. Finalise does not reset it, so whatever value
        /// is loaded or assigned, including null, survives finalisation.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_build_tools{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_build_tools", this.m_option_android_build_tools);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_build_tools))
                {
                    this.SetConfigProperty<string>("option_android_build_tools", value, ref this.m_option_android_build_tools);
                    this.Throw_OnChange("option_android_build_tools");
                }
            }
        }

        /// <summary>
        /// String option starting empty. It is the one non-path string that Finalise normalises: a
        /// null value becomes an empty string, so later readers receive a string rather than null.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_support_lib{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_support_lib", this.m_option_android_support_lib);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_support_lib))
                {
                    this.SetConfigProperty<string>("option_android_support_lib", value, ref this.m_option_android_support_lib);
                    this.Throw_OnChange("option_android_support_lib");
                }
            }
        }

        /// <summary>
        /// String option with an empty initial value. The text is stored exactly as given, with no
        /// parsing or range check anywhere in this class.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_target_sdk{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_target_sdk", this.m_option_android_target_sdk);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_target_sdk))
                {
                    this.SetConfigProperty<string>("option_android_target_sdk", value, ref this.m_option_android_target_sdk);
                    this.Throw_OnChange("option_android_target_sdk");
                }
            }
        }

        /// <summary>
        /// String option with an empty initial value. Nothing in this class relates it to the
        /// target or compile values, so any ordering between those three is not enforced here.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_minimum_sdk{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_minimum_sdk", this.m_option_android_minimum_sdk);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_minimum_sdk))
                {
                    this.SetConfigProperty<string>("option_android_minimum_sdk", value, ref this.m_option_android_minimum_sdk);
                    this.Throw_OnChange("option_android_minimum_sdk");
                }
            }
        }

        /// <summary>
        /// String option with an empty initial value. Copy and OverwriteWithModel compare it with
        /// ordinary string equality, which goes by content.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_compile_sdk{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_compile_sdk", this.m_option_android_compile_sdk);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_compile_sdk))
                {
                    this.SetConfigProperty<string>("option_android_compile_sdk", value, ref this.m_option_android_compile_sdk);
                    this.Throw_OnChange("option_android_compile_sdk");
                }
            }
        }

        /// <summary>
        /// String option defaulting to "com". Together with the company and product options below
        /// it forms three separately stored parts; each is changed and notified on its own, and no
        /// combined value is checked for consistency here.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_package_domain{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_package_domain", this.m_option_android_package_domain);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_package_domain))
                {
                    this.SetConfigProperty<string>("option_android_package_domain", value, ref this.m_option_android_package_domain);
                    this.Throw_OnChange("option_android_package_domain");
                }
            }
        }

        /// <summary>
        /// Defaults to "company". A change raises an event only for this part, not for the domain
        /// or product option.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_package_company{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_package_company", this.m_option_android_package_company);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_package_company))
                {
                    this.SetConfigProperty<string>("option_android_package_company", value, ref this.m_option_android_package_company);
                    this.Throw_OnChange("option_android_package_company");
                }
            }
        }

        /// <summary>
        /// Defaults to "game". Like the other two parts it has no Finalise default, so an empty
        /// value loaded from data stays empty.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_package_product{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_package_product", this.m_option_android_package_product);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_package_product))
                {
                    this.SetConfigProperty<string>("option_android_package_product", value, ref this.m_option_android_package_product);
                    this.Throw_OnChange("option_android_package_product");
                }
            }
        }

        /// <summary>
        /// Architecture flag, false by default. Of the three architecture flags only arm64 starts
        /// true, and nothing here requires at least one of them to be set.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_arch_armv7{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_arch_armv7", this.m_option_android_arch_armv7);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_arch_armv7))
                {
                    this.SetConfigProperty<bool>("option_android_arch_armv7", value, ref this.m_option_android_arch_armv7);
                    this.Throw_OnChange("option_android_arch_armv7");
                }
            }
        }

        /// <summary>
        /// Architecture flag that starts true, so a newly constructed model has this one
        /// architecture selected before any data is loaded.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_arch_arm64{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_arch_arm64", this.m_option_android_arch_arm64);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_arch_arm64))
                {
                    this.SetConfigProperty<bool>("option_android_arch_arm64", value, ref this.m_option_android_arch_arm64);
                    this.Throw_OnChange("option_android_arch_arm64");
                }
            }
        }

        /// <summary>
        /// Architecture flag, false by default. It is independent of the other two, and the setter
        /// makes no mutual-exclusion check.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_arch_x86_64{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_arch_x86_64", this.m_option_android_arch_x86_64);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_arch_x86_64))
                {
                    this.SetConfigProperty<bool>("option_android_arch_x86_64", value, ref this.m_option_android_arch_x86_64);
                    this.Throw_OnChange("option_android_arch_x86_64");
                }
            }
        }

        /// <summary>
        /// Orientation flag that starts true. All four orientation flags begin set, and the setters
        /// accept clearing all of them, since no cross-check is made.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_orient_portrait{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_orient_portrait", this.m_option_android_orient_portrait);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_orient_portrait))
                {
                    this.SetConfigProperty<bool>("option_android_orient_portrait", value, ref this.m_option_android_orient_portrait);
                    this.Throw_OnChange("option_android_orient_portrait");
                }
            }
        }

        /// <summary>
        /// Orientation flag, true by default, changed independently of the plain portrait flag.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_orient_portrait_flipped{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_orient_portrait_flipped", this.m_option_android_orient_portrait_flipped);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_orient_portrait_flipped))
                {
                    this.SetConfigProperty<bool>("option_android_orient_portrait_flipped", value, ref this.m_option_android_orient_portrait_flipped);
                    this.Throw_OnChange("option_android_orient_portrait_flipped");
                }
            }
        }

        /// <summary>
        /// Orientation flag, true by default. Copy transfers it by comparing raw fields, so a
        /// config override active on either model does not affect what is copied.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_orient_landscape{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_orient_landscape", this.m_option_android_orient_landscape);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_orient_landscape))
                {
                    this.SetConfigProperty<bool>("option_android_orient_landscape", value, ref this.m_option_android_orient_landscape);
                    this.Throw_OnChange("option_android_orient_landscape");
                }
            }
        }

        /// <summary>
        /// Orientation flag, true by default, the last of the four that start enabled.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_orient_landscape_flipped{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_orient_landscape_flipped", this.m_option_android_orient_landscape_flipped);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_orient_landscape_flipped))
                {
                    this.SetConfigProperty<bool>("option_android_orient_landscape_flipped", value, ref this.m_option_android_orient_landscape_flipped);
                    this.Throw_OnChange("option_android_orient_landscape_flipped");
                }
            }
        }

        /// <summary>
        /// Flag that starts true. Finalise does not reset it, unlike option_android_tv_isgame, so a
        /// false value loaded from data is kept.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_gamepad_support{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_gamepad_support", this.m_option_android_gamepad_support);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_gamepad_support))
                {
                    this.SetConfigProperty<bool>("option_android_gamepad_support", value, ref this.m_option_android_gamepad_support);
                    this.Throw_OnChange("option_android_gamepad_support");
                }
            }
        }

        /// <summary>
        /// Flag, false by default. In this class nothing happens when it changes beyond storing the
        /// value and raising the change event.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_lint{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_lint", this.m_option_android_lint);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_lint))
                {
                    this.SetConfigProperty<bool>("option_android_lint", value, ref this.m_option_android_lint);
                    this.Throw_OnChange("option_android_lint");
                }
            }
        }

        /// <summary>
        /// Integer option starting at zero. The setter stores any int, so there is no range check
        /// here on which values are accepted.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int option_android_install_location{
            // Unboxing to int needs a boxed int; a boxed long, or a null from the config lookup,
            // would throw here.
            get
            {
                //check to see if the property has been overriden by a config
                return (int)this.GetConfigProperty("option_android_install_location", this.m_option_android_install_location);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                // Example: current value 0 and assigned 0, so the compare matches and nothing
                // happens. Assigned 2, so the value is stored and one event for this option fires.
                if (!this.ComparePropertyValue(value, this.option_android_install_location))
                {
                    this.SetConfigProperty<int>("option_android_install_location", value, ref this.m_option_android_install_location);
                    this.Throw_OnChange("option_android_install_location");
                }
            }
        }

        /// <summary>
        /// Integer option whose field starts at 4, one of the few non-zero numeric defaults.
        /// Negative or very large values are stored unchanged.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int option_android_sleep_margin{
            get
            {
                //check to see if the property has been overriden by a config
                return (int)this.GetConfigProperty("option_android_sleep_margin", this.m_option_android_sleep_margin);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_sleep_margin))
                {
                    this.SetConfigProperty<int>("option_android_sleep_margin", value, ref this.m_option_android_sleep_margin);
                    this.Throw_OnChange("option_android_sleep_margin");
                }
            }
        }

        /// <summary>
        /// Image path option with a default under the android splash folder. Finalise restores that
        /// default when the value is null, empty or whitespace, and FixDeprecatedValues restores it
        /// when a file check reports FileNotFound. The same literal appears in the field
        /// initializer, in Finalise and in FixDeprecatedValues, so all three must change together.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_splash_screens_landscape{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_splash_screens_landscape", this.m_option_android_splash_screens_landscape);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_splash_screens_landscape))
                {
                    this.SetConfigProperty<string>("option_android_splash_screens_landscape", value, ref this.m_option_android_splash_screens_landscape);
                    this.Throw_OnChange("option_android_splash_screens_landscape");
                }
            }
        }

        /// <summary>
        /// Portrait counterpart of the landscape splash path. Finalise restores its default when
        /// the value is null, empty or whitespace, and FixDeprecatedValues does so when the file
        /// check returns FileNotFound.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_splash_screens_portrait{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_splash_screens_portrait", this.m_option_android_splash_screens_portrait);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_splash_screens_portrait))
                {
                    this.SetConfigProperty<string>("option_android_splash_screens_portrait", value, ref this.m_option_android_splash_screens_portrait);
                    this.Throw_OnChange("option_android_splash_screens_portrait");
                }
            }
        }

        /// <summary>
        /// Integer option starting at zero, stored without any unit conversion or bound.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int option_android_splash_time{
            get
            {
                //check to see if the property has been overriden by a config
                return (int)this.GetConfigProperty("option_android_splash_time", this.m_option_android_splash_time);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_splash_time))
                {
                    this.SetConfigProperty<int>("option_android_splash_time", value, ref this.m_option_android_splash_time);
                    this.Throw_OnChange("option_android_splash_time");
                }
            }
        }

        /// <summary>
        /// Colour option whose field is built with Colour's string constructor. When this value is
        /// null, Finalise sets a Colour built from the numeric constant 0xffffffff instead of going
        /// back to the initializer's string.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public Colour option_android_splashscreen_background_colour{
            get
            {
                //check to see if the property has been overriden by a config
                return (Colour)this.GetConfigProperty("option_android_splashscreen_background_colour", this.m_option_android_splashscreen_background_colour);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                // The setter does not reject null; a null assignment goes through the compare and
                // may be stored, which is why Finalise tests this option against null.
                if (!this.ComparePropertyValue(value, this.option_android_splashscreen_background_colour))
                {
                    this.SetConfigProperty<Colour>("option_android_splashscreen_background_colour", value, ref this.m_option_android_splashscreen_background_colour);
                    this.Throw_OnChange("option_android_splashscreen_background_colour");
                }
            }
        }

        /// <summary>
        /// Integer option starting at zero, stored as any int with no check against a set of
        /// allowed values.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int option_android_launchscreen_fill{
            get
            {
                //check to see if the property has been overriden by a config
                return (int)this.GetConfigProperty("option_android_launchscreen_fill", this.m_option_android_launchscreen_fill);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_launchscreen_fill))
                {
                    this.SetConfigProperty<int>("option_android_launchscreen_fill", value, ref this.m_option_android_launchscreen_fill);
                    this.Throw_OnChange("option_android_launchscreen_fill");
                }
            }
        }

        /// <summary>
        /// Image path defaulting to tv_banner.png under the android folder. Finalise restores it
        /// only when it is null or empty, so a whitespace-only path survives Finalise and is then
        /// passed to the file check in FixDeprecatedValues.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_tv_banner{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_tv_banner", this.m_option_android_tv_banner);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_tv_banner))
                {
                    this.SetConfigProperty<string>("option_android_tv_banner", value, ref this.m_option_android_tv_banner);
                    this.Throw_OnChange("option_android_tv_banner");
                }
            }
        }

        /// <summary>
        /// Flag, false by default, changed only through this setter, Copy and OverwriteWithModel.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_interpolate_pixels{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_interpolate_pixels", this.m_option_android_interpolate_pixels);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_interpolate_pixels))
                {
                    this.SetConfigProperty<bool>("option_android_interpolate_pixels", value, ref this.m_option_android_interpolate_pixels);
                    this.Throw_OnChange("option_android_interpolate_pixels");
                }
            }
        }

        /// <summary>
        /// Integer option starting at zero; any int is stored.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int option_android_screen_depth{
            get
            {
                //check to see if the property has been overriden by a config
                return (int)this.GetConfigProperty("option_android_screen_depth", this.m_option_android_screen_depth);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_screen_depth))
                {
                    this.SetConfigProperty<int>("option_android_screen_depth", value, ref this.m_option_android_screen_depth);
                    this.Throw_OnChange("option_android_screen_depth");
                }
            }
        }

        /// <summary>
        /// Integer option starting at zero, with no range check in the setter.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int option_android_device_support{
            get
            {
                //check to see if the property has been overriden by a config
                return (int)this.GetConfigProperty("option_android_device_support", this.m_option_android_device_support);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_device_support))
                {
                    this.SetConfigProperty<int>("option_android_device_support", value, ref this.m_option_android_device_support);
                    this.Throw_OnChange("option_android_device_support");
                }
            }
        }

        /// <summary>
        /// Integer option starting at zero. Because of the setter's equality test, assigning the
        /// current value again raises no event.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int option_android_scale{
            get
            {
                //check to see if the property has been overriden by a config
                return (int)this.GetConfigProperty("option_android_scale", this.m_option_android_scale);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_scale))
                {
                    this.SetConfigProperty<int>("option_android_scale", value, ref this.m_option_android_scale);
                    this.Throw_OnChange("option_android_scale");
                }
            }
        }

        /// <summary>
        /// String option defaulting to the text "2048x2048". It is kept as text and never parsed
        /// here, and Finalise does not restore it, so an empty or malformed size is stored as
        /// given.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_texture_page{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_texture_page", this.m_option_android_texture_page);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_texture_page))
                {
                    this.SetConfigProperty<string>("option_android_texture_page", value, ref this.m_option_android_texture_page);
                    this.Throw_OnChange("option_android_texture_page");
                }
            }
        }

        /// <summary>
        /// First of six launcher icon paths, ldpi to xxxhdpi, under the android icons folder.
        /// Finalise resets each one to its default when it is null, empty or whitespace-only, and
        /// FixDeprecatedValues resets it when the file check returns FileNotFound.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_ldpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_ldpi", this.m_option_android_icon_ldpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_ldpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_ldpi", value, ref this.m_option_android_icon_ldpi);
                    this.Throw_OnChange("option_android_icon_ldpi");
                }
            }
        }

        /// <summary>
        /// Icon path with the same Finalise and FixDeprecatedValues handling as the ldpi icon; its
        /// default file is mdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_mdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_mdpi", this.m_option_android_icon_mdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_mdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_mdpi", value, ref this.m_option_android_icon_mdpi);
                    this.Throw_OnChange("option_android_icon_mdpi");
                }
            }
        }

        /// <summary>
        /// Icon path with the same whitespace rule in Finalise and the same file check; its default
        /// file is hdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_hdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_hdpi", this.m_option_android_icon_hdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_hdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_hdpi", value, ref this.m_option_android_icon_hdpi);
                    this.Throw_OnChange("option_android_icon_hdpi");
                }
            }
        }

        /// <summary>
        /// Icon path handled like the other standard icons; its default file is xhdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_xhdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_xhdpi", this.m_option_android_icon_xhdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_xhdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_xhdpi", value, ref this.m_option_android_icon_xhdpi);
                    this.Throw_OnChange("option_android_icon_xhdpi");
                }
            }
        }

        /// <summary>
        /// Icon path handled like the other standard icons; its default file is xxhdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_xxhdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_xxhdpi", this.m_option_android_icon_xxhdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_xxhdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_xxhdpi", value, ref this.m_option_android_icon_xxhdpi);
                    this.Throw_OnChange("option_android_icon_xxhdpi");
                }
            }
        }

        /// <summary>
        /// Last of the six standard icon paths. For example, a loaded value of "   " passes the
        /// IsNullOrWhiteSpace test in Finalise and is replaced by the xxxhdpi default.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_xxxhdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_xxxhdpi", this.m_option_android_icon_xxxhdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_xxxhdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_xxxhdpi", value, ref this.m_option_android_icon_xxxhdpi);
                    this.Throw_OnChange("option_android_icon_xxxhdpi");
                }
            }
        }

        /// <summary>
        /// Flag, false by default. The adaptive foreground and background paths below are stored
        /// and given defaults whether or not it is set.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_icon_adaptive_generate{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_icon_adaptive_generate", this.m_option_android_icon_adaptive_generate);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptive_generate))
                {
                    this.SetConfigProperty<bool>("option_android_icon_adaptive_generate", value, ref this.m_option_android_icon_adaptive_generate);
                    this.Throw_OnChange("option_android_icon_adaptive_generate");
                }
            }
        }

        /// <summary>
        /// First of six adaptive icon paths under icons_adaptive. Finalise tests these with
        /// IsNullOrEmpty rather than IsNullOrWhiteSpace, so a value of "   " is kept by Finalise
        /// and is reset later only if the file check reports FileNotFound.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptive_ldpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptive_ldpi", this.m_option_android_icon_adaptive_ldpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptive_ldpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptive_ldpi", value, ref this.m_option_android_icon_adaptive_ldpi);
                    this.Throw_OnChange("option_android_icon_adaptive_ldpi");
                }
            }
        }

        /// <summary>
        /// Adaptive icon path with the same IsNullOrEmpty rule in Finalise and the same file check;
        /// its default file is mdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptive_mdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptive_mdpi", this.m_option_android_icon_adaptive_mdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptive_mdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptive_mdpi", value, ref this.m_option_android_icon_adaptive_mdpi);
                    this.Throw_OnChange("option_android_icon_adaptive_mdpi");
                }
            }
        }

        /// <summary>
        /// Adaptive icon path handled like the rest of its set; its default file is hdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptive_hdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptive_hdpi", this.m_option_android_icon_adaptive_hdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptive_hdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptive_hdpi", value, ref this.m_option_android_icon_adaptive_hdpi);
                    this.Throw_OnChange("option_android_icon_adaptive_hdpi");
                }
            }
        }

        /// <summary>
        /// Adaptive icon path handled like the rest of its set; its default file is xhdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptive_xhdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptive_xhdpi", this.m_option_android_icon_adaptive_xhdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptive_xhdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptive_xhdpi", value, ref this.m_option_android_icon_adaptive_xhdpi);
                    this.Throw_OnChange("option_android_icon_adaptive_xhdpi");
                }
            }
        }

        /// <summary>
        /// Adaptive icon path handled like the rest of its set; its default file is xxhdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptive_xxhdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptive_xxhdpi", this.m_option_android_icon_adaptive_xxhdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptive_xxhdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptive_xxhdpi", value, ref this.m_option_android_icon_adaptive_xxhdpi);
                    this.Throw_OnChange("option_android_icon_adaptive_xxhdpi");
                }
            }
        }

        /// <summary>
        /// Last adaptive foreground path, with a default of xxxhdpi.png under icons_adaptive.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptive_xxxhdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptive_xxxhdpi", this.m_option_android_icon_adaptive_xxxhdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptive_xxxhdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptive_xxxhdpi", value, ref this.m_option_android_icon_adaptive_xxxhdpi);
                    this.Throw_OnChange("option_android_icon_adaptive_xxxhdpi");
                }
            }
        }

        /// <summary>
        /// First of six adaptive background paths under icons_adaptivebg, handled like the
        /// foreground set. Finalise resets it only when it is null or empty, and
        /// FixDeprecatedValues resets it when the file is reported missing.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptivebg_ldpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptivebg_ldpi", this.m_option_android_icon_adaptivebg_ldpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptivebg_ldpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptivebg_ldpi", value, ref this.m_option_android_icon_adaptivebg_ldpi);
                    this.Throw_OnChange("option_android_icon_adaptivebg_ldpi");
                }
            }
        }

        /// <summary>
        /// Adaptive background path handled like the rest of its set; its default file is mdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptivebg_mdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptivebg_mdpi", this.m_option_android_icon_adaptivebg_mdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptivebg_mdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptivebg_mdpi", value, ref this.m_option_android_icon_adaptivebg_mdpi);
                    this.Throw_OnChange("option_android_icon_adaptivebg_mdpi");
                }
            }
        }

        /// <summary>
        /// Adaptive background path handled like the rest of its set; its default file is hdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptivebg_hdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptivebg_hdpi", this.m_option_android_icon_adaptivebg_hdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptivebg_hdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptivebg_hdpi", value, ref this.m_option_android_icon_adaptivebg_hdpi);
                    this.Throw_OnChange("option_android_icon_adaptivebg_hdpi");
                }
            }
        }

        /// <summary>
        /// Adaptive background path handled like the rest of its set; its default file is
        /// xhdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptivebg_xhdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptivebg_xhdpi", this.m_option_android_icon_adaptivebg_xhdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptivebg_xhdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptivebg_xhdpi", value, ref this.m_option_android_icon_adaptivebg_xhdpi);
                    this.Throw_OnChange("option_android_icon_adaptivebg_xhdpi");
                }
            }
        }

        /// <summary>
        /// Adaptive background path handled like the rest of its set; its default file is
        /// xxhdpi.png.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptivebg_xxhdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptivebg_xxhdpi", this.m_option_android_icon_adaptivebg_xxhdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptivebg_xxhdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptivebg_xxhdpi", value, ref this.m_option_android_icon_adaptivebg_xxhdpi);
                    this.Throw_OnChange("option_android_icon_adaptivebg_xxhdpi");
                }
            }
        }

        /// <summary>
        /// Last adaptive background path, with a default of xxxhdpi.png under icons_adaptivebg.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_icon_adaptivebg_xxxhdpi{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_icon_adaptivebg_xxxhdpi", this.m_option_android_icon_adaptivebg_xxxhdpi);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_icon_adaptivebg_xxxhdpi))
                {
                    this.SetConfigProperty<string>("option_android_icon_adaptivebg_xxxhdpi", value, ref this.m_option_android_icon_adaptivebg_xxxhdpi);
                    this.Throw_OnChange("option_android_icon_adaptivebg_xxxhdpi");
                }
            }
        }

        /// <summary>
        /// Flag, false by default. Turning it on does not check or fill in the id and display name
        /// options that follow.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_use_facebook{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_use_facebook", this.m_option_android_use_facebook);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_use_facebook))
                {
                    this.SetConfigProperty<bool>("option_android_use_facebook", value, ref this.m_option_android_use_facebook);
                    this.Throw_OnChange("option_android_use_facebook");
                }
            }
        }

        /// <summary>
        /// String option starting empty and stored as given; Finalise does not give it a default.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_facebook_id{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_facebook_id", this.m_option_android_facebook_id);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_facebook_id))
                {
                    this.SetConfigProperty<string>("option_android_facebook_id", value, ref this.m_option_android_facebook_id);
                    this.Throw_OnChange("option_android_facebook_id");
                }
            }
        }

        /// <summary>
        /// String option starting empty, stored separately from the main display name option and
        /// not derived from it.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_facebook_app_display_name{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_facebook_app_display_name", this.m_option_android_facebook_app_display_name);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_facebook_app_display_name))
                {
                    this.SetConfigProperty<string>("option_android_facebook_app_display_name", value, ref this.m_option_android_facebook_app_display_name);
                    this.Throw_OnChange("option_android_facebook_app_display_name");
                }
            }
        }

        /// <summary>
        /// Flag, false by default. Setting it does not require
        /// option_android_google_services_app_id to be filled in.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_google_cloud_saving{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_google_cloud_saving", this.m_option_android_google_cloud_saving);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_google_cloud_saving))
                {
                    this.SetConfigProperty<bool>("option_android_google_cloud_saving", value, ref this.m_option_android_google_cloud_saving);
                    this.Throw_OnChange("option_android_google_cloud_saving");
                }
            }
        }

        /// <summary>
        /// String option starting empty, stored and copied like every other plain string option
        /// here.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_google_services_app_id{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_google_services_app_id", this.m_option_android_google_services_app_id);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_google_services_app_id))
                {
                    this.SetConfigProperty<string>("option_android_google_services_app_id", value, ref this.m_option_android_google_services_app_id);
                    this.Throw_OnChange("option_android_google_services_app_id");
                }
            }
        }

        /// <summary>
        /// Permission flag, false by default. The six permission flags are independent of one
        /// another, and only internet and bluetooth start true.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_permission_write_external_storage{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_permission_write_external_storage", this.m_option_android_permission_write_external_storage);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_permission_write_external_storage))
                {
                    this.SetConfigProperty<bool>("option_android_permission_write_external_storage", value, ref this.m_option_android_permission_write_external_storage);
                    this.Throw_OnChange("option_android_permission_write_external_storage");
                }
            }
        }

        /// <summary>
        /// Permission flag, false by default, with no link to the other permission flags.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_permission_read_phone_state{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_permission_read_phone_state", this.m_option_android_permission_read_phone_state);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_permission_read_phone_state))
                {
                    this.SetConfigProperty<bool>("option_android_permission_read_phone_state", value, ref this.m_option_android_permission_read_phone_state);
                    this.Throw_OnChange("option_android_permission_read_phone_state");
                }
            }
        }

        /// <summary>
        /// Permission flag, false by default. It can be set separately from the internet
        /// permission.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_permission_network_state{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_permission_network_state", this.m_option_android_permission_network_state);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_permission_network_state))
                {
                    this.SetConfigProperty<bool>("option_android_permission_network_state", value, ref this.m_option_android_permission_network_state);
                    this.Throw_OnChange("option_android_permission_network_state");
                }
            }
        }

        /// <summary>
        /// Permission flag that starts true on every new model.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_permission_internet{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_permission_internet", this.m_option_android_permission_internet);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_permission_internet))
                {
                    this.SetConfigProperty<bool>("option_android_permission_internet", value, ref this.m_option_android_permission_internet);
                    this.Throw_OnChange("option_android_permission_internet");
                }
            }
        }

        /// <summary>
        /// Permission flag that also starts true.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_permission_bluetooth{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_permission_bluetooth", this.m_option_android_permission_bluetooth);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_permission_bluetooth))
                {
                    this.SetConfigProperty<bool>("option_android_permission_bluetooth", value, ref this.m_option_android_permission_bluetooth);
                    this.Throw_OnChange("option_android_permission_bluetooth");
                }
            }
        }

        /// <summary>
        /// Permission flag, false by default.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_permission_record_audio{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_permission_record_audio", this.m_option_android_permission_record_audio);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_permission_record_audio))
                {
                    this.SetConfigProperty<bool>("option_android_permission_record_audio", value, ref this.m_option_android_permission_record_audio);
                    this.Throw_OnChange("option_android_permission_record_audio");
                }
            }
        }

        /// <summary>
        /// Free-form string option starting empty. The setter stores any text without checking it,
        /// and Copy and OverwriteWithModel transfer it unchanged.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_application_tag_inject{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_application_tag_inject", this.m_option_android_application_tag_inject);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_application_tag_inject))
                {
                    this.SetConfigProperty<string>("option_android_application_tag_inject", value, ref this.m_option_android_application_tag_inject);
                    this.Throw_OnChange("option_android_application_tag_inject");
                }
            }
        }

        /// <summary>
        /// Flag, false by default, independent of option_android_google_dynamic_asset_delivery.
        /// Both can be set at once, since neither setter checks the other.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_google_apk_expansion{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_google_apk_expansion", this.m_option_android_google_apk_expansion);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_google_apk_expansion))
                {
                    this.SetConfigProperty<bool>("option_android_google_apk_expansion", value, ref this.m_option_android_google_apk_expansion);
                    this.Throw_OnChange("option_android_google_apk_expansion");
                }
            }
        }

        /// <summary>
        /// Flag, false by default, with no check against the expansion flag above.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_google_dynamic_asset_delivery{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_google_dynamic_asset_delivery", this.m_option_android_google_dynamic_asset_delivery);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_google_dynamic_asset_delivery))
                {
                    this.SetConfigProperty<bool>("option_android_google_dynamic_asset_delivery", value, ref this.m_option_android_google_dynamic_asset_delivery);
                    this.Throw_OnChange("option_android_google_dynamic_asset_delivery");
                }
            }
        }

        /// <summary>
        /// String option starting empty. It is stored, copied and serialized as plain text like
        /// every other DataMember string here.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string option_android_google_licensing_public_key{
            get
            {
                //check to see if the property has been overriden by a config
                return (string)this.GetConfigProperty("option_android_google_licensing_public_key", this.m_option_android_google_licensing_public_key);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                if (!this.ComparePropertyValue(value, this.option_android_google_licensing_public_key))
                {
                    this.SetConfigProperty<string>("option_android_google_licensing_public_key", value, ref this.m_option_android_google_licensing_public_key);
                    this.Throw_OnChange("option_android_google_licensing_public_key");
                }
            }
        }

        /// <summary>
        /// Flag that starts true. Finalise sets it to true on every call, so a false value loaded
        /// from data or assigned earlier does not survive Finalise on an unlocked model.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool option_android_tv_isgame{
            get
            {
                //check to see if the property has been overriden by a config
                return (bool)this.GetConfigProperty("option_android_tv_isgame", this.m_option_android_tv_isgame);
            }
            set
            {   
                // don't apply changes if the model is locked or has been deleted
                if (m_locked || m_deleted)
                    return;
                // Assigning false here lasts only until the next Finalise, which sets the flag
                // back.
                if (!this.ComparePropertyValue(value, this.option_android_tv_isgame))
                {
                    this.SetConfigProperty<bool>("option_android_tv_isgame", value, ref this.m_option_android_tv_isgame);
                    this.Throw_OnChange("option_android_tv_isgame");
                }
            }
        }

        //End of properties
        bool m_option_android_sync_amazon;
        /// <summary>
        /// Backing fields, in the same order as the properties. Their initializers are the defaults
        /// a new model has, and fields without one start as false or zero. Each field must also
        /// appear in Copy and OverwriteWithModel, or that option will not be carried between
        /// instances.
        /// </summary>
        string m_option_android_display_name = "Created with GameMaker Studio 2";
        /// <summary>
        /// Each model gets its own BuildVersion object from this initializer.
        /// </summary>
        BuildVersion m_option_android_version = new BuildVersion();
        bool m_option_android_tools_from_version;
        string m_option_android_build_tools = "";
        string m_option_android_support_lib = "";
        string m_option_android_target_sdk = "";
        string m_option_android_minimum_sdk = "";
        string m_option_android_compile_sdk = "";
        string m_option_android_package_domain = "com";
        string m_option_android_package_company = "company";
        string m_option_android_package_product = "game";
        bool m_option_android_arch_armv7;
        /// <summary>
        /// arm64 is the only architecture enabled by default.
        /// </summary>
        bool m_option_android_arch_arm64 = true;
        bool m_option_android_arch_x86_64;
        /// <summary>
        /// All four orientation fields start true.
        /// </summary>
        bool m_option_android_orient_portrait = true;
        bool m_option_android_orient_portrait_flipped = true;
        bool m_option_android_orient_landscape = true;
        bool m_option_android_orient_landscape_flipped = true;
        bool m_option_android_gamepad_support = true;
        bool m_option_android_lint;
        int m_option_android_install_location;
        int m_option_android_sleep_margin = 4;
        /// <summary>
        /// These path literals are repeated in Finalise and FixDeprecatedValues, so a changed
        /// default has to be edited in all three places to stay consistent.
        /// </summary>
        string m_option_android_splash_screens_landscape = "${base_options_dir}\\android\\splash\\landscape.png";
        string m_option_android_splash_screens_portrait = "${base_options_dir}\\android\\splash\\portrait.png";
        int m_option_android_splash_time;
        /// <summary>
        /// Built through Colour's string constructor; Finalise uses the numeric constructor instead
        /// when the value is null.
        /// </summary>
        Colour m_option_android_splashscreen_background_colour = new Colour("#000000ff");
        int m_option_android_launchscreen_fill;
        string m_option_android_tv_banner = "${base_options_dir}\\android\\tv_banner.png";
        bool m_option_android_interpolate_pixels;
        int m_option_android_screen_depth;
        int m_option_android_device_support;
        int m_option_android_scale;
        /// <summary>
        /// Texture size kept as text; nothing in this class parses it.
        /// </summary>
        string m_option_android_texture_page = "2048x2048";
        string m_option_android_icon_ldpi = "${base_options_dir}\\android\\icons\\ldpi.png";
        string m_option_android_icon_mdpi = "${base_options_dir}\\android\\icons\\mdpi.png";
        string m_option_android_icon_hdpi = "${base_options_dir}\\android\\icons\\hdpi.png";
        string m_option_android_icon_xhdpi = "${base_options_dir}\\android\\icons\\xhdpi.png";
        string m_option_android_icon_xxhdpi = "${base_options_dir}\\android\\icons\\xxhdpi.png";
        string m_option_android_icon_xxxhdpi = "${base_options_dir}\\android\\icons\\xxxhdpi.png";
        bool m_option_android_icon_adaptive_generate;
        string m_option_android_icon_adaptive_ldpi = "${base_options_dir}\\android\\icons_adaptive\\ldpi.png";
        string m_option_android_icon_adaptive_mdpi = "${base_options_dir}\\android\\icons_adaptive\\mdpi.png";
        string m_option_android_icon_adaptive_hdpi = "${base_options_dir}\\android\\icons_adaptive\\hdpi.png";
        string m_option_android_icon_adaptive_xhdpi = "${base_options_dir}\\android\\icons_adaptive\\xhdpi.png";
        string m_option_android_icon_adaptive_xxhdpi = "${base_options_dir}\\android\\icons_adaptive\\xxhdpi.png";
        string m_option_android_icon_adaptive_xxxhdpi = "${base_options_dir}\\android\\icons_adaptive\\xxxhdpi.png";
        string m_option_android_icon_adaptivebg_ldpi = "${base_options_dir}\\android\\icons_adaptivebg\\ldpi.png";
        string m_option_android_icon_adaptivebg_mdpi = "${base_options_dir}\\android\\icons_adaptivebg\\mdpi.png";
        string m_option_android_icon_adaptivebg_hdpi = "${base_options_dir}\\android\\icons_adaptivebg\\hdpi.png";
        string m_option_android_icon_adaptivebg_xhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xhdpi.png";
        string m_option_android_icon_adaptivebg_xxhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xxhdpi.png";
        string m_option_android_icon_adaptivebg_xxxhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xxxhdpi.png";
        bool m_option_android_use_facebook;
        string m_option_android_facebook_id = "";
        string m_option_android_facebook_app_display_name = "";
        bool m_option_android_google_cloud_saving;
        string m_option_android_google_services_app_id = "";
        bool m_option_android_permission_write_external_storage;
        bool m_option_android_permission_read_phone_state;
        bool m_option_android_permission_network_state;
        /// <summary>
        /// Internet and bluetooth are the permissions enabled by default.
        /// </summary>
        bool m_option_android_permission_internet = true;
        bool m_option_android_permission_bluetooth = true;
        bool m_option_android_permission_record_audio;
        string m_option_android_application_tag_inject = "";
        bool m_option_android_google_apk_expansion;
        bool m_option_android_google_dynamic_asset_delivery;
        string m_option_android_google_licensing_public_key = "";
        /// <summary>
        /// Starts true, and Finalise sets it to true again each time it runs.
        /// </summary>
        bool m_option_android_tv_isgame = true;
        #region OriginalFormat
        /// <summary>
        /// Nested data contract with five bool data members that have no matching property or
        /// backing field in the model above. Nothing in this class reads or writes them, and Copy
        /// and OverwriteWithModel leave them out.
        /// </summary>
        [DataContract]
        internal class OriginalFormat
        {
            /// <summary>
            /// An auto-property, so serialization reads and writes it directly, with no lock check,
            /// config lookup or change event.
            /// </summary>
            [System.Runtime.Serialization.DataMember]
            internal bool option_android_arch_armv5
            {
                get;
                set;
            }

            [System.Runtime.Serialization.DataMember]
            internal bool option_android_arch_mips
            {
                get;
                set;
            }

            [System.Runtime.Serialization.DataMember]
            internal bool option_android_haptic_effects
            {
                get;
                set;
            }

            [System.Runtime.Serialization.DataMember]
            internal bool option_android_google_services
            {
                get;
                set;
            }

            [System.Runtime.Serialization.DataMember]
            internal bool option_android_google_enable_licensing
            {
                get;
                set;
            }
        }
#endregion

        /// <summary>
        /// Parameterless constructor. The name and version assignments below run after the base
        /// constructor body has finished, so they overwrite whatever the base set for these fields.
        /// </summary>
        public GMAndroidOptions_Model() :
            base()
        {
            this.m_modelName = "GMAndroidOptions";
            // Stamps the version parsed from LatestMVCVersion, so a newly built model reports the
            // current format version.
            this.m_mvcversion = GMAndroidOptions_Model.LatestMVCVersion;
            //c'tor
        }

        //Used for new model creation
        public GMAndroidOptions_Model(System.Guid _id, ModelManager _pModelManager) :
            base(_id, _pModelManager)
        {
            // Same name and version stamping as the parameterless constructor, applied after the
            // base constructor has taken the id and manager.
            this.m_modelName = "GMAndroidOptions";
            this.m_mvcversion = GMAndroidOptions_Model.LatestMVCVersion;
            //c'tor
        }

        //used for cloning
        public GMAndroidOptions_Model(System.Guid _id, ModelManager _pModelManager, GMAndroidOptions_Model _cloneModel) :
            base(_id, _pModelManager, _cloneModel)
        {
            // Only the model name is set here. m_mvcversion keeps whatever the base cloning
            // constructor assigned, unlike the other two constructors, which stamp
            // LatestMVCVersion.
            this.m_modelName = "GMAndroidOptions";
        }

        /// <summary>
        /// Copies state from another model. The base class copies its part first; then, if the
        /// source is also an Android options model, each of the 69 backing fields is compared and
        /// overwritten when it differs. Fields are written directly, so the setters' lock and
        /// delete guards and any config overrides are bypassed. _sendEvents only controls whether
        /// Throw_OnChange runs, not whether the field changes.
        /// </summary>
        override public void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            // Runs first, so base-level state is already updated by the time the change events
            // below are raised.
            base.Copy(_copyModel, _sendEvents);
            //copy function for the model specifically. Will copy all properties from the supplied model

            GMAndroidOptions_Model realModel = _copyModel as GMAndroidOptions_Model;
            // If the source is null or another model type, the as cast gives null and only the
            // base copy happens.
            if (null != realModel)
            {
				// Example: this field is false and the source's is true. The values differ, so the
				// field becomes true, and with _sendEvents left at its default of true one change
				// event for option_android_sync_amazon fires. Equal values are skipped, so
				// unchanged options raise no event.
				if (this.m_option_android_sync_amazon != realModel.m_option_android_sync_amazon){
                    this.m_option_android_sync_amazon = realModel.m_option_android_sync_amazon;
                    // With _sendEvents false the field is still updated; only the notification is
                    // left out, so listeners are not told about the new value.
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_sync_amazon");
                }
				// String fields are compared with C# string equality, which goes by content, so
				// equal text from two different string objects counts as unchanged.
				if (this.m_option_android_display_name != realModel.m_option_android_display_name){
                    this.m_option_android_display_name = realModel.m_option_android_display_name;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_display_name");
                }
				// BuildVersion fields are compared with whatever != operator that type defines, so
				// what counts as a change depends on that operator.
				if (this.m_option_android_version != realModel.m_option_android_version){
                    this.m_option_android_version = realModel.m_option_android_version;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_version");
                }
				if (this.m_option_android_tools_from_version != realModel.m_option_android_tools_from_version){
                    this.m_option_android_tools_from_version = realModel.m_option_android_tools_from_version;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_tools_from_version");
                }
				if (this.m_option_android_build_tools != realModel.m_option_android_build_tools){
                    this.m_option_android_build_tools = realModel.m_option_android_build_tools;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_build_tools");
                }
				if (this.m_option_android_support_lib != realModel.m_option_android_support_lib){
                    this.m_option_android_support_lib = realModel.m_option_android_support_lib;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_support_lib");
                }
				if (this.m_option_android_target_sdk != realModel.m_option_android_target_sdk){
                    this.m_option_android_target_sdk = realModel.m_option_android_target_sdk;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_target_sdk");
                }
				if (this.m_option_android_minimum_sdk != realModel.m_option_android_minimum_sdk){
                    this.m_option_android_minimum_sdk = realModel.m_option_android_minimum_sdk;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_minimum_sdk");
                }
				if (this.m_option_android_compile_sdk != realModel.m_option_android_compile_sdk){
                    this.m_option_android_compile_sdk = realModel.m_option_android_compile_sdk;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_compile_sdk");
                }
				if (this.m_option_android_package_domain != realModel.m_option_android_package_domain){
                    this.m_option_android_package_domain = realModel.m_option_android_package_domain;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_package_domain");
                }
				if (this.m_option_android_package_company != realModel.m_option_android_package_company){
                    this.m_option_android_package_company = realModel.m_option_android_package_company;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_package_company");
                }
				if (this.m_option_android_package_product != realModel.m_option_android_package_product){
                    this.m_option_android_package_product = realModel.m_option_android_package_product;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_package_product");
                }
				if (this.m_option_android_arch_armv7 != realModel.m_option_android_arch_armv7){
                    this.m_option_android_arch_armv7 = realModel.m_option_android_arch_armv7;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_arch_armv7");
                }
				if (this.m_option_android_arch_arm64 != realModel.m_option_android_arch_arm64){
                    this.m_option_android_arch_arm64 = realModel.m_option_android_arch_arm64;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_arch_arm64");
                }
				if (this.m_option_android_arch_x86_64 != realModel.m_option_android_arch_x86_64){
                    this.m_option_android_arch_x86_64 = realModel.m_option_android_arch_x86_64;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_arch_x86_64");
                }
				if (this.m_option_android_orient_portrait != realModel.m_option_android_orient_portrait){
                    this.m_option_android_orient_portrait = realModel.m_option_android_orient_portrait;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_orient_portrait");
                }
				if (this.m_option_android_orient_portrait_flipped != realModel.m_option_android_orient_portrait_flipped){
                    this.m_option_android_orient_portrait_flipped = realModel.m_option_android_orient_portrait_flipped;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_orient_portrait_flipped");
                }
				if (this.m_option_android_orient_landscape != realModel.m_option_android_orient_landscape){
                    this.m_option_android_orient_landscape = realModel.m_option_android_orient_landscape;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_orient_landscape");
                }
				if (this.m_option_android_orient_landscape_flipped != realModel.m_option_android_orient_landscape_flipped){
                    this.m_option_android_orient_landscape_flipped = realModel.m_option_android_orient_landscape_flipped;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_orient_landscape_flipped");
                }
				if (this.m_option_android_gamepad_support != realModel.m_option_android_gamepad_support){
                    this.m_option_android_gamepad_support = realModel.m_option_android_gamepad_support;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_gamepad_support");
                }
				if (this.m_option_android_lint != realModel.m_option_android_lint){
                    this.m_option_android_lint = realModel.m_option_android_lint;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_lint");
                }
				if (this.m_option_android_install_location != realModel.m_option_android_install_location){
                    this.m_option_android_install_location = realModel.m_option_android_install_location;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_install_location");
                }
				if (this.m_option_android_sleep_margin != realModel.m_option_android_sleep_margin){
                    this.m_option_android_sleep_margin = realModel.m_option_android_sleep_margin;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_sleep_margin");
                }
				if (this.m_option_android_splash_screens_landscape != realModel.m_option_android_splash_screens_landscape){
                    this.m_option_android_splash_screens_landscape = realModel.m_option_android_splash_screens_landscape;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_splash_screens_landscape");
                }
				if (this.m_option_android_splash_screens_portrait != realModel.m_option_android_splash_screens_portrait){
                    this.m_option_android_splash_screens_portrait = realModel.m_option_android_splash_screens_portrait;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_splash_screens_portrait");
                }
				if (this.m_option_android_splash_time != realModel.m_option_android_splash_time){
                    this.m_option_android_splash_time = realModel.m_option_android_splash_time;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_splash_time");
                }
				// The Colour comparison also follows that type's own != operator, as with the
				// version field above.
				if (this.m_option_android_splashscreen_background_colour != realModel.m_option_android_splashscreen_background_colour){
                    this.m_option_android_splashscreen_background_colour = realModel.m_option_android_splashscreen_background_colour;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_splashscreen_background_colour");
                }
				if (this.m_option_android_launchscreen_fill != realModel.m_option_android_launchscreen_fill){
                    this.m_option_android_launchscreen_fill = realModel.m_option_android_launchscreen_fill;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_launchscreen_fill");
                }
				if (this.m_option_android_tv_banner != realModel.m_option_android_tv_banner){
                    this.m_option_android_tv_banner = realModel.m_option_android_tv_banner;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_tv_banner");
                }
				if (this.m_option_android_interpolate_pixels != realModel.m_option_android_interpolate_pixels){
                    this.m_option_android_interpolate_pixels = realModel.m_option_android_interpolate_pixels;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_interpolate_pixels");
                }
				if (this.m_option_android_screen_depth != realModel.m_option_android_screen_depth){
                    this.m_option_android_screen_depth = realModel.m_option_android_screen_depth;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_screen_depth");
                }
				if (this.m_option_android_device_support != realModel.m_option_android_device_support){
                    this.m_option_android_device_support = realModel.m_option_android_device_support;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_device_support");
                }
				if (this.m_option_android_scale != realModel.m_option_android_scale){
                    this.m_option_android_scale = realModel.m_option_android_scale;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_scale");
                }
				if (this.m_option_android_texture_page != realModel.m_option_android_texture_page){
                    this.m_option_android_texture_page = realModel.m_option_android_texture_page;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_texture_page");
                }
				if (this.m_option_android_icon_ldpi != realModel.m_option_android_icon_ldpi){
                    this.m_option_android_icon_ldpi = realModel.m_option_android_icon_ldpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_ldpi");
                }
				if (this.m_option_android_icon_mdpi != realModel.m_option_android_icon_mdpi){
                    this.m_option_android_icon_mdpi = realModel.m_option_android_icon_mdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_mdpi");
                }
				if (this.m_option_android_icon_hdpi != realModel.m_option_android_icon_hdpi){
                    this.m_option_android_icon_hdpi = realModel.m_option_android_icon_hdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_hdpi");
                }
				if (this.m_option_android_icon_xhdpi != realModel.m_option_android_icon_xhdpi){
                    this.m_option_android_icon_xhdpi = realModel.m_option_android_icon_xhdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_xhdpi");
                }
				if (this.m_option_android_icon_xxhdpi != realModel.m_option_android_icon_xxhdpi){
                    this.m_option_android_icon_xxhdpi = realModel.m_option_android_icon_xxhdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_xxhdpi");
                }
				if (this.m_option_android_icon_xxxhdpi != realModel.m_option_android_icon_xxxhdpi){
                    this.m_option_android_icon_xxxhdpi = realModel.m_option_android_icon_xxxhdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_xxxhdpi");
                }
				if (this.m_option_android_icon_adaptive_generate != realModel.m_option_android_icon_adaptive_generate){
                    this.m_option_android_icon_adaptive_generate = realModel.m_option_android_icon_adaptive_generate;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptive_generate");
                }
				if (this.m_option_android_icon_adaptive_ldpi != realModel.m_option_android_icon_adaptive_ldpi){
                    this.m_option_android_icon_adaptive_ldpi = realModel.m_option_android_icon_adaptive_ldpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptive_ldpi");
                }
				if (this.m_option_android_icon_adaptive_mdpi != realModel.m_option_android_icon_adaptive_mdpi){
                    this.m_option_android_icon_adaptive_mdpi = realModel.m_option_android_icon_adaptive_mdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptive_mdpi");
                }
				if (this.m_option_android_icon_adaptive_hdpi != realModel.m_option_android_icon_adaptive_hdpi){
                    this.m_option_android_icon_adaptive_hdpi = realModel.m_option_android_icon_adaptive_hdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptive_hdpi");
                }
				if (this.m_option_android_icon_adaptive_xhdpi != realModel.m_option_android_icon_adaptive_xhdpi){
                    this.m_option_android_icon_adaptive_xhdpi = realModel.m_option_android_icon_adaptive_xhdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptive_xhdpi");
                }
				if (this.m_option_android_icon_adaptive_xxhdpi != realModel.m_option_android_icon_adaptive_xxhdpi){
                    this.m_option_android_icon_adaptive_xxhdpi = realModel.m_option_android_icon_adaptive_xxhdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptive_xxhdpi");
                }
				if (this.m_option_android_icon_adaptive_xxxhdpi != realModel.m_option_android_icon_adaptive_xxxhdpi){
                    this.m_option_android_icon_adaptive_xxxhdpi = realModel.m_option_android_icon_adaptive_xxxhdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptive_xxxhdpi");
                }
				if (this.m_option_android_icon_adaptivebg_ldpi != realModel.m_option_android_icon_adaptivebg_ldpi){
                    this.m_option_android_icon_adaptivebg_ldpi = realModel.m_option_android_icon_adaptivebg_ldpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptivebg_ldpi");
                }
				if (this.m_option_android_icon_adaptivebg_mdpi != realModel.m_option_android_icon_adaptivebg_mdpi){
                    this.m_option_android_icon_adaptivebg_mdpi = realModel.m_option_android_icon_adaptivebg_mdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptivebg_mdpi");
                }
				if (this.m_option_android_icon_adaptivebg_hdpi != realModel.m_option_android_icon_adaptivebg_hdpi){
                    this.m_option_android_icon_adaptivebg_hdpi = realModel.m_option_android_icon_adaptivebg_hdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptivebg_hdpi");
                }
				if (this.m_option_android_icon_adaptivebg_xhdpi != realModel.m_option_android_icon_adaptivebg_xhdpi){
                    this.m_option_android_icon_adaptivebg_xhdpi = realModel.m_option_android_icon_adaptivebg_xhdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptivebg_xhdpi");
                }
				if (this.m_option_android_icon_adaptivebg_xxhdpi != realModel.m_option_android_icon_adaptivebg_xxhdpi){
                    this.m_option_android_icon_adaptivebg_xxhdpi = realModel.m_option_android_icon_adaptivebg_xxhdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptivebg_xxhdpi");
                }
				if (this.m_option_android_icon_adaptivebg_xxxhdpi != realModel.m_option_android_icon_adaptivebg_xxxhdpi){
                    this.m_option_android_icon_adaptivebg_xxxhdpi = realModel.m_option_android_icon_adaptivebg_xxxhdpi;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_icon_adaptivebg_xxxhdpi");
                }
				if (this.m_option_android_use_facebook != realModel.m_option_android_use_facebook){
                    this.m_option_android_use_facebook = realModel.m_option_android_use_facebook;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_use_facebook");
                }
				if (this.m_option_android_facebook_id != realModel.m_option_android_facebook_id){
                    this.m_option_android_facebook_id = realModel.m_option_android_facebook_id;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_facebook_id");
                }
				if (this.m_option_android_facebook_app_display_name != realModel.m_option_android_facebook_app_display_name){
                    this.m_option_android_facebook_app_display_name = realModel.m_option_android_facebook_app_display_name;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_facebook_app_display_name");
                }
				if (this.m_option_android_google_cloud_saving != realModel.m_option_android_google_cloud_saving){
                    this.m_option_android_google_cloud_saving = realModel.m_option_android_google_cloud_saving;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_google_cloud_saving");
                }
				if (this.m_option_android_google_services_app_id != realModel.m_option_android_google_services_app_id){
                    this.m_option_android_google_services_app_id = realModel.m_option_android_google_services_app_id;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_google_services_app_id");
                }
				if (this.m_option_android_permission_write_external_storage != realModel.m_option_android_permission_write_external_storage){
                    this.m_option_android_permission_write_external_storage = realModel.m_option_android_permission_write_external_storage;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_permission_write_external_storage");
                }
				if (this.m_option_android_permission_read_phone_state != realModel.m_option_android_permission_read_phone_state){
                    this.m_option_android_permission_read_phone_state = realModel.m_option_android_permission_read_phone_state;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_permission_read_phone_state");
                }
				if (this.m_option_android_permission_network_state != realModel.m_option_android_permission_network_state){
                    this.m_option_android_permission_network_state = realModel.m_option_android_permission_network_state;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_permission_network_state");
                }
				if (this.m_option_android_permission_internet != realModel.m_option_android_permission_internet){
                    this.m_option_android_permission_internet = realModel.m_option_android_permission_internet;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_permission_internet");
                }
				if (this.m_option_android_permission_bluetooth != realModel.m_option_android_permission_bluetooth){
                    this.m_option_android_permission_bluetooth = realModel.m_option_android_permission_bluetooth;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_permission_bluetooth");
                }
				if (this.m_option_android_permission_record_audio != realModel.m_option_android_permission_record_audio){
                    this.m_option_android_permission_record_audio = realModel.m_option_android_permission_record_audio;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_permission_record_audio");
                }
				if (this.m_option_android_application_tag_inject != realModel.m_option_android_application_tag_inject){
                    this.m_option_android_application_tag_inject = realModel.m_option_android_application_tag_inject;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_application_tag_inject");
                }
				if (this.m_option_android_google_apk_expansion != realModel.m_option_android_google_apk_expansion){
                    this.m_option_android_google_apk_expansion = realModel.m_option_android_google_apk_expansion;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_google_apk_expansion");
                }
				if (this.m_option_android_google_dynamic_asset_delivery != realModel.m_option_android_google_dynamic_asset_delivery){
                    this.m_option_android_google_dynamic_asset_delivery = realModel.m_option_android_google_dynamic_asset_delivery;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_google_dynamic_asset_delivery");
                }
				if (this.m_option_android_google_licensing_public_key != realModel.m_option_android_google_licensing_public_key){
                    this.m_option_android_google_licensing_public_key = realModel.m_option_android_google_licensing_public_key;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_google_licensing_public_key");
                }
				// Last of the 69 transfers. A new option needs its own block here, another in
				// OverwriteWithModel and its field, or it will not be carried between models.
				if (this.m_option_android_tv_isgame != realModel.m_option_android_tv_isgame){
                    this.m_option_android_tv_isgame = realModel.m_option_android_tv_isgame;
                    if(_sendEvents)
                        this.Throw_OnChange("option_android_tv_isgame");
                }
            }
        }

        //This function applies the supplied model data on top of the current model data
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            // The base applies its part first and is handed the same list, so any entries it adds
            // come before the ones added below.
            base.OverwriteWithModel(_copyModel, _changeList);
            // A source of another type leaves this class's fields untouched.
            GMAndroidOptions_Model realModel = _copyModel as GMAndroidOptions_Model;
            if (null != realModel)
            {
				// Like Copy, this compares and writes raw backing fields and skips the lock,
				// delete and config checks. Instead of raising events, it records which option
				// changed. The list must be non-null whenever any field differs, since calling Add
				// on null would throw.
				if (this.m_option_android_sync_amazon != realModel.m_option_android_sync_amazon)
                {
                    this.m_option_android_sync_amazon = realModel.m_option_android_sync_amazon;
                    // Each entry holds this model and the property name string. For example, a
                    // source that differs only in sync_amazon adds exactly one entry.
                    _changeList.Add(new ModelPropertyChange(this, "option_android_sync_amazon"));
                }
				if (this.m_option_android_display_name != realModel.m_option_android_display_name)
                {
                    this.m_option_android_display_name = realModel.m_option_android_display_name;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_display_name"));
                }
				// Whether the BuildVersion differs is decided by that type's != operator, as in
				// Copy.
				if (this.m_option_android_version != realModel.m_option_android_version)
                {
                    this.m_option_android_version = realModel.m_option_android_version;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_version"));
                }
				if (this.m_option_android_tools_from_version != realModel.m_option_android_tools_from_version)
                {
                    this.m_option_android_tools_from_version = realModel.m_option_android_tools_from_version;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_tools_from_version"));
                }
				if (this.m_option_android_build_tools != realModel.m_option_android_build_tools)
                {
                    this.m_option_android_build_tools = realModel.m_option_android_build_tools;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_build_tools"));
                }
				if (this.m_option_android_support_lib != realModel.m_option_android_support_lib)
                {
                    this.m_option_android_support_lib = realModel.m_option_android_support_lib;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_support_lib"));
                }
				if (this.m_option_android_target_sdk != realModel.m_option_android_target_sdk)
                {
                    this.m_option_android_target_sdk = realModel.m_option_android_target_sdk;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_target_sdk"));
                }
				if (this.m_option_android_minimum_sdk != realModel.m_option_android_minimum_sdk)
                {
                    this.m_option_android_minimum_sdk = realModel.m_option_android_minimum_sdk;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_minimum_sdk"));
                }
				if (this.m_option_android_compile_sdk != realModel.m_option_android_compile_sdk)
                {
                    this.m_option_android_compile_sdk = realModel.m_option_android_compile_sdk;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_compile_sdk"));
                }
				if (this.m_option_android_package_domain != realModel.m_option_android_package_domain)
                {
                    this.m_option_android_package_domain = realModel.m_option_android_package_domain;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_package_domain"));
                }
				if (this.m_option_android_package_company != realModel.m_option_android_package_company)
                {
                    this.m_option_android_package_company = realModel.m_option_android_package_company;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_package_company"));
                }
				if (this.m_option_android_package_product != realModel.m_option_android_package_product)
                {
                    this.m_option_android_package_product = realModel.m_option_android_package_product;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_package_product"));
                }
				if (this.m_option_android_arch_armv7 != realModel.m_option_android_arch_armv7)
                {
                    this.m_option_android_arch_armv7 = realModel.m_option_android_arch_armv7;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_arch_armv7"));
                }
				if (this.m_option_android_arch_arm64 != realModel.m_option_android_arch_arm64)
                {
                    this.m_option_android_arch_arm64 = realModel.m_option_android_arch_arm64;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_arch_arm64"));
                }
				if (this.m_option_android_arch_x86_64 != realModel.m_option_android_arch_x86_64)
                {
                    this.m_option_android_arch_x86_64 = realModel.m_option_android_arch_x86_64;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_arch_x86_64"));
                }
				if (this.m_option_android_orient_portrait != realModel.m_option_android_orient_portrait)
                {
                    this.m_option_android_orient_portrait = realModel.m_option_android_orient_portrait;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_orient_portrait"));
                }
				if (this.m_option_android_orient_portrait_flipped != realModel.m_option_android_orient_portrait_flipped)
                {
                    this.m_option_android_orient_portrait_flipped = realModel.m_option_android_orient_portrait_flipped;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_orient_portrait_flipped"));
                }
				if (this.m_option_android_orient_landscape != realModel.m_option_android_orient_landscape)
                {
                    this.m_option_android_orient_landscape = realModel.m_option_android_orient_landscape;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_orient_landscape"));
                }
				if (this.m_option_android_orient_landscape_flipped != realModel.m_option_android_orient_landscape_flipped)
                {
                    this.m_option_android_orient_landscape_flipped = realModel.m_option_android_orient_landscape_flipped;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_orient_landscape_flipped"));
                }
				if (this.m_option_android_gamepad_support != realModel.m_option_android_gamepad_support)
                {
                    this.m_option_android_gamepad_support = realModel.m_option_android_gamepad_support;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_gamepad_support"));
                }
				if (this.m_option_android_lint != realModel.m_option_android_lint)
                {
                    this.m_option_android_lint = realModel.m_option_android_lint;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_lint"));
                }
				if (this.m_option_android_install_location != realModel.m_option_android_install_location)
                {
                    this.m_option_android_install_location = realModel.m_option_android_install_location;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_install_location"));
                }
				if (this.m_option_android_sleep_margin != realModel.m_option_android_sleep_margin)
                {
                    this.m_option_android_sleep_margin = realModel.m_option_android_sleep_margin;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_sleep_margin"));
                }
				if (this.m_option_android_splash_screens_landscape != realModel.m_option_android_splash_screens_landscape)
                {
                    this.m_option_android_splash_screens_landscape = realModel.m_option_android_splash_screens_landscape;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_splash_screens_landscape"));
                }
				if (this.m_option_android_splash_screens_portrait != realModel.m_option_android_splash_screens_portrait)
                {
                    this.m_option_android_splash_screens_portrait = realModel.m_option_android_splash_screens_portrait;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_splash_screens_portrait"));
                }
				if (this.m_option_android_splash_time != realModel.m_option_android_splash_time)
                {
                    this.m_option_android_splash_time = realModel.m_option_android_splash_time;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_splash_time"));
                }
				if (this.m_option_android_splashscreen_background_colour != realModel.m_option_android_splashscreen_background_colour)
                {
                    this.m_option_android_splashscreen_background_colour = realModel.m_option_android_splashscreen_background_colour;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_splashscreen_background_colour"));
                }
				if (this.m_option_android_launchscreen_fill != realModel.m_option_android_launchscreen_fill)
                {
                    this.m_option_android_launchscreen_fill = realModel.m_option_android_launchscreen_fill;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_launchscreen_fill"));
                }
				if (this.m_option_android_tv_banner != realModel.m_option_android_tv_banner)
                {
                    this.m_option_android_tv_banner = realModel.m_option_android_tv_banner;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_tv_banner"));
                }
				if (this.m_option_android_interpolate_pixels != realModel.m_option_android_interpolate_pixels)
                {
                    this.m_option_android_interpolate_pixels = realModel.m_option_android_interpolate_pixels;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_interpolate_pixels"));
                }
				if (this.m_option_android_screen_depth != realModel.m_option_android_screen_depth)
                {
                    this.m_option_android_screen_depth = realModel.m_option_android_screen_depth;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_screen_depth"));
                }
				if (this.m_option_android_device_support != realModel.m_option_android_device_support)
                {
                    this.m_option_android_device_support = realModel.m_option_android_device_support;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_device_support"));
                }
				if (this.m_option_android_scale != realModel.m_option_android_scale)
                {
                    this.m_option_android_scale = realModel.m_option_android_scale;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_scale"));
                }
				if (this.m_option_android_texture_page != realModel.m_option_android_texture_page)
                {
                    this.m_option_android_texture_page = realModel.m_option_android_texture_page;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_texture_page"));
                }
				if (this.m_option_android_icon_ldpi != realModel.m_option_android_icon_ldpi)
                {
                    this.m_option_android_icon_ldpi = realModel.m_option_android_icon_ldpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_ldpi"));
                }
				if (this.m_option_android_icon_mdpi != realModel.m_option_android_icon_mdpi)
                {
                    this.m_option_android_icon_mdpi = realModel.m_option_android_icon_mdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_mdpi"));
                }
				if (this.m_option_android_icon_hdpi != realModel.m_option_android_icon_hdpi)
                {
                    this.m_option_android_icon_hdpi = realModel.m_option_android_icon_hdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_hdpi"));
                }
				if (this.m_option_android_icon_xhdpi != realModel.m_option_android_icon_xhdpi)
                {
                    this.m_option_android_icon_xhdpi = realModel.m_option_android_icon_xhdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_xhdpi"));
                }
				if (this.m_option_android_icon_xxhdpi != realModel.m_option_android_icon_xxhdpi)
                {
                    this.m_option_android_icon_xxhdpi = realModel.m_option_android_icon_xxhdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_xxhdpi"));
                }
				if (this.m_option_android_icon_xxxhdpi != realModel.m_option_android_icon_xxxhdpi)
                {
                    this.m_option_android_icon_xxxhdpi = realModel.m_option_android_icon_xxxhdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_xxxhdpi"));
                }
				if (this.m_option_android_icon_adaptive_generate != realModel.m_option_android_icon_adaptive_generate)
                {
                    this.m_option_android_icon_adaptive_generate = realModel.m_option_android_icon_adaptive_generate;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptive_generate"));
                }
				if (this.m_option_android_icon_adaptive_ldpi != realModel.m_option_android_icon_adaptive_ldpi)
                {
                    this.m_option_android_icon_adaptive_ldpi = realModel.m_option_android_icon_adaptive_ldpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptive_ldpi"));
                }
				if (this.m_option_android_icon_adaptive_mdpi != realModel.m_option_android_icon_adaptive_mdpi)
                {
                    this.m_option_android_icon_adaptive_mdpi = realModel.m_option_android_icon_adaptive_mdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptive_mdpi"));
                }
				if (this.m_option_android_icon_adaptive_hdpi != realModel.m_option_android_icon_adaptive_hdpi)
                {
                    this.m_option_android_icon_adaptive_hdpi = realModel.m_option_android_icon_adaptive_hdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptive_hdpi"));
                }
				if (this.m_option_android_icon_adaptive_xhdpi != realModel.m_option_android_icon_adaptive_xhdpi)
                {
                    this.m_option_android_icon_adaptive_xhdpi = realModel.m_option_android_icon_adaptive_xhdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptive_xhdpi"));
                }
				if (this.m_option_android_icon_adaptive_xxhdpi != realModel.m_option_android_icon_adaptive_xxhdpi)
                {
                    this.m_option_android_icon_adaptive_xxhdpi = realModel.m_option_android_icon_adaptive_xxhdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptive_xxhdpi"));
                }
				if (this.m_option_android_icon_adaptive_xxxhdpi != realModel.m_option_android_icon_adaptive_xxxhdpi)
                {
                    this.m_option_android_icon_adaptive_xxxhdpi = realModel.m_option_android_icon_adaptive_xxxhdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptive_xxxhdpi"));
                }
				if (this.m_option_android_icon_adaptivebg_ldpi != realModel.m_option_android_icon_adaptivebg_ldpi)
                {
                    this.m_option_android_icon_adaptivebg_ldpi = realModel.m_option_android_icon_adaptivebg_ldpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptivebg_ldpi"));
                }
				if (this.m_option_android_icon_adaptivebg_mdpi != realModel.m_option_android_icon_adaptivebg_mdpi)
                {
                    this.m_option_android_icon_adaptivebg_mdpi = realModel.m_option_android_icon_adaptivebg_mdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptivebg_mdpi"));
                }
				if (this.m_option_android_icon_adaptivebg_hdpi != realModel.m_option_android_icon_adaptivebg_hdpi)
                {
                    this.m_option_android_icon_adaptivebg_hdpi = realModel.m_option_android_icon_adaptivebg_hdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptivebg_hdpi"));
                }
				if (this.m_option_android_icon_adaptivebg_xhdpi != realModel.m_option_android_icon_adaptivebg_xhdpi)
                {
                    this.m_option_android_icon_adaptivebg_xhdpi = realModel.m_option_android_icon_adaptivebg_xhdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptivebg_xhdpi"));
                }
				if (this.m_option_android_icon_adaptivebg_xxhdpi != realModel.m_option_android_icon_adaptivebg_xxhdpi)
                {
                    this.m_option_android_icon_adaptivebg_xxhdpi = realModel.m_option_android_icon_adaptivebg_xxhdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptivebg_xxhdpi"));
                }
				if (this.m_option_android_icon_adaptivebg_xxxhdpi != realModel.m_option_android_icon_adaptivebg_xxxhdpi)
                {
                    this.m_option_android_icon_adaptivebg_xxxhdpi = realModel.m_option_android_icon_adaptivebg_xxxhdpi;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_icon_adaptivebg_xxxhdpi"));
                }
				if (this.m_option_android_use_facebook != realModel.m_option_android_use_facebook)
                {
                    this.m_option_android_use_facebook = realModel.m_option_android_use_facebook;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_use_facebook"));
                }
				if (this.m_option_android_facebook_id != realModel.m_option_android_facebook_id)
                {
                    this.m_option_android_facebook_id = realModel.m_option_android_facebook_id;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_facebook_id"));
                }
				if (this.m_option_android_facebook_app_display_name != realModel.m_option_android_facebook_app_display_name)
                {
                    this.m_option_android_facebook_app_display_name = realModel.m_option_android_facebook_app_display_name;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_facebook_app_display_name"));
                }
				if (this.m_option_android_google_cloud_saving != realModel.m_option_android_google_cloud_saving)
                {
                    this.m_option_android_google_cloud_saving = realModel.m_option_android_google_cloud_saving;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_google_cloud_saving"));
                }
				if (this.m_option_android_google_services_app_id != realModel.m_option_android_google_services_app_id)
                {
                    this.m_option_android_google_services_app_id = realModel.m_option_android_google_services_app_id;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_google_services_app_id"));
                }
				if (this.m_option_android_permission_write_external_storage != realModel.m_option_android_permission_write_external_storage)
                {
                    this.m_option_android_permission_write_external_storage = realModel.m_option_android_permission_write_external_storage;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_permission_write_external_storage"));
                }
				if (this.m_option_android_permission_read_phone_state != realModel.m_option_android_permission_read_phone_state)
                {
                    this.m_option_android_permission_read_phone_state = realModel.m_option_android_permission_read_phone_state;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_permission_read_phone_state"));
                }
				if (this.m_option_android_permission_network_state != realModel.m_option_android_permission_network_state)
                {
                    this.m_option_android_permission_network_state = realModel.m_option_android_permission_network_state;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_permission_network_state"));
                }
				if (this.m_option_android_permission_internet != realModel.m_option_android_permission_internet)
                {
                    this.m_option_android_permission_internet = realModel.m_option_android_permission_internet;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_permission_internet"));
                }
				if (this.m_option_android_permission_bluetooth != realModel.m_option_android_permission_bluetooth)
                {
                    this.m_option_android_permission_bluetooth = realModel.m_option_android_permission_bluetooth;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_permission_bluetooth"));
                }
				if (this.m_option_android_permission_record_audio != realModel.m_option_android_permission_record_audio)
                {
                    this.m_option_android_permission_record_audio = realModel.m_option_android_permission_record_audio;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_permission_record_audio"));
                }
				if (this.m_option_android_application_tag_inject != realModel.m_option_android_application_tag_inject)
                {
                    this.m_option_android_application_tag_inject = realModel.m_option_android_application_tag_inject;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_application_tag_inject"));
                }
				if (this.m_option_android_google_apk_expansion != realModel.m_option_android_google_apk_expansion)
                {
                    this.m_option_android_google_apk_expansion = realModel.m_option_android_google_apk_expansion;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_google_apk_expansion"));
                }
				if (this.m_option_android_google_dynamic_asset_delivery != realModel.m_option_android_google_dynamic_asset_delivery)
                {
                    this.m_option_android_google_dynamic_asset_delivery = realModel.m_option_android_google_dynamic_asset_delivery;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_google_dynamic_asset_delivery"));
                }
				if (this.m_option_android_google_licensing_public_key != realModel.m_option_android_google_licensing_public_key)
                {
                    this.m_option_android_google_licensing_public_key = realModel.m_option_android_google_licensing_public_key;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_google_licensing_public_key"));
                }
				// Last block; the list grows by one entry for each of the 69 options that actually
				// differed.
				if (this.m_option_android_tv_isgame != realModel.m_option_android_tv_isgame)
                {
                    this.m_option_android_tv_isgame = realModel.m_option_android_tv_isgame;
                    _changeList.Add(new ModelPropertyChange(this, "option_android_tv_isgame"));
                }
            }
        }

        /// <summary>
        /// Returns only what the base collects; this model adds no child models of its own.
        /// </summary>
        override public List<ModelBase> AllSubMVCModels()
        {
            return base.AllSubMVCModels();
        }

        /// <summary>
        /// Called lazily by the controller property when m_controller is null. CreateAccess is
        /// given the controller type, and its result is stored for later reads.
        /// </summary>
        override protected void CreateController()
        {
            this.m_controller = this.CreateAccess(typeof(GMAndroidOptions_Controller));
        }

        /// <summary>
        /// Called lazily by the view property; the created object is kept in m_view.
        /// </summary>
        override protected void CreateView()
        {
            this.m_view = this.CreateAccess(typeof(GMAndroidOptions_View));
        }

        /// <summary>
        /// Only forwards to the base. This class holds no collections or sub-model references of
        /// its own to clear when the model leaves the manager.
        /// </summary>
        override internal void DeleteMVCObjectReferences()
        {
            base.DeleteMVCObjectReferences();
            //Function used by files to run whatever cleanup is needed to clear references when the model is removed from the main model manager
        }

        /// <summary>
        /// Forwards to the base, with no extra cleanup for this class's own fields.
        /// </summary>
        override internal void DestroyMVCObjectReferences()
        {
            base.DestroyMVCObjectReferences();
            //Function used by files to run whatever cleanup is needed to destroy references when the model is destroyed
        }

        /// <summary>
        /// Also a pass-through; this class's fields need no separate disposal here.
        /// </summary>
        override internal void DisposeMVCObjectReferences()
        {
            base.DisposeMVCObjectReferences();
            //Function used by files to run whatever cleanup is needed to destroy references when the model is destroyed
        }

        /// <summary>
        /// Pass-through, since this model has no collection properties of its own to push a config
        /// onto.
        /// </summary>
        override internal void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName);
        }

        /// <summary>
        /// Pass-through, the counterpart of the push above.
        /// </summary>
        override internal void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

        /// <summary>
        /// Left empty: calls routed here do nothing for this model and do not reach the base
        /// implementation.
        /// </summary>
        override protected void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
            //allow multiple MVC configs to use same code
        }

        /// <summary>
        /// Empty because this model has no sub-models whose config deltas would need adding to the
        /// dictionary.
        /// </summary>
        override protected void AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, ConfigDelta>> _configDeltas)
        {
        }

        /// <summary>
        /// Brings loaded values into a usable state, then calls the base Finalise last. Every
        /// repair is an assignment through a property setter, so on a locked or deleted model the
        /// repairs are dropped. On an unlocked model, each real change goes through
        /// SetConfigProperty and raises a change event. The checks read through the getters, so a
        /// value supplied by an active config is the one tested.
        /// </summary>
        override public void Finalise()
        {
            // Make sure the properties are valid
            if (null == this.option_android_splashscreen_background_colour)
                this.option_android_splashscreen_background_colour = new Colour(0xffffffff);
            // A null support library value becomes an empty string. A value that is already empty
            // compares equal in the setter and raises no event.
            if (string.IsNullOrEmpty(this.option_android_support_lib))
            {
                this.option_android_support_lib = "";
            }
            // Uses IsNullOrEmpty, so a whitespace-only banner path is left as it is.
            if (String.IsNullOrEmpty(this.option_android_tv_banner))
                this.option_android_tv_banner = "${base_options_dir}\\android\\tv_banner.png";
            // Unconditional: every Finalise call on an unlocked model sets this flag to true,
            // raising an event only when it was false.
            this.option_android_tv_isgame = true;
            // Splash and standard icon paths use IsNullOrWhiteSpace. For example, "  " becomes the
            // landscape default shown on the next line.
            if (string.IsNullOrWhiteSpace(this.option_android_splash_screens_landscape))
                this.option_android_splash_screens_landscape = "${base_options_dir}\\android\\splash\\landscape.png";
            if (string.IsNullOrWhiteSpace(this.option_android_splash_screens_portrait))
                this.option_android_splash_screens_portrait = "${base_options_dir}\\android\\splash\\portrait.png";
            // The six standard icon checks follow the same whitespace rule, each restoring the
            // literal that also appears in its field initializer.
            if (string.IsNullOrWhiteSpace(this.option_android_icon_ldpi))
                this.option_android_icon_ldpi = "${base_options_dir}\\android\\icons\\ldpi.png";
            if (string.IsNullOrWhiteSpace(this.option_android_icon_mdpi))
                this.option_android_icon_mdpi = "${base_options_dir}\\android\\icons\\mdpi.png";
            if (string.IsNullOrWhiteSpace(this.option_android_icon_hdpi))
                this.option_android_icon_hdpi = "${base_options_dir}\\android\\icons\\hdpi.png";
            if (string.IsNullOrWhiteSpace(this.option_android_icon_xhdpi))
                this.option_android_icon_xhdpi = "${base_options_dir}\\android\\icons\\xhdpi.png";
            if (string.IsNullOrWhiteSpace(this.option_android_icon_xxhdpi))
                this.option_android_icon_xxhdpi = "${base_options_dir}\\android\\icons\\xxhdpi.png";
            if (string.IsNullOrWhiteSpace(this.option_android_icon_xxxhdpi))
                this.option_android_icon_xxxhdpi = "${base_options_dir}\\android\\icons\\xxxhdpi.png";
            // The adaptive foreground and background sets use IsNullOrEmpty instead, so a value of
            // " " for the adaptive ldpi icon survives this step.
            if (string.IsNullOrEmpty(this.option_android_icon_adaptive_ldpi))
                this.option_android_icon_adaptive_ldpi = "${base_options_dir}\\android\\icons_adaptive\\ldpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptive_mdpi))
                this.option_android_icon_adaptive_mdpi = "${base_options_dir}\\android\\icons_adaptive\\mdpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptive_hdpi))
                this.option_android_icon_adaptive_hdpi = "${base_options_dir}\\android\\icons_adaptive\\hdpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptive_xhdpi))
                this.option_android_icon_adaptive_xhdpi = "${base_options_dir}\\android\\icons_adaptive\\xhdpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptive_xxhdpi))
                this.option_android_icon_adaptive_xxhdpi = "${base_options_dir}\\android\\icons_adaptive\\xxhdpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptive_xxxhdpi))
                this.option_android_icon_adaptive_xxxhdpi = "${base_options_dir}\\android\\icons_adaptive\\xxxhdpi.png";
            // Background set, with the same IsNullOrEmpty rule as the foreground set above.
            if (string.IsNullOrEmpty(this.option_android_icon_adaptivebg_ldpi))
                this.option_android_icon_adaptivebg_ldpi = "${base_options_dir}\\android\\icons_adaptivebg\\ldpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptivebg_mdpi))
                this.option_android_icon_adaptivebg_mdpi = "${base_options_dir}\\android\\icons_adaptivebg\\mdpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptivebg_hdpi))
                this.option_android_icon_adaptivebg_hdpi = "${base_options_dir}\\android\\icons_adaptivebg\\hdpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptivebg_xhdpi))
                this.option_android_icon_adaptivebg_xhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xhdpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptivebg_xxhdpi))
                this.option_android_icon_adaptivebg_xxhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xxhdpi.png";
            if (string.IsNullOrEmpty(this.option_android_icon_adaptivebg_xxxhdpi))
                this.option_android_icon_adaptivebg_xxxhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xxxhdpi.png";

            // Called after the option repairs, so base Finalise logic sees the corrected values.
            base.Finalise();
        }

        /// <summary>
        /// Checks 21 stored image paths one at a time: the banner, two splashes, six icons, six
        /// adaptive and six adaptive background paths. A path is replaced with its default when the
        /// file system call reports FileNotFound. Any other result leaves the path as it is. Each
        /// check takes the result of wait() before the next one starts, and all 21 run in sequence
        /// before base.FixDeprecatedValues.
        /// </summary>
        override public void FixDeprecatedValues()
        {
            // Resolve deprecated file paths to current equivalents.
            {
                // The path is read through the getter, so a value supplied by a config is the one
                // checked, and it is passed with two null arguments. A reset goes through the
                // setter, so it is dropped on a locked or deleted model and otherwise raises a
                // change event.
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_tv_banner, null, null).wait())
                    this.option_android_tv_banner = "${base_options_dir}\\android\\tv_banner.png";
            }
            {
                // Splash paths get the same check. If a path that already equals its default is
                // reported missing, it is set to the same text again, which the setter treats as
                // no change.
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_splash_screens_landscape, null, null).wait())
                    this.option_android_splash_screens_landscape = "${base_options_dir}\\android\\splash\\landscape.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_splash_screens_portrait, null, null).wait())
                    this.option_android_splash_screens_portrait = "${base_options_dir}\\android\\splash\\portrait.png";
            }
            {
                // Standard icon paths are checked in ascending order, ldpi through xxxhdpi.
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_ldpi, null, null).wait())
                    this.option_android_icon_ldpi = "${base_options_dir}\\android\\icons\\ldpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_mdpi, null, null).wait())
                    this.option_android_icon_mdpi = "${base_options_dir}\\android\\icons\\mdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_hdpi, null, null).wait())
                    this.option_android_icon_hdpi = "${base_options_dir}\\android\\icons\\hdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_xhdpi, null, null).wait())
                    this.option_android_icon_xhdpi = "${base_options_dir}\\android\\icons\\xhdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_xxhdpi, null, null).wait())
                    this.option_android_icon_xxhdpi = "${base_options_dir}\\android\\icons\\xxhdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_xxxhdpi, null, null).wait())
                    this.option_android_icon_xxxhdpi = "${base_options_dir}\\android\\icons\\xxxhdpi.png";
            }
            {
                // Adaptive foreground paths follow the same check and reset pattern.
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptive_ldpi, null, null).wait())
                    this.option_android_icon_adaptive_ldpi = "${base_options_dir}\\android\\icons_adaptive\\ldpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptive_mdpi, null, null).wait())
                    this.option_android_icon_adaptive_mdpi = "${base_options_dir}\\android\\icons_adaptive\\mdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptive_hdpi, null, null).wait())
                    this.option_android_icon_adaptive_hdpi = "${base_options_dir}\\android\\icons_adaptive\\hdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptive_xhdpi, null, null).wait())
                    this.option_android_icon_adaptive_xhdpi = "${base_options_dir}\\android\\icons_adaptive\\xhdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptive_xxhdpi, null, null).wait())
                    this.option_android_icon_adaptive_xxhdpi = "${base_options_dir}\\android\\icons_adaptive\\xxhdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptive_xxxhdpi, null, null).wait())
                    this.option_android_icon_adaptive_xxxhdpi = "${base_options_dir}\\android\\icons_adaptive\\xxxhdpi.png";
            }
            {
                // Adaptive background paths are the last six of the 21 checks.
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptivebg_ldpi, null, null).wait())
                    this.option_android_icon_adaptivebg_ldpi = "${base_options_dir}\\android\\icons_adaptivebg\\ldpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptivebg_mdpi, null, null).wait())
                    this.option_android_icon_adaptivebg_mdpi = "${base_options_dir}\\android\\icons_adaptivebg\\mdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptivebg_hdpi, null, null).wait())
                    this.option_android_icon_adaptivebg_hdpi = "${base_options_dir}\\android\\icons_adaptivebg\\hdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptivebg_xhdpi, null, null).wait())
                    this.option_android_icon_adaptivebg_xhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xhdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptivebg_xxhdpi, null, null).wait())
                    this.option_android_icon_adaptivebg_xxhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xxhdpi.png";
            }
            {
                if (global::Core.CoreOS.FileAPI.FileError.FileNotFound == SolbeTec.FileAPI.FileSystem.FileExists(this.option_android_icon_adaptivebg_xxxhdpi, null, null).wait())
                    this.option_android_icon_adaptivebg_xxxhdpi = "${base_options_dir}\\android\\icons_adaptivebg\\xxxhdpi.png";
            }

            // Base handling runs after this class's paths are settled.
            base.FixDeprecatedValues();
        }

        /// <summary>
        /// Hides the base Clone with a typed version; the cast throws InvalidCastException if the
        /// base returns an object of another type.
        /// </summary>
        new public GMAndroidOptions_Model Clone()
        {
            return (GMAndroidOptions_Model)base.Clone();
        }
    }
}
