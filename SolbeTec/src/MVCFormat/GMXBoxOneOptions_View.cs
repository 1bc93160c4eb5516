/*
 * Gives read-only access to the same Xbox One options as the controller. Each property returns the
 * current value from the GMXBoxOneOptions_Model held in the inherited m_pObject field. Nothing is
 * cached, so every read reflects the latest model value, including writes made through a
 * controller. The view has no setters, so it offers no way to change the options and never
 * consults the locked flag.
 */
using System;


using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
  public class GMXBoxOneOptions_View : GMOptionsBase_View
  {
    /// <summary>
    /// Cast again on every property read. A model of another type makes this null and each getter
    /// below throws NullReferenceException.
    /// </summary>
    private GMXBoxOneOptions_Model objectModel { get { return m_pObject as GMXBoxOneOptions_Model; } }

        /// <summary>
        /// Names the model type this view expects, matching the cast in objectModel.
        /// </summary>
        internal override System.Type ModelType
        {
            get { return typeof(GMXBoxOneOptions_Model); }
        }

        public Type parentType
        {
            // Fixed to the base view type regardless of the runtime type.
            get
            {
                return typeof(GMOptionsBase_View);
            }
        }

        /// <summary>
        /// Get the parent view of this view, which is this view itself.
        /// </summary>
        public GMOptionsBase_View parent
        {
            get
            {
                // The same instance, typed as the base view.
                return this;
            }
        }
    
      /// <summary>
      /// Each getter passes the model value through unchanged, so a null stored in the model comes
      /// back as null here.
      /// </summary>
      public String option_xbone_display_name
    {
      get { return objectModel.option_xbone_display_name; }
    }
      public String option_xbone_description
    {
      get { return objectModel.option_xbone_description; }
    }
      public String option_xbone_publisher
    {
      get { return objectModel.option_xbone_publisher; }
    }
      public String option_xbone_publisher_display_name
    {
      get { return objectModel.option_xbone_publisher_display_name; }
    }
      /// <summary>
      /// Returns the model's BuildVersion as the model exposes it; the view adds no wrapper.
      /// </summary>
      public BuildVersion option_xbone_version
    {
      get { return objectModel.option_xbone_version; }
    }
      public String option_xbone_product_id
    {
      get { return objectModel.option_xbone_product_id; }
    }
      public String option_xbone_title_id
    {
      get { return objectModel.option_xbone_title_id; }
    }
      public String option_xbone_service_config_id
    {
      get { return objectModel.option_xbone_service_config_id; }
    }
      public Boolean option_xbone_require_xbox_live
    {
      get { return objectModel.option_xbone_require_xbox_live; }
    }
      public Boolean option_xbone_require_game_chat
    {
      get { return objectModel.option_xbone_require_game_chat; }
    }
      public Boolean option_xbone_require_audio_recording
    {
      get { return objectModel.option_xbone_require_audio_recording; }
    }
      public String option_xbone_service_config_manifest
    {
      get { return objectModel.option_xbone_service_config_manifest; }
    }
      public String option_xbone_network_config_manifest
    {
      get { return objectModel.option_xbone_network_config_manifest; }
    }
      public String option_xbone_splash_screen
    {
      get { return objectModel.option_xbone_splash_screen; }
    }
      public Colour option_xbone_splash_screen_colour
    {
      get { return objectModel.option_xbone_splash_screen_colour; }
    }
      public String option_xbone_logo_store
    {
      get { return objectModel.option_xbone_logo_store; }
    }
      public String option_xbone_logo_small
    {
      get { return objectModel.option_xbone_logo_small; }
    }
      public String option_xbone_logo_large
    {
      get { return objectModel.option_xbone_logo_large; }
    }
      public String option_xbone_logo_wide
    {
      get { return objectModel.option_xbone_logo_wide; }
    }
      public Colour option_xbone_logo_background_colour
    {
      get { return objectModel.option_xbone_logo_background_colour; }
    }
      /// <summary>
      /// Returns the raw integer the model holds, the same value the controller's Enum preference
      /// writes.
      /// </summary>
      public Int32 option_xbone_foreground_text
    {
      get { return objectModel.option_xbone_foreground_text; }
    }
      public Boolean option_xbone_interpolate_pixels
    {
      get { return objectModel.option_xbone_interpolate_pixels; }
    }
      public Int32 option_xbone_scale
    {
      get { return objectModel.option_xbone_scale; }
    }
      /// <summary>
      /// Returns the stored string as is, whether or not it matches one of the sizes listed on the
      /// controller's attribute.
      /// </summary>
      public String option_xbone_texture_page
    {
      get { return objectModel.option_xbone_texture_page; }
    }
      public String option_xbone_ratings
    {
      get { return objectModel.option_xbone_ratings; }
    }
      public String option_xbone_languages
    {
      get { return objectModel.option_xbone_languages; }
    }
    

    /// <summary>
    /// Construct the GMXBoxOneOptions_View object
    /// </summary>
    /// <param name="_model">The object reference</param>
    public GMXBoxOneOptions_View( GMXBoxOneOptions_Model _model ) : base( _model )
    {
    }

    /// <summary>
    /// Hides the base Clone. The as cast gives null if the base clone is not a
    /// GMXBoxOneOptions_View.
    /// </summary>
    public new GMXBoxOneOptions_View Clone( )
    {
      return base.Clone() as GMXBoxOneOptions_View;
    }
    
  }
}
