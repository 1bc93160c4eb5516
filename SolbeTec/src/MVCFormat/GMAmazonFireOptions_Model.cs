/*
 * Holds one platform's build options as a serializable model: display name, version, SDK and tool
 * strings, package name parts, orientation flags, splash and icon image paths, a colour,
 * permission flags and free text. Each getter resolves its option through GetConfigProperty with
 * the backing field passed in. Each setter stores through SetConfigProperty and then raises
 * Throw_OnChange, but only while the model is neither locked nor deleted and the new value differs
 * from what the getter reports. Copy and OverwriteWithModel move another instance's raw fields
 * across one option at a time: the first raises change events, the second records
 * ModelPropertyChange entries for its caller. Finalise and FixDeprecatedValues put default image
 * paths back when a path is blank or fails a file check, then hand on to the base class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Apart from the controller and view slots it inherits, the only state this class adds is the
	/// option fields below. When the model goes through System.Runtime.Serialization, the
	/// DataMember properties are read and written rather than the m_ fields. That means the
	/// getters' config lookup and the setters' lock, deleted and equality checks apply to
	/// serialized traffic as well.
	/// </summary>
	[DataContract]
	public class GMAmazonFireOptions_Model : GMOptionsBase_Model
	{
		// ----------------------------------------------------------
		/// <summary>
		/// The MVC version this model type represents.
		/// </summary>
		internal static SolbeTec.MVC.MVCVersion LatestMVCVersion
		{
			// Parses "1.0" again on every read. Both non-clone constructors stamp m_mvcversion
			// from this value, so changing the string here changes the version every newly built
			// model reports.
			get
			{
				return SolbeTec.MVC.MVCVersion.Parse("1.0");
			}
		}

		// ----------------------------------------------------------
		/// <summary>
		///  The controller of the MVC object.
		/// </summary>
		public GMAmazonFireOptions_Controller controller
		{
			// The controller is built on first read: CreateController fills m_controller through
			// CreateAccess, and later reads reuse the stored object without creating another.
			get
			{
				if (null == m_controller)
					CreateController();

				// The as cast gives null rather than throwing if m_controller holds an object that
				// is not a GMAmazonFireOptions_Controller, so callers that chain off this property
				// should expect a possible null.
				return m_controller as GMAmazonFireOptions_Controller;
			}
		}


		// ----------------------------------------------------------
		/// <summary>
		///  The view of the MVC object.
		/// </summary>
		public GMAmazonFireOptions_View view
		{
			// Works like the controller getter: CreateView runs only while m_view is null, so the
			// view object is created once and shared by every later read.
			get
			{
				if (null == m_view)
					CreateView();

				// As with the controller, a stored object of another type comes back as null here
				// instead of raising InvalidCastException.
				return m_view as GMAmazonFireOptions_View;
			}
		}


		// ----------------------------------------------------------
		/// <summary>
		/// The type of the parent model
		/// </summary>
		public System.Type parentType
		{
			// Reports the base options model type, and parent below returns this same instance, so
			// the type and the object it describes agree.
			get
			{
				return typeof(GMOptionsBase_Model);
			}
		}


		// ----------------------------------------------------------
		/// <summary>
		/// The parent model for this model.
		/// </summary>
		public GMOptionsBase_Model parent
		{
			get
			{
				// The model is its own parent: the result is this very instance seen through its
				// base type, not a separate object, and it is never null.
				return this;
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_sync_android;

		/// <summary>
		/// This is the option_amazonfire_sync_android
		/// </summary>
		[DataMember]
		public bool option_amazonfire_sync_android
		{
			// Every option getter has this shape. It hands the option's name and its backing field
			// to GetConfigProperty, then casts the returned object back to the field's type. For
			// bool the cast is an unboxing, so a result of another boxed type throws
			// InvalidCastException and a null result throws NullReferenceException.
			get
			{
				return (bool)GetConfigProperty("option_amazonfire_sync_android", m_option_amazonfire_sync_android);
			}
			// Every option setter has this shape. Nothing happens while m_locked or m_deleted is
			// set, or when ComparePropertyValue matches the new value against the current getter
			// result. That result is the config-resolved value, not the raw field. Example:
			// assigning true while the getter already reports true skips both the store and the
			// change event.
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_sync_android))
				{
					// SetConfigProperty receives the field by ref so it can write the backing
					// store itself. The change event below is raised only after this call returns,
					// so handlers run once the store has been made.
					SetConfigProperty("option_amazonfire_sync_android", value, ref m_option_amazonfire_sync_android);
					// This name string must match the ones in the getter, the setter, Copy and
					// OverwriteWithModel, because it is the only link between the event and the
					// option. Renaming the property means changing all of those strings together.
					Throw_OnChange("option_amazonfire_sync_android");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_display_name = "Created with GameMaker Studio 2";

		/// <summary>
		/// This is the option_amazonfire_display_name
		/// </summary>
		[DataMember]
		public string option_amazonfire_display_name
		{
			get
			{
				// The cast to string is a reference conversion, so a null result passes through as
				// null instead of throwing. A new model starts with the fixed caption text in the
				// field initializer until config or a setter replaces it.
				return (string)GetConfigProperty("option_amazonfire_display_name", m_option_amazonfire_display_name);
			}
			set
			{
				// String equality is checked against the getter result, so assigning the same text
				// again is a no-op and raises no event.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_display_name))
				{
					SetConfigProperty("option_amazonfire_display_name", value, ref m_option_amazonfire_display_name);
					Throw_OnChange("option_amazonfire_display_name");
				}
			}
		}


		// ----------------------------------------------------------

		private BuildVersion m_option_amazonfire_version = new BuildVersion();

		/// <summary>
		/// This is the option_amazonfire_version
		/// </summary>
		[DataMember]
		public BuildVersion option_amazonfire_version
		{
			get
			{
				// Each model instance gets its own fresh BuildVersion from the field initializer,
				// so two new models never share one default version object.
				return (BuildVersion)GetConfigProperty("option_amazonfire_version", m_option_amazonfire_version);
			}
			set
			{
				// Only assignments come through here. Changing members of the object returned by
				// the getter does not pass this check and raises no change event for this option.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_version))
				{
					SetConfigProperty("option_amazonfire_version", value, ref m_option_amazonfire_version);
					Throw_OnChange("option_amazonfire_version");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_tools_from_version;

		/// <summary>
		/// This is the option_amazonfire_tools_from_version
		/// </summary>
		[DataMember]
		public bool option_amazonfire_tools_from_version
		{
			get
			{
				// The field has no initializer, so a new model hands false to GetConfigProperty
				// for this option.
				return (bool)GetConfigProperty("option_amazonfire_tools_from_version", m_option_amazonfire_tools_from_version);
			}
			set
			{
				// Like every bool option, setting false on a fresh model is a no-op when the
				// getter already reports false.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_tools_from_version))
				{
					SetConfigProperty("option_amazonfire_tools_from_version", value, ref m_option_amazonfire_tools_from_version);
					Throw_OnChange("option_amazonfire_tools_from_version");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_build_tools = "";

		/// <summary>
		/// This is the option_amazonfire_build_tools
		/// </summary>
		[DataMember]
		public string option_amazonfire_build_tools
		{
			get
			{
				// Starts as an empty string rather than null, so a fresh model never passes null
				// to GetConfigProperty for this option.
				return (string)GetConfigProperty("option_amazonfire_build_tools", m_option_amazonfire_build_tools);
			}
			set
			{
				// Any text is accepted, including an empty one. No format or existence check is
				// made on the tools value in this class.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_build_tools))
				{
					SetConfigProperty("option_amazonfire_build_tools", value, ref m_option_amazonfire_build_tools);
					Throw_OnChange("option_amazonfire_build_tools");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_support_lib = "";

		/// <summary>
		/// This is the option_amazonfire_support_lib
		/// </summary>
		[DataMember]
		public string option_amazonfire_support_lib
		{
			get
			{
				// Empty by default, like the other tool and SDK strings, and stored as plain text
				// without interpretation.
				return (string)GetConfigProperty("option_amazonfire_support_lib", m_option_amazonfire_support_lib);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_support_lib))
				{
					SetConfigProperty("option_amazonfire_support_lib", value, ref m_option_amazonfire_support_lib);
					Throw_OnChange("option_amazonfire_support_lib");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_target_sdk = "";

		/// <summary>
		/// This is the option_amazonfire_target_sdk
		/// </summary>
		[DataMember]
		public string option_amazonfire_target_sdk
		{
			get
			{
				// SDK levels are kept as strings. Nothing here parses them or checks that target,
				// minimum and compile levels are consistent with one another.
				return (string)GetConfigProperty("option_amazonfire_target_sdk", m_option_amazonfire_target_sdk);
			}
			set
			{
				// Because the value is text, "21" and "021" count as different values here, and
				// switching between them raises a change event.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_target_sdk))
				{
					SetConfigProperty("option_amazonfire_target_sdk", value, ref m_option_amazonfire_target_sdk);
					Throw_OnChange("option_amazonfire_target_sdk");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_minimum_sdk = "";

		/// <summary>
		/// This is the option_amazonfire_minimum_sdk
		/// </summary>
		[DataMember]
		public string option_amazonfire_minimum_sdk
		{
			get
			{
				// Empty by default; read through the same config lookup as the other SDK strings.
				return (string)GetConfigProperty("option_amazonfire_minimum_sdk", m_option_amazonfire_minimum_sdk);
			}
			set
			{
				// No ordering against the target SDK is enforced. A minimum above the target is
				// stored as given.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_minimum_sdk))
				{
					SetConfigProperty("option_amazonfire_minimum_sdk", value, ref m_option_amazonfire_minimum_sdk);
					Throw_OnChange("option_amazonfire_minimum_sdk");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_compile_sdk = "";

		/// <summary>
		/// This is the option_amazonfire_compile_sdk
		/// </summary>
		[DataMember]
		public string option_amazonfire_compile_sdk
		{
			get
			{
				// Empty by default and stored verbatim, like the other two SDK strings.
				return (string)GetConfigProperty("option_amazonfire_compile_sdk", m_option_amazonfire_compile_sdk);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_compile_sdk))
				{
					SetConfigProperty("option_amazonfire_compile_sdk", value, ref m_option_amazonfire_compile_sdk);
					Throw_OnChange("option_amazonfire_compile_sdk");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_package_domain = "com";

		/// <summary>
		/// This is the option_amazonfire_package_domain
		/// </summary>
		[DataMember]
		public string option_amazonfire_package_domain
		{
			get
			{
				// The three package parts start as "com", "company" and "game" and are stored
				// separately. Nothing in this class joins them or checks their characters.
				return (string)GetConfigProperty("option_amazonfire_package_domain", m_option_amazonfire_package_domain);
			}
			set
			{
				// Each part changes and is announced on its own, so updating all three raises
				// three separate events, one per setter call.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_package_domain))
				{
					SetConfigProperty("option_amazonfire_package_domain", value, ref m_option_amazonfire_package_domain);
					Throw_OnChange("option_amazonfire_package_domain");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_package_company = "company";

		/// <summary>
		/// This is the option_amazonfire_package_company
		/// </summary>
		[DataMember]
		public string option_amazonfire_package_company
		{
			get
			{
				// The second package part, defaulting to "company"; reads go through the same
				// config lookup as every other option.
				return (string)GetConfigProperty("option_amazonfire_package_company", m_option_amazonfire_package_company);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_package_company))
				{
					SetConfigProperty("option_amazonfire_package_company", value, ref m_option_amazonfire_package_company);
					Throw_OnChange("option_amazonfire_package_company");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_package_product = "game";

		/// <summary>
		/// This is the option_amazonfire_package_product
		/// </summary>
		[DataMember]
		public string option_amazonfire_package_product
		{
			get
			{
				// The third package part, defaulting to "game".
				return (string)GetConfigProperty("option_amazonfire_package_product", m_option_amazonfire_package_product);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_package_product))
				{
					SetConfigProperty("option_amazonfire_package_product", value, ref m_option_amazonfire_package_product);
					Throw_OnChange("option_amazonfire_package_product");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_orient_portrait = true;

		/// <summary>
		/// This is the option_amazonfire_orient_portrait
		/// </summary>
		[DataMember]
		public bool option_amazonfire_orient_portrait
		{
			get
			{
				// All four orientation flags default to true. Each is stored and announced
				// independently, and no code here stops a caller from clearing all four.
				return (bool)GetConfigProperty("option_amazonfire_orient_portrait", m_option_amazonfire_orient_portrait);
			}
			set
			{
				// Turning one orientation off leaves the other three flags untouched.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_orient_portrait))
				{
					SetConfigProperty("option_amazonfire_orient_portrait", value, ref m_option_amazonfire_orient_portrait);
					Throw_OnChange("option_amazonfire_orient_portrait");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_orient_portrait_flipped = true;

		/// <summary>
		/// This is the option_amazonfire_orient_portrait_flipped
		/// </summary>
		[DataMember]
		public bool option_amazonfire_orient_portrait_flipped
		{
			get
			{
				// Defaults to true, like its three sibling orientation flags.
				return (bool)GetConfigProperty("option_amazonfire_orient_portrait_flipped", m_option_amazonfire_orient_portrait_flipped);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_orient_portrait_flipped))
				{
					SetConfigProperty("option_amazonfire_orient_portrait_flipped", value, ref m_option_amazonfire_orient_portrait_flipped);
					Throw_OnChange("option_amazonfire_orient_portrait_flipped");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_orient_landscape = true;

		/// <summary>
		/// This is the option_amazonfire_orient_landscape
		/// </summary>
		[DataMember]
		public bool option_amazonfire_orient_landscape
		{
			get
			{
				// Defaults to true; independent of the portrait flags.
				return (bool)GetConfigProperty("option_amazonfire_orient_landscape", m_option_amazonfire_orient_landscape);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_orient_landscape))
				{
					SetConfigProperty("option_amazonfire_orient_landscape", value, ref m_option_amazonfire_orient_landscape);
					Throw_OnChange("option_amazonfire_orient_landscape");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_orient_landscape_flipped = true;

		/// <summary>
		/// This is the option_amazonfire_orient_landscape_flipped
		/// </summary>
		[DataMember]
		public bool option_amazonfire_orient_landscape_flipped
		{
			get
			{
				// Defaults to true; the last of the four orientation flags.
				return (bool)GetConfigProperty("option_amazonfire_orient_landscape_flipped", m_option_amazonfire_orient_landscape_flipped);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_orient_landscape_flipped))
				{
					SetConfigProperty("option_amazonfire_orient_landscape_flipped", value, ref m_option_amazonfire_orient_landscape_flipped);
					Throw_OnChange("option_amazonfire_orient_landscape_flipped");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_gamepad_support = true;

		/// <summary>
		/// This is the option_amazonfire_gamepad_support
		/// </summary>
		[DataMember]
		public bool option_amazonfire_gamepad_support
		{
			get
			{
				// Defaults to true in the field initializer, unlike most other bool options, which
				// start false.
				return (bool)GetConfigProperty("option_amazonfire_gamepad_support", m_option_amazonfire_gamepad_support);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_gamepad_support))
				{
					SetConfigProperty("option_amazonfire_gamepad_support", value, ref m_option_amazonfire_gamepad_support);
					Throw_OnChange("option_amazonfire_gamepad_support");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_lint;

		/// <summary>
		/// This is the option_amazonfire_lint
		/// </summary>
		[DataMember]
		public bool option_amazonfire_lint
		{
			get
			{
				// No initializer, so it starts false.
				return (bool)GetConfigProperty("option_amazonfire_lint", m_option_amazonfire_lint);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_lint))
				{
					SetConfigProperty("option_amazonfire_lint", value, ref m_option_amazonfire_lint);
					Throw_OnChange("option_amazonfire_lint");
				}
			}
		}


		// ----------------------------------------------------------

		private int m_option_amazonfire_install_location;

		/// <summary>
		/// This is the option_amazonfire_install_location
		/// </summary>
		[DataMember]
		public int option_amazonfire_install_location
		{
			get
			{
				// Unboxed as int. A boxed long or other numeric type from GetConfigProperty would
				// throw InvalidCastException even if the number fits in an int.
				return (int)GetConfigProperty("option_amazonfire_install_location", m_option_amazonfire_install_location);
			}
			set
			{
				// Any int is accepted, including negative ones. The meaning of each number is not
				// defined in this class.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_install_location))
				{
					SetConfigProperty("option_amazonfire_install_location", value, ref m_option_amazonfire_install_location);
					Throw_OnChange("option_amazonfire_install_location");
				}
			}
		}


		// ----------------------------------------------------------

		private int m_option_amazonfire_sleep_margin = 4;

		/// <summary>
		/// This is the option_amazonfire_sleep_margin
		/// </summary>
		[DataMember]
		public int option_amazonfire_sleep_margin
		{
			get
			{
				// Starts at 4. Like every int option here it has no range check, so zero or
				// negative values are stored as given.
				return (int)GetConfigProperty("option_amazonfire_sleep_margin", m_option_amazonfire_sleep_margin);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_sleep_margin))
				{
					SetConfigProperty("option_amazonfire_sleep_margin", value, ref m_option_amazonfire_sleep_margin);
					Throw_OnChange("option_amazonfire_sleep_margin");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_splash_screens_landscape = "${base_options_dir}\\android\\splash\\landscape.png";

		/// <summary>
		/// This is the option_amazonfire_splash_screens_landscape
		/// </summary>
		[DataMember]
		public string option_amazonfire_splash_screens_landscape
		{
			get
			{
				// The default holds a ${base_options_dir} placeholder with backslash separators,
				// and nothing here expands it. Finalise and FixDeprecatedValues write this same
				// literal back, so changing the default means changing it in all three places.
				return (string)GetConfigProperty("option_amazonfire_splash_screens_landscape", m_option_amazonfire_splash_screens_landscape);
			}
			set
			{
				// A blank path is accepted here. Finalise is what later puts the default back when
				// the value is null or whitespace.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_splash_screens_landscape))
				{
					SetConfigProperty("option_amazonfire_splash_screens_landscape", value, ref m_option_amazonfire_splash_screens_landscape);
					Throw_OnChange("option_amazonfire_splash_screens_landscape");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_splash_screens_portrait = "${base_options_dir}\\android\\splash\\portrait.png";

		/// <summary>
		/// This is the option_amazonfire_splash_screens_portrait
		/// </summary>
		[DataMember]
		public string option_amazonfire_splash_screens_portrait
		{
			get
			{
				// Same placeholder-style default as the landscape splash. This literal is repeated
				// in Finalise and FixDeprecatedValues.
				return (string)GetConfigProperty("option_amazonfire_splash_screens_portrait", m_option_amazonfire_splash_screens_portrait);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_splash_screens_portrait))
				{
					SetConfigProperty("option_amazonfire_splash_screens_portrait", value, ref m_option_amazonfire_splash_screens_portrait);
					Throw_OnChange("option_amazonfire_splash_screens_portrait");
				}
			}
		}


		// ----------------------------------------------------------

		private int m_option_amazonfire_splash_time;

		/// <summary>
		/// This is the option_amazonfire_splash_time
		/// </summary>
		[DataMember]
		public int option_amazonfire_splash_time
		{
			get
			{
				// Int with no initializer, so it starts at 0. No unit or range is enforced here.
				return (int)GetConfigProperty("option_amazonfire_splash_time", m_option_amazonfire_splash_time);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_splash_time))
				{
					SetConfigProperty("option_amazonfire_splash_time", value, ref m_option_amazonfire_splash_time);
					Throw_OnChange("option_amazonfire_splash_time");
				}
			}
		}


		// ----------------------------------------------------------

		private int m_option_amazonfire_launchscreen_fill;

		/// <summary>
		/// This is the option_amazonfire_launchscreen_fill
		/// </summary>
		[DataMember]
		public int option_amazonfire_launchscreen_fill
		{
			get
			{
				// Int starting at 0. The meaning of each value is not defined in this class.
				return (int)GetConfigProperty("option_amazonfire_launchscreen_fill", m_option_amazonfire_launchscreen_fill);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_launchscreen_fill))
				{
					SetConfigProperty("option_amazonfire_launchscreen_fill", value, ref m_option_amazonfire_launchscreen_fill);
					Throw_OnChange("option_amazonfire_launchscreen_fill");
				}
			}
		}


		// ----------------------------------------------------------

		private Colour m_option_amazonfire_splashscreen_background_colour = new Colour("#000000ff");

		/// <summary>
		/// This is the option_amazonfire_splashscreen_background_colour
		/// </summary>
		[DataMember]
		public Colour option_amazonfire_splashscreen_background_colour
		{
			get
			{
				// Starts as a Colour parsed from a hex string. If the getter reports null,
				// Finalise replaces it with a Colour built from a numeric value, and that is the
				// only null handling this option gets.
				return (Colour)GetConfigProperty("option_amazonfire_splashscreen_background_colour", m_option_amazonfire_splashscreen_background_colour);
			}
			set
			{
				// Colour is a reference type, so whether an equal-looking object counts as a
				// change is up to ComparePropertyValue.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_splashscreen_background_colour))
				{
					SetConfigProperty("option_amazonfire_splashscreen_background_colour", value, ref m_option_amazonfire_splashscreen_background_colour);
					Throw_OnChange("option_amazonfire_splashscreen_background_colour");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_tv_banner = "${base_options_dir}\\android\\tv_banner.png";

		/// <summary>
		/// This is the option_amazonfire_tv_banner
		/// </summary>
		[DataMember]
		public string option_amazonfire_tv_banner
		{
			get
			{
				// Finalise resets this path only when it is null or empty. FixDeprecatedValues
				// also resets it when it is whitespace-only or when its file check gives -1.
				return (string)GetConfigProperty("option_amazonfire_tv_banner", m_option_amazonfire_tv_banner);
			}
			set
			{
				// Accepts any text. The file check happens only when FixDeprecatedValues runs, not
				// at assignment.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_tv_banner))
				{
					SetConfigProperty("option_amazonfire_tv_banner", value, ref m_option_amazonfire_tv_banner);
					Throw_OnChange("option_amazonfire_tv_banner");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_interpolate_pixels;

		/// <summary>
		/// This is the option_amazonfire_interpolate_pixels
		/// </summary>
		[DataMember]
		public bool option_amazonfire_interpolate_pixels
		{
			get
			{
				// No initializer, so it starts false.
				return (bool)GetConfigProperty("option_amazonfire_interpolate_pixels", m_option_amazonfire_interpolate_pixels);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_interpolate_pixels))
				{
					SetConfigProperty("option_amazonfire_interpolate_pixels", value, ref m_option_amazonfire_interpolate_pixels);
					Throw_OnChange("option_amazonfire_interpolate_pixels");
				}
			}
		}


		// ----------------------------------------------------------

		private int m_option_amazonfire_screen_depth;

		/// <summary>
		/// This is the option_amazonfire_screen_depth
		/// </summary>
		[DataMember]
		public int option_amazonfire_screen_depth
		{
			get
			{
				// Int starting at 0; stored without validation.
				return (int)GetConfigProperty("option_amazonfire_screen_depth", m_option_amazonfire_screen_depth);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_screen_depth))
				{
					SetConfigProperty("option_amazonfire_screen_depth", value, ref m_option_amazonfire_screen_depth);
					Throw_OnChange("option_amazonfire_screen_depth");
				}
			}
		}


		// ----------------------------------------------------------

		private int m_option_amazonfire_scale;

		/// <summary>
		/// This is the option_amazonfire_scale
		/// </summary>
		[DataMember]
		public int option_amazonfire_scale
		{
			get
			{
				// Int starting at 0; stored without validation.
				return (int)GetConfigProperty("option_amazonfire_scale", m_option_amazonfire_scale);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_scale))
				{
					SetConfigProperty("option_amazonfire_scale", value, ref m_option_amazonfire_scale);
					Throw_OnChange("option_amazonfire_scale");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_texture_page = "2048x2048";

		/// <summary>
		/// This is the option_amazonfire_texture_page
		/// </summary>
		[DataMember]
		public string option_amazonfire_texture_page
		{
			get
			{
				// Stored as text such as the default "2048x2048". Width and height are not parsed
				// or checked here, so a malformed size is stored as given.
				return (string)GetConfigProperty("option_amazonfire_texture_page", m_option_amazonfire_texture_page);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_texture_page))
				{
					SetConfigProperty("option_amazonfire_texture_page", value, ref m_option_amazonfire_texture_page);
					Throw_OnChange("option_amazonfire_texture_page");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_icon_ldpi = "${base_options_dir}\\android\\icons\\ldpi.png";

		/// <summary>
		/// This is the option_amazonfire_icon_ldpi
		/// </summary>
		[DataMember]
		public string option_amazonfire_icon_ldpi
		{
			get
			{
				// The six icon paths share one pattern. Each has a placeholder-based default, a
				// reset in Finalise when it is null or whitespace, and a reset in
				// FixDeprecatedValues when its file check returns -1. Each default literal
				// therefore appears three times in this class.
				return (string)GetConfigProperty("option_amazonfire_icon_ldpi", m_option_amazonfire_icon_ldpi);
			}
			set
			{
				// Like the other image paths, a blank value is accepted here and only repaired by
				// Finalise.
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_icon_ldpi))
				{
					SetConfigProperty("option_amazonfire_icon_ldpi", value, ref m_option_amazonfire_icon_ldpi);
					Throw_OnChange("option_amazonfire_icon_ldpi");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_icon_mdpi = "${base_options_dir}\\android\\icons\\mdpi.png";

		/// <summary>
		/// This is the option_amazonfire_icon_mdpi
		/// </summary>
		[DataMember]
		public string option_amazonfire_icon_mdpi
		{
			get
			{
				// Second icon path; same defaulting and reset rules as the ldpi icon.
				return (string)GetConfigProperty("option_amazonfire_icon_mdpi", m_option_amazonfire_icon_mdpi);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_icon_mdpi))
				{
					SetConfigProperty("option_amazonfire_icon_mdpi", value, ref m_option_amazonfire_icon_mdpi);
					Throw_OnChange("option_amazonfire_icon_mdpi");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_icon_hdpi = "${base_options_dir}\\android\\icons\\hdpi.png";

		/// <summary>
		/// This is the option_amazonfire_icon_hdpi
		/// </summary>
		[DataMember]
		public string option_amazonfire_icon_hdpi
		{
			get
			{
				// Third icon path; same rules.
				return (string)GetConfigProperty("option_amazonfire_icon_hdpi", m_option_amazonfire_icon_hdpi);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_icon_hdpi))
				{
					SetConfigProperty("option_amazonfire_icon_hdpi", value, ref m_option_amazonfire_icon_hdpi);
					Throw_OnChange("option_amazonfire_icon_hdpi");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_icon_xhdpi = "${base_options_dir}\\android\\icons\\xhdpi.png";

		/// <summary>
		/// This is the option_amazonfire_icon_xhdpi
		/// </summary>
		[DataMember]
		public string option_amazonfire_icon_xhdpi
		{
			get
			{
				// Fourth icon path; same rules.
				return (string)GetConfigProperty("option_amazonfire_icon_xhdpi", m_option_amazonfire_icon_xhdpi);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_icon_xhdpi))
				{
					SetConfigProperty("option_amazonfire_icon_xhdpi", value, ref m_option_amazonfire_icon_xhdpi);
					Throw_OnChange("option_amazonfire_icon_xhdpi");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_icon_xxhdpi = "${base_options_dir}\\android\\icons\\xxhdpi.png";

		/// <summary>
		/// This is the option_amazonfire_icon_xxhdpi
		/// </summary>
		[DataMember]
		public string option_amazonfire_icon_xxhdpi
		{
			get
			{
				// Fifth icon path; same rules.
				return (string)GetConfigProperty("option_amazonfire_icon_xxhdpi", m_option_amazonfire_icon_xxhdpi);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_icon_xxhdpi))
				{
					SetConfigProperty("option_amazonfire_icon_xxhdpi", value, ref m_option_amazonfire_icon_xxhdpi);
					Throw_OnChange("option_amazonfire_icon_xxhdpi");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_icon_xxxhdpi = "${base_options_dir}\\android\\icons\\xxxhdpi.png";

		/// <summary>
		/// This is the option_amazonfire_icon_xxxhdpi
		/// </summary>
		[DataMember]
		public string option_amazonfire_icon_xxxhdpi
		{
			get
			{
				// Last icon path; its default literal is repeated in Finalise and
				// FixDeprecatedValues.
				return (string)GetConfigProperty("option_amazonfire_icon_xxxhdpi", m_option_amazonfire_icon_xxxhdpi);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_icon_xxxhdpi))
				{
					SetConfigProperty("option_amazonfire_icon_xxxhdpi", value, ref m_option_amazonfire_icon_xxxhdpi);
					Throw_OnChange("option_amazonfire_icon_xxxhdpi");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_permission_write_external_storage;

		/// <summary>
		/// This is the option_amazonfire_permission_write_external_storage
		/// </summary>
		[DataMember]
		public bool option_amazonfire_permission_write_external_storage
		{
			get
			{
				// The permission flags start with different defaults. This one, read phone state,
				// network state and record audio start false; internet and bluetooth start true.
				return (bool)GetConfigProperty("option_amazonfire_permission_write_external_storage", m_option_amazonfire_permission_write_external_storage);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_permission_write_external_storage))
				{
					SetConfigProperty("option_amazonfire_permission_write_external_storage", value, ref m_option_amazonfire_permission_write_external_storage);
					Throw_OnChange("option_amazonfire_permission_write_external_storage");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_permission_read_phone_state;

		/// <summary>
		/// This is the option_amazonfire_permission_read_phone_state
		/// </summary>
		[DataMember]
		public bool option_amazonfire_permission_read_phone_state
		{
			get
			{
				// Defaults to false.
				return (bool)GetConfigProperty("option_amazonfire_permission_read_phone_state", m_option_amazonfire_permission_read_phone_state);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_permission_read_phone_state))
				{
					SetConfigProperty("option_amazonfire_permission_read_phone_state", value, ref m_option_amazonfire_permission_read_phone_state);
					Throw_OnChange("option_amazonfire_permission_read_phone_state");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_permission_network_state;

		/// <summary>
		/// This is the option_amazonfire_permission_network_state
		/// </summary>
		[DataMember]
		public bool option_amazonfire_permission_network_state
		{
			get
			{
				// Defaults to false.
				return (bool)GetConfigProperty("option_amazonfire_permission_network_state", m_option_amazonfire_permission_network_state);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_permission_network_state))
				{
					SetConfigProperty("option_amazonfire_permission_network_state", value, ref m_option_amazonfire_permission_network_state);
					Throw_OnChange("option_amazonfire_permission_network_state");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_permission_internet = true;

		/// <summary>
		/// This is the option_amazonfire_permission_internet
		/// </summary>
		[DataMember]
		public bool option_amazonfire_permission_internet
		{
			get
			{
				// One of the two permission flags initialised to true.
				return (bool)GetConfigProperty("option_amazonfire_permission_internet", m_option_amazonfire_permission_internet);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_permission_internet))
				{
					SetConfigProperty("option_amazonfire_permission_internet", value, ref m_option_amazonfire_permission_internet);
					Throw_OnChange("option_amazonfire_permission_internet");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_permission_bluetooth = true;

		/// <summary>
		/// This is the option_amazonfire_permission_bluetooth
		/// </summary>
		[DataMember]
		public bool option_amazonfire_permission_bluetooth
		{
			get
			{
				// Also initialised to true.
				return (bool)GetConfigProperty("option_amazonfire_permission_bluetooth", m_option_amazonfire_permission_bluetooth);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_permission_bluetooth))
				{
					SetConfigProperty("option_amazonfire_permission_bluetooth", value, ref m_option_amazonfire_permission_bluetooth);
					Throw_OnChange("option_amazonfire_permission_bluetooth");
				}
			}
		}


		// ----------------------------------------------------------

		private bool m_option_amazonfire_permission_record_audio;

		/// <summary>
		/// This is the option_amazonfire_permission_record_audio
		/// </summary>
		[DataMember]
		public bool option_amazonfire_permission_record_audio
		{
			get
			{
				// Defaults to false.
				return (bool)GetConfigProperty("option_amazonfire_permission_record_audio", m_option_amazonfire_permission_record_audio);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_permission_record_audio))
				{
					SetConfigProperty("option_amazonfire_permission_record_audio", value, ref m_option_amazonfire_permission_record_audio);
					Throw_OnChange("option_amazonfire_permission_record_audio");
				}
			}
		}


		// ----------------------------------------------------------

		private string m_option_amazonfire_application_tag_inject = "";

		/// <summary>
		/// This is the option_amazonfire_application_tag_inject
		/// </summary>
		[DataMember]
		public string option_amazonfire_application_tag_inject
		{
			get
			{
				// Free text, empty by default, stored verbatim. There is no escaping or
				// well-formedness check on it in this class.
				return (string)GetConfigProperty("option_amazonfire_application_tag_inject", m_option_amazonfire_application_tag_inject);
			}
			set
			{
				if (!m_locked && !m_deleted && !ComparePropertyValue(value, option_amazonfire_application_tag_inject))
				{
					SetConfigProperty("option_amazonfire_application_tag_inject", value, ref m_option_amazonfire_application_tag_inject);
					Throw_OnChange("option_amazonfire_application_tag_inject");
				}
			}
		}



		// ----------------------------------------------------------
		public GMAmazonFireOptions_Model()
		{
			// Field initializers have already run before this body, so every option already holds
			// its default. The body only stamps the model name and the current version.
			m_modelName = "GMAmazonFireOptions";
			m_mvcversion = LatestMVCVersion;
		}


		// ----------------------------------------------------------
		public GMAmazonFireOptions_Model(Guid _id, SolbeTec.MVC.ModelManager _pModelManager)
			: base(_id, _pModelManager)
		{
			// The same stamping as the parameterless constructor, done after base(_id,
			// _pModelManager) has run.
			m_modelName = "GMAmazonFireOptions";
			m_mvcversion = LatestMVCVersion;
		}


		// ----------------------------------------------------------
		public GMAmazonFireOptions_Model(Guid _id, SolbeTec.MVC.ModelManager _pModelManager, GMAmazonFireOptions_Model _cloneModel)
			: base(_id, _pModelManager, _cloneModel)
		{
			// Only the name is set here. m_mvcversion is left as the base constructor leaves it,
			// so the clone is not forced to LatestMVCVersion. No option field is copied in this
			// body.
			m_modelName = "GMAmazonFireOptions";
		}



		// ----------------------------------------------------------
		public override void Copy(SolbeTec.MVC.ModelBase _copyModel, bool _sendEvents = true)
		{
			// The base part runs first, so any events it raises come before the ones for these
			// options.
			base.Copy(_copyModel, _sendEvents);

			// The pattern match fails for null and for any other model type. In that case only the
			// base copy happens and every option here keeps its value.
			if (_copyModel is GMAmazonFireOptions_Model copyModel)
			{
				// Each option is compared field to field and assigned directly, bypassing the
				// setters. The lock and deleted checks, ComparePropertyValue and SetConfigProperty
				// do not apply, so Copy changes a locked or deleted model too and ignores
				// config-resolved values.
				if (m_option_amazonfire_sync_android != copyModel.m_option_amazonfire_sync_android)
				{
					m_option_amazonfire_sync_android = copyModel.m_option_amazonfire_sync_android;

					// Events go out one per changed option, in declaration order, and only when
					// _sendEvents is true. With false the fields still change, silently.
					if (_sendEvents)
						Throw_OnChange("option_amazonfire_sync_android");
				}

				// String options compare by value with !=, so identical text held in a different
				// string instance is neither copied nor announced.
				if (m_option_amazonfire_display_name != copyModel.m_option_amazonfire_display_name)
				{
					m_option_amazonfire_display_name = copyModel.m_option_amazonfire_display_name;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_display_name");
				}

				if (m_option_amazonfire_version != copyModel.m_option_amazonfire_version)
				{
					m_option_amazonfire_version = copyModel.m_option_amazonfire_version;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_version");
				}

				if (m_option_amazonfire_tools_from_version != copyModel.m_option_amazonfire_tools_from_version)
				{
					m_option_amazonfire_tools_from_version = copyModel.m_option_amazonfire_tools_from_version;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_tools_from_version");
				}

				if (m_option_amazonfire_build_tools != copyModel.m_option_amazonfire_build_tools)
				{
					m_option_amazonfire_build_tools = copyModel.m_option_amazonfire_build_tools;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_build_tools");
				}

				if (m_option_amazonfire_support_lib != copyModel.m_option_amazonfire_support_lib)
				{
					m_option_amazonfire_support_lib = copyModel.m_option_amazonfire_support_lib;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_support_lib");
				}

				if (m_option_amazonfire_target_sdk != copyModel.m_option_amazonfire_target_sdk)
				{
					m_option_amazonfire_target_sdk = copyModel.m_option_amazonfire_target_sdk;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_target_sdk");
				}

				if (m_option_amazonfire_minimum_sdk != copyModel.m_option_amazonfire_minimum_sdk)
				{
					m_option_amazonfire_minimum_sdk = copyModel.m_option_amazonfire_minimum_sdk;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_minimum_sdk");
				}

				if (m_option_amazonfire_compile_sdk != copyModel.m_option_amazonfire_compile_sdk)
				{
					m_option_amazonfire_compile_sdk = copyModel.m_option_amazonfire_compile_sdk;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_compile_sdk");
				}

				if (m_option_amazonfire_package_domain != copyModel.m_option_amazonfire_package_domain)
				{
					m_option_amazonfire_package_domain = copyModel.m_option_amazonfire_package_domain;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_package_domain");
				}

				if (m_option_amazonfire_package_company != copyModel.m_option_amazonfire_package_company)
				{
					m_option_amazonfire_package_company = copyModel.m_option_amazonfire_package_company;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_package_company");
				}

				if (m_option_amazonfire_package_product != copyModel.m_option_amazonfire_package_product)
				{
					m_option_amazonfire_package_product = copyModel.m_option_amazonfire_package_product;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_package_product");
				}

				if (m_option_amazonfire_orient_portrait != copyModel.m_option_amazonfire_orient_portrait)
				{
					m_option_amazonfire_orient_portrait = copyModel.m_option_amazonfire_orient_portrait;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_orient_portrait");
				}

				if (m_option_amazonfire_orient_portrait_flipped != copyModel.m_option_amazonfire_orient_portrait_flipped)
				{
					m_option_amazonfire_orient_portrait_flipped = copyModel.m_option_amazonfire_orient_portrait_flipped;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_orient_portrait_flipped");
				}

				if (m_option_amazonfire_orient_landscape != copyModel.m_option_amazonfire_orient_landscape)
				{
					m_option_amazonfire_orient_landscape = copyModel.m_option_amazonfire_orient_landscape;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_orient_landscape");
				}

				if (m_option_amazonfire_orient_landscape_flipped != copyModel.m_option_amazonfire_orient_landscape_flipped)
				{
					m_option_amazonfire_orient_landscape_flipped = copyModel.m_option_amazonfire_orient_landscape_flipped;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_orient_landscape_flipped");
				}

				if (m_option_amazonfire_gamepad_support != copyModel.m_option_amazonfire_gamepad_support)
				{
					m_option_amazonfire_gamepad_support = copyModel.m_option_amazonfire_gamepad_support;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_gamepad_support");
				}

				if (m_option_amazonfire_lint != copyModel.m_option_amazonfire_lint)
				{
					m_option_amazonfire_lint = copyModel.m_option_amazonfire_lint;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_lint");
				}

				if (m_option_amazonfire_install_location != copyModel.m_option_amazonfire_install_location)
				{
					m_option_amazonfire_install_location = copyModel.m_option_amazonfire_install_location;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_install_location");
				}

				if (m_option_amazonfire_sleep_margin != copyModel.m_option_amazonfire_sleep_margin)
				{
					m_option_amazonfire_sleep_margin = copyModel.m_option_amazonfire_sleep_margin;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_sleep_margin");
				}

				if (m_option_amazonfire_splash_screens_landscape != copyModel.m_option_amazonfire_splash_screens_landscape)
				{
					m_option_amazonfire_splash_screens_landscape = copyModel.m_option_amazonfire_splash_screens_landscape;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_splash_screens_landscape");
				}

				if (m_option_amazonfire_splash_screens_portrait != copyModel.m_option_amazonfire_splash_screens_portrait)
				{
					m_option_amazonfire_splash_screens_portrait = copyModel.m_option_amazonfire_splash_screens_portrait;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_splash_screens_portrait");
				}

				if (m_option_amazonfire_splash_time != copyModel.m_option_amazonfire_splash_time)
				{
					m_option_amazonfire_splash_time = copyModel.m_option_amazonfire_splash_time;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_splash_time");
				}

				if (m_option_amazonfire_launchscreen_fill != copyModel.m_option_amazonfire_launchscreen_fill)
				{
					m_option_amazonfire_launchscreen_fill = copyModel.m_option_amazonfire_launchscreen_fill;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_launchscreen_fill");
				}

				// Colour fields go through the same != test before assignment; a change event
				// follows only when that test reports a difference.
				if (m_option_amazonfire_splashscreen_background_colour != copyModel.m_option_amazonfire_splashscreen_background_colour)
				{
					m_option_amazonfire_splashscreen_background_colour = copyModel.m_option_amazonfire_splashscreen_background_colour;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_splashscreen_background_colour");
				}

				if (m_option_amazonfire_tv_banner != copyModel.m_option_amazonfire_tv_banner)
				{
					m_option_amazonfire_tv_banner = copyModel.m_option_amazonfire_tv_banner;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_tv_banner");
				}

				if (m_option_amazonfire_interpolate_pixels != copyModel.m_option_amazonfire_interpolate_pixels)
				{
					m_option_amazonfire_interpolate_pixels = copyModel.m_option_amazonfire_interpolate_pixels;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_interpolate_pixels");
				}

				if (m_option_amazonfire_screen_depth != copyModel.m_option_amazonfire_screen_depth)
				{
					m_option_amazonfire_screen_depth = copyModel.m_option_amazonfire_screen_depth;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_screen_depth");
				}

				if (m_option_amazonfire_scale != copyModel.m_option_amazonfire_scale)
				{
					m_option_amazonfire_scale = copyModel.m_option_amazonfire_scale;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_scale");
				}

				if (m_option_amazonfire_texture_page != copyModel.m_option_amazonfire_texture_page)
				{
					m_option_amazonfire_texture_page = copyModel.m_option_amazonfire_texture_page;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_texture_page");
				}

				if (m_option_amazonfire_icon_ldpi != copyModel.m_option_amazonfire_icon_ldpi)
				{
					m_option_amazonfire_icon_ldpi = copyModel.m_option_amazonfire_icon_ldpi;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_icon_ldpi");
				}

				if (m_option_amazonfire_icon_mdpi != copyModel.m_option_amazonfire_icon_mdpi)
				{
					m_option_amazonfire_icon_mdpi = copyModel.m_option_amazonfire_icon_mdpi;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_icon_mdpi");
				}

				if (m_option_amazonfire_icon_hdpi != copyModel.m_option_amazonfire_icon_hdpi)
				{
					m_option_amazonfire_icon_hdpi = copyModel.m_option_amazonfire_icon_hdpi;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_icon_hdpi");
				}

				if (m_option_amazonfire_icon_xhdpi != copyModel.m_option_amazonfire_icon_xhdpi)
				{
					m_option_amazonfire_icon_xhdpi = copyModel.m_option_amazonfire_icon_xhdpi;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_icon_xhdpi");
				}

				if (m_option_amazonfire_icon_xxhdpi != copyModel.m_option_amazonfire_icon_xxhdpi)
				{
					m_option_amazonfire_icon_xxhdpi = copyModel.m_option_amazonfire_icon_xxhdpi;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_icon_xxhdpi");
				}

				if (m_option_amazonfire_icon_xxxhdpi != copyModel.m_option_amazonfire_icon_xxxhdpi)
				{
					m_option_amazonfire_icon_xxxhdpi = copyModel.m_option_amazonfire_icon_xxxhdpi;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_icon_xxxhdpi");
				}

				if (m_option_amazonfire_permission_write_external_storage != copyModel.m_option_amazonfire_permission_write_external_storage)
				{
					m_option_amazonfire_permission_write_external_storage = copyModel.m_option_amazonfire_permission_write_external_storage;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_permission_write_external_storage");
				}

				if (m_option_amazonfire_permission_read_phone_state != copyModel.m_option_amazonfire_permission_read_phone_state)
				{
					m_option_amazonfire_permission_read_phone_state = copyModel.m_option_amazonfire_permission_read_phone_state;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_permission_read_phone_state");
				}

				if (m_option_amazonfire_permission_network_state != copyModel.m_option_amazonfire_permission_network_state)
				{
					m_option_amazonfire_permission_network_state = copyModel.m_option_amazonfire_permission_network_state;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_permission_network_state");
				}

				if (m_option_amazonfire_permission_internet != copyModel.m_option_amazonfire_permission_internet)
				{
					m_option_amazonfire_permission_internet = copyModel.m_option_amazonfire_permission_internet;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_permission_internet");
				}

				if (m_option_amazonfire_permission_bluetooth != copyModel.m_option_amazonfire_permission_bluetooth)
				{
					m_option_amazonfire_permission_bluetooth = copyModel.m_option_amazonfire_permission_bluetooth;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_permission_bluetooth");
				}

				if (m_option_amazonfire_permission_record_audio != copyModel.m_option_amazonfire_permission_record_audio)
				{
					m_option_amazonfire_permission_record_audio = copyModel.m_option_amazonfire_permission_record_audio;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_permission_record_audio");
				}

				// This is the last option block. A new option needs a block here and in
				// OverwriteWithModel as well as its property, or it will not travel between
				// models.
				if (m_option_amazonfire_application_tag_inject != copyModel.m_option_amazonfire_application_tag_inject)
				{
					m_option_amazonfire_application_tag_inject = copyModel.m_option_amazonfire_application_tag_inject;

					if (_sendEvents)
						Throw_OnChange("option_amazonfire_application_tag_inject");
				}
			}
		}


		// ----------------------------------------------------------
		internal override void OverwriteWithModel(SolbeTec.MVC.ModelBase _copyModel, List<SolbeTec.MVC.ModelPropertyChange> _changeList)
		{
			// Unlike Copy, no events are raised. Each changed option is recorded in _changeList so
			// the caller chooses when to notify, and the base class's entries are added first.
			base.OverwriteWithModel(_copyModel, _changeList);

			// For null or a model of another type, only the base overwrite runs and no entries for
			// these options are added.
			if (_copyModel is GMAmazonFireOptions_Model copyModel)
			{
				// Raw fields again, bypassing setters, locks and config lookup. An entry naming
				// this model and the option is appended only when the value differed. Example: if
				// only the display name and lint differ, exactly two entries are appended, display
				// name first.
				if (m_option_amazonfire_sync_android != copyModel.m_option_amazonfire_sync_android)
				{
					m_option_amazonfire_sync_android = copyModel.m_option_amazonfire_sync_android;
					// _changeList must be non-null whenever any option differs, since Add is
					// called on it directly.
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_sync_android"));
				}

				if (m_option_amazonfire_display_name != copyModel.m_option_amazonfire_display_name)
				{
					m_option_amazonfire_display_name = copyModel.m_option_amazonfire_display_name;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_display_name"));
				}

				if (m_option_amazonfire_version != copyModel.m_option_amazonfire_version)
				{
					m_option_amazonfire_version = copyModel.m_option_amazonfire_version;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_version"));
				}

				if (m_option_amazonfire_tools_from_version != copyModel.m_option_amazonfire_tools_from_version)
				{
					m_option_amazonfire_tools_from_version = copyModel.m_option_amazonfire_tools_from_version;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_tools_from_version"));
				}

				if (m_option_amazonfire_build_tools != copyModel.m_option_amazonfire_build_tools)
				{
					m_option_amazonfire_build_tools = copyModel.m_option_amazonfire_build_tools;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_build_tools"));
				}

				if (m_option_amazonfire_support_lib != copyModel.m_option_amazonfire_support_lib)
				{
					m_option_amazonfire_support_lib = copyModel.m_option_amazonfire_support_lib;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_support_lib"));
				}

				if (m_option_amazonfire_target_sdk != copyModel.m_option_amazonfire_target_sdk)
				{
					m_option_amazonfire_target_sdk = copyModel.m_option_amazonfire_target_sdk;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_target_sdk"));
				}

				if (m_option_amazonfire_minimum_sdk != copyModel.m_option_amazonfire_minimum_sdk)
				{
					m_option_amazonfire_minimum_sdk = copyModel.m_option_amazonfire_minimum_sdk;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_minimum_sdk"));
				}

				if (m_option_amazonfire_compile_sdk != copyModel.m_option_amazonfire_compile_sdk)
				{
					m_option_amazonfire_compile_sdk = copyModel.m_option_amazonfire_compile_sdk;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_compile_sdk"));
				}

				if (m_option_amazonfire_package_domain != copyModel.m_option_amazonfire_package_domain)
				{
					m_option_amazonfire_package_domain = copyModel.m_option_amazonfire_package_domain;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_package_domain"));
				}

				if (m_option_amazonfire_package_company != copyModel.m_option_amazonfire_package_company)
				{
					m_option_amazonfire_package_company = copyModel.m_option_amazonfire_package_company;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_package_company"));
				}

				if (m_option_amazonfire_package_product != copyModel.m_option_amazonfire_package_product)
				{
					m_option_amazonfire_package_product = copyModel.m_option_amazonfire_package_product;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_package_product"));
				}

				if (m_option_amazonfire_orient_portrait != copyModel.m_option_amazonfire_orient_portrait)
				{
					m_option_amazonfire_orient_portrait = copyModel.m_option_amazonfire_orient_portrait;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_orient_portrait"));
				}

				if (m_option_amazonfire_orient_portrait_flipped != copyModel.m_option_amazonfire_orient_portrait_flipped)
				{
					m_option_amazonfire_orient_portrait_flipped = copyModel.m_option_amazonfire_orient_portrait_flipped;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_orient_portrait_flipped"));
				}

				if (m_option_amazonfire_orient_landscape != copyModel.m_option_amazonfire_orient_landscape)
				{
					m_option_amazonfire_orient_landscape = copyModel.m_option_amazonfire_orient_landscape;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_orient_landscape"));
				}

				if (m_option_amazonfire_orient_landscape_flipped != copyModel.m_option_amazonfire_orient_landscape_flipped)
				{
					m_option_amazonfire_orient_landscape_flipped = copyModel.m_option_amazonfire_orient_landscape_flipped;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_orient_landscape_flipped"));
				}

				if (m_option_amazonfire_gamepad_support != copyModel.m_option_amazonfire_gamepad_support)
				{
					m_option_amazonfire_gamepad_support = copyModel.m_option_amazonfire_gamepad_support;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_gamepad_support"));
				}

				if (m_option_amazonfire_lint != copyModel.m_option_amazonfire_lint)
				{
					m_option_amazonfire_lint = copyModel.m_option_amazonfire_lint;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_lint"));
				}

				if (m_option_amazonfire_install_location != copyModel.m_option_amazonfire_install_location)
				{
					m_option_amazonfire_install_location = copyModel.m_option_amazonfire_install_location;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_install_location"));
				}

				if (m_option_amazonfire_sleep_margin != copyModel.m_option_amazonfire_sleep_margin)
				{
					m_option_amazonfire_sleep_margin = copyModel.m_option_amazonfire_sleep_margin;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_sleep_margin"));
				}

				if (m_option_amazonfire_splash_screens_landscape != copyModel.m_option_amazonfire_splash_screens_landscape)
				{
					m_option_amazonfire_splash_screens_landscape = copyModel.m_option_amazonfire_splash_screens_landscape;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_splash_screens_landscape"));
				}

				if (m_option_amazonfire_splash_screens_portrait != copyModel.m_option_amazonfire_splash_screens_portrait)
				{
					m_option_amazonfire_splash_screens_portrait = copyModel.m_option_amazonfire_splash_screens_portrait;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_splash_screens_portrait"));
				}

				if (m_option_amazonfire_splash_time != copyModel.m_option_amazonfire_splash_time)
				{
					m_option_amazonfire_splash_time = copyModel.m_option_amazonfire_splash_time;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_splash_time"));
				}

				if (m_option_amazonfire_launchscreen_fill != copyModel.m_option_amazonfire_launchscreen_fill)
				{
					m_option_amazonfire_launchscreen_fill = copyModel.m_option_amazonfire_launchscreen_fill;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_launchscreen_fill"));
				}

				if (m_option_amazonfire_splashscreen_background_colour != copyModel.m_option_amazonfire_splashscreen_background_colour)
				{
					m_option_amazonfire_splashscreen_background_colour = copyModel.m_option_amazonfire_splashscreen_background_colour;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_splashscreen_background_colour"));
				}

				if (m_option_amazonfire_tv_banner != copyModel.m_option_amazonfire_tv_banner)
				{
					m_option_amazonfire_tv_banner = copyModel.m_option_amazonfire_tv_banner;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_tv_banner"));
				}

				if (m_option_amazonfire_interpolate_pixels != copyModel.m_option_amazonfire_interpolate_pixels)
				{
					m_option_amazonfire_interpolate_pixels = copyModel.m_option_amazonfire_interpolate_pixels;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_interpolate_pixels"));
				}

				if (m_option_amazonfire_screen_depth != copyModel.m_option_amazonfire_screen_depth)
				{
					m_option_amazonfire_screen_depth = copyModel.m_option_amazonfire_screen_depth;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_screen_depth"));
				}

				if (m_option_amazonfire_scale != copyModel.m_option_amazonfire_scale)
				{
					m_option_amazonfire_scale = copyModel.m_option_amazonfire_scale;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_scale"));
				}

				if (m_option_amazonfire_texture_page != copyModel.m_option_amazonfire_texture_page)
				{
					m_option_amazonfire_texture_page = copyModel.m_option_amazonfire_texture_page;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_texture_page"));
				}

				if (m_option_amazonfire_icon_ldpi != copyModel.m_option_amazonfire_icon_ldpi)
				{
					m_option_amazonfire_icon_ldpi = copyModel.m_option_amazonfire_icon_ldpi;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_icon_ldpi"));
				}

				if (m_option_amazonfire_icon_mdpi != copyModel.m_option_amazonfire_icon_mdpi)
				{
					m_option_amazonfire_icon_mdpi = copyModel.m_option_amazonfire_icon_mdpi;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_icon_mdpi"));
				}

				if (m_option_amazonfire_icon_hdpi != copyModel.m_option_amazonfire_icon_hdpi)
				{
					m_option_amazonfire_icon_hdpi = copyModel.m_option_amazonfire_icon_hdpi;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_icon_hdpi"));
				}

				if (m_option_amazonfire_icon_xhdpi != copyModel.m_option_amazonfire_icon_xhdpi)
				{
					m_option_amazonfire_icon_xhdpi = copyModel.m_option_amazonfire_icon_xhdpi;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_icon_xhdpi"));
				}

				if (m_option_amazonfire_icon_xxhdpi != copyModel.m_option_amazonfire_icon_xxhdpi)
				{
					m_option_amazonfire_icon_xxhdpi = copyModel.m_option_amazonfire_icon_xxhdpi;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_icon_xxhdpi"));
				}

				if (m_option_amazonfire_icon_xxxhdpi != copyModel.m_option_amazonfire_icon_xxxhdpi)
				{
					m_option_amazonfire_icon_xxxhdpi = copyModel.m_option_amazonfire_icon_xxxhdpi;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_icon_xxxhdpi"));
				}

				if (m_option_amazonfire_permission_write_external_storage != copyModel.m_option_amazonfire_permission_write_external_storage)
				{
					m_option_amazonfire_permission_write_external_storage = copyModel.m_option_amazonfire_permission_write_external_storage;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_permission_write_external_storage"));
				}

				if (m_option_amazonfire_permission_read_phone_state != copyModel.m_option_amazonfire_permission_read_phone_state)
				{
					m_option_amazonfire_permission_read_phone_state = copyModel.m_option_amazonfire_permission_read_phone_state;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_permission_read_phone_state"));
				}

				if (m_option_amazonfire_permission_network_state != copyModel.m_option_amazonfire_permission_network_state)
				{
					m_option_amazonfire_permission_network_state = copyModel.m_option_amazonfire_permission_network_state;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_permission_network_state"));
				}

				if (m_option_amazonfire_permission_internet != copyModel.m_option_amazonfire_permission_internet)
				{
					m_option_amazonfire_permission_internet = copyModel.m_option_amazonfire_permission_internet;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_permission_internet"));
				}

				if (m_option_amazonfire_permission_bluetooth != copyModel.m_option_amazonfire_permission_bluetooth)
				{
					m_option_amazonfire_permission_bluetooth = copyModel.m_option_amazonfire_permission_bluetooth;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_permission_bluetooth"));
				}

				if (m_option_amazonfire_permission_record_audio != copyModel.m_option_amazonfire_permission_record_audio)
				{
					m_option_amazonfire_permission_record_audio = copyModel.m_option_amazonfire_permission_record_audio;
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_permission_record_audio"));
				}

				if (m_option_amazonfire_application_tag_inject != copyModel.m_option_amazonfire_application_tag_inject)
				{
					m_option_amazonfire_application_tag_inject = copyModel.m_option_amazonfire_application_tag_inject;
					// Last option block, so entries always end with this option when it changed.
					_changeList.Add(new SolbeTec.MVC.ModelPropertyChange(this, "option_amazonfire_application_tag_inject"));
				}
			}
		}


		// ----------------------------------------------------------
		public override List<SolbeTec.MVC.ModelBase> AllSubMVCModels()
		{
			// No sub models of its own; the base list is returned unchanged.
			return base.AllSubMVCModels();
		}

		// ----------------------------------------------------------
		/// <summary>
		///  Create the controller for this object.
		/// </summary>
		protected override void CreateController()
		{
			// Called lazily by the controller getter. CreateAccess gets the controller type, and
			// the getter casts the stored result back with as.
			m_controller = CreateAccess(typeof(GMAmazonFireOptions_Controller));
		}


		// ----------------------------------------------------------
		/// <summary>
		///  Create the view for this object.
		/// </summary>
		protected override void CreateView()
		{
			// Called lazily by the view getter in the same way.
			m_view = CreateAccess(typeof(GMAmazonFireOptions_View));
		}


		// ----------------------------------------------------------
		internal override void DeleteMVCObjectReferences()
		{
			// Holds no extra references, so only the base handling runs.
			base.DeleteMVCObjectReferences();
		}


		// ----------------------------------------------------------
		internal override void DestroyMVCObjectReferences()
		{
			// Nothing extra to destroy; base only.
			base.DestroyMVCObjectReferences();
		}


		// ----------------------------------------------------------
		internal override void DisposeMVCObjectReferences()
		{
			// Nothing extra to dispose; base only.
			base.DisposeMVCObjectReferences();
		}


		// ----------------------------------------------------------
		internal override void PushConfig_Collections(string _configName)
		{
			// Adds no collections of its own to the pushed config; base only.
			base.PushConfig_Collections(_configName);
		}

		// ----------------------------------------------------------
		internal override void PopConfig_Collections()
		{
			// Base only, to match PushConfig_Collections above.
			base.PopConfig_Collections();
		}

		// ----------------------------------------------------------
		// Config handling functions:

		/// \see GMModel.MVCConfigsHandlingFunction
		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
		{
		}

		// ----------------------------------------------------------
		/// \see GMModel.AddSubMVCDeltas()
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, SolbeTec.MVC.ConfigDelta>> _configDeltas)
		{
		}


		// ----------------------------------------------------------
		public override void Finalise()
		{
			// The repairs here go through the property setters. Each one is skipped while the
			// model is locked or deleted, and raises a change event when it applies. The null test
			// reads the config-resolved value, not the raw field.
			if (option_amazonfire_splashscreen_background_colour == null)
			{
				// The replacement is a Colour constructed from a numeric value, not from the hex
				// string used by the field initializer.
				option_amazonfire_splashscreen_background_colour = new Colour(0xffffffff);
			}
			// Only null or empty counts as missing for the banner. A whitespace-only banner path
			// is kept, unlike the image paths below, which use IsNullOrWhiteSpace.
			if (string.IsNullOrEmpty(option_amazonfire_tv_banner))
			{
				option_amazonfire_tv_banner = "${base_options_dir}\\android\\tv_banner.png";
			}
			// Example: a landscape path of " " is blank by IsNullOrWhiteSpace, so it is reset to
			// the placeholder default.
			if (string.IsNullOrWhiteSpace(option_amazonfire_splash_screens_landscape))
			{
				option_amazonfire_splash_screens_landscape = "${base_options_dir}\\android\\splash\\landscape.png";
			}
			if (string.IsNullOrWhiteSpace(option_amazonfire_splash_screens_portrait))
			{
				option_amazonfire_splash_screens_portrait = "${base_options_dir}\\android\\splash\\portrait.png";
			}
			// The six icon checks follow, each restoring its own default literal when the current
			// path is null or whitespace.
			if (string.IsNullOrWhiteSpace(option_amazonfire_icon_ldpi))
			{
				option_amazonfire_icon_ldpi = "${base_options_dir}\\android\\icons\\ldpi.png";
			}
			if (string.IsNullOrWhiteSpace(option_amazonfire_icon_mdpi))
			{
				option_amazonfire_icon_mdpi = "${base_options_dir}\\android\\icons\\mdpi.png";
			}
			if (string.IsNullOrWhiteSpace(option_amazonfire_icon_hdpi))
			{
				option_amazonfire_icon_hdpi = "${base_options_dir}\\android\\icons\\hdpi.png";
			}
			if (string.IsNullOrWhiteSpace(option_amazonfire_icon_xhdpi))
			{
				option_amazonfire_icon_xhdpi = "${base_options_dir}\\android\\icons\\xhdpi.png";
			}
			if (string.IsNullOrWhiteSpace(option_amazonfire_icon_xxhdpi))
			{
				option_amazonfire_icon_xxhdpi = "${base_options_dir}\\android\\icons\\xxhdpi.png";
			}
			if (string.IsNullOrWhiteSpace(option_amazonfire_icon_xxxhdpi))
			{
				option_amazonfire_icon_xxxhdpi = "${base_options_dir}\\android\\icons\\xxxhdpi.png";
			}
			// Base finalisation runs last, after these options have been repaired.
			base.Finalise();
		}

		/// <summary>
		/// Checks each image path against the file system and resets it to its default when the
		/// check reports -1. Each check blocks on wait() until FileExists finishes, so the method
		/// is synchronous and makes up to nine lookups. Resets go through the setters, with the
		/// same lock and event behaviour as in Finalise.
		/// </summary>
		public override void FixDeprecatedValues()
		{
			// For the banner, a blank path short-circuits the || so FileExists is not called. The
			// paths below are passed to FileExists as they are, blank or not, with null for the
			// other two arguments.
			if (string.IsNullOrWhiteSpace(option_amazonfire_tv_banner) || (int)SolbeTec.FileAPI.FileSystem.FileExists(option_amazonfire_tv_banner, null, null).wait() == -1)
			{
				option_amazonfire_tv_banner = "${base_options_dir}\\android\\tv_banner.png";
			}
			// Only a result of -1 after the int cast triggers a reset. Any other result leaves the
			// path as it is.
			if ((int)SolbeTec.FileAPI.FileSystem.FileExists(option_amazonfire_splash_screens_landscape, null, null).wait() == -1)
			{
				option_amazonfire_splash_screens_landscape = "${base_options_dir}\\android\\splash\\landscape.png";
			}
			if ((int)SolbeTec.FileAPI.FileSystem.FileExists(option_amazonfire_splash_screens_portrait, null, null).wait() == -1)
			{
				option_amazonfire_splash_screens_portrait = "${base_options_dir}\\android\\splash\\portrait.png";
			}
			// The six icon paths follow, each checked and reset on its own.
			if ((int)SolbeTec.FileAPI.FileSystem.FileExists(option_amazonfire_icon_ldpi, null, null).wait() == -1)
			{
				option_amazonfire_icon_ldpi = "${base_options_dir}\\android\\icons\\ldpi.png";
			}
			if ((int)SolbeTec.FileAPI.FileSystem.FileExists(option_amazonfire_icon_mdpi, null, null).wait() == -1)
			{
				option_amazonfire_icon_mdpi = "${base_options_dir}\\android\\icons\\mdpi.png";
			}
			if ((int)SolbeTec.FileAPI.FileSystem.FileExists(option_amazonfire_icon_hdpi, null, null).wait() == -1)
			{
				option_amazonfire_icon_hdpi = "${base_options_dir}\\android\\icons\\hdpi.png";
			}
			if ((int)SolbeTec.FileAPI.FileSystem.FileExists(option_amazonfire_icon_xhdpi, null, null).wait() == -1)
			{
				option_amazonfire_icon_xhdpi = "${base_options_dir}\\android\\icons\\xhdpi.png";
			}
			if ((int)SolbeTec.FileAPI.FileSystem.FileExists(option_amazonfire_icon_xxhdpi, null, null).wait() == -1)
			{
				option_amazonfire_icon_xxhdpi = "${base_options_dir}\\android\\icons\\xxhdpi.png";
			}
			if ((int)SolbeTec.FileAPI.FileSystem.FileExists(option_amazonfire_icon_xxxhdpi, null, null).wait() == -1)
			{
				option_amazonfire_icon_xxxhdpi = "${base_options_dir}\\android\\icons\\xxxhdpi.png";
			}
			// Base handling runs after these paths have been checked.
			base.FixDeprecatedValues();
		}
		// ----------------------------------------------------------

		/// \see IModel.Clone()
		public new GMAmazonFireOptions_Model Clone()
		{
			// new hides the base Clone rather than overriding it, so a caller holding a base-typed
			// reference gets the base method. The cast throws InvalidCastException if base.Clone
			// returns another type.
			return (GMAmazonFireOptions_Model)base.Clone();
		}

	} // class
} // namespace
