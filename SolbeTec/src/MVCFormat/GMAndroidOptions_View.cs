/*
 * Exposes a GMAndroidOptions_Model as a read-only object for the Android export settings. Every
 * option getter reads the same-named member of the model through objectModel at the moment it is
 * called, so nothing is cached here and each read shows the model's current value. The class has
 * no setters, so it cannot change the model. The model is handed to the GMOptionsBase_View base
 * constructor, and objectModel recovers it from m_pObject on each access. ModelType names the
 * model class this view pairs with, and Clone relies on the base to copy an object of this same
 * runtime type.
 */
namespace SolbeTec.MVCFormat;

using System;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

    public class GMAndroidOptions_View : GMOptionsBase_View
    {
        /// <summary>
        /// Recasts the base class's m_pObject on every access with as, so no exception comes from
        /// the cast itself; if m_pObject is not a GMAndroidOptions_Model the result is null and
        /// every option getter below throws NullReferenceException when it dereferences it.
        /// </summary>
        private GMAndroidOptions_Model objectModel
        {
            get {
                return m_pObject as GMAndroidOptions_Model;
            }
        }
    
        /// <summary>
        /// Returns the model class this view is bound to, the same type the constructor takes.
        /// </summary>
        internal override Type ModelType
        {
            get {
                return typeof(GMAndroidOptions_Model);
            }
        }
    
        /// <summary>
        /// Returns the fixed base type rather than calling GetType().BaseType, so the answer stays
        /// GMOptionsBase_View even for a subclass of this view.
        /// </summary>
        public Type parentType
        {
            get {
                return typeof(GMOptionsBase_View);
            }
        }
    
        /// <summary>
        /// Returns this same instance typed as the base class, so callers get base-class access
        /// without a cast; it is not a separate parent object.
        /// </summary>
        public GMOptionsBase_View parent
        {
            get {
                return this;
            }
        }
    
        
        
                /// <summary>
                /// Every option getter from here to the constructor returns the same-named model
                /// member with no conversion, validation or default applied in this class, so any
                /// rule on a value is not enforced by the view.
                /// </summary>
                public bool option_android_sync_amazon
                {
                    get {
                        return objectModel.option_android_sync_amazon;
                    }
                }
            
        
        
                /// <summary>
                /// A null or empty string from the model is passed back as it is; this getter
                /// supplies no fallback name.
                /// </summary>
                public string option_android_display_name
                {
                    get {
                        return objectModel.option_android_display_name;
                    }
                }
            
        
        
                /// <summary>
                /// The BuildVersion is returned exactly as the model holds it; the view does not
                /// compare it with the build-tools or SDK strings below.
                /// </summary>
                public BuildVersion option_android_version
                {
                    get {
                        return objectModel.option_android_version;
                    }
                }
            
        
        
                /// <summary>
                /// Read as a single flag; this getter does not itself look at
                /// option_android_version or option_android_build_tools.
                /// </summary>
                public bool option_android_tools_from_version
                {
                    get {
                        return objectModel.option_android_tools_from_version;
                    }
                }
            
        
        
                /// <summary>
                /// Kept as a string, so whatever format the model holds reaches the caller
                /// unparsed.
                /// </summary>
                public string option_android_build_tools
                {
                    get {
                        return objectModel.option_android_build_tools;
                    }
                }
            
        
        
                public string option_android_support_lib
                {
                    get {
                        return objectModel.option_android_support_lib;
                    }
                }
            
        
        
                /// <summary>
                /// The SDK levels are strings, not numbers, so a caller comparing them must parse
                /// first; as strings, "21" sorts before "9" because '2' is less than '9'.
                /// </summary>
                public string option_android_target_sdk
                {
                    get {
                        return objectModel.option_android_target_sdk;
                    }
                }
            
        
        
                /// <summary>
                /// Returned on its own; nothing here checks that the minimum SDK is not above the
                /// target or compile SDK.
                /// </summary>
                public string option_android_minimum_sdk
                {
                    get {
                        return objectModel.option_android_minimum_sdk;
                    }
                }
            
        
        
                public string option_android_compile_sdk
                {
                    get {
                        return objectModel.option_android_compile_sdk;
                    }
                }
            
        
        
                /// <summary>
                /// The domain, company and product parts come back as three separate strings; the
                /// view neither joins them into one name nor checks their characters.
                /// </summary>
                public string option_android_package_domain
                {
                    get {
                        return objectModel.option_android_package_domain;
                    }
                }
            
        
        
                public string option_android_package_company
                {
                    get {
                        return objectModel.option_android_package_company;
                    }
                }
            
        
        
                public string option_android_package_product
                {
                    get {
                        return objectModel.option_android_package_product;
                    }
                }
            
        
        
                /// <summary>
                /// The three architecture flags are independent booleans, each read on its own; the
                /// view does not require that any of them be true.
                /// </summary>
                public bool option_android_arch_armv7
                {
                    get {
                        return objectModel.option_android_arch_armv7;
                    }
                }
            
        
        
                public bool option_android_arch_arm64
                {
                    get {
                        return objectModel.option_android_arch_arm64;
                    }
                }
            
        
        
                public bool option_android_arch_x86_64
                {
                    get {
                        return objectModel.option_android_arch_x86_64;
                    }
                }
            
        
        
                /// <summary>
                /// Each of the four orientation flags is read separately, so any combination,
                /// including all four false, passes through unchanged.
                /// </summary>
                public bool option_android_orient_portrait
                {
                    get {
                        return objectModel.option_android_orient_portrait;
                    }
                }
            
        
        
                public bool option_android_orient_portrait_flipped
                {
                    get {
                        return objectModel.option_android_orient_portrait_flipped;
                    }
                }
            
        
        
                public bool option_android_orient_landscape
                {
                    get {
                        return objectModel.option_android_orient_landscape;
                    }
                }
            
        
        
                public bool option_android_orient_landscape_flipped
                {
                    get {
                        return objectModel.option_android_orient_landscape_flipped;
                    }
                }
            
        
        
                /// <summary>
                /// A plain flag from the model, read independently of the other options.
                /// </summary>
                public bool option_android_gamepad_support
                {
                    get {
                        return objectModel.option_android_gamepad_support;
                    }
                }
            
        
        
                public bool option_android_lint
                {
                    get {
                        return objectModel.option_android_lint;
                    }
                }
            
        
        
                /// <summary>
                /// Returned as a raw int; the view attaches no meaning or range to the number, so
                /// callers must interpret it.
                /// </summary>
                public int option_android_install_location
                {
                    get {
                        return objectModel.option_android_install_location;
                    }
                }
            
        
        
                /// <summary>
                /// Also a raw int, passed on without unit conversion or bounds.
                /// </summary>
                public int option_android_sleep_margin
                {
                    get {
                        return objectModel.option_android_sleep_margin;
                    }
                }
            
        
        
                /// <summary>
                /// The landscape and portrait splash strings are separate members; an empty one is
                /// not filled from the other.
                /// </summary>
                public string option_android_splash_screens_landscape
                {
                    get {
                        return objectModel.option_android_splash_screens_landscape;
                    }
                }
            
        
        
                public string option_android_splash_screens_portrait
                {
                    get {
                        return objectModel.option_android_splash_screens_portrait;
                    }
                }
            
        
        
                /// <summary>
                /// A raw int from the model; no unit or limit is applied here.
                /// </summary>
                public int option_android_splash_time
                {
                    get {
                        return objectModel.option_android_splash_time;
                    }
                }
            
        
        
                /// <summary>
                /// The model's Colour is returned as it is, with no conversion to another colour
                /// form.
                /// </summary>
                public Colour option_android_splashscreen_background_colour
                {
                    get {
                        return objectModel.option_android_splashscreen_background_colour;
                    }
                }
            
        
        
                /// <summary>
                /// Returned as an int with no mapping to named values in this class.
                /// </summary>
                public int option_android_launchscreen_fill
                {
                    get {
                        return objectModel.option_android_launchscreen_fill;
                    }
                }
            
        
        
                /// <summary>
                /// Returned verbatim, read independently of option_android_tv_isgame.
                /// </summary>
                public string option_android_tv_banner
                {
                    get {
                        return objectModel.option_android_tv_banner;
                    }
                }
            
        
        
                /// <summary>
                /// A plain flag read straight from the model.
                /// </summary>
                public bool option_android_interpolate_pixels
                {
                    get {
                        return objectModel.option_android_interpolate_pixels;
                    }
                }
            
        
        
                /// <summary>
                /// This getter and the two after it return ints unchanged; the view maps none of
                /// them to names.
                /// </summary>
                public int option_android_screen_depth
                {
                    get {
                        return objectModel.option_android_screen_depth;
                    }
                }
            
        
        
                public int option_android_device_support
                {
                    get {
                        return objectModel.option_android_device_support;
                    }
                }
            
        
        
                public int option_android_scale
                {
                    get {
                        return objectModel.option_android_scale;
                    }
                }
            
        
        
                /// <summary>
                /// The texture page string is returned as the model stores it.
                /// </summary>
                public string option_android_texture_page
                {
                    get {
                        return objectModel.option_android_texture_page;
                    }
                }
            
        
        
                /// <summary>
                /// The six icon getters cover ldpi through xxxhdpi, each a separate string; the
                /// view does not fall back from one density to another when one is empty.
                /// </summary>
                public string option_android_icon_ldpi
                {
                    get {
                        return objectModel.option_android_icon_ldpi;
                    }
                }
            
        
        
                public string option_android_icon_mdpi
                {
                    get {
                        return objectModel.option_android_icon_mdpi;
                    }
                }
            
        
        
                public string option_android_icon_hdpi
                {
                    get {
                        return objectModel.option_android_icon_hdpi;
                    }
                }
            
        
        
                public string option_android_icon_xhdpi
                {
                    get {
                        return objectModel.option_android_icon_xhdpi;
                    }
                }
            
        
        
                public string option_android_icon_xxhdpi
                {
                    get {
                        return objectModel.option_android_icon_xxhdpi;
                    }
                }
            
        
        
                public string option_android_icon_xxxhdpi
                {
                    get {
                        return objectModel.option_android_icon_xxxhdpi;
                    }
                }
            
        
        
                /// <summary>
                /// This flag is not consulted by the adaptive icon getters below, which return
                /// their strings whatever it holds.
                /// </summary>
                public bool option_android_icon_adaptive_generate
                {
                    get {
                        return objectModel.option_android_icon_adaptive_generate;
                    }
                }
            
        
        
                /// <summary>
                /// Six adaptive icon strings follow, one per density, each read independently.
                /// </summary>
                public string option_android_icon_adaptive_ldpi
                {
                    get {
                        return objectModel.option_android_icon_adaptive_ldpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptive_mdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptive_mdpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptive_hdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptive_hdpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptive_xhdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptive_xhdpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptive_xxhdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptive_xxhdpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptive_xxxhdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptive_xxxhdpi;
                    }
                }
            
        
        
                /// <summary>
                /// The adaptivebg strings form a second set of six density entries parallel to the
                /// adaptive set; nothing here ties an entry in one set to the matching entry in the
                /// other.
                /// </summary>
                public string option_android_icon_adaptivebg_ldpi
                {
                    get {
                        return objectModel.option_android_icon_adaptivebg_ldpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptivebg_mdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptivebg_mdpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptivebg_hdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptivebg_hdpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptivebg_xhdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptivebg_xhdpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptivebg_xxhdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptivebg_xxhdpi;
                    }
                }
            
        
        
                public string option_android_icon_adaptivebg_xxxhdpi
                {
                    get {
                        return objectModel.option_android_icon_adaptivebg_xxxhdpi;
                    }
                }
            
        
        
                /// <summary>
                /// This flag does not gate facebook_id or facebook_app_display_name, which return
                /// their strings regardless of it.
                /// </summary>
                public bool option_android_use_facebook
                {
                    get {
                        return objectModel.option_android_use_facebook;
                    }
                }
            
        
        
                public string option_android_facebook_id
                {
                    get {
                        return objectModel.option_android_facebook_id;
                    }
                }
            
        
        
                public string option_android_facebook_app_display_name
                {
                    get {
                        return objectModel.option_android_facebook_app_display_name;
                    }
                }
            
        
        
                /// <summary>
                /// Read on its own; option_android_google_services_app_id is returned whatever this
                /// flag says.
                /// </summary>
                public bool option_android_google_cloud_saving
                {
                    get {
                        return objectModel.option_android_google_cloud_saving;
                    }
                }
            
        
        
                public string option_android_google_services_app_id
                {
                    get {
                        return objectModel.option_android_google_services_app_id;
                    }
                }
            
        
        
                /// <summary>
                /// Each permission getter returns one model flag; the view combines or derives none
                /// of them.
                /// </summary>
                public bool option_android_permission_write_external_storage
                {
                    get {
                        return objectModel.option_android_permission_write_external_storage;
                    }
                }
            
        
        
                public bool option_android_permission_read_phone_state
                {
                    get {
                        return objectModel.option_android_permission_read_phone_state;
                    }
                }
            
        
        
                public bool option_android_permission_network_state
                {
                    get {
                        return objectModel.option_android_permission_network_state;
                    }
                }
            
        
        
                public bool option_android_permission_internet
                {
                    get {
                        return objectModel.option_android_permission_internet;
                    }
                }
            
        
        
                public bool option_android_permission_bluetooth
                {
                    get {
                        return objectModel.option_android_permission_bluetooth;
                    }
                }
            
        
        
                public bool option_android_permission_record_audio
                {
                    get {
                        return objectModel.option_android_permission_record_audio;
                    }
                }
            
        
        
                /// <summary>
                /// The string is returned verbatim; this getter does no escaping or well-formedness
                /// check.
                /// </summary>
                public string option_android_application_tag_inject
                {
                    get {
                        return objectModel.option_android_application_tag_inject;
                    }
                }
            
        
        
                /// <summary>
                /// This flag and option_android_google_dynamic_asset_delivery are read separately,
                /// so both can report true at once.
                /// </summary>
                public bool option_android_google_apk_expansion
                {
                    get {
                        return objectModel.option_android_google_apk_expansion;
                    }
                }
            
        
        
                public bool option_android_google_dynamic_asset_delivery
                {
                    get {
                        return objectModel.option_android_google_dynamic_asset_delivery;
                    }
                }
            
        
        
                /// <summary>
                /// Returned exactly as stored, with no trimming or format check.
                /// </summary>
                public string option_android_google_licensing_public_key
                {
                    get {
                        return objectModel.option_android_google_licensing_public_key;
                    }
                }
            
        
        
                /// <summary>
                /// Read independently of option_android_tv_banner.
                /// </summary>
                public bool option_android_tv_isgame
                {
                    get {
                        return objectModel.option_android_tv_isgame;
                    }
                }
            
        
        
        
        /// <summary>
        /// Passes the model to the base constructor and does nothing else; the getters reach it
        /// only through m_pObject, so a model of another type would make them all fail.
        /// </summary>
        public GMAndroidOptions_View(GMAndroidOptions_Model _model)
            : base(_model)
        {
            
        }
        
        /// <summary>
        /// Narrows the base class's clone to this type; if the base produced a different type the
        /// cast throws InvalidCastException.
        /// </summary>
        public GMAndroidOptions_View Clone()
        {
            return (GMAndroidOptions_View)base.Clone();
        }
    }
