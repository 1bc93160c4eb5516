using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec;

using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Inspector
{
  public static class InspectorManager
  {
    public static SolbeTec.Core.Utils.WeakEventStruct<InspectorSelected> OnInspectorSelected = new WeakEventStruct<InspectorSelected>();         // Fires when the 'source' of the inspection is selected, either manually (as per the below action) or via focus events.
    public static SolbeTec.Core.Utils.WeakEventStruct<InspectorUpdate> OnInspectorUpdate = new WeakEventStruct<InspectorUpdate>();         // Fires to refresh any inspector gadget created, to ensure it is up-to-date
    public static SolbeTec.Core.Utils.WeakEventStruct<InspectorError> OnInspectorError = new WeakEventStruct<InspectorError>();          // Fires if an error occurs
    public static SolbeTec.Core.Utils.WeakEventStruct<System.Action> OnInspectorPreviewRefresh = new WeakEventStruct<System.Action>(); // Should be raised when the source inspectable needs to refresh its preview instance.

    public static SolbeTec.Core.Utils.WeakEventStruct<InspectorMultiTarget> OnInspectorMultiSelectionChange = new WeakEventStruct<InspectorMultiTarget>();

    public delegate void InspectorMultiSelectionRemoved(object _removedItem, IList<object> _targetItems);
    public static SolbeTec.Core.Utils.WeakEventStruct<InspectorMultiSelectionRemoved> OnInspectorMultiSelectionRemoved = new WeakEventStruct<InspectorMultiSelectionRemoved>();

    public static SolbeTec.Core.Utils.WeakEventStruct<InspectorOpened> OnInspectorOpened = new WeakEventStruct<InspectorOpened>();
    public static void ThrowInspectorOpened(IInspectorModule inspectorModule) {
      OnInspectorOpened.Throw(inspectorModule);
    }

    /// <summary>
    /// Spamming inspect can lead to windows being spawned one after the other leading to inspectors just on top of each other or even multiple of the same one
    /// </summary>
    private static int m_SuppressInspect = 0;
    /// <summary>
    /// Blocks InspectSingle and InspectMultiple for two post-input passes. A call while already
    /// suppressed does not extend the window or add a second handler.
    /// </summary>
    public static void SuppressInspect() {

      if (m_SuppressInspect <= 0) {
        m_SuppressInspect = 2;

        // Declared before the assignment so the lambda can capture it and remove its own
        // registration once the counter reaches zero.
        SystemWeakEventRegistration<PostInputEvent> registration = null;
        registration = WindowManager.OnPostInput.DoEveryTime(() => {          
          if (--m_SuppressInspect <= 0) {
            registration?.Remove();
          }
        });
      }
    }

    #region Initialise


    private static InspectorFocusResolver ms_focusResolver;
    private static bool                   m_blockUpdate;

    internal static void Initialise()
    {
      // Initialise the inspector layout framework
      InspectorLayout.Initialise();

      // Hook up the focus change resolver
      ms_focusResolver = new InspectorFocusResolver();
      // Focus changes raise the selection event directly, bypassing the type filter, the
      // suppression counter and the stored last inspection.
      ms_focusResolver.OnInspectableFocused += InspectableElementReceivedFocus;

      // Release our refs when a project is closed
      IDE.OnProjectClosed.DoEveryTime( OnProjectClosed );

      InspectorAssetExtManager.Initialise();

      InitFontIndirections();
    }

    /// <summary>
    /// Maps icon names to glyph codes in the icon font. Adding a name twice would throw if
    /// Indirection is a dictionary, so this should run once per session.
    /// </summary>
    private static void InitFontIndirections()
    {
            // Text Haling
            global::Graphics.IconTTF.Indirection.Add("text-haling-justify", 59651u);
            global::Graphics.IconTTF.Indirection.Add("text-haling-left", 59652u);
            global::Graphics.IconTTF.Indirection.Add("text-haling-right", 59653u);

            // Text Valing
            global::Graphics.IconTTF.Indirection.Add("text-valing-bottom", 59654u);
            global::Graphics.IconTTF.Indirection.Add("text-valing-middle", 59655u);
            global::Graphics.IconTTF.Indirection.Add("text-valing-top", 59656u);

            global::Graphics.IconTTF.Indirection.Add("text-haling-center", 59657u);

            global::Graphics.IconTTF.Indirection.Add("iw-align-distribute-vert", 59648u);
            global::Graphics.IconTTF.Indirection.Add("iw-multiselect-icon", 59649u);
            global::Graphics.IconTTF.Indirection.Add("iw-align-distribute-horiz", 59650u);

            global::Graphics.IconTTF.Indirection.Add("iw_add_sprite", 59660u);
            global::Graphics.IconTTF.Indirection.Add("iw_align_bottom", 59661u);
            global::Graphics.IconTTF.Indirection.Add("iw_align_center_horizontal", 59662u);
            global::Graphics.IconTTF.Indirection.Add("iw_align_center_vertical", 59663u);
            global::Graphics.IconTTF.Indirection.Add("iw_align_left", 59664u);
            global::Graphics.IconTTF.Indirection.Add("iw_align_right", 59665u);
            global::Graphics.IconTTF.Indirection.Add("iw_align_top", 59666u);
            global::Graphics.IconTTF.Indirection.Add("iw_edit", 59667u);
            global::Graphics.IconTTF.Indirection.Add("iw_edit_sprite", 59668u);
    }

    public static readonly Dictionary<IInspectorModule, ResourceBase> OpenInspectors = new Dictionary<IInspectorModule, ResourceBase>();

    /// <summary>
    /// Unhooks what Initialise set up; calling it before Initialise fails because the focus
    /// resolver is still null.
    /// </summary>
    internal static void Free()
    {
      ms_focusResolver.Stop();
      InspectorLayout.Free();
      IDE.OnProjectClosed.Remove( OnProjectClosed );
    }

    private static void OnProjectClosed()
    {
      // Drops the stored selection so GetLastInspection returns an empty list after the project
      // closes.
      m_inspectedElements = null;
    }



    /// <summary>
    /// Should be raised when the source inspectable needs to refresh its preview instance.
    /// This is useful because, for example, autogenerated 'Preview' mode sprites in Preview_Inspector_Sprite, when running,
    /// should automatically update as the user updates the sprite in the source inspector (e.g. changes its scale).
    /// </summary>
    public static void RefreshPreview()
    {
      // Skips raising the event when nobody is listening.
      if (OnInspectorPreviewRefresh.HasListeners)
        OnInspectorPreviewRefresh.Throw();
    }

    public delegate void InspectorShowGadget( GUIBase _gadget, IProvideIDE _owner );
    public static SolbeTec.Core.Utils.WeakEventStruct<InspectorShowGadget> OnInspectorShowGadget = new WeakEventStruct<InspectorShowGadget>();

    public static void ScrollToGadget( GUIBase _gadget )
    {
      if (OnInspectorShowGadget.HasListeners && _gadget != null)
      {
        // Raised only when an owner module is found; gadgets with no owner are ignored silently.
        IProvideIDE ideRef = _gadget.FindOwnerModule();
        if (ideRef != null)
        {
          OnInspectorShowGadget.Throw( _gadget, ideRef );
        }
      }
    }

    #endregion

    #region Inspect GUIBase Gadget



    /// <summary>
    /// Tries to find an inspectable source from the specified gadget. Raises an inspection event with the returned targets.
    /// </summary>
    /// <param name="_gadget"></param>
    public static void InspectGadget( GUIBase _gadget )
    {
      if (TryGetInspectableElement( _gadget, out object element ))
      {
        InspectSingle( element );
      }
    }

    /// <summary>
    /// Tries to find inspectable sources from the specified gadgets. Raises an inspection event with the returned targets.
    /// </summary>
    /// <param name="_gadgets"></param>
    public static void InspectGadgets( IEnumerable<GUIBase> _gadgets )
    {
      // Gadgets with no inspectable source are skipped, and nothing is raised if none are found.
      IList<object> elements = new List<object>( 4 );
      foreach (GUIBase g in _gadgets)
      {
        if (TryGetInspectableElement( g, out object element ))
          elements.Add( element );
      }

      if (elements.Count > 0)
        InspectMultiple( elements );
    }
    #endregion

    #region ElementInspection

    static bool ms_skipFilter = false;
    private static HashSet<Type> ms_supportedTypes = new HashSet<Type>()
    { 
      typeof(GMSequence),
      typeof( GMTileSet ),
      typeof( GMScript ),
      typeof( GMShader ),
      typeof( GMNotes ),
      typeof( GMObject ),
      typeof( GMSprite ),
      typeof( GMFont ),

      typeof( GMRInstance ),
      typeof( GMRSpriteGraphic ),
      typeof( GMRSequenceGraphic ),
      typeof( GMRAssetLayer ),
      typeof( GMRBackgroundLayer ),
      typeof( GMREffectLayer ),
      typeof( GMRInstanceLayer ),
      typeof( GMRPathLayer ),
      typeof( GMRTileLayer ),

      typeof( GMProject ),
    };

    /// <summary>
    /// Returns TRUE for all types which may give rise to an appropriate Inspector.
    /// 
    /// This method is used to filter out any 'inspection targets' that don't make sense.
    /// This method uses a cached list of valid types, but also permits any type that inherits from IInspectable.
    /// </summary>
    /// <param name="_element"></param>
    /// <returns></returns>
    private static bool ElementTypeFilter(object _element)
    {
      // When set, every element passes, including null.
      if (ms_skipFilter)
        return true;

      // is the type marked as InspectableClass?
      InspectableClassAttribute type_attr = _element?.GetType()?.GetCustomAttribute<InspectableClassAttribute>();
      if (type_attr != null)
        return true;

      // Any derived type of IInspectable
      if (_element is IInspectable)
        return true;

      // Otherwise, any resource type defined in the list above
      if (_element is ResourceBase && ms_supportedTypes.Contains( _element.GetType() ))
        return true;

      return false;
    }

    public static bool CanInspect(object _target)
    {
      return ElementTypeFilter(_target);
    }

    /// <summary>
    /// Tries to open an inspection panel of relevance to the specified target.
    /// Panels already in existence will be updated instead of recreated.
    /// </summary>
    /// <param name="_element"></param>
    public static void InspectSingle( object _element )
    {
      // Suppression silently drops the request; it is not queued.
      if (m_SuppressInspect > 0)
        return;

      if (!ElementTypeFilter( _element ))
        return;

      // The element is stored before the event is raised, so listeners already see it from
      // GetLastInspection.
      IList<object> elements = new object[] {_element};
      StoreElements(elements);

      // Throw the selection event
      OnInspectorSelected.Throw( elements );
    }

    /// <summary>
    /// Tries to open an inspection panel of relevance to the specified targets.
    /// Panels already in existence will be updated instead of recreated.
    /// </summary>
    /// <param name="_elements"></param>
    public static void InspectMultiple(IEnumerable<object> _elements)
    {
      if (m_SuppressInspect > 0)
        return;

      // Materialised once so the filter runs a single time and the stored list matches what
      // listeners receive. An empty result leaves the previous selection untouched.
      _elements = _elements.Where(ElementTypeFilter).ToList();
      if(!_elements.Any())
        return;
      StoreElements(_elements);

      // Throw the selection event
      OnInspectorSelected.Throw( _elements );
    }

    /// <summary>
    /// Opens an inspector for the specified resource. This will try and find a window which has focus of the specified
    /// gadget.
    /// </summary>
    /// <param name="_targetRes"></param>
    /// <param name="_gadget">gadget in </param>
    public static void OpenInspector( ResourceBase _targetRes, GUIBase _gadget, bool _lock = false )
    {
      Window gadget = _gadget?.GetParentWindow();

      if (gadget != null)
      {
        IInspectorModule imod = gadget.FindOwnerModule() as IInspectorModule;
        // Takes the first other inspector that is unlocked, or locked to this same resource. The
        // window the gadget sits in is excluded so it does not inspect itself.
        KeyValuePair<IInspectorModule, ResourceBase> lockedInstance = OpenInspectors
          .FirstOrDefault(_kvp => {
            return _kvp.Key != imod && (_kvp.Key.Locked == false || _kvp.Value == _targetRes);
          });

        IInspectorModule module = lockedInstance.Key;
        // No usable inspector exists, so a new one is opened in the caller's dock: the first tab
        // with nothing docked, otherwise a new tab. With no dock it opens with no dock type and
        // tab -1.
        if (module == null)
        {
          // search for an open spot in the same dock type.  First search for a free tab, then search for
          int row, col, tab;
          IDockContainer dock = IDE.WindowManager.FindContainingDock(gadget, out row, out col, out tab);
          
          // Crate a new one for this spot.
          int t = -1;
          eDockContainerType dockType = eDockContainerType.eNone;

          if (dock != null)
          {
            int tabs = dock.GetTabCount();
            for (int i = 0; i < tabs; i++)
            {
              var inspectors = dock.GetDockedCount(i);
              if (inspectors == 0) {
                t = i;
                break;
              }
            }
            
            // create a new tab
            if (t == -1)
            {
              t = dock.CreateTab("Inspector_WindowTitle", null);
            }

            dockType = dock.DockType;
          }
          Command.execute("open_inspector", new List<ResourceBase>() { _targetRes }, false, dockType, t);
          // Assumes the command leaves the new inspector as the active window; if not, module
          // stays null and nothing more is done.
          module = IDE.WindowManager.ActiveWindow?.Owner as IInspectorModule;
        }

        if (module != null)
        {
          // Unsupported resources still get their inspector focused and panned to, but no
          // selection is pushed and no lock is applied.
          if (CanInspect(_targetRes)) {
            List<object> inspectables = new List<object>() { _targetRes };
            module.InspectSelection(inspectables);

            if (_lock) {
              module.Locked = true;
            }
          }

          IDE.WindowManager.SetFocus(module.Window, true);
          IDE.WindowManager.PanToGadget( module.Window );

        }
      }
    }


    /// <summary>
    /// Opens a new inspector regardless if one is active/open or not
    /// </summary>
    /// <param name="_targetResId"></param>
    /// <param name="_reuseExisting"></param>
    /// <param name="_selectProp"></param>
    public static void OpenInspector(ResourceBase _targetResId, bool _reuseExisting = true, string _selectProp = null) {
      Command.execute("open_inspector", new List<ResourceBase>() { _targetResId }, _reuseExisting);

      if (_selectProp != null) {
        IInspectorModule module = IDE.WindowManager.ActiveWindow?.Owner as IInspectorModule;
        if (module != null)
        {
          // Tells the module whether it has just switched resources, comparing against the target
          // it reports after the command ran.
          var inspectorChanged = _targetResId != module.TargetResId;

          module.SelectProperty(_selectProp, inspectorChanged);
        }
      }
    }

    
    public static void FocusProperty(ResourceBase _targetResId, string _propertyName, string _args = null)
    {
      // search all open inspectors
      IInspectorModule module = OpenInspectors
        .FirstOrDefault((KeyValuePair<IInspectorModule, ResourceBase> _kvp) => {
          // Matches by reference; only the first inspector showing this resource receives the
          // focus.
          return _kvp.Value == _targetResId;
        }).Key;

      module?.FocusProperty(_propertyName, _args);
    }


    #endregion



    /// <summary>
    /// Should be raised by an inspector gadget in the event of error
    /// </summary>
    /// <param name="_localisedError"></param>
    public static void RaiseError( string _localisedError, Exception _exception )
    {
      OnInspectorError.Throw( _localisedError, _exception );
    }

    /// <summary>
    /// Hooked on the inspectable element which received focus
    /// </summary>
    /// <param name="_element"></param>
    private static void InspectableElementReceivedFocus( object _element )
    {
      IList<object> elements = new object[] { _element };
      OnInspectorSelected.Throw( elements );
    }

   

    /// <summary>
    /// Runs _action once the inspectors have been restored from a saved layout. They are restored with the
    /// layout itself, so it runs now.
    /// </summary>
    public static void OnCompleteInspectorRestoreDo(Action _action)
    {
      _action?.Invoke();
    }

    /// <summary>
    /// Should be raised whenever the inspector needs to refresh
    /// </summary>
    public static void UpdateInspector()
    {
      // Throttles updates to at most one per input pass; further calls in the same pass are
      // dropped, not deferred.
      if (m_blockUpdate)
        return;

      OnInspectorUpdate.Throw( false /*Full update*/ );
      m_blockUpdate = true;

      WindowManager.OnPostInput.DoOnce( () => {
        m_blockUpdate = false;
      } );
    }

    /// <summary>
    /// Gets whether the specified target can be inspected
    /// </summary>
    /// <param name="_element"></param>
    /// <returns></returns>
    private static bool IsInspectable( object _element )
    {
      return IsInspectable( _element, out _ );
    }

    public  static bool IsInspectable( object _element, out InspectableAttribute _attribute )
    {
      _attribute = null;

      if (_element == null)
        return false;

      Type type = _element.GetType();
      _attribute = type.GetCustomAttribute<InspectableAttribute>();
      if (_attribute != null)
      {
        // The attribute is fetched from the type, so the element is written onto it here. If the
        // attribute instance is shared, a later call for another element of the same type
        // overwrites this target.
        _attribute.InvocationTarget = _element;
        return true;
      }

      // If it's a class, always inspectable
      if (type.IsClass && type != typeof(string))
        return true;

      // If it's a non-primitive struct, always inspectable
      if (type.IsValueType && !type.IsPrimitive && type != typeof( decimal ))
        return true;

      return false;
    }

    public static bool IsInspectableReadOnly( InspectableAttribute _attr )
    {
      // Read-only only when the member cannot be written and its current value is not itself
      // inspectable; an inspectable value can still be expanded and edited.
      return _attr.IsReadOnly() && !InspectorManager.IsInspectable( _attr.GetValue( _attr.InvocationTarget ) );
    }



    private static List<WeakReference<object>> m_inspectedElements;

    private static void StoreElements( IEnumerable<object> _elements )
    {
      // Weak references, so a stored selection does not keep closed or deleted objects alive.
      m_inspectedElements = _elements.Select( _obj => new WeakReference<object>( _obj ) ).ToList();
    }

    /// <summary>
    /// Gets the last inspected elements
    /// </summary>
    /// <returns></returns>
    public static List<object> GetLastInspection()
    {
      List<object> elements = new List<object>();

      if (m_inspectedElements != null)
      {
        foreach (WeakReference<object> obj in m_inspectedElements)
        {
          // Collected targets, invalid inspectables and inactive resources are dropped, so the
          // result may be shorter than the stored selection or empty.
          if (obj.TryGetTarget( out object target ))
          {
            // Inspectables
            if (target is IInspectable inspectable && !inspectable.IsValid)
              target = null;

            // Project Resources
            if (target is ResourceBase res && !res.IsActive)
              target = null;
            
            if (target != null)
              elements.Add(target);
          }
        }
      }

      return elements;
    }

    // used to navigate to the first inspectable element of a selected gadget in the multi select tree.
    internal static bool TryGetInspectableElement( GUIBase _gadget, out object _element )
    {
      GUIBase g = _gadget;

      // Walks up the focus parents, trying Inspectable, then BoundObject, then Tag at each level.
      // The walk stops at a window unless that window allows flow to escape it.
      while (g != null)
      {
        if (g.Inspectable != null && IsInspectable( g.Inspectable ))
        {
          _element = g.Inspectable;
          return true;
        }

        if (g.BoundObject != null && IsInspectable( g.BoundObject ))
        {
          _element = g.BoundObject;
          return true;
        }

        if (g.Tag != null && IsInspectable( g.Tag ))
        {
          _element = g.Tag;
          return true;
        }

        if (g is Window win)
        {
          if ((win.WindowFlags & eWindowFlags.AllowFlowEscapeWindow) == 0)
            break;
        }

        g = g.FocusParent;
      }

      _element = null;
      return false;
    }


    static Dictionary< int, object> m_multiSelectTargets = new Dictionary<int, object>();  // used by multiple inspectors to make sure inspectable widgets are not part of a multi-selection..

    /// <summary>
    /// Stores one target per id; null removes the id. The event fires only on a real change, and a
    /// different object under the same id replaces the old one.
    /// </summary>
    public static void SetMultiSingleTarget( int _id, object _target ) {
      var changed = false;
      if (_target != null) {
        m_multiSelectTargets.TryGetValue(_id, out object optvar );

        if (optvar != _target) {
          m_multiSelectTargets[_id] = _target;
          changed = true;
        }
      }
      else {
        changed = m_multiSelectTargets.Remove( _id );
      }

      if (changed) {
        // Listeners get a snapshot of every current target, not just the one that changed.
        List<object> targets = m_multiSelectTargets.Values.ToList();
        OnInspectorMultiSelectionChange.Throw( targets );
      }
    }

    public static void ThrowMultiSelectItemRemoved( IInspectorModule _module, object _removedItem, IList<object> _targetItems )
    {
      OnInspectorMultiSelectionRemoved.Throw( _removedItem, _targetItems );
    }


    // trigger changed state to all open inspectors....
    public static void SetModifiedPropertyState( object _target, string _propName, bool _modified ) {
      // Broadcast to every open inspector; each decides whether the target concerns it.
      foreach (var inspector in OpenInspectors) {
        inspector.Key.SetModifiedPropertyState( _target, _propName, _modified );
      }
    }

    public static void SetModifiedCategoryState( object _target, string _keyName, bool _modified ) {
      foreach (var inspector in OpenInspectors) {
        inspector.Key.SetModifiedCategoryState( _target, _keyName, _modified );
      }
    }


  }
}
