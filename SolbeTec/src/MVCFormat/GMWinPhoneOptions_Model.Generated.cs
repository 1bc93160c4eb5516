namespace SolbeTec.MVCFormat 
{
	/// <summary>
	/// Character model type for model GMWinPhoneOptions.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
    public class GMWinPhoneOptions_Model : GMOptionsBase_Model 
	{
		/// <summary>
		/// Cached value for property option_winphone_scale.
		/// </summary>
		private System.Int32 m_option_winphone_scale;

		/// <summary>
		/// Cached value for property option_winphone_tile_type.
		/// </summary>
		private System.Int32 m_option_winphone_tile_type;

		/// <summary>
		/// Cached value for property option_winphone_iap_sandbox.
		/// </summary>
		private System.Boolean m_option_winphone_iap_sandbox;

		/// <summary>
		/// Latest MVC version.
		/// </summary>
		internal static SolbeTec.MVC.MVCVersion LatestMVCVersion { get { return SolbeTec.MVC.MVCVersion.Parse( "1.0" ); } }

		/// <summary>
		/// Access to the controller;
		/// </summary>
		public GMWinPhoneOptions_Controller controller 
		{
		    // The controller is created lazily on first access and cached in m_controller, so
		    // every later call returns the same instance.
		    get 
			{
				// Create if not already created.
				if (m_controller == null)
				{
					CreateController( );
				}

				// The as cast yields null, not an exception, if the created access object is not a
				// GMWinPhoneOptions_Controller.
				return m_controller as GMWinPhoneOptions_Controller;
			}
		}

		/// <summary>
		/// Access to the view;
		/// </summary>
		public GMWinPhoneOptions_View view 
		{
		    // The view is created lazily on first access and cached in m_view, like the
		    // controller.
		    get 
			{
				// Create if not already created.
				if (m_view == null)
				{
					CreateView( );
				}

				// The as cast yields null if the created access object is not a
				// GMWinPhoneOptions_View.
				return m_view as GMWinPhoneOptions_View;
			}
		}

		/// <summary>
		/// Parent type can also be accessed.
		/// </summary>
		public System.Type parentType
		{
			get
			{
				// Always the fixed base type, whatever the runtime type of the instance.
				return typeof( GMOptionsBase_Model ); 
			}
		}

		/// <summary>
		/// Parent can also be accessed.
		/// </summary>
		public GMOptionsBase_Model parent 
		{
			// Returns this same object typed as its base, not a separate parent instance.
			get
			{
				// Cast from base.
				return this as GMOptionsBase_Model;
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_display_name.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_display_name 
		{
			// GetConfigProperty receives the cached field as a fallback, so the field default only
			// shows when the active config holds no value under this name. The key string must
			// match the property name exactly.
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_display_name", m_option_winphone_display_name);
			}
			// The guard compares against the getter, which is the value the active config resolves
			// to, not the cached field. Assigning a value equal to the effective config value is
			// therefore a no-op and raises no event. On a locked or deleted model every assignment
			// is dropped silently.
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_display_name ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_display_name", value, ref m_option_winphone_display_name);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_display_name" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_description.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_description 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_description", m_option_winphone_description);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_description ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_description", value, ref m_option_winphone_description);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_description" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_author.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_author 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_author", m_option_winphone_author);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_author ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_author", value, ref m_option_winphone_author);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_author" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_publisher.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_publisher 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_publisher", m_option_winphone_publisher);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_publisher ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_publisher", value, ref m_option_winphone_publisher);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_publisher" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_publisher_id.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_publisher_id 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_publisher_id", m_option_winphone_publisher_id);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_publisher_id ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_publisher_id", value, ref m_option_winphone_publisher_id);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_publisher_id" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_version.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public SolbeTec.Core.Utils.BuildVersion option_winphone_version 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (SolbeTec.Core.Utils.BuildVersion)GetConfigProperty("option_winphone_version", m_option_winphone_version);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_version ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<SolbeTec.Core.Utils.BuildVersion>("option_winphone_version", value, ref m_option_winphone_version);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_version" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_landscape_allowed.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Boolean option_winphone_landscape_allowed 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Boolean)GetConfigProperty("option_winphone_landscape_allowed", m_option_winphone_landscape_allowed);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_landscape_allowed ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Boolean>("option_winphone_landscape_allowed", value, ref m_option_winphone_landscape_allowed);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_landscape_allowed" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_portrait_allowed.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Boolean option_winphone_portrait_allowed 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Boolean)GetConfigProperty("option_winphone_portrait_allowed", m_option_winphone_portrait_allowed);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_portrait_allowed ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Boolean>("option_winphone_portrait_allowed", value, ref m_option_winphone_portrait_allowed);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_portrait_allowed" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_landscape_flipped_allowed.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Boolean option_winphone_landscape_flipped_allowed 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Boolean)GetConfigProperty("option_winphone_landscape_flipped_allowed", m_option_winphone_landscape_flipped_allowed);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_landscape_flipped_allowed ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Boolean>("option_winphone_landscape_flipped_allowed", value, ref m_option_winphone_landscape_flipped_allowed);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_landscape_flipped_allowed" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_supports_wvga.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Boolean option_winphone_supports_wvga 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Boolean)GetConfigProperty("option_winphone_supports_wvga", m_option_winphone_supports_wvga);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_supports_wvga ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Boolean>("option_winphone_supports_wvga", value, ref m_option_winphone_supports_wvga);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_supports_wvga" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_supports_wxga.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Boolean option_winphone_supports_wxga 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Boolean)GetConfigProperty("option_winphone_supports_wxga", m_option_winphone_supports_wxga);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_supports_wxga ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Boolean>("option_winphone_supports_wxga", value, ref m_option_winphone_supports_wxga);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_supports_wxga" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_supports_720p.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Boolean option_winphone_supports_720p 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Boolean)GetConfigProperty("option_winphone_supports_720p", m_option_winphone_supports_720p);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_supports_720p ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Boolean>("option_winphone_supports_720p", value, ref m_option_winphone_supports_720p);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_supports_720p" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_genre.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Int32 option_winphone_genre 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Int32)GetConfigProperty("option_winphone_genre", m_option_winphone_genre);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_genre ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Int32>("option_winphone_genre", value, ref m_option_winphone_genre);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_genre" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_record_audio_capability.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Boolean option_winphone_record_audio_capability 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Boolean)GetConfigProperty("option_winphone_record_audio_capability", m_option_winphone_record_audio_capability);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_record_audio_capability ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Boolean>("option_winphone_record_audio_capability", value, ref m_option_winphone_record_audio_capability);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_record_audio_capability" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_480_splash_image.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_480_splash_image 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_480_splash_image", m_option_winphone_480_splash_image);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_480_splash_image ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_480_splash_image", value, ref m_option_winphone_480_splash_image);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_480_splash_image" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_720_splash_image.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_720_splash_image 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_720_splash_image", m_option_winphone_720_splash_image);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_720_splash_image ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_720_splash_image", value, ref m_option_winphone_720_splash_image);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_720_splash_image" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_768_splash_image.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_768_splash_image 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_768_splash_image", m_option_winphone_768_splash_image);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_768_splash_image ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_768_splash_image", value, ref m_option_winphone_768_splash_image);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_768_splash_image" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_icon_image.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_icon_image 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_icon_image", m_option_winphone_icon_image);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_icon_image ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_icon_image", value, ref m_option_winphone_icon_image);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_icon_image" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_texture_page.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_texture_page 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_texture_page", m_option_winphone_texture_page);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_texture_page ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_texture_page", value, ref m_option_winphone_texture_page);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_texture_page" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_interpolate_pixels.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Boolean option_winphone_interpolate_pixels 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Boolean)GetConfigProperty("option_winphone_interpolate_pixels", m_option_winphone_interpolate_pixels);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_interpolate_pixels ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Boolean>("option_winphone_interpolate_pixels", value, ref m_option_winphone_interpolate_pixels);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_interpolate_pixels" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_scale.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Int32 option_winphone_scale 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Int32)GetConfigProperty("option_winphone_scale", m_option_winphone_scale);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_scale ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Int32>("option_winphone_scale", value, ref m_option_winphone_scale);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_scale" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_tile_type.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Int32 option_winphone_tile_type 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Int32)GetConfigProperty("option_winphone_tile_type", m_option_winphone_tile_type);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_tile_type ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Int32>("option_winphone_tile_type", value, ref m_option_winphone_tile_type);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_tile_type" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_flip_small_front.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_flip_small_front 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_flip_small_front", m_option_winphone_flip_small_front);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_flip_small_front ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_flip_small_front", value, ref m_option_winphone_flip_small_front);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_flip_small_front" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_flip_medium_front.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_flip_medium_front 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_flip_medium_front", m_option_winphone_flip_medium_front);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_flip_medium_front ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_flip_medium_front", value, ref m_option_winphone_flip_medium_front);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_flip_medium_front" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_flip_medium_back.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_flip_medium_back 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_flip_medium_back", m_option_winphone_flip_medium_back);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_flip_medium_back ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_flip_medium_back", value, ref m_option_winphone_flip_medium_back);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_flip_medium_back" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_flip_wide_front.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_flip_wide_front 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_flip_wide_front", m_option_winphone_flip_wide_front);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_flip_wide_front ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_flip_wide_front", value, ref m_option_winphone_flip_wide_front);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_flip_wide_front" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_flip_wide_back.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_flip_wide_back 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_flip_wide_back", m_option_winphone_flip_wide_back);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_flip_wide_back ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_flip_wide_back", value, ref m_option_winphone_flip_wide_back);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_flip_wide_back" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_flip_content_front.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_flip_content_front 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_flip_content_front", m_option_winphone_flip_content_front);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_flip_content_front ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_flip_content_front", value, ref m_option_winphone_flip_content_front);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_flip_content_front" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_flip_content_back.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_flip_content_back 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_flip_content_back", m_option_winphone_flip_content_back);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_flip_content_back ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_flip_content_back", value, ref m_option_winphone_flip_content_back);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_flip_content_back" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_iconics_small.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_iconics_small 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_iconics_small", m_option_winphone_iconics_small);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_iconics_small ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_iconics_small", value, ref m_option_winphone_iconics_small);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_iconics_small" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_iconics_wide.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Object option_winphone_iconics_wide 
		{
			// This getter returns object without a cast, so callers get whatever type the config
			// or the field holds. The default is a string path.
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return GetConfigProperty("option_winphone_iconics_wide", m_option_winphone_iconics_wide);
			}
			// SetConfigProperty<object> accepts any type, so nothing here limits this value to a
			// path string.
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_iconics_wide ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Object>("option_winphone_iconics_wide", value, ref m_option_winphone_iconics_wide);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_iconics_wide" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_iconic_wide_content_1.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_iconic_wide_content_1 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_iconic_wide_content_1", m_option_winphone_iconic_wide_content_1);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_iconic_wide_content_1 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_iconic_wide_content_1", value, ref m_option_winphone_iconic_wide_content_1);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_iconic_wide_content_1" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_iconic_wide_content_2.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_iconic_wide_content_2 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_iconic_wide_content_2", m_option_winphone_iconic_wide_content_2);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_iconic_wide_content_2 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_iconic_wide_content_2", value, ref m_option_winphone_iconic_wide_content_2);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_iconic_wide_content_2" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_iconic_wide_content_3.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_iconic_wide_content_3 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_iconic_wide_content_3", m_option_winphone_iconic_wide_content_3);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_iconic_wide_content_3 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_iconic_wide_content_3", value, ref m_option_winphone_iconic_wide_content_3);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_iconic_wide_content_3" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_iconic_background_colour.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public SolbeTec.Core.Utils.Colour option_winphone_iconic_background_colour 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (SolbeTec.Core.Utils.Colour)GetConfigProperty("option_winphone_iconic_background_colour", m_option_winphone_iconic_background_colour);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_iconic_background_colour ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<SolbeTec.Core.Utils.Colour>("option_winphone_iconic_background_colour", value, ref m_option_winphone_iconic_background_colour);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_iconic_background_colour" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_iconic_message.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_iconic_message 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_iconic_message", m_option_winphone_iconic_message);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_iconic_message ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_iconic_message", value, ref m_option_winphone_iconic_message);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_iconic_message" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_small.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_small 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_small", m_option_winphone_cycleimage_small);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_small ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_small", value, ref m_option_winphone_cycleimage_small);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_small" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_wide1.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_wide1 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_wide1", m_option_winphone_cycleimage_wide1);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_wide1 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_wide1", value, ref m_option_winphone_cycleimage_wide1);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_wide1" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_wide2.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_wide2 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_wide2", m_option_winphone_cycleimage_wide2);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_wide2 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_wide2", value, ref m_option_winphone_cycleimage_wide2);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_wide2" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_wide3.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_wide3 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_wide3", m_option_winphone_cycleimage_wide3);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_wide3 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_wide3", value, ref m_option_winphone_cycleimage_wide3);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_wide3" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_wide4.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_wide4 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_wide4", m_option_winphone_cycleimage_wide4);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_wide4 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_wide4", value, ref m_option_winphone_cycleimage_wide4);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_wide4" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_wide5.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_wide5 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_wide5", m_option_winphone_cycleimage_wide5);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_wide5 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_wide5", value, ref m_option_winphone_cycleimage_wide5);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_wide5" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_wide6.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_wide6 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_wide6", m_option_winphone_cycleimage_wide6);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_wide6 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_wide6", value, ref m_option_winphone_cycleimage_wide6);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_wide6" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_wide7.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_wide7 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_wide7", m_option_winphone_cycleimage_wide7);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_wide7 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_wide7", value, ref m_option_winphone_cycleimage_wide7);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_wide7" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_wide8.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_wide8 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_wide8", m_option_winphone_cycleimage_wide8);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_wide8 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_wide8", value, ref m_option_winphone_cycleimage_wide8);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_wide8" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_cycleimage_wide9.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.String option_winphone_cycleimage_wide9 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.String)GetConfigProperty("option_winphone_cycleimage_wide9", m_option_winphone_cycleimage_wide9);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_cycleimage_wide9 ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.String>("option_winphone_cycleimage_wide9", value, ref m_option_winphone_cycleimage_wide9);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_cycleimage_wide9" );
				}
			}
		}

		/// <summary>
		/// Accessors and cache for property option_winphone_iap_sandbox.
		/// </summary>
		[System.Runtime.Serialization.DataMember]
		public System.Boolean option_winphone_iap_sandbox 
		{
			get 
			{
				// If the value hasn't been set, check whether the config has it.
                return (System.Boolean)GetConfigProperty("option_winphone_iap_sandbox", m_option_winphone_iap_sandbox);
			}
			set 
			{
				// If editable and value has changed
				if ( !m_locked && !m_deleted && !ComparePropertyValue( value, this.option_winphone_iap_sandbox ) )
				{
					// Set the actual value but make a change first, so events are called BEFORE property is set (for efficiency reasons).
                    this.SetConfigProperty<System.Boolean>("option_winphone_iap_sandbox", value, ref m_option_winphone_iap_sandbox);

					// Throw the on change event.
					this.Throw_OnChange( "option_winphone_iap_sandbox" );
				}
			}
		}

		// Cached property values with their defaults.
		private System.String m_option_winphone_display_name = "Created with GameMaker Studio 2";
		/// <summary>
		/// The field initializers run before the base constructor, so these defaults are in place
		/// even if base construction reads the properties. The scale, tile type and sandbox fields
		/// declared at the top have no initializer and start at 0, 0 and false.
		/// </summary>
		private System.String m_option_winphone_description = "YourDescription";
		private System.String m_option_winphone_author = "You";
		private System.String m_option_winphone_publisher = "YourPublisherName";
		/// <summary>
		/// A GUID-shaped text default, stored as a string, not a System.Guid.
		/// </summary>
		private System.String m_option_winphone_publisher_id = "00000000-0000-0000-0000-000000000000";
		/// <summary>
		/// A fresh BuildVersion per instance, so models do not share one default object.
		/// </summary>
		private SolbeTec.Core.Utils.BuildVersion m_option_winphone_version = new SolbeTec.Core.Utils.BuildVersion();
		private System.Boolean m_option_winphone_landscape_allowed = true;
		private System.Boolean m_option_winphone_portrait_allowed = true;
		private System.Boolean m_option_winphone_landscape_flipped_allowed = true;
		private System.Boolean m_option_winphone_supports_wvga = true;
		private System.Boolean m_option_winphone_supports_wxga = true;
		private System.Boolean m_option_winphone_supports_720p = true;
		/// <summary>
		/// The genre is stored as a plain integer code and no range is enforced here.
		/// </summary>
		private System.Int32 m_option_winphone_genre = 1;
		private System.Boolean m_option_winphone_record_audio_capability = true;
		/// <summary>
		/// The ${base_options_dir} token stays unexpanded in this model; the path is stored exactly
		/// as written, and the backslashes are escaped C# string characters.
		/// </summary>
		private System.String m_option_winphone_480_splash_image = "${base_options_dir}\\winphone\\splash\\480.jpg";
		private System.String m_option_winphone_720_splash_image = "${base_options_dir}\\winphone\\splash\\720.jpg";
		private System.String m_option_winphone_768_splash_image = "${base_options_dir}\\winphone\\splash\\768.jpg";
		private System.String m_option_winphone_icon_image = "${base_options_dir}\\winphone\\icons\\99.png";
		/// <summary>
		/// The texture page size is stored as text of the form WIDTHxHEIGHT, here 2048 by 2048, not
		/// as two numbers.
		/// </summary>
		private System.String m_option_winphone_texture_page = "2048x2048";
		private System.Boolean m_option_winphone_interpolate_pixels = true;
		private System.String m_option_winphone_flip_small_front = "${base_options_dir}\\winphone\\flip\\small_front.png";
		private System.String m_option_winphone_flip_medium_front = "${base_options_dir}\\winphone\\flip\\medium_front.png";
		private System.String m_option_winphone_flip_medium_back = "${base_options_dir}\\winphone\\flip\\medium_back.png";
		private System.String m_option_winphone_flip_wide_front = "${base_options_dir}\\winphone\\flip\\wide_front.png";
		private System.String m_option_winphone_flip_wide_back = "${base_options_dir}\\winphone\\flip\\wide_back.png";
		/// <summary>
		/// The empty string here is a real value, not null, so a change to or from it is detected
		/// by string comparison.
		/// </summary>
		private System.String m_option_winphone_flip_content_front = "";
		private System.String m_option_winphone_flip_content_back = "";
		private System.String m_option_winphone_iconics_small = "${base_options_dir}\\winphone\\iconics\\small.png";
		/// <summary>
		/// A string held in an object field; see the reference comparison in Copy and
		/// OverwriteWithModel.
		/// </summary>
		private System.Object m_option_winphone_iconics_wide = "${base_options_dir}\\winphone\\iconics\\wide.png";
		private System.String m_option_winphone_iconic_wide_content_1 = "";
		private System.String m_option_winphone_iconic_wide_content_2 = "";
		private System.String m_option_winphone_iconic_wide_content_3 = "";
		/// <summary>
		/// The colour is parsed from a hex text literal when each instance is constructed.
		/// </summary>
		private SolbeTec.Core.Utils.Colour m_option_winphone_iconic_background_colour = new SolbeTec.Core.Utils.Colour("0xff000000");
		private System.String m_option_winphone_iconic_message = "";
		private System.String m_option_winphone_cycleimage_small = "${base_options_dir}\\winphone\\cycle\\small.png";
		private System.String m_option_winphone_cycleimage_wide1 = "${base_options_dir}\\winphone\\cycle\\wide1.png";
		private System.String m_option_winphone_cycleimage_wide2 = "${base_options_dir}\\winphone\\cycle\\wide2.png";
		private System.String m_option_winphone_cycleimage_wide3 = "${base_options_dir}\\winphone\\cycle\\wide3.png";
		private System.String m_option_winphone_cycleimage_wide4 = "${base_options_dir}\\winphone\\cycle\\wide4.png";
		private System.String m_option_winphone_cycleimage_wide5 = "${base_options_dir}\\winphone\\cycle\\wide5.png";
		private System.String m_option_winphone_cycleimage_wide6 = "${base_options_dir}\\winphone\\cycle\\wide6.png";
		private System.String m_option_winphone_cycleimage_wide7 = "${base_options_dir}\\winphone\\cycle\\wide7.png";
		private System.String m_option_winphone_cycleimage_wide8 = "${base_options_dir}\\winphone\\cycle\\wide8.png";
		private System.String m_option_winphone_cycleimage_wide9 = "${base_options_dir}\\winphone\\cycle\\wide9.png";

		/// <summary>
        /// Constructor, requires the GUID for the model instance.
		/// </summary>
        /// <param name="_id">GUID for model instance.</param>
        /// <param name="_pModelManager">Reference to the model manager.</param>
		public GMWinPhoneOptions_Model(System.Guid _id, SolbeTec.MVC.ModelManager _pModelManager) : base( _id, _pModelManager )
		{
			// Model name.
			m_modelName = "GMWinPhoneOptions";

			// Lastest MVC version.
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Constructor, requires the GUID for the model instance and something to clone
		/// </summary>
		/// <param name="_id">GUID for model instance.</param>
        /// <param name="_pModelManager">Reference to the model manager.</param>
		/// <param name="_cloneModel">Model used to clone properties from.</param>
        public GMWinPhoneOptions_Model(System.Guid _id, SolbeTec.MVC.ModelManager _pModelManager, GMWinPhoneOptions_Model _cloneModel) : base( _id, _pModelManager, _cloneModel )
		{
			// Model name.
			m_modelName = "GMWinPhoneOptions";
		}

		/// <summary>
		/// DEPRECATED.
		/// Copies the variables between models, ignoring the the copy build-level.
		/// Runtime use to avoid garbage allocations.
		/// </summary>
		/// <param name="_copyModel">A model of the same type.</param>
		/// <param name="_sendEvents">True to send events during the copy (false reduces garbage)</param>
		public override void Copy(SolbeTec.MVC.ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base copying.
			base.Copy (_copyModel,_sendEvents);

			// Cast the copy model.
			GMWinPhoneOptions_Model copyTmp = _copyModel as GMWinPhoneOptions_Model;
			
			// Check:
			if (copyTmp != null)
			{
				// Check for change:
				if (m_option_winphone_display_name != copyTmp.m_option_winphone_display_name)
				{
					// Set and check for events:
					m_option_winphone_display_name = copyTmp.m_option_winphone_display_name;
					// Copy writes the backing field directly, so it skips the lock, deleted and
					// config checks the property setters apply, and the new value lands in the
					// plain cached field, not in any per-config value.
					if (_sendEvents)
					{
						// The event is raised after the field is already assigned, unlike the
						// setters, so listeners here see the new value.
						this.Throw_OnChange( "option_winphone_display_name" );
					}
				}

				// Check for change:
				if (m_option_winphone_description != copyTmp.m_option_winphone_description)
				{
					// Set and check for events:
					m_option_winphone_description = copyTmp.m_option_winphone_description;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_description" );
					}
				}

				// Check for change:
				if (m_option_winphone_author != copyTmp.m_option_winphone_author)
				{
					// Set and check for events:
					m_option_winphone_author = copyTmp.m_option_winphone_author;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_author" );
					}
				}

				// Check for change:
				if (m_option_winphone_publisher != copyTmp.m_option_winphone_publisher)
				{
					// Set and check for events:
					m_option_winphone_publisher = copyTmp.m_option_winphone_publisher;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_publisher" );
					}
				}

				// Check for change:
				if (m_option_winphone_publisher_id != copyTmp.m_option_winphone_publisher_id)
				{
					// Set and check for events:
					m_option_winphone_publisher_id = copyTmp.m_option_winphone_publisher_id;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_publisher_id" );
					}
				}

				// Check for change:
				if (m_option_winphone_version != copyTmp.m_option_winphone_version)
				{
					// Set and check for events:
					m_option_winphone_version = copyTmp.m_option_winphone_version;
					// Whether a change is detected here depends on how BuildVersion defines !=;
					// without an operator overload it compares references, so a copied equal
					// version still counts as a change.
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_version" );
					}
				}

				// Check for change:
				if (m_option_winphone_landscape_allowed != copyTmp.m_option_winphone_landscape_allowed)
				{
					// Set and check for events:
					m_option_winphone_landscape_allowed = copyTmp.m_option_winphone_landscape_allowed;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_landscape_allowed" );
					}
				}

				// Check for change:
				if (m_option_winphone_portrait_allowed != copyTmp.m_option_winphone_portrait_allowed)
				{
					// Set and check for events:
					m_option_winphone_portrait_allowed = copyTmp.m_option_winphone_portrait_allowed;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_portrait_allowed" );
					}
				}

				// Check for change:
				if (m_option_winphone_landscape_flipped_allowed != copyTmp.m_option_winphone_landscape_flipped_allowed)
				{
					// Set and check for events:
					m_option_winphone_landscape_flipped_allowed = copyTmp.m_option_winphone_landscape_flipped_allowed;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_landscape_flipped_allowed" );
					}
				}

				// Check for change:
				if (m_option_winphone_supports_wvga != copyTmp.m_option_winphone_supports_wvga)
				{
					// Set and check for events:
					m_option_winphone_supports_wvga = copyTmp.m_option_winphone_supports_wvga;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_supports_wvga" );
					}
				}

				// Check for change:
				if (m_option_winphone_supports_wxga != copyTmp.m_option_winphone_supports_wxga)
				{
					// Set and check for events:
					m_option_winphone_supports_wxga = copyTmp.m_option_winphone_supports_wxga;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_supports_wxga" );
					}
				}

				// Check for change:
				if (m_option_winphone_supports_720p != copyTmp.m_option_winphone_supports_720p)
				{
					// Set and check for events:
					m_option_winphone_supports_720p = copyTmp.m_option_winphone_supports_720p;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_supports_720p" );
					}
				}

				// Check for change:
				if (m_option_winphone_genre != copyTmp.m_option_winphone_genre)
				{
					// Set and check for events:
					m_option_winphone_genre = copyTmp.m_option_winphone_genre;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_genre" );
					}
				}

				// Check for change:
				if (m_option_winphone_record_audio_capability != copyTmp.m_option_winphone_record_audio_capability)
				{
					// Set and check for events:
					m_option_winphone_record_audio_capability = copyTmp.m_option_winphone_record_audio_capability;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_record_audio_capability" );
					}
				}

				// Check for change:
				if (m_option_winphone_480_splash_image != copyTmp.m_option_winphone_480_splash_image)
				{
					// Set and check for events:
					m_option_winphone_480_splash_image = copyTmp.m_option_winphone_480_splash_image;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_480_splash_image" );
					}
				}

				// Check for change:
				if (m_option_winphone_720_splash_image != copyTmp.m_option_winphone_720_splash_image)
				{
					// Set and check for events:
					m_option_winphone_720_splash_image = copyTmp.m_option_winphone_720_splash_image;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_720_splash_image" );
					}
				}

				// Check for change:
				if (m_option_winphone_768_splash_image != copyTmp.m_option_winphone_768_splash_image)
				{
					// Set and check for events:
					m_option_winphone_768_splash_image = copyTmp.m_option_winphone_768_splash_image;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_768_splash_image" );
					}
				}

				// Check for change:
				if (m_option_winphone_icon_image != copyTmp.m_option_winphone_icon_image)
				{
					// Set and check for events:
					m_option_winphone_icon_image = copyTmp.m_option_winphone_icon_image;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_icon_image" );
					}
				}

				// Check for change:
				if (m_option_winphone_texture_page != copyTmp.m_option_winphone_texture_page)
				{
					// Set and check for events:
					m_option_winphone_texture_page = copyTmp.m_option_winphone_texture_page;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_texture_page" );
					}
				}

				// Check for change:
				if (m_option_winphone_interpolate_pixels != copyTmp.m_option_winphone_interpolate_pixels)
				{
					// Set and check for events:
					m_option_winphone_interpolate_pixels = copyTmp.m_option_winphone_interpolate_pixels;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_interpolate_pixels" );
					}
				}

				// Check for change:
				if (m_option_winphone_scale != copyTmp.m_option_winphone_scale)
				{
					// Set and check for events:
					m_option_winphone_scale = copyTmp.m_option_winphone_scale;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_scale" );
					}
				}

				// Check for change:
				if (m_option_winphone_tile_type != copyTmp.m_option_winphone_tile_type)
				{
					// Set and check for events:
					m_option_winphone_tile_type = copyTmp.m_option_winphone_tile_type;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_tile_type" );
					}
				}

				// Check for change:
				if (m_option_winphone_flip_small_front != copyTmp.m_option_winphone_flip_small_front)
				{
					// Set and check for events:
					m_option_winphone_flip_small_front = copyTmp.m_option_winphone_flip_small_front;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_flip_small_front" );
					}
				}

				// Check for change:
				if (m_option_winphone_flip_medium_front != copyTmp.m_option_winphone_flip_medium_front)
				{
					// Set and check for events:
					m_option_winphone_flip_medium_front = copyTmp.m_option_winphone_flip_medium_front;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_flip_medium_front" );
					}
				}

				// Check for change:
				if (m_option_winphone_flip_medium_back != copyTmp.m_option_winphone_flip_medium_back)
				{
					// Set and check for events:
					m_option_winphone_flip_medium_back = copyTmp.m_option_winphone_flip_medium_back;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_flip_medium_back" );
					}
				}

				// Check for change:
				if (m_option_winphone_flip_wide_front != copyTmp.m_option_winphone_flip_wide_front)
				{
					// Set and check for events:
					m_option_winphone_flip_wide_front = copyTmp.m_option_winphone_flip_wide_front;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_flip_wide_front" );
					}
				}

				// Check for change:
				if (m_option_winphone_flip_wide_back != copyTmp.m_option_winphone_flip_wide_back)
				{
					// Set and check for events:
					m_option_winphone_flip_wide_back = copyTmp.m_option_winphone_flip_wide_back;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_flip_wide_back" );
					}
				}

				// Check for change:
				if (m_option_winphone_flip_content_front != copyTmp.m_option_winphone_flip_content_front)
				{
					// Set and check for events:
					m_option_winphone_flip_content_front = copyTmp.m_option_winphone_flip_content_front;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_flip_content_front" );
					}
				}

				// Check for change:
				if (m_option_winphone_flip_content_back != copyTmp.m_option_winphone_flip_content_back)
				{
					// Set and check for events:
					m_option_winphone_flip_content_back = copyTmp.m_option_winphone_flip_content_back;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_flip_content_back" );
					}
				}

				// Check for change:
				if (m_option_winphone_iconics_small != copyTmp.m_option_winphone_iconics_small)
				{
					// Set and check for events:
					m_option_winphone_iconics_small = copyTmp.m_option_winphone_iconics_small;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_iconics_small" );
					}
				}

				// Check for change:
				if (m_option_winphone_iconics_wide != copyTmp.m_option_winphone_iconics_wide)
				{
					// Set and check for events:
					m_option_winphone_iconics_wide = copyTmp.m_option_winphone_iconics_wide;
					// This field is typed as object, so != compares references: an equal path held
					// in a different string instance still counts as a change and raises the
					// event.
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_iconics_wide" );
					}
				}

				// Check for change:
				if (m_option_winphone_iconic_wide_content_1 != copyTmp.m_option_winphone_iconic_wide_content_1)
				{
					// Set and check for events:
					m_option_winphone_iconic_wide_content_1 = copyTmp.m_option_winphone_iconic_wide_content_1;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_iconic_wide_content_1" );
					}
				}

				// Check for change:
				if (m_option_winphone_iconic_wide_content_2 != copyTmp.m_option_winphone_iconic_wide_content_2)
				{
					// Set and check for events:
					m_option_winphone_iconic_wide_content_2 = copyTmp.m_option_winphone_iconic_wide_content_2;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_iconic_wide_content_2" );
					}
				}

				// Check for change:
				if (m_option_winphone_iconic_wide_content_3 != copyTmp.m_option_winphone_iconic_wide_content_3)
				{
					// Set and check for events:
					m_option_winphone_iconic_wide_content_3 = copyTmp.m_option_winphone_iconic_wide_content_3;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_iconic_wide_content_3" );
					}
				}

				// Check for change:
				if (m_option_winphone_iconic_background_colour != copyTmp.m_option_winphone_iconic_background_colour)
				{
					// Set and check for events:
					m_option_winphone_iconic_background_colour = copyTmp.m_option_winphone_iconic_background_colour;
					// Whether a change is detected here depends on how Colour defines !=; without
					// an operator overload it compares references.
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_iconic_background_colour" );
					}
				}

				// Check for change:
				if (m_option_winphone_iconic_message != copyTmp.m_option_winphone_iconic_message)
				{
					// Set and check for events:
					m_option_winphone_iconic_message = copyTmp.m_option_winphone_iconic_message;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_iconic_message" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_small != copyTmp.m_option_winphone_cycleimage_small)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_small = copyTmp.m_option_winphone_cycleimage_small;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_small" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide1 != copyTmp.m_option_winphone_cycleimage_wide1)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_wide1 = copyTmp.m_option_winphone_cycleimage_wide1;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_wide1" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide2 != copyTmp.m_option_winphone_cycleimage_wide2)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_wide2 = copyTmp.m_option_winphone_cycleimage_wide2;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_wide2" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide3 != copyTmp.m_option_winphone_cycleimage_wide3)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_wide3 = copyTmp.m_option_winphone_cycleimage_wide3;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_wide3" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide4 != copyTmp.m_option_winphone_cycleimage_wide4)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_wide4 = copyTmp.m_option_winphone_cycleimage_wide4;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_wide4" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide5 != copyTmp.m_option_winphone_cycleimage_wide5)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_wide5 = copyTmp.m_option_winphone_cycleimage_wide5;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_wide5" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide6 != copyTmp.m_option_winphone_cycleimage_wide6)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_wide6 = copyTmp.m_option_winphone_cycleimage_wide6;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_wide6" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide7 != copyTmp.m_option_winphone_cycleimage_wide7)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_wide7 = copyTmp.m_option_winphone_cycleimage_wide7;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_wide7" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide8 != copyTmp.m_option_winphone_cycleimage_wide8)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_wide8 = copyTmp.m_option_winphone_cycleimage_wide8;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_wide8" );
					}
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide9 != copyTmp.m_option_winphone_cycleimage_wide9)
				{
					// Set and check for events:
					m_option_winphone_cycleimage_wide9 = copyTmp.m_option_winphone_cycleimage_wide9;
					if (_sendEvents)
					{
						this.Throw_OnChange( "option_winphone_cycleimage_wide9" );
					}
				}

				// Check for change:
				if (m_option_winphone_iap_sandbox != copyTmp.m_option_winphone_iap_sandbox)
				{
					// Set and check for events:
					m_option_winphone_iap_sandbox = copyTmp.m_option_winphone_iap_sandbox;
					if (_sendEvents)
					{
						// The last property in the list; properties added to the class must also
						// be added to Copy and to OverwriteWithModel, or they will not be carried
						// across.
						this.Throw_OnChange( "option_winphone_iap_sandbox" );
					}
				}
			}
		}

		/// <summary>
		/// Overwrites the variables between models, ignoring the the copy build-level.
		/// Changes to the current model will collate changes from the copy model - these
		/// changes can be retrieved from the "_changeList" parameter.
		/// </summary>
		/// <param name="_copyModel">A model of the same type.</param>
		/// <param name="_changeList">A list of changes made during this function.</param>
		internal override void OverwriteWithModel(SolbeTec.MVC.ModelBase _copyModel, System.Collections.Generic.List<SolbeTec.MVC.ModelPropertyChange> _changeList)
		{ 
			// Base copying.
			base.OverwriteWithModel (_copyModel, _changeList);

			// Cast the copy model.
			GMWinPhoneOptions_Model copyTmp = _copyModel as GMWinPhoneOptions_Model;
			
			// Check:
			if (copyTmp != null)
			{
				// Check for change:
				if (m_option_winphone_display_name != copyTmp.m_option_winphone_display_name)
				{
					// Set.
					m_option_winphone_display_name = copyTmp.m_option_winphone_display_name;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_display_name" ) );
				}

				// Check for change:
				if (m_option_winphone_description != copyTmp.m_option_winphone_description)
				{
					// Set.
					m_option_winphone_description = copyTmp.m_option_winphone_description;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_description" ) );
				}

				// Check for change:
				if (m_option_winphone_author != copyTmp.m_option_winphone_author)
				{
					// Set.
					m_option_winphone_author = copyTmp.m_option_winphone_author;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_author" ) );
				}

				// Check for change:
				if (m_option_winphone_publisher != copyTmp.m_option_winphone_publisher)
				{
					// Set.
					m_option_winphone_publisher = copyTmp.m_option_winphone_publisher;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_publisher" ) );
				}

				// Check for change:
				if (m_option_winphone_publisher_id != copyTmp.m_option_winphone_publisher_id)
				{
					// Set.
					m_option_winphone_publisher_id = copyTmp.m_option_winphone_publisher_id;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_publisher_id" ) );
				}

				// Check for change:
				if (m_option_winphone_version != copyTmp.m_option_winphone_version)
				{
					// Set.
					m_option_winphone_version = copyTmp.m_option_winphone_version;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_version" ) );
				}

				// Check for change:
				if (m_option_winphone_landscape_allowed != copyTmp.m_option_winphone_landscape_allowed)
				{
					// Set.
					m_option_winphone_landscape_allowed = copyTmp.m_option_winphone_landscape_allowed;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_landscape_allowed" ) );
				}

				// Check for change:
				if (m_option_winphone_portrait_allowed != copyTmp.m_option_winphone_portrait_allowed)
				{
					// Set.
					m_option_winphone_portrait_allowed = copyTmp.m_option_winphone_portrait_allowed;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_portrait_allowed" ) );
				}

				// Check for change:
				if (m_option_winphone_landscape_flipped_allowed != copyTmp.m_option_winphone_landscape_flipped_allowed)
				{
					// Set.
					m_option_winphone_landscape_flipped_allowed = copyTmp.m_option_winphone_landscape_flipped_allowed;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_landscape_flipped_allowed" ) );
				}

				// Check for change:
				if (m_option_winphone_supports_wvga != copyTmp.m_option_winphone_supports_wvga)
				{
					// Set.
					m_option_winphone_supports_wvga = copyTmp.m_option_winphone_supports_wvga;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_supports_wvga" ) );
				}

				// Check for change:
				if (m_option_winphone_supports_wxga != copyTmp.m_option_winphone_supports_wxga)
				{
					// Set.
					m_option_winphone_supports_wxga = copyTmp.m_option_winphone_supports_wxga;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_supports_wxga" ) );
				}

				// Check for change:
				if (m_option_winphone_supports_720p != copyTmp.m_option_winphone_supports_720p)
				{
					// Set.
					m_option_winphone_supports_720p = copyTmp.m_option_winphone_supports_720p;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_supports_720p" ) );
				}

				// Check for change:
				if (m_option_winphone_genre != copyTmp.m_option_winphone_genre)
				{
					// Set.
					m_option_winphone_genre = copyTmp.m_option_winphone_genre;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_genre" ) );
				}

				// Check for change:
				if (m_option_winphone_record_audio_capability != copyTmp.m_option_winphone_record_audio_capability)
				{
					// Set.
					m_option_winphone_record_audio_capability = copyTmp.m_option_winphone_record_audio_capability;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_record_audio_capability" ) );
				}

				// Check for change:
				if (m_option_winphone_480_splash_image != copyTmp.m_option_winphone_480_splash_image)
				{
					// Set.
					m_option_winphone_480_splash_image = copyTmp.m_option_winphone_480_splash_image;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_480_splash_image" ) );
				}

				// Check for change:
				if (m_option_winphone_720_splash_image != copyTmp.m_option_winphone_720_splash_image)
				{
					// Set.
					m_option_winphone_720_splash_image = copyTmp.m_option_winphone_720_splash_image;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_720_splash_image" ) );
				}

				// Check for change:
				if (m_option_winphone_768_splash_image != copyTmp.m_option_winphone_768_splash_image)
				{
					// Set.
					m_option_winphone_768_splash_image = copyTmp.m_option_winphone_768_splash_image;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_768_splash_image" ) );
				}

				// Check for change:
				if (m_option_winphone_icon_image != copyTmp.m_option_winphone_icon_image)
				{
					// Set.
					m_option_winphone_icon_image = copyTmp.m_option_winphone_icon_image;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_icon_image" ) );
				}

				// Check for change:
				if (m_option_winphone_texture_page != copyTmp.m_option_winphone_texture_page)
				{
					// Set.
					m_option_winphone_texture_page = copyTmp.m_option_winphone_texture_page;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_texture_page" ) );
				}

				// Check for change:
				if (m_option_winphone_interpolate_pixels != copyTmp.m_option_winphone_interpolate_pixels)
				{
					// Set.
					m_option_winphone_interpolate_pixels = copyTmp.m_option_winphone_interpolate_pixels;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_interpolate_pixels" ) );
				}

				// Check for change:
				if (m_option_winphone_scale != copyTmp.m_option_winphone_scale)
				{
					// Set.
					m_option_winphone_scale = copyTmp.m_option_winphone_scale;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_scale" ) );
				}

				// Check for change:
				if (m_option_winphone_tile_type != copyTmp.m_option_winphone_tile_type)
				{
					// Set.
					m_option_winphone_tile_type = copyTmp.m_option_winphone_tile_type;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_tile_type" ) );
				}

				// Check for change:
				if (m_option_winphone_flip_small_front != copyTmp.m_option_winphone_flip_small_front)
				{
					// Set.
					m_option_winphone_flip_small_front = copyTmp.m_option_winphone_flip_small_front;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_flip_small_front" ) );
				}

				// Check for change:
				if (m_option_winphone_flip_medium_front != copyTmp.m_option_winphone_flip_medium_front)
				{
					// Set.
					m_option_winphone_flip_medium_front = copyTmp.m_option_winphone_flip_medium_front;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_flip_medium_front" ) );
				}

				// Check for change:
				if (m_option_winphone_flip_medium_back != copyTmp.m_option_winphone_flip_medium_back)
				{
					// Set.
					m_option_winphone_flip_medium_back = copyTmp.m_option_winphone_flip_medium_back;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_flip_medium_back" ) );
				}

				// Check for change:
				if (m_option_winphone_flip_wide_front != copyTmp.m_option_winphone_flip_wide_front)
				{
					// Set.
					m_option_winphone_flip_wide_front = copyTmp.m_option_winphone_flip_wide_front;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_flip_wide_front" ) );
				}

				// Check for change:
				if (m_option_winphone_flip_wide_back != copyTmp.m_option_winphone_flip_wide_back)
				{
					// Set.
					m_option_winphone_flip_wide_back = copyTmp.m_option_winphone_flip_wide_back;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_flip_wide_back" ) );
				}

				// Check for change:
				if (m_option_winphone_flip_content_front != copyTmp.m_option_winphone_flip_content_front)
				{
					// Set.
					m_option_winphone_flip_content_front = copyTmp.m_option_winphone_flip_content_front;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_flip_content_front" ) );
				}

				// Check for change:
				if (m_option_winphone_flip_content_back != copyTmp.m_option_winphone_flip_content_back)
				{
					// Set.
					m_option_winphone_flip_content_back = copyTmp.m_option_winphone_flip_content_back;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_flip_content_back" ) );
				}

				// Check for change:
				if (m_option_winphone_iconics_small != copyTmp.m_option_winphone_iconics_small)
				{
					// Set.
					m_option_winphone_iconics_small = copyTmp.m_option_winphone_iconics_small;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_iconics_small" ) );
				}

				// Check for change:
				if (m_option_winphone_iconics_wide != copyTmp.m_option_winphone_iconics_wide)
				{
					// Set.
					m_option_winphone_iconics_wide = copyTmp.m_option_winphone_iconics_wide;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_iconics_wide" ) );
				}

				// Check for change:
				if (m_option_winphone_iconic_wide_content_1 != copyTmp.m_option_winphone_iconic_wide_content_1)
				{
					// Set.
					m_option_winphone_iconic_wide_content_1 = copyTmp.m_option_winphone_iconic_wide_content_1;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_iconic_wide_content_1" ) );
				}

				// Check for change:
				if (m_option_winphone_iconic_wide_content_2 != copyTmp.m_option_winphone_iconic_wide_content_2)
				{
					// Set.
					m_option_winphone_iconic_wide_content_2 = copyTmp.m_option_winphone_iconic_wide_content_2;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_iconic_wide_content_2" ) );
				}

				// Check for change:
				if (m_option_winphone_iconic_wide_content_3 != copyTmp.m_option_winphone_iconic_wide_content_3)
				{
					// Set.
					m_option_winphone_iconic_wide_content_3 = copyTmp.m_option_winphone_iconic_wide_content_3;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_iconic_wide_content_3" ) );
				}

				// Check for change:
				if (m_option_winphone_iconic_background_colour != copyTmp.m_option_winphone_iconic_background_colour)
				{
					// Set.
					m_option_winphone_iconic_background_colour = copyTmp.m_option_winphone_iconic_background_colour;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_iconic_background_colour" ) );
				}

				// Check for change:
				if (m_option_winphone_iconic_message != copyTmp.m_option_winphone_iconic_message)
				{
					// Set.
					m_option_winphone_iconic_message = copyTmp.m_option_winphone_iconic_message;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_iconic_message" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_small != copyTmp.m_option_winphone_cycleimage_small)
				{
					// Set.
					m_option_winphone_cycleimage_small = copyTmp.m_option_winphone_cycleimage_small;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_small" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide1 != copyTmp.m_option_winphone_cycleimage_wide1)
				{
					// Set.
					m_option_winphone_cycleimage_wide1 = copyTmp.m_option_winphone_cycleimage_wide1;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_wide1" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide2 != copyTmp.m_option_winphone_cycleimage_wide2)
				{
					// Set.
					m_option_winphone_cycleimage_wide2 = copyTmp.m_option_winphone_cycleimage_wide2;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_wide2" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide3 != copyTmp.m_option_winphone_cycleimage_wide3)
				{
					// Set.
					m_option_winphone_cycleimage_wide3 = copyTmp.m_option_winphone_cycleimage_wide3;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_wide3" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide4 != copyTmp.m_option_winphone_cycleimage_wide4)
				{
					// Set.
					m_option_winphone_cycleimage_wide4 = copyTmp.m_option_winphone_cycleimage_wide4;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_wide4" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide5 != copyTmp.m_option_winphone_cycleimage_wide5)
				{
					// Set.
					m_option_winphone_cycleimage_wide5 = copyTmp.m_option_winphone_cycleimage_wide5;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_wide5" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide6 != copyTmp.m_option_winphone_cycleimage_wide6)
				{
					// Set.
					m_option_winphone_cycleimage_wide6 = copyTmp.m_option_winphone_cycleimage_wide6;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_wide6" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide7 != copyTmp.m_option_winphone_cycleimage_wide7)
				{
					// Set.
					m_option_winphone_cycleimage_wide7 = copyTmp.m_option_winphone_cycleimage_wide7;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_wide7" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide8 != copyTmp.m_option_winphone_cycleimage_wide8)
				{
					// Set.
					m_option_winphone_cycleimage_wide8 = copyTmp.m_option_winphone_cycleimage_wide8;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_wide8" ) );
				}

				// Check for change:
				if (m_option_winphone_cycleimage_wide9 != copyTmp.m_option_winphone_cycleimage_wide9)
				{
					// Set.
					m_option_winphone_cycleimage_wide9 = copyTmp.m_option_winphone_cycleimage_wide9;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_cycleimage_wide9" ) );
				}

				// Check for change:
				if (m_option_winphone_iap_sandbox != copyTmp.m_option_winphone_iap_sandbox)
				{
					// Set.
					m_option_winphone_iap_sandbox = copyTmp.m_option_winphone_iap_sandbox;

					// Add change.
					_changeList.Add( new SolbeTec.MVC.ModelPropertyChange( this, "option_winphone_iap_sandbox" ) );
				}
			}
		}

		/// <summary>
		/// Gets the complete list of models in this tree from the current object (all, regardless of selection).
		/// </summary>
		/// <returns>A non-null list.</returns>
		public override System.Collections.Generic.List<SolbeTec.MVC.ModelBase> AllSubMVCModels()
		{
			// This model has no sub-models of its own, so the list comes from the base alone.
			return base.AllSubMVCModels();

		}

		/// <summary>
		/// Function to create the controller.
		/// </summary>
		protected override void CreateController()
		{
			// Called only from the controller getter while m_controller is null.
			m_controller = this.CreateAccess( typeof( GMWinPhoneOptions_Controller ) );
		}

		/// <summary>
		/// Function to create the view.
		/// </summary>
		protected override void CreateView()
		{
			// Called only from the view getter while m_view is null.
			m_view = this.CreateAccess( typeof( GMWinPhoneOptions_View ) );
		}

		/// <summary>
		/// Tells any internal objects to delete their sub-mvc object references, so they do not reconstruct
		/// when the model tree is deleted.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{ 
			// Base call.
			base.DeleteMVCObjectReferences();
		}

		/// <summary>
		/// Tells any internal objects to destructor
		/// </summary>
		internal override void DestroyMVCObjectReferences()
		{ 
			// Base call.
			base.DestroyMVCObjectReferences();
			
		}

		/// <summary>
		/// Tells any internal objects to dispose sub-mvc object references.
		/// </summary>
		internal override void DisposeMVCObjectReferences()
		{ 
			// Base call.
			base.DisposeMVCObjectReferences();
			
		}

		/// <summary>
		/// Pushes internal list data onto the internal collections stacks, according to the supplied config name.
		/// </summary>
		/// <param name="_configName">The config that is now active</param>
		internal override void PushConfig_Collections(string _configName)
		{ 
			// Base call.
			base.PushConfig_Collections(_configName);
		}

		/// <summary>
		/// Pops internal list data off the internal collections stacks.
		/// </summary>
		internal override void PopConfig_Collections()
		{ 
			// Base call.
			base.PopConfig_Collections();
			
		}

		/// <summary>
		/// Override to process config change functions.
		/// </summary>
		protected override void MVCConfigsFunction( System.Reflection.MethodBase _method, object[] _params )
		{
		}

		/// <summary>
		/// Adds deltas linked to any submodels.
		/// </summary>
		protected override void AddSubMVCDeltas(System.Collections.Generic.Dictionary< string, System.Collections.Generic.Dictionary<System.Guid, SolbeTec.MVC.ConfigDelta> > _configDeltas)
		{
		}

		/// <summary>
		/// Accesses a clone, strongly typed.
		/// </summary>
		public new GMWinPhoneOptions_Model Clone()
		{
			// Cast and return.
			return (GMWinPhoneOptions_Model)base.Clone();
		}
	}
}
