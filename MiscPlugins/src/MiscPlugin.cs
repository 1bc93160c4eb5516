using System;
using System.Collections.Generic;
using System.Linq;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.MiscPlugins.Build;
using SolbeTec.Plugins.MiscPlugins.DnD;
using SolbeTec.Plugins.MiscPlugins.Extensions;
using SolbeTec.Plugins.MiscPlugins.Debugger;
using SolbeTec.Plugins.MiscPlugins.ErrorParsing;
using SolbeTec.Plugins.MiscPlugins.Inspector;
using SolbeTec.Plugins.MiscPlugins.MarketplacePackage;
using SolbeTec.Plugins.MiscPlugins.OutputWindows;
using SolbeTec.Plugins.MiscPlugins.PluginSelector;
using SolbeTec.Plugins.MiscPlugins.StartScreen;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.MiscPlugins.DebugTools.FontViewer;
using SolbeTec.Plugins.MiscPlugins.Marketplace;
using SolbeTec.Plugins.CorePlugins.Build;


using IDE = SolbeTec.IDE;

namespace SolbeTec.Plugins.MiscPlugins;

public class MiscPlugin : global::CorePlugins.IPlugin
{
    public string Name
    {
        get { return "MiscPlugins"; }
    }
    
    public string FeatureFlag // This is empty on purpose (and will remain so until some better feature flags a proposed)
    {
        get { return ""; }
    }
    
    private const string kAssetFont = "asset_type_icon_font";

    /// <summary>
    /// pluginCommands is rebuilt on every call. Entries that share a trigger such as "ide_loaded"
    /// are all listed in the order they are added here.
    /// </summary>
    public void Initialise(out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands)
    {
        //-------------------------------------------------------------------------//
        Hotkey GetHotkey(string name)
        {
            return KeyboardShortcutManager.GetHotkeyByName(name);
        }

        //-------------------------------------------------------------------------//
        Shortcut CreateShortcut(string hotkeyName, string function, object[] args)
        {
            Hotkey hotkey = GetHotkey(hotkeyName);
            // The lambda captures function and args, so every press re-executes the same command
            // with the same argument array; nothing is looked up again at press time.
            Action action = () => { Command.execute(function, args); };

            return CreateShortcutDirect(hotkey, action);
        }

        //-------------------------------------------------------------------------//
        pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();
    
        // Debug and diagnostic tools, and their shortcuts, are registered only for internal
        // developers.
        if (IDE.CurrentUser.InternalDeveloper)
        {
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_debug_info", "open_debug_info", "Open the debug info", "create", typeof(DebugInfo)));
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("developer_show_keyboard_state", null, "Open the keyboard info", "create", typeof(KeyboardState)));
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_run_memory_info", "run_memory_info", "Run the memory info", "create", typeof(MemoryInfoModule)));
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_history_view", "open_undo_history", "Open the undo action history window", "create", typeof(UndoModule)));

            // register any shortcuts here
            Shortcut debugInfo = CreateShortcut("Open Debug Info", "open_debug_info", System.Array.Empty<object>());
            // CreateShortcut returns null when the named hotkey is not found, so the
            // developer-only flag is set only when a shortcut was actually registered.
            if (debugInfo != null) debugInfo.IsDeveloperOnly = true;
            Shortcut memoryInfo = CreateShortcut("Run Memory Info", "run_memory_info", System.Array.Empty<object>());
            if (memoryInfo != null) memoryInfo.IsDeveloperOnly = true;
        }

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_help_module", "ide_loaded", "Open the help module", "create", typeof(HelpModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_marketplace_package_module", "ide_loaded", "Open marketplace package module", "create", typeof(SolbeTec.Plugins.MiscPlugins.MarketplacePackage.MarketplacePackageModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_tile_set_generation", "ide_loaded", "Start the tile set generation monitor", "create", typeof(TileSetGeneration)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_start_page", "ide_loaded", "Open the start page", "create", typeof(SolbeTec.Plugins.MiscPlugins.StartScreen.StartScreenModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("create_program_flow_dialogs", "ide_loaded", "Create the program flow dialogs module", "create", typeof(ProgramFlowDialogs)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("create_project_layout_manager", "ide_loaded", "Create the project layout management module", "create", typeof(ProjectLayoutModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_icon_cache", "ide_loaded", "Open the icon cache manager thing...", "create", typeof(IconCache)));

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_default_output_view", "open_output_panel", "Open the Output panel", "create", typeof(SolbeTec.Plugins.MiscPlugins.OutputWindows.DefaultOutputWindow)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_sc_output_view", "open_sc_output_panel", "Open the Source Control Output panel", "create", typeof(SolbeTec.Plugins.MiscPlugins.OutputWindows.SourceControlOutputWindow)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_search_output_view", "open_search_output_panel", "Open search results output panel", "create", typeof(SolbeTec.Plugins.MiscPlugins.OutputWindows.SearchOutputWindow)));

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_search_replace", "open_search_replace", "Open the search dialog", "create", typeof(SearchReplaceDialog)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_search_in_script_find", "open_search_in_script_find", "Open the search in script dialog", "create", typeof(SearchInScript)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_search_in_script_replace", "open_search_in_script_replace", "Open the search in script with replace dialog", "create", typeof(SearchInScript)));

        // bind hotkeys for search/replace
        CreateShortcut("Open Search and Replace", "open_search_replace", System.Array.Empty<object>());
        CreateShortcut("Open Search in Script", "open_search_in_script_find", System.Array.Empty<object>());
        CreateShortcut("Open Replace in Script", "open_search_in_script_replace", System.Array.Empty<object>());

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_prefs_tree", "open_preferences_tree", "Open the preferences tree", "create", typeof(PreferencesDialog)));

        // bind hotkeys for preferences
        CreateShortcut("Open Preferences", "open_prefs_tree", System.Array.Empty<object>());

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_options_tree", "open_options_editor", "Open the options tree", "create", typeof(GameOptionsDialog)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yyz_importer", "import_yyz_archive", "Import the specified YYZ archive.", "create", typeof(YYZImporterModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_marketplace", "open_marketplace", "Open the marketplace", "create", typeof(SolbeTec.Plugins.MiscPlugins.Marketplace.MarketplaceModule)));
#if WINDOWS
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_user_account", "user_gmaccount", "Open user account", "create", typeof(MyAccountModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_macro_editor", "open_macro_editor", "Macro Editor", "create", typeof(MacroEditor)));
#endif
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_create_bug_package", "create_bug_package", "Create a bug package", "create", typeof(CreateBugPackageModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_create_bug_report", "create_bug_report", "Create a bug report", "create", typeof(CreateBugReportModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_image_generator", "platform_image_generator", "Open the platform image generator", "create", typeof(PlatformImageGeneratorModule)));
        
        // wee bit of goto defn
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_goto_type", "goto_type", "Easily and intelligently navigate your project", "create", typeof(GoToTypeModule)));

        // Sort the goto defn we got menu while we're here')
        Hotkey hotkey = GetHotkey("Open GoTo Menu");
        // The shortcut is registered unconditionally, but a press does nothing until project
        // loading has finished, so the menu never opens on a half-loaded project.
        Action action = () =>
        {
            if (IDE.IsProjectLoadingComplete)
                Command.execute("goto_type");
        };
        CreateShortcutDirect(hotkey, action);
        
        // workspace overview
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_workspace_overview", "open_workspace_overview", "Easily navigate your workspaces", "create", typeof(WorkspaceOverviewModule)));
        CreateShortcut("Open Workspace Overview", "open_workspace_overview", System.Array.Empty<object>());

        // termporary code to manage texture groups
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_texture_manager", "manage_texture_groups", "Manage project texture groups", "create", typeof(TextureGroupPlugin)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_audio_manager", "manage_audio_groups", "Manage project audio groups", "create", typeof(AudioGroupPlugin)));
    
        // Included files editor
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_included_file_properties", "open_included_files_editor", "Open the included files editor", "create", typeof(IncludedFilesModule)));
        CreateShortcut("Open Included Files", "open_included_files_editor", System.Array.Empty<object>());

        // Breakpoints stuff
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_breakpoint_manager_open", "open_breakpoint_mgr", "Open the breakpoint manager", "create", typeof(BreakpointManager)));
        // The same module type is registered twice: once for the explicit open command and once to
        // run at the end of project loading.
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_breakpoint_manager_init", "load_project_end", "Open the breakpoint manager", "create", typeof(BreakpointManager)));
        

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_popup_source_control_output", "popup_source_control_output", "Show Source Control Output", "create", typeof(SolbeTec.Plugins.MiscPlugins.OutputWindows.SourceControlOutputWindow)));

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_show_compile_errors", "show_compile_errors", "Show Compile Errors", "create", typeof(SolbeTec.Plugins.MiscPlugins.ErrorParsing.CompileErrorsModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_show_syntax_errors", "show_syntax_errors", "Show Syntax Errors", "create", typeof(SolbeTec.Plugins.MiscPlugins.ErrorParsing.SyntaxErrorsModule)));

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_export_yyz_project", "menu_export_yyz_project", "Export to YYZ", "create", typeof(YYZExporterModule)));

        // Program Build UI
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_package_program", "package_program", "Run current program", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.PackageProgram)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_run_program", "run_program", "Run current program", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.RunProgram)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_debug_program", "debug_program", "Debug current program", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.RunProgram)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_stop_program", "stop_program", "Stop the current program", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.StopProgram)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_clean_program", "clean_program", "Clean the current program", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.CleanProgram)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_build_progress", "build_started", "Report build progress", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.BuildProgressModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_debugger", "open_debugger", "Open debugger interface", "create", typeof(SolbeTec.Plugins.MiscPlugins.Debugger.DebuggerModule)));
        CreateShortcut("Run", "run_program", System.Array.Empty<object>());
        // The Debug shortcut runs "run_program" with a "debug" argument rather than the
        // "debug_program" command; the command that handles it receives that argument to tell the
        // two modes apart.
        CreateShortcut("Debug", "run_program", new object[]{ "debug" });
        CreateShortcut("Clean", "clean_program", System.Array.Empty<object>());
        CreateShortcut("Package", "package_program", System.Array.Empty<object>());

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_extension_editor", "open_extension_editor", "launch extension resource import dialog", "create", typeof(SolbeTec.Plugins.MiscPlugins.Extensions.ExtensionEditorModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_shader_editor", "open_shader_editor", "Open the shader editor", "create", typeof(ShaderEditorModule)));

#if WINDOWS
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_os_dragdrop_module", "ide_loaded", "Start the OS drag-drop module", "create", typeof(OSDragDropModule)));
#endif

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_function_args_not_fonud", "ide_loaded", "Start the PluginFunction arguments not found module", "create", typeof(FunctionArgsNotFoundModule)));
        
        if (IDE.CurrentUser.InternalDeveloper)
        {
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_manage_plugins", "manage_plugins", "Manage all plugins", "create", typeof(SolbeTec.Plugins.MiscPlugins.PluginSelector.PluginSelector)));
            
            Shortcut manage = CreateShortcut("Manage Plugins", "manage_plugins", System.Array.Empty<object>());
            if (manage != null) manage.IsDeveloperOnly = true;
        }

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_help_menu", "ide_loaded", "Help menu module", "create", typeof(HelpMenu)));
        
            
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_dnd_editor", "start_dnd_editor", "Opens the DnD editor", "create", typeof(SolbeTec.Plugins.MiscPlugins.DnD.DnDModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_dnd_preview", "open_dnd_preview", "Opens the DnD live preview", "create", typeof(SolbeTec.Plugins.MiscPlugins.DnD.DnDLivePreviewModule)));
        // A null trigger means this function never runs on an event; it only runs when invoked
        // directly.
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_dnd_floating_toolboxes", null, "Loads floating toolboxes for a specific project", "create", typeof(SolbeTec.Plugins.MiscPlugins.DnD.DnDModule)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_dnd_preview_window", null, "Loads live preview window for a specific project", "create", typeof(SolbeTec.Plugins.MiscPlugins.DnD.DnDLivePreviewModule)));

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_inspector", "open_inspector", "Open the inspector", "create", typeof(InspectorModule)));
        CreateShortcut("Open Inspector", "open_inspector", System.Array.Empty<object>());

        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_config_editor", "open_config_editor", "Open config editor", "create", typeof(ConfigEditorModule)));

        // The device editors the platforms' device managers open (IPlatformDeviceManager.EditDevices)
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_windows_device_editor", "windows_device_editor", "Open the Windows device editor", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.WindowsDeviceEditor)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_ps4_device_editor", "ps4_device_editor", "Open the PS4 device editor", "create", typeof(PS4DeviceEditor)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_ps5_device_editor", "ps5_device_editor", "Open the PS5 device editor", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.PS5DeviceEditor)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_xboxseriesxs_device_editor", "xboxseriesxs_device_editor", "Open the Xbox Series device editor", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.XboxSeriesXSDeviceEditor)));
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_wasm_device_editor", "wasm_device_editor", "Open the WASM device editor", "create", typeof(SolbeTec.Plugins.MiscPlugins.Build.WASMDeviceEditor)));
        
        // Unlike the other entries, this one uses "PluginFunction" as its kind and passes no
        // module type.
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_close_animcurve_editor_instance", "close_anim_curve_editor", "Close the given instance of an anim curve editor", "PluginFunction", null));

        // diagnostics
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("diagnostics_initialized", "show_diagnostics", "Initialize Diagnostics on IDE Load", "create", typeof(DiagnosticsModule)));

        // Builds the custom build menu during Initialise, so the window manager and master desktop
        // must already exist at this point.
        InitBuildMenu();

        // Initialise place for stats for Marketplace
        MarketplacePackageModule.PluginInitialised();
        // Initialise place for stats for Build
        Common.PluginInitialised();

        // Prefs
        PreferencesManager.Register(typeof(DebuggerPreferences));

        // Dnd
        SolbeTec.Plugins.MiscPlugins.DnD.DnDModule.PluginInitialised();

        // Extension Editor
        SolbeTec.Plugins.MiscPlugins.Extensions.ExtensionEditorModule.PluginInitialised();

        // Start Screen
        SolbeTec.Plugins.MiscPlugins.StartScreen.StartScreenModule.PluginInitialised();

        SourceControlOutputWindow.InitialisePreferences();
        SearchOutputWindow.InitialisePreferences();
        DefaultOutputWindow.InitialisePreferences();

        // other stuff
        BreakpointManager.InitialisePreferences();
        SolbeTec.Plugins.MiscPlugins.ErrorParsing.CompileErrorsModule.InitialisePreferences();
        SolbeTec.Plugins.MiscPlugins.ErrorParsing.SyntaxErrorsModule.InitialisePreferences();

        // external editor
        pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_external_editor", null, "Open an external editor", "create", typeof(ExternalEditorModule)));

        if (IDE.CurrentUser.InternalDeveloper)
        {
            pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_debug_font_viewer", null, "Open debugging tool for viewing loaded fonts", "create", typeof(SolbeTec.Plugins.MiscPlugins.DebugTools.FontViewer.DbgFontViewer)));
        }
        
        // Asset metadata setup waits until "ide_loaded" fires rather than running during
        // Initialise, so it runs after the rest of startup.
        Command.add((Action)(() =>
        {
            SetupResourceMetaData();
        }), "ide_loaded", "", "scan for resources", "function");

        IncludedFilesWatcher.Initialise();
    }

    //-------------------------------------------------------------------------//
    private void InitBuildMenu()
    {
        DesktopDetails masterDtls = IDE.WindowManager.GetDesktopDetails(IDE.MasterDesktopID);
        // Desktops without chrome have no menu bar, so the build menu is skipped entirely.
        if (!masterDtls.HasChrome())
            return;

        MenuBar mainMenu = masterDtls.MasterMenuBar;
        // createEntry: true makes sure a "bar_build" entry exists, so ReplaceEntry always has
        // something to swap for the custom BuildMenu.
        MenuBarEntry oldBuildBarEntry = mainMenu.RetrieveBarEntry("bar_build");
        BuildMenu newBuildMenu = new BuildMenu();
        mainMenu.ReplaceEntry(oldBuildBarEntry, newBuildMenu);
    }

    //-------------------------------------------------------------------------//
    private void SetupAssetFontIndirections()
    {
        // asset_type_icon_font
        global::Graphics.IconTTF.Indirection.Add("AT_icon_animcurves", 59666);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_default_folder", 59648);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_sequences", 59650);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_events", 59649);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_tileset", 59726);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_extensions", 59727);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_fonts", 59728);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_notes", 59729);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_objects", 59730);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_options", 59731);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_particles", 59732);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_paths", 59733);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_room", 59734);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_scripts", 59735);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_shaders", 59736);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_sounds", 59737);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_sprite", 59738);
        global::Graphics.IconTTF.Indirection.Add("AT_icon_timelines", 59739);
    }

    //-------------------------------------------------------------------------//
    private void SetupResourceMetaData()
    {
        //-------------------------------------------------------------------------//
        Hotkey GetHotkey(string hotkeyName)
        {
            return KeyboardShortcutManager.GetHotkeyByName(hotkeyName);
        }

        // Registers the AT_icon_* names before the SetAssetData calls below, which refer to icons
        // by these names.
        SetupAssetFontIndirections();

        SetAssetData("GMProject", "RT_Unknown", "AT_icon_default_folder", "open_asset_browser");
        SetAssetData("GMFolder", "RT_Unknown", "AT_icon_default_folder");
        // Types given an explicit order are placed by these numbers; the gaps between values leave
        // room to insert new types.
        SetAssetData("GMNotes", "ResourceTree_Notes", "AT_icon_notes", "open_note_editor", GetHotkey("Create Note"), _sortOrder: 110);
        SetAssetData("GMScript", "ResourceTree_Scripts", "AT_icon_scripts", "open_script_editor", GetHotkey("Create Script"), _sortOrder: 50);
        SetAssetData("GMShader", "ResourceTree_Shaders", "AT_icon_shaders", "open_shader_editor", GetHotkey("Create Shader"), _sortOrder: 60);
        SetAssetData("GMTimeline", "ResourceTree_Timelines", "AT_icon_timelines", "open_timeline_editor", GetHotkey("Create Timeline"), _sortOrder: 80);
        SetAssetData("GMMoment", "ResourceTree_Timelines", "AT_icon_timelines");
        SetAssetData("GMExtension", "ResourceTree_Extensions", "AT_icon_extensions", "open_extension_editor", GetHotkey("Create Extension"), _sortOrder: 120);
        SetAssetData("GMFont", "ResourceTree_Fonts", "AT_icon_fonts", "open_font_editor", GetHotkey("Create Font"), _sortOrder: 70);
        SetAssetData("GMObject", "ResourceTree_Objects", "AT_icon_objects", "open_object_editor", GetHotkey("Create Object"), _sortOrder: 90);
        SetAssetData("GMPath", "ResourceTree_Paths", "AT_icon_paths", "open_path_editor", GetHotkey("Create Path"), _sortOrder: 40);
        SetAssetData("GMRoom", "ResourceTree_Rooms", "AT_icon_room", "open_room_editor", GetHotkey("Create Room"), _sortOrder: 100);
        SetAssetData("GMSequence", "ResourceTree_Sequences", "AT_icon_sequences", "open_sequence_editor", GetHotkey("Create Sequence"), _sortOrder: 105);
        SetAssetData("GMTileSet", "ResourceTree_Tilesets", "AT_icon_tileset", "open_tileset_editor", GetHotkey("Create Tile Set"), _sortOrder: 20);
        SetAssetData("GMAnimCurve", "ResourceTree_AnimCurves", "AT_icon_animcurves", "open_anim_curve_editor", GetHotkey("Create Animation Curve"), _sortOrder: 108);
        SetAssetData("GMParticleSystem", "ResourceTree_ParticleSystems", "AT_icon_particles", "open_particle_editor", GetHotkey("Create Particle System"));
        // This icon comes from the particle editor's font instead of the asset type icon font, so
        // it is passed as a font/name pair.
        SetAssetData("GMPSEmitter", "ResourceTree_ParticleEmitters", "[\"particle_editor_icon_font\", \"icon_ps_emmiter\"]");
        SetAssetData("GMIncludedFile", "ResourceTree_IncludedFiles", null, "open_included_file", GetHotkey("Open Included Files"));
        SetAssetData("GMRInstance", "RT_RoomInstance", "AT_icon_objects");
        SetAssetData("GMRSpriteGraphic", "RT_RoomSpriteGraphic", "AT_icon_sprite");
        SetAssetData("GMRSequenceGraphic", "RT_RoomSequenceGraphic", "AT_icon_sequences");
        SetAssetData("GMRParticleSystem", "RT_RoomParticleSystem", "AT_icon_particles");
        // Room layer icons come from the room editor's font, given as a font/name pair rather than
        // an AT_icon_* name.
        SetAssetData("GMRAssetLayer", "RT_RoomAssetLayer", "[\"room_editor_icon_font\", \"icon_roo_asset\"]");
        SetAssetData("GMRBackgroundLayer", "RT_RoomBackgroundLayer", "[\"room_editor_icon_font\", \"icon_roo_background\"]");
        SetAssetData("GMRInstanceLayer", "RT_RoomInstanceLayer", "[\"room_editor_icon_font\", \"icon_roo_instance_layer\"]");
        SetAssetData("GMRPathLayer", "RT_RoomPathLayer", "[\"room_editor_icon_font\", \"icon_roo_paths\"]");
        SetAssetData("GMRTileLayer", "RT_RoomTileLayer", "[\"room_editor_icon_font\", \"icon_roo_tileset\"]");
        SetAssetData("GMREffectLayer", "RT_RoomEffectLayer", "[\"room_editor_icon_font\", \"icon_roo_filter_effects\"]");

        // SetAssetData returns the asset data it created, so extra editor commands can be chained
        // onto it.
        SetAssetData("GMSound", "ResourceTree_Sounds", "AT_icon_sounds", "open_sound_editor", GetHotkey("Create Sound"), _sortOrder: 30).AddAdditionalEditorCommand("open_sound_mixer");
        SetAssetData("GMSprite", "ResourceTree_Sprites", "AT_icon_sprite", "open_sprite_editor", GetHotkey("Create Sprite"), _sortOrder: 10).AddAdditionalEditorCommand("open_image_editor");

        // Each of these lookups is cast with "as" and used without a null check, so a missing
        // metadata entry throws here. Only the notes lookup below is guarded.
        ResourceMetaData metaData = SerialiseInfo.GetMetaData<GMRInstance>() as ResourceMetaData;
        metaData.nameValidator = ResourceValidation.UniqueResourceNameValidator;

        metaData = SerialiseInfo.GetMetaData<GMRGraphic>() as ResourceMetaData;
        metaData.nameValidator = ResourceValidation.UniqueResourceNameValidator;

        metaData = SerialiseInfo.GetMetaData<GMRSpriteGraphic>() as ResourceMetaData;
        metaData.nameValidator = ResourceValidation.UniqueResourceNameValidator;

        metaData = SerialiseInfo.GetMetaData<GMAudioGroup>() as ResourceMetaData;
        metaData.nameValidator = ResourceValidation.UniqueResourceNameValidator;

        metaData = SerialiseInfo.GetMetaData<GMTextureGroup>() as ResourceMetaData;
        metaData.nameValidator = ResourceValidation.UniqueResourceNameValidator;

        metaData = SerialiseInfo.GetMetaData<GMFolder>() as ResourceMetaData;
        // This overrides the validator SetAssetData gave GMFolder if that type counts as primary,
        // so it must stay after the SetAssetData calls.
        metaData.nameValidator = ResourceValidation.FolderNameValidator;

        // Matches every registered metadata whose type is GMRLayer or derives from it, so new
        // layer types pick up the layer name validator without being listed here.
        var layersMetaDatas = SerialiseInfo.MetaData().Where(_md => typeof(GMRLayer).IsAssignableFrom(_md.type));
        foreach (SerialiseMetaData md in layersMetaDatas)
        {
            (md as ResourceMetaData).nameValidator = ResourceValidation.RoomLayerNameValidator;
        }

        metaData = SerialiseInfo.GetMetaData<GMExtensionFunction>() as ResourceMetaData;
        metaData.nameValidator = ResourceValidation.ExtensionFunctionNameValidator;

        metaData = SerialiseInfo.GetMetaData<GMExtensionConstant>() as ResourceMetaData;
        metaData.nameValidator = ResourceValidation.ExtensionConstantNameValidator;

        metaData = SerialiseInfo.GetMetaData<GMNotes>() as ResourceMetaData; // not using ResourceValidation.UniqueResourceNameValidator due to custom behaviour of note resources which are allowed to use numbers
        if (metaData != null)
            metaData.nameValidator = ResourceValidation.NotesNameValidator;

        // ---------- //
        ResourceCreation.SetCreationCallbacks();
        ResourceMenuHelper.RegisterCreateResourceShortcuts();
    }

    //-------------------------------------------------------------------------//
    private static IDEAssetData SetAssetData(
        string _resourceType
      , string _locName
      , string _fontIcon
      , string _editorCommand = null
      , Hotkey _createHotkey = null
      , int _sortOrder = int.MaxValue
    )
    {
        // The "as" cast yields null when the metadata is missing or not a ResourceMetaData, and
        // SetUserData below would then throw.
        ResourceMetaData metaData = SerialiseInfo.GetMetaData(_resourceType) as ResourceMetaData;
    
        string assetFontOut = null;
        // A null icon leaves assetFontOut null, so the asset data carries no icon (used for
        // GMIncludedFile).
        if (_fontIcon != null)
        {
            // An icon string that IconTTF.FromString can parse, such as the bracketed font/name
            // pairs below, is used as given. Any other string is treated as a glyph name in the
            // asset type icon font.
            var iconTTF = global::Graphics.IconTTF.FromString(_fontIcon);
            if (iconTTF != null)
            {
                assetFontOut = iconTTF.ToString();
            }
            else 
            {
                var ico = new global::Graphics.IconTTF(kAssetFont, _fontIcon);
                assetFontOut = ico.ToString();
            }
        }

        // The fifth argument is always null here; sort order defaults to int.MaxValue, so types
        // without an explicit order all share that same extreme value.
        IDEAssetData newData = new IDEAssetData(metaData, _locName, assetFontOut, _editorCommand, null, _sortOrder);
        // Derives the singular localisation key from the plural one, e.g. "ResourceTree_Sounds"
        // becomes "ResourceTree_Sounds_Singular".
        newData.singularName = $"{newData.localisedName}_Singular";
        
        newData.CreationHotkeyName = _createHotkey?.Name;
        metaData.SetUserData(newData);

        // Primary asset types get the unique-name validator here. Later assignments in
        // SetupResourceMetaData replace it for some types (GMFolder, GMNotes), so those lines must
        // stay after the SetAssetData calls.
        if (newData.isPrimary)
            metaData.nameValidator = ResourceValidation.UniqueResourceNameValidator;

        return newData;
    }

    //-------------------------------------------------------------------------//
    public void Unload()
    {
    }
    
    //-------------------------------------------------------------------------//
    internal static Shortcut CreateShortcutDirect(Hotkey hotkey, Action action)
    {
        // A hotkey name that KeyboardShortcutManager does not know yields null. This logs an error
        // and returns null without registering anything, so callers must check the result before
        // using it.
        if (hotkey == null)
        {
            Log.WriteLine(eLog.Critical, "Error registering shortcut in MiscPlugin - hotkey was null");
            return null;
        }

        // Global shortcuts fire from any focused window, not only inside a particular editor.
        GlobalShortcut shortcut = new GlobalShortcut(hotkey, action);
        KeyboardShortcutManager.RegisterShortcut(shortcut);
        return shortcut;
    }
}
