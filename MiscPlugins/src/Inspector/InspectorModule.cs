using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Xml;
using global::CorePlugins.Attributes;
using Core.CoreOS.Input;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.MiscPlugins.Inspector.Tests;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using static SolbeTec.Utils.SearchReplace;

namespace SolbeTec.Plugins.MiscPlugins.Inspector
{
	[global::CorePlugins.Attributes.Module( "Inspector", "The inspector" )]
	internal class InspectorModule : IInspectorModule, IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
	{
		private WeakEvent<EmptyCallback> OnCompleteLayoutGeneration = new WeakEvent<EmptyCallback>();

		private ModulePackage Ide;
		private Window m_window;
		private Window m_testWindow;
		private ToggleButton m_lockButton;
		internal StackPanel m_inspectorPanel;
		private IDictionary<string, MessageDialog> m_errorWindows;
		private double m_counter;
		private double m_refreshCounter;
		private const double kUpdateInterval = 1.0;
		IList<object> m_currentSelection = new List<object>();
		private int m_generatedLayouts;

		private readonly IDictionary<Type, GUIBase> m_typeToInspectable = new Dictionary<Type, GUIBase>( 4 );
		private readonly IDictionary<Type, IList<object>> m_scheduledForFusing = new Dictionary<Type, IList<object>>( 4 );
		private readonly IDictionary<WeakReference<object>, GUIBase> m_inspectableToUI = new Dictionary<WeakReference<object>, GUIBase>( 4 );

		private bool m_locked;
		private bool m_bForceUpdate;
		private bool m_bIgnoreInspectedEvent;
		private const float kDefaultSplitValue = 100.0f;

		private InspectorScrollPanel m_inspectorScrollPanel;
		private TextBox m_searchBox;
		private CheckBox m_lockCheck;
		private Button m_menuButton;
		private StackPanel m_stickyPanel;
		private Grid m_gridPanel;
		internal GUIBase m_contentPanel;
		private MultiSelectListBox m_multiSelListBox;
		private InspectorMultiInfoPanel m_multiInfoPanel;
		private InspectorPreviewPanel m_previewPanel;
		private Type m_currentType;
		private IInspectorAssetExt m_typeExt;
		private eInspectorSelectionType m_selectionType;
		private InspectorLayoutInfo m_layoutInfo;
		private eMultiSortMode m_multiSortMode = eMultiSortMode.AssetType;
		ContextMenu m_menu;
		List<MenuEntry> m_sortModeEntries;
		private ResourceBase m_targetResId;
		private bool m_bUpdateTitle;
		private bool m_bDeactivated;
		private bool m_bStickyHeader = true;
		private string m_selectPropName;
		private bool m_disposed;

		// Custom IShortcutContext
		public ModulePackage Package
		{
			get
			{
				return Ide;
			}
		}

		public GUIBase Window
		{
			get
			{
				return m_window;
			}
		}

		// IInspectorModule impl
		public bool Locked
		{
			get
			{
				return m_locked;
			}
			set
			{
				if ( value == m_locked )
					return;

				m_locked = value;

				if ( null != m_lockCheck )
				{
					m_lockCheck.Checked = value;
				}
			}
		}

		public eMultiSortMode MultiSortMode
		{
			get
			{
				return m_multiSortMode;
			}
			private set
			{
				m_multiSortMode = value;

				// Entry index i stands for enum value i, matching how InitMenu builds them.
				// InitMenu must have run first.
				for ( int i = 0; i < m_sortModeEntries.Count; ++i )
					m_sortModeEntries[i].CheckBox.SetChecked( i == (int)value );

				if ( null != m_multiSelListBox )
				{
					m_multiSelListBox.SortMode = m_multiSortMode;
				}
			}
		}



		public ResourceBase TargetResId
		{
			get
			{
				return m_targetResId;
			}
			private set
			{
				if ( value != m_targetResId )
				{
					m_targetResId?.StopWatchingForChange(TargetResourceChanged);
					m_targetResId = value;
					m_targetResId?.StartWatchingForChange(TargetResourceChanged);
				}
			}
		}

		Dictionary<IInspectorModule, ResourceBase> OpenEditors => InspectorManager.OpenInspectors;

		void TargetResourceChanged( object _sender, string _prop )
		{
			// A name change also refreshes the window title on the next full update.
			m_counter = kUpdateInterval;

			if ( _prop == "name" )
				m_bUpdateTitle = true;
		}

		public void Initialise(ModulePackage _ide)
		{
			if ( ProjectManager.Current == null && !( _ide.Params?.Length > 0 && _ide.Params[ 0 ] is XmlNode ))
			{
				// This check exists so that if we get re-initialised with a new project we'll
				// be deactivated, and then ignore the requests from serialised layouts at that point.
				// There is no OnProjectClosed event to tell us to deactivate beforehand.
				PluginManager.ResourceEditorManager.DeactivateModule( this.GetType(), this );
				return;
			}

			Ide = _ide;

			if ( Ide.Params?.Length > 0 && Ide.Params[ 0 ] is XmlNode node )
			{
				CreateWindow( _fromLayout: true );
				LoadProjectLayout( node );
				return;
			}
			else if ( Ide.Params?.FirstOrDefault() is IReadOnlyList<ResourceBase> controllersToInspect )
			{
				bool replaceList = false;
				eDockContainerType targetDock = eDockContainerType.eNone;
				int targetTab = -1, dockIndex = -1;

				// Params are:
				// 0 - controllersToInspect
				if( _ide.Params.Length > 1 && _ide.Params[1] is bool ) // 1 - replaceList (when false, we'll reuse any unlocked inspectors)
					replaceList = (bool)_ide.Params[ 1 ];
				if ( _ide.Params.Length > 2 && _ide.Params[ 2 ] is eDockContainerType ) // 2 - targetDock
					targetDock = (eDockContainerType)_ide.Params[ 2 ];
				if ( _ide.Params.Length > 3 && _ide.Params[ 3 ] is int ) // 3 - targetTab
					targetTab = (int)_ide.Params[ 3 ];
				if ( _ide.Params.Length > 4 && _ide.Params[ 4 ] is int ) // 4 - dockIndex
					dockIndex = (int)_ide.Params[ 4 ];

				var controllersToCreate = new List<ResourceBase>();

				foreach ( ResourceBase controller in controllersToInspect )
				{
					// See if we've already opened an instance of this controller when the
					// InspectorOpened event is thrown. Assume single resource only.

					// If we're trying to actually replace lists, and a controller
					// is being edited in an unlocked inspector, pick any one of those.
					// This way if there are competing requests for controllers being
					// edited in unlocked inspectors, one of them will persist, rather
					// than ifying them all, or popping another inspector up each time.
					// A nice halfway mark between replacing the OG inspector and
					// opening a new one every time there's a conflict.

					IInspectorModule possible = null;
					// If this controller is already open in an inspector, grab that.
					var existingModuleKvp = OpenEditors.FirstOrDefault( ( KeyValuePair<IInspectorModule, ResourceBase> _kvp ) =>
					{
						// An inspector registered with a null resource has nothing bound yet, so
						// it counts as available for this controller.
						return _kvp.Value == null || _kvp.Value == controller;
					} );

					// FirstOrDefault on KeyValuePair yields a default pair with a null Key when
					// nothing matches.
					possible = existingModuleKvp.Key;
					GUIBase existing = possible?.Window;

					// If we didn't find any existing windows for it, then try and reuse an unlocked inspector
					// If we're popping multiple items, then we do actually need new windows
					if ( possible == null )
					{
						if ( replaceList )
						{
							existingModuleKvp = OpenEditors.FirstOrDefault( ( KeyValuePair<IInspectorModule, ResourceBase> _kvp ) =>
							{
								return !_kvp.Key.Locked;
							} );
							if(existingModuleKvp.Key != null)
							{
								existing = existingModuleKvp.Key.Window;
							}
						}
					}

					if ( existing != null )
					{
						// A window is either new, or already existed
						Ide.WindowManager.SetFocus( existing );
						Ide.WindowManager.PanToGadget( existing );
					}
					// If there's nothing we can focus to, we'll have to create a new window
					else
					{
						controllersToCreate.Add( controller );
					}
				}

				// Only the first uncovered controller uses this module's window, and it shows the
				// last inspection rather than that controller. The others each open a further
				// inspector through the command.
				for ( int i = 0; i < controllersToCreate.Count; i++ )
				{
					ResourceBase controller = controllersToCreate[ i ];
					if ( i == 0 )
					{
						CreateWindow( false, targetDock, targetTab, dockIndex );

						// re-inspect last inspector selection
						var lastInspection = InspectorManager.GetLastInspection();
						if ( lastInspection.Any() )
							InspectorSelected( lastInspection );
					}
					else
					{
						Command.execute( "open_inspector", new List<ResourceBase>() { controller } );
					}
				}
			}
			else
			{
				CreateWindow();

				var lastInspection = InspectorManager.GetLastInspection();
				if ( lastInspection.Any() )
					InspectorSelected( lastInspection );

				InspectorManager.ThrowInspectorOpened( this );
			}

			// No window exists if the layout was missing, or if every controller went to an
			// existing window. In those cases this module deactivates itself.
			if ( m_window == null )
			{
				PluginManager.ResourceEditorManager.DeactivateModule( this.GetType(), this );
				return;
			}
		}

		void CreateWindow( bool _fromLayout = false, eDockContainerType _targetDock = eDockContainerType.eNone, int _targetTab = -1, int _dockIndex = -1 )
		{
			// Create window and dock part
			List<IGadget> layout = Ide.WindowManager.CreateLayout("InspectorWindow");
			// The layout must be exactly one gadget, and that gadget must be a Window.
			if ( layout == null || layout.Count != 1 || !( layout[ 0 ] is Window ))
			{
				YYDebug.MissingLayout("InspectorWindow");
				return;
			}

			StyleManager.Set(this, "inspector_module_style");

			m_window = (Window)layout[0];
			// Destroying the window, for whatever reason, deactivates this module.
			m_window.OnDestroyed.DoEveryTime((GUIBase _g) =>
			{
				PluginManager.ResourceEditorManager.DeactivateModule(typeof(InspectorModule), this);
			});
			m_window.DockTitle = "Inspector_WindowTitle";

			m_inspectorPanel = m_window.FindGadget<StackPanel>( "inspector_panel", true );
			m_inspectorScrollPanel = m_window.FindGadget<InspectorScrollPanel>( "inspector_scroll_panel", true );
			m_inspectorScrollPanel.MinWidth = new GUIAlignmentInput( 40.0f, eGUIAlignmentMode.Pixel, true ); // stop properties collapsing off the side of the inspector panel.
			m_inspectorScrollPanel.m_module = this;

			m_stickyPanel = m_window.FindGadget<StackPanel>( "inspector_sticky_panel", true );
			m_gridPanel = m_window.FindGadget<Grid>( "inspector_grid_panel", true );
			m_searchBox = m_window.FindGadget<TextBox>( "search_box", true );
			m_menuButton = m_window.FindGadget<Button>( "menu_button", true );
			m_lockCheck = m_window.FindGadget<CheckBox>( "lock_check", true );
			m_contentPanel = m_inspectorPanel;

			m_inspectorPanel.OnClientRender.DoEveryTime(ClientRender);

			InitMenu();

			InitSearchBar();

			if ( null != m_lockCheck )
			{
				// This writes the field directly, so the Locked setter does not push the value
				// back into the check box.
				m_lockCheck.OnUpdated.DoEveryTime( ( bool _checked ) =>
				{
					m_locked = _checked;
				} );
			}

			m_inspectorScrollPanel.OnScroll.DoEveryTime( ( eGUIDirection _scrollDirection, float _scrollValue ) =>
			{
				// Setting Top to the scroll offset keeps the sticky panel at the visible top while
				// the content scrolls under it.
				if ( m_bStickyHeader && (_scrollDirection == eGUIDirection.Vertical) )
				{
					m_stickyPanel.Top = new GUIAlignmentInput(_scrollValue, eGUIAlignmentMode.Pixel);
					m_stickyPanel.EarlyUpdateGadget(m_stickyPanel);
				}
			} );

			m_stickyPanel.OnLayoutUpdate.DoEveryTime((_updated, _contentArea, _clipArea) =>
			{
				// Need the panel we're pinned to to correctly account for stickypanel height
				if( m_contentPanel != null)
				{
					// The content panel starts below the sticky panel. Relayout happens only on a
					// real change, so layout updates do not trigger each other endlessly.
					float oldValue = m_contentPanel.Top.value;
					float newValue = _contentArea.h;

					if( oldValue != newValue )
					{
						m_contentPanel.Top = new GUIAlignmentInput(newValue, eGUIAlignmentMode.Pixel);
						m_contentPanel.parent?.EarlyUpdateGadget(m_contentPanel, true, true);
					}
				}
			});

			// Add window
			Ide.WindowManager.AddWindow( m_window, false, false, -1 );
			Ide.WindowManager.SetFocus( m_window ); // only time we should set user focus explicitly rather than letting window manager do it

			// Store own open events in user prefs
			ProjectLayout.RegisterForSave(m_window, this, SaveProjectLayout, OpenCommand);

			// Register events that need to know the window exists
			InspectorManager.OnInspectorSelected.DoEveryTime( InspectorSelected );
			InspectorManager.OnInspectorError.DoEveryTime( InspectorError );
			InspectorManager.OnInspectorShowGadget.DoEveryTime( InspectorShowGadget );
			UndoManager.OnUndoRedo.DoEveryTime( OnUndoRedo );
			IDE.OnSystemFontsUpdated.DoEveryTime( SystemFontsUpdated );

			// Create multi-panel stuff
			m_multiInfoPanel = new InspectorMultiInfoPanel();
			m_previewPanel = new InspectorPreviewPanel( this );

			m_multiSelListBox = new MultiSelectListBox();
			m_multiSelListBox.OnItemRemoved += MultiSelectItemRemoved;
			m_multiSelListBox.OnSelectionChanged += MultiSelectionChanged;



			if ( !_fromLayout )
			{
				int dockIndex = _dockIndex;
				if ( _targetDock != eDockContainerType.eNone )
				{
					Ide.WindowManager.GetDock( _targetDock, -1, default(Guid) ).DockGadget( m_window, _targetTab, true, _docklistindex: -1 );
				}
				else
				{
					var viewport = Ide.WindowManager.GetDock( eDockContainerType.eNone, -1, default(Guid) );
					var fullScreen = Ide.WindowManager.GetDock( eDockContainerType.eNone, -1, default(Guid) );

					// If we have a main viewport, it should be there first
					if ( viewport != null )
					{
						viewport.DockGadget( m_window, -1, true, dockIndex );
					}
					// If we've clicked on an inspect button from a fullscreen, try and group it
					else if ( fullScreen != null && fullScreen.DockState == eDockState.Expanded )
					{
						fullScreen.DockGadget( m_window, -1, true, dockIndex );
					}
				}
			}

			// The module is registered with no resource until something with a resource is
			// inspected.
			OpenEditors[ this ] = null;

			m_bStickyHeader = PreferencesManager.Get<bool>( "cloud.Inspector.StickyHeader" );
			PreferencesManager.OnChange.DoEveryTime( OnPreferencesChanged );
		}

		private bool StickyHeader
		{
			get
			{
				return m_bStickyHeader;
			}
			set
			{
				if( value != m_bStickyHeader)
				{
					m_bStickyHeader = value;
					// Turning the sticky header off puts the panel back at the top of the content.
					float newTop = (m_bStickyHeader && m_inspectorScrollPanel != null) ? m_inspectorScrollPanel.VerticalScrollValue : 0.0f;
					m_stickyPanel.Top = new GUIAlignmentInput(newTop, eGUIAlignmentMode.Pixel);
					m_stickyPanel.EarlyUpdateGadget(m_stickyPanel);
				}
			}
		}

		private void OnPreferencesChanged( List<string> _changes )
		{
			if ( _changes.Contains( "cloud.Inspector.StickyHeader" ) )
			{
				StickyHeader = PreferencesManager.Get<bool>( "cloud.Inspector.StickyHeader" );
			}
		}

		void OnUndoRedo( bool _isUndo )
		{
			m_counter = kUpdateInterval;
		}

		void SystemFontsUpdated()
		{
			// The copy is taken before the empty inspection replaces m_currentSelection.
			var currCopy = m_currentSelection.ToList();
			if ( m_currentSelection.Select( _el => _el as GMFont ).Any() )
			{
				// An empty inspection first forces a full rebuild, because InspectSelection
				// returns early when given the same single element again.
				InspectSelection(new List<object>());
				InspectSelection(currCopy);
			}
		}

		void InspectorShowGadget( GUIBase _gadget, IProvideIDE _owner )
		{
			if ( _owner != this )
				return;

			ScrollGadgetInView( _gadget );
		}

		void InitMenu()
		{
			if ( m_menuButton == null )
				return;

			m_menu = new ContextMenu();

			// Submenu
			var sortModeSubmenu = new ContextMenu();
			m_menu.AddLocalisedSubMenuEntry( "Inspector_MultiSortMode", sortModeSubmenu );

			m_sortModeEntries = new List<MenuEntry>();
			// One entry is created for each of the enum values 0 to 2.
			for ( int i = 0; i < 3; ++i )
			{
				eMultiSortMode mode = (eMultiSortMode)i;
				string sortModeLabelText = "ListBoxEnum_eMultiSortMode_" + Enum.GetName( typeof( eMultiSortMode ), mode );
				bool isActive = ( MultiSortMode == mode );
				MenuEntry sortEntry = sortModeSubmenu.AddLocalisedCheckBoxEntry( sortModeLabelText, isActive, ( bool _checked ) =>
				{
					MultiSortMode = mode;
				} );

				m_sortModeEntries.Add( sortEntry );
			}

			// Root menu
			m_menuButton.OnMouseDown.DoEveryTime( ( float _mx, float _my, eMouseButtons _buttons ) =>
			{
				m_menu.ActivateMenuAtMousePos( m_window );
			} );
		}

		void InspectorError( string _localisederror, Exception _exception )
		{
			// Only one dialog exists per message. Repeating the same error focuses the existing
			// dialog, and closing it removes the entry.
			if ( m_errorWindows == null )
			{
				m_errorWindows = new Dictionary<string, MessageDialog>( 2 );
			}
			else if ( m_errorWindows.ContainsKey( _localisederror ) )
			{
				MessageDialog win = m_errorWindows[ _localisederror ];
				Ide.WindowManager.SetFocus( win );
				return;
			}

			MessageDialog w;
			w = MessageDialog.ShowWarning( "Inspector_ErrorTitle", _localisederror );

			m_errorWindows.Add( _localisederror, w );
			w.OnDestroyed.DoEveryTime( ( GUIBase _g ) =>
			{
				m_errorWindows.Remove( _localisederror );
			} );
		}

		[PluginFunction( "inspector_tick", "ide_tick", "Tick the inspector window", "command" )]
		public void Tick()
		{
			// as we don't always have a project, this command may come in before a project exists (possibly at the moment, the session is loaded)
			if ( ProjectManager.Current?.isSaving == true )
				return;

			// Check for any deleted / invalid IInspectables every 0.25s
			m_refreshCounter += IDE.DeltaTime.TotalSeconds;
			// The validity check runs about four times a second. The counter resets to zero, so
			// any overshoot is dropped.
			if( m_refreshCounter > (1.0 / 4.0))
			{
				m_refreshCounter = 0.0;

				var filteredSelection = new List<object>(m_currentSelection.Count());
				bool invalidated = false;
				foreach( var item in m_currentSelection )
				{
					object newItem = item;
					if ( item is IInspectable inspectable )
					{
						if ( !inspectable.IsValid )
							newItem = null;
					}
					else if ( item is ResourceBase res )
					{
						if ( res.State != ResourceState.Active )
							newItem = null;
					}

					if( newItem != null )
						filteredSelection.Add(newItem);
					else
						invalidated = true;
				}

				// If one or more items are deleted, then refresh
				if (invalidated)
				{
					// The force flag lets this pruned selection through even when the inspector is
					// locked. An empty result also unlocks it.
					m_bForceUpdate = true; // bypass locked
					if ( !filteredSelection.Any() )
						UnlockInspector();
					InspectorSelected(filteredSelection);
					m_bForceUpdate = false;
				}
			}

			m_counter += IDE.DeltaTime.TotalSeconds;

			// A full update runs once per kUpdateInterval. Setting m_counter to kUpdateInterval,
			// as the change and undo handlers do, makes the next tick run one at once.
			if ( m_counter < kUpdateInterval )
				return;

			m_counter = 0.0;

			InspectorManager.UpdateInspector();

			// Update inspector property state
			if ( m_typeExt != null && m_currentSelection.Any() )
			{
				m_typeExt.Update( this, m_currentSelection );
			}

			if ( m_bUpdateTitle )
			{
				SetWindowTitle(m_currentSelection);
			}
		}

		private void LockInspector()
		{
			m_locked = true;
			if ( m_lockButton != null )
				m_lockButton.StyleName = "inspector_lock_button_locked";
		}

		private void UnlockInspector()
		{
			m_locked = false;
			if ( m_lockButton != null )
				m_lockButton.StyleName = "inspector_lock_button_unlocked";
		}

		private void ShowTestLayouts()
		{
			if ( m_testWindow != null )
				return;

			m_testWindow = new Window( eWindowFlags.ResizeButton | eWindowFlags.CloseButton );

			m_testWindow.Left = new GUIAlignmentInput( SolbeTec.IDE.WindowManager.Width - 290, eGUIAlignmentMode.Pixel );
			m_testWindow.Top = new GUIAlignmentInput( 300, eGUIAlignmentMode.Pixel );
			m_testWindow.Width = new GUIAlignmentInput( 278, eGUIAlignmentMode.Pixel, true );
			m_testWindow.Height = new GUIAlignmentInput( 151, eGUIAlignmentMode.Pixel, true );

			ScrollPanel scrollPanel = new ScrollPanel();
			scrollPanel.Top = new GUIAlignmentInput( 0, eGUIAlignmentMode.Pixel );
			scrollPanel.Left = new GUIAlignmentInput( 0, eGUIAlignmentMode.Pixel );

			StackPanel stackPanel = new StackPanel();
			stackPanel.Top = new GUIAlignmentInput( 0, eGUIAlignmentMode.Pixel );
			stackPanel.Left = new GUIAlignmentInput( 0, eGUIAlignmentMode.Pixel );
			stackPanel.StackOrder = eStackOrder.TopToBottom;

			scrollPanel.AddChildGadget( stackPanel );

			m_testWindow.AddChildGadget( scrollPanel, true );

			// create scroll panel containing all the test gadgets

			var types = Assembly.GetExecutingAssembly().DefinedTypes;
			var testGadgets = types.Where( t => t != typeof( IInspectorTest ) && t.GetInterface( "IInspectorTest" ) != null ).ToArray();
			foreach ( TypeInfo testGadget in testGadgets )
			{
				IInspectorTest test = (IInspectorTest)Activator.CreateInstance( testGadget );

				stackPanel.AddChildGadget( test.CreateGadget() );
			}

			Ide.WindowManager.AddWindow( m_testWindow, false, false );
			Ide.WindowManager.SetFocus( m_testWindow );

			m_testWindow.OnDestroyed.DoEveryTime( ( GUIBase a ) =>
			{
				m_testWindow = null;
			} );
		}

		// ---
		// Multi-Select List Box
		// ---

		void MultiSelectItemRemoved(object _removedItem)
		{
			List<object> newSelection = new List<object>(m_multiSelListBox.SourceList);
			InspectSelection(newSelection);

			// unfortunately, until the IInspectable tests are either totally replaced or can't refresh commonality that way, we need to retrigger
			// the inspectorselection staright away, before InspectionManager runs the events on the next update

			m_bIgnoreInspectedEvent = true;
			// The flag only covers InspectorSelected calls made while this throw is running.
			InspectorManager.ThrowMultiSelectItemRemoved(this, _removedItem, newSelection);
			m_bIgnoreInspectedEvent = false;
		}

		void MultiSelectionChanged( List<object> _selection )
		{
			InspectSelection( m_multiSelListBox.SourceList );
		}

		// ---
		// Main Elements Rebuilding
		// ---
		void InspectorSelected(IList<object> _elements)
		{
			// always skip these events if we are in the middle of doing something internally
			if ( m_bIgnoreInspectedEvent )
				return;

			// skip updates if the inspector is locked
			if ( ( m_locked && !m_bForceUpdate ) )
				return;

			InspectSelection( _elements );
		}

		public void InspectSelection( IList<object> elements )
		{
			if ( elements == null )
				return;

			// Don't both refreshing if they are the same single element
			if (elements.Count == 1 && m_currentSelection.Count == 1 && elements.First() == m_currentSelection.First())
				return;

			Type newType = null;
			var elementsByType = new Dictionary<Type, List<object>>();
			object singleEdit = null;

			if ( elements.Any() )
			{
				newType = elements[ 0 ].GetType();
				foreach ( object element in elements )
				{
					var elType = element.GetType();
					List<object> typeElements = null;
					if ( !elementsByType.TryGetValue( elType, out typeElements ) )
					{
						typeElements = new List<object>();
						elementsByType[ elType ] = typeElements;
					}

					typeElements.Add( element );
				}

				// Get closest class or interface
				if ( elements.Count > 1 && m_selectionType != eInspectorSelectionType.SingleSelect )
				{
					// Find single edit target, and convert into single type if that is a match
					object singleSelect = m_multiSelListBox.SelectedItem;
					if ( singleSelect != null && elements.Contains( singleSelect ) )
					{
						singleEdit = singleSelect;
						newType = singleEdit.GetType();
					}
				}

				// For mixed multi-select lists, then determine the closest inheritance/types
				if ( elementsByType.Count > 1 && singleEdit == null )
				{
					List<Type> lastTypes = null;
					foreach ( var typeAndObjects in elementsByType )
					{
						var typeBasesUnsorted = new List<Type>();
						for ( Type iter = typeAndObjects.Key.BaseType; iter != typeof( object ) && iter != null; iter = iter.BaseType )
						{
							typeBasesUnsorted.Add( iter );
						}

						if ( lastTypes == null )
							lastTypes = typeBasesUnsorted;
						else
							lastTypes = lastTypes.Intersect( typeBasesUnsorted ).ToList();
					}

					// Extract the most inherited
					newType = ( lastTypes.Any() ) ? lastTypes[ 0 ] : null;
					Console.WriteLine( "Target Type: {0}", newType?.Name );
				}
			}

			bool recreateLayout = false;
			bool isMulti = elements.Count > 1;

			// determine selection type
			eInspectorSelectionType newSelType = eInspectorSelectionType.SingleSelect;
			if ( elements.Count > 1 )
			{
				newSelType = ( singleEdit == null ) ? eInspectorSelectionType.MultiSelect : eInspectorSelectionType.MultiSingle;
			}

			// The layout is rebuilt only when the type or the selection mode changes. Otherwise
			// the existing gadgets are simply pointed at the new targets below.
			if ( ( newType != m_currentType ) || ( newSelType != m_selectionType ) )
			{
				recreateLayout = true;

				// This must run before the gadgets are destroyed, and it is keyed by the outgoing
				// type.
				InspectorLayout.StoreTypeCategoryExpansionState(m_currentType, m_contentPanel);

				// Remove info and list box
				m_multiInfoPanel?.RemoveFromParent();
				m_multiSelListBox?.RemoveFromParent();
				m_previewPanel?.RemoveFromParent();

				// Clear stickypanel children
				while (m_stickyPanel.ChildGadgets?.Count > 0)
				{
					m_stickyPanel.ChildGadgets.Last().Destroy();
				}

				// Clear panel of inspected object
				while ( m_inspectorPanel.ChildGadgets?.Count > 0 )
				{
					m_inspectorPanel.ChildGadgets.Last().Destroy();
				}

				while ( m_gridPanel.NumRows > 0 )
				{
					m_gridPanel.RemoveRow( 0 );
				}
			}

			// Manage layout of info panels and multi list boxes independently
			if ( isMulti )
			{
				m_multiInfoPanel.SetTargets( elementsByType );
				m_multiInfoPanel.SetSingleTarget( singleEdit );
				m_multiSelListBox.SourceList = elements;

				m_stickyPanel.AddChildGadget( m_multiInfoPanel, 0 );
				m_stickyPanel.AddChildGadget( m_multiSelListBox, 1 );
			}
			else
			{
				m_multiSelListBox.RemoveFromParent();
				m_multiSelListBox.SourceList = null;
				m_multiInfoPanel?.SetTargets( null );
			}

			// This keeps the whole multi-selection, even when editing is narrowed to singleEdit
			// just below.
			m_currentSelection = new List<object>( elements );

			if ( singleEdit != null )
				elements = new List<object>() { singleEdit };

			object element0 = elements.Any() ? elements[ 0 ] : null;
			if ( element0 is ResourceBase res )
			{
				TargetResId = res;
			}
			else if ( element0 is IInspectable inspectable )
			{
				TargetResId = inspectable.Resource;
			}

			// TargetResId is left unchanged when the first element is neither a ResourceBase nor
			// an IInspectable, or when the selection is empty.
			if ( TargetResId != null )
				OpenEditors[ this ] = TargetResId;

			// Determine layout
			bool fillLayout = false;
			var layoutAttrib = newType?.GetCustomAttributes<InspectableLayoutAttribute>( false ).FirstOrDefault();
			if ( layoutAttrib != null && layoutAttrib.FillLayout )
			{
				fillLayout = true;
			}
			// Only one of the grid and the stack panel is attached to the scroll panel at a time.
			// Search rebuilds because the gadgets may have changed.
			m_contentPanel = fillLayout ? (GUIBase)m_gridPanel : m_inspectorPanel;
			m_bRebuildSearch = true;

			if ( elements.Any() )
			{
				if ( recreateLayout )
				{
					// create for first element, which is canonical, then copy/modify across to the other inspectables
					var first = elements.First();

					m_layoutInfo = new InspectorLayoutInfo();
					// The layout is always generated into the stack panel. For fill layouts its
					// gadgets are then moved into grid rows.
					InspectorLayout.GenerateLayoutFromStructure(m_inspectorPanel, m_stickyPanel, first, newType, newSelType, this );

					recreateLayout = false;
					m_bDeactivated = false;

					if ( fillLayout )
					{
						ReadOnlyCollection<GUIBase> stackedGadgets = m_inspectorPanel.StackedGadgets;
						for ( int i = 0; i < stackedGadgets.Count; i++ )
						{
							GUIBase item = stackedGadgets[ i ];
							// Every row gets proportion 1.0, so the rows share the available
							// height equally.
							m_gridPanel.InsertRow( i, new GridLayout( 1.0f, eGridLayoutMode.RemainderProportion ) );
							m_gridPanel.AddChildGadget( item, i );

							var cItem = item as CollapsibleInspectorPanel;
							if ( cItem != null )
							{
								cItem.SetParentGrid( m_gridPanel, i );
							}
						}
						m_inspectorPanel.RemoveFromParent();
						m_inspectorScrollPanel.AddChildGadget(m_gridPanel); // -1
					}
					else
					{
						m_gridPanel.RemoveFromParent();
						m_inspectorScrollPanel.AddChildGadget(m_inspectorPanel); // -1
					}

					m_inspectorScrollPanel.AddChildGadget( m_stickyPanel );

					// A single selection is already bound by the layout generated from it. Only
					// merged selections need every target set.
					if ( elements.Count > 1 )
					{
						var elementsArray = elements.ToArray();
						m_contentPanel.SetInspectableTargets(elementsArray);
						m_stickyPanel.SetInspectableTargets(elementsArray);
					}
				}
				else
				{
					// no need to create a layout, just point elements to new target data
					var elementsArray = elements.ToArray();
					m_contentPanel.SetInspectableTargets(elementsArray);
					m_stickyPanel.SetInspectableTargets(elementsArray);
				}
			}

			// store current state
			m_currentType = newType;
			m_typeExt = InspectorAssetExtManager.GetExtension( newType );
			m_selectionType = newSelType;

			// Update/create/destroy preview panel as necessary
			bool needsPreview = false;
			if ( !isMulti )
			{
				// The preview panel is shown only for a single selection whose extension provides
				// one.
				needsPreview = ( m_typeExt != null && m_typeExt.HasPreviewGadget);
			}
			if ( needsPreview )
			{
				if ( m_previewPanel == null )
				{
					m_previewPanel = new InspectorPreviewPanel(this);
				}
				m_previewPanel.SetTarget( elements[ 0 ] );
				m_previewPanel.RemoveFromParent(); // delete and reattach to force it to reorder
				m_stickyPanel.AddChildGadget(m_previewPanel, 1);
			}
			else
			{
				m_previewPanel?.Destroy();
				m_previewPanel = null;
			}

			// Update under-panel separation to be the same width as the gap between rows
			ReadOnlyCollection<GUIBase> stickyChildren = m_stickyPanel.StackedGadgets;
			// The first two sticky children are left unchanged. From index 2 on, each gets a 12px
			// top margin, and the last one also gets a 12px bottom margin.
			for ( int i = 2; i < stickyChildren.Count; i++)
			{
				var gadget = stickyChildren[i];
				float height = 12.0f;
				gadget.MarginTop = new GUIAlignmentInput(height, eGUIAlignmentMode.Pixel, true);
				gadget.MarginBottom = null;

				if (i == stickyChildren.Count - 1) // last entry
				{
					gadget.MarginBottom = new GUIAlignmentInput(height, eGUIAlignmentMode.Pixel, true);
				}
			}

			// Allow extended asset changeups to occur before user possibly interacts with inspector
			m_typeExt?.Update( this, elements );
			// The search is run again so that matches refer to the gadgets that now exist.
			if( !string.IsNullOrWhiteSpace(m_searchTerm) )
				UpdateSearch(m_searchTerm);

			// A deferred property selection is tried once the layout exists, and it is dropped
			// after this one attempt whether or not it succeeded.
			if ( !string.IsNullOrEmpty( m_selectPropName ) )
			{
				SelectPropertyGadget( m_selectPropName );
				m_selectPropName = null;
			}

			SetWindowTitle( elements );
		}

		void SetWindowTitle( IEnumerable<object> _elements )
		{
			m_bUpdateTitle = false;

			if ( _elements.Any() )
			{
				m_window.LocaliseTitle = "Inspector_WindowTitleArg";

				// At most three names are shown, with "..." added beyond that, for example
				// "A,B,C,..." for five resources. Elements that are neither resources nor
				// inspectables add no name.
				IEnumerable<object> firstThree = _elements.Take( 3 );
				var names = new List<string>(4);

				foreach ( object element in firstThree )
				{
					var res = element as ResourceBase;
					if ( res != null )
					{
						names.Add( res.name );
						continue;
					}

					var inspectable = element as IInspectable;
					if ( inspectable != null )
					{
						names.Add( inspectable.Name );
						continue;
					}
				}

				if ( _elements.Count() > 3 )
					names.Add( "..." );

				string nameList = string.Join( ',', names );

				m_window.LocaliseArgs = new string[] { nameList };
			}
			else
			{
				m_window.LocaliseTitle = "Inspector_WindowTitle";
			}
		}

		public ICollapsiblePanel FindCategory( string catName )
		{
			CollapsibleInspectorPanel outPanel = null;
			if( null != m_layoutInfo )
				m_layoutInfo.categoryMap.TryGetValue( catName, out outPanel );

			return outPanel;
		}

		public IEnumerable<CollapsibleInspectorPanel> GetCategoryGadgets()
		{
			if ( null != m_layoutInfo )
			{
				return m_layoutInfo.categoryMap.Values;
			}

			return null;
		}

		public void DisableCategory( string catName, bool _disable )
		{
			CollapsibleInspectorPanel catPanel;
			if ( null != m_layoutInfo && m_layoutInfo.categoryMap.TryGetValue( catName, out catPanel ) )
				catPanel.PanelDeactivated = _disable;
		}

		public void HideCategory( string catName, bool _hide )
		{
			CollapsibleInspectorPanel catPanel;
			if ( null != m_layoutInfo && m_layoutInfo.categoryMap.TryGetValue( catName, out catPanel ) )
				// We can't totally disable the gadget, since we need it to
				// draw the panel up when the preference changes. Instead
				// just hide it.
				catPanel.RequestDisabled = _hide;
		}

		public InspectorLayoutInfo LayoutInfo => m_layoutInfo;

		public void CollapseCategory( string catName, bool _collapse )
		{
			CollapsibleInspectorPanel catPanel;
			if ( null != m_layoutInfo && m_layoutInfo.categoryMap.TryGetValue( catName, out catPanel ) )
				catPanel.IsExpanded = !_collapse;
		}

		public void HideProperty( string propName, bool _hide )
		{
			GUIBase gadget = FindPropertyGadget( propName );
			if ( gadget != null )
				gadget.RequestDisabled = _hide;
		}

		public void HideAttribute( string attrLocName, bool _hide )
		{
			GUIBase gadget;
			if ( null != m_layoutInfo && m_layoutInfo.attrGadgetMap.TryGetValue( attrLocName, out gadget ) )
				gadget.RequestDisabled = _hide;
		}

		/// <summary>
		/// Marks the property's row as modified when _target is one of the inspected objects.
		/// </summary>
		public void SetModifiedPropertyState( object _target, string _propName, bool _modified )
		{
			if ( !m_currentSelection.Contains( _target ) )
				return;
			( FindPropertyGadget( _propName ) as LabeledInspectorPanel )?.SetModifiedState( _modified );
		}

		public void SetModifiedCategoryState( object _target, string _keyName, bool _modified )
		{
			CollapsibleInspectorPanel catPanel;
			if ( m_currentSelection.Contains( _target ) && null != m_layoutInfo && m_layoutInfo.categoryMap.TryGetValue( _keyName, out catPanel ) )
				catPanel.SetModifiedState( _modified );
		}

		/// <summary>
		/// Selects the property and hands the arguments to its gadget when it takes focus requests.
		/// </summary>
		public void FocusProperty( string _propName, string _args = null )
		{
			SelectProperty( _propName );
			( FindPropertyGadget( _propName ) as IInspectorFocusable )?.FocusProperty( _propName, _args );
		}

		public void Deactivate( bool _deactivate )
		{
			if ( _deactivate == m_bDeactivated )
				return;
			m_bDeactivated = _deactivate;

			// This needs m_layoutInfo, which exists only after a layout has been generated.
			foreach ( GUIBase gadget in m_layoutInfo.propertyMap.Values.Select( _info => _info.gadget ) )
			{
				var labeledPanel = gadget as LabeledInspectorPanel;
				if ( labeledPanel != null )
				{
					labeledPanel.SetDeactivated( _deactivate, true );
				}
				else
				{
					gadget.Deactivated = _deactivate;
				}
			}
		}

		public void DisableProperty( string propName, bool _disable, bool _allCells = true )
		{
			// Single-property changes are ignored while the whole panel is deactivated.
			if ( m_bDeactivated )
				return;

			if ( null != m_layoutInfo && m_layoutInfo.propertyMap.TryGetValue( propName, out InspectorLayoutInfo.PropInfo info ) )
			{
				GUIBase gadget = info.gadget;
				var labeledGadget = gadget as LabeledInspectorPanel;
				if ( labeledGadget != null )
				{
					labeledGadget.SetDeactivated( _disable, _allCells );
				}
				else
				{
					gadget.Deactivated = _disable;
				}
			}
		}

		public void SelectProperty( string _propName, bool _defer = false )
		{
			// A property that cannot be selected yet is remembered and tried on the next
			// InspectSelection.
			if ( _defer || !SelectPropertyGadget( _propName ) )
				m_selectPropName = _propName;
		}

		bool SelectPropertyGadget( string _propName )
		{
			GUIBase gadget = FindPropertyGadget( _propName );

			var selectable = gadget as IInspectorSelectable;
			if ( selectable != null )
			{
				selectable.Select();
				ScrollGadgetInView( gadget );
				return true;
			}

			return false;
		}

		private GUIBase FindPropertyGadget( string propName )
		{
			GUIBase outPanel = null;
			if ( null != m_layoutInfo && m_layoutInfo.propertyMap.TryGetValue( propName, out InspectorLayoutInfo.PropInfo info ) )
				outPanel = info.gadget;

			// A destroyed gadget is treated as not found.
			if ( outPanel?.Destroyed == true )
				return null; // Ensure that the gadget we're carrying around is still valid.

			return outPanel;
		}

		private void RemoveInspectable( WeakReference<object> _element )
		{
			GUIBase ui;
			if ( m_inspectableToUI.TryGetValue( _element, out ui ) )
			{
				ui.Destroy();
			}
		}

		private void ClearInspector( bool _clearSelection )
		{
			if ( _clearSelection )
			{
				m_currentSelection.Clear();
				m_generatedLayouts = 0;
			}

			UndoManager.ClearContext(this);

			// Unbind whatever we are currently inspecting
			foreach ( var inspectableUi in m_inspectableToUI.ToList() )
			{
				RemoveInspectable( inspectableUi.Key );
			}
		}

		private void AddElementLayout( GUIBase _layout, Type _type, object _element )
		{
			// The exact WeakReference instances are kept here because dictionary lookups compare
			// references. The destroy handler needs the same keys to remove the entries.
			IList<WeakReference<object>> removal = new List<WeakReference<object>>( 1 );

			// Bind all inspectable elements of given type
			IList<object> scheduledObjects = GetScheduledElementsForLayout( _type );
			if ( scheduledObjects != null )
			{
				ClearScheduledElementsForLayout( _type );

				try
				{
					InspectorLayout.Coalesce(_layout, scheduledObjects.ToArray() );
				}
				catch ( Exception e )
				{
					YYDebug.PrintException( "Error while adding inspectable element", e );
				}

				foreach ( object obj in scheduledObjects )
				{
					var weakElement = new WeakReference<object>( obj );
					m_inspectableToUI.Add( weakElement, _layout );
					removal.Add( weakElement );
				}
			}

			m_inspectorPanel.AddChildGadget( _layout );

			// Keep data up to date
			m_typeToInspectable[ _type ] = _layout;

			// Strongly add then rely on GC to drop element on layout removal
			var element = new WeakReference<object>( _element );
			m_inspectableToUI.Add( element, _layout );
			removal.Add( element );

			_layout.OnDestroyed.DoEveryTime( ( GUIBase a ) =>
			{
				m_typeToInspectable.Remove( _type );

				// Remove all Inspectable references to this layout
				foreach ( WeakReference<object> obj in removal )
				{
					m_inspectableToUI.Remove( obj );
				}
			} );
		}

		private void ScheduleElementForLayoutCompletion( Type _type, object _element )
		{
			// Schedule layout item for completion
			IList<object> scheduled;
			if ( !m_scheduledForFusing.TryGetValue( _type, out scheduled ) )
			{
				scheduled = new List<object>( 1 );
				m_scheduledForFusing[ _type ] = scheduled;
			}

			scheduled.Add( _element );
		}

		private void ClearScheduledElementsForLayout( Type _type )
		{
			m_scheduledForFusing.Remove( _type );
		}

		private IList<object> GetScheduledElementsForLayout( Type _type )
		{
			IList<object> element;
			m_scheduledForFusing.TryGetValue( _type, out element );
			return element;
		}

		private void SaveProjectLayout( XmlDocument _xmlDoc, XmlElement _layoutNode )
		{
			XmlElement inspector = _xmlDoc.CreateElement( "Inspector" );

			// Store the resource to restore by name - only when unique
			ResourceBase resource = m_currentSelection.FirstOrDefault() as ResourceBase;
			// Only unique names are stored, because the restore looks the resource up by name.
			if ( resource != null && resource.NameMustBeUnique() )
			{
				inspector.SetAttribute( "resName", resource.name );
			}

			// temporary code to work out the correct dock states when there's an inspector window
			var info = new WindowInfo( m_window, "Window" );
			info.SaveLayout( _xmlDoc, inspector );

			_layoutNode.AppendChild( inspector );
		}

		private void LoadProjectLayout( XmlNode _xmlNode )
		{
			if ( _xmlNode is XmlElement inspectorNode && inspectorNode.LocalName == "Inspector" )
			{
				var resName = inspectorNode.GetAttribute( "resName" );

				var windowInfo = new WindowInfo( "Window" );
				// The saved window bounds are applied only when the Window node could be read.
				if ( windowInfo.LoadLayout( _xmlNode.SelectSingleNode( "Window" ) ) != null )
				{
					m_window.Left = windowInfo.left;
					m_window.Top = windowInfo.top;
					m_window.Width = windowInfo.width;
					m_window.Height = windowInfo.height;
				}

				Ide.RestoreDockState( m_window );

				// Allow some time to get asset data loaded before inspecting
				Action setInspection = () =>
				{
					var res = ProjectManager.Current?.FindResourceByName(resName);
					if ( res != null )
						InspectSelection( new List<object>() { res } );
				};

				if ( !string.IsNullOrEmpty( resName ) )
				{
					// If the project is already loaded we can restore now (eg when a project first opens if this layout is the previous session open inspector)
					if ( ProjectManager.Current != null )
					{
						setInspection();
					}
					// otherwise we need to wait until one is initialised - hence OnProjectLoaded
					else
					{
						// A project that is not loaded yet defers the restore to the first
						// OnProjectLoaded.
						IDE.OnProjectLoaded.DoOnce( () =>
						{
							setInspection();
						} );
					}
				}
			}
		}

		[PluginFunction("close_inspector", "close_project_layout", "Close inspector", "function")]
		public void CloseInspector()
		{
			if (m_window != null)
			{
				m_window.Close( eWindowCloseReason.Cancel );
			}
		}

		// ---
		// IDisposeable impl
		// ---
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// The finalizer only marks the module as disposed. Unsubscribing happens only through
		/// Dispose().
		/// </summary>
		~InspectorModule()
		{
			Dispose( false );
		}

		private void Dispose( bool _alsoManaged )
		{
			if ( m_disposed )
				return;

			m_disposed = true;

			if ( _alsoManaged )
			{
				InspectorManager.OnInspectorSelected.Remove( InspectorSelected );
				InspectorManager.OnInspectorError.Remove( InspectorError );
				UndoManager.OnUndoRedo.Remove( OnUndoRedo );
				IDE.OnSystemFontsUpdated.Remove( SystemFontsUpdated );
				PreferencesManager.OnChange.Remove( OnPreferencesChanged );

				if ( m_errorWindows != null )
				{
					// ToList is needed because each Destroy removes its own entry from
					// m_errorWindows.
					foreach ( KeyValuePair<string, MessageDialog> window in m_errorWindows.ToList() )
					{
						window.Value.Destroy();
					}

					m_errorWindows = null;
				}

				m_multiInfoPanel?.Destroy();
				m_multiSelListBox?.Destroy();
				m_previewPanel?.Destroy();

				OpenEditors.Remove( this );
				// Clearing the target also stops watching it for changes.
				TargetResId = null;
			}
		}
		// ---

		public IReadOnlyList<ResourceBase> GetResourceIds()
		{
			// This always returns one entry, which is null when nothing with a resource has been
			// inspected.
			return new ResourceBase[] { TargetResId };
		}

		public string OpenCommand => "open_inspector";

		// --- Search Bar Handling ---

		private TextBox m_searchbox;
		private Label m_searchCountLabel;

		// Element info cache - need to refresh when inspector changes
		List<IInspectorSearchable> m_searchElements = new List<IInspectorSearchable>();

		// Applies to item elements within rows/Elements field
		private class SearchMatch
		{
			public IInspectorSearchable Item = null;
			public List<InspectorSearchElement> Elements = null;
			public List<object> ExtraMatches = null; // Additional stuff you can't box as InspectorSearchElement
			public int StartIndex = 0;
			public ICollapsiblePanel ParentCategory = null;

			public GUIBase RowGadget
			{
				get
				{
					return Item as GUIBase;
				}
			}

			public GUIBase GetRowGadget( int _matchIndex )
			{
				if ( Elements != null && _matchIndex >= 0 && _matchIndex < Elements.Count )
				{
					GUIBase g = Elements[ _matchIndex ].RowGadget;
					if ( g != null )
						return g;
				}

				return RowGadget;
			}

			public SearchMatch( IInspectorSearchable _item, List<InspectorSearchElement> _elements, List<object> _extras )
			{
				Item = _item;
				Elements = _elements;
				ExtraMatches = _extras;
			}

			public int MatchCount
			{
				get
				{
					int numMatches = 0;
					if ( Elements != null )
						numMatches += Elements.Count;

					if ( ExtraMatches != null )
						numMatches += ExtraMatches.Count;

					return numMatches;
				}
			}

			/// <summary>
			/// Sub-indices count Elements first, then ExtraMatches. With 2 elements and 3 extras,
			/// index 3 gives a null element and ExtraMatches[1]. Out-of-range indices give null for
			/// both.
			/// </summary>
			public void GetSubMatch( int _matchIndex, out InspectorSearchElement _el, out object _occurrence )
			{
				int elCount = ( Elements != null ) ? Elements.Count : 0;
				_el = ( _matchIndex >= 0 && _matchIndex < elCount ) ? Elements[ _matchIndex ] : null;

				int occIndex = _matchIndex - elCount;
				_occurrence = null;

				if ( ExtraMatches != null )
				{
					if ( occIndex >= 0 && occIndex < ExtraMatches.Count )
						_occurrence = ExtraMatches[ occIndex ];
				}
			}
		}

		private List<SearchMatch> m_searchMatches = new List<SearchMatch>();

		[CSS( "search_bg_colour", "colour of search match background" )]
		public Colour SearchBGColour { get; set; } = new Colour( 0xff280d20 );

		[CSS( "search_hi_colour", "colour of search match highlight" )]
		public Colour SearchLabelColour { get; set; } = new Colour( 0x407f0000 );

		string m_searchTerm = string.Empty;
		int m_searchIndex = -1;

		void InitSearchBar()
		{
			m_searchbox = m_window.FindGadget<TextBox>( "search_box", true );

			var searchCancel = m_searchbox.FindGadget<Button>( "search_cancel", true );
			var searchIcon = m_searchbox.FindGadget<Image>( "search_icon", true );
			m_searchCountLabel = m_window.FindGadget<Label>( "search_count_label", true );
			var searchPrev = m_window.FindGadget<Button>( "search_prev", true );
			var searchNext = m_window.FindGadget<Button>( "search_next", true );

			// The original offset is kept so it can be restored when the box is emptied.
			var searchOffset = new GUIAlignmentInput(m_searchbox.TextHorizontalOffset);
			// Indicators/markers
			m_searchbox.OnTextChanged.DoEveryTime( ( _value ) =>
			{
				if ( !string.IsNullOrEmpty( _value ) )
				{
					searchIcon.RequestDisabled = true;
					searchCancel.RequestDisabled = false;
					m_searchbox.TextHorizontalOffset = new GUIAlignmentInput( 0.0f, eGUIAlignmentMode.Pixel );
				}
				else
				{
					searchIcon.RequestDisabled = false;
					searchCancel.RequestDisabled = true;
					m_searchbox.TextHorizontalOffset = searchOffset;
				}
			} );

			// Update tree on focus
			m_searchbox.OnFocus.DoEveryTime((bool _focus) =>
			{
				if (_focus)
				{
					m_bRebuildSearch = true;
				}
			} );

			// Cancel
			searchCancel.RequestDisabled = true;
			searchCancel.OnButtonClick.DoEveryTime( () =>
			{
				m_searchbox.Text = String.Empty;
				UpdateSearch( m_searchbox.Text );
			} );

			// Filtering
			m_searchbox.OnDelayedTextChanged.DoEveryTime( ( _value ) =>
			{
				UpdateSearch( _value );
			} );

			// Next/prev
			searchPrev.OnButtonClick.DoEveryTime( () => { SearchNextPrev( false ); } );
			searchNext.OnButtonClick.DoEveryTime( () => { SearchNextPrev( true ); } );
			m_searchbox.OnKeyDown.DoEveryTime( (Key _key, global::Core.CoreOS.Input.Scancode _scanCode, KeyModifiers _modifiers, bool _repeat ) =>
			{
				if ( _key == Key.Up )
				{
					SearchNextPrev( false );
				}
				else if ( _key == Key.Down )
				{
					SearchNextPrev( true );
				}
				return false;
			} );
		}

		void ScrollGadgetInView( GUIBase _gadget )
		{
			if ( _gadget == null )
				return;

			// This must happen next WindowManager update after current layout, otherwise we haven't layouted the gadgets
			WindowManager.OnPostLayout.DoOnce( () =>
			{
				// Screen positions are converted through the layout of the inspector panel's first
				// child.
				GUILayout layout = m_inspectorPanel?.ChildGadgets?.FirstOrDefault()?.Layout;
				if ( layout != null && m_inspectorScrollPanel != null )
				{
					// Determine new scroll area
					layout.ConvertScreenPositionToRelative(
						_gadget.AbsoluteContentRect.x,
						_gadget.AbsoluteContentRect.y,
						out float relX,
						out float relY );

					float currScrollVal = m_inspectorScrollPanel.VerticalScrollValue;

					// Problem: if inspector is wrapped with categories, this won't give us a good value
					float scrollPanelHeight = m_inspectorScrollPanel.RelativeClipRect.h - m_inspectorPanel.RelativeContentRect.y;

					float currScrollBottom = currScrollVal + scrollPanelHeight;

					// A row above the view scrolls to its own top. A row below the view scrolls
					// just far enough to show its bottom edge.
					if ( relY < currScrollVal )
					{
						m_inspectorScrollPanel.Scroll( eGUIDirection.Vertical, relY );
					}
					else if ( relY + _gadget.AbsoluteContentRect.h > currScrollBottom )
					{
						// Example: the row is at relY 500 with height 20, the scroll is 100 and
						// the visible height is 300, so the bottom is 400. Since 520 > 400, the
						// value is 520 - 300 = 220, then it is clamped to the scroll range, to at
						// most relY, and to at least 0.
						float val = ( relY + _gadget.AbsoluteContentRect.h ) - scrollPanelHeight;
						val = Math.Min( val, m_inspectorScrollPanel.TotalScrollAreaRect.h - scrollPanelHeight );
						val = Math.Min( val, relY ); // don't expand rather than scrolling into view
						val = Math.Max( val, 0.0f );
						m_inspectorScrollPanel.Scroll( eGUIDirection.Vertical, val );
					}
				}
			} );
		}

		// For active match cell
		void HighlightRender( TimeSpan _deltatime, rect _contentArea )
		{
			Scene.DrawQuad( _contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, SearchLabelColour );
		}

		bool m_bRebuildSearch = false;
		GUIBase m_highlightRenderGadget = null;

		// Cached at the start of a search
		void BuildSearchList()
		{
			if ( !m_bRebuildSearch )
				return;

			GUIBase contentPanel = m_contentPanel;
			m_searchElements.Clear();

			// Search only elements we can see
			if ( contentPanel != null && contentPanel.parent != null )
			{
				contentPanel.TraverseGadgets( ( _g ) =>
				{
					var searchable = _g as IInspectorSearchable;
					if ( searchable != null )
					{
						if ( searchable is GUIBase )
						{
							// Don't search within deactivated categories
							var categoryPanel = searchable as ICollapsiblePanel;
							// A deactivated category is not added as a searchable.
							if ( categoryPanel != null && categoryPanel.PanelDeactivated )
								return false;

							m_searchElements.Add( searchable );
						}
					}

					return true;
				} );
			}
		}

		void UpdateSearch( string _searchTerm )
		{
			m_searchTerm = _searchTerm;

			// The old highlight must be cleared while m_currMatch still points at the old match,
			// because SetSearchHighlight uses it to clear an occurrence highlight.
			SetSearchHighlight( false );

			m_searchMatches.Clear();
			m_matchCount = 0;
			m_searchIndex = -1;

			if ( !string.IsNullOrWhiteSpace( _searchTerm ) )
			{
				// Where applicable, we want to try and stay around the same point in the list
				InspectorSearchElement currEl = null;
				object currOccurrence = null;
				// This is taken before the rebuild so that the same element name, or the same
				// buffer position, can be found again among the new matches.
				if ( m_currMatch != null )
					m_currMatch.GetSubMatch( m_matchIndex, out currEl, out currOccurrence );

				BuildSearchList();

				foreach ( IInspectorSearchable inspectable in m_searchElements )
				{
					List<InspectorSearchElement> elMatches = null;
					List<object> elOccurrences = null;

					// If it's basic Elements, check first
					var elements = inspectable.SearchElements;
					if ( elements != null )
					{
						elMatches = new List<InspectorSearchElement>();
						foreach ( var el in elements )
						{
							// Skip elements belonging to another searchable gadget, which is searched on its own
							if ( ( el.Gadget is IInspectorSearchable ) && ( (object)el.Gadget != (object)inspectable ) )
								continue;

							// This is a case-insensitive substring match on the element name.
							if ( el.Name.IndexOf( _searchTerm, StringComparison.OrdinalIgnoreCase ) != -1 )
							{
								elMatches.Add( el );
							}
						}
					}

					// Mostly for code eds
					var extraSearchables = inspectable as IInspectorSearchableEx;
					if ( extraSearchables != null )
					{
						var extraMatches = extraSearchables.FindMatches( _searchTerm );
						if ( extraMatches != null && extraMatches.Any() )
						{
							elOccurrences = extraMatches.ToList();
						}
					}

					// elOccurrences is set only when it is non-empty, whereas elMatches may be an
					// empty list.
					if ( elMatches?.Any() == true ||
						elOccurrences != null )
					{
						var match = new SearchMatch( inspectable, elMatches, elOccurrences );
						// StartIndex is the total of all earlier matches, so each match owns the
						// global range StartIndex to StartIndex + MatchCount - 1.
						match.StartIndex = m_matchCount;
						m_searchMatches.Add( match );
						m_matchCount += match.MatchCount;

						// Check parent chain to root, to see if there's a ICollapsiblePanel category
						GUIBase cp = (inspectable as GUIBase)?.parent;
						ICollapsiblePanel parentCategory = null;
						// The walk stops at the content panel, so the nearest enclosing category
						// inside the inspector is recorded.
						for ( ; cp != m_contentPanel && cp != null; cp = cp.parent )
						{
							parentCategory = cp as ICollapsiblePanel;
							if ( parentCategory != null )
							{
								break;
							}
						}
						match.ParentCategory = parentCategory;

						// Hard to set current index if we had no search result
						if ( m_searchIndex == -1 )
						{
							if ( currEl != null && elMatches?.Any() == true )
							{
								// Every time the search occurs, and we have matches on both,
								// try to continue the search on the same element (only check against element in InspElementRow)
								int elIndex = elMatches.FindIndex( ( _el ) => { return _el.Name == currEl.Name; } );
								// If the previous element is not among this searchable's matches,
								// its occurrences are not tried either, and the scan moves on.
								if ( elIndex == -1 ) // didn't find element
									continue;

								m_searchIndex = match.StartIndex + elIndex;
								continue;
							}
							
							if ( currOccurrence != null && elOccurrences?.Any() == true )
							{
								Occurrence textOcc = currOccurrence as Occurrence;
								if ( textOcc != null )
								{
									int occIndex = elOccurrences.FindIndex( ( object _m ) => { return ( _m is Occurrence ) && ( (Occurrence)_m ).bufferPos == textOcc.bufferPos; } );
									if ( occIndex != -1 )
									{
										int numElements = ( elMatches != null ) ? elMatches.Count : 0;
										m_searchIndex = match.StartIndex + numElements + occIndex;
									}
								}
							}
						}
					}
				}
			}

			if ( m_matchCount > 0 )
			{
				// When the previous position could not be found, the search starts at the first
				// match.
				if ( m_searchIndex < 0 )
					m_searchIndex = 0;
			}
			else
			{
				m_searchIndex = -1;
			}

			UpdateSearchMatch();
		}

		int m_matchCount = 0;
		SearchMatch m_currMatch = null;
		int m_matchIndex = 0;

		void UpdateSearchMatch()
		{
			// The caption is 1-based, so the first hit shows as "1/N" and no hits show as "0/0",
			// dimmed to half alpha.
			m_searchCountLabel.Caption = string.Format( "{0}/{1}", m_searchIndex + 1, m_matchCount );
			m_searchCountLabel.ContentColour.alphaf = ( m_matchCount == 0 ) ? 0.5f : 1.0f;

			m_currMatch = null;

			// Find last match whose startindex is less than or equal to current
			if ( m_searchIndex < 0 )
				return;

			// Matches are stored in order, with StartIndex as a running total. With matches
			// starting at 0 (3 hits) and 3 (2 hits), m_searchIndex 4 picks the second match with
			// m_matchIndex 1.
			for ( int i = m_searchMatches.Count - 1; i >= 0; --i )
			{
				if ( m_searchIndex >= m_searchMatches[ i ].StartIndex )
				{
					m_currMatch = m_searchMatches[ i ];
					m_matchIndex = m_searchIndex - m_currMatch.StartIndex;
					break;
				}
			}

			if ( m_currMatch != null )
			{
				SetSearchHighlight( true );

				// open / scroll to its parent
				ICollapsiblePanel parent = m_currMatch.ParentCategory;
				if ( parent != null )
				{
					parent.IsExpanded = true;
				}

				ScrollGadgetInView( m_currMatch.GetRowGadget( m_matchIndex ) );
			}
		}

		void SearchNextPrev( bool _bNext )
		{
			if ( m_matchCount <= 0 )
				return;

			// This clears the highlight before the index moves, for the same reason as in
			// UpdateSearch.
			SetSearchHighlight( false );

			m_searchIndex += _bNext ? 1 : -1;
			// Wraps in both directions: with 5 matches, stepping back from 0 gives (-1 + 5) % 5 =
			// 4, and stepping on from 4 gives (5 + 5) % 5 = 0. The guard above keeps m_matchCount
			// from being zero here.
			m_searchIndex = ( m_searchIndex + m_matchCount ) % m_matchCount;

			UpdateSearchMatch();
		}

		void SetSearchHighlight( bool _set )
		{
			// Remove old highlight
			if ( m_highlightRenderGadget != null )
			{
				// Detaching the old gadget means at most one element is highlighted at a time.
				m_highlightRenderGadget.OnClientRender.Remove( HighlightRender );
				m_highlightRenderGadget = null;
			}

			// Clear any occurrence highlight
			var inspectableEx = m_currMatch?.Item as IInspectorSearchableEx;
			if ( inspectableEx != null )
			{
				inspectableEx.ShowSearchMatch( null );
			}

			if ( m_currMatch != null && _set )
			{
				// Init new highlight
				InspectorSearchElement el; object occData;
				m_currMatch.GetSubMatch( m_matchIndex, out el, out occData );

				if ( el != null )
				{
					// Element highlight
					m_highlightRenderGadget = el.Gadget;
					if ( m_highlightRenderGadget != null )
					{
						m_highlightRenderGadget.OnClientRender.DoEveryTime( HighlightRender );
					}
				}
				else if ( occData != null && inspectableEx != null )
				{
					// Occurance highlight
					inspectableEx.ShowSearchMatch( occData );
				}
			}
		}

		void ClientRender( TimeSpan _deltatime, rect _contentArea )
		{
			// If current occurrence belongs to a category, then highlight the whole thing
			SearchMatch currMatch = m_currMatch;
			if ( currMatch != null )
			{
				// Nothing is drawn while the match's category is collapsed, or for a category row
				// itself.
				if ( currMatch.ParentCategory == null || currMatch.ParentCategory.IsExpanded )
				{
					GUIBase gadget = currMatch.GetRowGadget( m_matchIndex );

					if ( gadget == null || gadget is ICollapsiblePanel )
						return;

					// From absolute panel rect y for category row, we will convert that to relative coordinates of the
					// inspector panel itself, and perform the highlight there
					rect absRowArea = gadget.AbsoluteContentRect;
					GUILayout layout = m_inspectorPanel?.ChildGadgets?.FirstOrDefault()?.Layout;
					if ( layout != null )
					{
						layout.ConvertScreenPositionToRelative(
							absRowArea.x,
							absRowArea.y,
							out float relX,
							out float relY );

						float rowHeight = absRowArea.h;

						// The band spans the full panel width at the row's y position, converted
						// to the panel's coordinates.
						Scene.DrawQuad( _contentArea.x, relY, _contentArea.w, rowHeight, SearchBGColour );
					}
				}
			}
		}
	}
}
