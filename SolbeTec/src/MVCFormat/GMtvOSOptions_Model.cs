/*
 * Holds the tvOS build settings for a project: display and bundle names, version, output folder,
 * team id, the icon, top shelf and splash image paths, splash time and a few graphics switches.
 * Every public property reads through GetConfigProperty and writes through a guarded
 * SetConfigProperty followed by a change event keyed on the property's name. Copy and
 * OverwriteWithModel pull field values from another model of this type, either raising events or
 * recording a change list. After loading, Finalise and then FixDeprecatedValues put default paths
 * under ${base_options_dir} back into six image settings that are blank or missing. The controller
 * and view are only built when first asked for.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;



using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// DataContract with DataMember on the properties means DataContractSerializer reads and writes
	/// through the property accessors. It builds instances without running constructors or field
	/// initialisers, so a member missing from the data leaves its backing field null or zero.
	/// Finalise exists to repair that case.
	/// </summary>
	[DataContract]
	public class GMtvOSOptions_Model : GMOptionsBase_Model
	{
		//Display Options
		private string m_option_tvos_display_name = "Made in GameMaker Studio 2";
		/// <summary>
		/// Defaults below apply only to instances made by a constructor. The getters pass these
		/// backing fields to GetConfigProperty along with the property name.
		/// </summary>
		private string m_option_tvos_bundle_name = "com.company.game";
		/// <summary>
		/// Each model built by a constructor gets its own BuildVersion instance here. Copy and
		/// OverwriteWithModel later replace it by assignment from the source model.
		/// </summary>
		private BuildVersion m_option_tvos_version = new BuildVersion();
		/// <summary>
		/// A home-relative output path. It is stored as typed, with nothing here expanding the
		/// tilde.
		/// </summary>
		private string m_option_tvos_output_dir = "~/GameMakerStudio2/tvOS";

		//Code Signing
		private string m_option_tvos_team_id = "";

		//Icons
		private string m_option_tvos_icon_400			= "${base_options_dir}\\tvos\\icons\\400.png";
		/// <summary>
		/// Image defaults use backslashes, written as doubled escapes in C#, and begin with the
		/// ${base_options_dir} token. Finalise and FixDeprecatedValues repeat the same literals, so
		/// a changed default has to change in all three places.
		/// </summary>
		private string m_option_tvos_icon_400_2x		= "${base_options_dir}\\tvos\\icons\\400_2x.png";
		private string m_option_tvos_icon_1280			= "${base_options_dir}\\tvos\\icons\\1280.png";

		//Style Icons for the Top Shelf
		private string m_option_tvos_topshelf			= "${base_options_dir}\\tvos\\topshelf\\topshelf.png";
		/// <summary>
		/// The four top shelf paths are among the six paths that Finalise and FixDeprecatedValues
		/// repair.
		/// </summary>
		private string m_option_tvos_topshelf_2x		= "${base_options_dir}\\tvos\\topshelf\\topshelf_2x.png";
		private string m_option_tvos_topshelf_wide		= "${base_options_dir}\\tvos\\topshelf\\topshelf_wide.png";
		private string m_option_tvos_topshelf_wide_2x	= "${base_options_dir}\\tvos\\topshelf\\topshelf_wide_2x.png";

		//Splash Screen
		private string m_option_tvos_splashscreen		= "${base_options_dir}\\tvos\\splash\\splash.png";
		/// <summary>
		/// splashscreen_2x is repaired after load, but the plain splashscreen path above it is not.
		/// </summary>
		private string m_option_tvos_splashscreen_2x	= "${base_options_dir}\\tvos\\splash\\splash_2x.png";
		/// <summary>
		/// There is no initialiser, so the C# default of 0 applies. The same holds for
		/// m_option_tvos_scale and m_option_tvos_display_cursor, which starts as false.
		/// </summary>
		private int m_option_tvos_splash_time;

		//Graphics
		private bool m_option_tvos_interpolate_pixels = true;
		private int m_option_tvos_scale;
		/// <summary>
		/// The texture page size is kept as text in "width x height" form rather than as two
		/// numbers.
		/// </summary>
		private string m_option_tvos_texture_page = "2048x2048";
		private bool m_option_tvos_display_cursor;

		/// <summary>
		/// Parses "1.0" on every access, so each read returns a freshly parsed MVCVersion. Both
		/// non-clone constructors stamp this onto m_mvcversion.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		#region Model Functions
		/// <summary>
		/// Built lazily. The first read calls CreateController, which fills m_controller through
		/// CreateAccess. The as-cast yields null rather than throwing if m_controller holds some
		/// other type.
		/// </summary>
		public GMtvOSOptions_Controller controller
		{
			get
			{
				if (m_controller == null)
					CreateController();

				return this.m_controller as GMtvOSOptions_Controller;
			}
		}
		/// <summary>
		/// Works like controller: CreateView runs on first access, and the as-cast gives null if
		/// m_view is not a GMtvOSOptions_View.
		/// </summary>
		public GMtvOSOptions_View view
		{
			get
			{
				if (m_view == null)
					CreateView();

				return this.m_view as GMtvOSOptions_View;
			}
		}
		/// <summary>
		/// parentType always reports the base options type, while parent returns this same object
		/// seen as that base type.
		/// </summary>
		public System.Type parentType { get { return typeof(GMOptionsBase_Model); } }
		public GMOptionsBase_Model parent { get { return this; } }
		#endregion

		#region Properties and Data Members

		#region Display Options

		/// <summary>
		/// Every property below follows one pattern. The getter passes the property's own name and
		/// its backing field to GetConfigProperty and casts the result. The setter ignores writes
		/// on a locked or deleted model, and writes that ComparePropertyValue finds equal to the
		/// current value. It then stores through SetConfigProperty and raises Throw_OnChange with
		/// the same name.
		/// </summary>
		[DataMember]
		public string option_tvos_display_name
		{
			// The key comes from MemberInfoGetting.GetPropertyName applied to a lambda naming this
			// property. Renaming the property therefore changes the key passed to
			// GetConfigProperty and SetConfigProperty.
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_display_name), m_option_tvos_display_name); }
			set
			{
				// The comparison is against the getter's result, not the raw field. A value equal
				// to what GetConfigProperty currently returns is therefore dropped, and no event
				// fires.
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_display_name))
					return;
				// The backing field goes by ref so that SetConfigProperty can write to it
				// directly.
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_display_name), value, ref m_option_tvos_display_name);
				// The event follows the store, so the order is guard, store, then notify.
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_display_name));
			}
		}

		[DataMember]
		public string option_tvos_bundle_name
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_bundle_name), m_option_tvos_bundle_name); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_bundle_name))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_bundle_name), value, ref m_option_tvos_bundle_name);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_bundle_name));
			}
		}

		[DataMember]
		public BuildVersion option_tvos_version
		{
			// The result of GetConfigProperty is cast to BuildVersion. If the returned object is
			// of another type, the cast throws InvalidCastException.
			get { return (BuildVersion)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_version), m_option_tvos_version); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_version))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_version), value, ref m_option_tvos_version);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_version));
			}
		}

		[DataMember]
		public string option_tvos_output_dir
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_output_dir), m_option_tvos_output_dir); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_output_dir))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_output_dir), value, ref m_option_tvos_output_dir);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_output_dir));
			}
		}
		#endregion

		#region Code Signing
		[DataMember]
		public string option_tvos_team_id
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_team_id), m_option_tvos_team_id); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_team_id))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_team_id), value, ref m_option_tvos_team_id);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_team_id));
			}
		}
		#endregion

		#region Icons
		[DataMember]
		public string option_tvos_icon_400
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400), m_option_tvos_icon_400); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_icon_400))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400), value, ref m_option_tvos_icon_400);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400));
			}
		}

		[DataMember]
		public string option_tvos_icon_400_2x
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400_2x), m_option_tvos_icon_400_2x); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_icon_400_2x))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400_2x), value, ref m_option_tvos_icon_400_2x);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400_2x));
			}
		}

		[DataMember]
		public string option_tvos_icon_1280
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_1280), m_option_tvos_icon_1280); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_icon_1280))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_1280), value, ref m_option_tvos_icon_1280);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_1280));
			}
		}

		[DataMember]
		public string option_tvos_topshelf
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf), m_option_tvos_topshelf); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_topshelf))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf), value, ref m_option_tvos_topshelf);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf));
			}
		}

		[DataMember]
		public string option_tvos_topshelf_2x
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_2x), m_option_tvos_topshelf_2x); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_topshelf_2x))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_2x), value, ref m_option_tvos_topshelf_2x);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_2x));
			}
		}

		[DataMember]
		public string option_tvos_topshelf_wide
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide), m_option_tvos_topshelf_wide); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_topshelf_wide))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide), value, ref m_option_tvos_topshelf_wide);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide));
			}
		}

		[DataMember]
		public string option_tvos_topshelf_wide_2x
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide_2x), m_option_tvos_topshelf_wide_2x); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_topshelf_wide_2x))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide_2x), value, ref m_option_tvos_topshelf_wide_2x);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide_2x));
			}
		}
		#endregion

		#region Splash Screen
		[DataMember]
		public string option_tvos_splashscreen
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen), m_option_tvos_splashscreen); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_splashscreen))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen), value, ref m_option_tvos_splashscreen);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen));
			}
		}

		[DataMember]
		public string option_tvos_splashscreen_2x
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen_2x), m_option_tvos_splashscreen_2x); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_splashscreen_2x))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen_2x), value, ref m_option_tvos_splashscreen_2x);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen_2x));
			}
		}

		[DataMember]
		public int option_tvos_splash_time
		{
			// The cast to int is an unboxing conversion. GetConfigProperty must return a boxed int
			// here, because a boxed long or a string would throw.
			get { return (int)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_splash_time), m_option_tvos_splash_time); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_splash_time))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_splash_time), value, ref m_option_tvos_splash_time);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_splash_time));
			}
		}
		#endregion

		#region Graphics
		[DataMember]
		public bool option_tvos_interpolate_pixels
		{
			// Defaults to true through the field initialiser, unlike the other bool, which starts
			// false. The (bool) cast is an unboxing conversion like the int ones.
			get { return (bool)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_interpolate_pixels), m_option_tvos_interpolate_pixels); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_interpolate_pixels))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_interpolate_pixels), value, ref m_option_tvos_interpolate_pixels);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_interpolate_pixels));
			}
		}

		[DataMember]
		public int option_tvos_scale
		{
			get { return (int)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_scale), m_option_tvos_scale); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_scale))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_scale), value, ref m_option_tvos_scale);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_scale));
			}
		}

		[DataMember]
		public string option_tvos_texture_page
		{
			get { return (string)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_texture_page), m_option_tvos_texture_page); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_texture_page))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_texture_page), value, ref m_option_tvos_texture_page);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_texture_page));
			}
		}

		[DataMember]
		public bool option_tvos_display_cursor
		{
			get { return (bool)GetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_display_cursor), m_option_tvos_display_cursor); }
			set
			{
				if (m_locked || m_deleted || ComparePropertyValue(value, option_tvos_display_cursor))
					return;
				SetConfigProperty(MemberInfoGetting.GetPropertyName(() => option_tvos_display_cursor), value, ref m_option_tvos_display_cursor);
				Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_display_cursor));
			}
		}
		#endregion
		#endregion
		#region Functionality

		/// <summary>
		/// The parameterless constructor is the one plain new uses. It stamps the model name and
		/// the current version; DataContractSerializer does not run it.
		/// </summary>
		public GMtvOSOptions_Model()
		{
			m_modelName = "GMtvOSOptions";
			m_mvcversion = LatestMVCVersion; //This model's version
		}
		/// <summary>
		/// Takes an identity and a manager through the base constructor, then stamps the same name
		/// and version as the parameterless one.
		/// </summary>
		public GMtvOSOptions_Model(System.Guid _id, ModelManager _pModelManager)
			: base(_id, _pModelManager)
		{
			m_modelName = "GMtvOSOptions";
			m_mvcversion = LatestMVCVersion; //This model's version
		}

		#region Cloning and copying


		/// <summary>
		/// Builds a copy from _cloneModel through the base clone constructor. Unlike the other two
		/// constructors, m_mvcversion is not assigned here, so whatever the base constructor leaves
		/// in it stands.
		/// </summary>
		public GMtvOSOptions_Model(System.Guid _id, ModelManager _pModelManager, GMtvOSOptions_Model _cloneModel)
			: base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMtvOSOptions";
		}

		/// <summary>
		/// Copies every tvOS backing field from _copyModel, one field at a time. A field is
		/// assigned only when it differs. A change event for that property fires only when
		/// _sendEvents is true. For example, if only scale differs (source 2, this 0), one field
		/// changes and, with events on, one option_tvos_scale event fires. The setters are bypassed
		/// here, so their lock and deleted checks do not apply.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// The base fields are copied first, so base-level events come before any tvOS property
			// events.
			base.Copy(_copyModel, _sendEvents);

			// The as-cast gives null when _copyModel is some other model type. In that case only
			// the base part is copied, and no exception is thrown.
			GMtvOSOptions_Model copyModel = _copyModel as GMtvOSOptions_Model;
			if (copyModel != null)
			{
				// For strings, != compares contents, so two equal path strings from different
				// sources count as unchanged and raise no event.
				if (this.m_option_tvos_display_name != copyModel.m_option_tvos_display_name)
				{
					this.m_option_tvos_display_name = copyModel.m_option_tvos_display_name;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_display_name));
				}
				if (this.m_option_tvos_bundle_name != copyModel.m_option_tvos_bundle_name)
				{
					this.m_option_tvos_bundle_name = copyModel.m_option_tvos_bundle_name;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_bundle_name));
				}
				// This uses whatever != BuildVersion defines, or reference inequality if it
				// defines none. After assignment, this field holds the same object the source
				// holds.
				if (this.m_option_tvos_version != copyModel.m_option_tvos_version)
				{
					this.m_option_tvos_version = copyModel.m_option_tvos_version;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_version));
				}
				if (this.m_option_tvos_output_dir != copyModel.m_option_tvos_output_dir)
				{
					this.m_option_tvos_output_dir = copyModel.m_option_tvos_output_dir;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_output_dir));
				}
				if (this.m_option_tvos_team_id != copyModel.m_option_tvos_team_id)
				{
					this.m_option_tvos_team_id = copyModel.m_option_tvos_team_id;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_team_id));
				}
				if (this.m_option_tvos_icon_400 != copyModel.m_option_tvos_icon_400)
				{
					this.m_option_tvos_icon_400 = copyModel.m_option_tvos_icon_400;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400));
				}
				if (this.m_option_tvos_icon_400_2x != copyModel.m_option_tvos_icon_400_2x)
				{
					this.m_option_tvos_icon_400_2x = copyModel.m_option_tvos_icon_400_2x;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400_2x));
				}
				if (this.m_option_tvos_icon_1280 != copyModel.m_option_tvos_icon_1280)
				{
					this.m_option_tvos_icon_1280 = copyModel.m_option_tvos_icon_1280;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_icon_1280));
				}
				if (this.m_option_tvos_topshelf != copyModel.m_option_tvos_topshelf)
				{
					this.m_option_tvos_topshelf = copyModel.m_option_tvos_topshelf;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf));
				}
				if (this.m_option_tvos_topshelf_2x != copyModel.m_option_tvos_topshelf_2x)
				{
					this.m_option_tvos_topshelf_2x = copyModel.m_option_tvos_topshelf_2x;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_2x));
				}
				if (this.m_option_tvos_topshelf_wide != copyModel.m_option_tvos_topshelf_wide)
				{
					this.m_option_tvos_topshelf_wide = copyModel.m_option_tvos_topshelf_wide;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide));
				}
				if (this.m_option_tvos_topshelf_wide_2x != copyModel.m_option_tvos_topshelf_wide_2x)
				{
					this.m_option_tvos_topshelf_wide_2x = copyModel.m_option_tvos_topshelf_wide_2x;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide_2x));
				}
				if (this.m_option_tvos_splashscreen != copyModel.m_option_tvos_splashscreen)
				{
					this.m_option_tvos_splashscreen = copyModel.m_option_tvos_splashscreen;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen));
				}
				if (this.m_option_tvos_splashscreen_2x != copyModel.m_option_tvos_splashscreen_2x)
				{
					this.m_option_tvos_splashscreen_2x = copyModel.m_option_tvos_splashscreen_2x;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen_2x));
				}
				if (this.m_option_tvos_splash_time != copyModel.m_option_tvos_splash_time)
				{
					this.m_option_tvos_splash_time = copyModel.m_option_tvos_splash_time;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_splash_time));
				}
				if (this.m_option_tvos_interpolate_pixels != copyModel.m_option_tvos_interpolate_pixels)
				{
					this.m_option_tvos_interpolate_pixels = copyModel.m_option_tvos_interpolate_pixels;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_interpolate_pixels));
				}
				if (this.m_option_tvos_scale != copyModel.m_option_tvos_scale)
				{
					this.m_option_tvos_scale = copyModel.m_option_tvos_scale;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_scale));
				}
				if (this.m_option_tvos_texture_page != copyModel.m_option_tvos_texture_page)
				{
					this.m_option_tvos_texture_page = copyModel.m_option_tvos_texture_page;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_texture_page));
				}
				if (this.m_option_tvos_display_cursor != copyModel.m_option_tvos_display_cursor)
				{
					this.m_option_tvos_display_cursor = copyModel.m_option_tvos_display_cursor;
					if (_sendEvents)
						Throw_OnChange(MemberInfoGetting.GetPropertyName(() => option_tvos_display_cursor));
				}
			}
		}

		/// <summary>
		/// Does the same field-by-field overwrite as Copy but raises no events. Each changed
		/// property is instead appended to _changeList as a ModelPropertyChange naming this model
		/// and the property. The caller gets one entry per differing field, in declaration order.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);

			GMtvOSOptions_Model copyModel = _copyModel as GMtvOSOptions_Model;
			if (copyModel != null)
			{
				if (this.m_option_tvos_display_name != copyModel.m_option_tvos_display_name)
				{
					this.m_option_tvos_display_name = copyModel.m_option_tvos_display_name;
					// _changeList must be non-null whenever at least one field differs, or Add
					// throws NullReferenceException. If nothing differs, a null list is never
					// touched.
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_display_name)));
				}
				if (this.m_option_tvos_bundle_name != copyModel.m_option_tvos_bundle_name)
				{
					this.m_option_tvos_bundle_name = copyModel.m_option_tvos_bundle_name;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_bundle_name)));
				}
				if (this.m_option_tvos_version != copyModel.m_option_tvos_version)
				{
					this.m_option_tvos_version = copyModel.m_option_tvos_version;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_version)));
				}
				if (this.m_option_tvos_output_dir != copyModel.m_option_tvos_output_dir)
				{
					this.m_option_tvos_output_dir = copyModel.m_option_tvos_output_dir;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_output_dir)));
				}
				if (this.m_option_tvos_team_id != copyModel.m_option_tvos_team_id)
				{
					this.m_option_tvos_team_id = copyModel.m_option_tvos_team_id;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_team_id)));
				}
				if (this.m_option_tvos_icon_400 != copyModel.m_option_tvos_icon_400)
				{
					this.m_option_tvos_icon_400 = copyModel.m_option_tvos_icon_400;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400)));
				}
				if (this.m_option_tvos_icon_400_2x != copyModel.m_option_tvos_icon_400_2x)
				{
					this.m_option_tvos_icon_400_2x = copyModel.m_option_tvos_icon_400_2x;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_icon_400_2x)));
				}
				if (this.m_option_tvos_icon_1280 != copyModel.m_option_tvos_icon_1280)
				{
					this.m_option_tvos_icon_1280 = copyModel.m_option_tvos_icon_1280;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_icon_1280)));
				}
				if (this.m_option_tvos_topshelf != copyModel.m_option_tvos_topshelf)
				{
					this.m_option_tvos_topshelf = copyModel.m_option_tvos_topshelf;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf)));
				}
				if (this.m_option_tvos_topshelf_2x != copyModel.m_option_tvos_topshelf_2x)
				{
					this.m_option_tvos_topshelf_2x = copyModel.m_option_tvos_topshelf_2x;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_2x)));
				}
				if (this.m_option_tvos_topshelf_wide != copyModel.m_option_tvos_topshelf_wide)
				{
					this.m_option_tvos_topshelf_wide = copyModel.m_option_tvos_topshelf_wide;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide)));
				}
				if (this.m_option_tvos_topshelf_wide_2x != copyModel.m_option_tvos_topshelf_wide_2x)
				{
					this.m_option_tvos_topshelf_wide_2x = copyModel.m_option_tvos_topshelf_wide_2x;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_topshelf_wide_2x)));
				}
				if (this.m_option_tvos_splashscreen != copyModel.m_option_tvos_splashscreen)
				{
					this.m_option_tvos_splashscreen = copyModel.m_option_tvos_splashscreen;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen)));
				}
				if (this.m_option_tvos_splashscreen_2x != copyModel.m_option_tvos_splashscreen_2x)
				{
					this.m_option_tvos_splashscreen_2x = copyModel.m_option_tvos_splashscreen_2x;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_splashscreen_2x)));
				}
				if (this.m_option_tvos_splash_time != copyModel.m_option_tvos_splash_time)
				{
					this.m_option_tvos_splash_time = copyModel.m_option_tvos_splash_time;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_splash_time)));
				}
				if (this.m_option_tvos_interpolate_pixels != copyModel.m_option_tvos_interpolate_pixels)
				{
					this.m_option_tvos_interpolate_pixels = copyModel.m_option_tvos_interpolate_pixels;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_interpolate_pixels)));
				}
				if (this.m_option_tvos_scale != copyModel.m_option_tvos_scale)
				{
					this.m_option_tvos_scale = copyModel.m_option_tvos_scale;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_scale)));
				}
				if (this.m_option_tvos_texture_page != copyModel.m_option_tvos_texture_page)
				{
					this.m_option_tvos_texture_page = copyModel.m_option_tvos_texture_page;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_texture_page)));
				}
				if (this.m_option_tvos_display_cursor != copyModel.m_option_tvos_display_cursor)
				{
					this.m_option_tvos_display_cursor = copyModel.m_option_tvos_display_cursor;
					_changeList.Add(new ModelPropertyChange(this, MemberInfoGetting.GetPropertyName(() => option_tvos_display_cursor)));
				}
			}
		}
		#endregion //Cloning and Copying

		/// <summary>
		/// No sub-models of its own, so this returns the base list unchanged.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> subModels = base.AllSubMVCModels();
			//no sub models
			return subModels;
		}

		/// <summary>
		/// Stores the CreateAccess result in m_controller, which the controller property casts to
		/// GMtvOSOptions_Controller.
		/// </summary>
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMtvOSOptions_Controller));
		}

		/// <summary>
		/// Stores the CreateAccess result in m_view, which the view property casts to
		/// GMtvOSOptions_View.
		/// </summary>
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMtvOSOptions_View));
		}

		/// <summary>
		/// The class holds no MVC references or collections beyond its base, so this method and the
		/// four overrides after it only forward to the base.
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

		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Left empty; config-function calls make no changes in this model.
		/// </summary>
		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
		{}

		/// <summary>
		/// No deltas are added, which matches AllSubMVCModels adding no sub-models.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<System.Guid, ConfigDelta>> _configDeltas)
		{}

		/// <summary>
		/// Runs after load. It refills six image paths (icon_400_2x, the four top shelf paths and
		/// splashscreen_2x) with their defaults when they are null, empty or whitespace. Because
		/// the refill goes through the setters, a locked or deleted model keeps its blank value.
		/// When the flag ends up set, marking the project dirty waits for the project-loaded event.
		/// </summary>
		public override void Finalise()
		{
			//Fix Newly Added Variables
			bool setDirty = false;
			//tvOS Icons and Splash
			if (string.IsNullOrWhiteSpace(option_tvos_icon_400_2x))
			{
				// The flag records whether the property read as null, which is the case when the
				// member was absent from loaded data. A value of "  " is refilled, but on its own
				// it gives false here.
				setDirty = (option_tvos_icon_400_2x == null);
				// Assigning through the setter stores with SetConfigProperty and raises the change
				// event, just as an edit would.
				option_tvos_icon_400_2x = "${base_options_dir}\\tvos\\icons\\400_2x.png";
			}
			if (string.IsNullOrWhiteSpace(option_tvos_topshelf))
			{
				setDirty = (option_tvos_topshelf == null);
				option_tvos_topshelf = "${base_options_dir}\\tvos\\topshelf\\topshelf.png";
			}
			if (string.IsNullOrWhiteSpace(option_tvos_topshelf_2x))
			{
				setDirty = (option_tvos_topshelf_2x == null);
				option_tvos_topshelf_2x = "${base_options_dir}\\tvos\\topshelf\\topshelf_2x.png";
			}
			if (string.IsNullOrWhiteSpace(option_tvos_topshelf_wide))
			{
				setDirty = (option_tvos_topshelf_wide == null);
				option_tvos_topshelf_wide = "${base_options_dir}\\tvos\\topshelf\\topshelf_wide.png";
			}
			if (string.IsNullOrWhiteSpace(option_tvos_topshelf_wide_2x))
			{
				setDirty = (option_tvos_topshelf_wide_2x == null);
				option_tvos_topshelf_wide_2x = "${base_options_dir}\\tvos\\topshelf\\topshelf_wide_2x.png";
			}
			if (string.IsNullOrWhiteSpace(option_tvos_splashscreen_2x))
			{
				setDirty = (option_tvos_splashscreen_2x == null);
				option_tvos_splashscreen_2x = "${base_options_dir}\\tvos\\splash\\splash_2x.png";
			}

			// The handler is one-shot: it unsubscribes itself with RemoveThis and then calls
			// SetDirty(true, false) once, after the project has finished loading.
			if (setDirty)
			{
				IDE.OnProjectLoaded += () =>
										{
											IDE.OnProjectLoaded.RemoveThis();
											SetDirty(true, false);
										};
			}

			// The base Finalise runs last, after the tvOS paths have been patched.
			base.Finalise();
		}

		/// <summary>
		/// Checks the same six image paths on disk. Each path whose FileExists result, after
		/// wait(), equals FileNotFound is reset to its default under ${base_options_dir}. Any other
		/// result leaves the path alone. The checks run one after another in the order shown, each
		/// through the setter and so under its lock guard.
		/// </summary>
		public override void FixDeprecatedValues()
		{
			//Fix File Paths if necessary
			if (FileAPI.FileSystem.FileExists(option_tvos_icon_400_2x).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_tvos_icon_400_2x = "${base_options_dir}\\tvos\\icons\\400_2x.png";
			}
			if (FileAPI.FileSystem.FileExists(option_tvos_topshelf).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_tvos_topshelf = "${base_options_dir}\\tvos\\topshelf\\topshelf.png";
			}
			if (FileAPI.FileSystem.FileExists(option_tvos_topshelf_2x).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_tvos_topshelf_2x = "${base_options_dir}\\tvos\\topshelf\\topshelf_2x.png";
			}
			if (FileAPI.FileSystem.FileExists(option_tvos_topshelf_wide).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_tvos_topshelf_wide = "${base_options_dir}\\tvos\\topshelf\\topshelf_wide.png";
			}
			if (FileAPI.FileSystem.FileExists(option_tvos_topshelf_wide_2x).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_tvos_topshelf_wide_2x = "${base_options_dir}\\tvos\\topshelf\\topshelf_wide_2x.png";
			}
			if (FileAPI.FileSystem.FileExists(option_tvos_splashscreen_2x).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
			{
				option_tvos_splashscreen_2x = "${base_options_dir}\\tvos\\splash\\splash_2x.png";
			}

			// The base pass runs after the tvOS paths are corrected.
			base.FixDeprecatedValues();
		}

		/// <summary>
		/// Gives a typed clone of what base.Clone returns. The cast throws InvalidCastException if
		/// that object is not a GMtvOSOptions_Model.
		/// </summary>
		public GMtvOSOptions_Model Clone()
		{
			return (GMtvOSOptions_Model)base.Clone();
		}
		#endregion
	}
}
