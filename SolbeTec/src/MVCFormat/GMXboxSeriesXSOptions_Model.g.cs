/************************************************************/
/*  GENERATED FILE - DO NOT MODIFY THIS FILE   */
/************************************************************/
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.IO.Compression;
using Core.CoreOS.FileAPI;
using SolbeTec;
using SolbeTec.FileAPI;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Resources;
using SolbeTec.Utils;
namespace SolbeTec.MVCFormat {
    [DataContract]
    public class GMXboxSeriesXSOptions_Model : GMOptionsBase_Model
    {
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse( "1.0" ); } }

        #region Variables

		// Model Stuff
		private string m_option_xboxseriesxs_display_name = "Created with GameMaker Studio 2";
		private string m_option_xboxseriesxs_description = "Your Description";
		private string m_option_xboxseriesxs_publisher = "Company Name";
		private string m_option_xboxseriesxs_publisher_display_name = "Company Display Name";
		private BuildVersion m_option_xboxseriesxs_version = new BuildVersion();
		private string m_option_xboxseriesxs_product_id = "";
		private string m_option_xboxseriesxs_title_id = "";
		private string m_option_xboxseriesxs_service_config_id = "";
		private string m_option_xboxseriesxs_program_id = "ExactName.InPartnerCenter";
		private string m_option_xboxseriesxs_store_id = "";
		private string m_option_xboxseriesxs_msaappid = "";
		private string m_option_xboxseriesxs_content_id = "";
		private string m_option_xboxseriesxs_ekbid = "";
		private string m_option_xboxseriesxs_playfab_party_id = "";
		private bool m_option_xboxseriesxs_simplified_user_model;
		private bool m_option_xboxseriesxs_require_xbox_live;
		private bool m_option_xboxseriesxs_require_game_chat;
		private int m_option_xboxseriesxs_game_chat_slots = 4;
		private bool m_option_xboxseriesxs_require_audio_recording;
		private int m_option_xboxseriesxs_stats_system;
		private string m_option_xboxseriesxs_service_config_manifest = "";
		private string m_option_xboxseriesxs_network_config_manifest = "";
		private string m_option_xboxseriesxs_splash_screen = "${base_options_dir}\\xboxseriesxs\\SplashScreen.png";
		private Colour m_option_xboxseriesxs_splash_screen_colour = new Colour("0xFF464646");
		private string m_option_xboxseriesxs_logo_store = "${base_options_dir}\\xboxseriesxs\\logos\\StoreLogo.png";
		private string m_option_xboxseriesxs_logo_small = "${base_options_dir}\\xboxseriesxs\\logos\\SmallLogo.png";
		private string m_option_xboxseriesxs_logo_medium = "${base_options_dir}\\xboxseriesxs\\logos\\Logo.png";
		private string m_option_xboxseriesxs_logo_large = "${base_options_dir}\\xboxseriesxs\\logos\\LargeLogo.png";
		private Colour m_option_xboxseriesxs_logo_background_colour = new Colour("0xFF464646");
		private int m_option_xboxseriesxs_foreground_text;
		private bool m_option_xboxseriesxs_interpolate_pixels;
		private int m_option_xboxseriesxs_scale;
		private string m_option_xboxseriesxs_texture_page = "2048x2048";
		private bool m_option_xboxseriesxs_support_4k_one_x;
		private bool m_option_xboxseriesxs_support_4k_one_s;
		private string m_option_xboxseriesxs_languages = "<!-- Add languages you support here -->\n <!-- os_get_language will only return languages listed -->\n <!-- \"en\" is supported by default -->\n <!-- See \"NLS APIs and Localization\" white paper -->\n <!-- from developer.xboxlive.com for info -->";

        #endregion

		#region Properties

		public GMXboxSeriesXSOptions_Controller controller
		{
			get
			{
				if (m_controller == null) CreateController();
				return m_controller as GMXboxSeriesXSOptions_Controller;
			}
		}

		public GMXboxSeriesXSOptions_View view
		{
			get
			{
				if (m_view == null) CreateView();
				return m_view as GMXboxSeriesXSOptions_View;
			}
		}

		public Type parentType { get { return typeof(GMOptionsBase_Model); } }

		public GMOptionsBase_Model parent { get { return this; } }

		[DataMember]
		public string option_xboxseriesxs_display_name
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_display_name", m_option_xboxseriesxs_display_name); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_display_name))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_display_name", value, ref m_option_xboxseriesxs_display_name);
					Throw_OnChange("option_xboxseriesxs_display_name");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_description
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_description", m_option_xboxseriesxs_description); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_description))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_description", value, ref m_option_xboxseriesxs_description);
					Throw_OnChange("option_xboxseriesxs_description");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_publisher
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_publisher", m_option_xboxseriesxs_publisher); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_publisher))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_publisher", value, ref m_option_xboxseriesxs_publisher);
					Throw_OnChange("option_xboxseriesxs_publisher");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_publisher_display_name
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_publisher_display_name", m_option_xboxseriesxs_publisher_display_name); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_publisher_display_name))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_publisher_display_name", value, ref m_option_xboxseriesxs_publisher_display_name);
					Throw_OnChange("option_xboxseriesxs_publisher_display_name");
				}
			}
		}

		[DataMember]
		public BuildVersion option_xboxseriesxs_version
		{
			get { return (BuildVersion)GetConfigProperty("option_xboxseriesxs_version", m_option_xboxseriesxs_version); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_version))
				{
					this.SetConfigProperty<BuildVersion>("option_xboxseriesxs_version", value, ref m_option_xboxseriesxs_version);
					Throw_OnChange("option_xboxseriesxs_version");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_product_id
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_product_id", m_option_xboxseriesxs_product_id); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_product_id))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_product_id", value, ref m_option_xboxseriesxs_product_id);
					Throw_OnChange("option_xboxseriesxs_product_id");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_title_id
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_title_id", m_option_xboxseriesxs_title_id); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_title_id))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_title_id", value, ref m_option_xboxseriesxs_title_id);
					Throw_OnChange("option_xboxseriesxs_title_id");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_service_config_id
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_service_config_id", m_option_xboxseriesxs_service_config_id); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_service_config_id))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_service_config_id", value, ref m_option_xboxseriesxs_service_config_id);
					Throw_OnChange("option_xboxseriesxs_service_config_id");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_program_id
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_program_id", m_option_xboxseriesxs_program_id); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_program_id))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_program_id", value, ref m_option_xboxseriesxs_program_id);
					Throw_OnChange("option_xboxseriesxs_program_id");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_store_id
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_store_id", m_option_xboxseriesxs_store_id); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_store_id))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_store_id", value, ref m_option_xboxseriesxs_store_id);
					Throw_OnChange("option_xboxseriesxs_store_id");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_msaappid
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_msaappid", m_option_xboxseriesxs_msaappid); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_msaappid))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_msaappid", value, ref m_option_xboxseriesxs_msaappid);
					Throw_OnChange("option_xboxseriesxs_msaappid");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_content_id
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_content_id", m_option_xboxseriesxs_content_id); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_content_id))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_content_id", value, ref m_option_xboxseriesxs_content_id);
					Throw_OnChange("option_xboxseriesxs_content_id");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_ekbid
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_ekbid", m_option_xboxseriesxs_ekbid); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_ekbid))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_ekbid", value, ref m_option_xboxseriesxs_ekbid);
					Throw_OnChange("option_xboxseriesxs_ekbid");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_playfab_party_id
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_playfab_party_id", m_option_xboxseriesxs_playfab_party_id); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_playfab_party_id))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_playfab_party_id", value, ref m_option_xboxseriesxs_playfab_party_id);
					Throw_OnChange("option_xboxseriesxs_playfab_party_id");
				}
			}
		}

		[DataMember]
		public bool option_xboxseriesxs_simplified_user_model
		{
			get { return (bool)GetConfigProperty("option_xboxseriesxs_simplified_user_model", m_option_xboxseriesxs_simplified_user_model); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_simplified_user_model))
				{
					this.SetConfigProperty<bool>("option_xboxseriesxs_simplified_user_model", value, ref m_option_xboxseriesxs_simplified_user_model);
					Throw_OnChange("option_xboxseriesxs_simplified_user_model");
				}
			}
		}

		[DataMember]
		public bool option_xboxseriesxs_require_xbox_live
		{
			get { return (bool)GetConfigProperty("option_xboxseriesxs_require_xbox_live", m_option_xboxseriesxs_require_xbox_live); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_require_xbox_live))
				{
					this.SetConfigProperty<bool>("option_xboxseriesxs_require_xbox_live", value, ref m_option_xboxseriesxs_require_xbox_live);
					Throw_OnChange("option_xboxseriesxs_require_xbox_live");
				}
			}
		}

		[DataMember]
		public bool option_xboxseriesxs_require_game_chat
		{
			get { return (bool)GetConfigProperty("option_xboxseriesxs_require_game_chat", m_option_xboxseriesxs_require_game_chat); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_require_game_chat))
				{
					this.SetConfigProperty<bool>("option_xboxseriesxs_require_game_chat", value, ref m_option_xboxseriesxs_require_game_chat);
					Throw_OnChange("option_xboxseriesxs_require_game_chat");
				}
			}
		}

		[DataMember]
		public int option_xboxseriesxs_game_chat_slots
		{
			get { return (int)GetConfigProperty("option_xboxseriesxs_game_chat_slots", m_option_xboxseriesxs_game_chat_slots); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_game_chat_slots))
				{
					this.SetConfigProperty<int>("option_xboxseriesxs_game_chat_slots", value, ref m_option_xboxseriesxs_game_chat_slots);
					Throw_OnChange("option_xboxseriesxs_game_chat_slots");
				}
			}
		}

		[DataMember]
		public bool option_xboxseriesxs_require_audio_recording
		{
			get { return (bool)GetConfigProperty("option_xboxseriesxs_require_audio_recording", m_option_xboxseriesxs_require_audio_recording); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_require_audio_recording))
				{
					this.SetConfigProperty<bool>("option_xboxseriesxs_require_audio_recording", value, ref m_option_xboxseriesxs_require_audio_recording);
					Throw_OnChange("option_xboxseriesxs_require_audio_recording");
				}
			}
		}

		[DataMember]
		public int option_xboxseriesxs_stats_system
		{
			get { return (int)GetConfigProperty("option_xboxseriesxs_stats_system", m_option_xboxseriesxs_stats_system); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_stats_system))
				{
					this.SetConfigProperty<int>("option_xboxseriesxs_stats_system", value, ref m_option_xboxseriesxs_stats_system);
					Throw_OnChange("option_xboxseriesxs_stats_system");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_service_config_manifest
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_service_config_manifest", m_option_xboxseriesxs_service_config_manifest); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_service_config_manifest))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_service_config_manifest", value, ref m_option_xboxseriesxs_service_config_manifest);
					Throw_OnChange("option_xboxseriesxs_service_config_manifest");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_network_config_manifest
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_network_config_manifest", m_option_xboxseriesxs_network_config_manifest); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_network_config_manifest))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_network_config_manifest", value, ref m_option_xboxseriesxs_network_config_manifest);
					Throw_OnChange("option_xboxseriesxs_network_config_manifest");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_splash_screen
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_splash_screen", m_option_xboxseriesxs_splash_screen); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_splash_screen))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_splash_screen", value, ref m_option_xboxseriesxs_splash_screen);
					Throw_OnChange("option_xboxseriesxs_splash_screen");
				}
			}
		}

		[DataMember]
		public Colour option_xboxseriesxs_splash_screen_colour
		{
			get { return (Colour)GetConfigProperty("option_xboxseriesxs_splash_screen_colour", m_option_xboxseriesxs_splash_screen_colour); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_splash_screen_colour))
				{
					this.SetConfigProperty<Colour>("option_xboxseriesxs_splash_screen_colour", value, ref m_option_xboxseriesxs_splash_screen_colour);
					Throw_OnChange("option_xboxseriesxs_splash_screen_colour");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_logo_store
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_logo_store", m_option_xboxseriesxs_logo_store); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_logo_store))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_logo_store", value, ref m_option_xboxseriesxs_logo_store);
					Throw_OnChange("option_xboxseriesxs_logo_store");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_logo_small
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_logo_small", m_option_xboxseriesxs_logo_small); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_logo_small))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_logo_small", value, ref m_option_xboxseriesxs_logo_small);
					Throw_OnChange("option_xboxseriesxs_logo_small");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_logo_medium
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_logo_medium", m_option_xboxseriesxs_logo_medium); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_logo_medium))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_logo_medium", value, ref m_option_xboxseriesxs_logo_medium);
					Throw_OnChange("option_xboxseriesxs_logo_medium");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_logo_large
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_logo_large", m_option_xboxseriesxs_logo_large); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_logo_large))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_logo_large", value, ref m_option_xboxseriesxs_logo_large);
					Throw_OnChange("option_xboxseriesxs_logo_large");
				}
			}
		}

		[DataMember]
		public Colour option_xboxseriesxs_logo_background_colour
		{
			get { return (Colour)GetConfigProperty("option_xboxseriesxs_logo_background_colour", m_option_xboxseriesxs_logo_background_colour); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_logo_background_colour))
				{
					this.SetConfigProperty<Colour>("option_xboxseriesxs_logo_background_colour", value, ref m_option_xboxseriesxs_logo_background_colour);
					Throw_OnChange("option_xboxseriesxs_logo_background_colour");
				}
			}
		}

		[DataMember]
		public int option_xboxseriesxs_foreground_text
		{
			get { return (int)GetConfigProperty("option_xboxseriesxs_foreground_text", m_option_xboxseriesxs_foreground_text); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_foreground_text))
				{
					this.SetConfigProperty<int>("option_xboxseriesxs_foreground_text", value, ref m_option_xboxseriesxs_foreground_text);
					Throw_OnChange("option_xboxseriesxs_foreground_text");
				}
			}
		}

		[DataMember]
		public bool option_xboxseriesxs_interpolate_pixels
		{
			get { return (bool)GetConfigProperty("option_xboxseriesxs_interpolate_pixels", m_option_xboxseriesxs_interpolate_pixels); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_interpolate_pixels))
				{
					this.SetConfigProperty<bool>("option_xboxseriesxs_interpolate_pixels", value, ref m_option_xboxseriesxs_interpolate_pixels);
					Throw_OnChange("option_xboxseriesxs_interpolate_pixels");
				}
			}
		}

		[DataMember]
		public int option_xboxseriesxs_scale
		{
			get { return (int)GetConfigProperty("option_xboxseriesxs_scale", m_option_xboxseriesxs_scale); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_scale))
				{
					this.SetConfigProperty<int>("option_xboxseriesxs_scale", value, ref m_option_xboxseriesxs_scale);
					Throw_OnChange("option_xboxseriesxs_scale");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_texture_page
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_texture_page", m_option_xboxseriesxs_texture_page); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_texture_page))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_texture_page", value, ref m_option_xboxseriesxs_texture_page);
					Throw_OnChange("option_xboxseriesxs_texture_page");
				}
			}
		}

		[DataMember]
		public bool option_xboxseriesxs_support_4k_one_x
		{
			get { return (bool)GetConfigProperty("option_xboxseriesxs_support_4k_one_x", m_option_xboxseriesxs_support_4k_one_x); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_support_4k_one_x))
				{
					this.SetConfigProperty<bool>("option_xboxseriesxs_support_4k_one_x", value, ref m_option_xboxseriesxs_support_4k_one_x);
					Throw_OnChange("option_xboxseriesxs_support_4k_one_x");
				}
			}
		}

		[DataMember]
		public bool option_xboxseriesxs_support_4k_one_s
		{
			get { return (bool)GetConfigProperty("option_xboxseriesxs_support_4k_one_s", m_option_xboxseriesxs_support_4k_one_s); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_support_4k_one_s))
				{
					this.SetConfigProperty<bool>("option_xboxseriesxs_support_4k_one_s", value, ref m_option_xboxseriesxs_support_4k_one_s);
					Throw_OnChange("option_xboxseriesxs_support_4k_one_s");
				}
			}
		}

		[DataMember]
		public string option_xboxseriesxs_languages
		{
			get { return (string)GetConfigProperty("option_xboxseriesxs_languages", m_option_xboxseriesxs_languages); }
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_xboxseriesxs_languages))
				{
					this.SetConfigProperty<string>("option_xboxseriesxs_languages", value, ref m_option_xboxseriesxs_languages);
					Throw_OnChange("option_xboxseriesxs_languages");
				}
			}
		}

		#endregion // Properties

        #region Initialisation

        #region Constructors ...
        public GMXboxSeriesXSOptions_Model() : base()
        {
			m_modelName = "GMXboxSeriesXSOptions";
            m_mvcversion = LatestMVCVersion;
        }

		public GMXboxSeriesXSOptions_Model(System.Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
        {
			m_modelName = "GMXboxSeriesXSOptions";
            m_mvcversion = LatestMVCVersion;
        }

		public GMXboxSeriesXSOptions_Model(System.Guid _id, ModelManager _pModelManager, GMXboxSeriesXSOptions_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMXboxSeriesXSOptions";
		}

        #endregion // Constructors

        #region Copy
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true) 
		{
			base.Copy(_copyModel, _sendEvents);

			GMXboxSeriesXSOptions_Model copyModel = _copyModel as GMXboxSeriesXSOptions_Model;
			if(copyModel != null)
			{
				if( m_option_xboxseriesxs_display_name != copyModel.m_option_xboxseriesxs_display_name ) { m_option_xboxseriesxs_display_name = copyModel.m_option_xboxseriesxs_display_name; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_display_name"); } }
				if( m_option_xboxseriesxs_description != copyModel.m_option_xboxseriesxs_description ) { m_option_xboxseriesxs_description = copyModel.m_option_xboxseriesxs_description; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_description"); } }
				if( m_option_xboxseriesxs_publisher != copyModel.m_option_xboxseriesxs_publisher ) { m_option_xboxseriesxs_publisher = copyModel.m_option_xboxseriesxs_publisher; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_publisher"); } }
				if( m_option_xboxseriesxs_publisher_display_name != copyModel.m_option_xboxseriesxs_publisher_display_name ) { m_option_xboxseriesxs_publisher_display_name = copyModel.m_option_xboxseriesxs_publisher_display_name; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_publisher_display_name"); } }
				if( m_option_xboxseriesxs_version != copyModel.m_option_xboxseriesxs_version ) { m_option_xboxseriesxs_version = copyModel.m_option_xboxseriesxs_version; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_version"); } }
				if( m_option_xboxseriesxs_product_id != copyModel.m_option_xboxseriesxs_product_id ) { m_option_xboxseriesxs_product_id = copyModel.m_option_xboxseriesxs_product_id; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_product_id"); } }
				if( m_option_xboxseriesxs_title_id != copyModel.m_option_xboxseriesxs_title_id ) { m_option_xboxseriesxs_title_id = copyModel.m_option_xboxseriesxs_title_id; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_title_id"); } }
				if( m_option_xboxseriesxs_service_config_id != copyModel.m_option_xboxseriesxs_service_config_id ) { m_option_xboxseriesxs_service_config_id = copyModel.m_option_xboxseriesxs_service_config_id; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_service_config_id"); } }
				if( m_option_xboxseriesxs_program_id != copyModel.m_option_xboxseriesxs_program_id ) { m_option_xboxseriesxs_program_id = copyModel.m_option_xboxseriesxs_program_id; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_program_id"); } }
				if( m_option_xboxseriesxs_store_id != copyModel.m_option_xboxseriesxs_store_id ) { m_option_xboxseriesxs_store_id = copyModel.m_option_xboxseriesxs_store_id; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_store_id"); } }
				if( m_option_xboxseriesxs_msaappid != copyModel.m_option_xboxseriesxs_msaappid ) { m_option_xboxseriesxs_msaappid = copyModel.m_option_xboxseriesxs_msaappid; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_msaappid"); } }
				if( m_option_xboxseriesxs_content_id != copyModel.m_option_xboxseriesxs_content_id ) { m_option_xboxseriesxs_content_id = copyModel.m_option_xboxseriesxs_content_id; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_content_id"); } }
				if( m_option_xboxseriesxs_ekbid != copyModel.m_option_xboxseriesxs_ekbid ) { m_option_xboxseriesxs_ekbid = copyModel.m_option_xboxseriesxs_ekbid; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_ekbid"); } }
				if( m_option_xboxseriesxs_playfab_party_id != copyModel.m_option_xboxseriesxs_playfab_party_id ) { m_option_xboxseriesxs_playfab_party_id = copyModel.m_option_xboxseriesxs_playfab_party_id; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_playfab_party_id"); } }
				if( m_option_xboxseriesxs_simplified_user_model != copyModel.m_option_xboxseriesxs_simplified_user_model ) { m_option_xboxseriesxs_simplified_user_model = copyModel.m_option_xboxseriesxs_simplified_user_model; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_simplified_user_model"); } }
				if( m_option_xboxseriesxs_require_xbox_live != copyModel.m_option_xboxseriesxs_require_xbox_live ) { m_option_xboxseriesxs_require_xbox_live = copyModel.m_option_xboxseriesxs_require_xbox_live; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_require_xbox_live"); } }
				if( m_option_xboxseriesxs_require_game_chat != copyModel.m_option_xboxseriesxs_require_game_chat ) { m_option_xboxseriesxs_require_game_chat = copyModel.m_option_xboxseriesxs_require_game_chat; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_require_game_chat"); } }
				if( m_option_xboxseriesxs_game_chat_slots != copyModel.m_option_xboxseriesxs_game_chat_slots ) { m_option_xboxseriesxs_game_chat_slots = copyModel.m_option_xboxseriesxs_game_chat_slots; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_game_chat_slots"); } }
				if( m_option_xboxseriesxs_require_audio_recording != copyModel.m_option_xboxseriesxs_require_audio_recording ) { m_option_xboxseriesxs_require_audio_recording = copyModel.m_option_xboxseriesxs_require_audio_recording; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_require_audio_recording"); } }
				if( m_option_xboxseriesxs_stats_system != copyModel.m_option_xboxseriesxs_stats_system ) { m_option_xboxseriesxs_stats_system = copyModel.m_option_xboxseriesxs_stats_system; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_stats_system"); } }
				if( m_option_xboxseriesxs_service_config_manifest != copyModel.m_option_xboxseriesxs_service_config_manifest ) { m_option_xboxseriesxs_service_config_manifest = copyModel.m_option_xboxseriesxs_service_config_manifest; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_service_config_manifest"); } }
				if( m_option_xboxseriesxs_network_config_manifest != copyModel.m_option_xboxseriesxs_network_config_manifest ) { m_option_xboxseriesxs_network_config_manifest = copyModel.m_option_xboxseriesxs_network_config_manifest; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_network_config_manifest"); } }
				if( m_option_xboxseriesxs_splash_screen != copyModel.m_option_xboxseriesxs_splash_screen ) { m_option_xboxseriesxs_splash_screen = copyModel.m_option_xboxseriesxs_splash_screen; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_splash_screen"); } }
				if( m_option_xboxseriesxs_splash_screen_colour != copyModel.m_option_xboxseriesxs_splash_screen_colour ) { m_option_xboxseriesxs_splash_screen_colour = copyModel.m_option_xboxseriesxs_splash_screen_colour; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_splash_screen_colour"); } }
				if( m_option_xboxseriesxs_logo_store != copyModel.m_option_xboxseriesxs_logo_store ) { m_option_xboxseriesxs_logo_store = copyModel.m_option_xboxseriesxs_logo_store; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_logo_store"); } }
				if( m_option_xboxseriesxs_logo_small != copyModel.m_option_xboxseriesxs_logo_small ) { m_option_xboxseriesxs_logo_small = copyModel.m_option_xboxseriesxs_logo_small; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_logo_small"); } }
				if( m_option_xboxseriesxs_logo_medium != copyModel.m_option_xboxseriesxs_logo_medium ) { m_option_xboxseriesxs_logo_medium = copyModel.m_option_xboxseriesxs_logo_medium; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_logo_medium"); } }
				if( m_option_xboxseriesxs_logo_large != copyModel.m_option_xboxseriesxs_logo_large ) { m_option_xboxseriesxs_logo_large = copyModel.m_option_xboxseriesxs_logo_large; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_logo_large"); } }
				if( m_option_xboxseriesxs_logo_background_colour != copyModel.m_option_xboxseriesxs_logo_background_colour ) { m_option_xboxseriesxs_logo_background_colour = copyModel.m_option_xboxseriesxs_logo_background_colour; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_logo_background_colour"); } }
				if( m_option_xboxseriesxs_foreground_text != copyModel.m_option_xboxseriesxs_foreground_text ) { m_option_xboxseriesxs_foreground_text = copyModel.m_option_xboxseriesxs_foreground_text; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_foreground_text"); } }
				if( m_option_xboxseriesxs_interpolate_pixels != copyModel.m_option_xboxseriesxs_interpolate_pixels ) { m_option_xboxseriesxs_interpolate_pixels = copyModel.m_option_xboxseriesxs_interpolate_pixels; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_interpolate_pixels"); } }
				if( m_option_xboxseriesxs_scale != copyModel.m_option_xboxseriesxs_scale ) { m_option_xboxseriesxs_scale = copyModel.m_option_xboxseriesxs_scale; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_scale"); } }
				if( m_option_xboxseriesxs_texture_page != copyModel.m_option_xboxseriesxs_texture_page ) { m_option_xboxseriesxs_texture_page = copyModel.m_option_xboxseriesxs_texture_page; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_texture_page"); } }
				if( m_option_xboxseriesxs_support_4k_one_x != copyModel.m_option_xboxseriesxs_support_4k_one_x ) { m_option_xboxseriesxs_support_4k_one_x = copyModel.m_option_xboxseriesxs_support_4k_one_x; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_support_4k_one_x"); } }
				if( m_option_xboxseriesxs_support_4k_one_s != copyModel.m_option_xboxseriesxs_support_4k_one_s ) { m_option_xboxseriesxs_support_4k_one_s = copyModel.m_option_xboxseriesxs_support_4k_one_s; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_support_4k_one_s"); } }
				if( m_option_xboxseriesxs_languages != copyModel.m_option_xboxseriesxs_languages ) { m_option_xboxseriesxs_languages = copyModel.m_option_xboxseriesxs_languages; if( _sendEvents ) { Throw_OnChange("option_xboxseriesxs_languages"); } }
			}
		}

		#endregion // Copy

		#region Overwrite
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList) 
		{
            base.OverwriteWithModel(_copyModel, _changeList);

			GMXboxSeriesXSOptions_Model copyModel = _copyModel as GMXboxSeriesXSOptions_Model;
			if(copyModel != null)
			{
				if( m_option_xboxseriesxs_display_name != copyModel.m_option_xboxseriesxs_display_name ) { m_option_xboxseriesxs_display_name = copyModel.m_option_xboxseriesxs_display_name; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_display_name")); }
				if( m_option_xboxseriesxs_description != copyModel.m_option_xboxseriesxs_description ) { m_option_xboxseriesxs_description = copyModel.m_option_xboxseriesxs_description; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_description")); }
				if( m_option_xboxseriesxs_publisher != copyModel.m_option_xboxseriesxs_publisher ) { m_option_xboxseriesxs_publisher = copyModel.m_option_xboxseriesxs_publisher; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_publisher")); }
				if( m_option_xboxseriesxs_publisher_display_name != copyModel.m_option_xboxseriesxs_publisher_display_name ) { m_option_xboxseriesxs_publisher_display_name = copyModel.m_option_xboxseriesxs_publisher_display_name; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_publisher_display_name")); }
				if( m_option_xboxseriesxs_version != copyModel.m_option_xboxseriesxs_version ) { m_option_xboxseriesxs_version = copyModel.m_option_xboxseriesxs_version; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_version")); }
				if( m_option_xboxseriesxs_product_id != copyModel.m_option_xboxseriesxs_product_id ) { m_option_xboxseriesxs_product_id = copyModel.m_option_xboxseriesxs_product_id; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_product_id")); }
				if( m_option_xboxseriesxs_title_id != copyModel.m_option_xboxseriesxs_title_id ) { m_option_xboxseriesxs_title_id = copyModel.m_option_xboxseriesxs_title_id; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_title_id")); }
				if( m_option_xboxseriesxs_service_config_id != copyModel.m_option_xboxseriesxs_service_config_id ) { m_option_xboxseriesxs_service_config_id = copyModel.m_option_xboxseriesxs_service_config_id; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_service_config_id")); }
				if( m_option_xboxseriesxs_program_id != copyModel.m_option_xboxseriesxs_program_id ) { m_option_xboxseriesxs_program_id = copyModel.m_option_xboxseriesxs_program_id; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_program_id")); }
				if( m_option_xboxseriesxs_store_id != copyModel.m_option_xboxseriesxs_store_id ) { m_option_xboxseriesxs_store_id = copyModel.m_option_xboxseriesxs_store_id; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_store_id")); }
				if( m_option_xboxseriesxs_msaappid != copyModel.m_option_xboxseriesxs_msaappid ) { m_option_xboxseriesxs_msaappid = copyModel.m_option_xboxseriesxs_msaappid; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_msaappid")); }
				if( m_option_xboxseriesxs_content_id != copyModel.m_option_xboxseriesxs_content_id ) { m_option_xboxseriesxs_content_id = copyModel.m_option_xboxseriesxs_content_id; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_content_id")); }
				if( m_option_xboxseriesxs_ekbid != copyModel.m_option_xboxseriesxs_ekbid ) { m_option_xboxseriesxs_ekbid = copyModel.m_option_xboxseriesxs_ekbid; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_ekbid")); }
				if( m_option_xboxseriesxs_playfab_party_id != copyModel.m_option_xboxseriesxs_playfab_party_id ) { m_option_xboxseriesxs_playfab_party_id = copyModel.m_option_xboxseriesxs_playfab_party_id; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_playfab_party_id")); }
				if( m_option_xboxseriesxs_simplified_user_model != copyModel.m_option_xboxseriesxs_simplified_user_model ) { m_option_xboxseriesxs_simplified_user_model = copyModel.m_option_xboxseriesxs_simplified_user_model; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_simplified_user_model")); }
				if( m_option_xboxseriesxs_require_xbox_live != copyModel.m_option_xboxseriesxs_require_xbox_live ) { m_option_xboxseriesxs_require_xbox_live = copyModel.m_option_xboxseriesxs_require_xbox_live; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_require_xbox_live")); }
				if( m_option_xboxseriesxs_require_game_chat != copyModel.m_option_xboxseriesxs_require_game_chat ) { m_option_xboxseriesxs_require_game_chat = copyModel.m_option_xboxseriesxs_require_game_chat; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_require_game_chat")); }
				if( m_option_xboxseriesxs_game_chat_slots != copyModel.m_option_xboxseriesxs_game_chat_slots ) { m_option_xboxseriesxs_game_chat_slots = copyModel.m_option_xboxseriesxs_game_chat_slots; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_game_chat_slots")); }
				if( m_option_xboxseriesxs_require_audio_recording != copyModel.m_option_xboxseriesxs_require_audio_recording ) { m_option_xboxseriesxs_require_audio_recording = copyModel.m_option_xboxseriesxs_require_audio_recording; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_require_audio_recording")); }
				if( m_option_xboxseriesxs_stats_system != copyModel.m_option_xboxseriesxs_stats_system ) { m_option_xboxseriesxs_stats_system = copyModel.m_option_xboxseriesxs_stats_system; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_stats_system")); }
				if( m_option_xboxseriesxs_service_config_manifest != copyModel.m_option_xboxseriesxs_service_config_manifest ) { m_option_xboxseriesxs_service_config_manifest = copyModel.m_option_xboxseriesxs_service_config_manifest; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_service_config_manifest")); }
				if( m_option_xboxseriesxs_network_config_manifest != copyModel.m_option_xboxseriesxs_network_config_manifest ) { m_option_xboxseriesxs_network_config_manifest = copyModel.m_option_xboxseriesxs_network_config_manifest; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_network_config_manifest")); }
				if( m_option_xboxseriesxs_splash_screen != copyModel.m_option_xboxseriesxs_splash_screen ) { m_option_xboxseriesxs_splash_screen = copyModel.m_option_xboxseriesxs_splash_screen; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_splash_screen")); }
				if( m_option_xboxseriesxs_splash_screen_colour != copyModel.m_option_xboxseriesxs_splash_screen_colour ) { m_option_xboxseriesxs_splash_screen_colour = copyModel.m_option_xboxseriesxs_splash_screen_colour; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_splash_screen_colour")); }
				if( m_option_xboxseriesxs_logo_store != copyModel.m_option_xboxseriesxs_logo_store ) { m_option_xboxseriesxs_logo_store = copyModel.m_option_xboxseriesxs_logo_store; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_logo_store")); }
				if( m_option_xboxseriesxs_logo_small != copyModel.m_option_xboxseriesxs_logo_small ) { m_option_xboxseriesxs_logo_small = copyModel.m_option_xboxseriesxs_logo_small; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_logo_small")); }
				if( m_option_xboxseriesxs_logo_medium != copyModel.m_option_xboxseriesxs_logo_medium ) { m_option_xboxseriesxs_logo_medium = copyModel.m_option_xboxseriesxs_logo_medium; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_logo_medium")); }
				if( m_option_xboxseriesxs_logo_large != copyModel.m_option_xboxseriesxs_logo_large ) { m_option_xboxseriesxs_logo_large = copyModel.m_option_xboxseriesxs_logo_large; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_logo_large")); }
				if( m_option_xboxseriesxs_logo_background_colour != copyModel.m_option_xboxseriesxs_logo_background_colour ) { m_option_xboxseriesxs_logo_background_colour = copyModel.m_option_xboxseriesxs_logo_background_colour; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_logo_background_colour")); }
				if( m_option_xboxseriesxs_foreground_text != copyModel.m_option_xboxseriesxs_foreground_text ) { m_option_xboxseriesxs_foreground_text = copyModel.m_option_xboxseriesxs_foreground_text; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_foreground_text")); }
				if( m_option_xboxseriesxs_interpolate_pixels != copyModel.m_option_xboxseriesxs_interpolate_pixels ) { m_option_xboxseriesxs_interpolate_pixels = copyModel.m_option_xboxseriesxs_interpolate_pixels; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_interpolate_pixels")); }
				if( m_option_xboxseriesxs_scale != copyModel.m_option_xboxseriesxs_scale ) { m_option_xboxseriesxs_scale = copyModel.m_option_xboxseriesxs_scale; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_scale")); }
				if( m_option_xboxseriesxs_texture_page != copyModel.m_option_xboxseriesxs_texture_page ) { m_option_xboxseriesxs_texture_page = copyModel.m_option_xboxseriesxs_texture_page; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_texture_page")); }
				if( m_option_xboxseriesxs_support_4k_one_x != copyModel.m_option_xboxseriesxs_support_4k_one_x ) { m_option_xboxseriesxs_support_4k_one_x = copyModel.m_option_xboxseriesxs_support_4k_one_x; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_support_4k_one_x")); }
				if( m_option_xboxseriesxs_support_4k_one_s != copyModel.m_option_xboxseriesxs_support_4k_one_s ) { m_option_xboxseriesxs_support_4k_one_s = copyModel.m_option_xboxseriesxs_support_4k_one_s; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_support_4k_one_s")); }
				if( m_option_xboxseriesxs_languages != copyModel.m_option_xboxseriesxs_languages ) { m_option_xboxseriesxs_languages = copyModel.m_option_xboxseriesxs_languages; _changeList.Add(new ModelPropertyChange(this, "option_xboxseriesxs_languages")); }
			}
		}

		#endregion  // Overwrite

		public override List<ModelBase> AllSubMVCModels() 
		{
			List<ModelBase> subMVCModels = base.AllSubMVCModels();
			return subMVCModels;
		}

		#region SetParent

		#endregion  // SetParent

		#region SetToMVC

		#region CreateController
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMXboxSeriesXSOptions_Controller));
		}
		#endregion  // CreateController

		#region CreateView
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMXboxSeriesXSOptions_View));
		}
		#endregion  // CreateView

		#endregion  // SetToMVC

		#region DeleteInternalMVCBits
		internal override void DeleteMVCObjectReferences()
		{
			base.DeleteMVCObjectReferences();
		}
		#endregion  // DeleteInternalMVCBits

		#region DestroyInternalMVCBits
		internal override void DestroyMVCObjectReferences()
		{
			base.DestroyMVCObjectReferences();
		}
		#endregion  // DestroyInternalMVCBits

		#region DisposeModel
		internal override void DisposeMVCObjectReferences()
		{
			base.DisposeMVCObjectReferences();
		}
		#endregion  // DisposeModel

		#region Configs

		#region LoadConfig
		#endregion // LoadConfig

		#region PushConfig (Collections)
		internal  override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}
		#endregion // PushConfig (Collections)

		#region PopConfig (Collections)
		internal  override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}
		#endregion // PopConfig (Collections)

	#region MVCConfigs
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}
		#endregion // MVCConfigs

		#region AddSubMVCDeltas
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}
		#endregion // AddSubMVCDeltas
		#endregion // Configs

		#endregion  // Initialisation

		#region Event Handlers

		#endregion  // Event Handlers

		#region Methods

		#region Finalisation
		/// <summary>
		/// Finalise any just loaded data. This function is called after the entire project is finished loading.
		/// </summary>
		public override void  Finalise()
		{
			if (string.IsNullOrWhiteSpace(option_xboxseriesxs_splash_screen))
			{
				option_xboxseriesxs_splash_screen = "${base_options_dir}\\xboxseriesxs\\SplashScreen.png";
			} 

			if (string.IsNullOrWhiteSpace(option_xboxseriesxs_logo_store))
			{
				option_xboxseriesxs_logo_store = "${base_options_dir}\\xboxseriesxs\\logos\\StoreLogo.png";

			} 
			if (string.IsNullOrWhiteSpace(option_xboxseriesxs_logo_small))
			{
				option_xboxseriesxs_logo_small = "${base_options_dir}\\xboxseriesxs\\logos\\SmallLogo.png";
			} 
			if (string.IsNullOrWhiteSpace(option_xboxseriesxs_logo_medium))
			{
				option_xboxseriesxs_logo_medium = "${base_options_dir}\\xboxseriesxs\\logos\\Logo.png";
			} 
			if (string.IsNullOrWhiteSpace(option_xboxseriesxs_logo_large))
			{
				option_xboxseriesxs_logo_large = "${base_options_dir}\\xboxseriesxs\\logos\\LargeLogo.png";
			} 

			base.Finalise();
		}
		#endregion // Finalisation 

		#region Fixup Of Deprecated Values
		/// <summary>
		/// Fixup any deprecated values to new value
		/// </summary>
		public override void FixDeprecatedValues()
		{
			if (string.IsNullOrEmpty(option_xboxseriesxs_program_id))
			{
				option_xboxseriesxs_program_id = "ExactName.InPartnerCenter";
			}

			if (option_xboxseriesxs_game_chat_slots == 0)
			{
				option_xboxseriesxs_game_chat_slots = 4;
			}

			if (FileSystem.FileExists(option_xboxseriesxs_splash_screen).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_xboxseriesxs_splash_screen = "${base_options_dir}\\xboxseriesxs\\SplashScreen.png";
			}

			if (FileSystem.FileExists(option_xboxseriesxs_logo_store).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_xboxseriesxs_logo_store = "${base_options_dir}\\xboxseriesxs\\logos\\StoreLogo.png";
			}
				
			if (FileSystem.FileExists(option_xboxseriesxs_logo_small).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_xboxseriesxs_logo_small = "${base_options_dir}\\xboxseriesxs\\logos\\SmallLogo.png";
			}
				
			if (FileSystem.FileExists(option_xboxseriesxs_logo_medium).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_xboxseriesxs_logo_medium = "${base_options_dir}\\xboxseriesxs\\logos\\Logo.png";
			}
				
			if (FileSystem.FileExists(option_xboxseriesxs_logo_large).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_xboxseriesxs_logo_large = "${base_options_dir}\\xboxseriesxs\\logos\\LargeLogo.png";
			}
				
			base.FixDeprecatedValues();
		}

		#endregion

		#endregion  // Methods
		
		#region Interface Overrides

		#region Specific Clone
		public new GMXboxSeriesXSOptions_Model Clone()
		{
			GMXboxSeriesXSOptions_Model newModel = (GMXboxSeriesXSOptions_Model)base.Clone();
			return newModel;
		}
        #endregion

        #endregion
    }
}
