/*
 * Hosts the IDE's resource tree panel. Each instance owns one window, one ResourceTreeView per
 * named view kept in m_viewtrees, and a separate filtered tree that takes the visible tree's place
 * while a filtering search is active. Initialise, going through LoadProjectLayout when a saved
 * layout is passed, calls CreateResourceTree to build the gadgets and wire the handlers.
 * OnCompleteLayoutRestore later prunes orphan folders, subscribes to ResourceManager events and
 * builds the current view. Menu and event handlers edit folder children lists in the data model
 * and mirror each change into the tree nodes, and often also into the Default view. All instances
 * share the preference settings, the module list refreshed on preference changes, the most
 * recently focused instance and a single confirmation dialog, and VerifyViewsIntegrity repairs
 * view root folders when a project loads.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using SolbeTec.DnD;
using SolbeTec.Core.Utils.Preferences;
using Core.CoreOS.Input;
using Core.CoreOS.FileAPI;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Plugins.Attributes;
using SolbeTec.User;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins
{
  [ModuleName("Resource tree", "The resource tree")]
  public partial class ResourceTree : IModule, IDisposable
  {
    /// <summary>
    /// Name of the attribute written into the saved window layout with the current view name.
    /// LoadProjectLayout reads it back into ActiveViewFromLayout.
    /// </summary>
    public const string ActiveViewAttribute = "active_view";
    internal const string SelectedViewIcon = "ResourceTree/view_selected.png";
    /// <summary>
    /// Fixed display order for the option nodes. BuildOrderLists removes each option node whose
    /// model name is listed and appends it again in this sequence, so option nodes whose model name
    /// is not listed end up ahead of the listed ones.
    /// </summary>
    public static readonly string[] PlatformOptionsOrder = new string[15]
    {
      "GMMainOptions",
      "GMWindowsOptions",
      "GMMacOptions",
      "GMLinuxOptions",
      "GMWindowsUAPOptions",
      "GMHtml5Options",
      "GMAndroidOptions",
      "GMAmazonFireOptions",
      "GMiOSOptions",
      "GMtvOSOptions",
      "GMPS4Options",
      "GMPS5Options",
      "GMXboxSeriesXSOptions",
      "GMSwitchOptions",
      "GMWasmOptions"
    };
    /// <summary>
    /// Maps each resource type to the localisation key of its create menu entry. Types with no
    /// create entry map to an empty string rather than being absent, so indexing with any listed
    /// type succeeds.
    /// </summary>
    private static readonly Dictionary<eResource, string> createStringLookup = new Dictionary<eResource, string>
    {
      {
        eResource.eRsc_none,
        ""
      },
      {
        eResource.eRsc_sprite,
        "ResourceMenu_CreateSprite"
      },
      {
        eResource.eRsc_sound,
        "ResourceMenu_CreateSound"
      },
      {
        eResource.eRsc_audioEmitter,
        "ResourceMenu_CreateAudioEmitter"
      },
      {
        eResource.eRsc_background,
        "ResourceMenu_CreateTileset"
      },
      {
        eResource.eRsc_path,
        "ResourceMenu_CreatePath"
      },
      {
        eResource.eRsc_animCurve,
        "ResourceMenu_CreateCurve"
      },
      {
        eResource.eRsc_script,
        "ResourceMenu_CreateScript"
      },
      {
        eResource.eRsc_shader,
        "ResourceMenu_CreateShader"
      },
      {
        eResource.eRsc_font,
        "ResourceMenu_CreateFont"
      },
      {
        eResource.eRsc_timeline,
        "ResourceMenu_CreateTimeline"
      },
      {
        eResource.eRsc_sequence,
        "ResourceMenu_CreateSequence"
      },
      {
        eResource.eRsc_particleSystem,
        "ResourceMenu_CreateParticleSystem"
      },
      {
        eResource.eRsc_object,
        "ResourceMenu_CreateObject"
      },
      {
        eResource.eRsc_room,
        "ResourceMenu_CreateRoom"
      },
      {
        eResource.eRsc_datafile,
        "ResourceNode_InsertDataFile"
      },
      {
        eResource.eRsc_extension,
        "ResourceMenu_CreateExtension"
      },
      {
        eResource.eRsc_notes,
        "ResourceMenu_CreateNote"
      },
      {
        eResource.eRsc_Config,
        ""
      },
      {
        eResource.eRsc_Options,
        ""
      },
      {
        eResource.undefined,
        ""
      }
    };
    /// <summary>
    /// Reverse lookup from a folder filter type or model name to its resource type. Config and
    /// options have no entry, so indexing with those keys throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, eResource> FilterTypeToeResource = new Dictionary<string, eResource>
    {
      { "GMSprite", eResource.eRsc_sprite },
      { "GMSound", eResource.eRsc_sound },
      { "GMAudioEmitter", eResource.eRsc_audioEmitter },
      { "GMTileSet", eResource.eRsc_background },
      { "GMPath", eResource.eRsc_path },
      { "GMAnimCurve", eResource.eRsc_animCurve },
      { "GMScript", eResource.eRsc_script },
      { "GMShader", eResource.eRsc_shader },
      { "GMFont", eResource.eRsc_font },
      { "GMTimeline", eResource.eRsc_timeline },
      { "GMSequence", eResource.eRsc_sequence },
      { "GMParticleSystem", eResource.eRsc_particleSystem },
      { "GMObject", eResource.eRsc_object },
      { "GMRoom", eResource.eRsc_room },
      { "GMIncludedFile", eResource.eRsc_datafile },
      { "GMExtension", eResource.eRsc_extension },
      { "GMNotes", eResource.eRsc_notes }
    };
    /// <summary>
    /// Maps each resource type to its model name. Types without a model name map to an empty
    /// string.
    /// </summary>
    private static readonly Dictionary<eResource, string> createShortcutLookup = new Dictionary<eResource, string>
    {
      { eResource.eRsc_none, "" },
      { eResource.eRsc_sprite, "GMSprite" },
      { eResource.eRsc_sound, "GMSound" },
      { eResource.eRsc_audioEmitter, "GMAudioEmitter" },
      { eResource.eRsc_background, "GMTileSet" },
      { eResource.eRsc_path, "GMPath" },
      { eResource.eRsc_animCurve, "GMAnimCurve" },
      { eResource.eRsc_script, "GMScript" },
      { eResource.eRsc_shader, "GMShader" },
      { eResource.eRsc_font, "GMFont" },
      { eResource.eRsc_timeline, "GMTimeline" },
      { eResource.eRsc_sequence, "GMSequence" },
      { eResource.eRsc_particleSystem, "GMParticleSystem" },
      { eResource.eRsc_object, "GMObject" },
      { eResource.eRsc_room, "GMRoom" },
      { eResource.eRsc_datafile, "GMIncludedFile" },
      { eResource.eRsc_extension, "GMExtension" },
      { eResource.eRsc_notes, "GMNotes" },
      { eResource.eRsc_Config, "" },
      { eResource.eRsc_Options, "" },
      { eResource.undefined, "" }
    };
    /// <summary>
    /// Maps model names to creation shortcut strings. The values are read from
    /// ResourceManager.CreationShortcuts once, during static initialisation, so each listed key
    /// must already exist there when this type is first used, or type initialisation fails.
    /// </summary>
    private static readonly Dictionary<string, string> ResourceCreationLookup = new Dictionary<string, string>
    {
      { "", "" },
      { "GMConfigs", "" },
      { "GMOptions", "" },
      { "GMSprite", ResourceManager.CreationShortcuts["create_sprite"] },
      { "GMSound", ResourceManager.CreationShortcuts["create_sound"] },
      { "GMTileSet", ResourceManager.CreationShortcuts["create_tileset"] },
      { "GMPath", ResourceManager.CreationShortcuts["create_path"] },
      { "GMScript", ResourceManager.CreationShortcuts["create_script"] },
      { "GMShader", ResourceManager.CreationShortcuts["create_shader"] },
      { "GMFont", ResourceManager.CreationShortcuts["create_font"] },
      { "GMTimeline", ResourceManager.CreationShortcuts["create_timeline"] },
      { "GMObject", ResourceManager.CreationShortcuts["create_object"] },
      { "GMRoom", ResourceManager.CreationShortcuts["create_room"] },
      { "GMIncludedFile", ResourceManager.CreationShortcuts["create_included_file"] },
      { "GMExtension", ResourceManager.CreationShortcuts["create_extension"] },
      { "GMNotes", ResourceManager.CreationShortcuts["create_note"] },
      { "GMSequence", ResourceManager.CreationShortcuts["create_sequence"] },
      { "GMParticleSystem", ResourceManager.CreationShortcuts["create_particle_system"] },
      { "GMAnimCurve", ResourceManager.CreationShortcuts["create_animation_curve"] },
      { "GMAudioEmitter", ResourceManager.CreationShortcuts["create_audio_emitter"] }
    };
    /// <summary>
    /// Every initialised instance. Initialise adds an instance and Dispose removes it, and the
    /// preference change handler refreshes every module in this list.
    /// </summary>
    private static IList<ResourceTree> ms_modules = new List<ResourceTree>();
    /// <summary>
    /// Set when a resource tree window gains focus and cleared by Dispose. AddSelectedResources
    /// uses it to restrict results to the last focused tree.
    /// </summary>
    private static ResourceTree MostRecentlyFocused;
    /// <summary>
    /// At most one confirmation dialog is open across all instances. PresentConfirmationDialog
    /// closes the previous one before opening another, and ms_confirmDialogModule records the owner
    /// so that Dispose closes only its own dialog.
    /// </summary>
    private static ConfirmDialog ms_confirmDialog;
    private static ResourceTree ms_confirmDialogModule;

    /// <summary>
    /// View name read from the saved layout. OnCompleteLayoutRestore applies it once and then
    /// resets it to null.
    /// </summary>
    internal string ActiveViewFromLayout;
    internal string CurrentResourceViewName = "Default";
    private Window m_ResourceWindow;
    private IWindowInterface m_WindowManager;
    /// <summary>
    /// One tree per view name, created lazily by InitialiseTreeView and re-keyed by OnViewRenamed.
    /// The filtered tree is kept outside this dictionary.
    /// </summary>
    private Dictionary<string, ResourceTreeView> m_viewtrees;
    private ResourceTreeView m_defaultTree;
    private ResourceTreeView m_filteredTree;
    /// <summary>
    /// The tree that selection, search and creation act on. It can be a view tree or
    /// m_filteredTree, and OnViewAdd sets it to null briefly before switching views.
    /// </summary>
    private ResourceTreeView m_currentTree;
    private GUIBase m_treepanel;
    /// <summary>
    /// One-shot flag set by CreateResourceOnFolder when nothing is selected. AddResourceToTree then
    /// places the new node directly under the tree root and clears the flag.
    /// </summary>
    private bool m_AddToRootAllowed;
    internal ContextMenu NodeMenu;
    private MenuEntry m_NodeMenuRename;
    private MenuEntry m_nodeMenuImportImageAsSprite;
    private SubMenuEntry m_nodeMenuSetTextureGroup;
    private SubMenuEntry m_nodeMenuSetAudioGroup;
    private MenuEntry m_regenerateFont;
    private MenuEntry m_NodeMenuDelete;
    private MenuEntry m_NodeMenuCreate;
    private MenuEntry m_NodeMenuCreateVectorSpriteThisIsHorrible;
    private MenuEntry m_NodeMenuOpenInShapeViewer;
    private MenuEntry m_NodeMenuAddExisting;
    private MenuEntry m_NodeMenuAddExistingFromLibrary;
    private MenuEntry m_NodeMenuAddDirectory;
    private MenuEntry m_NodeMenuAddFromDefaultView;
    private MenuEntry m_NodeMenuOpenAll;
    private MenuEntry m_NodeMenuDuplicate;
    private MenuEntry m_NodeMenuImportExtension;
    private MenuEntry m_RemoveFromViewSubMenu;
    private MenuEntry m_ShaderTypeSubMenu;
    private MenuEntry m_NodeMenuCreateChild;
    private MenuEntry m_NodeMenuOpenInMixer;
    private MenuEntry m_NodeMenuOpenInExplorer;
    private MenuEntry m_NodeMenuOpenObjectEvents;
    private MenuEntry m_NodeMenuEditExternally;
    private MenuEntry m_NodeMenuDndToScript;
    private ContextMenu m_CreateSubMenu;
    private SubMenuEntry m_NodeMenuCreateSubMenu;
    internal ContextMenu ConfigNodeMenu;
    internal ContextMenu OptionNodeMenu;
    private ContextMenu m_treeContextMenu;
    private ConfigManager m_ConfigManager;
    private Label m_nothingFoundLabel;
    internal string SearchString;
    internal bool TreeIsFiltered;
    internal bool WholeWordMatch;
    /// <summary>
    /// Nodes matching the active search, in tree order. Null means no search is active, and several
    /// view changes check it to decide whether to rerun the search.
    /// </summary>
    internal List<TreeViewNode> CurrentSearchList;
    private PopupWindow m_searchOptionsWindow;
    private ToggleButton m_searchOptionsButton;
    private ListBox m_searchHistory;
    private ThumbnailSlider m_zoomSlider;
    private Label m_sliderLabel;
    private ContextMenu m_viewOptionsMenu;
    private ToggleButton m_viewOptionsButton;
    private MenuEntry m_viewDeleteButton;
    private MenuEntry m_viewAddButton;
    private MenuEntry m_viewCloneButton;
    private MenuEntry m_viewRenameButton;
    private ResourceTreeFromDefaultView m_FromDefaultViewPopup;
    private Label m_viewLabel;
    private MessageDialog m_importFailedDialog;
    private bool disposed;

    /// <summary>
    /// Current zoom slider value. New trees take it as their node scale.
    /// </summary>
    public float CurrentScale => this.m_zoomSlider.SliderValue;

    /// <summary>
    /// A null node, or a node whose tag is not a resource controller (config nodes carry string
    /// tags), is reported as eRsc_Config. Otherwise the type comes from the controller's model
    /// name.
    /// </summary>
    private eResource GetNodeType(ResourceTreeViewNode _node) => (_node != null ? _node.TagAsController : (GMResource_Controller) null) is GMResource_Controller tagAsController ? ResourceHelper.GetTypeFromModelName(tagAsController.modelName) : eResource.eRsc_Config;

    /// <summary>
    /// Included files, extensions, configs, options, none and undefined fall to the default branch
    /// and cannot be duplicated.
    /// </summary>
    public static bool CanBeDuplicated(eResource _nodeType)
    {
      switch (_nodeType)
      {
        case eResource.eRsc_sprite:
        case eResource.eRsc_sound:
        case eResource.eRsc_background:
        case eResource.eRsc_path:
        case eResource.eRsc_script:
        case eResource.eRsc_shader:
        case eResource.eRsc_font:
        case eResource.eRsc_timeline:
        case eResource.eRsc_object:
        case eResource.eRsc_room:
        case eResource.eRsc_notes:
        case eResource.eRsc_sequence:
        case eResource.eRsc_animCurve:
        case eResource.eRsc_particleSystem:
        case eResource.eRsc_audioEmitter:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Exact, case-sensitive comparison with the default view name. IsUserView is its negation, so
    /// null or an empty name counts as a user view.
    /// </summary>
    public static bool IsDefaultView(string _viewName) => _viewName == "Default";

    public static bool IsUserView(string _viewName) => _viewName != "Default";

    /// <summary>
    /// Returns null for a view whose tree has not been built yet. Unlike GetTreeView, it never
    /// creates one.
    /// </summary>
    internal TreeViewNode GetViewRootNode(string _viewName)
    {
      ResourceTreeView resourceTreeView;
      return this.m_viewtrees.TryGetValue(_viewName, out resourceTreeView) ? (TreeViewNode) resourceTreeView.RootNode : (TreeViewNode) null;
    }

    public static ResourceTreeSettings PrefSettings { get; private set; }

    public ModulePackage Ide { get; private set; }

    public ModulePackage Package => this.Ide;

    public ResourceTreeView DefaultTree => this.m_defaultTree;

    public ResourceTreeView FilteredTree => this.m_filteredTree;

    /// <summary>
    /// Must run before any instance is created, because CreateResourceTree reads PrefSettings for
    /// the slider default. Registers view verification for project load and a preference listener
    /// shared by all modules.
    /// </summary>
    public static void PluginInitialised()
    {
      ResourceTree.PrefSettings = new ResourceTreeSettings();
      ResourceTree.PrefSettings.ApplyLabelDefaults();
      IDE.OnProjectLoaded += new Action(ResourceTree.VerifyViewsIntegrity);
      // Scans the changed keys once and sets one flag per category. Settings are reloaded once,
      // and then every module refreshes only the categories that changed.
      PreferencesManager.OnChange += new PreferencesManager.PreferenceChangeEvent(_changes =>
      {
        bool settingsChanged = false;
        bool sliderRangeChanged = false;
        bool separatorsChanged = false;
        bool treeLinesChanged = false;
        bool showTreeLinesChanged = false;
        bool coloursChanged = false;
        bool iconsChanged = false;
        foreach (string change in _changes)
        {
          // Any key containing "Resource Tree" forces a settings reload, even when it matches none
          // of the specific categories below.
          if (change.Contains("Resource Tree"))
          {
            settingsChanged = true;
            if ("cloud.Resource Tree.AllowLabelBelowHundred" == change || "cloud.Resource Tree.AllowLabelAboveHundred" == change || "cloud.Resource Tree.MinResourceItemSize" == change || "cloud.Resource Tree.MaxResourceItemSize" == change)
              sliderRangeChanged = true;
            if ("cloud.Resource Tree.Colours.HorizontalSeparatorColour" == change || "cloud.Resource Tree.ShowHorizontalSeparators" == change)
              separatorsChanged = true;
            if ("cloud.Resource Tree.Colours.TreeLineColour" == change || "cloud.Resource Tree.ShowTreeLines" == change)
              treeLinesChanged = true;
            // Toggling ShowTreeLines sets both treeLinesChanged and this flag. Changing only the
            // tree line colour sets just treeLinesChanged.
            if ("cloud.Resource Tree.ShowTreeLines" == change)
              showTreeLinesChanged = true;
            // Prefix match, so the separator and tree line colour keys also set this flag. For
            // example, "cloud.Resource Tree.Colours.TreeLineColour" triggers both UpdateTreelines
            // and UpdateNodeColours.
            if (change.StartsWith("cloud.Resource Tree.Colours"))
              coloursChanged = true;
            if (change.StartsWith("cloud.Resource Tree.ShowGroupIcons"))
              iconsChanged = true;
          }
        }
        // The settings object is replaced and label defaults are reapplied before the modules
        // refresh, so each refresh reads the new values.
        if (settingsChanged)
        {
          ResourceTree.PrefSettings = PreferencesManager.Get<ResourceTreeSettings>();
          ResourceTree.PrefSettings.ApplyLabelDefaults();
        }
        foreach (ResourceTree module in ResourceTree.ms_modules)
        {
          if (sliderRangeChanged)
            module.UpdateSliderRange();
          if (separatorsChanged)
            module.UpdateHorizontalSeparators();
          if (treeLinesChanged)
            module.UpdateTreelines(showTreeLinesChanged);
          if (coloursChanged)
            module.UpdateNodeColours();
          if (iconsChanged)
            module.UpdateNodeIcons();
        }
      });
    }

    /// <summary>
    /// Moves every child of _src into _dest's children list, working recursively. A non-folder id
    /// is appended when absent; a subfolder is merged into the dest child folder with the same
    /// name, or appended when no such folder exists. _src is deleted at the end, and dest's list is
    /// returned so that the caller assigns it through the children setter.
    /// </summary>
    private static List<Guid> MergeFolders(
      GMFolder_Controller _src,
      GMFolder_Controller _dest)
    {
      List<Guid> children1 = _src.children;
      List<Guid> children2 = _dest.children;
      foreach (Guid _guid in children1)
      {
        GMResource_Controller _child = ResourceManager.RetrieveResourceController(_guid);
        // A guid that resolves to no controller also lands here, because the pattern test fails
        // for null. Such a guid is still appended when dest lacks it, and is logged as lost only
        // when dest already holds it.
        if (!(_child is GMFolder_Controller _src1))
        {
          if (!children2.Contains(_guid))
            children2.Add(_guid);
          else if (_child != null)
          {
            string s = "Duplicate item ( " + _child.name + " ) found in ( " + _src.name + " - " + _src.folderName + " ) and ( " + _dest.name + " - " + _dest.folderName + " )";
            StudioConsole.WriteLine(s);
            Log.WriteLine(eLog.Default, s);
          }
          else
          {
            string s = "Lost item ( " + _guid.ToString() + " ) found in ( " + _src.name + " - " + _src.folderName + " ) and was potentially a " + _src.filterType;
            StudioConsole.WriteLine(s);
            Log.WriteLine(eLog.Default, s);
          }
        }
        else
        {
          // Folders are matched on name, not folderName. For example, if src and dest both hold a
          // folder named "Enemies", the two are merged recursively and the result is assigned to
          // the dest subfolder.
          GMFolder_Controller _dest1 = (GMFolder_Controller) null;
          foreach (Guid _guid1 in children2)
          {
            GMFolder_Controller _dest2 = ResourceManager.RetrieveResourceController<GMFolder_Controller>(_guid1);
            if (_dest2 != null && _dest2.name == _src1.name)
            {
              _dest1 = _dest2;
              break;
            }
          }
          if (_dest1 == null)
          {
            if (!children2.Contains(_guid))
              children2.Add(_guid);
            else
            {
              string s = "Duplicate item ( " + _src1.name + " - " + _src1.folderName + " ) found in ( " + _src.name + " - " + _src.folderName + " ) and ( " + _dest.name + " - " + _dest.folderName + " )";
              StudioConsole.WriteLine(s);
              Log.WriteLine(eLog.Default, s);
            }
          }
          else
            _dest1.children = ResourceTree.MergeFolders(_src1, _dest1);
        }
      }
      ResourceManager.DeleteResource(_src.id, true, true, false);
      return children2;
    }

    /// <summary>
    /// Runs on project load and only proceeds when ProjectInfo.Current is null. It collects folders
    /// whose filterType is "root", which are the view roots.
    /// </summary>
    private static void VerifyViewsIntegrity()
    {
      if (ProjectInfo.Current != null)
        return;
      StudioConsole.WriteLine("Verifying views...");
      List<GMFolder_Controller> resourceListByType = ResourceManager.RetrieveResourceListByType<GMFolder_Controller>();
      List<GMFolder_Controller> _rootFolderList = resourceListByType.FindAll((Predicate<GMFolder_Controller>) (f => f.filterType == "root"));
      // Several roots: the user is asked, and on confirmation the first root becomes the default
      // view, the others are merged into it, and the project is saved, closed and reopened from
      // the saved data. The method returns before any per-root checks run.
      if (1 < _rootFolderList.Count)
      {
        StudioConsole.WriteLine("More than one root view detected...");
        Log.WriteLine(eLog.Default, "More than one root view detected...");
        // Expanded now, because the dialog callback closes the project before reopening it from
        // this path.
        string projectPath = MacroExpansion.Expand("${project_full_filename}");
        ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.ConfirmDialogResult) (_result =>
        {
          if (_result != ConfirmDialog.eResult.Confirm)
            return;
          GMFolder_Controller gmFolderController = _rootFolderList[0];
          gmFolderController.isDefaultView = true;
          _rootFolderList.Remove(gmFolderController);
          foreach (GMFolder_Controller pController in _rootFolderList)
          {
            gmFolderController.children = ResourceTree.MergeFolders(pController, gmFolderController);
            ResourceManager.DeleteResource(pController.id, true, true, false);
          }
          IDE.SaveProjectIncremental((Action<bool>) (_success => IDE.CloseProject((Action) (() => IDE.OpenProject(projectPath, true, false)), false)));
        }), "ProjectLoad_MultipleRootsMessage", "ProjectLoad_VerificationErrorTitle", (string) null, true, -1, (string[]) null, true);
        return;
      }
      // Exactly one root is marked as the default view. With none, the project is only marked
      // dirty and the loop below has nothing to walk.
      if (1 == _rootFolderList.Count)
      {
        _rootFolderList[0].isDefaultView = true;
      }
      else
      {
        StudioConsole.WriteLine("No root view detected... automatically creating one");
        Log.WriteLine(eLog.Default, "No root view detected... automatically creating one");
        if (ResourceManager.ProjectController != null)
          ResourceManager.ProjectController.SetDirty(true, false);
      }
      foreach (GMFolder_Controller _rootFolder in _rootFolderList)
      {
        // Each root gets its own set of encountered ids, seeded with the root itself. Duplicates
        // are therefore detected within one view, not across views.
        Dictionary<Guid, GMFolder_Controller> _resourcesEncountered = new Dictionary<Guid, GMFolder_Controller>();
        _resourcesEncountered.Add(_rootFolder.id, _rootFolder);
        ResourceTree.VerifyViewIntegrity(resourceListByType, _rootFolder, _resourcesEncountered);
        ResourceTree.VerifyRootOrder(_rootFolder);
      }
      StudioConsole.WriteLine("...done");
    }

    /// <summary>
    /// Rebuilds the root's children as one folder per entry in ResourceHelper.defaultFolders, in
    /// that order, picking the first child whose filterType equals the entry's model name. Children
    /// that match no entry leave the list without being deleted, and entries with no matching child
    /// are skipped.
    /// </summary>
    private static void VerifyRootOrder(GMFolder_Controller _root)
    {
      List<Guid> guidList = new List<Guid>();
      foreach (eResource defaultFolder in ResourceHelper.defaultFolders)
      {
        string name = ResourceHelper.GetModelName(defaultFolder);
        foreach (Guid child in _root.children)
        {
          if (ResourceManager.RetrieveResourceController<GMFolder_Controller>(child).filterType == name)
          {
            guidList.Add(child);
            break;
          }
        }
      }
      _root.children = guidList;
    }

    /// <summary>
    /// Depth-first check of one folder. An unresolvable child is removed and deleted. A non-folder
    /// directly under a "root" folder is moved into the matching type folder. A child already seen
    /// elsewhere is removed here, so the first occurrence in walk order wins. Any other child is
    /// recorded, and walked when it is a folder.
    /// </summary>
    private static void VerifyViewIntegrity(
      List<GMFolder_Controller> _allFolders,
      GMFolder_Controller _rootFolder,
      Dictionary<Guid, GMFolder_Controller> _resourcesEncountered)
    {
      List<Guid> _missingResources = new List<Guid>();
      List<Guid> _foundRoot = new List<Guid>();
      foreach (Guid child1 in _rootFolder.children)
      {
        GMResource_Controller child2 = ResourceManager.RetrieveResourceController(child1);
        if (child2 == null)
        {
          StudioConsole.WriteLine("Missing resource detected: " + child1.ToString());
          _missingResources.Add(child1);
        }
        else if (!(child2 is GMFolder_Controller) && "root" == _rootFolder.filterType)
        {
          StudioConsole.WriteLine("Detected resources on root view: " + child2.resourceName());
          _foundRoot.Add(child1);
          _missingResources.Add(child1);
        }
        else if (_resourcesEncountered.ContainsKey(child1))
        {
          StudioConsole.WriteLine("WARNING: Resource '" + child2.name + "' previously seen in '" + _resourcesEncountered[child1].folderName + "' - removing duplicate from '" + _rootFolder.folderName + "'");
          _missingResources.Add(child1);
        }
        else
        {
          _resourcesEncountered.Add(child1, _rootFolder);
          GMFolder_Controller _rootFolder1 = _allFolders.FirstOrDefault<GMFolder_Controller>((Func<GMFolder_Controller, bool>) (f => f.id == child1));
          if (_rootFolder1 != null)
            ResourceTree.VerifyViewIntegrity(_allFolders, _rootFolder1, _resourcesEncountered);
        }
      }
      // Removals are made on a copy, which is assigned back once at the end so the change goes
      // through the children setter.
      List<Guid> list = new List<Guid>((IEnumerable<Guid>) _rootFolder.children);
      foreach (Guid _guid in _missingResources)
      {
        list.Remove(_guid);
        // Resources found on the root are taken off the root but not deleted, because the loop
        // below rehomes them.
        if (!_foundRoot.Contains(_guid))
          ResourceManager.DeleteResource(_guid, true, true, false);
      }
      // Each stray resource goes to the first remaining root child folder whose filterType equals
      // the resource's modelName. For example, a GMSprite found on the root is appended to the
      // "GMSprite" folder. If no folder matches, the resource simply drops out of the view.
      foreach (Guid _guid1 in _foundRoot)
      {
        GMResource_Controller pController = ResourceManager.RetrieveResourceController(_guid1);
        foreach (Guid guid in list)
        {
          GMFolder_Controller gmFolderController = ResourceManager.RetrieveResourceController<GMFolder_Controller>(guid);
          if (pController.modelName == gmFolderController.filterType)
          {
            List<Guid> children = new List<Guid>((IEnumerable<Guid>) gmFolderController.children);
            children.Add(_guid1);
            gmFolderController.children = children;
            break;
          }
        }
      }
      _rootFolder.children = list;
    }

    /// <summary>
    /// Returns null when the tree has no selection list, not an empty list. Only nodes tagged with
    /// resource controllers are included, so config nodes and separators are left out.
    /// </summary>
    public List<GMResource_Controller> GetSelectedResources()
    {
      List<GMResource_Controller> resourceList1 = (List<GMResource_Controller>) null;
      if (this.m_currentTree.SelectedNodes != null)
      {
        resourceList1 = this.m_currentTree.SelectedNodes.Where<TreeViewNode>((Func<TreeViewNode, bool>) (_node => _node.Tag is GMResource_Controller)).Select<TreeViewNode, GMResource_Controller>((Func<TreeViewNode, GMResource_Controller>) (_node => (GMResource_Controller) _node.Tag)).ToList<GMResource_Controller>();
      }
      return resourceList1;
    }

    /// <summary>
    /// Appends to the caller's list. With _mostRecentOnly set, the method adds only when this is
    /// the last focused tree, or when no tree has had focus yet and the list is still empty. So
    /// when it is called on every module in turn with nothing focused, the first module that has a
    /// selection fills the list.
    /// </summary>
    [Function("get_selected_resources", "", "Retrieve the selected resources", "function", null)]
    public void AddSelectedResources(bool _mostRecentOnly, List<GMResource_Controller> _resourceList)
    {
      if ((!_mostRecentOnly || (object) ResourceTree.MostRecentlyFocused == (object) this || ResourceTree.MostRecentlyFocused == null && _resourceList.Count == 0) && this.m_currentTree.SelectedNodes != null)
        _resourceList.AddRange(this.m_currentTree.SelectedNodes.Where<TreeViewNode>((Func<TreeViewNode, bool>) (_node => _node.Tag is GMResource_Controller)).Select<TreeViewNode, GMResource_Controller>((Func<TreeViewNode, GMResource_Controller>) (_node => (GMResource_Controller) _node.Tag)));
    }

    /// <summary>
    /// Deactivates at once when ProjectManager.Current is set. If this module already has a window,
    /// it focuses that window and deactivates the new activation. Otherwise it registers in
    /// ms_modules and builds the tree, restoring geometry first when the first parameter is a saved
    /// layout node.
    /// </summary>
    public void Initialise(ModulePackage _ide)
    {
      if (ProjectManager.Current != null)
      {
        PluginManager.DeactivateModule(this.GetType(), (IModule) this);
      }
      else
      {
        if (this.m_ResourceWindow != null)
        {
          _ide.WindowManager.SetFocus((GUIBase) this.m_ResourceWindow, true, false);
          PluginManager.DeactivateModule(this.GetType(), (IModule) this);
        }
        else
        {
          this.Ide = _ide;
          ResourceTree.ms_modules.Add(this);
          if (_ide.Params != null && ((object[]) _ide.Params).Count<object>() != 0 && ((object[]) _ide.Params)[0] is XmlNode _layoutNode)
            this.LoadProjectLayout(_layoutNode);
          else
            this.CreateResourceTree();
        }
      }
    }

    /// <summary>
    /// Parses the slider text as a float and floors it, then applies the integer size to every view
    /// tree and to the filtered tree. For example, "123.7" gives 123. Unparsable text makes
    /// float.Parse throw.
    /// </summary>
    private int SizeSliderChanged(string _value)
    {
      int size = (int) Math.Floor((double) float.Parse(_value));
      foreach (KeyValuePair<string, ResourceTreeView> viewtree in this.m_viewtrees)
      {
        viewtree.Value.TreeNodeScale = (float) size;
        viewtree.Value.SetItemScale(size);
      }
      if (this.m_filteredTree != null)
      {
        this.m_filteredTree.TreeNodeScale = (float) size;
        this.m_filteredTree.SetItemScale(size);
      }
      return size;
    }

    /// <summary>
    /// Blocks input and starts the "Process" progress bar. It is paired with included_file_op_end,
    /// which unblocks input.
    /// </summary>
    [Function("included_file_op_begin", "", "open included files UI", "command", null)]
    public void OpenIncludedFilesProgressDialog()
    {
      Log.WriteLine(eLog.Default, "Included file operation has begun...");
      IDE.BlockInput();
      this.Ide.WindowManager.UpdateProgressBar("Process", 0.0f);
    }

    /// <summary>
    /// Takes a percentage from 0 to 100 and passes a fraction to the progress bar, so 50 becomes
    /// 0.5.
    /// </summary>
    [Function("included_file_op_progress", "", "update included files operation UI", "command", null)]
    public void UpdateSaveProgressDialog(float _percentageProcessed) => this.Ide.WindowManager.UpdateProgressBar("Process", _percentageProcessed / 100f);

    [Function("included_file_op_end", "", "close included files operation UI", "command", null)]
    public void CloseIncludedFilesProgressDialog()
    {
      Log.WriteLine(eLog.Default, "Included file operation has ended");
      IDE.UnblockInput();
      this.Ide.WindowManager.CompleteProgressBar("Process");
    }

    /// <summary>
    /// Blocks input and saving for the duration of a rename. CloseRenameProgressDialog undoes both
    /// in reverse order.
    /// </summary>
    [Function("resource_rename_begin", "", "open resource rename UI", "command", null)]
    public void OpenRenameProgressDialog()
    {
      IDE.BlockInput();
      Command.execute("save_blocked");
      this.Ide.WindowManager.UpdateProgressBar("Process", 0.0f);
    }

    [Function("resource_restore_name_failure", "", "display failure to restore name UI", "command", null)]
    public void RestoreResourceName_Failure(string _message, string[] _locArgs) => MessageDialog.ShowWarning("Dialog_Error", _message, _locArgs);

    [Function("resource_rename_end", "", "close resource rename UI", "command", null)]
    public void CloseRenameProgressDialog(bool _saveSafe)
    {
      this.Ide.WindowManager.CompleteProgressBar("Process");
      IDE.UnblockInput();
      Command.execute("save_unblocked");
      // Saves incrementally only when the caller reports the rename left the project safe to save.
      if (!_saveSafe)
        return;
      IDE.SaveProjectIncremental((Action<bool>) null);
    }

    /// <summary>
    /// Builds the window and its popups from named layouts and looks up gadgets by name. Several
    /// lookups are used without null checks, so the layouts must provide those gadgets. The node,
    /// config and option menus are set up first because the trees built later attach them.
    /// </summary>
    private void CreateResourceTree()
    {
      this.m_WindowManager = this.Ide.WindowManager;
      this.m_ConfigManager = new ConfigManager(this.Ide);
      this.SetupConfigNodeMenu();
      this.SetupOptionNodeMenu();
      this.SetupContextMenu();
      if (this.m_viewtrees == null)
        this.m_viewtrees = new Dictionary<string, ResourceTreeView>();
      this.m_FromDefaultViewPopup = new ResourceTreeFromDefaultView();
      List<IGadget> _layout1 = this.Ide.WindowManager.CreateLayout("ResourceTreeWindow");
      this.m_ResourceWindow = _layout1[0] as Window;
      List<IGadget> _layout2 = this.Ide.WindowManager.CreateLayout("ResourceTree_SearchDropDown");
      this.m_searchOptionsWindow = new PopupWindow();
      this.m_searchOptionsWindow.AddChildGadget((GUIBase) (_layout2[0] as Grid), true);
      this.m_searchOptionsWindow.StyleName = "resourcetree_searchoptions_popup";
      this.m_searchOptionsWindow.OnActiveStateChange += new ButtonStateChange(this.SearchOptions_UpdateToggle);
      this.m_searchOptionsWindow.HandleMouseEvents = true;
      List<IGadget> _layout3 = this.Ide.WindowManager.CreateLayout("ResourceTree_ViewDropDown");
      this.m_viewLabel = this.m_ResourceWindow.FindGadget<Label>("current_view");
      this.m_viewOptionsButton = this.m_ResourceWindow.FindGadget<ToggleButton>("view_selector");
      this.m_viewOptionsMenu = this.m_ResourceWindow.FindGadget<ContextMenu>("views_menu");
      // The menu is detached from its button so it opens only through OnButtonDown, below the
      // button's bottom-right corner. It is then shifted left by its own width so that its right
      // edge lines up with the button.
      if (this.m_viewOptionsButton != null && this.m_viewOptionsMenu != null)
        this.m_viewOptionsMenu.DetachFromGadget((GUIBase) this.m_viewOptionsButton);
      this.m_viewOptionsButton.OnButtonDown += (ButtonDown) (() =>
      {
        this.m_viewOptionsMenu.ActivateMenuAtDesktopPos((int) ((double) this.m_viewOptionsButton.AbsoluteClipRect.x + (double) this.m_viewOptionsButton.AbsoluteClipRect.w), (int) ((double) this.m_viewOptionsButton.AbsoluteClipRect.y + (double) this.m_viewOptionsButton.AbsoluteClipRect.h), (GUIBase) this.m_viewOptionsButton, true, -1);
        this.m_viewOptionsMenu.AbsoluteClipRect.x -= this.m_viewOptionsMenu.AbsoluteClipRect.w;
      });
      // When the menu closes, the toggle button is clicked back up so the two stay in sync.
      this.m_viewOptionsMenu.OnActiveStateChange += (ButtonStateChange) (_isActive =>
      {
        if (_isActive)
          return;
        this.m_viewOptionsButton.ClickButton();
      });
      this.m_viewDeleteButton = this.m_viewOptionsMenu.FindGadget<MenuEntry>("view_delete");
      this.m_viewRenameButton = this.m_viewOptionsMenu.FindGadget<MenuEntry>("view_rename");
      this.m_viewAddButton = this.m_viewOptionsMenu.FindGadget<MenuEntry>("view_add");
      this.m_viewCloneButton = this.m_viewOptionsMenu.FindGadget<MenuEntry>("view_clone");
      // Edits the view label in place. On commit it asks ResourceManager to rename the view. A
      // refused name shows a warning and restores the caption captured before editing. A
      // successful rename reaches this module through OnViewRenamed.
      Action _fnRenameView = (Action) (() =>
      {
        if (this.m_viewLabel != null)
        {
          this.m_viewLabel.EditLabelInPlace();
          if (this.m_viewLabel.EditBox is TextBox editBox)
          {
            string _viewOriginalName = this.m_viewLabel.Caption;
            editBox.OnInputComplete += (InputValueChanged) (_output =>
            {
              if (ResourceManager.RenameView(_viewOriginalName, _output))
                return;
              MessageDialog.ShowWarning("Validation_Error", "InvalidName_NameInUse", new string[1]
              {
                this.m_viewLabel.Caption
              });
              this.m_viewLabel.Caption = _viewOriginalName;
            });
          }
        }
      });
      if (this.m_viewLabel != null)
      {
        this.m_viewLabel.HandleMouseEvents = true;
        this.m_viewLabel.OnMouseSlowLeftDoubleClick += (MouseCallback) ((_1, _2, _3) => _fnRenameView());
        this.m_viewLabel.Caption = "Default";
      }
      if (this.m_viewRenameButton != null)
        this.m_viewRenameButton.OnButtonClick += (ButtonClick) (() => _fnRenameView());
      this.m_treepanel = this.m_ResourceWindow.FindGadget("resource_tree_panel");
      this.m_nothingFoundLabel = this.m_ResourceWindow.FindGadget<Label>("resource_tree_no_resources_found");
      Button buttonCollapseAll = this.m_ResourceWindow.FindGadget<Button>("collapse_all");
      TextBox _tbSearchString = this.m_ResourceWindow.FindGadget<TextBox>("search_text");
      Button _btSearchNext = this.m_ResourceWindow.FindGadget<Button>("search_next");
      Button _btSearchPrevious = this.m_ResourceWindow.FindGadget<Button>("search_previous");
      this.m_searchOptionsButton = this.m_ResourceWindow.FindGadget<ToggleButton>("search_dropdown");
      this.m_searchOptionsButton.OnButtonStateChange += new ButtonStateChange(this.SearchOptions_UpdatePopUp);
      this.m_sliderLabel = this.m_ResourceWindow.FindGadget<Label>("slider_label");
      this.m_zoomSlider = this.m_ResourceWindow.FindGadget<ThumbnailSlider>("slider_thumbs");
      if (this.m_zoomSlider != null)
      {
        if (this.m_sliderLabel != null)
        {
          this.m_sliderLabel.HandleMouseEvents = true;
          // Double-clicking the percentage label resets the zoom to 100.
          this.m_sliderLabel.OnMouseLeftDoubleClick += (MouseCallback) ((_1, _2, _3) => this.m_zoomSlider.SliderValue = 100f);
        }
        // The slider range comes from preferences; the handler is attached next, and the preferred
        // default item size is then assigned.
        this.UpdateSliderRange();
        this.m_zoomSlider.OnValueChanged += new InputValueChanged(this.Slider_OnValueChanged);
        this.m_zoomSlider.SliderValue = (float) ResourceTree.PrefSettings.DefaultResourceItemSize;
      }
      CheckBox _wholeWord = this.m_searchOptionsWindow.FindGadget<CheckBox>("search_wholeword");
      CheckBox _filter = this.m_searchOptionsWindow.FindGadget<CheckBox>("search_filter");
      this.m_searchHistory = this.m_searchOptionsWindow.FindGadget<ListBox>("search_history");
      Button _btSearchHistoryClear = this.m_searchOptionsWindow.FindGadget<Button>("search_reset");
      Button _btSearchHistorySearch = this.m_searchOptionsWindow.FindGadget<Button>("search_go");
      if (_btSearchHistoryClear != null)
        _btSearchHistoryClear.OnButtonClick += (ButtonClick) (() => this.m_searchHistory.RemoveAllListItems());
      // Closes the popup, copies the selected history entry into the search box and steps to the
      // next match. It then moves that entry to the top of the history.
      Action _fnSearchHistorySearch = (Action) (() =>
      {
        this.m_searchOptionsWindow.DeactivatePopup();
        if (this.m_searchHistory.GadgetSelections.Count == 0 || !(this.m_searchHistory.GadgetSelections.First<GUIBase>() is Label gadgetSelection))
          return;
        string searchString = gadgetSelection.Caption;
        _tbSearchString.Text = searchString;
        _btSearchNext.ClickButton();
        foreach (Label label in this.m_searchHistory.Items.OfType<Label>())
        {
          if (gadgetSelection.Caption == label.Caption)
          {
            this.m_searchHistory.RemoveListItem((GUIBase) label);
            break;
          }
        }
        this.m_searchHistory.AddListItem((GUIBase) gadgetSelection, 0);
        _tbSearchString.Text = gadgetSelection.Caption;
      });
      if (_btSearchHistorySearch != null)
        _btSearchHistorySearch.OnButtonClick += (ButtonClick) (() => _fnSearchHistorySearch());
      Image _searchIcon = _tbSearchString.FindGadget<Image>("search_icon");
      Button _searchCancel = _tbSearchString.FindGadget<Button>("search_cancel");
      GUIAlignmentInput _defaultSearchOffset = new GUIAlignmentInput(_tbSearchString.TextHorizontalOffset);
      // While the box holds text, the search icon is disabled, the cancel button is enabled and
      // the text starts at the left edge. Clearing the box restores the offset captured when the
      // window was built.
      _tbSearchString.OnTextChanged += (InputValueChanged) (_value =>
      {
        if (!string.IsNullOrEmpty(_value))
        {
          _searchIcon.RequestDisabled = true;
          _searchCancel.RequestDisabled = false;
          _tbSearchString.TextHorizontalOffset = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Percent);
        }
        else
        {
          _searchIcon.RequestDisabled = false;
          _searchCancel.RequestDisabled = true;
          _tbSearchString.TextHorizontalOffset = _defaultSearchOffset;
        }
      });
      _tbSearchString.OnKeyDown += new KeyDownCallback(this.SearchBoxKeyDown);
      _searchCancel.RequestDisabled = true;
      _searchCancel.OnButtonClick += (ButtonClick) (() => _tbSearchString.Text = "");
      // The "nothing found" label starts out of the panel. A filtering search that finds nothing
      // puts it back.
      this.m_treepanel.RemoveGadget((GUIBase) this.m_nothingFoundLabel);
      this.m_ResourceWindow.OnCloseComplete += new OnCloseDelegate(this.OnCloseResourceTree);
      this.m_ResourceWindow.OnDestroyed += new DestroyedCallback(this.OnResourceTreeWindowDestroyed);
      this.m_ResourceWindow.OnFocus += new FocusCallback(this.OnResourceTreeFocused);
      if (buttonCollapseAll != null)
        buttonCollapseAll.OnButtonClick += new ButtonClick(this.ExpandCollapseAll);
      if (this.m_viewCloneButton != null)
        this.m_viewCloneButton.OnButtonClick += (ButtonClick) (() => this.OnViewAdd(true));
      if (this.m_viewAddButton != null)
        this.m_viewAddButton.OnButtonClick += (ButtonClick) (() => this.OnViewAdd(false));
      if (this.m_viewDeleteButton != null)
        this.m_viewDeleteButton.OnButtonClick += new ButtonClick(this.OnViewDelete);
      // Deleting is disabled while the default view is current. UpdateView updates this state on
      // every view switch.
      this.m_viewDeleteButton.Deactivated = this.CurrentResourceViewName.Equals("Default");
      if (_tbSearchString != null)
      {
        _tbSearchString.DelayTime = 500f;
        // The search runs only after the text has stopped changing for the delay. Whole-word is
        // off when its checkbox is missing, and filtering is on unless its checkbox exists and is
        // unchecked.
        _tbSearchString.OnDelayedTextChanged += (InputValueChanged) (_value => this.ResourceTree_SearchTree(_value, _wholeWord != null && _wholeWord.Checked, _filter == null || _filter.Checked));
        _tbSearchString.OnTextUpdated += (InputValueChanged) (_value =>
        {
          if (this.m_searchHistory == null)
            return;
          // History entries are de-duplicated on their lowercase Tag, so "Player" and "player"
          // share one entry, which shows the latest casing. Empty or whitespace text is not
          // recorded.
          string _valueLower = _value.ToLower();
          if (string.IsNullOrEmpty(_value) || string.IsNullOrWhiteSpace(_value))
            return;
          foreach (GUIBase gUiBase in this.m_searchHistory.Items)
          {
            if (gUiBase.Tag as string == _valueLower)
            {
              this.m_searchHistory.RemoveListItem(gUiBase);
              break;
            }
          }
          Label label = new Label(_value);
          label.Tag = (object) _valueLower;
          this.m_searchHistory.AddListItem((GUIBase) label, 0);
        });
        this.m_searchHistory.OnMouseLeftDoubleClick += (MouseCallback) ((_x, _y, _butt) => _fnSearchHistorySearch());
        if (_btSearchNext != null)
        {
          // With a search active, the selection steps through the stored results. Otherwise a new
          // search runs and moves one step. For example, with three results and the third
          // selected, Next wraps to the first.
          _btSearchNext.OnButtonClick += (ButtonClick) (() =>
          {
            int _move = 1;
            if (this.CurrentSearchList != null)
              this.SelectSearchResult(this.m_currentTree.SelectedNode, _move);
            else
              this.ResourceTree_SearchTree(_tbSearchString.Text, _wholeWord != null && _wholeWord.Checked, _filter == null || _filter.Checked, _move);
          });
        }
        if (_btSearchPrevious != null)
        {
          _btSearchPrevious.OnButtonClick += (ButtonClick) (() =>
          {
            int _move = -1;
            if (this.CurrentSearchList != null)
              this.SelectSearchResult(this.m_currentTree.SelectedNode, _move);
            else
              this.ResourceTree_SearchTree(_tbSearchString.Text, _wholeWord != null && _wholeWord.Checked, _filter == null || _filter.Checked, _move);
          });
        }
        if (_wholeWord != null)
        {
          // Rerunning with move 0 keeps the selection on the current match when it still matches.
          // Blank search text skips the rerun.
          _wholeWord.OnUpdated += (CheckBoxUpdatedCallback) (_checked =>
          {
            if (string.IsNullOrWhiteSpace(_tbSearchString.Text))
              return;
            this.ResourceTree_SearchTree(_tbSearchString.Text, _checked, _filter == null || _filter.Checked, 0);
          });
        }
        if (_filter != null)
        {
          _filter.OnUpdated += (CheckBoxUpdatedCallback) (_checked =>
          {
            if (string.IsNullOrWhiteSpace(_tbSearchString.Text))
              return;
            this.ResourceTree_SearchTree(_tbSearchString.Text, _wholeWord == null || _wholeWord.Checked, _checked);
          });
        }
      }
      // The window is added and registered for layout saving before the tree is built. Building
      // waits for layout restore unless project loading has already finished.
      this.Ide.WindowManager.AddWindow((GUIBase) this.m_ResourceWindow);
      UserPrefs.ProjectLayout.RegisterForSave((GUIBase) this.m_ResourceWindow, (IModule) this, new UserPrefs.SaveProjectLayout(this.SaveProjectLayout), "open_resource_tree");
      this.CreateMenuInterface();
      if (IDE.IsProjectLoadingComplete)
        this.OnCompleteLayoutRestore();
      else
        IDE.OnCompleteLayoutRestore += new Action(this.OnCompleteLayoutRestore);
    }

    /// <summary>
    /// Enter with exactly one resource selected opens it just as a double-click would, and returns
    /// true to consume the key. Any other key returns false and is handled by the text box.
    /// </summary>
    private bool SearchBoxKeyDown(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
    {
      if (_key == Key.Enter || _key == Key.ALT_ENTER)
      {
        if (this.m_currentTree != null && this.m_currentTree.SelectedNodes.Count == 1 && this.m_currentTree.SelectedNode is ResourceTreeViewNode && this.m_currentTree.SelectedNode.Tag is GMResource_Controller tag)
        {
          this.DoubleClickResource(tag);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Does nothing when no project is loaded, in which case no events are subscribed. Otherwise
    /// every folder reachable from a "root" or "user" view root, including the room child folders
    /// named after a room id, is removed from the candidate list. The folders that remain are
    /// deleted as orphans.
    /// </summary>
    private void OnCompleteLayoutRestore()
    {
      if (ResourceManager.AllProjects.Count<GMProject_Controller>() == 0)
        return;
      List<GMFolder_Controller> gmFolderControllerList = ResourceManager.RetrieveResourceListByType<GMFolder_Controller>();
      // FindAll returns a separate list, so removing entries from gmFolderControllerList inside
      // this loop is allowed.
      foreach (GMFolder_Controller _folder in gmFolderControllerList.FindAll((Predicate<GMFolder_Controller>) (folder => folder.filterType == "root" || folder.filterType == "user")))
      {
        gmFolderControllerList.Remove(_folder);
        this.RemoveDecendants(gmFolderControllerList, _folder);
      }
      foreach (GMResource_Controller pController in gmFolderControllerList)
        ResourceManager.DeleteResource(pController.id, true, true, false);
      ResourceManager.OnAdd += new NewResourceDelegate(this.OnResourceAdded);
      ResourceManager.OnRemove += new RemoveResourceDelegate(this.OnResourceRemoved);
      ResourceManager.OnConfigsChanged += new Action<List<string>>(this.OnConfigsUpdated);
      ResourceManager.OnViewRenamed += new ResourceManager.ViewRenamed(this.OnViewRenamed);
      ResourceManager.OnViewsUpdated += new ResourceManager.ViewsUpdated(this.OnPopulateViewSelector);
      // The current view is built first; the view saved in the layout is then applied. UpdateView
      // ignores a null name, so without a saved view the current one stays.
      this.SetupCurrentTreeView();
      this.UpdateView(this.ActiveViewFromLayout);
      this.ActiveViewFromLayout = (string) null;
    }

    /// <summary>
    /// Recursively removes from _folders every folder reachable from _parentFolder. A room child is
    /// mapped to its folder by the name "&lt;room id&gt;-room", the same name BuildFolder creates,
    /// and each folder is removed before recursion so it is not visited twice.
    /// </summary>
    private void RemoveDecendants(List<GMFolder_Controller> _folders, GMFolder_Controller _parentFolder)
    {
      foreach (Guid child in _parentFolder.children)
      {
        GMResource_Controller resourceController = ResourceManager.RetrieveResourceController<GMResource_Controller>(child);
        GMFolder_Controller _parentFolder1 = resourceController is GMRoom_Controller room ? _folders.Find((Predicate<GMFolder_Controller>) (item => item.name == room.id.ToString() + "-room")) : resourceController as GMFolder_Controller;
        if (_parentFolder1 != null)
        {
          _folders.Remove(_parentFolder1);
          this.RemoveDecendants(_folders, _parentFolder1);
        }
      }
    }

    private void UpdateSliderRange()
    {
      this.m_zoomSlider.MaxValue = (float) ResourceTree.PrefSettings.MaxResourceItemSize;
      this.m_zoomSlider.MinValue = (float) ResourceTree.PrefSettings.MinResourceItemSize;
    }

    /// <summary>
    /// Snaps sizes strictly between 95 and 105 to 100. For example, 98.6 floors to 98, which falls
    /// in the band, so the slider is set to 100 and the label shows "100%". Values of 95 and 105
    /// stay as they are.
    /// </summary>
    private void Slider_OnValueChanged(string _value)
    {
      int num = this.SizeSliderChanged(_value);
      if (num > 95 && num < 105)
      {
        num = 100;
        this.m_zoomSlider.SliderValue = 100f;
      }
      this.m_sliderLabel.Caption = num.ToString() + "%";
      if (this.m_currentTree == null)
        return;
      // The current tree's scale takes the slider value as it stands after any snap.
      this.m_currentTree.TreeNodeScale = this.m_zoomSlider.SliderValue;
    }

    /// <summary>
    /// When separators are shown, each view tree without a "separator" node gets one added at the
    /// position of every root child that is the view's root folder for its type, and all separators
    /// are then recoloured. When they are hidden, every separator node is removed.
    /// </summary>
    private void UpdateHorizontalSeparators()
    {
      List<GUIBase> _containers = new List<GUIBase>();
      if (ResourceTree.PrefSettings.ShowHorizontalSeparators)
      {
        foreach (KeyValuePair<string, ResourceTreeView> viewtree in this.m_viewtrees)
        {
          bool _found = false;
          foreach (TreeViewNode node in viewtree.Value.RootNode.Nodes)
          {
            if (!string.IsNullOrEmpty(node.Tag as string) && "separator" == node.Tag as string)
            {
              _found = true;
              break;
            }
          }
          if (!_found)
          {
            for (int index = 0; index < viewtree.Value.RootNode.Nodes.Count<TreeViewNode>(); ++index)
            {
              if (viewtree.Value.RootNode.Nodes[index].Tag is GMFolder_Controller tag && tag == ResourceManager.GetRootResourceFolder(ResourceHelper.GetTypeFromModelName(tag.filterType), this.CurrentResourceViewName))
                viewtree.Value.AddSeparator(viewtree.Value.RootNode, index++);
            }
          }
          foreach (TreeViewNode node in viewtree.Value.RootNode.Nodes)
          {
            if (!string.IsNullOrEmpty(node.Tag as string) && "separator" == node.Tag as string)
            {
              node.FindGadgets(typeof (HorizontalSeparator), _containers, true, false);
              foreach (GUIBase gUiBase in _containers)
                ((GUIStyle) gUiBase).ContentColour = ResourceTree.PrefSettings.HorizontalSeparatorColour;
            }
          }
        }
      }
      else
      {
        foreach (KeyValuePair<string, ResourceTreeView> viewtree in this.m_viewtrees)
        {
          // Separator nodes are gathered first and removed afterwards, so the Nodes collection is
          // not modified while it is being enumerated.
          List<TreeViewNode> treeViewNodeList = new List<TreeViewNode>();
          foreach (TreeViewNode node in viewtree.Value.RootNode.Nodes)
          {
            if (!string.IsNullOrEmpty(node.Tag as string) && "separator" == node.Tag as string)
              treeViewNodeList.Add(node);
          }
          foreach (TreeViewNode _node in treeViewNodeList)
            viewtree.Value.RootNode.RemoveNode(_node);
        }
      }
    }

    private void UpdateTreelines(bool _showTreeLinesChanged)
    {
      foreach (KeyValuePair<string, ResourceTreeView> viewtree in this.m_viewtrees)
        viewtree.Value.RequestUpdateTreeLayout();
    }

    private void UpdateNodeColours()
    {
      foreach (KeyValuePair<string, ResourceTreeView> viewtree in this.m_viewtrees)
        viewtree.Value.UpdateNodeColours();
    }

    private void UpdateNodeIcons()
    {
      foreach (KeyValuePair<string, ResourceTreeView> viewtree in this.m_viewtrees)
        viewtree.Value.UpdateNodeIcons();
    }

    /// <summary>
    /// An empty name means the current view. The tree is created on first use and added to the
    /// panel; user views get the node menu, and the default view becomes m_defaultTree. The tree is
    /// then always cleared and rebuilt from the view's root folder, which is created when the view
    /// has none.
    /// </summary>
    private ResourceTreeView InitialiseTreeView(string _view)
    {
      if (string.IsNullOrEmpty(_view))
        _view = this.CurrentResourceViewName;
      ResourceTreeView _curTreeView;
      if (!this.m_viewtrees.TryGetValue(_view, out _curTreeView))
      {
        _curTreeView = new ResourceTreeView(this);
        this.m_viewtrees.Add(_view, _curTreeView);
        this.m_treepanel.AddGadget((GUIBase) _curTreeView);
        if (ResourceTree.IsUserView(_view))
          this.NodeMenu.AttachToGadget((GUIBase) _curTreeView, true);
        else
          this.m_defaultTree = _curTreeView;
      }
      _curTreeView.TreeNodeScale = this.CurrentScale;
      _curTreeView.ClearTreeView();
      GMFolder_Controller curController = ResourceManager.GetRootFolderByViewName(_view) ?? ResourceManager.AddView(_view);
      _curTreeView.SetupTreeNode(curController, (ResourceTreeViewNode) null);
      // Only the default view adds resources that are missing from its folders.
      if (_view == "Default")
        _curTreeView.AddMissingResources();
      return _curTreeView;
    }

    /// <summary>
    /// The tree is selected first because ConfigAdded works only while the default tree is current.
    /// Configs, order lists and the view selector follow, and an active search is then reapplied.
    /// The layout refresh is deferred to the next layout pass by a handler that removes itself.
    /// </summary>
    private void SetupCurrentTreeView()
    {
      ResourceTreeView view = this.InitialiseTreeView(this.CurrentResourceViewName);
      this.SelectTreeView(view, true);
      this.SetupConfigs();
      this.BuildOrderLists();
      this.OnPopulateViewSelector();
      if (this.CurrentSearchList != null)
        this.ResourceTree_SearchTree(this.SearchString, this.WholeWordMatch, this.TreeIsFiltered, 0);
      WindowManager.OnPostLayout += (PostLayoutEvent) (() =>
      {
        WindowManager.OnPostLayout.RemoveThis();
        view.RequestUpdateTreeLayout();
      });
    }

    internal ResourceTreeView GetTreeView(string _view)
    {
      ResourceTreeView resourceTreeView;
      if (!this.m_viewtrees.TryGetValue(_view, out resourceTreeView))
        resourceTreeView = this.InitialiseTreeView(_view);
      return resourceTreeView;
    }

    /// <summary>
    /// An existing tree is simply selected. A missing one is built through SetupCurrentTreeView,
    /// which already reapplies any active search, and the search is then rerun here unless
    /// _dontSearch is set.
    /// </summary>
    private void SelectCurrentTreeView(bool _dontSearch = false)
    {
      ResourceTreeView _view;
      if (this.m_viewtrees.TryGetValue(this.CurrentResourceViewName, out _view))
      {
        this.SelectTreeView(_view, _dontSearch);
      }
      else
      {
        this.SetupCurrentTreeView();
        if (_dontSearch)
          return;
        if (this.CurrentSearchList != null)
        {
          this.ResourceTree_SearchTree(this.SearchString, this.WholeWordMatch, this.TreeIsFiltered);
        }
      }
    }

    /// <summary>
    /// Enables only _view and disables every other tree, the filtered tree included.
    /// ResourceTree_SearchTree calls back in with _dontSearch set, which keeps the rerun below from
    /// recursing.
    /// </summary>
    private void SelectTreeView(ResourceTreeView _view, bool _dontSearch = false)
    {
      this.m_currentTree = _view;
      foreach (KeyValuePair<string, ResourceTreeView> viewtree in this.m_viewtrees)
        viewtree.Value.RequestDisabled = viewtree.Value != _view;
      if (this.m_filteredTree != null)
        this.m_filteredTree.RequestDisabled = this.m_filteredTree != _view;
      if (_dontSearch || this.CurrentSearchList == null)
        return;
      this.ResourceTree_SearchTree(this.SearchString, this.WholeWordMatch, this.TreeIsFiltered);
    }

    /// <summary>
    /// Follows a rename made through ResourceManager. The current name and the dictionary key
    /// change, and the tree object itself is kept.
    /// </summary>
    private void OnViewRenamed(string _newName, string _originalName)
    {
      if (this.CurrentResourceViewName == _originalName)
        this.CurrentResourceViewName = _newName;
      ResourceTreeView _view;
      if (this.m_viewtrees.TryGetValue(_originalName, out _view))
      {
        this.m_viewtrees.Remove(_originalName);
        this.m_viewtrees.Add(_newName, _view);
      }
      this.OnPopulateViewSelector();
    }

    /// <summary>
    /// The view menu lists the view entries first, then a HorizontalSeparator, then the fixed
    /// commands. Everything before the first separator is removed, and one entry per view is
    /// inserted from index 0 so the views stay above it; without a separator, every entry would be
    /// treated as a view entry.
    /// </summary>
    private void OnPopulateViewSelector()
    {
      List<string> viewNames = ResourceManager.GetViewNames();
      List<GUIBase> guiBaseList = new List<GUIBase>();
      foreach (GUIBase entry in this.m_viewOptionsMenu.Entries)
      {
        if (!(entry is HorizontalSeparator))
          guiBaseList.Add(entry);
        else
          break;
      }
      foreach (GUIBase _entry in guiBaseList)
        this.m_viewOptionsMenu.RemoveEntry(_entry);
      int _index = 0;
      foreach (string viewName in viewNames)
      {
        MenuEntry menuEntry = this.m_viewOptionsMenu.AddEntry(_index, viewName, SelectedViewIcon, "", (ButtonClick) (() => this.OnViewChange(viewName)));
        menuEntry.IconFlags = eImageFlags.Show | eImageFlags.Checked;
        menuEntry.Tag = (object) viewName;
        // Only the current view's entry keeps the check icon; the others have their image path
        // cleared.
        if (this.CurrentResourceViewName != viewName)
          menuEntry.IconGadget.ImagePath = (string) null;
        ++_index;
      }
      foreach (ResourceTreeView resourceTreeView in this.m_viewtrees.Values)
        resourceTreeView.TrackRootFolders();
    }

    private void OnViewChange(string _item)
    {
      if (!(_item != this.CurrentResourceViewName))
        return;
      this.UpdateView(_item);
    }

    /// <summary>
    /// Blank names are ignored. The label shows the name as given, while the stored name is
    /// trimmed, so " Art " is displayed untrimmed and stored as "Art". Renaming and deleting are
    /// disabled for the default view, and the selector is rebuilt so the check mark moves.
    /// </summary>
    public void UpdateView(string _item)
    {
      if (string.IsNullOrWhiteSpace(_item))
        return;
      if (this.m_viewLabel != null)
      {
        this.m_viewLabel.Caption = _item;
        this.m_viewLabel.AllowEditInPlace = !ResourceTree.IsDefaultView(_item);
      }
      string str = _item.Trim();
      this.m_viewDeleteButton.Deactivated = ResourceTree.IsDefaultView(str);
      this.m_viewRenameButton.Deactivated = ResourceTree.IsDefaultView(str);
      this.CurrentResourceViewName = str;
      this.OnPopulateViewSelector();
      this.SelectCurrentTreeView();
    }

    /// <summary>
    /// The unique name is derived from the current view. The project is saved first, and the new
    /// view is added or cloned only when that save succeeds; it is then saved again and switched
    /// to.
    /// </summary>
    private void OnViewAdd(bool _cloneSelectedView)
    {
      string viewName = ResourceManager.GetUniqueViewName(this.CurrentResourceViewName);
      IDE.SaveProjectIncremental(new Action<bool>((_success =>
      {
        if (!_success)
          return;
        this.m_currentTree = (ResourceTreeView) null;
        if (_cloneSelectedView)
          ResourceManager.CloneView(this.CurrentResourceViewName, viewName);
        else
          ResourceManager.AddView(viewName);
        IDE.SaveProjectIncremental((Action<bool>) null);
        this.UpdateView(viewName);
      })));
    }

    /// <summary>
    /// After confirmation, the view's tree is destroyed and dropped. If ResourceManager deletes the
    /// view, Default becomes current; otherwise the same name is kept and UpdateView rebuilds its
    /// tree, since it is no longer in the dictionary.
    /// </summary>
    private void OnViewDelete() => ResourceTree.PresentConfirmationDialog(this, "ResourceTree_DeleteView_Confirm", new string[1]
    {
      this.CurrentResourceViewName
    }, "cloud.Resource Tree.Confirm Dialogs.resourceDeleteView", (Action) (() =>
    {
      this.m_viewtrees[this.CurrentResourceViewName].Destroy();
      this.m_viewtrees.Remove(this.CurrentResourceViewName);
      if (ResourceManager.DeleteView(this.CurrentResourceViewName))
        this.CurrentResourceViewName = "Default";
      this.UpdateView(this.CurrentResourceViewName);
      IDE.SaveProjectIncremental((Action<bool>) null);
    }));

    private void CreateMenuInterface() => this.Ide.WindowManager.RegisterMenuBar(this.Ide.WindowManager.CreateLayout("resource_menus")[0] as MenuBar);

    private void SetupContextMenu()
    {
      this.m_treeContextMenu = new ContextMenu();
      this.m_treeContextMenu.AddLocalisedEntry("ResourceTree_ExpandAll", new ButtonClick(this.ExpandAll));
      this.m_treeContextMenu.AddLocalisedEntry("ResourceTree_CollapseAll", new ButtonClick(this.CollapseAll));
    }

    /// <summary>
    /// Writes the window geometry plus the active view and the zoom scale as attributes;
    /// LoadProjectLayout reads them back.
    /// </summary>
    private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
      XmlElement xmlElement = new UserPrefs.WindowInfo(this.m_ResourceWindow, "ResourceWindow", false, -1).SaveLayout(_xmlDoc, _layoutNode);
      xmlElement.SetAttribute(ActiveViewAttribute, this.CurrentResourceViewName);
      xmlElement.SetAttribute("Scale", this.CurrentScale.ToString());
    }

    /// <summary>
    /// The layout is read before the window exists, and the geometry is applied once
    /// CreateResourceTree has made it. The saved view is left for OnCompleteLayoutRestore to apply.
    /// The saved scale is applied once, after layout restore, by a handler that removes itself.
    /// </summary>
    private void LoadProjectLayout(XmlNode _layoutNode)
    {
      UserPrefs.WindowInfo windowInfo = new UserPrefs.WindowInfo("ResourceWindow");
      XmlNode node = windowInfo.LoadLayout(_layoutNode);
      this.CreateResourceTree();
      if (node != null)
      {
        ((GUIStyle) this.m_ResourceWindow).Left = windowInfo.left;
        ((GUIStyle) this.m_ResourceWindow).Top = windowInfo.top;
        ((GUIStyle) this.m_ResourceWindow).Width = windowInfo.width;
        ((GUIStyle) this.m_ResourceWindow).Height = windowInfo.height;
      }
      this.Ide.RestoreDockState((GUIBase) this.m_ResourceWindow);
      if (node == null)
        return;
      XmlNode _node1 = node.Attributes.GetNamedItem(ActiveViewAttribute);
      this.ActiveViewFromLayout = _node1 != null ? _node1.Value : (string) null;
      XmlNode scale = node.Attributes.GetNamedItem("Scale");
      if (scale == null)
        return;
      IDE.OnCompleteLayoutRestore += (Action) (() =>
      {
        IDE.OnCompleteLayoutRestore.RemoveThis();
        this.Slider_OnValueChanged(scale.Value);
        this.m_zoomSlider.SliderValue = float.Parse(scale.Value);
      });
    }

    /// <summary>
    /// Up to maxResourcesBeforeWarning resources open at once; above that, a confirmation naming
    /// the count is shown first. For example, with a limit of 10, selecting 11 resources asks
    /// before opening.
    /// </summary>
    public void EditResourceList(List<ControllerBase> _ModelList)
    {
      int count = ResourceTree.PrefSettings.maxResourcesBeforeWarning;
      if (_ModelList.Count <= count)
      {
        ResourceHelper.OpenResourceEditor(_ModelList, (TabItem) null);
      }
      else
      {
        ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.ConfirmDialogResult) (_result =>
        {
          if (_result != ConfirmDialog.eResult.Confirm)
            return;
          ResourceHelper.OpenResourceEditor(_ModelList, (TabItem) null);
        }), "ResourceTree_LotsOfResourcesWarning", "ResourceTree_LotsOfResourcesTitle", "cloud.Resource Tree.Confirm Dialogs.resourceOpenAllConfirm", true, -1, new string[1]
        {
          _ModelList.Count.ToString()
        }, false);
      }
    }

    /// <summary>
    /// With the matching preference set, normal sprites open in the image editor and objects with
    /// at least one event open in the events view. Everything else opens in the resource's own
    /// editor.
    /// </summary>
    public void DoubleClickResource(ControllerBase _model)
    {
      GMSprite_Controller sprite = _model as GMSprite_Controller;
      GMObject_Controller gmObject = _model as GMObject_Controller;
      if (sprite != null && ResourceTree.PrefSettings.editImageOnDoubleClick && sprite.type == eGMSpriteType.Normal)
      {
        Command.execute("open_image_editor", (object) sprite);
        return;
      }
      if (gmObject != null && ResourceTree.PrefSettings.openObjectEventsOnDoubleClick && gmObject.eventList != null && gmObject.eventList.Any<GMEvent_Controller>())
      {
        ResourceHelper.OpenObjectEvents(new List<GMObject_Controller>()
        {
          gmObject
        });
        return;
      }
      ResourceHelper.OpenResourceEditor(_model, (TabItem) null);
    }

    /// <summary>
    /// The parent container is looked up in the current view's data model, and its node is then
    /// found in the current tree. The result is null when either step fails.
    /// </summary>
    private ResourceTreeViewNode GetParentNode(Guid _id)
    {
      ResourceTreeViewNode parentNode = (ResourceTreeViewNode) null;
      if (ResourceManager.RetrieveParentContainer((GMResource_Controller) ResourceManager.GetRootFolderByViewName(this.CurrentResourceViewName), _id) is GMResource_Controller _controller)
        parentNode = this.m_currentTree.FindNodeFromTag(_controller);
      return parentNode;
    }

    /// <summary>
    /// Included files are placed under the Default view folder that mirrors their disk path, and a
    /// node is added unless that folder has no node or already holds the file. Other resources are
    /// added here only during batch import, because interactive creation adds its own node.
    /// </summary>
    private void OnResourceAdded(ControllerBase _resource)
    {
      if (this.m_currentTree == null)
        return;
      if (_resource is GMIncludedFile_Controller dataFile)
      {
        GMFolder_Controller resourceFolderByDisk = ResourceManager.AddFolderResource("Default", dataFile.filePath);
        ResourceTreeViewNode viewNodeFromTag = this.m_currentTree.FindNodeFromTag((GMResource_Controller) resourceFolderByDisk);
        if (viewNodeFromTag == null || viewNodeFromTag.Nodes.Any<TreeViewNode>((Func<TreeViewNode, bool>) (n => n.Tag == dataFile)))
          return;
        this.m_currentTree.AddResourceNode(dataFile.fileName, (GMResource_Controller) dataFile, viewNodeFromTag, false, null);
      }
      else
      {
        if (!ResourceManager.IsBatchImportInProgress())
          return;
        this.AddResourceToTree(_resource);
      }
    }

    /// <summary>
    /// Folders are added under their data-model parent, or under the tree root, unless they are
    /// room child folders or view roots.
    /// </summary>
    private void AddResourceToTree(ControllerBase _resource, TreeViewNode _nodeToPlaceUnder = null)
    {
      if (this.m_currentTree == null)
        return;
      if (_resource is GMFolder_Controller pController)
      {
        if (!pController.name.EndsWith("-room") && !ResourceManager.IsRootViewFolder(pController))
        {
          TreeViewNode parentNode = (TreeViewNode) this.GetParentNode(pController.id) ?? this.m_currentTree.RootNode;
          this.m_currentTree.AddFolderNode(pController, parentNode, -1);
        }
      }
      else
      {
        if (!(_resource is GMResource_Controller _resource1))
          return;
        eResource typeFromModelName = ResourceHelper.GetTypeFromModelName(_resource1.modelName);
        string _name = _resource1.name;
        bool _rebuildOrder = false;
        // Scripts and rooms also rebuild the order lists. Notes and included files take their
        // type-specific names, the file name for included files.
        switch (typeFromModelName)
        {
          case eResource.eRsc_script:
          case eResource.eRsc_room:
            _rebuildOrder = true;
            break;
          case eResource.eRsc_notes:
            _name = (_resource as GMNotes_Controller).name;
            break;
          case eResource.eRsc_datafile:
            _name = (_resource as GMIncludedFile_Controller).fileName;
            break;
        }
        TreeViewNode treeViewNode = this.m_currentTree.RootNode;
        // The parent is picked in order: the selected node if it can hold this resource, then its
        // parent, then the type's root folder. Included files go under the folder for their disk
        // path, and when the current tree is the default tree they skip the selection check.
        if (!this.m_AddToRootAllowed)
        {
          bool flag = _resource1.modelName == "GMIncludedFile";
          if (flag && this.m_currentTree == this.m_defaultTree)
          {
            treeViewNode = (TreeViewNode) null;
          }
          else
          {
            treeViewNode = ResourceTree.ReturnValidParent(this.m_currentTree.SelectedNode as ResourceTreeViewNode, _resource1);
            if (treeViewNode == null && this.m_currentTree.SelectedNode != null)
              treeViewNode = ResourceTree.ReturnValidParent(this.m_currentTree.SelectedNode.ParentNode as ResourceTreeViewNode, _resource1);
          }
          if (treeViewNode == null)
            treeViewNode = !flag ? (TreeViewNode) this.m_currentTree.FindRootNodeFromType(typeFromModelName) : (TreeViewNode) this.m_currentTree.FindNodeFromTag((GMResource_Controller) ResourceManager.AddFolderResource(this.CurrentResourceViewName, (_resource1 as GMIncludedFile_Controller).filePath));
        }
        this.m_AddToRootAllowed = false;
        this.m_currentTree.AddResourceNode(_name, _resource1, treeViewNode, false, _nodeToPlaceUnder);
        if (!_rebuildOrder)
          return;
        this.BuildOrderLists();
      }
    }

    [Function("select_resource_tree_node", "", "select a resource node in the default resource tree", "command", null)]
    public void SelectDefaultViewResourceNode(GMResource_Controller _resource)
    {
      if (this.m_currentTree == null)
        return;
      if (this.CurrentResourceViewName != "Default")
        this.SwitchToDefaultView();
      TreeViewNode node = this.m_currentTree.FindNodeFromTag(_resource);
      this.m_currentTree.SelectedNode = node;
    }

    private void SwitchToDefaultView() => this.OnViewChange("Default");

    /// <summary>
    /// A folder qualifies when its filterType equals the resource's model name or is "", "root" or
    /// "user". A room node qualifies only for another room, which becomes its child. For example, a
    /// selected script folder is rejected for a new sprite.
    /// </summary>
    private static ResourceTreeViewNode ReturnValidParent(
      ResourceTreeViewNode n,
      GMResource_Controller resource)
    {
      if (n != null)
      {
        if (n.Tag is GMFolder_Controller)
        {
          GMFolder_Controller tag = (GMFolder_Controller) n.Tag;
          if (tag.filterType != resource.modelName && tag.filterType != "" && tag.filterType != "root" && tag.filterType != "user")
            n = (ResourceTreeViewNode) null;
        }
        else if (!(n.Tag is GMRoom_Controller) || !(resource is GMRoom_Controller))
          n = (ResourceTreeViewNode) null;
      }
      return n;
    }

    [Function("AddGadgetToResourcetreenode", "add_gadget_to_resourcetreenode", "Add a gadget to a node", "function", null)]
    public void AddGadgetToResourceTreeNode(
      ControllerBase _resource,
      GUIBase _gadget,
      Delegate _editGadget,
      int _index)
    {
    }

    /// <summary>
    /// In every view tree, the node is removed and the resource's id is dropped from its parent
    /// folder's children. A room left with no children loses its expand arrow.
    /// </summary>
    private void OnResourceRemoved(ControllerBase _resource)
    {
      foreach (KeyValuePair<string, ResourceTreeView> viewtree in this.m_viewtrees)
      {
        ResourceTreeView resourceTreeView = viewtree.Value;
        ResourceTreeViewNode _node = resourceTreeView.FindNodeFromTag(_resource);
        TreeViewNode _parent = (TreeViewNode) null;
        if (_node != null)
        {
          _parent = _node.ParentNode;
          if (_parent != null && _parent.Tag is GMFolder_Controller tag)
          {
            List<Guid> children = tag.children;
            if (children.Remove(_resource.id))
              tag.children = children;
          }
          resourceTreeView.RemoveNode((TreeViewNode) _node);
          if (_parent != null && _parent.Nodes.Count == 0 && _parent.Tag is GMRoom_Controller)
            _parent.HideExpandCollapse = true;
        }
      }
    }

    /// <summary>
    /// Depth-first walk that adds every non-folder tag once. The root config folder and the subtree
    /// of any tag already in the list are skipped.
    /// </summary>
    private void AddNodeToEditList(
      TreeViewNode _node,
      GMFolder_Controller _rootConfigFolder,
      ref List<ControllerBase> _resourcesToEdit)
    {
      if (_node.Tag == _rootConfigFolder)
        return;
      if (_resourcesToEdit.Contains<object>(_node.Tag))
        return;
      if (!(_node.Tag is GMFolder_Controller))
        _resourcesToEdit.Add((ControllerBase) _node.Tag);
      foreach (TreeViewNode node in _node.Nodes)
        this.AddNodeToEditList(node, _rootConfigFolder, ref _resourcesToEdit);
    }

    /// <summary>
    /// Collects resources from every selected subtree, leaving configs out, and passes them through
    /// the threshold check in EditResourceList.
    /// </summary>
    public void MenuOpenAll()
    {
      if (this.m_currentTree.SelectedNodes == null)
        return;
      GMFolder_Controller rootResourceFolder = ResourceManager.GetRootResourceFolder(eResource.eRsc_Config, this.CurrentResourceViewName);
      List<ControllerBase> _resourcesToEdit = new List<ControllerBase>();
      foreach (TreeViewNode selectedNode in this.m_currentTree.SelectedNodes)
        this.AddNodeToEditList(selectedNode, rootResourceFolder, ref _resourcesToEdit);
      this.EditResourceList(_resourcesToEdit);
    }

    /// <summary>
    /// Same collection as MenuOpenAll, sent to the sound mixer command.
    /// </summary>
    public void MenuOpenInMixer()
    {
      if (this.m_currentTree.SelectedNodes == null)
        return;
      GMFolder_Controller rootResourceFolder = ResourceManager.GetRootResourceFolder(eResource.eRsc_Config, this.CurrentResourceViewName);
      List<ControllerBase> pControllerBaseList = new List<ControllerBase>();
      foreach (TreeViewNode selectedNode in this.m_currentTree.SelectedNodes)
        this.AddNodeToEditList(selectedNode, rootResourceFolder, ref pControllerBaseList);
      Command.execute("open_sound_mixer", (object) pControllerBaseList);
    }

    /// <summary>
    /// Only sounds are changed. The change runs as its own undoable action unless an undo action is
    /// already in progress, in which case it becomes part of that action.
    /// </summary>
    private void AssignAudioGroupToSelectedResources(
      IList<GMResource_Controller> _resources,
      GMAudioGroup_Controller _group)
    {
      Action _action = (Action) (() =>
      {
        foreach (GMResource_Controller resource in (IEnumerable<GMResource_Controller>) _resources)
        {
          if (resource is GMSound_Controller gmSoundController)
            gmSoundController.audioGroupGuid = _group.id;
        }
      });
      if (UndoManager.CurrentAction == null)
        UndoManager.DoUndoableAction("Set audio group", (object) _resources, _action, (object) null);
      else
        _action();
    }

    /// <summary>
    /// Sprites, fonts and tilesets take the group id; other resource types are left as they are.
    /// The undo wrapping works as it does for audio groups.
    /// </summary>
    private void AssignTextureGroupToSelectedResources(
      IList<GMResource_Controller> _resources,
      GMTextureGroup_Controller _group)
    {
      Action _action = (Action) (() =>
      {
        foreach (GMResource_Controller resource in (IEnumerable<GMResource_Controller>) _resources)
        {
          if (resource is GMSprite_Controller gmSpriteController)
            gmSpriteController.textureGroupId = _group.id;
          else if (resource is GMFont_Controller gmFontController)
            gmFontController.textureGroupId = _group.id;
          else if (resource is GMTileSet_Controller gmTileSetController)
            gmTileSetController.textureGroupId = _group.id;
        }
      });
      if (UndoManager.CurrentAction == null)
        UndoManager.DoUndoableAction("Set texture group", (object) _resources, _action, (object) null);
      else
        _action();
    }

    private void CreateSpriteFromImages(TreeViewNode _parent)
    {
    }

    private void MenuOpenObjectEvents()
    {
      if (this.m_currentTree.SelectedNodes == null)
        return;
      ResourceHelper.OpenObjectEvents(this.m_currentTree.SelectedNodes.Select<TreeViewNode, GMObject_Controller>((Func<TreeViewNode, GMObject_Controller>) (_node => _node.Tag as GMObject_Controller)).Where<GMObject_Controller>((Func<GMObject_Controller, bool>) (_item => _item != null)).ToList<GMObject_Controller>());
    }

    /// <summary>
    /// When a room is selected, the new resource is created at the room's parent level. The parent
    /// node is selected first, because AddResourceToTree places new nodes by the current selection.
    /// </summary>
    public void MenuCreate()
    {
      ResourceTreeViewNode selectedNode = this.m_currentTree.SelectedNode as ResourceTreeViewNode;
      if (selectedNode.Tag is GMRoom_Controller)
      {
        selectedNode = selectedNode.ParentNode as ResourceTreeViewNode;
        this.m_currentTree.SelectNode((TreeViewNode) selectedNode, false, false, false);
      }
      this.CreateResourceDirect((TreeViewNode) selectedNode);
    }

    /// <summary>
    /// The resource type follows the selected folder. A non-sprite result breaks into the debugger
    /// and is logged. A sprite is switched to vector, with its frames replaced by one new frame.
    /// </summary>
    private void CreateVectorSprite()
    {
      if (!(this.CreateResourceDirect(this.m_currentTree.SelectedNode) is GMSprite_Controller resourceDirect))
      {
        YYDebug.BreakDebugger((string) null, nameof (CreateVectorSprite), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\CorePlugins\\ResourceTree\\ResourceTree.cs", 2026);
        Log.WriteLine(eLog.Default, "Creating a vector sprite created a non-sprite resource");
      }
      else
      {
        resourceDirect.type = eGMSpriteType.Vector;
        resourceDirect.frames = (List<GMSpriteFrame_Controller>) null;
        resourceDirect.AddFrame();
      }
    }

    /// <summary>
    /// Passing a selected room makes CreateResourceDirect create a child room under it.
    /// </summary>
    public void MenuCreateChild() => this.CreateResourceDirect((TreeViewNode) (this.m_currentTree.SelectedNode as ResourceTreeViewNode));

    /// <summary>
    /// With nothing selected, the new node goes directly under the tree root.
    /// </summary>
    public void CreateResourceOnFolder(eResource _resourceType)
    {
      if (this.m_currentTree.SelectedNode == null)
      {
        this.m_AddToRootAllowed = true;
        this.CreateResourceDirect((TreeViewNode) null, _resourceType);
      }
      else
        this.CreateResourceDirect((TreeViewNode) (this.m_currentTree.SelectedNode as ResourceTreeViewNode), _resourceType);
    }

    /// <summary>
    /// Climbs from a plain resource node to its folder or room. The type defaults to the folder's
    /// filterType. Included files get a creation dialog only when there is a parent. The new
    /// resource is added, selected and put into rename.
    /// </summary>
    public GMResource_Controller CreateResourceDirect(
      TreeViewNode _parent,
      eResource _type = eResource.eRsc_none)
    {
      GMResource_Controller _resource = (GMResource_Controller) null;
      GMFolder_Controller folder = (GMFolder_Controller) null;
      // Stops at a folder or room node, at null, or at a node whose tag is not a resource
      // controller.
      while (_parent != null && !(_parent.Tag is GMFolder_Controller) && !(_parent.Tag is GMRoom_Controller))
      {
        GMResource_Controller tag = _parent.Tag as GMResource_Controller;
        if (tag != null)
          _parent = (TreeViewNode) this.GetParentNode(tag.id);
        else
          break;
      }
      // In a user view, a new resource is also appended to the Default view's folder for its type
      // and saved, so every resource stays present in the Default view.
      bool flag = ResourceTree.IsUserView(this.CurrentResourceViewName) && this.m_currentTree != this.m_defaultTree;
      if (_parent == null)
        folder = ResourceManager.GetRootFolderByViewName(this.CurrentResourceViewName);
      else
        folder = _parent.Tag as GMFolder_Controller;
      if (folder != null)
      {
        if (_type == eResource.eRsc_none)
          _type = ResourceHelper.GetTypeFromModelName(folder.filterType);
        if (_type == eResource.eRsc_datafile)
        {
          if (_parent != null)
            ResourceHelper.CreateDataFile(folder);
        }
        else
        {
          string _name;
          int _metaCreationId;
          // While filtered, new names start with the search text, for example "enemy_" plus the
          // type prefix, so the new resource matches the active filter.
          if (this.TreeIsFiltered)
          {
            _name = this.SearchString + "_" + ResourceHelper.GetNamePrefix(_type);
            _metaCreationId = 1;
          }
          else
          {
            _name = (string) null;
            _metaCreationId = ResourceManager.GetResourceCount(_type);
          }
          GMResource_Model resourceModel = ResourceManager.CreateResource(_type, false, _name, _metaCreationId);
          if (resourceModel != null)
          {
            _resource = resourceModel.controller;
            this.AddResourceToTree((ControllerBase) _resource);
            this.SelectNode(this.m_currentTree.FindNodeFromTag(_resource), true);
          }
        }
      }
      else if (_parent.Tag is GMRoom_Controller parentRoom)
      {
        // The child number comes from the last child, in node order, whose name after the
        // "<parent>_Child_" prefix parses as an integer, plus one. For example, children
        // Room1_Child_0 and Room1_Child_1 give Room1_Child_2.
        int num1 = 0;
        string str = parentRoom.name + "_Child_";
        foreach (TreeViewNode node in _parent.Nodes)
        {
          if (node.Tag is GMResource_Controller tag1 && tag1.name.Contains(str))
          {
            int result;
            if (int.TryParse(tag1.name.Replace(str, ""), out result))
              num1 = result + 1;
          }
        }
        string _name = str + num1.ToString();
        GMRoom_Model gmRoomModel = ResourceManager.CreateRoom(parentRoom, _name, true);
        if (gmRoomModel != null)
        {
          _resource = gmRoomModel.controller;
          this.AddResourceToTree((ControllerBase) _resource);
          this.SelectNode(this.m_currentTree.FindNodeFromTag(_resource), true);
        }
        // Child rooms are not mirrored into the Default view folders.
        flag = false;
      }
      else
        StudioConsole.WriteLine("Need to create a resource on the rootnode");
      if (_resource != null)
      {
        if (PreferencesManager.Get<bool>("cloud.General Settings.AlwaysOpenDroppedResources", false))
          ResourceHelper.OpenResourceEditor((ControllerBase) _resource, (TabItem) null);
        if (flag)
        {
          GMFolder_Controller defaultFolder = this.m_defaultTree.FindRootNodeFromModelName(_resource.modelName).Tag as GMFolder_Controller;
          if (defaultFolder != null)
          {
            List<Guid> children = defaultFolder.children;
            children.Add(_resource.id);
            defaultFolder.children = children;
            IDE.SaveSelectedResources(new List<GMResource_Controller>()
            {
              (GMResource_Controller) defaultFolder
            }, (Action<bool>) null);
          }
        }
      }
      return _resource;
    }

    /// <summary>
    /// Selects the node. When editing is requested, the rename starts after the current input pass,
    /// through a handler that removes itself.
    /// </summary>
    private void SelectNode(ResourceTreeViewNode _node, bool _enableEdit)
    {
      if (_node == null)
        return;
      this.m_currentTree.SelectNode((TreeViewNode) _node, true, true, false);
      if (!_enableEdit)
        return;
      WindowManager.OnPostInput += (PostInputEvent) (() =>
      {
        WindowManager.OnPostInput.RemoveThis();
        this.MenuRename();
      });
    }

    /// <summary>
    /// With a project loaded, the script order is rebuilt from the default tree and stored only
    /// when it differs. Option nodes get localised captions and are reordered, and every room in
    /// the current tree gets its child folder updated.
    /// </summary>
    public void BuildOrderLists()
    {
      if (ResourceManager.IsProjectLoaded())
      {
        ResourceTreeViewNode rootNodeFromType1 = this.m_defaultTree.FindRootNodeFromType(eResource.eRsc_script);
        if (rootNodeFromType1 != null)
        {
          List<Guid> guidList = new List<Guid>();
          this.BuildRecursiveList<GMScript_Controller>(rootNodeFromType1.Nodes, guidList);
          if (!ResourceHelper.CompareResourcePropertyValue((object) guidList, (object) ResourceManager.ProjectController.script_order))
            ResourceManager.ProjectController.script_order = guidList;
        }
        ResourceTreeViewNode rootNodeFromType2 = this.m_defaultTree.FindRootNodeFromType(eResource.eRsc_Options);
        List<string> source = new List<string>();
        List<TreeViewNode> _containers = new List<TreeViewNode>();
        Dictionary<string, string> dictionary = new Dictionary<string, string>()
        {
          {
            "Main",
            "Main"
          },
          {
            "Windows",
            "TargetSelection_Platform_Windows"
          },
          {
            "Mac",
            "TargetSelection_Platform_Mac"
          },
          {
            "Mac OS X",
            "TargetSelection_Platform_Mac"
          },
          {
            "Linux",
            "TargetSelection_Platform_Linux"
          },
          {
            "HTML5",
            "TargetSelection_Platform_HTML5"
          },
          {
            "Android",
            "TargetSelection_Platform_android"
          },
          {
            "Amazon Fire",
            "TargetSelection_Platform_AmazonFire"
          },
          {
            "iOS",
            "TargetSelection_Platform_ios"
          },
          {
            "tvOS",
            "TargetSelection_Platform_tvos"
          },
          {
            "PlayStation 4",
            "TargetSelection_Platform_ps4"
          },
          {
            "PlayStation 5",
            "TargetSelection_Platform_ps5"
          },
          {
            "XboxSeriesXS",
            "TargetSelection_Platform_xboxseriesxs"
          },
          {
            "Switch",
            "TargetSelection_Platform_switch"
          },
          {
            "Wasm",
            "TargetSelection_Platform_wasm"
          }
        };
        if (rootNodeFromType2 != null)
        {
          foreach (TreeViewNode node in rootNodeFromType2.Nodes)
          {
            if (node.Tag is GMOptionsBase_Controller tag)
            {
              source.Add(tag.modelName);
              _containers.Add(node);
              // Only the first label of each option node is considered, and its caption is
              // localised only when it is a known platform name.
              foreach (Label stackedGadget in node.NodePanel.StackedGadgets.OfType<Label>())
              {
                if (!dictionary.ContainsKey(stackedGadget.Caption))
                  break;
                stackedGadget.LocalisationCaption = dictionary[stackedGadget.Caption];
                break;
              }
            }
          }
          int _index = 0;
          foreach (string option in ResourceTree.PlatformOptionsOrder)
          {
            int _possibleOption = source.FindIndex((Predicate<string>) (n => n.Equals(option)));
            if (0 <= _possibleOption)
            {
              rootNodeFromType2.RemoveNode(_containers[_possibleOption]);
              rootNodeFromType2.AddNode(_containers[_possibleOption]);
              ++_index;
            }
          }
        }
      }
      List<TreeViewNode> _nodeList = new List<TreeViewNode>();
      this.CollectChildNodes(this.m_currentTree.RootNode, (ICollection<TreeViewNode>) _nodeList);
      _nodeList.RemoveAll((Predicate<TreeViewNode>) (node => !(node.Tag is GMRoom_Controller)));
      foreach (TreeViewNode _node in _nodeList)
        this.BuildFolder(_node as ResourceTreeViewNode);
    }

    /// <summary>
    /// Recurses into the room's children first. The ids of the direct child nodes are then stored
    /// in a folder named "&lt;room id&gt;-room". A missing folder is created and mirrored into the
    /// other view trees that show the room; an existing one has its children replaced. Rooms with
    /// no children are skipped.
    /// </summary>
    private void BuildFolder(ResourceTreeViewNode _node)
    {
      if (_node == null || !(_node.Tag is GMRoom_Controller))
        return;
      List<Guid> children = new List<Guid>();
      foreach (TreeViewNode node in _node.Nodes)
      {
        if (node is ResourceTreeViewNode _node1)
        {
          if (_node1.TagAsController != null)
            children.Add(_node1.TagAsController.id);
          this.BuildFolder(_node1);
        }
      }
      if (children.Count <= 0)
        return;
      GMResource_Controller tagAsController = _node.TagAsController;
      string str = tagAsController.id.ToString();
      string name = str + "-room";
      if (!(ResourceManager.RetrieveResourceByName(name) is GMFolder_Controller folderController))
      {
        GMFolder_Model gmFolderModel = ResourceManager.CreateFolder(name, str, "GMFolder", children);
        if (gmFolderModel == null)
          return;
        foreach (KeyValuePair<string, ResourceTreeView> viewtree in this.m_viewtrees)
        {
          ResourceTreeView resourceTreeView = viewtree.Value;
          if (resourceTreeView != this.m_currentTree)
          {
            ResourceTreeViewNode _refNode = resourceTreeView.FindNodeFromTag(tagAsController);
            if (_refNode != null)
              resourceTreeView.SetupTreeNode(gmFolderModel.controller, _refNode);
          }
        }
      }
      else
        folderController.children = children;
    }

    /// <summary>
    /// Expands the selection through the folder children lists in the data model rather than the
    /// tree nodes, adding each controller once. The initial capacity is twice the selection size.
    /// </summary>
    public IList<GMResource_Controller> GetSelectedResourcesWithChildren()
    {
      List<GMResource_Controller> selectedResources = this.GetSelectedResources();
      IList<GMResource_Controller> instancesWithChildren = (IList<GMResource_Controller>) new List<GMResource_Controller>(selectedResources.Count * 2);
      Action<GMResource_Controller, IList<GMResource_Controller>> traverseResource = (Action<GMResource_Controller, IList<GMResource_Controller>>) null;
      traverseResource = (Action<GMResource_Controller, IList<GMResource_Controller>>) ((_res, _list) =>
      {
        if (!_list.Contains(_res))
          _list.Add(_res);
        if (!(_res is GMFolder_Controller gmFolderController))
          return;
        foreach (Guid child in gmFolderController.children)
        {
          GMResource_Controller _resource = ResourceManager.RetrieveResourceController(child);
          if (_resource != null)
            traverseResource(_resource, _list);
        }
      });
      foreach (GMResource_Controller _res in selectedResources)
        traverseResource(_res, instancesWithChildren);
      return instancesWithChildren;
    }

    /// <summary>
    /// True when this node or any descendant carries a non-folder controller. A node with a null
    /// Nodes list gives false.
    /// </summary>
    private bool HasResourceInHierarchy(TreeViewNode _node)
    {
      if (_node.Nodes == null)
        return false;
      return _node is ResourceTreeViewNode _node1 && _node1.TagAsController != null && !(_node1.TagAsController is GMFolder_Controller) || _node.Nodes.Any<TreeViewNode>(new Func<TreeViewNode, bool>(this.HasResourceInHierarchy));
    }

    /// <summary>
    /// Recreates the folder structure under the new parent with filterType cleared. The new folders
    /// reference the same resource ids, so no resource is duplicated. If a folder cannot be
    /// created, nothing is added beneath it.
    /// </summary>
    private void AddFolderToFolder(GMFolder_Controller _folder, GMFolder_Controller _parentFolder)
    {
      GMFolder_Controller folderController = ResourceManager.AddFolderResource(_parentFolder, _folder.folderName, "");
      if (folderController == null)
        return;
      folderController.filterType = "";
      foreach (Guid guid in _folder.children)
      {
        GMResource_Controller pController = ResourceManager.RetrieveResourceController(guid);
        if (pController is GMFolder_Controller _folder1)
        {
          this.AddFolderToFolder(_folder1, folderController);
        }
        else
        {
          if (pController != null)
          {
            List<Guid> children = folderController.children;
            children.Add(pController.id);
            folderController.children = children;
          }
        }
      }
    }

    /// <summary>
    /// A null target is ignored, and an id already present is not added twice.
    /// </summary>
    private void AddResourceToFolder(
      GMResource_Controller _resource,
      GMFolder_Controller _targetFolder)
    {
      if (_targetFolder == null)
        return;
      List<Guid> children = _targetFolder.children;
      if (children.Contains(_resource.id))
        return;
      children.Add(_resource.id);
      _targetFolder.children = children;
    }

    /// <summary>
    /// Destroyed nodes and option nodes cannot be renamed. The commit handler validates the new
    /// name by kind (folder, included file or other resource), restores the caption on rejection,
    /// and refreshes the filtered tree.
    /// </summary>
    public void MenuRename()
    {
      if (!(this.m_currentTree.SelectedNode is ResourceTreeViewNode ctrl) || ctrl.Destroyed || ctrl.TagAsController is GMOptionsBase_Controller)
        return;
      Label label = ctrl.Label;
      if (label == null)
        return;
      label.EditLabelInPlace();
      if (!(label.EditBox is TextBox editBox))
        return;
      editBox.OnInputComplete += (InputValueChanged) (_output =>
      {
        GMResource_Controller _resource = ctrl.TagAsController;
        if (_resource is GMFolder_Controller folder)
        {
          GMFolder_Controller gmFolderController = ctrl.ParentNode != null ? ctrl.ParentNode.Tag as GMFolder_Controller : (GMFolder_Controller) null;
          if (gmFolderController != null)
          {
            // Sibling folders are compared case-insensitively, excluding the folder being renamed.
            // A clash shows a warning and restores the old name.
            foreach (Guid child in gmFolderController.children)
            {
              GMFolder_Controller pController = ResourceManager.RetrieveResourceController<GMFolder_Controller>(child);
              if (pController != null && pController.folderName.ToLower() == _output.ToLower() && folder.id != pController.id)
              {
                MessageDialog.ShowWarning("Validation_Error", "InvalidMove_DuplicateChildName", new string[2]
                {
                  gmFolderController.folderName,
                  label.Caption
                }, true, "cloud.Resource Tree.Confirm Dialogs.duplicateFolderMove");
                label.Caption = folder.folderName;
                return;
              }
            }
          }
          // Folders backed by an included-files directory are renamed through ResourceManager, and
          // the caption is refreshed from the folder once that rename calls back.
          if (ResourceManager.IsDatafileDiskFolder(folder))
          {
            ResourceManager.RenameIncludedFilesFolder(folder, _output, (Action) (() => label.Caption = folder.folderName));
          }
          else
          {
            folder.folderName = _output;
            label.Caption = folder.folderName;
          }
        }
        else if (_resource is GMIncludedFile_Controller _resource2)
        {
          // An included file is renamed only when the name changed, contains no invalid file name
          // characters and does not end in a dot. The caption always shows the resulting file
          // name.
          if (!_resource2.fileName.Equals(_output) && _output.IndexOfAny(RalvoVel.GetInvalidFileNameChars()) < 0 && !_output.EndsWith("."))
            _resource2.setIncludeFileName(_output);
          label.Caption = _resource2.fileName;
        }
        else
        {
          // A rename is accepted when the name changed and is either free or differs only in case
          // from the current name. For example, "spr_Player" to "spr_player" passes even though
          // the name lookup finds the resource itself.
          if (!_resource.name.Equals(_output) && (ResourceManager.RetrieveResourceByName(_output) == null || _resource.name.Equals(_output, StringComparison.OrdinalIgnoreCase)))
          {
            _resource.name = _output;
            label.Caption = _resource.name;
          }
          else if (label.Caption != _resource.name)
          {
            MessageDialog.ShowWarning("Validation_Error", "InvalidName_NameInUse", new string[1]
            {
              label.Caption
            });
            label.Caption = _resource.name;
          }
        }
        Command.execute("resource_tree_update_filtered_tree");
      });
    }

    /// <summary>
    /// Only in filtered mode: the search reruns against the real view tree to rebuild the filtered
    /// copy, and the filtered tree is shown again.
    /// </summary>
    [Function("resource_tree_update_filtered_tree", "", "Update Filtered Tree", "command", null)]
    public void UpdateFilteredTree()
    {
      if (!this.TreeIsFiltered)
        return;
      this.SelectCurrentTreeView(true);
      this.ResourceTree_SearchTree(this.SearchString, this.WholeWordMatch, this.TreeIsFiltered);
      this.SelectTreeView(this.m_filteredTree, true);
    }

    /// <summary>
    /// Closes any dialog already open, whoever owns it, and opens the new one. The callback runs
    /// the action only on Confirm and always clears the shared reference. When ShowDialog returns
    /// null, no owner is recorded.
    /// </summary>
    internal static ConfirmDialog PresentConfirmationDialog(
      ResourceTree _owner,
      string _locMessage,
      string[] _locArgs,
      string _prefName,
      Action _confirmAction)
    {
      if (ResourceTree.ms_confirmDialog != null)
        ResourceTree.ms_confirmDialog.Close();
      ResourceTree.ms_confirmDialog = ConfirmDialog.ShowDialog("OKCancelDialog", (ConfirmDialog.ConfirmDialogResult) (_result =>
      {
        if (_result == ConfirmDialog.eResult.Confirm)
          _confirmAction();
        ResourceTree.ms_confirmDialog = (ConfirmDialog) null;
      }), _locMessage, (string) null, _prefName, true, -1, _locArgs, false);
      ResourceTree.ms_confirmDialogModule = ResourceTree.ms_confirmDialog != null ? _owner : (ResourceTree) null;
      return ResourceTree.ms_confirmDialog;
    }

    /// <summary>
    /// Targets the nearest ancestor of the selection whose exact type is GMFolder_Controller,
    /// walking the view's data model, or the view root when nothing is selected. One .yy file is
    /// imported using that folder's filterType, then added to the tree and to the Default view.
    /// </summary>
    private void MenuAddExisting()
    {
      GMFolder_Controller gmFolderController = ResourceManager.GetRootFolderByViewName(this.CurrentResourceViewName);
      if (this.m_currentTree.SelectedNode is ResourceTreeViewNode selectedNode)
      {
        GMFolder_Controller folder = gmFolderController;
        GMResource_Controller node = selectedNode.TagAsController;
        while (node != null && node.GetType() != typeof (GMFolder_Controller))
          node = ResourceManager.RetrieveParentContainer((GMResource_Controller) folder, node.id);
        gmFolderController = node as GMFolder_Controller;
      }
      if (gmFolderController == null)
        return;
      IOpenFileDialog openFileDialog = FileSystem.OpenFileDialog();
      openFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilter_ResourceFile"), "*.yy"));
      openFileDialog.MultiSelect = false;
      openFileDialog.InitialDirectory = (string) null;
      openFileDialog.ShowDialog((FileOpCompleteCallback) ((_filename, _user) =>
      {
        if (gmFolderController == null)
          return;
        ResourceManager.ImportResource(_filename.ToString(), gmFolderController.filterType, (Action<GMResource_Controller>) (addedResource =>
        {
          this.AddResourceToTree((ControllerBase) addedResource);
          this.AddToDefaultView(addedResource);
        }));
      }), (FileOpErrorCallback) ((_result, _message, _userData) => Log.WriteLine(eLog.Critical, "MenuAddExistingSelected: ShowDialog Error: " + _message)));
    }

    private void MenuAddFromLibrary()
    {
      Command.execute("open_marketplace", (object) "assets");
    }

    private void MenuImportExtension()
    {
      IOpenFileDialog openFileDialog = FileSystem.OpenFileDialog();
      openFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_Info", "GMEZ"), "*.gmez"));
      openFileDialog.MultiSelect = false;
      openFileDialog.InitialDirectory = (string) null;
      openFileDialog.ShowDialog((FileOpCompleteCallback) ((_filename, _user) =>
      {
        _filename.ToString();
      }), (FileOpErrorCallback) ((_result, _message, _userData) => Log.WriteLine(eLog.Critical, "MenuImportExtension: ShowDialog Error: " + _message)));
    }

    /// <summary>
    /// Adds a folder named "group0", "group1" and so on, or "&lt;search&gt;_group0" while filtered,
    /// under the nearest folder. Both folders are saved, the new folder is registered with source
    /// control, and rename starts once that action completes.
    /// </summary>
    private void MenuAddDirectory()
    {
      GMFolder_Controller _folder = (GMFolder_Controller) null;
      string _name;
      string _modelName;
      string _defaultName = "group";
      ResourceTreeView _owner;
      ResourceTreeViewNode _parent;
      if (this.TreeIsFiltered)
      {
        _defaultName = this.SearchString + "_group";
        // While filtered, the owner is the real view tree, and a selected view root counts as no
        // parent.
        _owner = this.m_viewtrees[this.CurrentResourceViewName];
        GMFolder_Controller tag;
        if (this.m_currentTree.SelectedNode != null)
          tag = this.m_currentTree.SelectedNode.Tag as GMFolder_Controller;
        else
          tag = ResourceManager.GetRootFolderByViewName(this.CurrentResourceViewName);
        _parent = tag != null && (tag.filterType == "root" || tag.filterType == "user") ? (ResourceTreeViewNode) null : _owner.FindNodeFromTag(tag);
      }
      else
      {
        _owner = this.m_currentTree;
        _parent = this.m_currentTree.SelectedNode as ResourceTreeViewNode;
      }
      while (_parent != null && !(_parent.Tag is GMFolder_Controller))
        _parent = this.GetParentNode(_parent.TagAsController.id);
      // With no parent folder the new folder goes under the view root with an empty filterType.
      // Otherwise it inherits the filterType of the nearest folder ancestor, where a room stands
      // for its "<room id>-room" folder.
      if (_parent == null)
      {
        _folder = ResourceManager.GetRootFolderByViewName(this.CurrentResourceViewName);
        _name = this.GetUniqueFolderName(_folder, _defaultName);
        _modelName = "";
      }
      else
      {
        for (TreeViewNode _node = _parent; _folder == null && _node != null; _node = _node.ParentNode)
        {
          _folder = _node.Tag as GMFolder_Controller;
          if (_folder == null && _node.Tag is GMRoom_Controller room)
            _folder = ResourceManager.RetrieveResourceByName(room.id.ToString() + "-room") as GMFolder_Controller;
        }
        _name = this.GetUniqueFolderName(_folder, _defaultName);
        _modelName = _folder != null ? _folder.filterType : "";
      }
      if (_folder == null)
        return;
      GMFolder_Controller parentFolder = ResourceManager.AddFolderResource(_folder, _name, _modelName);
      ResourceTreeViewNode _treeNode = this.m_currentTree.FindNodeFromTag(parentFolder);
      if (_treeNode != null)
        _owner.SelectNode((TreeViewNode) _treeNode, true, true, false);
      IDE.SaveSelectedResources(new List<GMResource_Controller>()
      {
        (GMResource_Controller) parentFolder,
        (GMResource_Controller) _folder
      }, (Action<bool>) null);
      SourceControlAction sourceControlAction = new SourceControlAction("ResourceTree:AddFolderResource", (object) null);
      sourceControlAction.AddToRepository(new List<string>()
      {
        ResourceManager.GetFolderPath(parentFolder.id)
      });
      // A folder under the included files also gets a matching directory added to source control.
      if (ResourceManager.IsDatafileDiskFolder(parentFolder))
      {
        string str = _owner.GetFolderPath(_parent);
        string datafilesFolder = ResourceHelper.GetFolderName(eResource.eRsc_datafile);
        string directory = RalvoVel.Combine("${project_dir}", datafilesFolder, str, parentFolder.folderName);
        sourceControlAction.AddDirectory(directory);
      }
      sourceControlAction.OnCompleted += (SourceControlActionComplete) ((_description, _userdata) => this.MenuRename());
      sourceControlAction.End(true);
    }

    /// <summary>
    /// The popup is refreshed against the real view tree, and the filtered tree is then restored if
    /// it was showing.
    /// </summary>
    private void MenuAddFromDefaultView()
    {
      bool treeIsFiltered = this.TreeIsFiltered;
      this.SelectCurrentTreeView(true);
      this.m_FromDefaultViewPopup.RefreshPopup(this.m_defaultTree, this.m_currentTree);
      if (treeIsFiltered)
        this.SelectTreeView(this.m_filteredTree, true);
      this.m_FromDefaultViewPopup.ShowPopup((Action<GMResource_Controller>) (_resourceToAdd =>
      {
        GMFolder_Controller gmFolderController = (this.m_currentTree.SelectedNode ?? (TreeViewNode) this.m_currentTree.RootNode).Tag as GMFolder_Controller ?? ResourceManager.GetRootFolderByViewName(this.CurrentResourceViewName);
        if (_resourceToAdd is GMFolder_Controller _folder)
          this.AddFolderToFolder(_folder, gmFolderController);
        else
          this.AddResourceToFolder(_resourceToAdd, gmFolderController);
      }));
    }

    /// <summary>
    /// Appends a counter that starts at 0 until no folder child of the parent has that exact name.
    /// For example, with group0 and group1 present the result is group2.
    /// </summary>
    private string GetUniqueFolderName(GMFolder_Controller parentFolder, string defaultName)
    {
      string str1 = string.Empty;
      bool _exists = false;
      int _count = 0;
      do
      {
        _exists = false;
        str1 = defaultName + _count.ToString();
        foreach (Guid child in parentFolder.children)
        {
          if (ResourceManager.RetrieveResourceController(child) is GMFolder_Controller gmFolderController && gmFolderController.folderName == str1)
          {
            _exists = true;
            break;
          }
        }
        ++_count;
      }
      while (_exists);
      return str1;
    }

    /// <summary>
    /// Pre-order collection that skips nodes already in the list.
    /// </summary>
    private void CollectChildNodes(TreeViewNode _node, ICollection<TreeViewNode> _list)
    {
      if (!_list.Contains(_node))
        _list.Add(_node);
      foreach (TreeViewNode node in _node.Nodes)
        this.CollectChildNodes(node, _list);
    }

    /// <summary>
    /// Counts parent steps from the leaf up to the root. The leaf must lie inside the root's
    /// subtree.
    /// </summary>
    private int GetDepth(TreeViewNode _root, TreeViewNode _leaf)
    {
      int depth = 0;
      while (_root != _leaf)
      {
        _leaf = _leaf.ParentNode;
        ++depth;
      }
      return depth;
    }

    /// <summary>
    /// Switches the selected script between its visual and code forms; converting away from the
    /// visual form asks for confirmation. Conversion runs only after the incremental save reports
    /// success, through a handler that removes itself, and stops if the script path is empty.
    /// </summary>
    private void MenuDndToScript()
    {
      GMScript_Controller _script = (GMScript_Controller) null;
      TreeViewNode selectedNode = this.m_currentTree.SelectedNode;
      if (selectedNode != null)
        _script = selectedNode.Tag as GMScript_Controller;
      if (_script == null)
        return;
      System.Action doConvert = (System.Action) (() =>
      {
        IDE.OnProjectSaved += (Action<bool>) (_success =>
        {
          IDE.OnProjectSaved.RemoveThis();
          if (!_success)
            return;
          string _scriptPath = ResourceManager.GetScriptPath(_script.id);
          if (string.IsNullOrEmpty(_scriptPath))
            return;
          DocumentTabItem documentTab = DocumentTabItem.FindDocumentTab(_scriptPath);
          TabItem workspace = documentTab == null ? (TabItem) null : this.m_WindowManager.FindContainingWorkspace((GUIBase) documentTab);
          this.DoConvertDnDOrScript(workspace, _script.IsDnD, _scriptPath, _script.id, Guid.Empty);
        });
        IDE.SaveProjectIncremental((Action<bool>) null);
      });
      if (_script.IsDnD)
        ConfirmDialog.ShowDialog("OKCancelDialog", (ConfirmDialog.ConfirmDialogResult) (_result =>
        {
          if (_result != ConfirmDialog.eResult.Confirm)
            return;
          doConvert();
        }), "GMLVisualConvert_Warning", "GMLVisualConvert_WarningTitle", "cloud.Resource Tree.Confirm Dialogs.convertDnDConfirm", true, -1, (string[]) null, false);
      else
        doConvert();
    }

    /// <summary>
    /// A visual script is converted, marked as code and its tabs closed. A code script has its tabs
    /// closed and is then marked as visual. In both cases an editor window is reopened in the
    /// workspace that held the tab, or in the current one, when any tab was closed.
    /// </summary>
    private void DoConvertDnDOrScript(
      TabItem _workspace,
      bool _isDnD,
      string _filename,
      Guid _id,
      Guid _subresource)
    {
      if (_isDnD)
      {
        DnDManager.ConvertDocument(_filename, eDnDConversionFlags.TryOpenScript, (Action<string>) (_converted =>
        {
          ResourceManager.SetDnD(_id, _subresource, false);
          DocumentTabItem.CloseTabs(_filename, (Action<bool>) (_closedAny =>
          {
            if (!_closedAny)
              return;
            DocumentWindow.FindOrCreateEditorWindow(out bool _, _workspace ?? this.m_WindowManager.CurrentWorkspace, false, false);
          }));
        }));
      }
      else
      {
        DocumentTabItem.CloseTabs(_filename, (Action<bool>) (_closedAny =>
        {
          ResourceManager.SetDnD(_id, _subresource, true);
          if (!_closedAny)
            return;
          DocumentWindow.FindOrCreateEditorWindow(out bool _, _workspace ?? this.m_WindowManager.CurrentWorkspace, false, false);
        }));
      }
    }

    /// <summary>
    /// The selected subtrees are sorted deepest first so that children go before their parents. The
    /// confirmation names the first selected node. Items leave this view's folders, folders are
    /// deleted, and other resources are not deleted.
    /// </summary>
    private void MenuRemoveFromView()
    {
      List<TreeViewNode> _selectedNodes = new List<TreeViewNode>();
      List<ResourceTreeViewNode> selectedNodes = this.m_currentTree.GetSelectedNodes();
      foreach (ResourceTreeViewNode _node in selectedNodes)
        this.CollectChildNodes((TreeViewNode) _node, (ICollection<TreeViewNode>) _selectedNodes);
      _selectedNodes.Sort((Comparison<TreeViewNode>) ((t1, t2) => this.GetDepth((TreeViewNode) this.m_currentTree.RootNode, t2) - this.GetDepth((TreeViewNode) this.m_currentTree.RootNode, t1)));
      string[] _locArgs = new string[2]
      {
        selectedNodes[0].Label.Caption,
        this.CurrentResourceViewName
      };
      ResourceTree.PresentConfirmationDialog(this, "ResourceNode_RemoveFromView_Confirm", _locArgs, "cloud.Resource Tree.Confirm Dialogs.resourceDeleteConfirm", (Action) (() =>
      {
        GMFolder_Controller rootResourceFolder = ResourceManager.GetRootFolderByViewName(this.CurrentResourceViewName);
        foreach (TreeViewNode _treeViewNode in _selectedNodes)
        {
          GMFolder_Controller _folder;
          if (_treeViewNode.Tag is GMResource_Controller tag)
          {
            if (ResourceManager.RetrieveParentContainer((GMResource_Controller) rootResourceFolder, tag.id) is GMFolder_Controller gmFolderController)
            {
              List<Guid> children = gmFolderController.children;
              children.Remove(tag.id);
              gmFolderController.children = children;
            }
          }
          _folder = _treeViewNode.Tag as GMFolder_Controller;
          if (_folder != null)
            ResourceManager.DeleteResource(_folder.id, true, true, false);
          this.m_currentTree.RemoveNode(_treeViewNode);
        }
        this.m_FromDefaultViewPopup.RemovedFromView(_selectedNodes);
      }));
    }

    /// <summary>
    /// User views only. The id goes into the Default view's folder for the resource's type, right
    /// after _nodeToPlaceUnder when given. For example, [a,b,c] placed under b gives [a,b,new,c];
    /// an anchor that is not found makes the id go to the end.
    /// </summary>
    private void AddToDefaultView(
      GMResource_Controller newResource,
      TreeViewNode _nodeToPlaceUnder = null)
    {
      if (!ResourceTree.IsUserView(this.CurrentResourceViewName))
        return;
      ResourceTreeViewNode rootNodeFromModelName = this.m_defaultTree.FindRootNodeFromModelName(newResource.modelName);
      if (!(rootNodeFromModelName.Tag is GMFolder_Controller tag))
        return;
      List<Guid> children = tag.children;
      if (_nodeToPlaceUnder != null)
      {
        int index;
        for (index = 0; index < children.Count; ++index)
        {
          if (children[index] == (_nodeToPlaceUnder.Tag as GMResource_Controller).id)
            break;
        }
        ++index;
        if (index < children.Count)
          children.Insert(index, newResource.id);
        else
          children.Add(newResource.id);
      }
      else
        children.Add(newResource.id);
      tag.children = children;
    }

    /// <summary>
    /// Adds the "default" config first and stops if that fails. Each config stack is reversed and
    /// walked from its second element, with every config added under the previous one, once across
    /// all configs. For example, a reversed stack of default, A, B puts A under default and B under
    /// A.
    /// </summary>
    private void SetupConfigs()
    {
      List<string> stringList = new List<string>();
      if (this.ConfigAdded("default", (string) null) == null)
        return;
      stringList.Add("default");
      foreach (string availableConfig in ConfigTree.GetAvailableConfigs())
      {
        IEnumerable<string> strings = (IEnumerable<string>) ConfigTree.GetConfigStack(availableConfig).Reverse<string>();
        for (int index = 1; index < strings.Count<string>(); ++index)
        {
          string str = strings.ElementAt<string>(index);
          if (!stringList.Contains(str))
          {
            this.ConfigAdded(str, strings.ElementAt<string>(index - 1));
            stringList.Add(str);
          }
        }
      }
    }

    /// <summary>
    /// Works only while the default tree is current. The parent is the config root or the named
    /// parent config's node. Adding a config twice is logged and refused. Double-clicking the new
    /// node saves the project, then switches to that config.
    /// </summary>
    private ResourceTreeViewNode ConfigAdded(string _configName, string _parentConfigName)
    {
      StudioConsole.WriteLine("Added config {0}", (object) _configName);
      if (this.m_defaultTree == null || this.m_defaultTree != this.m_currentTree)
        return (ResourceTreeViewNode) null;
      ResourceTreeViewNode parentNodeToAddTo = this.m_defaultTree.FindRootNodeFromType(eResource.eRsc_Config);
      if (parentNodeToAddTo == null)
        return (ResourceTreeViewNode) null;
      if (_parentConfigName != null)
        parentNodeToAddTo = this.m_defaultTree.FindNodeFromTag(_parentConfigName);
      if (this.m_defaultTree.FindNodeFromTag(_configName) != null && parentNodeToAddTo != null)
      {
        Log.WriteLine(eLog.Default, "Trying to add config '" + _configName + "', parent '" + _parentConfigName + "' to the resource view twice");
        return (ResourceTreeViewNode) null;
      }
      ResourceTreeViewNode newNode = this.m_defaultTree.AddConfigTreeNode(parentNodeToAddTo, _configName);
      newNode.OnMouseLeftDoubleClick += (MouseCallback) ((_mx, _my, _butt) => IDE.SaveProjectIncremental((Action<bool>) (_success =>
      {
        if (!_success)
          return;
        ConfigTree.SetConfig(newNode.Tag as string);
      })));
      if (parentNodeToAddTo != null && parentNodeToAddTo != this.m_defaultTree.FindRootNodeFromType(eResource.eRsc_Config))
        parentNodeToAddTo.Expand();
      return newNode;
    }

    /// <summary>
    /// When the menu opens, rename and delete are disabled for "default" or a non-config node.
    /// Promote is enabled only when the config stack holds at least three entries; a stack of
    /// default, A, B for B enables it.
    /// </summary>
    private void SetupConfigNodeMenu()
    {
      this.ConfigNodeMenu = new ContextMenu();
      this.ConfigNodeMenu.AddLocalisedEntry("Button_Add", new ButtonClick(this.AddConfig));
      MenuEntry rename = this.ConfigNodeMenu.AddLocalisedEntry("Button_Rename", new ButtonClick(this.RenameConfig));
      MenuEntry delete = this.ConfigNodeMenu.AddLocalisedEntry("Button_Delete", new ButtonClick(this.DeleteConfig));
      this.ConfigNodeMenu.AddSeparator();
      MenuEntry absorb = this.ConfigNodeMenu.AddLocalisedEntry("Configurations_Promote", new ButtonClick(this.AbsorbParentConfig));
      this.ConfigNodeMenu.OnActiveStateChange += (ButtonStateChange) (_state =>
      {
        if (!_state)
          return;
        ResourceTreeViewNode selectedNode = this.m_currentTree.SelectedNode as ResourceTreeViewNode;
        bool flag = !(selectedNode.Tag is string tag) || tag.Equals((object) "default");
        delete.Active = !flag;
        rename.Active = !flag;
        absorb.Active = true;
        if (ConfigTree.GetConfigStack(selectedNode.Label.Caption).Count >= 3)
          return;
        absorb.Active = false;
      });
    }

    /// <summary>
    /// The edit entry reads "Edit all" when the selected option node is a folder.
    /// </summary>
    private void SetupOptionNodeMenu()
    {
      this.OptionNodeMenu = new ContextMenu();
      MenuEntry openProperties = this.OptionNodeMenu.AddLocalisedEntry("ResourceNode_Edit", new ButtonClick(this.MenuOpenAll));
      this.OptionNodeMenu.AddLocalisedEntry("ResourceNode_OpenInExplorer", (string) null, "${open_in_explorer}", new ButtonClick(this.OpenInExplorer));
      this.OptionNodeMenu.OnActiveStateChange += (ButtonStateChange) (_state =>
      {
        if (!_state)
          return;
        ResourceTreeViewNode selectedNode = this.m_currentTree.SelectedNode as ResourceTreeViewNode;
        openProperties.LocalisedLabel = selectedNode.Tag is GMFolder_Controller ? "ResourceNode_EditAll" : "ResourceNode_Edit";
      });
    }

    private void GetFlatList(ResourceTreeViewNode _node, List<ResourceTreeViewNode> _nodeList)
    {
      _nodeList.Add(_node);
      foreach (TreeViewNode node in _node.Nodes)
        this.GetFlatList(node as ResourceTreeViewNode, _nodeList);
    }

    /// <summary>
    /// Syncs the config subtree with the available list, starting from the config root's first
    /// child. Missing configs are added under the second element of their stack, vanished ones are
    /// removed, tags follow the label captions, and moved configs are reparented. The layout then
    /// refreshes and the search reruns.
    /// </summary>
    private void OnConfigsUpdated(List<string> _availableConfigs)
    {
      if (this.m_defaultTree != null)
      {
        ResourceTreeViewNode rootNodeFromType = this.m_defaultTree.FindRootNodeFromType(eResource.eRsc_Config);
        List<ResourceTreeViewNode> nodeList = new List<ResourceTreeViewNode>();
        this.GetFlatList(rootNodeFromType.Nodes[0] as ResourceTreeViewNode, nodeList);
        foreach (string c in _availableConfigs.Where<string>((Func<string, bool>) (c => nodeList.FirstOrDefault<ResourceTreeViewNode>((Func<ResourceTreeViewNode, bool>) (n => n.Label.Caption.Equals(c))) == null)))
        {
          Stack<string> configStack = ConfigTree.GetConfigStack(c);
          ResourceTreeViewNode addedNode = this.ConfigAdded(c, configStack.ElementAt<string>(1));
          if (addedNode != null)
            nodeList.Add(addedNode);
        }
        foreach (ResourceTreeViewNode _node in nodeList.Where<ResourceTreeViewNode>((Func<ResourceTreeViewNode, bool>) (n => !_availableConfigs.Contains(n.Label.Caption))).ToList<ResourceTreeViewNode>())
        {
          this.m_defaultTree.RemoveNode((TreeViewNode) _node);
          nodeList.Remove(_node);
        }
        foreach (ResourceTreeViewNode _ctrl in nodeList)
        {
          if (!_ctrl.Tag.Equals((object) _ctrl.Label.Caption))
            _ctrl.Tag = (object) _ctrl.Label.Caption;
        }
        foreach (ResourceTreeViewNode _node in nodeList)
        {
          if (!(_node.Tag as string).Equals("default"))
          {
            Stack<string> configStack = ConfigTree.GetConfigStack(_node.Tag as string);
            if (_node.ParentNode is ResourceTreeViewNode parentNode && !(parentNode.Tag as string).Equals(configStack.ElementAt<string>(1)))
            {
              parentNode.RemoveNode((TreeViewNode) _node);
              ResourceTreeViewNode newParentNode = this.m_defaultTree.FindNodeFromTag(configStack.ElementAt<string>(1));
              newParentNode.Nodes.Add((TreeViewNode) _node);
              _node.ParentNode = (TreeViewNode) newParentNode;
            }
          }
        }
        this.m_defaultTree.RequestUpdateTreeLayout();
        if (this.CurrentSearchList == null)
          return;
        this.ResourceTree_SearchTree(this.SearchString, this.WholeWordMatch, this.TreeIsFiltered);
      }
    }

    /// <summary>
    /// The new config is based on the selected config, or on "default" when the selection is not a
    /// config. After the dialog, the new node is found and selected.
    /// </summary>
    private void AddConfig()
    {
      ResourceTreeViewNode selectedNode = this.m_currentTree.SelectedNode as ResourceTreeViewNode;
      string _configName = "default";
      if (selectedNode.Tag is string)
        _configName = selectedNode.Label.Caption;
      this.m_ConfigManager.AddConfigDialog(_configName, (Action<string>) (_newconfigname =>
      {
        ResourceTreeViewNode rootNodeFromType = this.m_defaultTree.FindRootNodeFromType(eResource.eRsc_Config);
        this.SelectConfig(_newconfigname, rootNodeFromType);
      }));
    }

    /// <summary>
    /// Depth-first search by caption that expands the containing parent and selects the match
    /// without starting a rename.
    /// </summary>
    private void SelectConfig(string _configName, ResourceTreeViewNode _rootNode)
    {
      if (_rootNode.Nodes == null)
        return;
      foreach (ResourceTreeViewNode node in _rootNode.Nodes)
      {
        if (node.Label.Caption == _configName)
        {
          if (!_rootNode.Expanded)
            _rootNode.Expand();
          this.SelectNode(node, false);
          break;
        }
        this.SelectConfig(_configName, node);
      }
    }

    private void RenameConfig()
    {
      ResourceTreeViewNode selectedNode = this.m_currentTree.SelectedNode as ResourceTreeViewNode;
      this.m_ConfigManager.RenameConfig(selectedNode.Label);
    }

    private void DeleteConfig()
    {
      ResourceTreeViewNode selectedNode = this.m_currentTree.SelectedNode as ResourceTreeViewNode;
      this.m_ConfigManager.LaunchDeleteConfirm(selectedNode.Label.Caption);
    }

    /// <summary>
    /// Cancel and No are logged as a decline; any other non-Confirm result is ignored silently.
    /// </summary>
    private void AbsorbParentConfig() => ConfirmDialog.ShowDialog("OKCancelDialog", (ConfirmDialog.ConfirmDialogResult) (_res =>
    {
      switch (_res)
      {
        case ConfirmDialog.eResult.Confirm:
          ResourceTreeViewNode selectedNode = this.m_currentTree.SelectedNode as ResourceTreeViewNode;
          this.m_ConfigManager.AbsorbParentConfig(selectedNode.Label.Caption);
          return;
        case ConfirmDialog.eResult.Cancel:
        case ConfirmDialog.eResult.No:
          break;
        default:
          return;
      }
      Log.WriteLine(eLog.Default, "User declined to promote a config...");
    }), "Configurations_ConfirmPromote");

    /// <summary>
    /// A null window makes repeat calls no-ops. Event handlers and menus are released, and the
    /// window callbacks are unhooked before Close so closing does not call back into this method.
    /// The window is closed only if it is not already closing.
    /// </summary>
    private void OnCloseResourceTree()
    {
      if (this.m_ResourceWindow == null)
        return;
      PluginManager.DeactivateModule(this.GetType(), (IModule) this);
      this.m_ConfigManager.Shutdown();
      IDE.OnCompleteLayoutRestore -= new Action(this.OnCompleteLayoutRestore);
      ResourceManager.OnAdd -= new NewResourceDelegate(this.OnResourceAdded);
      ResourceManager.OnRemove -= new RemoveResourceDelegate(this.OnResourceRemoved);
      ResourceManager.OnConfigsChanged -= new Action<List<string>>(this.OnConfigsUpdated);
      ResourceManager.OnViewRenamed -= new ResourceManager.ViewRenamed(this.OnViewRenamed);
      ResourceManager.OnViewsUpdated -= new ResourceManager.ViewsUpdated(this.OnPopulateViewSelector);
      this.NodeMenu.Destroy();
      this.m_CreateSubMenu.Destroy();
      this.ConfigNodeMenu.Destroy();
      this.OptionNodeMenu.Destroy();
      this.m_ResourceWindow.OnCloseComplete -= new OnCloseDelegate(this.OnCloseResourceTree);
      this.m_ResourceWindow.OnDestroyed -= new DestroyedCallback(this.OnResourceTreeWindowDestroyed);
      if (!this.m_ResourceWindow.Closing)
        this.m_ResourceWindow.Close(eWindowCloseReason.Manual);
      this.m_ResourceWindow = (Window) null;
    }

    private void OnResourceTreeWindowDestroyed(GUIBase _g) => this.OnCloseResourceTree();

    /// <summary>
    /// Only a gained focus on a live, undisposed instance is recorded.
    /// </summary>
    private void OnResourceTreeFocused(bool _focus)
    {
      if (!_focus || this.disposed || this.m_ResourceWindow.Destroyed)
        return;
      ResourceTree.MostRecentlyFocused = this;
    }

    /// <summary>
    /// Lowercases the search, stores its parameters and returns to the real view without searching
    /// again. Blank text ends the search with CurrentSearchList null. Otherwise matches are
    /// collected, optionally copied into the filtered tree, and a result is selected relative to
    /// the previous selection.
    /// </summary>
    internal void ResourceTree_SearchTree(
      string _search,
      bool _wholeWord,
      bool _filterTree,
      int _move = 0)
    {
      _search = _search.ToLower();
      TreeViewNode selectedNode = this.m_currentTree.SelectedNode;
      this.CurrentSearchList = (List<TreeViewNode>) null;
      this.SearchString = _search;
      this.WholeWordMatch = _wholeWord;
      this.TreeIsFiltered = _filterTree;
      this.m_treepanel.RemoveGadget((GUIBase) this.m_nothingFoundLabel);
      this.SelectCurrentTreeView(true);
      if (string.IsNullOrWhiteSpace(_search))
        return;
      this.CurrentSearchList = new List<TreeViewNode>();
      List<TreeViewNode> _filterNodes = new List<TreeViewNode>();
      this.BuildSearchResultList(this.m_currentTree.RootNode, _search, _wholeWord, _filterNodes);
      if (_filterTree)
      {
        if (this.m_filteredTree == null)
        {
          this.m_filteredTree = new ResourceTreeView(this);
          this.m_filteredTree.TreeNodeScale = this.CurrentScale;
          this.m_filteredTree.SetItemScale((int) this.CurrentScale);
          this.m_treepanel.AddGadget((GUIBase) this.m_filteredTree);
        }
        // The original matches are kept aside, and CurrentSearchList is refilled with their
        // filtered-tree copies so that next and previous move through the visible tree.
        List<TreeViewNode> _searchNodes = new List<TreeViewNode>((IEnumerable<TreeViewNode>) this.CurrentSearchList);
        this.CurrentSearchList = new List<TreeViewNode>();
        this.m_filteredTree.ClearTreeView();
        this.BuildFilteredTree(this.m_currentTree.RootNode, (TreeViewNode) null, _filterNodes, _searchNodes);
        if (this.m_filteredTree.Nodes != null)
        {
          if (this.m_filteredTree.Nodes.Count > 0)
          {
            // The first filtered node shows its folder name followed by the localised "FILTERED"
            // in brackets; an empty result shows the "nothing found" label.
            if (this.m_filteredTree.Nodes[0] is ResourceTreeViewNode firstNode && firstNode.Tag is GMFolder_Controller tag)
              firstNode.Label.Caption = string.Format("{0} ({1})", (object) tag.folderName, (object) Language.GetString("FILTERED"));
          }
          else
            this.m_treepanel.AddGadget((GUIBase) this.m_nothingFoundLabel);
        }
        this.SelectTreeView(this.m_filteredTree, true);
      }
      this.SelectSearchResult(selectedNode, _move);
    }

    /// <summary>
    /// Post-order walk that returns true when the node or any descendant matches. Unfiltered, it
    /// expands branches holding matches and collapses the rest, except the root. Filtered, it
    /// records the nodes on match paths for BuildFilteredTree; only nodes with a Nodes list are
    /// recorded.
    /// </summary>
    private bool BuildSearchResultList(
      TreeViewNode _node,
      string _search,
      bool _wholeWord,
      List<TreeViewNode> _filterNodes)
    {
      bool flag1 = false;
      if (_node != null)
      {
        if (ResourceTree.MatchesFilter(_search, _wholeWord, _node as ResourceTreeViewNode))
        {
          this.CurrentSearchList.Add(_node);
          flag1 = true;
        }
        if (_node.Nodes != null)
        {
          bool flag2 = false;
          foreach (TreeViewNode node in _node.Nodes)
            flag2 |= this.BuildSearchResultList(node, _search, _wholeWord, _filterNodes);
          if (!this.TreeIsFiltered)
          {
            if (flag2)
              _node.Expand();
            else if (_node != this.m_currentTree.RootNode)
              _node.Collapse();
          }
          else if (flag2 | flag1)
            _filterNodes.Add(_node);
          flag1 |= flag2;
        }
      }
      return flag1;
    }

    /// <summary>
    /// Copies only recorded nodes, removing each on use so it is copied once. The copy type follows
    /// the tag: folder, resource or config name. The source root has no copy, so its children
    /// become top-level nodes, and matched nodes are replaced in CurrentSearchList by their copies.
    /// </summary>
    private void BuildFilteredTree(
      TreeViewNode _node,
      TreeViewNode _parentNode,
      List<TreeViewNode> _filteredNodes,
      List<TreeViewNode> _searchNodes)
    {
      if (_node == null)
        return;
      if (!_filteredNodes.Contains(_node))
        return;
      _filteredNodes.Remove(_node);
      GMFolder_Controller tag1 = _node.Tag as GMFolder_Controller;
      GMResource_Controller tag2 = _node.Tag as GMResource_Controller;
      string tag3 = _node.Tag as string;
      ResourceTreeViewNode _parentNode1 = (ResourceTreeViewNode) null;
      if (tag1 != null)
        _parentNode1 = this.m_filteredTree.AddFolderNode(tag1, _parentNode, -1);
      else if (tag2 != null)
        _parentNode1 = this.m_filteredTree.AddResourceNode(tag2.name, tag2, _parentNode, true, null);
      else if (tag3 != null)
        _parentNode1 = this.m_filteredTree.AddConfigTreeNode(_parentNode, tag3);
      if (_parentNode1 == null && _node != this.m_currentTree.RootNode)
        return;
      if (_searchNodes.Contains(_node))
      {
        this.CurrentSearchList.Add((TreeViewNode) _parentNode1);
        _searchNodes.Remove(_node);
      }
      if (_node.Nodes != null)
      {
        foreach (TreeViewNode node in _node.Nodes)
          this.BuildFilteredTree(node, (TreeViewNode) _parentNode1, _filteredNodes, _searchNodes);
      }
      if (_parentNode1 == null || _parentNode1.Nodes.Count <= 0)
        return;
      _parentNode1.Expand();
    }

    /// <summary>
    /// Finds the previous selection among the results by tag, which also works across the real and
    /// filtered trees. When it is not found, the start is index 0 and Next does not advance, so the
    /// first result is picked. Negative remainders wrap: with 4 results at index 0, moving -1 gives
    /// -1 % 4 = -1, then 3.
    /// </summary>
    private void SelectSearchResult(TreeViewNode _previousSelection, int _move)
    {
      int count = this.CurrentSearchList.Count;
      if (count == 0)
      {
        this.m_currentTree.ClearSelectedNodes();
      }
      else
      {
        object selectedTag = _previousSelection != null ? _previousSelection.Tag : (object) null;
        int index = selectedTag == null ? -1 : this.CurrentSearchList.FindIndex((Predicate<TreeViewNode>) (_node => _node.Tag == selectedTag));
        if (index < 0)
        {
          index = 0;
          if (_move > 0)
            _move = 0;
        }
        index = (index + _move) % count;
        if (index < 0)
          index = count + index;
        TreeViewNode currentSearch = this.CurrentSearchList[index];
        this.m_currentTree.SelectNode(currentSearch, true, true, false);
        if (currentSearch.Nodes.Count <= 0)
          return;
        currentSearch.Expand();
      }
    }

    /// <summary>
    /// A null node or a node without a label never matches.
    /// </summary>
    internal static bool MatchesFilter(
      string _search,
      bool _wholeWord,
      ResourceTreeViewNode _node)
    {
      return _node != null && _node.Label != null && ResourceTree.MatchesFilter(_search, _wholeWord, _node.Label.Caption);
    }

    /// <summary>
    /// The name is lowercased; callers pass an already lowercased search. Whole-word mode uses
    /// regex word boundaries around the escaped text, so "player" matches "obj player" and
    /// "obj-player" but not "obj_player", since underscore counts as a word character.
    /// </summary>
    internal static bool MatchesFilter(string _search, bool _wholeWord, string _resourceName)
    {
      if (string.IsNullOrWhiteSpace(_resourceName))
        return false;
      _resourceName = _resourceName.ToLower();
      return !_wholeWord ? _resourceName.Contains(_search) : Regex.IsMatch(_resourceName, "\\b" + Regex.Escape(_search) + "\\b");
    }

    [Function("close_resource_tree", "close_project_layout", "Close the resource tree", "function", null)]
    public void close_resource_tree() => this.OnCloseResourceTree();

    /// <summary>
    /// A folder opens the directory for its filterType, and a resource opens its resource
    /// directory. Duplicates collapse in the set, and the project directory opens when nothing
    /// qualifies.
    /// </summary>
    [Function("open_in_explorer", "", "open the selected resources in explorer/finder", "command", null)]
    [InputDefault("SHIFT+O", "Open In Explorer")]
    public void OpenInExplorer()
    {
      HashSet<string> stringSet = new HashSet<string>();
      foreach (TreeViewNode selectedNode in this.m_currentTree.SelectedNodes)
      {
        if (selectedNode != null)
        {
          if (selectedNode.Tag is GMFolder_Controller tag)
          {
            string _folder = RalvoVel.Combine("${project_dir}", ResourceHelper.GetFolderNameFromModelName(tag.filterType));
            stringSet.Add(_folder);
          }
          else if (selectedNode.Tag is GMResource_Controller tag1)
          {
            string _folder = RalvoVel.Combine("${project_dir}", tag1.resourceDirectory());
            stringSet.Add(_folder);
          }
        }
      }
      if (stringSet.Count == 0)
      {
        FileSystem.OpenLocation("${project_dir}");
      }
      else
      {
        foreach (string _folder in stringSet)
          FileSystem.OpenLocation(_folder);
      }
    }

    /// <summary>
    /// Clears the selection so imported resources fall back to their type folders. ImportSetFolder
    /// selects a destination folder, which AddResourceToTree then prefers during the batch import.
    /// </summary>
    [Function("importing_extension_resources", "", "", "command", null)]
    public void ImportProjectBegin() => this.m_currentTree.ClearSelectedNodes();

    [Function("set_import_folder", "", "", "command", null)]
    public void ImportSetFolder(GMFolder_Controller _destFolder)
    {
      if (this.m_currentTree == null)
        return;
      ResourceTreeViewNode node = this.m_currentTree.FindNodeFromTag(_destFolder);
      this.m_currentTree.SelectNode((TreeViewNode) node, false, false, false);
    }

    /// <summary>
    /// If any top-level node is expanded, everything collapses; otherwise everything expands. Only
    /// top-level nodes are checked.
    /// </summary>
    private void ExpandCollapseAll()
    {
      bool flag = true;
      foreach (TreeViewNode node in this.m_currentTree.RootNode.Nodes)
      {
        if (node.Expanded)
        {
          flag = false;
          break;
        }
      }
      if (flag)
        this.ExpandAll();
      else
        this.CollapseAll();
    }

    /// <summary>
    /// Children are expanded before their parent.
    /// </summary>
    private void ExpandAll()
    {
      Action<TreeViewNode> expandCollapseNode = (Action<TreeViewNode>) null;
      expandCollapseNode = (Action<TreeViewNode>) (_node =>
      {
        foreach (TreeViewNode node in _node.Nodes)
          expandCollapseNode(node);
        _node.Expand();
      });
      foreach (TreeViewNode node in this.m_currentTree.RootNode.Nodes)
        expandCollapseNode(node);
    }

    private void CollapseAll()
    {
      Action<TreeViewNode> expandCollapseNode = (Action<TreeViewNode>) null;
      expandCollapseNode = (Action<TreeViewNode>) (_node =>
      {
        foreach (TreeViewNode node in _node.Nodes)
          expandCollapseNode(node);
        _node.Collapse();
      });
      foreach (TreeViewNode node in this.m_currentTree.RootNode.Nodes)
        expandCollapseNode(node);
    }

    public void OnFilesDroppedOnTree(string _rootFolder, IReadOnlyList<string> _files)
    {
    }

    public bool OnFilesDroppedOnNode(
      string _rootPath,
      IReadOnlyList<string> _files,
      ResourceTreeViewNode _targetNode)
    {
      return false;
    }

    private void AddDroppedFiles(
      string _rootPath,
      List<string> _files,
      TreeViewNode _targetNode = null)
    {
    }

    /// <summary>
    /// Unsubscribes itself, so it handles a single scan. Each added file's path, less the leading
    /// "datafiles" and separator, is placed under the selected node's path. For example,
    /// "datafiles/levels/a.txt" with nothing selected goes into the "levels" folder, and a file
    /// directly in datafiles goes to the view root.
    /// </summary>
    private bool OnFileScanComplete(List<string> _addedFiles)
    {
      WindowManager.OnFileScanComplete -= new FileScanCompleteEvent(this.OnFileScanComplete);
      string path = string.Empty;
      if (this.m_currentTree.SelectedNode != null)
        path = ResourceManager.MakePath(this.CurrentResourceViewName, this.m_currentTree.SelectedNode.Tag as GMResource_Controller);
      int length = ("datafiles" + Path.DirectorySeparatorChar.ToString()).Length;
      GMFolder_Controller rootFolderByViewName = ResourceManager.GetRootFolderByViewName(this.CurrentResourceViewName);
      foreach (string addedFile in _addedFiles)
      {
        GMResource_Controller controller = ResourceManager.RetrieveResourceByName(addedFile);
        if (controller != null)
        {
          string directoryName = Path.GetDirectoryName(addedFile.Substring(length));
          string str = Path.Combine(path, directoryName);
          GMFolder_Controller gmFolderController = str == string.Empty ? rootFolderByViewName : ResourceManager.AddFolderResource(this.CurrentResourceViewName, str);
          List<Guid> children = gmFolderController.children;
          children.Add(controller.id);
          gmFolderController.children = children;
          this.OpenDroppedResource(controller);
        }
      }
      return true;
    }

    private void OpenDroppedResource(GMResource_Controller _resource)
    {
      if (!PreferencesManager.Get<bool>("cloud.General Settings.AlwaysOpenDroppedResources", false))
        return;
      ResourceHelper.OpenResourceEditor((ControllerBase) _resource, (TabItem) null);
    }

    /// <summary>
    /// Syncs the toggle with the popup after the current input pass, through a handler that removes
    /// itself. It clicks only when the states differ, which keeps the two from toggling each other
    /// repeatedly.
    /// </summary>
    protected void SearchOptions_UpdateToggle(bool _state) => WindowManager.OnPostInput += (PostInputEvent) (() =>
    {
      if (this.m_searchOptionsButton.Pressed != _state)
        this.m_searchOptionsButton.ClickButton();
      WindowManager.OnPostInput.RemoveThis();
    });

    /// <summary>
    /// The popup opens 3 units right of the button's content edge and 2 units above its bottom,
    /// with its size computed from its layout width and height.
    /// </summary>
    protected void SearchOptions_UpdatePopUp(bool _state)
    {
      if (_state)
      {
        rect absoluteContentRect = this.m_searchOptionsButton.AbsoluteContentRect;
        this.m_searchOptionsWindow.ActivateAt((point) new ipoint(absoluteContentRect.right + 3f, absoluteContentRect.bottom - 2f), (point) new ipoint(GUILayout.CalculateValue(this.m_searchOptionsWindow.Width, 0.0f, 0.0f, 1f), GUILayout.CalculateValue(this.m_searchOptionsWindow.Height, 0.0f, 0.0f, 1f)));
      }
      else
        this.m_searchOptionsWindow.DeactivatePopup();
    }

    /// <summary>
    /// Records the active gadget, or the active window when no gadget is active, along with this
    /// module as the owner.
    /// </summary>
    [Function("set_bookmark", "", "Set a bookmark", "function", null)]
    public Bookmark SetBookmark() => new Bookmark()
    {
      _gadget = this.m_WindowManager.ActiveGadget ?? this.m_WindowManager.ActiveWindow,
      _owner = (object) this
    };

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize((object) this);
    }

    /// <summary>
    /// MostRecentlyFocused is cleared even on a repeat call. Managed cleanup runs once: it closes
    /// the import failure dialog, leaves ms_modules and closes the shared confirmation dialog only
    /// when this module owns it.
    /// </summary>
    protected virtual void Dispose(bool alsoManaged)
    {
      if (ResourceTree.MostRecentlyFocused == this)
        ResourceTree.MostRecentlyFocused = (ResourceTree) null;
      if (this.disposed)
        return;
      if (alsoManaged)
      {
        if (this.m_importFailedDialog != null)
          this.m_importFailedDialog.Close(eWindowCloseReason.Manual);
        ResourceTree.ms_modules.Remove(this);
        if (ResourceTree.ms_confirmDialog != null && ResourceTree.ms_confirmDialogModule == this)
          ResourceTree.ms_confirmDialog.Close();
      }
      this.disposed = true;
    }

    ~ResourceTree() => this.Dispose(false);

    private delegate void ActionSizeChanged(int _size);
  }
}
