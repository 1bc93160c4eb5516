/*
 * Holds a project's Windows export settings as private fields with initialised defaults, each
 * exposed through a serialised property. A property write is dropped while m_locked or m_deleted
 * is set, or when ComparePropertyValue reports no change. Otherwise SetConfigProperty stores the
 * value under the property's name and Throw_OnChange is called with that name; reads go through
 * GetConfigProperty. Copy and OverwriteWithModel move values from another model field by field,
 * either calling Throw_OnChange or collecting ModelPropertyChange entries. Finalise fills blank
 * paths with defaults, and FixDeprecatedValues resets paths that FileSystem.FileExists reports as
 * missing; both call the base last. The controller and view are built lazily on first read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Windows export settings for a project. Every setting is a DataMember property backed by a
    /// private field. Copy, OverwriteWithModel, Finalise and FixDeprecatedValues all work from that
    /// same set of fields.
    /// </summary>
    [DataContract]
    public class GMWindowsOptions_Model : GMOptionsBase_Model
    {
        /// <summary>
        /// Version tag stamped on models built by the two non-clone constructors.
        /// </summary>
        internal static MVCVersion LatestMVCVersion
        {
            // MVCVersion.Parse runs on every read of this getter, and nothing here caches its
            // result.
            get
            {
                // Both non-clone constructors read this value, so changing the text here changes
                // the tag given to every model they build from then on.
                return MVCVersion.Parse("1.0");
            }
        }
        
        #region ======== FIELDS =========
        /// <summary>
        /// These initialisers are the defaults for a new model. The path defaults are repeated in
        /// Finalise and FixDeprecatedValues, so a change here must be made there too, or reset
        /// values will differ from fresh ones.
        /// </summary>
        private string m_option_windows_display_name = "Created with GameMaker Studio 2";
        /// <summary>
        /// The ${...} tokens are kept as literal text here. The model never expands them.
        /// </summary>
        private string m_option_windows_executable_name = "${projectName}.exe";
        /// <summary>
        /// The default is whatever BuildVersion's parameterless constructor produces. This file
        /// never sets the parts of that version itself.
        /// </summary>
        private BuildVersion m_option_windows_version = new BuildVersion();
        /// <summary>
        /// Default for the company text. Finalise does not restore it, so a null or empty value
        /// written later stays as written.
        /// </summary>
        private string m_option_windows_company_info = "Sample Studio Co";
        /// <summary>
        /// Starts with the same text as the display name, but the two are separate fields, so
        /// changing one leaves the other as it is.
        /// </summary>
        private string m_option_windows_product_info = "Created with GameMaker Studio 2";
        private string m_option_windows_copyright_info = "";
        /// <summary>
        /// Like the other descriptive texts, this one is not touched by Finalise or
        /// FixDeprecatedValues.
        /// </summary>
        private string m_option_windows_description_info = "A GameMaker Studio 2 Game";
        /// <summary>
        /// The cursor flag starts true, as do allow_fullscreen_switching and
        /// steam_use_alternative_launcher. Every other bool setting here starts false.
        /// </summary>
        private bool m_option_windows_display_cursor = true;
        /// <summary>
        /// The icon path is one of four paths that Finalise refills when blank and
        /// FixDeprecatedValues resets when FileExists reports FileNotFound. The same literal is
        /// written out again in both methods.
        /// </summary>
        private string m_option_windows_icon = "${base_options_dir}\\windows\\icons\\icon.ico";
        private int m_option_windows_save_location = 0;
        /// <summary>
        /// The splash path is kept even while use_splash is false, because no code in this class
        /// links the two settings.
        /// </summary>
        private string m_option_windows_splash_screen = "${base_options_dir}\\windows\\splash\\splash.png";
        /// <summary>
        /// Stored independently of the splash path. Turning it on does not check that the path is
        /// set or that the file exists.
        /// </summary>
        private bool m_option_windows_use_splash = false;
        /// <summary>
        /// start_fullscreen and allow_fullscreen_switching are separate flags, and no code here
        /// keeps them consistent with each other.
        /// </summary>
        private bool m_option_windows_start_fullscreen = false;
        private bool m_option_windows_allow_fullscreen_switching = true;
        private bool m_option_windows_interpolate_pixels = false;
        /// <summary>
        /// Like the other bool settings, vsync has no effect inside this class beyond being stored,
        /// copied and passed to Throw_OnChange.
        /// </summary>
        private bool m_option_windows_vsync = false;
        private bool m_option_windows_resize_window = false;
        private bool m_option_windows_borderless = false;
        private int m_option_windows_scale = 0;
        private bool m_option_windows_copy_exe_to_dest = false;
        /// <summary>
        /// Sleep margin defaults to 10. Scale and save location default to 0.
        /// </summary>
        private int m_option_windows_sleep_margin = 10;
        /// <summary>
        /// The texture page size starts as the text "2048x2048". Copy compares it as a string, so
        /// "2048X2048" would count as a different value and be copied.
        /// </summary>
        private string m_option_windows_texture_page = "2048x2048";
        /// <summary>
        /// The finished-image path is checked by Finalise and FixDeprecatedValues together with the
        /// header image path below.
        /// </summary>
        private string m_option_windows_installer_finished = "${base_options_dir}\\windows\\installer\\finished.bmp";
        /// <summary>
        /// The header image path is refilled and reset under the same rules as the finished image
        /// path above.
        /// </summary>
        private string m_option_windows_installer_header = "${base_options_dir}\\windows\\installer\\header.bmp";
        /// <summary>
        /// Unlike the icon, splash and installer image paths, the license path is neither refilled
        /// by Finalise nor reset by FixDeprecatedValues. It keeps whatever was last set.
        /// </summary>
        private string m_option_windows_license = "${base_options_dir}\\windows\\installer\\license.txt";
        /// <summary>
        /// The script path is handled like the license path: this initialiser is the only place it
        /// gets a default.
        /// </summary>
        private string m_option_windows_nsis_file = "${base_options_dir}\\windows\\installer\\nsis_script.nsi";
        /// <summary>
        /// Starts false. The alternative-launcher flag below starts true, and the two are stored
        /// independently, so that flag keeps its value even while this one is false.
        /// </summary>
        private bool m_option_windows_enable_steam = false;
        private bool m_option_windows_steam_use_alternative_launcher = true;
        private bool m_option_windows_disable_sandbox = false;
        #endregion ======== FIELDS =========

        #region ======== CONSTRUCTORS &DESTRUCTORS =========
        /// <summary>
        /// Parameterless constructor used by serialization and plain construction. It sets the
        /// model name and the current version tag.
        /// </summary>
        public GMWindowsOptions_Model()
        {
            // The base constructor has already returned when this runs, so this assignment
            // replaces any model name it set. The field initialisers above ran even earlier,
            // before the base constructor was entered.
            m_modelName = "GMWindowsOptions";
            // Both assignments happen after the base constructor has finished, so nothing in the
            // base constructor can overwrite them.
            m_mvcversion = LatestMVCVersion;
        }
		
		/// <summary>
		/// Constructor for a model registered with a ModelManager under the given id.
		/// </summary>
		public GMWindowsOptions_Model(Guid _id, ModelManager _pModelManager)
            : base(_id, _pModelManager)
        {
			// Makes the same two assignments as the parameterless constructor, after base(_id,
			// _pModelManager) has returned.
			m_modelName = "GMWindowsOptions";
            m_mvcversion = LatestMVCVersion;
        }

        /// <summary>
        /// Clone constructor. Field copying is left to the base constructor. Only the model name is
        /// set here, so m_mvcversion is not assigned in this body.
        /// </summary>
        public GMWindowsOptions_Model(Guid _id, ModelManager _pModelManager, GMWindowsOptions_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            // Overwrites any name the base constructor may have taken from _cloneModel, so a clone
            // of this type reports this model name whatever the source held.
            m_modelName = "GMWindowsOptions";
        }
        #endregion ======== CONSTRUCTORS & DESTRUCTORS =========

        #region ======== OVERRIDES =========
        /// <summary>
        /// Copies every Windows setting from _copyModel straight into the backing fields. This
        /// skips the property setters, so the locked and deleted checks and SetConfigProperty are
        /// bypassed. A notification is raised only for a field whose value actually differs, and
        /// only when _sendEvents is true. If _copyModel is not a GMWindowsOptions_Model, only the
        /// base part is copied.
        /// </summary>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            // The base class copies first, so its notifications come before the Windows-specific
            // ones.
            base.Copy(_copyModel, _sendEvents);
            // The as-cast gives null for a null source or a source of another model type. In those
            // cases the Windows fields stay untouched, although base.Copy above has already run.
            GMWindowsOptions_Model pModel = _copyModel as GMWindowsOptions_Model;
            if (pModel != null)
            {
                // Each field follows the same pattern: compare, assign, then notify. A new setting
                // needs a block here, in OverwriteWithModel, and a property.
                if (m_option_windows_display_name != pModel.m_option_windows_display_name)
                {
                    // Worked example: with this display name at its default and the source holding
                    // "My Game", the != test is true. The field takes "My Game" and, if
                    // _sendEvents is true, Throw_OnChange receives the property name. Copying
                    // again finds the strings equal and does nothing.
                    m_option_windows_display_name = pModel.m_option_windows_display_name;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_display_name");
                }
                // String != compares contents with an ordinal, case-sensitive test, so
                // "${projectName}.exe" and "${ProjectName}.exe" count as different and trigger a
                // copy.
                if (m_option_windows_executable_name != pModel.m_option_windows_executable_name)
                {
                    m_option_windows_executable_name = pModel.m_option_windows_executable_name;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_executable_name");
                }
                // BuildVersion is compared and assigned with its own operators. After the
                // assignment this model holds whatever instance the source holds.
                if (m_option_windows_version != pModel.m_option_windows_version)
                {
                    m_option_windows_version = pModel.m_option_windows_version;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_version");
                }
                if (m_option_windows_company_info != pModel.m_option_windows_company_info)
                {
                    m_option_windows_company_info = pModel.m_option_windows_company_info;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_company_info");
                }
                if (m_option_windows_product_info != pModel.m_option_windows_product_info)
                {
                    m_option_windows_product_info = pModel.m_option_windows_product_info;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_product_info");
                }
                // Under != a null string and an empty string are not equal, so replacing "" with
                // null, or the reverse, still counts as a change and is notified.
                if (m_option_windows_copyright_info != pModel.m_option_windows_copyright_info)
                {
                    m_option_windows_copyright_info = pModel.m_option_windows_copyright_info;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_copyright_info");
                }
                if (m_option_windows_description_info != pModel.m_option_windows_description_info)
                {
                    m_option_windows_description_info = pModel.m_option_windows_description_info;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_description_info");
                }
                // Bool and int settings use built-in value comparison, so a block assigns and
                // notifies only when the value really changes.
                if (m_option_windows_display_cursor != pModel.m_option_windows_display_cursor)
                {
                    m_option_windows_display_cursor = pModel.m_option_windows_display_cursor;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_display_cursor");
                }
                if (m_option_windows_icon != pModel.m_option_windows_icon)
                {
                    m_option_windows_icon = pModel.m_option_windows_icon;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_icon");
                }
                // Example: with this save location 0 and a source of 2, the field is assigned 2
                // and Throw_OnChange is called once. The value is not range-checked on the way in.
                if (m_option_windows_save_location != pModel.m_option_windows_save_location)
                {
                    m_option_windows_save_location = pModel.m_option_windows_save_location;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_save_location");
                }
                if (m_option_windows_splash_screen != pModel.m_option_windows_splash_screen)
                {
                    m_option_windows_splash_screen = pModel.m_option_windows_splash_screen;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_splash_screen");
                }
                // The splash flag is copied separately from the splash path. A source with the
                // flag changed but the same path causes only this one change.
                if (m_option_windows_use_splash != pModel.m_option_windows_use_splash)
                {
                    m_option_windows_use_splash = pModel.m_option_windows_use_splash;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_use_splash");
                }
                if (m_option_windows_start_fullscreen != pModel.m_option_windows_start_fullscreen)
                {
                    m_option_windows_start_fullscreen = pModel.m_option_windows_start_fullscreen;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_start_fullscreen");
                }
                // Each flag is compared on its own, so the fullscreen-switching flag is copied
                // even when start_fullscreen is unchanged.
                if (m_option_windows_allow_fullscreen_switching != pModel.m_option_windows_allow_fullscreen_switching)
                {
                    m_option_windows_allow_fullscreen_switching = pModel.m_option_windows_allow_fullscreen_switching;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_allow_fullscreen_switching");
                }
                if (m_option_windows_interpolate_pixels != pModel.m_option_windows_interpolate_pixels)
                {
                    m_option_windows_interpolate_pixels = pModel.m_option_windows_interpolate_pixels;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_interpolate_pixels");
                }
                if (m_option_windows_vsync != pModel.m_option_windows_vsync)
                {
                    m_option_windows_vsync = pModel.m_option_windows_vsync;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_vsync");
                }
                if (m_option_windows_resize_window != pModel.m_option_windows_resize_window)
                {
                    m_option_windows_resize_window = pModel.m_option_windows_resize_window;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_resize_window");
                }
                if (m_option_windows_borderless != pModel.m_option_windows_borderless)
                {
                    m_option_windows_borderless = pModel.m_option_windows_borderless;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_borderless");
                }
                if (m_option_windows_scale != pModel.m_option_windows_scale)
                {
                    m_option_windows_scale = pModel.m_option_windows_scale;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_scale");
                }
                if (m_option_windows_copy_exe_to_dest != pModel.m_option_windows_copy_exe_to_dest)
                {
                    m_option_windows_copy_exe_to_dest = pModel.m_option_windows_copy_exe_to_dest;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_copy_exe_to_dest");
                }
                // Example: with this sleep margin 10 and a source of 16, the field becomes 16.
                // With a source of 10 the block is skipped, so Throw_OnChange is not called even
                // when _sendEvents is true.
                if (m_option_windows_sleep_margin != pModel.m_option_windows_sleep_margin)
                {
                    m_option_windows_sleep_margin = pModel.m_option_windows_sleep_margin;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_sleep_margin");
                }
                if (m_option_windows_texture_page != pModel.m_option_windows_texture_page)
                {
                    m_option_windows_texture_page = pModel.m_option_windows_texture_page;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_texture_page");
                }
                if (m_option_windows_installer_finished != pModel.m_option_windows_installer_finished)
                {
                    m_option_windows_installer_finished = pModel.m_option_windows_installer_finished;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_installer_finished");
                }
                if (m_option_windows_installer_header != pModel.m_option_windows_installer_header)
                {
                    m_option_windows_installer_header = pModel.m_option_windows_installer_header;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_installer_header");
                }
                if (m_option_windows_license != pModel.m_option_windows_license)
                {
                    m_option_windows_license = pModel.m_option_windows_license;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_license");
                }
                if (m_option_windows_nsis_file != pModel.m_option_windows_nsis_file)
                {
                    m_option_windows_nsis_file = pModel.m_option_windows_nsis_file;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_nsis_file");
                }
                if (m_option_windows_enable_steam != pModel.m_option_windows_enable_steam)
                {
                    m_option_windows_enable_steam = pModel.m_option_windows_enable_steam;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_enable_steam");
                }
                if (m_option_windows_steam_use_alternative_launcher != pModel.m_option_windows_steam_use_alternative_launcher)
                {
                    m_option_windows_steam_use_alternative_launcher = pModel.m_option_windows_steam_use_alternative_launcher;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_steam_use_alternative_launcher");
                }
                // This is the last block. Because the blocks run in field order, the Windows
                // changes are notified in declaration order, after those raised by base.Copy.
                if (m_option_windows_disable_sandbox != pModel.m_option_windows_disable_sandbox)
                {
                    m_option_windows_disable_sandbox = pModel.m_option_windows_disable_sandbox;
                    if (_sendEvents)
                        Throw_OnChange("option_windows_disable_sandbox");
                }
            }
        }

        /// <summary>
        /// Works like Copy, but raises no events. Each differing field is instead appended to
        /// _changeList, so the caller can decide when to notify. _changeList must not be null if
        /// any field differs. A source of another type changes only the base part.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            // The base changes are added to the list before the Windows ones, so the list order
            // follows the copy order.
            base.OverwriteWithModel(_copyModel, _changeList);
            // For a null or mismatched source the as-cast yields null. Only the base part of the
            // overwrite runs, and no Windows entries are added to _changeList.
            GMWindowsOptions_Model pModel = _copyModel as GMWindowsOptions_Model;
            if (pModel != null)
            {
                if (m_option_windows_display_name != pModel.m_option_windows_display_name)
                {
                    m_option_windows_display_name = pModel.m_option_windows_display_name;
                    // The name string matches the one the property setter passes to
                    // Throw_OnChange, so entries from here and events from the setter name the
                    // same setting.
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_display_name"));
                }
                if (m_option_windows_executable_name != pModel.m_option_windows_executable_name)
                {
                    m_option_windows_executable_name = pModel.m_option_windows_executable_name;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_executable_name"));
                }
                // BuildVersion is compared with its own != here, as in Copy. When that operator
                // reports the two equal, no entry is added.
                if (m_option_windows_version != pModel.m_option_windows_version)
                {
                    m_option_windows_version = pModel.m_option_windows_version;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_version"));
                }
                if (m_option_windows_company_info != pModel.m_option_windows_company_info)
                {
                    m_option_windows_company_info = pModel.m_option_windows_company_info;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_company_info"));
                }
                if (m_option_windows_product_info != pModel.m_option_windows_product_info)
                {
                    m_option_windows_product_info = pModel.m_option_windows_product_info;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_product_info"));
                }
                if (m_option_windows_copyright_info != pModel.m_option_windows_copyright_info)
                {
                    m_option_windows_copyright_info = pModel.m_option_windows_copyright_info;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_copyright_info"));
                }
                if (m_option_windows_description_info != pModel.m_option_windows_description_info)
                {
                    m_option_windows_description_info = pModel.m_option_windows_description_info;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_description_info"));
                }
                if (m_option_windows_display_cursor != pModel.m_option_windows_display_cursor)
                {
                    m_option_windows_display_cursor = pModel.m_option_windows_display_cursor;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_display_cursor"));
                }
                if (m_option_windows_icon != pModel.m_option_windows_icon)
                {
                    m_option_windows_icon = pModel.m_option_windows_icon;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_icon"));
                }
                if (m_option_windows_save_location != pModel.m_option_windows_save_location)
                {
                    m_option_windows_save_location = pModel.m_option_windows_save_location;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_save_location"));
                }
                if (m_option_windows_splash_screen != pModel.m_option_windows_splash_screen)
                {
                    m_option_windows_splash_screen = pModel.m_option_windows_splash_screen;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_splash_screen"));
                }
                if (m_option_windows_use_splash != pModel.m_option_windows_use_splash)
                {
                    m_option_windows_use_splash = pModel.m_option_windows_use_splash;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_use_splash"));
                }
                if (m_option_windows_start_fullscreen != pModel.m_option_windows_start_fullscreen)
                {
                    m_option_windows_start_fullscreen = pModel.m_option_windows_start_fullscreen;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_start_fullscreen"));
                }
                if (m_option_windows_allow_fullscreen_switching != pModel.m_option_windows_allow_fullscreen_switching)
                {
                    m_option_windows_allow_fullscreen_switching = pModel.m_option_windows_allow_fullscreen_switching;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_allow_fullscreen_switching"));
                }
                // Bool comparisons here use plain value equality, so an unchanged flag adds no
                // entry.
                if (m_option_windows_interpolate_pixels != pModel.m_option_windows_interpolate_pixels)
                {
                    m_option_windows_interpolate_pixels = pModel.m_option_windows_interpolate_pixels;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_interpolate_pixels"));
                }
                // Example: a source that differs only in vsync and scale appends two entries,
                // vsync first and scale second, because the blocks run in declaration order.
                if (m_option_windows_vsync != pModel.m_option_windows_vsync)
                {
                    m_option_windows_vsync = pModel.m_option_windows_vsync;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_vsync"));
                }
                if (m_option_windows_resize_window != pModel.m_option_windows_resize_window)
                {
                    m_option_windows_resize_window = pModel.m_option_windows_resize_window;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_resize_window"));
                }
                if (m_option_windows_borderless != pModel.m_option_windows_borderless)
                {
                    m_option_windows_borderless = pModel.m_option_windows_borderless;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_borderless"));
                }
                if (m_option_windows_scale != pModel.m_option_windows_scale)
                {
                    m_option_windows_scale = pModel.m_option_windows_scale;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_scale"));
                }
                if (m_option_windows_copy_exe_to_dest != pModel.m_option_windows_copy_exe_to_dest)
                {
                    m_option_windows_copy_exe_to_dest = pModel.m_option_windows_copy_exe_to_dest;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_copy_exe_to_dest"));
                }
                if (m_option_windows_sleep_margin != pModel.m_option_windows_sleep_margin)
                {
                    m_option_windows_sleep_margin = pModel.m_option_windows_sleep_margin;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_sleep_margin"));
                }
                if (m_option_windows_texture_page != pModel.m_option_windows_texture_page)
                {
                    m_option_windows_texture_page = pModel.m_option_windows_texture_page;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_texture_page"));
                }
                if (m_option_windows_installer_finished != pModel.m_option_windows_installer_finished)
                {
                    m_option_windows_installer_finished = pModel.m_option_windows_installer_finished;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_installer_finished"));
                }
                if (m_option_windows_installer_header != pModel.m_option_windows_installer_header)
                {
                    m_option_windows_installer_header = pModel.m_option_windows_installer_header;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_installer_header"));
                }
                if (m_option_windows_license != pModel.m_option_windows_license)
                {
                    m_option_windows_license = pModel.m_option_windows_license;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_license"));
                }
                if (m_option_windows_nsis_file != pModel.m_option_windows_nsis_file)
                {
                    m_option_windows_nsis_file = pModel.m_option_windows_nsis_file;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_nsis_file"));
                }
                if (m_option_windows_enable_steam != pModel.m_option_windows_enable_steam)
                {
                    m_option_windows_enable_steam = pModel.m_option_windows_enable_steam;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_enable_steam"));
                }
                if (m_option_windows_steam_use_alternative_launcher != pModel.m_option_windows_steam_use_alternative_launcher)
                {
                    m_option_windows_steam_use_alternative_launcher = pModel.m_option_windows_steam_use_alternative_launcher;
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_steam_use_alternative_launcher"));
                }
                if (m_option_windows_disable_sandbox != pModel.m_option_windows_disable_sandbox)
                {
                    m_option_windows_disable_sandbox = pModel.m_option_windows_disable_sandbox;
                    // Nothing is raised here. The list is the only record of what changed, so a
                    // caller that discards it loses that information for these fields.
                    _changeList.Add(new ModelPropertyChange(this, "option_windows_disable_sandbox"));
                }
            }
        }

        /// <summary>
        /// This model owns no sub-models beyond those the base reports.
        /// </summary>
        public override List<MVC.ModelBase> AllSubMVCModels() 
        {
            // Returns the base list unchanged; no sub-model is added by this class.
            return base.AllSubMVCModels();
        }

        /// <summary>
        /// Creates the controller on demand. It is called from the controller property the first
        /// time that property is read.
        /// </summary>
        protected override void CreateController()
        {
            // CreateAccess receives the controller type. Its result is stored untyped in
            // m_controller and narrowed later by the controller property.
            m_controller = CreateAccess(typeof(GMWindowsOptions_Controller));
        }

        /// <summary>
        /// Creates the view on demand. It is called from the view property the first time that
        /// property is read.
        /// </summary>
        protected override void CreateView()
        {
            // Mirrors CreateController for the view. The view property narrows m_view with an
            // as-cast.
            m_view = CreateAccess(typeof(GMWindowsOptions_View));
        }

        /// <summary>
        /// These three overrides only forward to the base. None of them clears or releases any
        /// field declared in this class.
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
        /// <summary>
        /// Forwards the config name unchanged. Only the base's collections take part, since this
        /// class declares no collection fields.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {
            base.PushConfig_Collections(_configName);
        }

        /// <summary>
        /// Forwards to the base only, like PushConfig_Collections above, which also adds nothing.
        /// </summary>
        internal override void PopConfig_Collections()
        {
            base.PopConfig_Collections();
        }

        /// <summary>
        /// Left empty: this model has no collection-valued settings to replay across configs.
        /// </summary>
        protected override void MVCConfigsFunction(MethodBase _method, object[] _params) 
        {
        }

        /// <summary>
        /// Left empty: there are no sub-models whose config deltas need adding.
        /// </summary>
        protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas) 
        {
        }
        #endregion ======== OVERRIDES =========

        #region ======== PROPERTIES =========
        /// <summary>
        /// property option_windows_display_name (string)
        /// </summary> 
        [DataMember]
        public string option_windows_display_name
        {
            // Writes are ignored while the model is locked or deleted. They are also ignored when
            // the value equals the current one, so assigning the same value raises no
            // notification.
            set
            {
                // The comparison reads through the getter, so it sees the value for the active
                // config, not only the raw field.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_display_name))
                {
                    // The value is stored before the notification is raised, so listeners that
                    // read the property get the new value.
                    SetConfigProperty<string>("option_windows_display_name", value, ref m_option_windows_display_name);
                    Throw_OnChange("option_windows_display_name");
                }
            }
            get
            {
                // Reads go through the config layer, with the backing field supplied. The cast
                // assumes that layer returns a string for this key.
                return (string)GetConfigProperty("option_windows_display_name", m_option_windows_display_name);
            }
        }
        /// <summary>
        /// property option_windows_executable_name (string)
        /// </summary> 
        [DataMember]
        public string option_windows_executable_name
        {
            set
            {
                // Null passes this guard like any other string. Finalise later replaces a null
                // executable name with the tokenised default.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_executable_name))
                {
                    SetConfigProperty<string>("option_windows_executable_name", value, ref m_option_windows_executable_name);
                    Throw_OnChange("option_windows_executable_name");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_executable_name", m_option_windows_executable_name);
            }
        }
        /// <summary>
        /// property option_windows_version (BuildVersion)
        /// </summary> 
        [DataMember]
        public BuildVersion option_windows_version
        {
            set
            {
                // The BuildVersion goes through ComparePropertyValue like the scalar settings.
                // Whether two versions count as equal here depends on that method, not on the !=
                // that Copy uses.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_version))
                {
                    // The field is passed by ref, so SetConfigProperty can assign
                    // m_option_windows_version itself. The setter never assigns the field
                    // directly.
                    SetConfigProperty<BuildVersion>("option_windows_version", value, ref m_option_windows_version);
                    Throw_OnChange("option_windows_version");
                }
            }
            get
            {
                // The cast throws InvalidCastException if GetConfigProperty returns an object of
                // another type.
                return (BuildVersion)GetConfigProperty("option_windows_version", m_option_windows_version);
            }
        }
        /// <summary>
        /// property option_windows_company_info (string)
        /// </summary> 
        [DataMember]
        public string option_windows_company_info
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_company_info))
                {
                    SetConfigProperty<string>("option_windows_company_info", value, ref m_option_windows_company_info);
                    Throw_OnChange("option_windows_company_info");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_company_info", m_option_windows_company_info);
            }
        }
        /// <summary>
        /// property option_windows_product_info (string)
        /// </summary> 
        [DataMember]
        public string option_windows_product_info
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_product_info))
                {
                    SetConfigProperty<string>("option_windows_product_info", value, ref m_option_windows_product_info);
                    Throw_OnChange("option_windows_product_info");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_product_info", m_option_windows_product_info);
            }
        }
        /// <summary>
        /// property option_windows_copyright_info (string)
        /// </summary> 
        [DataMember]
        public string option_windows_copyright_info
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_copyright_info))
                {
                    SetConfigProperty<string>("option_windows_copyright_info", value, ref m_option_windows_copyright_info);
                    Throw_OnChange("option_windows_copyright_info");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_copyright_info", m_option_windows_copyright_info);
            }
        }
        /// <summary>
        /// property option_windows_description_info (string)
        /// </summary> 
        [DataMember]
        public string option_windows_description_info
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_description_info))
                {
                    SetConfigProperty<string>("option_windows_description_info", value, ref m_option_windows_description_info);
                    Throw_OnChange("option_windows_description_info");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_description_info", m_option_windows_description_info);
            }
        }
        /// <summary>
        /// property option_windows_display_cursor (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_display_cursor
        {
            set
            {
                // The guard reads the current value through the getter, which unboxes
                // GetConfigProperty's result. A wrongly typed stored value therefore fails on
                // write as well as on read.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_display_cursor))
                {
                    SetConfigProperty<bool>("option_windows_display_cursor", value, ref m_option_windows_display_cursor);
                    Throw_OnChange("option_windows_display_cursor");
                }
            }
            get
            {
                // The unboxing cast needs a bool back from GetConfigProperty. Any other type
                // throws InvalidCastException.
                return (bool)GetConfigProperty("option_windows_display_cursor", m_option_windows_display_cursor);
            }
        }
        /// <summary>
        /// property option_windows_icon (string)
        /// </summary> 
        [DataMember]
        public string option_windows_icon
        {
            set
            {
                // Any text is accepted here, including an empty string or the path of a missing
                // file. Cleaning up such values is left to Finalise and FixDeprecatedValues, which
                // write back through this same setter.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_icon))
                {
                    SetConfigProperty<string>("option_windows_icon", value, ref m_option_windows_icon);
                    Throw_OnChange("option_windows_icon");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_icon", m_option_windows_icon);
            }
        }
        /// <summary>
        /// property option_windows_save_location (int)
        /// </summary> 
        [DataMember]
        public int option_windows_save_location
        {
            set
            {
                // Negative values are accepted too. The guard checks only locking, deletion and
                // equality.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_save_location))
                {
                    SetConfigProperty<int>("option_windows_save_location", value, ref m_option_windows_save_location);
                    Throw_OnChange("option_windows_save_location");
                }
            }
            get
            {
                // Stored as a plain int. This model neither checks nor limits its range.
                return (int)GetConfigProperty("option_windows_save_location", m_option_windows_save_location);
            }
        }
        /// <summary>
        /// property option_windows_splash_screen (string)
        /// </summary> 
        [DataMember]
        public string option_windows_splash_screen
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_splash_screen))
                {
                    SetConfigProperty<string>("option_windows_splash_screen", value, ref m_option_windows_splash_screen);
                    Throw_OnChange("option_windows_splash_screen");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_splash_screen", m_option_windows_splash_screen);
            }
        }
        /// <summary>
        /// property option_windows_use_splash (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_use_splash
        {
            set
            {
                // Writing this flag does not touch option_windows_splash_screen. The two settings
                // change and notify separately.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_use_splash))
                {
                    SetConfigProperty<bool>("option_windows_use_splash", value, ref m_option_windows_use_splash);
                    Throw_OnChange("option_windows_use_splash");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_use_splash", m_option_windows_use_splash);
            }
        }
        /// <summary>
        /// property option_windows_start_fullscreen (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_start_fullscreen
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_start_fullscreen))
                {
                    SetConfigProperty<bool>("option_windows_start_fullscreen", value, ref m_option_windows_start_fullscreen);
                    Throw_OnChange("option_windows_start_fullscreen");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_start_fullscreen", m_option_windows_start_fullscreen);
            }
        }
        /// <summary>
        /// property option_windows_allow_fullscreen_switching (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_allow_fullscreen_switching
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_allow_fullscreen_switching))
                {
                    SetConfigProperty<bool>("option_windows_allow_fullscreen_switching", value, ref m_option_windows_allow_fullscreen_switching);
                    Throw_OnChange("option_windows_allow_fullscreen_switching");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_allow_fullscreen_switching", m_option_windows_allow_fullscreen_switching);
            }
        }
        /// <summary>
        /// property option_windows_interpolate_pixels (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_interpolate_pixels
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_interpolate_pixels))
                {
                    SetConfigProperty<bool>("option_windows_interpolate_pixels", value, ref m_option_windows_interpolate_pixels);
                    Throw_OnChange("option_windows_interpolate_pixels");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_interpolate_pixels", m_option_windows_interpolate_pixels);
            }
        }
        /// <summary>
        /// property option_windows_vsync (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_vsync
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_vsync))
                {
                    SetConfigProperty<bool>("option_windows_vsync", value, ref m_option_windows_vsync);
                    Throw_OnChange("option_windows_vsync");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_vsync", m_option_windows_vsync);
            }
        }
        /// <summary>
        /// property option_windows_resize_window (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_resize_window
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_resize_window))
                {
                    SetConfigProperty<bool>("option_windows_resize_window", value, ref m_option_windows_resize_window);
                    Throw_OnChange("option_windows_resize_window");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_resize_window", m_option_windows_resize_window);
            }
        }
        /// <summary>
        /// property option_windows_borderless (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_borderless
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_borderless))
                {
                    SetConfigProperty<bool>("option_windows_borderless", value, ref m_option_windows_borderless);
                    Throw_OnChange("option_windows_borderless");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_borderless", m_option_windows_borderless);
            }
        }
        /// <summary>
        /// property option_windows_scale (int)
        /// </summary> 
        [DataMember]
        public int option_windows_scale
        {
            set
            {
                // Example: setting 3 when the current value is 0 stores 3 and calls Throw_OnChange
                // once. Setting 3 again is stopped at the guard, provided ComparePropertyValue
                // reports 3 and 3 as equal.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_scale))
                {
                    SetConfigProperty<int>("option_windows_scale", value, ref m_option_windows_scale);
                    Throw_OnChange("option_windows_scale");
                }
            }
            get
            {
                // Stored as a plain int. This model neither checks nor limits its range.
                return (int)GetConfigProperty("option_windows_scale", m_option_windows_scale);
            }
        }
        /// <summary>
        /// property option_windows_copy_exe_to_dest (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_copy_exe_to_dest
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_copy_exe_to_dest))
                {
                    SetConfigProperty<bool>("option_windows_copy_exe_to_dest", value, ref m_option_windows_copy_exe_to_dest);
                    Throw_OnChange("option_windows_copy_exe_to_dest");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_copy_exe_to_dest", m_option_windows_copy_exe_to_dest);
            }
        }
        /// <summary>
        /// property option_windows_sleep_margin (int)
        /// </summary> 
        [DataMember]
        public int option_windows_sleep_margin
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_sleep_margin))
                {
                    SetConfigProperty<int>("option_windows_sleep_margin", value, ref m_option_windows_sleep_margin);
                    Throw_OnChange("option_windows_sleep_margin");
                }
            }
            get
            {
                // Stored as a plain int. This model neither checks nor limits its range. The
                // default is 10.
                return (int)GetConfigProperty("option_windows_sleep_margin", m_option_windows_sleep_margin);
            }
        }
        /// <summary>
        /// property option_windows_texture_page (string)
        /// </summary> 
        [DataMember]
        public string option_windows_texture_page
        {
            set
            {
                // Any string passes, including one not shaped like "2048x2048". This model does no
                // format check on write either.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_texture_page))
                {
                    SetConfigProperty<string>("option_windows_texture_page", value, ref m_option_windows_texture_page);
                    Throw_OnChange("option_windows_texture_page");
                }
            }
            get
            {
                // Kept as text such as "2048x2048". This model does not parse it.
                return (string)GetConfigProperty("option_windows_texture_page", m_option_windows_texture_page);
            }
        }
        /// <summary>
        /// property option_windows_installer_finished (string)
        /// </summary> 
        [DataMember]
        public string option_windows_installer_finished
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_installer_finished))
                {
                    SetConfigProperty<string>("option_windows_installer_finished", value, ref m_option_windows_installer_finished);
                    Throw_OnChange("option_windows_installer_finished");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_installer_finished", m_option_windows_installer_finished);
            }
        }
        /// <summary>
        /// property option_windows_installer_header (string)
        /// </summary> 
        [DataMember]
        public string option_windows_installer_header
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_installer_header))
                {
                    SetConfigProperty<string>("option_windows_installer_header", value, ref m_option_windows_installer_header);
                    Throw_OnChange("option_windows_installer_header");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_installer_header", m_option_windows_installer_header);
            }
        }
        /// <summary>
        /// property option_windows_license (string)
        /// </summary> 
        [DataMember]
        public string option_windows_license
        {
            set
            {
                // Nothing else in the class cleans up this path, so whatever is written here,
                // empty included, is what the model keeps.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_license))
                {
                    SetConfigProperty<string>("option_windows_license", value, ref m_option_windows_license);
                    Throw_OnChange("option_windows_license");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_license", m_option_windows_license);
            }
        }
        /// <summary>
        /// property option_windows_nsis_file (string)
        /// </summary> 
        [DataMember]
        public string option_windows_nsis_file
        {
            set
            {
                // As with the license path, neither Finalise nor FixDeprecatedValues restores a
                // default here.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_nsis_file))
                {
                    SetConfigProperty<string>("option_windows_nsis_file", value, ref m_option_windows_nsis_file);
                    Throw_OnChange("option_windows_nsis_file");
                }
            }
            get
            {
                return (string)GetConfigProperty("option_windows_nsis_file", m_option_windows_nsis_file);
            }
        }
        /// <summary>
        /// property option_windows_enable_steam (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_enable_steam
        {
            set
            {
                // Turning this off leaves option_windows_steam_use_alternative_launcher as it was;
                // no setter in this class changes another setting.
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_enable_steam))
                {
                    SetConfigProperty<bool>("option_windows_enable_steam", value, ref m_option_windows_enable_steam);
                    Throw_OnChange("option_windows_enable_steam");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_enable_steam", m_option_windows_enable_steam);
            }
        }
        /// <summary>
        /// property option_windows_steam_use_alternative_launcher (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_steam_use_alternative_launcher
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_steam_use_alternative_launcher))
                {
                    SetConfigProperty<bool>("option_windows_steam_use_alternative_launcher", value, ref m_option_windows_steam_use_alternative_launcher);
                    Throw_OnChange("option_windows_steam_use_alternative_launcher");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_steam_use_alternative_launcher", m_option_windows_steam_use_alternative_launcher);
            }
        }
        /// <summary>
        /// property option_windows_disable_sandbox (bool)
        /// </summary> 
        [DataMember]
        public bool option_windows_disable_sandbox
        {
            set
            {
                if (!m_locked && !m_deleted && !ComparePropertyValue(value, this.option_windows_disable_sandbox))
                {
                    SetConfigProperty<bool>("option_windows_disable_sandbox", value, ref m_option_windows_disable_sandbox);
                    Throw_OnChange("option_windows_disable_sandbox");
                }
            }
            get
            {
                return (bool)GetConfigProperty("option_windows_disable_sandbox", m_option_windows_disable_sandbox);
            }
        }
        #endregion ======== PROPERTIES =========

        #region ======== SUB ELEMENT PROPERTIES ========
        /// <summary>
        /// Creates the controller on the first read. After that it returns the cached instance.
        /// </summary>
        public GMWindowsOptions_Controller controller
        {
            get
            {
                // CreateController assigns m_controller. If CreateAccess leaves it null, each
                // later read calls CreateController again.
                if (m_controller == null)
                    CreateController();
                // The as-cast returns null if m_controller holds some other type.
                return m_controller as GMWindowsOptions_Controller;
            }
        }
        
        /// <summary>
        /// Creates the view on the first read. After that it returns the cached instance.
        /// </summary>
        public GMWindowsOptions_View view
        {
            get
            {
                // Follows the same lazy pattern as controller: CreateView fills m_view only while
                // it is still null.
                if (m_view == null)
                    CreateView();
                // Returns null rather than throwing if m_view holds some other type.
                return m_view as GMWindowsOptions_View;
            }
        }
        #endregion ======== SUB ELEMENT PROPERTIES ========

        #region ======== PARENT ELEMENT PROPERTIES ========
        /// <summary>
        /// Reports the base options type as the parent type, although this model is itself the
        /// parent.
        /// </summary>
        public Type parentType
        {
            get
            {
                return typeof(GMOptionsBase_Model);
            }
        }

        /// <summary>
        /// The type that parentType reports is the static type this property returns.
        /// </summary>
        public GMOptionsBase_Model parent
        {
            get
            {
                // Returns this model, viewed as its GMOptionsBase_Model base.
                return this;
            }
        }
        #endregion ======== PARENT ELEMENT PROPERTIES ========

        #region ======== METHODS ========
        /// <summary>
        /// Fills in blank settings with the built-in defaults, then lets the base finish. Values
        /// are assigned through the setters, so a locked or deleted model keeps its blanks and no
        /// notification is raised.
        /// </summary>
        public override void Finalise()
        {
            // Only null is replaced here. An empty or whitespace executable name is kept as it is,
            // unlike the path settings below.
            if (option_windows_executable_name == null)
                option_windows_executable_name = "${projectName}.exe";
            
            // Null, empty and whitespace-only paths all get the default.
            if (string.IsNullOrWhiteSpace(option_windows_icon))
                option_windows_icon = "${base_options_dir}\\windows\\icons\\icon.ico";
            
            // Worked example: a splash path of "" or "  " is replaced by the default splash path,
            // but a path to a file that does not exist is kept. Only FixDeprecatedValues looks at
            // whether the file exists.
            if (string.IsNullOrWhiteSpace(option_windows_splash_screen))
                option_windows_splash_screen = "${base_options_dir}\\windows\\splash\\splash.png";
                        
            // The installer image paths are filled one after the other. Each write goes through
            // its own setter, so each one calls Throw_OnChange separately when it takes effect.
            if (string.IsNullOrWhiteSpace(option_windows_installer_finished))
                option_windows_installer_finished = "${base_options_dir}\\windows\\installer\\finished.bmp";
            
            // The license and script paths have no matching check here, so a blank value in either
            // survives Finalise.
            if (string.IsNullOrWhiteSpace(option_windows_installer_header))
                option_windows_installer_header = "${base_options_dir}\\windows\\installer\\header.bmp";
            
            // The base runs last, after this model's blanks are filled.
            base.Finalise();
        }

        /// <summary>
        /// Resets a path to its default when the file system reports that the file does not exist.
        /// Any other result from FileExists, including other error codes, leaves the path
        /// unchanged. Only these four paths are checked.
        /// </summary>
        public override void FixDeprecatedValues()
        {
            // wait() blocks until the existence check completes, so this method is synchronous and
            // makes one file-system call per path. Paths still holding ${...} tokens are passed as
            // literal text.
            if (FileSystem.FileExists(option_windows_icon).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
                option_windows_icon = "${base_options_dir}\\windows\\icons\\icon.ico";
            
            // Each check stands on its own. A missing icon does not stop the splash path from
            // being checked, and resetting one path does not affect the others.
            if (FileSystem.FileExists(option_windows_splash_screen).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
                option_windows_splash_screen = "${base_options_dir}\\windows\\splash\\splash.png";
            
            // Example: a finished-image path pointing to a deleted file yields FileNotFound, so
            // the path is set back to the default token path through the setter. A path that
            // exists, or any other FileError, keeps its value.
            if (FileSystem.FileExists(option_windows_installer_finished).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
                option_windows_installer_finished = "${base_options_dir}\\windows\\installer\\finished.bmp";
            
            // The default path written here is not checked again in this call. If it does not
            // resolve, the next call finds FileNotFound once more and writes the same default,
            // which the setter's equality guard is there to skip.
            if (FileSystem.FileExists(option_windows_installer_header).wait() == global::Core.CoreOS.FileAPI.FileError.FileNotFound)
                option_windows_installer_header = "${base_options_dir}\\windows\\installer\\header.bmp";

            // The base fix-ups run after the paths here have been reset.
            base.FixDeprecatedValues();
        }
        /// <summary>
        /// Hides the base Clone so callers get the derived type. The cast throws if the base
        /// returns some other model type.
        /// </summary>
        public new GMWindowsOptions_Model Clone()
        {
            // The new modifier hides the base Clone only for calls made through this type. A call
            // through a base-typed reference still runs base.Clone and gets the base return type.
            return (GMWindowsOptions_Model)base.Clone();
        }
        #endregion ======== METHODS ========
    }
}
