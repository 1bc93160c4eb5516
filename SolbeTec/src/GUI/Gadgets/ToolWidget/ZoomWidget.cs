using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets.ToolWidget
{
    /// <summary>
    /// The zoom widget holds a pan area so that the ToolWidget can set it's zoom without referencing the PanArea (the control)
    /// </summary>
    public class ZoomWidget : ToolWidget
    {
        /// <summary>
        /// Tool flags that select which buttons are to be included in the tool bar.
        /// </summary>
        [Flags]
        public enum eToolFlags
        {
            None                    = 0x00,
            GridToggleButton        = 0x01,
            SplitToggleButton       = 0x02,
            ExtendedGridSettings    = 0x04,

            /// <summary>
            /// Used when no flags are given: grid button with extended grid settings, no split
            /// button.
            /// </summary>
            Default                 = GridToggleButton | ExtendedGridSettings,
        }
        /// <summary>
        /// Shortcuts currently registered with KeyboardShortcutManager for this widget; null after
        /// RemoveShortcuts.
        /// </summary>
        private List<Shortcut> m_shortcuts;

        #region Button and Control Properties

        public Button ZoomInButton { get; protected set; }

        public Button ZoomOutButton { get; protected set; }

        public Button ZoomResetButton { get; protected set; }

        public Button ZoomCentreFitButton { get; protected set; }

        public Button GridToggleButton { get; protected set; }

        public GridSettings GridSettingsGadget { get; protected set; }

        public Button SplitToggleButton { get; protected set; }

        /// <summary>
        /// May be null; every zoom action checks it, so buttons and shortcuts do nothing until a
        /// PanArea is set.
        /// </summary>
        public PanArea PanArea { get; set; }

        #endregion

        /// <summary>
        /// Tool flags that select which buttons are to be included in the tool bar.
        /// </summary>
        [CSS("tool_flags", "flags to determine included tool buttons")]
        public eToolFlags ToolFlags
        {
            get { return m_toolFlags; }
            set
            {
                // Setting the same flags does not rebuild, so existing buttons and their handlers
                // survive.
                if (value != m_toolFlags)
                {
                    m_toolFlags = value;
                    CreateToolButtons();
                }
            }
        }

        private eToolFlags m_toolFlags = eToolFlags.Default;

        /// <summary>
        /// SettingsOpened handler for the grid settings tool
        /// </summary>
        public delegate void GridSettingsOpened(GridSettings _settings);

        /// <summary>
        /// OnSettingsClosed handler for the grid settings tool
        /// </summary>
        public delegate void GridSettingsClosed(GridSettings _settings);

        /// <summary>
        /// SettingsOpened handler for the split settings tool
        /// </summary>
        public delegate void SplitSettingsOpened(SplitSettings _settings);
        public WeakEventStruct<GridSettingsOpened> OnGridSettingsOpened = new WeakEventStruct<GridSettingsOpened>();
        public WeakEventStruct<GridSettingsClosed> OnGridSettingsClosed = new WeakEventStruct<GridSettingsClosed>();
        public WeakEventStruct<SplitSettingsOpened> OnSplitSettingsOpened = new WeakEventStruct<SplitSettingsOpened>();

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="_flags">Set to the tool buttons required in the toolbar</param>
        public ZoomWidget( eToolFlags _flags = eToolFlags.Default, bool _bMiniWidget = false ) : base( _bMiniWidget )
        {
            m_toolFlags = _flags;

            // Setting the field directly skips the ToolFlags setter, so buttons are built exactly
            // once here.
            CreateToolButtons();
        }

        public void ConvertGadgetShortcutsToModuleShortcuts(IProvideIDE module)
        {
            if (module == null)
            {
                throw new ArgumentNullException(nameof(module));
            }

            if (m_shortcuts == null)
            {
                Log.WriteLine(eLog.Critical, $"Error converting {nameof(ZoomWidget)} gadget shortcuts to {module} shortcuts - {nameof(m_shortcuts)} is null");
                return;
            }

            // Unregister, convert and re-register GadgetShortcuts to ModuleShortcuts
            // This allows the Shortcuts exposed to keyboard editor to be better organised
            for (int i = 0; i < m_shortcuts.Count; i++)
            {
                Shortcut shortcut = m_shortcuts[i];
                // Shortcuts that are already module shortcuts are left in place, so calling this
                // twice converts nothing more.
                if (shortcut is GadgetShortcut)
                {
                    ModuleShortcut convertedShortcut = new ModuleShortcut(shortcut.HotkeyName, shortcut.OnExecute, module);

                    // The list entry is swapped in place so a later RemoveShortcuts unregisters
                    // the converted shortcut, not the old one.
                    m_shortcuts[i] = convertedShortcut;
                    KeyboardShortcutManager.UnregisterShortcut(shortcut);
                    KeyboardShortcutManager.RegisterShortcut(convertedShortcut);
                }
            }
        }
        
        /// <summary>
        /// Removes the shortcuts of a PanArea window from the Keyboard Shortcut Manager,
        /// Used when destroying/hiding a tab
        /// </summary>
        public void RemoveShortcuts()
        {
            UnregisterShortcuts(m_shortcuts);
            m_shortcuts = null;
        }

        /// <summary>
        /// Transfers ownership of shortcuts to caller, removing them from this tool widget.
        /// </summary>
        /// <returns>Shortcuts list registered to this tool widget.</returns>
        public IReadOnlyList<Shortcut> TransferShortcutOwnership()
        {
            // The copy is taken before RemoveShortcuts clears the field; the copied shortcuts are
            // already unregistered when the caller receives them.
            var shortcuts = new List<Shortcut>(m_shortcuts);
            RemoveShortcuts();
            return shortcuts;
        }

        public override void Destroy()
        {
            // Shortcuts are unregistered after the base teardown; RemoveShortcuts ignores a null
            // list, so repeated calls do nothing.
            base.Destroy();
            RemoveShortcuts();
        }

        /// <summary>
        /// Removes the current tool buttons and creates new ones based on the current ToolFlags selection.
        /// </summary>
        private void CreateToolButtons()
        {
            // Remove all existing toolbar buttons
            m_stack.RemoveStackedGadgets( true );

            // create grid toggle button
            if ( m_toolFlags.HasFlag( eToolFlags.GridToggleButton ) )
            {
                GridSettings gs = new GridSettings( m_toolFlags.HasFlag( eToolFlags.ExtendedGridSettings ) );
                GridSettingsGadget = gs;
                // The closure captures this gs, so events report the settings object of the
                // current rebuild.
                GridToggleButton = AddSettingsToolButton( "toolwidget_btn_gridtoggle", "grid_toggle", "ZoomWidget_GridOptions",
                    true, gs, ( a,
                        b ) =>
                    {
                        if ( OnGridSettingsOpened.HasListeners )
                        {
                            OnGridSettingsOpened.Throw( gs );
                        }
                    }, ( a,
                        b ) =>
                    {
                        if ( OnGridSettingsClosed.HasListeners )
                        {
                            OnGridSettingsClosed.Throw( gs );
                        }
                    } );
                AddSeparator();
            }

            // create zoom out button
            ZoomOutButton = AddToolButton( "toolwidget_btn_zoom_out", "zoom_out" );

            // create zoom reset button
            ZoomResetButton = AddToolButton( "toolwidget_btn_zoom_reset", "zoom_reset" );

            // create zoom in button
            ZoomInButton = AddToolButton( "toolwidget_btn_zoom_in", "zoom_in" );

            // create zoom centre fit button
            ZoomCentreFitButton = AddToolButton( "toolwidget_btn_zoom_centrefit", "zoom_centre_fit" );

            // create split toggle button
            if ( ( m_toolFlags & eToolFlags.SplitToggleButton ) != 0 )
            {
                // The separator goes before the split button so it is separated from the zoom
                // buttons.
                AddSeparator();
                SplitSettings splitSettings = new SplitSettings();
                SplitToggleButton = AddSettingsToolButton( "toolwidget_btn_splittoggle", "split_toggle", "ZoomWidget_SplitViewMode",
                    false, splitSettings, ( a,
                        b ) =>
                        {
                            if ( OnSplitSettingsOpened.HasListeners )
                            {
                                OnSplitSettingsOpened.Throw( splitSettings );
                            }
                        }
                    );
            }

            // attach behaviours
            ZoomInButton.OnButtonClick.DoEveryTime(
                () =>
                    {
                        if ( PanArea != null )
                            PanArea.ZoomIn();
                    }
                );

            ZoomOutButton.OnButtonClick.DoEveryTime(
                () =>
                    {
                        if ( PanArea != null )
                            PanArea.ZoomOut();
                    }
                );

            ZoomResetButton.OnButtonClick.DoEveryTime(
                () =>
                    {
                        if ( PanArea != null )
                            PanArea.ZoomReset();
                    }
                );

            ZoomCentreFitButton.OnButtonClick.DoEveryTime(
                () =>
                {
                    if ( PanArea != null )
                        PanArea.ZoomCentreFit();
                }
            );

            // Shortcuts from the previous build point at buttons that were just removed, so they
            // are replaced rather than added to.
            UnregisterShortcuts(m_shortcuts);
            m_shortcuts = RegisterGadgetShortcuts();
        }

        /// <summary>
        /// Adds a GadgetShortcut to the KeyboardShortcutManager, and assigns the HotkeyName to the button gadget for tooltip purposes.
        /// </summary>
        /// <param name="hotkeyName"></param>
        /// <param name="button"></param>
        /// <param name="onExecute"></param>
        /// <returns></returns>
        private Shortcut AddGadgetShortcut(string hotkeyName, Button button, System.Action onExecute)
        {
            var shortcut = new GadgetShortcut(hotkeyName, onExecute, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            // Setting HotkeyName lets the button show the shortcut in its tooltip.
            button.HotkeyName = hotkeyName;
            return shortcut;
        }

        /// <summary>
        /// Sets up the gadget shortcuts and adds them to the keyboard shortcut manager, in case this window has focus
        /// </summary>
        /// <returns>A container of the GadgetShortcuts of this gadget</returns>
        private List<Shortcut> RegisterGadgetShortcuts()
        {
            // Add shortcuts
            var shortcuts = new List<Shortcut>();

            if (m_toolFlags.HasFlag(eToolFlags.GridToggleButton))
            {
                // The split button gets no shortcut; only grid and zoom actions are registered.
                shortcuts.Add(AddGadgetShortcut("Toggle Grid", GridToggleButton, () => GridToggleButton.ClickButton()));
            }

            System.Action onZoomIn = () =>
            {
                if (PanArea != null)
                {
                    PanArea.ZoomIn();
                }
            };
            shortcuts.Add(AddGadgetShortcut("Zoom In", ZoomInButton, onZoomIn));

            System.Action onZoomOut = () =>
            {
                if (PanArea != null)
                {
                    PanArea.ZoomOut();
                }
            };
            shortcuts.Add(AddGadgetShortcut("Zoom Out", ZoomOutButton, onZoomOut));

            System.Action onZoomReset = () =>
            {
                if (PanArea != null)
                {
                    PanArea.ZoomReset();
                }
            };
            shortcuts.Add(AddGadgetShortcut("Zoom Reset", ZoomResetButton, onZoomReset));

            System.Action onZoomCentreFit = () =>
            {
                if (PanArea != null)
                {
                    PanArea.ZoomCentreFit();
                }
            };
            shortcuts.Add(AddGadgetShortcut("Zoom Centre Fit", ZoomCentreFitButton, onZoomCentreFit));

            // Drops any null entries so the list only holds registered shortcuts.
            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts;
        }

        /// <summary>
        /// Unregisters all the gadget shortcuts from the keyboard shortcut manager, as this gadget is no longer alive/visible to the user
        /// </summary>
        private void UnregisterShortcuts( System.Collections.Generic.IReadOnlyList<Shortcut> shortcuts )
        {
            if ( shortcuts == null )
            {
                return;
            }
            shortcuts.ForEach(shortcut =>
            {
                KeyboardShortcutManager.UnregisterShortcut(shortcut);
            });
        }

        #region Settings Classes
        /// <summary>
        /// Tool settings for the grid popup
        /// </summary>
        public class GridSettings : ToolWidget.IToolSettings
        {
            #region Fields
            /// <summary>
            /// public accessor of colour palette to get and set the grid colour.
            /// </summary>
            public ColourPalette ColourPalette;

            /// <summary>
            /// Alpha slider control for the colour palette.
            /// </summary>
            public Slider AlphaSlider;

            /// <summary>
            /// Sizer for the grid on the X-Axis
            /// </summary>
            public NumericTextBox GridSizeX;

            /// <summary>
            /// Sizer for the grid on the Y axis
            /// </summary>
            public NumericTextBox GridSizeY;

            /// <summary>
            /// Enable/Disable snap to grid feature
            /// </summary>
            public CheckBox SnapToGrid;

            /// <summary>
            /// The label for the Snap To Grid checkbox
            /// </summary>
            public Label SnapToGridLabel;

            /// <summary>
            /// Specify whether Snap to grid should be included or not.
            /// </summary>
            private bool m_extendedSettings = false;
            #endregion

            /// <summary>
            /// Layout id of the layout that defines this setting block.
            /// </summary>
            public string LayoutName
            {
                // The extended layout adds the snap-to-grid controls.
                get
                {
                    if (m_extendedSettings)
                    {
                        return "GridWidgetSettingsExtended";
                    }
                    else
                    {
                        return "GridWidgetSettings";
                    }
                }
            }

            /// <summary>
            /// Constructor. Determines whether to include Snap to Grid or not.
            /// </summary>
            /// <param name="_extended">Include Snap to Grid (Room editor only)</param>
            public GridSettings(bool _extended)
            {
                m_extendedSettings = _extended;
            }

            /// <summary>
            /// Function called when the layout has been created.
            /// </summary>
            /// <param name="_gadget">Settings layout</param>
            /// <param name="_parent">The popup panel parent of the layout</param>
            public void Setup( GUIBase _gadget, ToolWidget.SettingsPopup _parent )
            {
                // Controls missing from the chosen layout leave their fields null, for example the
                // snap controls without the extended layout.
                this.ColourPalette = _gadget.FindGadget<ColourPalette>( "colour_palette" );
                AlphaSlider = _gadget.FindGadget<Slider>( "alpha_slider" );
                GridSizeX = _gadget.FindGadget<NumericTextBox>( "grid_size_x" );
                GridSizeY = _gadget.FindGadget<NumericTextBox>( "grid_size_y" );
                SnapToGrid = _gadget.FindGadget<CheckBox>( "grid_snap" );
                SnapToGridLabel = _gadget.FindGadget<Label>("checkbox_label");
            }
        }

        /// <summary>
        /// Tool settings for the split view popup
        /// </summary>
        public class SplitSettings : ToolWidget.IToolSettings
        {
            public ListBox Listbox;
            public ToolWidget.SettingsPopup ParentPopup;

            /// <summary>
            /// Layout id of the layout that defines this setting block.
            /// </summary>
            public string LayoutName
            {
                get { return "SplitWidgetSettings"; }
            }
            /// <summary>
            /// Function called when the layout has been created.
            /// </summary>
            /// <param name="_gadget">Settings layout</param>
            /// <param name="_parent">The popup panel parent of the layout</param>
            public void Setup( GUIBase _gadget, ToolWidget.SettingsPopup _parent )
            {
                Listbox = _gadget.FindGadget<ListBox>( "split_listbox" );
                // Kept so the split handler can reach and close the popup after a choice.
                ParentPopup = _parent;
            }
        }
        #endregion
    }
}
