using System;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.ToolWidget
{
    /// <summary>
    /// The tool widget is a draggable gui widget that sits over the panarea window and allows access to all the tools. 
	/// This is a base class with helper functions for adding buttons to create the ToolbarWidget
    /// </summary>
    public class ToolWidget : ScrollPanel
    {
        /// <summary>
        /// Delegate fired when a tool settings popup is opened
        /// </summary>
        /// <param name="_settings">The settings that created the popup</param>
        /// <param name="_toolId">The id of the tool associated with the settings.</param>
        public delegate void SettingsOpened( IToolSettings _settings, string _toolId );

        /// <summary>
        /// Delegate fired when a tool settings popup is closed
        /// </summary>
        /// <param name="_settings">The settings that created the popup</param>
        /// <param name="_toolId">The id of the tool associated with the settings.</param>
        public delegate void SettingsClosed(IToolSettings _settings, string _toolId);


        /// <summary>
        /// Interface required by tool settings gui elements
        /// </summary>
        public interface IToolSettings
        {
            /// <summary>
            /// The name of the layout that defines the IToolSettings
            /// </summary>
            string LayoutName { get; }

            /// <summary>
            /// Function called after the layout for the settings has been created
            /// </summary>
            /// <param name="_container">The layout that was created based on the LayoutName</param>
            void Setup( GUIBase _container, SettingsPopup _parent );
        }

        /// <summary>
        /// Settings popup class used by the ToolWidget. 
        /// An IToolSettings is provided in the constructor, which creates the layout when the Popup is created.
        /// SettingsPopup's are created in response to tools dropdown buttons being pressed.
        /// </summary>
        public class SettingsPopup : PopupWindow
        {
            private IToolSettings m_settings;

            /// <summary>
            /// The constructor
            /// </summary>
            /// <param name="_style">Style of the PopupWindow</param>
            /// <param name="_settings">Settings defining the layout of the controls</param>
            public SettingsPopup( string _style, IToolSettings _settings )
            {
                StyleName = _style;

                // Only the first root gadget of the created layout is used; any further roots in
                // the layout are ignored.
                GUIBase settingsLayout = LayoutManager.CreateLayout( _settings.LayoutName )[ 0 ] as GUIBase;
                // A missing layout leaves the popup empty and unsized, and Setup is never called,
                // so the settings' gadget fields stay unset.
                if (settingsLayout == null)
                {
                    YYDebug.MissingLayout( _settings.LayoutName );
                    return;
                }

                AddChildGadget( settingsLayout );

                // Early update the child so the minimum width/height can be calculated.
                GUIMeasurement width, height;
                // When the layout has no explicit size, the popup cannot size itself until the
                // child has been measured, so the child is updated early and its content rect is
                // used as a fixed pixel size.
                if (settingsLayout.Width == null || settingsLayout.Height == null)
                {
                    EarlyUpdateChildGadget( settingsLayout, true, true );
                    width = new GUIMeasurement( settingsLayout.RelativeContentRect.w, eGUIMeasurementMode.Pixel );
                    height = new GUIMeasurement(settingsLayout.RelativeContentRect.h, eGUIMeasurementMode.Pixel);
                }
                else
                {
                    width = settingsLayout.Width;
                    height = settingsLayout.Height;
                }

                // The popup always ends up with a concrete size, either copied from the layout or
                // measured from it.
                Width = width;
                Height = height;
                
                // Setup runs after the layout is attached and sized, so FindGadget lookups in the
                // settings see the final gadget tree.
                _settings.Setup( settingsLayout, this );

                m_settings = _settings;
            }
        }

        #region Fields

        /// <summary>
        /// Default tool settings block style name.
        /// Deliberately not using CSS for this, because currently it's only intended for internal use in ToolWidget's creation.
        /// Can be replaced after construction with SettingsPanelStyle property.
        /// </summary>
        private string m_settingsPanelStyle = "toolbar_widget_popup";
        
        /// <summary>
        /// Event fired when a tool settings popup has been opened and is ready to operate
        /// </summary>
        public WeakEventStruct<SettingsOpened> OnToolSettingsOpened = new WeakEventStruct<SettingsOpened>();

        /// <summary>
        /// Event fired when a tool settings popup has been closed.
        /// </summary>
        public WeakEventStruct<SettingsClosed> OnToolSettingsClosed = new WeakEventStruct<SettingsClosed>();

        /// <summary>
        /// The point that the mouse was pressed down on the grab handle gadget
        /// </summary>
        protected point m_relativeMousePos;

        /// <summary>
        /// The grab handle gadget, responsible for moving the toolwidget around the screen.
        /// </summary>
        protected Image m_grabHandle;
        
        /// <summary>
        /// The horizontal stack gadget, holding the non-handle button gadgets
        /// </summary>
        protected StackPanel m_stack;

        /// <summary>
        /// True when the compact variant is in use; it selects the "_mini" style names and the mini
        /// layout for the widget and every button added to it.
        /// </summary>
        protected bool m_bMini;

        #endregion

        #region Properties

        /// <summary>
        /// Read each time a dropdown is pressed, so a change affects only popups opened afterwards.
        /// </summary>
        public string SettingsPanelStyle
        {
            get { return m_settingsPanelStyle; }
            set { m_settingsPanelStyle = value; }
        }

        /// <summary>
        /// Margin at the left of the tool widget when constraining it to the parent.
        /// </summary>
        [CSS( "left_constraint_margin", "margin to leave at left when constraining to parent area" )]
        public GUIMeasurement LeftConstraintMargin { get; set; }

        /// <summary>
        /// Margin at the right of the tool widget when constraining it to the parent.
        /// </summary>
        [CSS( "right_constraint_margin", "margin to leave at right when constraining to parent area" )]
        public GUIMeasurement RightConstraintMargin { get; set; }
        
        #endregion

        /// <summary>
        /// The layout is built here, so m_stack and m_grabHandle exist before any derived
        /// constructor body runs.
        /// </summary>
        public ToolWidget( bool _bMini = false ) : base( "tool_widget" )
        {
            m_bMini = _bMini;
            InitToolWidget();
        }

        /// <summary>
        /// Setup the common parts of the tool widget
        /// </summary>
        /// <param name="_stylename"></param>
        protected void InitToolWidget( string _stylename = "toolbar_widget" )
        {
            StyleName = _stylename;
            if ( m_bMini )
            {
                // The mini style is applied on top of the base style name, so mini values only
                // override what they define.
                StyleManager.Set( this, _stylename + "_mini" );
            }
            string layout = m_bMini ? "ToolbarWidgetLayoutMini" : "ToolbarWidgetLayout";
            LayoutManager.AddLayout( this, LayoutManager.RetrieveLayoutID( layout ) );

            // FindGadget results are used straight away, so the chosen layout must contain
            // "grab_handle" and "button_stack".
            m_grabHandle = FindGadget<Image>( "grab_handle" );
            m_stack = FindGadget<StackPanel>( "button_stack" );
            m_grabHandle.OnMouseDown.DoEveryTime( GrabHandle_OnMouseDown );
            m_grabHandle.OnMouseUp.DoEveryTime(GrabHandle_OnMouseUp);
            m_grabHandle.OnMouseMove.DoEveryTime(GrabHandle_OnMouseMove);

            // Constraining is hooked up only after the first window layout pass, so the widget is
            // not clamped against parent dimensions that are not yet known.
            WindowManager.OnPostLayout.DoOnce(
                () =>
                {
                    OnLayoutUpdate.DoEveryTime( OnLayoutUpdated );
                }
             );
        }

        public override void Destroy()
        {
            // Only the opened event is cleared here; the closed event keeps its listeners.
            OnToolSettingsOpened.ClearListeners();

            base.Destroy();
        }

        /// <summary>
        /// Called once layout has processed. Checkes the relative position to see if it's outside the content area
        /// </summary>
        /// <param name="_updated"></param>
        /// <param name="_contentArea"></param>
        /// <param name="_clipArea"></param>
        protected void OnLayoutUpdated( bool _updated, rect _contentArea, rect _clipArea )
        {
            // While a drag is in progress the mouse-move handler owns the position, so
            // constraining waits until the button is released.
            if ( m_relativeMousePos == null )
            {
                ConstrainToParentArea();
            }
        }

        /// <summary>
        /// Creates a standard toolbar button for this toolwidget.
        /// This specific static button can be found back from this toolwidget
        /// by looking for a gadget with the LayoutID equal to _toolId.
        /// </summary>
        /// <param name="_toolIcon">The icon that will be displayed on the tool button</param>
        /// <param name="_toolId">The layout id that references the tool button in the layout</param>
        /// <param name="_tooltip">Tool tip to attach to the tool button.</param>
        /// <param name="_toggle">Whether to make this a tool button</param>
        /// <param name="_insertIndex">Index to insert the button at. By default it is added to the end.</param>
        /// <returns>A button with toggle or button behaviour appended to the toolwidget</returns>
        public Button AddToolButton( string _toolIcon, string _toolId, string _tooltip, bool _toggle = false, int _insertIndex = -1 )
        {
            Button b = _toggle ? (Button)new ToggleButton() : new Button();
            b.StyleName = m_bMini ? "toolbar_widget_button_mini" : "toolbar_widget_button";
            b.FontImagePath = _toolIcon;
            b.LayoutID = new LayoutID( _toolId );
            b.ToolTipLocalisationCaption = _tooltip;

            //MarginLeft of button gets pinched for layout purposes, so remove it if it becomes the first button.
            if (m_stack.StackedGadgets.Count == 0)
            {
                b.MarginLeft = GUIMeasurement.NativePixels(0.0f);
            }

            // An index of -1 appends to the end of the stack.
            m_stack.AddChildGadget(b, _insertIndex);
            
            return b;
        }

        /// <summary>
        /// Creates a standard toolbar button for this toolwidget.
        /// This specific static button can be found back from this toolwidget
        /// by looking for a gadget with the LayoutID equal to _toolId.
        /// </summary>
        /// <param name="_styleName">The style which will determine the icon in the button</param>
        /// <param name="_toolId">The layout id that references the tool button in the layout</param>
        /// <param name="_toggle">Whether to make this a tool button</param>
        /// <param name="_insertIndex">Index to insert the button at. By default it is added to the end.</param>
        /// <returns>A button with toggle or button behaviour appended to the toolwidget</returns>
        public Button AddToolButton( string _styleName, string _toolId, bool _toggle = false, int _insertIndex = -1 )
        {
            // Unlike the icon overload, no tooltip is set here; the style passed in is expected to
            // supply the look.
            Button b = _toggle ? new ToggleButton() : new Button();
            b.StyleName = m_bMini ? "toolbar_widget_button_mini" : "toolbar_widget_button";
            // Applied after StyleName, so the specific button style layers over the shared toolbar
            // button style.
            StyleManager.Set( b, _styleName );
            b.LayoutID = new LayoutID( _toolId );

            //MarginLeft of button gets pinched for layout purposes, so remove it if it becomes the first button.
            if (m_stack.StackedGadgets.Count == 0)
            {
                b.MarginLeft = GUIMeasurement.NativePixels(0.0f);
            }

            m_stack.AddChildGadget( b, _insertIndex );

            return b;
        }

        /// <summary>
        /// Creates a standard toolbar button for this toolwidget.
        /// This specific static button can be found back from this toolwidget
        /// by looking for a gadget with the LayoutID equal to _toolId.
        /// </summary>
        /// <param name="_toolIcon">The icon that will be displayed on the tool button</param>
        /// <param name="_toolIconUp">The icon that will be displayed on the tool button in the up state</param>
        /// <param name="_toolIconDown">The icon that will be displayed on the tool button in the down state</param>
        /// <param name="_toolIconOver">The icon that will be displayed on the tool button in the over state</param>
        /// <param name="_toolId">The layout id that references the tool button in the layout</param>
        /// <param name="_tooltip">Tool tip to attach to the tool button.</param>
        /// <param name="_toggle">Whether to make this a tool button</param>
        /// <param name="_insertIndex">Index to insert the button at. By default it is added to the end.</param>
        /// <returns>A button with toggle or button behaviour appended to the toolwidget</returns>
        public Button AddToolButton( string _toolIcon, string _toolIconUp, string _toolIconDown, string _toolIconOver, string _toolId, string _tooltip, bool _toggle = false, int _insertIndex = -1 )
        {
            Button b = _toggle ? (Button)new ToggleButton() : new Button();
            b.StyleName = m_bMini ? "toolbar_widget_button_mini" : "toolbar_widget_button";
            b.Icon = _toolIcon;
            b.UpIcon = _toolIconUp;
            b.DownIcon = _toolIconDown;
            b.OverIcon = _toolIconOver;
            b.LayoutID = new LayoutID( _toolId );
            b.ToolTipLocalisationCaption = _tooltip;

            //MarginLeft of button gets pinched for layout purposes, so remove it if it becomes the first button.
            if (m_stack.StackedGadgets.Count == 0)
            {
                b.MarginLeft = GUIMeasurement.NativePixels(0.0f);
            }

            m_stack.AddChildGadget(b, _insertIndex);

            return b;
        }

        /// <summary>
        /// Add a GUIGadget to the ToolWidget row.
        /// </summary>
        /// <param name="_gadget">Gadget to add</param>
        public void AddGadget( GUIBase _gadget )
        {
            // Any StyleName the caller set on the gadget is replaced with the toolbar button
            // style.
            _gadget.StyleName = m_bMini ? "toolbar_widget_button_mini" : "toolbar_widget_button";

            //MarginLeft of button gets pinched for layout purposes, so remove it if it becomes the first button.
            if (m_stack.StackedGadgets.Count == 0)
            {
                _gadget.MarginLeft = GUIMeasurement.NativePixels(0.0f);
            }

            // Always appended; there is no insert index for plain gadgets.
            m_stack.AddChildGadget(_gadget, -1);
        }

        /// <summary>
        /// Creates a button that spawns a dropdown editor panel when clicked. 
        /// </summary>
        /// <param name="_toolIcon"></param>
        /// <param name="_toolId"></param>
        /// <param name="_buttontooltip"></param>
        /// <param name="_dropdowntooltip"></param>
        /// <param name="_bToggleButton"></param>
        /// <param name="_toolSettings">Tool settings object responsible for settings up the tool settings layout.</param>
        /// <param name="_onSettingsOpened">Callback for once the settings are opened.</param>
        /// <param name="_insertIndex">Index to insert the button at. By default it is added to the end.</param>
        /// <returns>A widget based on toggle button, which has the tool and dropdown buttons as children.</returns>
        public Button AddSettingsToolButton(string _toolIcon, string _toolId, string _buttontooltip, string _dropdowntooltip,
            bool _bToggleButton, IToolSettings _toolSettings, int _insertIndex = -1, SettingsOpened _onSettingsOpened = null, SettingsClosed _onSettingsClosed = null )
        {
            Button button = _bToggleButton ? (Button)new ToggleButton() : new Button();
            button.Icon = _toolIcon;
            button.ToolTipLocalisationCaption = _buttontooltip;

            // The dropdown button returned here is discarded, so callers of this overload cannot
            // reach it through Tag.
            AddSettingsToolButton( button, _toolId, _dropdowntooltip, _toolSettings, _onSettingsOpened, _onSettingsClosed, _insertIndex );

            return button;
        }

        /// <summary>
        /// Creates a button that spawns a dropdown editor panel when clicked. 
        /// </summary>
        /// <param name="_styleName">Styles that define the button</param>
        /// <param name="_toolId"></param>
        /// <param name="_dropdowntooltip"></param>
        /// <param name="_bToggleButton"></param>
        /// <param name="_toolSettings">Tool settings object responsible for settings up the tool settings layout.</param>
        /// <param name="_onSettingsOpened">Callback for once the settings are opened.</param>
        /// <param name="_insertIndex">Index to insert the button at. By default it is added to the end.</param>
        /// <returns>A widget based on toggle button, which has the tool and dropdown buttons as children.</returns>
        public Button AddSettingsToolButton(string _styleName, string _toolId, string _dropdowntooltip,
            bool _bToggleButton, IToolSettings _toolSettings, SettingsOpened _onSettingsOpened = null, SettingsClosed _onSettingsClosed = null, int _insertIndex = -1 )
        {
            Button button = _bToggleButton ? new ToggleButton() : new Button();
            button.StyleName = m_bMini ? "toolbar_widget_button_mini" : "toolbar_widget_button";
            StyleManager.Set( button, _styleName );
            ToggleButton dropdownButton = AddSettingsToolButton(button, _toolId, _dropdowntooltip, _toolSettings, _onSettingsOpened, _onSettingsClosed, _insertIndex);
            // Tag keeps the dropdown button so callers can find it from the main button.
            button.Tag = dropdownButton;

            return button;
        }

        private ToggleButton AddSettingsToolButton( Button but, string _toolId, string _dropdowntooltip, IToolSettings _toolSettings, SettingsOpened _onSettingsOpened, SettingsClosed _onSettingsClosed, int _insertIndex = -1 )
        {
            // Starts unpressed regardless of how the caller built the button.
            but.Pressed = false;
            but.StyleName = m_bMini ? "toolbar_widget_button_mini" : "toolbar_widget_button";

            //MarginLeft of button gets pinched for layout purposes, so remove it if it becomes the first button.
            if (m_stack.StackedGadgets.Count == 0)
            {
                but.MarginLeft = GUIMeasurement.NativePixels(0.0f);
            }
            // The main button and its dropdown sit flush, so the right margin is removed to join
            // them visually.
            but.MarginRight = GUIMeasurement.NativePixels(0.0f);

            m_stack.AddChildGadget( but, _insertIndex );

            // create dropdown button
            ToggleButton dropdownButton = new ToggleButton();
            dropdownButton.StyleName = m_bMini ? "toolbar_widget_dropdown_button_mini" : "toolbar_widget_dropdown_button";
            dropdownButton.ToolTipLocalisationCaption = _dropdowntooltip;
            // The dropdown arrow is fixed at 10 DPI-scaled pixels wide.
            dropdownButton.Width = GUIMeasurement.DpiPixels( 10.0f );
            // even though it'll show that it went in the index + 1, it gets merged with the parent button, and so when the layout is saved, it gets packed properly.
            int index = _insertIndex != -1 ? _insertIndex + 1 : -1;
            m_stack.AddChildGadget( dropdownButton, index );

            dropdownButton.OnButtonStateChange.DoEveryTime(
                ( _down ) =>
                    {
                        // Only the press opens a popup; the release fired by resetting Pressed on
                        // close must not open another.
                        if ( !_down ) return;

                        // A new popup, and a new settings layout, is built on every press;
                        // DestroyOnClose stops them accumulating.
                        SettingsPopup popup = new SettingsPopup(SettingsPanelStyle, _toolSettings)
                        {
                            FocusParent = this,
                            DestroyOnClose = true
                        };
                        rect dropdownArea = dropdownButton.AbsoluteContentRect;
                        // The popup opens at the dropdown's bottom-left corner, directly below the
                        // arrow.
                        point popupPos = new point( dropdownArea.left, dropdownArea.bottom );
                        popup.ActivateAt( popupPos, null, true );
                        popup.OnDestroyed.DoEveryTime(
                            ( GUIBase a ) =>
                                {
                                    // Resetting the toggle on destroy keeps the button state in
                                    // step with the popup, however it was closed.
                                    dropdownButton.Pressed = false;
                                    if ( _onSettingsClosed != null )
                                    {
                                        _onSettingsClosed.Invoke( _toolSettings, _toolId );
                                    }
                                    else if ( OnToolSettingsClosed.HasListeners )
                                    {
                                        OnToolSettingsClosed.Throw( _toolSettings, _toolId );
                                    }
                                }
                            );

                        // A per-button callback takes priority; the shared OnToolSettingsOpened
                        // event fires only when no callback was given.
                        if ( _onSettingsOpened != null )
                        {
                            _onSettingsOpened.Invoke( _toolSettings, _toolId );
                        }
                        else if ( OnToolSettingsOpened.HasListeners )
                        {
                            OnToolSettingsOpened.Throw( _toolSettings, _toolId );
                        }
                    }
            );
            return dropdownButton;
        }

        /// <summary>
        /// Add a separator to the tool widget
        /// </summary>
        /// <param name="_insertIndex">Index to insert the widget at. By default it is added to the end.</param>
        /// <returns>The gadget creatd for the separator</returns>
        public Separator AddSeparator( int _insertIndex = -1 )
        {
            // Separators are always vertical because the buttons are stacked horizontally.
            Separator separator = new VerticalSeparator();
            separator.StyleName = "toolwidget_separator";
            m_stack.AddChildGadget(separator, _insertIndex);

            return separator;
        }


        /// <summary>
        /// Function called when the tool widget grab handle is clicked.
        /// </summary>
        /// <param name="_mousex"></param>
        /// <param name="_mousey"></param>
        /// <param name="_buttons"></param>
        protected void GrabHandle_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & eMouseButtons.Left) != 0)
            {
                // The mouse point is converted to the grab handle's own origin, so drag offsets
                // are measured from where the handle was grabbed.
                m_grabHandle.Layout.ConvertRelativePositionToGadgetOrigin(_mousex, _mousey, out _mousex, out _mousey);
                // A widget anchored by neither edge is given an explicit Left from its current
                // position, so moves have an edge to adjust.
                if (Left == null && Right == null)
                {
                    Left = new GUIMeasurement(this.RelativeContentRect.left, eGUIMeasurementMode.Pixel);
                }

                // A non-null value marks a drag in progress for the move handler and suspends
                // constraining in OnLayoutUpdated.
                m_relativeMousePos = new point(_mousex, _mousey);
            }
        }

        /// <summary>
        /// Function called when the mouse button on the grab handle is released
        /// </summary>
        /// <param name="_mousex"></param>
        /// <param name="_mousey"></param>
        /// <param name="_buttons"></param>
        protected void GrabHandle_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The drag ends only once the left button is no longer held.
            if ((_buttons & eMouseButtons.Left) == 0)
            {
                m_relativeMousePos = null;

                // Clamping happens once on release, so the widget may leave the parent area while
                // being dragged.
                ConstrainToParentArea();
            }
        }

        /// <summary>
        /// Constrain the tool widget to within the parent area.
        /// </summary>
        protected void ConstrainToParentArea()
        {
            rect contentRect = RelativeContentRect;
            float xdim = ParentDimensions.x;
            float dpimult = DPIPixelToScreenConversion;

            // Margins resolve to 0 when the CSS margins are unset.
            float leftmargin = GUILayout.CalculateValue(dpimult, LeftConstraintMargin, 0.0f, 0.0f, 1.0f);
            float rightmargin = GUILayout.CalculateValue(dpimult, RightConstraintMargin, 0.0f, 0.0f, 1.0f);

            if ( Left != null)
            {
                // Keeps the widget between the left margin and the parent width minus its own
                // width and right margin; with a 400 wide parent, a 100 wide widget and 8 margins,
                // Left ends up between 8 and 292.
                float newleft = MathHelper.Clamp(contentRect.x, leftmargin, xdim - contentRect.w - rightmargin);
                // Left is only rewritten on an actual change, avoiding a relayout on every layout
                // update.
                if (newleft != contentRect.x)
                {
                    Left = new GUIMeasurement(newleft, eGUIMeasurementMode.Pixel);
                }
            }
            else if ( Right != null )
            {
                // The distance from the right edge is clamped from the right margin up to the
                // point where the widget's left touches the parent's left.
                float newright = MathHelper.Clamp(xdim - (contentRect.x + contentRect.w), rightmargin, xdim - contentRect.w);
                Right = new GUIMeasurement(newright, eGUIMeasurementMode.Pixel);
            }
        }

        /// <summary>
        /// Function called when the mouse is moved over the grab handle, will move the tool widget along with the mouse
        /// if the mouse button was pressed.
        /// </summary>
        /// <param name="_mousex"></param>
        /// <param name="_mousey"></param>
        /// <param name="_buttons"></param>
        protected void GrabHandle_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_relativeMousePos != null)
            {
                m_grabHandle.Layout.ConvertRelativePositionToGadgetOrigin(_mousex, _mousey, out _mousex, out _mousey);

                rect contentRect = RelativeContentRect;
                if (Left != null)
                {
                    // The new offset adds the horizontal distance the mouse has moved from the
                    // grab point; only x moves, so the widget slides along one axis.
                    float width = Left.ToPixels(this) + (_mousex - m_relativeMousePos.x);
                    Left = new GUIMeasurement(width, eGUIMeasurementMode.Pixel);
                }
                else if (Right != null)
                {
                    // With a Right anchor, moving the mouse right shrinks the right offset, hence
                    // the subtraction.
                    float width = Right.ToPixels(this) - (_mousex - m_relativeMousePos.x);
                    Right = new GUIMeasurement(width, eGUIMeasurementMode.Pixel);
                }

                // Left or Right changed, so layout is redone to show the new position.
                DirtyLayout();
            }
        }
    }
}
