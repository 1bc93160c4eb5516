/*
 * Edits one timeline resource in an editor window, where a list box shows one row per moment (its
 * step number and a code description), and each row opens that moment's script in code-editor
 * windows chained off the editor. Initialise looks at its first parameter and either restores a
 * saved layout, reopens a bookmark, or opens or focuses editors for a list of resource ids; in any
 * other case it deactivates the module. Editing commands build a changed moment list and assign it
 * to the timeline, and the change callback then rebuilds the list box from that model. A static
 * copy buffer and a static map from timeline id to open editor window are shared by every
 * instance, so moments can be copied between timelines and an already open timeline is focused
 * instead of opened again.
 */
namespace SolbeTec.Plugins.CorePlugins.TimeLineEditor
{
  using global::Core.CoreOS.Input;
  using global::Core.CoreOS.System;
  using Core.Utils;
  using Core.Utils.Preferences;
  using FileAPI;
  using GUI;
  using GUI.Gadgets;
  using GUI.Gadgets.Documents;
  using User.UserPrefs;
  using Plugins.Attributes;
  using Resources;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Xml;
  using TextEditor;
  using DnD;
  using System.Text;
  using Utils;
  using FendaRen;

  [ModuleName("Timeline editor", "Allows you to edit timelines)")]
  internal class TimeLineEditorModule : IModule, IDisposable, IResourceEditor
  {
    /// <summary>
    /// Marks a place by timeline id, an optional moment event id and an optional document bookmark
    /// for the code window. Two bookmarks are equal when both ids match by == and either both
    /// document bookmarks are null or this one's reports the same window as the other's.
    /// </summary>
    public class TimelineBookmark : Bookmark, IEquatable<TimelineBookmark>
    {
      public IdReference _timelineId;
      public IdReference _eventId;
      public DocumentBookmark _event;

      public override DocumentBookmark GetDocumentBookmark() => _event;

      public override bool Equals(object obj) => Equals(obj as TimelineBookmark);

      /// <summary>
      /// XORs the two id hashes, with a null id counting as 0. The document bookmark is left out,
      /// which keeps equal bookmarks hashing equal because Equals also requires both ids to match.
      /// </summary>
      public override int GetHashCode() => ( _timelineId?.GetHashCode() ?? 0 ) ^ ( _eventId?.GetHashCode() ?? 0 );

      public bool Equals(TimelineBookmark _rhs)
      {
        if (_rhs == null)
          return false;

        if (ReferenceEquals(this, _rhs))
          return true;

        if (_timelineId == _rhs._timelineId && _eventId == _rhs._eventId)
        {
          // && binds tighter than ||, so this is true when both document bookmarks are null, or
          // when this one is non-null and isSameWindow accepts the other. If only this one is
          // null, the result is false.
          if (_event == null && _rhs._event == null || (_event != null && _event.isSameWindow(_rhs._event)))
          {
            return true;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Always returns a one-element array; when no timeline is bound, that element is null rather
    /// than the array being empty.
    /// </summary>
    public IReadOnlyList<IdReference> GetResourceIds() => new[] { m_timeline?.id };

    /// <summary>
    /// Used as the command name when registering for layout save and when registering the bookmark
    /// type.
    /// </summary>
    public string OpenCommand => "open_timeline_editor";

    public ModulePackage Package => m_ide;

    /// <summary>
    /// The setter moves the change and delete subscriptions from the old timeline to the new one,
    /// then rebinds the window to the new model. The old timeline is unsubscribed before the field
    /// changes, so it no longer calls back into this module. Assigning null, as the close handler
    /// does, leaves the window unbound.
    /// </summary>
    public GMTimeline Timeline
    {
      get => m_timeline;
      set
      {
        if (m_timeline != null)
        {
          m_timeline.StopWatchingForChange(Controller_OnChange);
          m_timeline.OnDeleted -= Controller_OnDelete;
        }

        m_timeline = value;

        if (m_timeline != null)
        {
          m_timeline.StartWatchingForChange(Controller_OnChange);
          m_timeline.OnDeleted += Controller_OnDelete;
          // assign window title
          UpdateWindowTitleBar();
        }


        // m_window is null until CreateEditorWindow has created the window; CreateEditorWindow
        // sets it before assigning Timeline so that this binding happens.
        if (m_window != null)
        {
          m_window.UnbindModelObject();

          if (m_timeline != null)
            m_window.BindModelObject(Timeline);
        }
      }
    }

    private const string EDITOR_SERIALIZED = "TimeLineEditor";
    private const string EDITOR_SERIALIZED_ID = "TimeLineEditor_Id";
    private const string EDITOR_LAYOUT = "TimeLineEditorLayout";
    private const string LISTBOXITEM_LAYOUT = "TimeLineEditor_ListBoxItem";
    private const string NAME_PROPERTY = "name";
    private const string MOMENTS_PROPERTY = "momentList";
    /// <summary>
    /// Static, so every editor instance shares one copy buffer; CopyBufferId records which timeline
    /// the buffer was filled from, and DuplicateMoments saves and restores both around its own
    /// copy.
    /// </summary>
    private static List<MomentCopy> CopyBuffer = new List<MomentCopy>();
    /// <summary>
    /// Static map from timeline id to its editor window. It is filled in CreateEditorWindow and
    /// emptied in EditorWindow_OnCloseBegin. Dictionary.Add throws on a duplicate key, so the paths
    /// that open editors look the id up first.
    /// </summary>
    private static readonly Dictionary<IdReference, Window> OpenEditors = new Dictionary<IdReference, Window>();
    /// <summary>
    /// Code-editor windows chained to this editor; OpenCodeEditor searches them for an existing tab
    /// and may reuse the first one.
    /// </summary>
    private readonly List<DocumentWindow> m_codeEditorWindows = new List<DocumentWindow>();
    private GMTimeline m_timeline;
    private ListBox m_momentsListBox;
    private Window m_window;
    private bool m_disposed;

    //-----------------------------------------------------------------------------------------------------------
    // IModule Implementation
    //
    public static void PluginInitialised()
    {
      // Registers the preferences type and caches it in a static field. The cache is reloaded
      // whenever any changed setting name contains "Timelines".
      PreferencesManager.Register(typeof(TimeLineEditorPreferences));
      m_preferences = PreferencesManager.Get<TimeLineEditorPreferences>();

      PreferencesManager.OnChange += (List<string> _settings) =>
      {
        if (_settings.Any(_s => _s.Contains("Timelines")))
          m_preferences = PreferencesManager.Get<TimeLineEditorPreferences>();
      };
    }
    ModulePackage m_ide;

    /// <summary>
    /// m_ide is stored before the parameter checks. With no package or no parameters the method
    /// returns without deactivating; otherwise the type of Params[0] chooses the mode, and every
    /// mode that does no work ends in deactivation.
    /// </summary>
    public void Initialise(ModulePackage _ide)
    {
      m_ide = _ide;

      if (_ide == null || _ide.Params == null)
        return;

      // A layout XML node means the workspace is being restored; LoadProjectLayout waits until
      // layout restore completes before creating the window.
      XmlNode layoutXml = _ide.Params[0] as XmlNode;
      if (layoutXml != null)
      {
        LoadProjectLayout(layoutXml);
        return;
      }

      TimelineBookmark bookmark = _ide.Params[0] as TimelineBookmark;
      if (bookmark != null)
      {
        GetBookmark(bookmark);
        return;
      }

      // Ids already in OpenEditors are focused and panned to, and any search result is forwarded
      // to the module that owns that window. The rest are collected to be opened.
      if (_ide.Params[0] is IReadOnlyList<IdReference> resources)
      {
        List<IdReference> resourcesToOpen = new List<IdReference>();
        // Params[1] may carry a search result and Params[2] a target workspace; both are optional
        // and checked by length.
        var searchResult = _ide.Params.Length > 1 ? _ide.Params[1] as SearchReplace.Result : null;

        foreach (IdReference resource in resources)
        {
          if (OpenEditors.TryGetValue(resource, out Window window))
          {
            _ide.WindowManager.SetFocus(window);
            _ide.WindowManager.PanToGadget(window);

            if (searchResult != null)
            {
              Command.execute_object(HighlightMomentSearchResult, window.Owner, new object[] { searchResult });
            }
          }
          else
          {
            resourcesToOpen.Add(resource);
          }
        }

        if (resourcesToOpen.Count > 0)
        {
          TabItem workspace = _ide.Params.Length > 2 ? _ide.Params[2] as TabItem : null;

          if (workspace == null)
          {
            workspace = _ide.WindowManager.CurrentWorkspace;
          }

          // This instance opens only the first id. Each remaining id is sent back through the
          // open_timeline_editor command as a one-element list, with no search result and the same
          // workspace.
          CreateEditorWindow(resourcesToOpen[0], workspace);

          if (searchResult != null)
          {
            // The new window belongs to this instance, so the highlight is targeted at this rather
            // than at a window owner.
            Command.execute_object(HighlightMomentSearchResult, this, new object[] { searchResult });
          }

          foreach (var id in resourcesToOpen.Skip(1))
          {
            Command.execute("open_timeline_editor", new List<IdReference> { id },
                null, workspace);
          }

          return;
        }
      }

      // Reached when Params[0] is of no known type, when the id list was empty, or when every id
      // was already open. For example, asking for a timeline that is already open focuses its
      // editor and then deactivates this instance.
      PluginManager.DeactivatePlugin(GetType(), this);
    }

    //-----------------------------------------------------------------------------------------------------------
    private Window CreateEditorWindow(IdReference _timeline, TabItem _workspace,
        WorkspaceChainInfo _chainInfo = null, XmlNode _layoutXml = null)
    {
      //
      // create the window
      List<IGadget> result = m_ide.WindowManager.CreateLayout(EDITOR_LAYOUT);
      // Returns null when the layout yields no gadgets or its first gadget is not a Window; later
      // steps then do nothing, and no OpenEditors entry is added.
      if (result == null || result.Count == 0)
      {
        return null;
      }

      Window newWindow = result[0] as Window;
      if (newWindow == null)
      {
        return null;
      }
      // Must come before the Timeline assignment: the setter binds the model to the window and
      // sets the title only when m_window is set.
      m_window = newWindow;

      // If the id does not resolve to a GMTimeline, Timeline becomes null and the window is left
      // unbound.
      Timeline = _timeline.resource as GMTimeline;

      //
      // subscribe to events from core gadgets
      SubscribeToGadgets(newWindow);

      //
      // set up window structure
      newWindow.OnCloseBegin += EditorWindow_OnCloseBegin;
      // Both a normal close and destruction of the window lead to the same cleanup.
      newWindow.OnDestroyed += (_) => EditorWindow_OnCloseBegin();

      m_ide.WindowManager.AddChainRoot(newWindow, _workspace);
      m_ide.WindowManager.SetFocus(newWindow);
      m_ide.WindowManager.PanToGadget(newWindow);

      if (_chainInfo != null)
      {
        m_ide.WindowManager.FindParentChain(newWindow).RestoreWorkspaceChainInfo(_chainInfo);
      }

      //
      // register for save of workspace layout
      ProjectLayout.RegisterForSave(newWindow, this, SaveProjectLayout, OpenCommand);

      //
      // handle bookmarks
      Command.execute("register_bookmark_type", this, OpenCommand);
      // Applies only bookmarks for this timeline that have no event id, i.e. those placed on the
      // editor itself; bookmarks on moment scripts are applied in OpenCodeEditor when a script is
      // opened.
      BookmarkManager.ApplyActiveBookmarks<TimelineBookmark>(newWindow, bm =>
      {
        TimelineBookmark bookmark = bm as TimelineBookmark;
        return bookmark._timelineId == _timeline
            && bookmark._eventId == null;
      });

      // Added only after the window is set up; Add throws if this id is already mapped.
      OpenEditors.Add(_timeline, newWindow);

      //
      // populate
      UpdateMomentsListBox();

      //
      // open the moment scripts
      if (_layoutXml != null)
      {
        // Only when restoring from a saved layout: the code-editor windows saved with the editor
        // are recreated and chained to it.
        RestoreDocumentWindows(_layoutXml);
      }

      return newWindow;
    }

    /// <summary>
    /// Runs as the function registered under HighlightMomentSearchResult. It restores a minimised
    /// editor, finds the row whose event id equals the result's subId and opens that moment's
    /// script. A drag-and-drop result is highlighted later, after the next layout pass or after the
    /// new window restores; a text result moves the editor straight to the matched line and
    /// character.
    /// </summary>
    [Function(HighlightMomentSearchResult, "", "Highlight timeline moment code search result", "function")]
    public void HighlightSearchTerm(SearchReplace.Result _result)
    {
      if (_result == null)
      {
        return;
      }

      if (m_window.Minimized || m_window.Minimizing)
      {
        m_window.Minimize(false);
      }

      for (int i = 0; i < m_momentsListBox.Items.Count; i++)
      {
        // Each row's Tag is the GMEvent set in CreateNewListItem, so the id comparison is against
        // the moment's event.
        if (_result.subId == ((m_momentsListBox.Items[i].Tag as GMEvent).id))
        {
          Window codeEditor = OpenCodeEditor(m_momentsListBox.Items[i],
              m_momentsListBox.Items[i].Tag as GMEvent, out bool created);

          if (codeEditor is DocumentWindow docWin)
          {
            if (!string.IsNullOrEmpty(_result.DnDHash))
            {
              // A window that already existed, or one shown fullscreen, is highlighted after the
              // next layout pass; a newly created window is highlighted once it reports being
              // restored.
              if (!created || docWin.IsFullscreen())
              {
                WindowManager.OnPostLayout += () =>
                {
                  Command.execute("highlight_dnd_node", _result.id, _result.subId, _result.DnDHash);
                  // RemoveThis makes the handler run once, so later layout passes do not repeat
                  // the highlight.
                  WindowManager.OnPostLayout.RemoveThis();
                };
              }
              else
              {
                docWin.OnRestoreWindow += () =>
                {
                  Command.execute("highlight_dnd_node", _result.id, _result.subId, _result.DnDHash);
                  docWin.OnRestoreWindow.RemoveThis();
                };
              }
            }
            else
            {
              // The tab is looked up by the moment's event id; if no text tab is found, nothing is
              // highlighted.
              TextDocumentTabItem docTab = docWin.FindDocumentTab((m_momentsListBox.Items[i].Tag as GMEvent).id,
                  default(eDocumentType)) as TextDocumentTabItem;

              if (docTab != null)
              {
                docTab.GetDocument().GotoPositionInEditor(_result.matched,
                                                  _result.lineNum, _result.charNum);

                var editor = docTab.TabPanel as TextEditorPanel;
                m_ide.WindowManager.SetFocus(editor);
              }
            }
          }

          break;
        }
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    private void SubscribeToGadgets(GUIBase _window)
    {
      // Finds the moments list box and wires each context-menu entry that exists. Entries are
      // sorted into groups that are enabled when at least one row is selected or, for merge, when
      // more than one is. If the list box or its menu is missing the method returns early, so
      // m_nameTextBox stays null and Rename does nothing.
      m_momentsListBox = _window.FindGadget<ListBox>("list_box_moments");

      if (m_momentsListBox == null)
      {
        return;
      }

      ContextMenu menu = m_momentsListBox.ContextMenu;
      if (menu == null)
      {
        return;
      }

      // Lists captured by the menu-activation handler below; only entries that were found are
      // added.
      IList<MenuEntry> toggleSingleSelection = new List<MenuEntry>();
      IList<MenuEntry> toggleMultiSelection = new List<MenuEntry>();

      // Menu - add entry
      MenuEntry menuEntry = menu.RetrieveEntry("entry_add");
      if (menuEntry != null)
      {
        menuEntry.OnButtonClick += KeyBinding_AddMoment;
      }

      //Menu - duplicate
      menuEntry = menu.RetrieveEntry("entry_duplicate");
      if (menuEntry != null)
      {
        menuEntry.OnButtonClick += DuplicateMoments;
        toggleSingleSelection.Add(menuEntry);
      }

      // Menu - merge
      menuEntry = menu.RetrieveEntry("entry_merge");
      if (menuEntry != null)
      {
        menuEntry.OnButtonClick += MergeMoments;
        toggleMultiSelection.Add(menuEntry);
      }

      // Menu - cut
      menuEntry = menu.RetrieveEntry("entry_cut");
      if (menuEntry != null)
      {
        menuEntry.OnButtonClick += CutSelectedMoments;
        toggleSingleSelection.Add(menuEntry);
      }

      // Menu - copy
      menuEntry = menu.RetrieveEntry("entry_copy");
      if (menuEntry != null)
      {
        menuEntry.OnButtonClick += delegate { CopySelectedMoments(); };
        toggleSingleSelection.Add(menuEntry);
      }

      // Menu - edit
      menuEntry = menu.RetrieveEntry("entry_edit");
      if (menuEntry != null)
      {
        menuEntry.OnButtonClick += EditSelectedMoments;
        toggleSingleSelection.Add(menuEntry);
      }

      // Menu - paste
      MenuEntry pasteEntry = menu.RetrieveEntry("entry_paste");
      m_pasteEntry = pasteEntry;
      if (pasteEntry != null)
      {
        pasteEntry.OnButtonClick += delegate { PasteCopiedMoments(); };
        // Paste is enabled from the shared buffer, which another editor instance may already have
        // filled.
        pasteEntry.Active = CopyBuffer != null && CopyBuffer.Any();
      }

      // Menu - remove
      menuEntry = menu.RetrieveEntry("entry_remove");
      if (menuEntry != null)
      {
        menuEntry.OnButtonClick += DeleteSelectedMoments;
        toggleSingleSelection.Add(menuEntry);
      }

      // Menu - select all
      MenuEntry selectAll = menu.RetrieveEntry("entry_selectall");
      if (selectAll != null)
      {
        selectAll.OnButtonClick += SelectAllMoments;
      }

      // Menu - unselect all
      menuEntry = menu.RetrieveEntry("entry_unselectall");
      if (menuEntry != null)
      {
        menuEntry.OnButtonClick += UnselectAllMoments;
        toggleSingleSelection.Add(menuEntry);
      }

      // Menu - Change moment
      menuEntry = menu.RetrieveEntry("entry_change_moment");
      if (menuEntry != null)
      {
        menuEntry.OnButtonClick += KeyBinding_ChangeMoment;
        toggleSingleSelection.Add(menuEntry);
      }

      // Menu - Convert type
      MenuEntry convertEntry = menu.RetrieveEntry("entry_converttype");
      if (convertEntry != null)
      {
        convertEntry.OnButtonClick += ConvertMoment;
        toggleSingleSelection.Add(convertEntry);
      }

      //
      // toggle which menu entries are active now we are showing the menu
      menu.OnActiveStateChange += delegate (bool _active)
      {
        // Runs each time the menu becomes active. For example, with one row selected, merge is
        // disabled and cut, copy, edit and the rest are enabled; with none selected both groups
        // are disabled. Add and paste are not touched here.
        if (!_active || m_momentsListBox == null)
        {
          return;
        }

        // A null selection list counts as zero selected rows.
        int selectionCount = m_momentsListBox.GadgetSelections == null ? 0 : m_momentsListBox.GadgetSelections.Count;

        foreach (MenuEntry entry in toggleMultiSelection)
        {
          entry.Active = selectionCount > 1;
        }

        foreach (MenuEntry entry in toggleSingleSelection)
        {
          entry.Active = selectionCount != 0;
        }

        if (convertEntry != null)
        {
          // The convert entry's text argument is recomputed from the current selection on each
          // opening.
          convertEntry.LocalisationArguments = new[] { GetLabelForConversion() };
        }

        if (selectAll != null)
        {
          // Select all is enabled whenever the list has rows, whatever is selected.
          selectAll.Active = m_momentsListBox.ItemCount > 0;
        }
      };

      //
      // subscribe to events from custom gadgets
      m_nameTextBox = _window.FindGadget<TextBox>("name_textbox");
    }

    //-----------------------------------------------------------------------------------------------------------
    private void UpdateMomentsListBox()
    {
      // Brings the rows in line with the model: an existing row is matched by its event object and
      // its step caption updated, a missing row is created, rows with no moment are removed and
      // their script tabs closed, and all rows are reordered to model order. A null moment list
      // only clears the selection and leaves the rows as they are.
      if (m_momentsListBox == null || m_timeline == null)
      {
        return;
      }

      if (m_timeline.momentList == null)
      {
        UnselectAllMoments();
        return;
      }

      var allItems = new List<GUIBase>();

      for (int i = 0; i < m_timeline.momentList.Count; i++)
      {
        GMEvent currentEvent = m_timeline.momentList[i].evnt;

        // Matched by reference, so a moment whose event object has been replaced gets a new row
        // and its old row is dropped below.
        GUIBase listItem = m_momentsListBox.Items.FirstOrDefault(_i => _i.Tag == currentEvent);

        if (listItem == null)
        {
          listItem = CreateNewListItem(currentEvent);
          m_momentsListBox.AddListItem(listItem);
        }
        else
        {
          listItem.FindGadget<Label>("item_editable_step").Caption = m_timeline.momentList[i].moment.ToString();
        }

        allItems.Add(listItem);
      }

      // Stale rows are looked for only when the model has fewer entries than the list; e.g. three
      // rows and two moments remove one row.
      if (allItems.Count < m_momentsListBox.ItemCount)
      {
        var itemsToBeRemoved = m_momentsListBox.Items.Where(_i => !allItems.Contains(_i)).ToList();
        foreach (GUIBase listItem in itemsToBeRemoved)
        {
          m_momentsListBox.RemoveListItem(listItem);

          // Close code editor tabs
          GMEvent removedMoment = (GMEvent)listItem.Tag;
          CloseMomentScriptTab(removedMoment);
        }
      }

      // Puts rows in the same order as momentList, which other methods rely on when they map a row
      // index to a moment index.
      m_momentsListBox.ReorderItems(allItems);
    }

    /// <summary>
    /// Builds one row from the item layout, tagged with the event. Enter-style flow keys and
    /// double-clicks open the moment's script, the description label follows the code description,
    /// and finishing an edit of the step label moves the moment. Returns null when the layout's
    /// first gadget is not a GUIBase or it has no step label.
    /// </summary>
    GUIBase CreateNewListItem(GMEvent _event)
    {
      System.Collections.Generic.List<IGadget> result;
      GMMoment moment;

      result = m_ide.WindowManager.CreateLayout(LISTBOXITEM_LAYOUT);

      GUIBase listItem = result[0] as GUIBase;
      if (listItem == null)
      {
        return null;
      }

      listItem.Tag = _event;

      Label stepLabel = listItem.FindGadget<Label>("item_editable_step");

      if (stepLabel == null)
      {
        return null;
      }

      // Lets the row take keyboard flow, so the key handler below can open the script.
      listItem.AcceptsFlow = true;
      listItem.OnKeyDown += (Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat) =>
      {
        if (WindowManager.FlowAcceptKey.Contains(_key))
        {
          OpenCodeEditor(listItem, _event);
          return true;
        }

        return false;
      };

      Label labelDesc = listItem.FindGadget<Label>("item_description");
      if (labelDesc != null)
      {
        HookCodeDescription(labelDesc, m_timeline, _event);
        labelDesc.OnKeyUp += (Key _key, uint _scanCode) => m_momentsListBox.KeyUp(_key, _scanCode);
        labelDesc.OnMouseLeftDoubleClick += (float _x, float _y, eMouseButtons _b) => OpenCodeEditor(listItem, _event);
      }

      // Unchanged or non-integer text is ignored. Otherwise the moment for this event is looked up
      // and UpdateMoment runs with its current step; e.g. editing "10" to "25" calls
      // UpdateMoment(10, 25), and the timeline is then saved.
      stepLabel.OnEditComplete += (string _text, string captionBeforeEdit) =>
      {
        if (_text == captionBeforeEdit)
        {
          return;
        }

        if (!int.TryParse(_text, out int newStep))
        {
          return;
        }

        moment = m_timeline.momentList.FirstOrDefault(m => m.evnt == _event);
        UpdateMoment(moment.moment, newStep);

        IDE.SaveSelectedResources(new List<ResourceBase> { m_timeline });
      };

      m_momentsListBox.AttachSubGadgetMouseEvents(labelDesc, listItem);
      m_momentsListBox.AttachSubGadgetMouseEvents(stepLabel, listItem);

      stepLabel.OnKeyUp += (Key _key, uint _scanCode) => m_momentsListBox.KeyUp(_key, _scanCode);
      // A double-click while the label is in in-place edit mode is left to the editor; otherwise
      // it opens the script.
      stepLabel.OnMouseLeftDoubleClick += (float _x, float _y, eMouseButtons _b) =>
      {
        if (!stepLabel.Editing)
          OpenCodeEditor(listItem, _event);
      };

      // The step caption shows the model's current step number.
      moment = m_timeline.momentList.FirstOrDefault(m => m.evnt == _event);
      stepLabel.Caption = moment.moment.ToString();

      return listItem;
    }

    /// <summary>
    /// Sets the caption from the code description now, and again whenever the code parser reports
    /// parsing a file with this event's code path. The parse handler is removed when the label is
    /// destroyed, so it does not outlive the row.
    /// </summary>
    private void HookCodeDescription(Label _labelDesc, GMTimeline _resource, GMEvent _ev)
    {
      if (_labelDesc != null)
      {
        Action refreshLabelDesc = () =>
        {
          // The code path is read from the event each time, so a renamed moment file is followed.
          string codePath = _ev.adapter<GMEventAdapter>().GetCodePath();
          string description = TextEditorManager.CodeDef.GetCodeDescription(codePath);

          _labelDesc.Caption = description;
        };

        refreshLabelDesc.Invoke();

        Action<string> documentParsed = _codeFile =>
        {
          string codePath = _ev.adapter<GMEventAdapter>().GetCodePath();

          // A null path never matches, so events without code keep their first caption.
          if (codePath != null && codePath == _codeFile)
          {
            refreshLabelDesc.Invoke();
          }
        };

        TextEditorManager.CodeDef.OnDocumentParsed += documentParsed;

        _labelDesc.OnDestroyed += (_g) =>
        {
          _g.OnDestroyed.RemoveThis();
          TextEditorManager.CodeDef.OnDocumentParsed -= documentParsed;
        };
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    [Function("add_moment", "", "add a moment to the time line", "command")]
    [InputDefault("Insert")]
    public void KeyBinding_AddMoment()
    {
      // AddMoment appends the moment and returns the index of the last moment; the row at that
      // index is put into in-place edit so the user can type the step. This relies on rows being
      // in model order after the rebuild.
      int momentIndex = AddMoment(ProjectInfo.Current.isDnDProject);
      Label editableLabel = m_momentsListBox.Items[momentIndex].FindGadget<Label>("item_editable_step");
      if (editableLabel != null)
      {
        editableLabel.EditLabelInPlace();
      }
    }

    [Function("cut_moments", "", "cut selected moments", "command")]
    [InputDefault("CTRL+X", "Cut")]
    public void KeyBinding_CutMoments()
    {
      CutSelectedMoments();
    }
    /// <summary>
    /// On Windows this binding does nothing; on other platforms it forwards to the standard cut.
    /// </summary>
    [Function("cut_moments_win", "", "cut selected moments", "command")]
    [InputDefault("SHIFT+Delete")]
    public void KeyBinding_CutMoments_Win()
    {
      if (Platform.OSType != Platform.OSTypeEnum.Windows)
      {
        KeyBinding_CutMoments();
      }
    }

    [Function("copy_moments", "", "copy selected moments", "command")]
    [InputDefault("CTRL+C", "Copy")]
    public void KeyBinding_CopyMoments()
    {
      CopySelectedMoments();
    }
    /// <summary>
    /// As with cut, this forwards only when the platform is not Windows.
    /// </summary>
    [Function("copy_moments_win", "", "copy selected moments", "command")]
    [InputDefault("CTRL+Insert")]
    public void KeyBinding_CopyMoments_Win()
    {
      if (Platform.OSType != Platform.OSTypeEnum.Windows)
      {
        KeyBinding_CopyMoments();
      }
    }

    [Function("paste_moments", "", "paste moments", "command")]
    [InputDefault("CTRL+V", "Paste")]
    public void KeyBinding_PasteMoments()
    {
      PasteCopiedMoments();
    }
    /// <summary>
    /// As with cut, this forwards only when the platform is not Windows.
    /// </summary>
    [Function("paste_moments_win", "", "paste moments", "command")]
    [InputDefault("SHIFT+Insert")]
    public void KeyBinding_PasteMoments_Win()
    {
      if (Platform.OSType != Platform.OSTypeEnum.Windows)
      {
        KeyBinding_PasteMoments();
      }
    }

    [Function("remove_moments", "", "remove selected moments from the time line", "command")]
    [InputDefault("Delete", "Delete")]
    public void KeyBinding_DeleteMoments()
    {
      DeleteSelectedMoments();
    }

    [Function("change_moment", "", "change a selected moment", "command")]
    [InputDefault("CTRL+E")]
    public void KeyBinding_ChangeMoment()
    {
      // Only the first selected row is edited; with no list or no selection nothing happens.
      if (m_momentsListBox == null ||
          m_momentsListBox.GadgetSelections == null ||
          m_momentsListBox.GadgetSelections.Count == 0)
      {
        return;
      }

      GUIBase listItem = m_momentsListBox.GadgetSelections[0];
      if (listItem == null)
      {
        return;
      }

      Label editableLabel = listItem.FindGadget<Label>("item_editable_step");

      if (editableLabel != null)
      {
        editableLabel.EditLabelInPlace();
      }
    }

    [Function("duplicate_moments", "", "duplicate selected moments", "command")]
    [InputDefault("CTRL+D", "Duplicate")]
    public void KeyBinding_DuplicateMoments()
    {
      DuplicateMoments();
    }

    [Function("merge_moments", "", "merge selected moments", "command")]
    [InputDefault("CTRL+M")]
    public void KeyBinding_MergeMoments()
    {
      MergeMoments();
    }

    [Function("select_moments", "", "select all moments", "command")]
    [InputDefault("CTRL+A", "Select All")]
    public void KeyBinding_SelectAllMoments()
    {
      SelectAllMoments();
    }

    [Function("unselect_moments", "", "unselect all moments", "command")]
    [InputDefault("CTRL+U")]
    public void KeyBinding_UnselectAllMoments()
    {
      UnselectAllMoments();
    }

    [Function("edit_moment", "", "edit all selected moments", "command")]
    [InputDefault("ALT+Enter", "Edit Moments")]
    public void KeyBinding_EditMoments()
    {
      EditSelectedMoments();
    }
    [Function("rename_timeline", "", "Rename the timeline", "command")]
    [InputDefault("F2", "Rename")]
    public void Rename()
    {
      // Gives the name box focus and selects its text so typing replaces the name.
      if (m_nameTextBox != null)
      {
        m_ide.WindowManager.SetFocus(m_nameTextBox);
        m_nameTextBox.SelectAll();
      }
    }

    /// <summary>
    /// Registered as a command under the same name as the menu entry; the selection is converted
    /// between drag-and-drop and script form.
    /// </summary>
    [Function("entry_converttype", "", "convert selected moments", "command")]
    public void ConvertMoment()
    {
      ConvertSelectedMoments();
    }

    //-----------------------------------------------------------------------------------------------------------
    private void Controller_OnChange(object _sender, string _property)
    {
      // Only notifications from this timeline or from its moment list are handled. A name change
      // updates the title and a momentList change rebuilds the rows.
      if ((_sender == null) || (_property == null) ||
          (_sender != m_timeline && _sender != m_timeline.momentList))
      {
        return;
      }

      switch (_property)
      {
        case NAME_PROPERTY:
          UpdateWindowTitleBar();
          break;
        case MOMENTS_PROPERTY:
          UpdateMomentsListBox();
          break;
        default:
          break;
      }

      // Any change raised by the moment list itself also rebuilds the rows, so a momentList change
      // raised by the list rebuilds twice.
      if (_sender == m_timeline.momentList)
      {
        UpdateMomentsListBox();
      }
    }

    private void Controller_OnDelete(object _sender)
    {
      // The field is cleared before closing, then the editor window is closed with an external
      // reason.
      if (_sender == m_timeline)
      {
        m_timeline = null;
        m_window.Close(eWindowCloseReason.REASON_EXTERNAL);
      }
    }

    void UpdateMoment(int _oldStep, int _newStep)
    {
      // Negative steps are clamped to 0.
      if (_newStep < 0)
        _newStep = 0;

      // Works on a copy of the list, so the timeline sees the change only when UpdateTimeline
      // assigns the whole list back. If the target step is already taken by another moment, the
      // user is asked to merge; otherwise the moment is moved. With moments at 0 and 10, changing
      // 10 to 0 asks to merge, while 10 to 20 moves it.
      var moments = new ResourceList<GMMoment>(m_timeline.momentList);
      GMMoment currentMoment = moments.FirstOrDefault(m => m.moment == _oldStep);

      if (moments.FirstOrDefault(m => m.moment == _newStep) != null && _oldStep != _newStep)
      {
        GMMoment mergeWith = moments.FirstOrDefault(x => x.moment == _newStep);
        if (mergeWith != null)
        {
          ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult _result) =>
          {
            if (_result != ConfirmDialog.eResult.YES)
            {
              // The step is put back to the old value and the rows are rebuilt, which resets the
              // edited caption to the unchanged step.
              currentMoment.moment = _oldStep;
              UpdateMomentsListBox();
            }
            else
            {
              m_ide.WindowManager.SetFocus(m_window);

              // The moment already at the target step absorbs the moved moment's event. When the
              // merge finishes, the merged result replaces it in the copied list, the moved moment
              // is removed and the list is assigned.
              var copy = new MomentCopy(mergeWith, 0, 0);
              copy.OnMergeComplete += delegate
              {
                moments[moments.IndexOf(mergeWith)] = copy.Moment;
                moments.Remove(currentMoment);
                UpdateTimeline(moments);
              };
              copy.MergeWith(new List<GMEvent> { currentMoment.evnt }, m_timeline, m_ide.WindowManager);
            }
          }, "TimeLine_MergeWarning", "TimeLine_MergeWarningTitle",
          "machine.Timelines.Show Warning Dialog", true);

          return;
        }
      }

      // Reached when the target step is free or unchanged.
      MoveMoment(moments, currentMoment, _oldStep, _newStep);
    }

    void MoveMoment(ResourceList<GMMoment> moments, GMMoment currentMoment, int _oldStep, int _newStep)
    {
      // The step is set before sorting so the moved moment takes its new place; e.g. steps 0, 10,
      // 30 with 10 moved to 40 sort to 0, 30, 40.
      currentMoment.moment = _newStep;

      // Rebinds only the local variable; the sorted list is what UpdateTimeline assigns at the
      // end.
      moments = moments.OrderBy(m => m.moment).ToResourceList();

      // The event number and the script file are changed only for a real move; an unchanged step
      // just reassigns the sorted list.
      if (_oldStep != _newStep)
      {
        currentMoment.evnt.eventNum = _newStep;

        SourceControlAction action = new SourceControlAction("Change time line script name");

        // Paths use the ${project_dir} placeholder and the timeline's directory, e.g.
        // moment_10.gml moving to moment_40.gml.
        string oldFile = RalvoVel.Combine("${project_dir}", Timeline.GetDirectory(), $"moment_{_oldStep}.gml");
        if (!string.IsNullOrEmpty(oldFile))
        {
          DocumentHelper.SaveInMemoryDocument(oldFile, action);
          // The open document's text is saved before the move, and the action waits on what came
          // before it, so the moved file carries the latest edits.
          action.WaitForPrevious();

          // Whatever is at the new path, including its associated drag-and-drop files, is deleted
          // before the old file and its associated files are moved there.
          string newFile = RalvoVel.Combine("${project_dir}", Timeline.GetDirectory(), $"moment_{_newStep}.gml");

          // will be replacing existing file...
          action.DeleteFile(newFile);

          // will be replacing existing dnd file...
          foreach (KeyValuePair<string, string> file in DnDManager.GetAssociatedFiles(newFile))
          {
            action.DeleteFile(file.Key);
          }

          // will be moving old file...
          action.MoveFile(oldFile, newFile);

          // will need moving any dnd scripts associated with old name
          foreach (KeyValuePair<string, string> file in DnDManager.GetAssociatedFiles(oldFile, newFile))
          {
            action.MoveFile(file.Key, file.Value);
          }
          // Ends the action; the open document is then renamed so its tabs follow the new path.
          action.End(true);

          DocumentHelper.RenameDocument(oldFile, newFile);
        }
      }

      UpdateTimeline(moments);
    }

    /// <summary>
    /// Adds a moment at step _index, or at the next free step when _index is -1: one past the
    /// highest step, or 0 when empty. E.g. steps 0, 5, 9 give 10. Returns the index of the last
    /// moment, or -1 when there is no timeline or moment list.
    /// </summary>
    int AddMoment(bool _isdnd, int _index = -1)
    {
      if (m_timeline == null || m_timeline.momentList == null)
      {
        return -1;
      }

      int step = (_index == -1) ? (
          m_timeline.momentList.Any()
              ? m_timeline.momentList.Max(m => m.moment) + 1
              : 0)
          : _index;

      GMMoment newMoment = new GMMoment
      {
        project = Timeline.project,
        parent = m_timeline.id,
        moment = step
      };

      // Creates the event and links it to the moment as its evnt.
      GMEvent evt = CreateEvent(step, newMoment);
      evt.isDnD = _isdnd;

      // Appended unsorted to a copy, so after the rebuild the new moment and its row are last.
      var moments = new ResourceList<GMMoment>(m_timeline.momentList);
      moments.Add(newMoment);

      UpdateTimeline(moments);

      // When the preference is on, the new moment's script opens in the last row's editor and
      // focus goes back to the timeline window.
      if (m_preferences.OpenNewlyCreatedMoments)
      {
        OpenCodeEditor(m_momentsListBox.Items.Last(), evt);
        m_ide.WindowManager.SetFocus(m_window);
      }

      return m_timeline.momentList.Count - 1;
    }

    void EditSelectedMoments()
    {
      // Maps selected rows to indices and assumes row index equals moment index, which holds after
      // a rebuild.
      foreach (int index in m_momentsListBox.GadgetSelections
          .Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList())
      {
        OpenCodeEditor(m_momentsListBox.Items[index], m_timeline.momentList[index].evnt);
      }
    }

    void ConvertSelectedMoments()
    {
      var indices = m_momentsListBox.GadgetSelections
          .Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList();

      foreach (int index in indices)
      {
        // If any selected moment is drag-and-drop, one confirmation covers the whole selection; OK
        // converts every selected moment.
        if (m_timeline.momentList[index].evnt.isDnD)
        {
          ConfirmDialog.ShowDialog("OKCancelDialog", (ConfirmDialog.eResult _result) =>
          {
            if (_result == ConfirmDialog.eResult.OK)
            {
              ConvertSelectedMoments_Internal(indices);
            }
          }, "DnDConvert_Warning", "DnDConvert_WarningTitle",
          "machine.Timelines.Convert DnD Confirm", true);

          // Returns after showing the dialog so only one dialog appears; the conversion then runs
          // from the dialog callback.
          return;
        }
      }

      ConvertSelectedMoments_Internal(indices);
    }

    void ConvertSelectedMoments_Internal(List<int> _indices)
    {
      // The conversion waits for an incremental project save. After a successful save it runs once
      // on the next process tick. Both handlers remove themselves, so each call converts only
      // once.
      IDE.OnProjectSaved += (bool _success) =>
      {
        IDE.OnProjectSaved.RemoveThis();
        if (_success)
        {
          WindowManager.OnProcess += (TimeSpan _dt) =>
          {
            WindowManager.OnProcess.RemoveThis();

            foreach (int index in _indices)
            {
              GMEvent ev = m_timeline.momentList[index].evnt;
              string _document = ev.adapter<GMEventAdapter>().GetCodePath();

              // Drag-and-drop moments have their file converted to script; script moments have
              // their tabs closed and are flagged drag-and-drop, so reopening loads the other
              // editor.
              if (ev.isDnD)
              {
                ConvertMomentFromDnD(ev, _document);
              }
              else
              {
                int index1 = index;
                DocumentTabItem.CloseTabs(_document, (bool _res) =>
                {
                  // The flag changes whatever closing reports; the script is reopened only when
                  // tabs were closed.
                  ev.isDnD = true;
                  if (!_res) return;
                  GUIBase listItem = m_momentsListBox.Items[index1];
                  if (listItem != null)
                  {
                    OpenCodeEditor(listItem, ev);
                    m_ide.WindowManager.SetFocus(m_window);
                  }
                });
              }
            }
          };
        }
      };
      IDE.SaveProjectIncremental();
    }

    void ConvertMomentFromDnD(GMEvent _ev, string _document)
    {
      // convert the document.
      DnD.DnDManager.ConvertDocument(_document, eDnDConversionFlags.ConvertFileContentsOnly, (string _converted) =>
      {
        // Runs after the file contents are converted and saved to disk. The flag is cleared, open
        // tabs are closed and, when any closed, the script is reopened in the row whose Tag is
        // this event.
        _ev.isDnD = false;

        DocumentTabItem.CloseTabs(_document, (bool _closedAny) =>
        {
          if (!_closedAny) return;

          GUIBase listItem = null;
          foreach (var item in m_momentsListBox.Items)
          {
            if (item.Tag == _ev)
            {
              listItem = item;
              break;
            }
          }

          if (listItem != null)
          {
            OpenCodeEditor(listItem, _ev);
            m_ide.WindowManager.SetFocus(m_window);
          }
        });
      },
        saveToDisk: true, createNew: false, suppressDialogs: false);
    }

    void DuplicateMoments()
    {
      // Needs a timeline, a list box and at least one selected row.
      if (this.m_timeline == null || this.m_timeline.momentList == null)
        return;

      if (m_momentsListBox == null || m_momentsListBox.GadgetSelections.Count == 0)
      {
        return;
      }

      // Copies the selection, pastes it, then puts back the previous buffer and source id, so
      // duplicating leaves the shared clipboard as it was.
      var backupCopyBuffer = new List<MomentCopy>(CopyBuffer);
      IdReference backupCopyBufferId = CopyBufferId;

      CopySelectedMoments(() =>
      {
        PasteCopiedMoments(() =>
        {
          CopyBuffer = backupCopyBuffer;
          CopyBufferId = backupCopyBufferId;
        });
      });
    }

    void UpdateTimeline(ResourceList<GMMoment> _moments)
    {
      // Every editing path that builds a new list assigns it here in one step.
      m_timeline.momentList = _moments;
    }

    void MergeMoments()
    {
      if (m_timeline == null || m_timeline.momentList == null ||
          m_momentsListBox == null || m_momentsListBox.GadgetSelections.Count < 2)
      {
        return;
      }

      // Needs at least two selected rows; the merge runs only after the user answers yes.
      ConfirmDialog.ShowDialog("YesNoDialog", delegate (ConfirmDialog.eResult _result)
      {
        if (_result == ConfirmDialog.eResult.YES)
        {
          m_ide.WindowManager.SetFocus(m_window);
          DoMerge();
        }
      }, "TimeLine_MergeWarning", "TimeLine_MergeWarningTitle",
          "machine.Timelines.Show Warning Dialog", true);
    }

    void DoMerge()
    {
      // Indices are sorted so the lowest selected moment is the target; the events of the others
      // are merged into it.
      List<int> indices = m_momentsListBox.GadgetSelections
          .Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList();
      indices = indices.OrderBy(_i => _i).ToList();

      int mergeIntoIndex = indices[0];
      var mergedMoment = new MomentCopy(m_timeline.momentList[mergeIntoIndex], 0, 0);

      var otherEvents = new List<GMEvent>();
      for (int i = 1; i < indices.Count; i++)
      {
        otherEvents.Add(m_timeline.momentList[indices[i]].evnt);
      }

      // When the merge finishes, the merged moment replaces the target and the others are deleted
      // highest index first, so earlier deletions do not shift indices still to be deleted. E.g.
      // selection 4, 1, 2 merges into 1 and then deletes 4 and 2.
      mergedMoment.OnMergeComplete += delegate
      {
        m_timeline.momentList[mergeIntoIndex] = mergedMoment.Moment;

        // remove merged moments (last first)
        indices.RemoveAt(0);
        indices = indices.OrderByDescending(_i => _i).ToList();
        foreach (int index in indices)
        {
          DeleteMoment(index);
        }
      };

      mergedMoment.MergeWith(otherEvents, m_timeline, m_ide.WindowManager);
    }

    GMEvent CreateEvent(int _step, GMMoment _parent)
    {
      // The event takes the step as its event number and the moment's id as its parent.
      var ev = new GMEvent();
      ev.project = Timeline.project;
      ev.parent = _parent.id;
      ev.eventNum = _step;

      _parent.evnt = ev;

      return ev;
    }

    void DeleteSelectedMoments()
    {
      if (m_momentsListBox == null || m_momentsListBox.GadgetSelections.Count == 0)
      {
        return;
      }

      // Deleted highest index first; e.g. rows 1 and 3 delete 3 then 1, so index 1 still points to
      // the right moment.
      List<int> indices = m_momentsListBox.GadgetSelections.Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList();
      foreach (int index in indices.OrderByDescending(_i => _i))
      {
        DeleteMoment(index);
      }
    }

    void DeleteMoment(int _index)
    {
      if (m_timeline == null || m_timeline.momentList == null)
      {
        return;
      }

      // Removed from the live moment list, not a copy, and then the moment resource itself is
      // deleted.
      GMMoment mmt = m_timeline.momentList[_index];
      m_timeline.momentList.Remove(mmt);
      mmt.Delete();
    }

    void CloseMomentScriptTab(GMEvent _event)
    {
      // Snapshot taken with ToList so closing tabs does not disturb the enumeration.
      foreach (var docTab in DocumentTabItem.FindAllDocumentTabs(_event.id, eDocumentType.TimelineMomentCode).ToList())
      {
        docTab.TabControlGadget.CloseTab(docTab);
      }
    }

    void SelectAllMoments()
    {
      if (m_momentsListBox == null)
      {
        return;
      }

      // Same call UnselectAllMoments makes to clear the selection; each row is then selected by
      // index with false as the second argument.
      m_momentsListBox.SelectListItem(-1, true);
      for (int i = 0; i < m_momentsListBox.ItemCount; i++)
      {
        m_momentsListBox.SelectListItem(i, false);
      }
    }

    void UnselectAllMoments()
    {
      if (m_momentsListBox == null)
      {
        return;
      }

      m_momentsListBox.SelectListItem(-1, true);
    }

    void CutSelectedMoments()
    {
      // Deletion runs only after every copied moment's file has been loaded into the buffer.
      CopySelectedMoments(DeleteSelectedMoments);
    }

    void CopySelectedMoments(Action _onComplete = null)
    {
      // With no timeline or list, paste is disabled and the buffer is left as it is.
      if (m_timeline == null || m_timeline.momentList == null || m_momentsListBox == null)
      {
        if (m_pasteEntry != null)
          m_pasteEntry.Active = false;
        return;
      }

      // Copying an empty selection empties the shared buffer and disables paste.
      if (!m_momentsListBox.GadgetSelections.Any())
      {
        if (m_pasteEntry != null)
          m_pasteEntry.Active = false;
        CopyBuffer.Clear();
        return;
      }

      // Sorted so each copy's step delta is measured from the previous selected moment.
      List<int> indices = m_momentsListBox.GadgetSelections.Select(_g =>
          m_momentsListBox.Items.IndexOf(_g)).OrderBy(_i => _i).ToList();

      CopyBuffer.Clear();
      CopyBufferId = Timeline.id;

      if (m_pasteEntry != null)
      {
        m_pasteEntry.Active = true;
      }

      GMMoment prev = m_timeline.momentList[indices[0]];
      int loadedIndex = 0;

      for (int i = 0; i < indices.Count; i++)
      {
        GMMoment moment = m_timeline.momentList[indices[i]];
        // The first delta is 0. E.g. steps 5, 8 and 20 give deltas 0, 3 and 12, which paste uses
        // to keep the same spacing.
        int delta = moment.moment - prev.moment;

        MomentCopy copy = new MomentCopy(moment, delta, -1);

        CopyBuffer.Add(copy);

        prev = moment;

        copy.LoadFileInMemory(m_timeline,
            () =>
            {
              // Loads finish in any order; the shared counter calls _onComplete once, when the
              // last one arrives.
              if (++loadedIndex == indices.Count &&
                  _onComplete != null)
              {
                _onComplete();
              }
            });
      }
    }

    string GetMomentFilename(int _step)
    {
      // E.g. step 7 gives moment_7.js in an ECMA project and moment_7.gml otherwise, under the
      // project and timeline directories.
      string momentFile = $"moment_{_step}";
      momentFile += (ProjectManager.Current.isEcma ? ".js" : ".gml");
      string path = FileIO.PathCombine(ProjectManager.CurrentProjectDir,
          m_timeline.GetDirectory(), momentFile);
      return path;
    }

    void PasteCopiedMoments(Action _onComplete = null)
    {
      if (m_timeline == null || m_timeline.momentList == null || !CopyBuffer.Any())
      {
        return;
      }

      SourceControlAction action = new SourceControlAction("Copy timeline scripts");

      // Pasted moments start one past the highest current step, or at 0 when empty, and each
      // copy's delta is added in turn: with a highest step of 10 and deltas 0, 3, 12 the new steps
      // are 10, 13, 25.
      int moment = m_timeline.momentList.Any() ? (m_timeline.momentList.Max(m => m.moment) + 1) : 0;
      foreach (MomentCopy copy in CopyBuffer)
      {
        moment += copy.StepDelta;
        copy.TempFileIndex = moment;
        string dest = GetMomentFilename(moment);

        // True when the original moment is not in this timeline, as after a cut or when copying
        // from another timeline; the buffered text is then written as a new file.
        if (m_timeline.momentList.All(_m => _m != copy.OriginalMoment))
        {
          // not an internal moment shuffle, so we need to copy associated files
          action.AddNewTextFile(dest, copy.FileContents);
        }
        else
        {
          // copying a current moment, need to handle dnd associated script copy
          string src = GetMomentFilename(copy.Moment.moment);
          // Copying a moment still in this timeline also copies its associated drag-and-drop files
          // under the new name.
          foreach (var file in DnDManager.GetAssociatedFiles(src, dest))
          {
            action.CopyFile(file.Key, file.Value);
          }

          // Copying a moment that is loaded
          if (DocumentHelper.IsDocumentInMemory(src))
          {
            // Open documents are copied from their in-memory text so unsaved edits come along;
            // others are copied on disk.
            action.AddNewTextFile(dest, DocumentHelper.GetDocumentText(src));
          }
          else
          {
            action.CopyFile(src, dest);
          }
        }
      }

      // Runs after the file action completes and adds a moment at each copy's stored step, saves
      // the timeline, runs _onComplete and re-includes the timeline in the project watcher.
      Action addMoments = () =>
          {
            foreach (MomentCopy copy in CopyBuffer)
            {
              AddMoment(copy.IsDnD, copy.TempFileIndex);
              // Reset after use so later pastes assign fresh steps.
              copy.TempFileIndex = -1;
            }

            IDE.SaveSelectedResources(new List<ResourceBase> { m_timeline });

            if (_onComplete != null)
              _onComplete();
            ProjectInfo.Current.Watcher.UnignoreResource(m_timeline.id);
          };

      action.OnCompleted += (string _desc, object _data) => addMoments();
      // The timeline is excluded from the project watcher from here until addMoments includes it
      // again.
      ProjectInfo.Current.Watcher.IgnoreResource(Timeline.id);
      action.End(false);
    }

    private void UpdateWindowTitleBar()
    {
      if (m_timeline != null && m_window != null)
      {
        // The window title is localised with the timeline name as its argument.
        m_window.WindowTitleBar.LocalisationArguments = new[] { m_timeline.name };
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    private void EditorWindow_OnCloseBegin()
    {
      // After Dispose this handler does nothing.
      if (m_disposed)
      {
        return;
      }

      // The entry is found by window value; ToList allows removing it during the loop.
      foreach (var kv in OpenEditors.ToList())
      {
        if (kv.Value == m_window)
        {
          OpenEditors.Remove(kv.Key);
          break;
        }
      }

      // Clearing Timeline drops the change and delete subscriptions before the module is
      // deactivated.
      Timeline = null;
      PluginManager.DeactivatePlugin(GetType(), this);
    }

    //-----------------------------------------------------------------------------------------------------------
    private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
    {
      // Writes an element with the timeline name, not its id, as the id attribute, plus the layout
      // of each chained code window and of the workspace chain. LoadProjectLayout finds the
      // timeline by that name.
      if (Timeline == null)
      {
        return;
      }

      XmlElement elemEditor = _xmlDoc.CreateElement(EDITOR_SERIALIZED);
      _layoutNode.AppendChild(elemEditor);

      elemEditor.SetAttribute(EDITOR_SERIALIZED_ID, Timeline.name);

      // Each code window's layout is appended under the editor element, and its chain layout is
      // written into it; RestoreDocumentWindows reads these children back.
      foreach (DocumentWindow codeEditorWindow in m_codeEditorWindows)
      {
        var layoutXml = codeEditorWindow.CreateLayoutXml(_xmlDoc);
        elemEditor.AppendChild(layoutXml);
        DocumentWindow.WriteChainLayout(codeEditorWindow, _xmlDoc, layoutXml);
      }

      WorkspaceChain containingChain = m_ide.WindowManager.FindParentChain(m_window);
      if (containingChain != null)
      {
        WorkspaceChainInfo chainInfo = new WorkspaceChainInfo(containingChain, "WorkspaceChain");
        chainInfo.SaveLayout(_xmlDoc, elemEditor);
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    private void LoadProjectLayout(XmlNode _xmlNode)
    {
      // Timeline handling:
      XmlNode eNode = _xmlNode;
      string timelineId = null;
      // A node without attributes returns without deactivating; a node without the id attribute
      // deactivates the module.
      if (eNode.Attributes == null)
      {
        return;
      }

      XmlAttribute attribute = eNode.Attributes[EDITOR_SERIALIZED_ID];
      if (attribute == null)
      {
        PluginManager.DeactivatePlugin(GetType(), this);
        return;  // no work to if control is invalid
      }

      timelineId = attribute.Value;

      // Selection handling:
      TabItem myWorkspace = m_ide.WindowManager.CurrentWorkspace;
      // The workspace and the saved chain layout are read now; the window is created after layout
      // restore completes, on the workspace that was current at this point.
      XmlNode chainNode = eNode.SelectSingleNode("WorkspaceChain");
      WorkspaceChainInfo myWorkspaceChainInfo = null;
      if (chainNode != null)
      {
        myWorkspaceChainInfo = new WorkspaceChainInfo("WorkspaceChain");
        myWorkspaceChainInfo.LoadLayout(chainNode);
      }

      // more handling:
      Action onCompleteRestore = null;
      // Declared apart from its assignment so the lambda can clear the variable, which tells the
      // project-closed handler it already ran.
      onCompleteRestore = () =>
      {
        IDE.OnCompleteLayoutRestore.RemoveThis();
        // The timeline is looked up by name once restore has completed. If no timeline has that
        // name, the module is deactivated.
        IdReference timeline =
            ProjectInfo.Current?.GetResourcesByType<GMTimeline>()?.Find(x => x.name == timelineId)?.id;
        if (null != timeline)
        {
          // The whole node is passed on as layout XML so the code windows saved under it are
          // restored.
          CreateEditorWindow(timeline, myWorkspace, myWorkspaceChainInfo, _xmlNode);
        }
        else
        {
          PluginManager.DeactivatePlugin(GetType(), this);
        }

        onCompleteRestore = null;  // unsub from event.
      };

      IDE.OnCompleteLayoutRestore += onCompleteRestore;

      // If the project closes before layout restore completes, the pending restore handler is
      // removed so it never runs.
      IDE.OnProjectClosed += () =>
      {
        IDE.OnProjectClosed.RemoveThis();

        if (onCompleteRestore != null)
        {
          IDE.OnCompleteLayoutRestore -= onCompleteRestore;
          onCompleteRestore = null;  // unsub from event.
        }
      };
    }

    //-----------------------------------------------------------------------------------------------------------
    void RestoreDocumentWindows(XmlNode _layoutXml)
    {
      // Each saved code-editor window is recreated, titled and chained to the editor; windows that
      // cannot be restored are skipped.
      XmlNodeList docs = _layoutXml.SelectNodes("DocumentWindow");
      if (docs == null)
      {
        return;
      }

      foreach (XmlNode doc in docs)
      {
        DocumentWindow window = DocumentWindow.RestoreFromLayoutXml(doc);
        if (window != null)
        {
          window.LocaliseTitle = "TimeLine_WindowTitle_CodeEditor";
          AddCodeWindow(m_window, window);
        }
      }
    }

    //-----------------------------------------------------------------------------------------------------------
    Window OpenCodeEditor(GUIBase _listItem, GMEvent _event, out bool _created)
    {
      // A tab for this event in any chained code window is activated and returned, with _created
      // false. Otherwise a new window is made when the preference to tab event scripts is off or
      // no window exists, and in the other case the first window gets a new tab.
      _created = false;

      foreach (DocumentWindow item in m_codeEditorWindows)
      {
        DocumentTabItem docTab = item.FindDocumentTab(_event.id, default(eDocumentType));

        if (docTab != null)
        {
          m_ide.WindowManager.SetFocus(item);
          m_ide.WindowManager.PanToGadget(item);
          docTab.TabControlGadget.ActivateTab(docTab);
          return item;
        }
      }

      DocumentWindow codeEditorWindow;

      if (!PreferencesManager.Get<bool>("cloud.Text Editors.TabEventScripts") ||
          !m_codeEditorWindows.Any())
      {
        TabItem workspace = m_ide.WindowManager.FindContainingWorkspace(m_window);
        // The new window is sized to the content area of the editor's workspace, or passed null
        // when none is found.
        rect workspaceSize = (workspace != null) && (workspace.TabPanel != null) ?
            workspace.TabPanel.AbsoluteContentRect : null;

        codeEditorWindow = new DocumentWindow(
            eWindowFlags.CloseButton | eWindowFlags.SizeableBottom | eWindowFlags.SizeableLeft,
            workspaceSize);

        AddCodeWindow(m_window, codeEditorWindow);

        _created = true;
      }
      else
      {
        codeEditorWindow = m_codeEditorWindows[0];
      }

      string docPath = _event.adapter<GMEventAdapter>().GetCodePath();

      // The tab is opened for this timeline and event with the event's code path and tagged with
      // the event.
      GUIBase newTab = codeEditorWindow.OpenDocumentTab(
          Timeline.id, _event.id, docPath,
          default(eDocumentType));

      newTab.HelpTag = "timeline_editor";
      newTab.Tag = _event;

      m_ide.WindowManager.SetFocus(codeEditorWindow);

      // Applies only bookmarks for this timeline and this moment's event.
      BookmarkManager.ApplyActiveBookmarks<TimelineBookmark>(codeEditorWindow, bm =>
      {
        TimelineBookmark bookmark = bm as TimelineBookmark;
        return bookmark._timelineId == Timeline.id
            && bookmark._eventId == _event.id;
      });

      return codeEditorWindow;
    }

    Window OpenCodeEditor(GUIBase _listItem, GMEvent _event)
    {
      return OpenCodeEditor(_listItem, _event, out bool created);
    }

    void AddCodeWindow(GUIBase _item, DocumentWindow _codeWindow)
    {
      _codeWindow.LocaliseTitle = "TimeLine_WindowTitle_CodeEditor";

      // Tracked until its close begins; the close handler removes itself after untracking the
      // window.
      m_codeEditorWindows.Add(_codeWindow);
      _codeWindow.OnCloseBegin += delegate
      {
        m_codeEditorWindows.Remove(_codeWindow); _codeWindow.OnCloseBegin.RemoveThis();
      };
      m_ide.WindowManager.AddChainLink(_item, _codeWindow);
    }

    string GetLabelForConversion()
    {
      // Returns the script label when every selected moment is drag-and-drop, the drag-and-drop
      // label when none are, and the generic label for a mix or an empty selection. E.g. a DnD
      // moment then a script moment: the first sets the script label, the second sees it and falls
      // back to the generic label.
      string toggledConvert = Core.Utils.Language.GetString("TimelineDnD_ConvertOpposite");
      string toggledEvDnD = Core.Utils.Language.GetString("ObjectEditor_EventTypeDnD");
      string toggledEvScript = Core.Utils.Language.GetString("ObjectEditor_EventTypeScript");

      string label = toggledConvert;

      List<int> indices = m_momentsListBox.GadgetSelections
          .Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList();
      foreach (int index in indices)
      {
        if (m_timeline.momentList[index].evnt.isDnD)
        {
          if (label == toggledEvDnD)
          {
            label = toggledConvert;
            break;
          }

          label = toggledEvScript;
        }
        else
        {
          if (label == toggledEvScript)
          {
            label = toggledConvert;
            break;
          }

          label = toggledEvDnD;
        }
      }

      return label;
    }

    [Function("set_bookmark", "", "Set a bookmark", "function")]
    public Bookmark SetBookmark()
    {
      // Records the active gadget, or the active window when there is none, together with this
      // module and the timeline id.
      var bookmark = new TimelineBookmark
      {
        _gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow,
        _owner = this,
        _timelineId = Timeline.id
      };

      GUIBase activeWindow = m_ide.WindowManager.ActiveWindow;

      // In a code window the document bookmark is captured, and the event id is the last chained
      // script's document id, or the window's own document id when nothing is chained.
      if (activeWindow is DocumentWindow)
      {
        bookmark._event = new DocumentBookmark(m_ide, activeWindow as DocumentWindow,
            getActiveTab: false);

        if (0 < bookmark._event._chainedScripts.Count)
        {
          bookmark._eventId = bookmark._event._chainedScripts.Last()._docId;
        }
        else
        {
          bookmark._eventId = bookmark._event._docId;
        }


        // A timeline bookmark is returned only when that id belongs to one of this timeline's
        // moments; otherwise the plain document bookmark is returned.
        for (int index = 0; index < m_momentsListBox.Items.Count; index++)
        {
          if (bookmark._eventId == (m_momentsListBox.Items[index].Tag as GMEvent).id)
          {
            return bookmark;
          }
        }

        return bookmark._event;
      }
      else
      {
        // Outside a code window the bookmark has no event id and points at the editor itself.
        return bookmark;
      }
    }

    void OpenBookmarkedScriptWindows(GUIBase _item, TimelineBookmark _bookmark)
    {
      // Opens the row's script, then finds the tab for the bookmarked event id.
      GMEvent @event = _item.Tag as GMEvent;
      DocumentWindow bookmarkedTimelineCodeEditor
          = OpenCodeEditor(_item, @event) as DocumentWindow;

      if (bookmarkedTimelineCodeEditor != null)
      {
        TextDocumentTabItem timelineMomentCode
            = bookmarkedTimelineCodeEditor.FindDocumentTab(_bookmark._eventId,
                default(eDocumentType)) as TextDocumentTabItem;

        if (timelineMomentCode != null)
        {
          DocumentView documentView = timelineMomentCode.GetDocument();

          // Without chained scripts the cursor moves to the saved column and line, when one is
          // recorded, and the tab panel is focused; with chained scripts the chain is rebuilt in
          // this window instead.
          if (_bookmark._event._chainedScripts.Count == 0)
          {
            if (_bookmark._event.HasCursorPos)
            {
              documentView.SetCursorToPosition(_bookmark._event._column,
                  _bookmark._event._line);
            }

            m_ide.WindowManager.SetFocus(timelineMomentCode.TabPanel);
          }
          else
          {
            _bookmark._event.RechainScripts(bookmarkedTimelineCodeEditor, true);
          }
        }
      }
    }


    /// <summary>
    /// If this editor shows the bookmarked timeline, the matching moment's script is opened and the
    /// method returns without sending update_bookmark. If another editor has it, that editor is
    /// focused, the bookmark handed to it and this instance deactivated. Otherwise this instance
    /// opens the timeline and calls itself again.
    /// </summary>
    public void GetBookmark(Bookmark _bookmark)
    {
      TimelineBookmark bookmark = _bookmark as TimelineBookmark;
      if (bookmark == null)
      {
        return;
      }

      if (m_timeline != null && m_timeline.id == bookmark._timelineId)
      {
        if (null != bookmark._eventId)
        {
          for (int index = 0; index < m_momentsListBox.Items.Count; index++)
          {
            if (bookmark._eventId == (m_momentsListBox.Items[index].Tag as GMEvent).id)
            {
              GUIBase item = m_momentsListBox.Items[index];
              OpenBookmarkedScriptWindows(item, bookmark);
              break;
            }
          }
        }

        return;
      }

      Window editorWind;

      // Another editor already shows this timeline, so it handles the bookmark and this instance
      // is no longer needed.
      if (OpenEditors.TryGetValue(bookmark._timelineId, out editorWind))
      {
        m_ide.WindowManager.SetFocus(editorWind);
        m_ide.WindowManager.PanToGadget(editorWind);
        (editorWind.Owner as TimeLineEditorModule).GetBookmark(bookmark);
        PluginManager.DeactivatePlugin(GetType(), this);
      }
      else
      {
        TabItem workspace = m_ide.WindowManager.CurrentWorkspace;

        GMTimeline timeline = bookmark._timelineId.resource as GMTimeline;
        if (timeline != null)
        {
          // After CreateEditorWindow the timeline is bound here, so the recursive call takes the
          // first branch and opens the bookmarked moment.
          editorWind = CreateEditorWindow(timeline.id, workspace);
          bookmark._owner = this;
          GetBookmark(bookmark);
        }
        else
        {
          // The timeline no longer exists, so the module is deactivated and nothing is updated.
          PluginManager.DeactivatePlugin(GetType(), this);
          return;
        }
      }
      // Sent after the bookmark is handed to an existing editor or opened in a new one.
      Command.execute("update_bookmark", bookmark);
    }

    /// <summary>
    /// Static cache filled in PluginInitialised and reloaded when Timelines settings change; every
    /// instance reads it.
    /// </summary>
    static TimeLineEditorPreferences m_preferences;
    /// <summary>
    /// The paste menu entry, kept so copy can enable or disable it.
    /// </summary>
    MenuEntry m_pasteEntry;
    TextBox m_nameTextBox;
    /// <summary>
    /// Id of the timeline the copy buffer was last filled from; shared like the buffer and saved
    /// and restored by DuplicateMoments.
    /// </summary>
    private static Resources.IdReference CopyBufferId;

    public const string HighlightMomentSearchResult = "highlight_timeline_moment_search_result";

    #region IDisposable Support

    //-----------------------------------------------------------------------------------------------------------
    //
    // IDisposable::Dispose
    //
    public void Dispose()
    {
      // Dispose marks the module as disposed and suppresses the finaliser.
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    //-----------------------------------------------------------------------------------------------------------
    //
    // Class finaliser
    //
    ~TimeLineEditorModule()
    {
      // Called with false, which sets no flag.
      Dispose(false);
    }

    //-----------------------------------------------------------------------------------------------------------
    //
    // Dispose of native objects
    //
    void Dispose(bool _alsoManaged)
    {
      // Repeat calls return at once. Only a call with _alsoManaged set changes state, setting
      // m_disposed so the close handler does nothing afterwards.
      if (m_disposed)
      {
        return;
      }

      if (_alsoManaged)
      {
        m_disposed = true;
      }
    }

    #endregion
  }
}
