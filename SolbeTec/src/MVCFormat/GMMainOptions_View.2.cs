/*
 * Gives read-only access to the main game options held in a GMMainOptions_Model, forwarding each
 * getter to the model so that no value is cached here. Unlike the controller, it has no setters
 * and no lock checks. Its graphics and audio option properties map their sub-models to those
 * models' views instead of their controllers.
 */
using System;
using SolbeTec.Core.Utils;
using Microsoft.Win32;

using SolbeTec.MVC;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;


namespace SolbeTec.MVCFormat
{
    public class GMMainOptions_View : GMOptionsBase_View
    {
        // Accessors back to the model and view - these will be helpful and avoid constant casting
        private GMMainOptions_Model objectModel { get { return m_pObject as GMMainOptions_Model; } }

        internal override Type ModelType { get { return typeof(GMMainOptions_Model); } }

        public Type parentType { get { return typeof(GMOptionsBase_View); } }
        public GMOptionsBase_View parent { get { return this; } }
   
        public bool option_dndproject { get { return objectModel.option_dndproject; } }

        public string option_gameguid { get { return objectModel.option_gameguid; } }

        public string option_gameid { get { return objectModel.option_gameid; } }

        public int option_game_speed { get { return objectModel.option_game_speed; } }

        public bool option_mips_for_3d_textures { get { return objectModel.option_mips_for_3d_textures; } }

        public Colour option_draw_colour { get { return objectModel.option_draw_colour; } }

        public Colour option_window_colour { get { return objectModel.option_window_colour; } }

        public string option_steam_app_id { get { return objectModel.option_steam_app_id; } }

        public bool option_sci_usesci { get { return objectModel.option_sci_usesci; } }

        public string option_author { get { return objectModel.option_author; } }

        public string option_lastchanged { get { return objectModel.option_lastchanged; } }

        public string addon_amazon_apis { get { return objectModel.addon_amazon_apis; } }

        public string addon_google_play_services { get { return objectModel.addon_google_play_services; } }

        public GMGraphicsOptions_View graphics_options
        {
            get
            {
                // A missing graphics sub-model gives null rather than an exception; otherwise the
                // sub-model's own view is returned, created on demand by that model.
                if (objectModel.graphics_options == null)
                    return null;
                else
                    return objectModel.graphics_options.view;
            }
        }

        public GMAudioOptions_View audio_options
        {
            get
            {
                // Uses the same null handling as graphics_options, applied to the audio sub-model.
                if (objectModel.audio_options == null)
                    return null;
                else
                    return objectModel.audio_options.view;
            }
        }
        public bool option_spine_licence { get { return objectModel.option_spine_licence; } }

        public GMMainOptions_View(GMMainOptions_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// Hides the base Clone with a typed result; it is null if the base clone is not a
        /// GMMainOptions_View.
        /// </summary>
        public new GMMainOptions_View Clone()
        {
            return base.Clone() as GMMainOptions_View;
        }

    }
}
