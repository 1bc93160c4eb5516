/*
 * Previews an inspected room instance's creation code and opens it for editing. The preview
 * follows the single selected instance. The Instance setter moves a change subscription onto that
 * instance. A change to its isDnd, hasCreationCode, inheritCode or name property queues one
 * deferred SetDocument, which shows a DnD or text preview or clears both. The edit button goes
 * through InitialiseInstanceCode, which may first ask for a script language, and then opens the
 * instance in either the newer script editor command or a document window held in m_window. An
 * inherit button appears in the top row whenever the first inspected item has an inherited item.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using static SolbeTec.Utils.SearchReplace;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Documents;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using FendaRen;

namespace SolbeTec.GUI.Gadgets.Inspector;

public class InspectorInstCCPreview : InspectorDocumentPreview
{
    private Button m_editButton;
    private GMRInstance m_instance;
    private Window m_window;

    /// <summary>
    /// Cell (0,1) of the top grid, which holds the inherit button when one is shown.
    /// </summary>
    private GUIBase m_inheritCell;
    private RoomEditor_InheritButton m_inheritButton;

    /// <summary>
    /// Moves the change subscription from the old instance to the new one, so a previously
    /// inspected instance no longer reloads this preview; setting null, as Destroy does, only
    /// unsubscribes.
    /// </summary>
    private GMRInstance Instance
    {
        get
        {
            return m_instance;
        }
        set
        {
            if (value != m_instance)
            {
                if (m_instance != null)
                {
                    m_instance.StopWatchingForChange(instanceChangeEvent);
                }
                m_instance = value;
                if (m_instance != null)
                {
                    m_instance.StartWatchingForChange(instanceChangeEvent);
                }
            }
        }
    }

    /// <summary>
    /// True while a reload is queued, so several property changes in one input pass lead to a
    /// single SetDocument.
    /// </summary>
    private bool m_bReloadDoc = false;

    private void instanceChangeEvent(object _sender, string _property)
    {
        // Only properties that change which document is shown, or whether one is shown, trigger a
        // reload.
        if(_property == "isDnd" || _property == "hasCreationCode" || _property == "inheritCode" || _property == "name")
        {
            ReloadDoc();
        }
    }

    private void hasCreationCodeChanged(object _sender, string _property)
    {
        ReloadDoc();
    }

    private void ReloadDoc()
    {
        if (!m_bReloadDoc)
        {
            m_bReloadDoc = true;
            // The reload waits until input handling is done, and the gadget may be destroyed by
            // then, hence the check; a rename and an isDnd toggle in the same pass queue one call.
            WindowManager.OnPostInput.DoOnce(delegate
            {
                m_bReloadDoc = false;
                if (!Destroyed)
                {
                    SetDocument();
                }
            });
        }
    }

    public InspectorInstCCPreview()
    {
        StyleName = "ins_ccpreview_grid";

        // Row 0 is a nested grid with the edit button at (0,0) and the inherit cell at (0,1); the
        // document preview goes in row 1, as DocumentRow returns.
        Grid topGrid = new()
        {
            StyleName = "ins_ccedit_grid"
        };
        m_inheritCell = topGrid.RetrieveGridCell(0, 1);

        m_editButton = new Button()
        {
            StyleName = "ins_ccedit_button"
        };
        topGrid.AddChildGadget(m_editButton, 0, 0);

        AddChildGadget(topGrid, 0, 0);
        var bottomCell = RetrieveGridCell(1, 0);
        // Guarded in case no cell is returned for row 1.
        if (bottomCell != null)
        {
            bottomCell.StyleName = "bordered_scrollpanel_dark";
        }

        m_editButton.OnButtonClick.DoEveryTime(delegate
        {
            OpenCreationCode(Instance);
        });
    }

    public override void Destroy()
    {
        base.Destroy();
        m_window?.Destroy();
        m_window = null;
        Instance = null;
    }

    protected override int DocumentRow
    {
        get
        {
            return 1;
        }
    }

    public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
    {
        // After the base class records the new targets, the inherit button is refreshed;
        // BindInspectable does the same.
        base.SetInspectableTargets(_objects, _recurse);
        SetupInheritButton();
    }

    public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
    {
        base.BindInspectable(_inspectable, _recurse);

        SetupInheritButton();
    }

    private void SetupInheritButton()
    {
        // Only the first target is checked; a missing target, or one that is not a GMRItem,
        // removes the button.
        GMRItem itm = InspectableInvocationTargets?.FirstOrDefault() as GMRItem;
        if (itm?.inheritedItem != null)
        {
            // The button is created once and rebound to the current item on later calls.
            if (m_inheritButton == null)
            {
                m_inheritButton = new RoomEditor_InheritButton();
                m_inheritButton.StyleName = "ins_ccinherit_button";
                m_inheritCell.AddChildGadget(m_inheritButton);
            }

            m_inheritButton.BindModelObject(itm);
        }
        else
        {
            m_inheritButton?.Destroy();
            m_inheritButton = null;
        }
    }

    public void OpenCreationCode(GMRInstance _instance)
    {
        // Destroying the previous window also runs its OnDestroyed handler, which removes that
        // window's inheritCode watcher.
        if (m_window != null)
        {
            m_window.Destroy();
            m_window = null;
        }
        // Without an owning resource there is nothing to open the code against.
        if(_instance?.OwnerResource is not { } ownerRes) { return; }
        InitialiseInstanceCode(_instance, () =>
                                          {
                                              if (IDE.IsCodeEditor2Enabled)
                                              {
                                                  Plugins.Command.execute("open_script_editor", [new List<ResourceBase>(){ _instance }, new Result()
                                                                                                                                       {
                                                                                                                                           subresource = _instance, resource = ownerRes, lineNum = 0, charNum = 0,
                                                                                                                                       }]);
                                              }
                                              else
                                              {
                                                  WindowManager wm = IDE.WindowManager;
                                                  // The path keeps the ${project_dir} token rather
                                                  // than a resolved directory.
                                                  string pathToEdit = _instance.GetFullCreationCodePath("${project_dir}");
                                                  DocumentWindow window = new(eWindowFlags.Default);
                                                  // The instance's inheritCode flag is passed through
                                                  // to the tab.
                                                  DocumentTabItem tab = window.OpenDocumentTab(ownerRes, _instance, pathToEdit, -1, false, _instance.inheritCode);
                                                  wm.AddWindow(window, false, false);
                                                  wm.SetFocus(tab.TabPanel);

                                                  // On close, an empty or whitespace-only document
                                                  // clears hasCreationCode; that property is watched,
                                                  // so a preview of this instance then reloads and
                                                  // shows nothing.
                                                  tab.Document.DocumentClosed.DoOnce(delegate (DocumentRef _docRef)
                                                  {
                                                      if (tab is TextDocumentTabItem textTab)
                                                      {
                                                          Document doc = textTab.GetDocument()?.GetDocument();
                                                          if (doc != null && string.IsNullOrWhiteSpace(doc.GetText()))
                                                          {
                                                              _instance.hasCreationCode = false;
                                                          }
                                                      }
                                                  });

                                                  if (window != null)
                                                  {
                                                      m_window = window;
                                                      InspectorHelper.PositionGadget(window, this);
                                                      // If inheritCode changes while the window is open,
                                                      // the editor is reopened for the instance, which
                                                      // first destroys this window.
                                                      ChangedEventCallback instancechange = delegate (object _sender, string _property)
                                                                                            {
                                                                                                if (_property == "inheritCode")
                                                                                                {
                                                                                                    OpenCreationCode(_instance);
                                                                                                }
                                                                                            };
                                                      _instance.StartWatchingForChange(instancechange);
                                                      m_window.OnDestroyed.DoEveryTime(delegate (GUIBase _g)
                                                                                       {
                                                                                           // m_window is cleared only if it still refers to
                                                                                           // this window, so a newer window is not dropped; the
                                                                                           // watcher is removed in every case.
                                                                                           if (_g == m_window)
                                                                                           {
                                                                                               m_window = null;
                                                                                           }
                                                                                           _instance.StopWatchingForChange(instancechange);
                                                                                       });
                                                  }

                                              }
                                          });
    }

    protected void InitialiseInstanceCode(GMRInstance _instance, System.Action _continue)
    {
        // An instance that has no creation code but inherits code returns here without calling
        // _continue, so no editor opens.
        if(!_instance.hasCreationCode)
        {
            if(_instance.inheritCode) { return; }

            // When the script language dialog calls back, the instance gets creation code in the
            // project's DnD mode. Its owner then raises a change, instanceCreationOrder for a room
            // or allInstances for a UI room, before the editor opens.
            IDE.ScriptLangSelect.ShowDialog(delegate { _instance.hasCreationCode = true;
                                                       _instance.isDnd = ProjectInfo.isDnD;
                                                       var resource = _instance.OwnerResource;
                                                       switch (resource)
                                                       {
                                                            case GMRoom:
                                                                resource.Throw_Change("instanceCreationOrder");
                                                                break;
                                                            case GMRoomUI:
                                                                resource.Throw_Change("allInstances");
                                                                break;
                                                       }
                                                       _continue();
                                                     });
        }
        else
        {
            // The instance already has code, so the editor opens straight away.
            _continue();
        }
    }

    private void SetTarget()
    {
        GMRInstance target = null;
        // Only a selection of exactly one GMRInstance is previewed; with two instances selected,
        // Instance is null and the preview is cleared.
        if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
        {
            target = InspectableInvocationTargets[0] as GMRInstance;
        }

        Instance = target;
    }

    protected override void SetDocument()
    {
        SetTarget();

        string path = null;
        ResourceBase parent = null;
        if (Instance != null && Instance.hasCreationCode)
        {
            parent = Instance.OwnerResource;
            if (parent != null)
            {
                // The document path comes from the bound inspectable value; a value that is not a
                // string gives null, and the preview is cleared.
                path = RetrieveBoundInspectable(out _) as string;
            }
        }

        if (path != null)
        {
            bool isdnd = Instance.isDnd;
            // Both preview kinds are fixed at 300 pixels, scaled for DPI.
            var size = GUIMeasurement.DpiPixels(300);
            if(isdnd)
            {
                SetDndDocument(path, parent, Instance);
                if (m_dndPreview != null)
                {
                    m_dndPreview.Height = size;
                }
            }
            else
            {
                SetTextDocument(path, parent, Instance);
                if (m_textEditor != null)
                {
                    m_textEditor.Height = size;
                }
            }
        }
        else
        {
            // With no path, both previews are removed and layout is redone.
            DisposeTextPreview();
            DisposeDndPreview();
            DirtyLayout();
        }
    }
}
