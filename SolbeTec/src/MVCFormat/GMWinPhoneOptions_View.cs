/*
 * Exposes a read-only view of Windows Phone build options by forwarding each public property to a
 * GMWinPhoneOptions_Model. The model goes to the base view in the constructor, and every getter
 * reads it back through m_pObject, which belongs to GMOptionsBase_View. Nothing is stored, cached
 * or converted here, so each read reflects the model's state at that moment. Clone leaves the
 * copying to the base class and only narrows the result's type.
 */
namespace SolbeTec.MVCFormat
{
    using SolbeTec.Core.Utils;
    using System;

    /// <summary>
    /// Inherits m_pObject, the virtual ModelType and the Clone method it calls from
    /// GMOptionsBase_View or that class's own bases.
    /// </summary>
    public class GMWinPhoneOptions_View : GMOptionsBase_View
    {
        /// <summary>
        /// Uses an as cast, so when m_pObject holds anything other than a GMWinPhoneOptions_Model
        /// the result is null, and every forwarding getter below then throws NullReferenceException
        /// instead of returning a default.
        /// </summary>
        private GMWinPhoneOptions_Model objectModel =>
            (m_pObject as GMWinPhoneOptions_Model);

        /// <summary>
        /// Reports the concrete model type that this view wraps, so code holding only a base view
        /// reference can learn it.
        /// </summary>
        internal override Type ModelType =>
            typeof(GMWinPhoneOptions_Model);

        /// <summary>
        /// Always the base view type, fixed at compile time, and never the runtime type of this
        /// instance.
        /// </summary>
        public Type parentType =>
            typeof(GMOptionsBase_View);

        /// <summary>
        /// Returns this same instance typed as the base view, so no separate parent object exists.
        /// </summary>
        public GMOptionsBase_View parent =>
            this;

        /// <summary>
        /// Each getter from here on is a pass-through that reads the model property of the same
        /// name on every access, with no copy, default or validation added here.
        /// </summary>
        public string option_winphone_display_name =>
            objectModel.option_winphone_display_name;

        public string option_winphone_description =>
            objectModel.option_winphone_description;

        public string option_winphone_author =>
            objectModel.option_winphone_author;

        public string option_winphone_publisher =>
            objectModel.option_winphone_publisher;

        public string option_winphone_publisher_id =>
            objectModel.option_winphone_publisher_id;

        /// <summary>
        /// The BuildVersion instance is returned exactly as the model supplies it, so this view
        /// applies no formatting or comparison.
        /// </summary>
        public BuildVersion option_winphone_version =>
            objectModel.option_winphone_version;

        public bool option_winphone_landscape_allowed =>
            objectModel.option_winphone_landscape_allowed;

        public bool option_winphone_portrait_allowed =>
            objectModel.option_winphone_portrait_allowed;

        public bool option_winphone_landscape_flipped_allowed =>
            objectModel.option_winphone_landscape_flipped_allowed;

        public bool option_winphone_supports_wvga =>
            objectModel.option_winphone_supports_wvga;

        public bool option_winphone_supports_wxga =>
            objectModel.option_winphone_supports_wxga;

        public bool option_winphone_supports_720p =>
            objectModel.option_winphone_supports_720p;

        /// <summary>
        /// Integer settings such as genre, scale and tile type are passed on unchecked, so any
        /// valid range or meaning is decided by the model and the code that reads them.
        /// </summary>
        public int option_winphone_genre =>
            objectModel.option_winphone_genre;

        public bool option_winphone_record_audio_capability =>
            objectModel.option_winphone_record_audio_capability;

        public string option_winphone_480_splash_image =>
            objectModel.option_winphone_480_splash_image;

        public string option_winphone_720_splash_image =>
            objectModel.option_winphone_720_splash_image;

        public string option_winphone_768_splash_image =>
            objectModel.option_winphone_768_splash_image;

        public string option_winphone_icon_image =>
            objectModel.option_winphone_icon_image;

        public string option_winphone_texture_page =>
            objectModel.option_winphone_texture_page;

        public bool option_winphone_interpolate_pixels =>
            objectModel.option_winphone_interpolate_pixels;

        public int option_winphone_scale =>
            objectModel.option_winphone_scale;

        public int option_winphone_tile_type =>
            objectModel.option_winphone_tile_type;

        public string option_winphone_flip_small_front =>
            objectModel.option_winphone_flip_small_front;

        public string option_winphone_flip_medium_front =>
            objectModel.option_winphone_flip_medium_front;

        public string option_winphone_flip_medium_back =>
            objectModel.option_winphone_flip_medium_back;

        public string option_winphone_flip_wide_front =>
            objectModel.option_winphone_flip_wide_front;

        public string option_winphone_flip_wide_back =>
            objectModel.option_winphone_flip_wide_back;

        public string option_winphone_flip_content_front =>
            objectModel.option_winphone_flip_content_front;

        public string option_winphone_flip_content_back =>
            objectModel.option_winphone_flip_content_back;

        public string option_winphone_iconics_small =>
            objectModel.option_winphone_iconics_small;

        /// <summary>
        /// Typed as object, unlike the string-typed image settings around it, so callers must
        /// inspect or cast the value themselves.
        /// </summary>
        public object option_winphone_iconics_wide =>
            objectModel.option_winphone_iconics_wide;

        public string option_winphone_iconic_wide_content_1 =>
            objectModel.option_winphone_iconic_wide_content_1;

        public string option_winphone_iconic_wide_content_2 =>
            objectModel.option_winphone_iconic_wide_content_2;

        public string option_winphone_iconic_wide_content_3 =>
            objectModel.option_winphone_iconic_wide_content_3;

        /// <summary>
        /// Returns whatever Colour value the model holds, with no conversion.
        /// </summary>
        public Colour option_winphone_iconic_background_colour =>
            objectModel.option_winphone_iconic_background_colour;

        public string option_winphone_iconic_message =>
            objectModel.option_winphone_iconic_message;

        public string option_winphone_cycleimage_small =>
            objectModel.option_winphone_cycleimage_small;

        public string option_winphone_cycleimage_wide1 =>
            objectModel.option_winphone_cycleimage_wide1;

        public string option_winphone_cycleimage_wide2 =>
            objectModel.option_winphone_cycleimage_wide2;

        public string option_winphone_cycleimage_wide3 =>
            objectModel.option_winphone_cycleimage_wide3;

        public string option_winphone_cycleimage_wide4 =>
            objectModel.option_winphone_cycleimage_wide4;

        public string option_winphone_cycleimage_wide5 =>
            objectModel.option_winphone_cycleimage_wide5;

        public string option_winphone_cycleimage_wide6 =>
            objectModel.option_winphone_cycleimage_wide6;

        public string option_winphone_cycleimage_wide7 =>
            objectModel.option_winphone_cycleimage_wide7;

        public string option_winphone_cycleimage_wide8 =>
            objectModel.option_winphone_cycleimage_wide8;

        public string option_winphone_cycleimage_wide9 =>
            objectModel.option_winphone_cycleimage_wide9;

        /// <summary>
        /// Reads the sandbox flag from the model like the others, so this view does no switching of
        /// its own.
        /// </summary>
        public bool option_winphone_iap_sandbox =>
            objectModel.option_winphone_iap_sandbox;

        /// <summary>
        /// The model is only handed to the base constructor, and this class keeps no reference of
        /// its own, so its getters reach the wrapped object solely through m_pObject.
        /// </summary>
        public GMWinPhoneOptions_View(GMWinPhoneOptions_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// Casts the result of the base Clone, so if the base returns an object that is not a
        /// GMWinPhoneOptions_View, the explicit cast throws InvalidCastException.
        /// </summary>
        public GMWinPhoneOptions_View Clone() =>
            (GMWinPhoneOptions_View)base.Clone();
    }
}
