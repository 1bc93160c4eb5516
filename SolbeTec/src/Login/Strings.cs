// Hidden string table: the program keeps its own strings (addresses, keys, messages) in an
// encoded table that is not part of the sources. Each member the code calls is here and returns
// no text; nothing is decoded and no text is put in the table's place.
namespace A
{
	/// <summary>
	/// Gives access to one shared StringTable, and every entry is read through Strings.Table.
	/// </summary>
	internal static class Strings
	{
		/// <summary>
		/// This is created once, when the class is first used, and readonly keeps every caller on
		/// this same instance.
		/// </summary>
		internal static readonly StringTable Table = new StringTable();

		/// <summary>
		/// The class is sealed and internal, so the entries are exactly the methods below. Each is
		/// a parameterless instance method, called as Strings.Table.entry().
		/// </summary>
		internal sealed class StringTable
		{
			/// <summary>
			/// No entry takes arguments, so a caller that needs a value inside a text has to
			/// combine it after the call.
			/// </summary>
			internal string default_email() { return string.Empty; }
			internal string default_token() { return string.Empty; }
			internal string ide_empty() { return string.Empty; }
			internal string ide_exception_updateasyncthrew() { return string.Empty; }
			internal string ide_runtime_list_not_found() { return string.Empty; }
			internal string ide_runtime_preferred_not_found() { return string.Empty; }
			internal string ide_sso_localhost_failed() { return string.Empty; }
			/// <summary>
			/// Entries are grouped by the prefix of their names. Callers pick an entry by its
			/// method name, so renaming an entry means renaming every call to it.
			/// </summary>
			internal string marketing_autoupdate_steam() { return string.Empty; }
			internal string marketing_failmsg_jwt() { return string.Empty; }
			internal string marketing_failmsg_login() { return string.Empty; }
			internal string marketing_failmsg_requestfailedlocal() { return string.Empty; }
			internal string marketing_failmsg_toggle_runtime() { return string.Empty; }
			internal string marketing_login() { return string.Empty; }
			internal string marketing_splash_initialising() { return string.Empty; }
			internal string marketing_splash_uninitialised() { return string.Empty; }
			internal string marketing_success_login() { return string.Empty; }
			internal string marketing_update() { return string.Empty; }
			internal string marketing_update_msg() { return string.Empty; }
			internal string marketing_welcomehtml_check() { return string.Empty; }
			internal string marketing_welcomehtml_check_detail() { return string.Empty; }
			internal string msg_license_failed() { return string.Empty; }
			internal string msg_login_licenseupdateddetail() { return string.Empty; }
			internal string msg_login_licenseupdatedfull() { return string.Empty; }
			internal string msg_login_licenseupdatedpassexpiredfull() { return string.Empty; }
			internal string msg_login_licenseupdatedtitle() { return string.Empty; }
			internal string msg_runtime_failed_title() { return string.Empty; }
			internal string msg_runtime_found_title() { return string.Empty; }
			internal string msg_runtime_update() { return string.Empty; }
			internal string msg_runtime_updated() { return string.Empty; }
			internal string msg_title_failed() { return string.Empty; }
			internal string msg_title_success() { return string.Empty; }
			internal string payload_marketing_section() { return string.Empty; }
			internal string pref_false() { return string.Empty; }
			internal string pref_true() { return string.Empty; }
			internal string usermanager_action_cancel() { return string.Empty; }
			internal string usermanager_anon_id() { return string.Empty; }
			/// <summary>
			/// Some entries differ only by a trailing number, as usermanager_session_url0, url1 and
			/// url4 do. Each is a separate method with no link to the others.
			/// </summary>
			internal string usermanager_checkjwt_url5() { return string.Empty; }
			internal string usermanager_cookie_footer1() { return string.Empty; }
			internal string usermanager_cookie_footer2() { return string.Empty; }
			internal string usermanager_cookies() { return string.Empty; }
			internal string usermanager_custom_feed_name() { return string.Empty; }
			internal string usermanager_debug_result() { return string.Empty; }
			internal string usermanager_debug_step() { return string.Empty; }
			internal string usermanager_earlyversion_hashdata() { return string.Empty; }
			internal string usermanager_email() { return string.Empty; }
			internal string usermanager_guid_format() { return string.Empty; }
			internal string usermanager_ide_action_offline() { return string.Empty; }
			internal string usermanager_ide_action_ok() { return string.Empty; }
			internal string usermanager_ide_email_textbox() { return string.Empty; }
			internal string usermanager_ide_guest_login() { return string.Empty; }
			internal string usermanager_ide_password_textbox() { return string.Empty; }
			internal string usermanager_ide_runtime_found_cancel() { return string.Empty; }
			internal string usermanager_ide_runtime_no() { return string.Empty; }
			internal string usermanager_ide_runtime_path() { return string.Empty; }
			internal string usermanager_ide_runtime_path2() { return string.Empty; }
			internal string usermanager_ide_showpass_checkbox() { return string.Empty; }
			internal string usermanager_init_url0() { return string.Empty; }
			internal string usermanager_jwt_formatted_data() { return string.Empty; }
			internal string usermanager_jwt_hasheddata() { return string.Empty; }
			internal string usermanager_jwt_sessionid() { return string.Empty; }
			internal string usermanager_jwt_token() { return string.Empty; }
			internal string usermanager_last_cookies() { return string.Empty; }
			internal string usermanager_license_hash_value() { return string.Empty; }
			internal string usermanager_license_session_value() { return string.Empty; }
			internal string usermanager_license_timestamp() { return string.Empty; }
			internal string usermanager_license_user() { return string.Empty; }
			internal string usermanager_logged_in() { return string.Empty; }
			internal string usermanager_marketing_failmsg_notlicenced() { return string.Empty; }
			internal string usermanager_marketing_failmsg_notloggedin() { return string.Empty; }
			internal string usermanager_marketing_failmsg_timestamp() { return string.Empty; }
			internal string usermanager_marketing_failmsg_timestamp_loaderror() { return string.Empty; }
			internal string usermanager_marketing_failmsg_utc() { return string.Empty; }
			internal string usermanager_old_hash_data() { return string.Empty; }
			internal string usermanager_response() { return string.Empty; }
			internal string usermanager_runtime_feed_url() { return string.Empty; }
			internal string usermanager_runtime_url() { return string.Empty; }
			internal string usermanager_runtime_welcometext() { return string.Empty; }
			internal string usermanager_session_cookie_header() { return string.Empty; }
			internal string usermanager_session_url0() { return string.Empty; }
			internal string usermanager_session_url1() { return string.Empty; }
			internal string usermanager_session_url4() { return string.Empty; }
			internal string usermanager_site_options() { return string.Empty; }
			internal string usermanager_splash_screen_settings_devicelimit() { return string.Empty; }
			internal string usermanager_splash_screen_settings_visible() { return string.Empty; }
			internal string usermanager_sso_featureflag() { return string.Empty; }
			internal string usermanager_timestamp_format() { return string.Empty; }
			internal string usermanager_trkn() { return string.Empty; }
			internal string welcome_page_parameter() { return string.Empty; }
		}
	}
}

namespace A
{
	/// <summary>
	/// Names of the login server's answer entries, kept with the hidden strings: no text here.
	/// </summary>
	internal static class Login
	{
		/// <summary>
		/// Both keys are set once at type initialisation and are read-only afterwards. Login is
		/// static, so each key has exactly one copy shared by all readers.
		/// </summary>
		internal static readonly string KEY_MASTER_USER = string.Empty;
		internal static readonly string KEY_MASTER_BUILD_VERSION = string.Empty;
	}
}
