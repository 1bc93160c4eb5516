using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// Simple button class with two states, typically used in pairs, but can toggle individually.
    /// </summary>
    public class Button
        : LabelAndIconCollection
        , IGadget
        , IInspectorInputGadget
        , IInputGadget
        , IImageLoadCompletionListener
    //---------------------------------------------------------------------------
    {
        //---------------------------------------------------------------------------
        public WeakEventStruct<ButtonStateChange> OnButtonStateChange = new WeakEventStruct<ButtonStateChange>();
        //---------------------------------------------------------------------------
        public WeakEventStruct<ButtonDown> OnButtonDown = new WeakEventStruct<ButtonDown>();
        //---------------------------------------------------------------------------
        public WeakEventStruct<ButtonUp> OnButtonUp = new WeakEventStruct<ButtonUp>();
        //---------------------------------------------------------------------------
        public WeakEventStruct<ButtonClick> OnButtonClick = new WeakEventStruct<ButtonClick>();
        //---------------------------------------------------------------------------
        public WeakEventStruct<ButtonClick> OnButtonRightClick = new WeakEventStruct<ButtonClick>();

        //---------------------------------------------------------------------------
        // do NOT use directly,use OnValueChanged instead
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

        //---------------------------------------------------------------------------
        private TextureRef m_overIconRef = null;
        private TextureRef m_upIconRef = null;
        private TextureRef m_downIconRef = null;

        //---------------------------------------------------------------------------
        bool m_bPressed = false;

        //---------------------------------------------------------------------------
        /// <summary>
        /// Whether this toggle button is pressed or not.
        /// CSS: pressed
        /// </summary>
        [CSS("pressed", "Whether this toggle button is pressed or not", eCSSMode.Style)]
        public bool Pressed
        {
            get
            {
                return m_bPressed;
            }
            set
            {
                m_bPressed = value;
                RequireRender = true;
                // This is captured before the icon changes. On release with the mouse over and an
                // over icon set, the over icon is shown rather than the up icon.
                bool mouseOverAndHasOverIcon = MouseOverCount > 0 && !string.IsNullOrEmpty(m_overicon);
                if (value)
                {
                    if (!string.IsNullOrEmpty(DownIcon))
                    {
                        Icon = DownIcon;
                    }
                }
                else
                {
                    if (mouseOverAndHasOverIcon)
                    {
                        Icon = m_overicon;
                    }
                    else if (!string.IsNullOrEmpty(UpIcon))
                    {
                        Icon = UpIcon;
                    }
                }
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Style used when button is currently down.
        /// CSS: [BASESTYLE].down
        /// </summary>
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public GUIStyle ButtonDown { get; private set; }

        /// <summary>
        /// Style used when button is not down, but the mouse is over it.
        /// </summary>
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public GUIStyle ButtonOver { get; private set; }

        /// <summary>
        /// Style used when the button is down and the mouse is also over it.
        /// </summary>
        [CSSFlags(eCSSFlags.StyleNameRecurse)]
        public GUIStyle ButtonOverDown { get; private set; }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Style applied to button when it is pressed.<br>
        /// CSS: button_down_style
        /// </summary>
        [CSS("button_down_style", "Style applied to button when it is pressed", eCSSMode.Style)]
        public string ButtonDown_StyleName
        {
            get
            {
                return ButtonDown.StyleName;
            }
            set
            {
                ButtonDown.StyleName = value;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Style applied to button when the mouse is over and it is not pressed.<br>
        /// CSS: button_over_style
        /// </summary>
        [CSS("button_over_style", "Style applied to button when the mouse is over and it is not pressed", eCSSMode.Style)]
        public string ButtonOver_StyleName
        {
            get
            {
                return ButtonOver.StyleName;
            }
            set
            {
                ButtonOver.StyleName = value;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Style applied to button when the mouse is over and it is pressed.<br>
        /// CSS: button_over_down_style
        /// </summary>
        [CSS("button_over_down_style", "Style applied to button when the mouse is over and it is pressed", eCSSMode.Style)]
        public string ButtonOverDown_StyleName
        {
            get
            {
                return ButtonOverDown.StyleName;
            }
            set
            {
                ButtonOverDown.StyleName = value;
            }
        }

        //---------------------------------------------------------------------------
        private string m_downicon;
        /// <summary>
        /// Icon that should be displayed when Pressed is set to true.<br>
        /// CSS: down_icon
        /// </summary>
        [CSS("down_icon", "icon when pressed is true", eCSSMode.Style)]
        public string DownIcon
        {
            get
            {
                return m_downicon;
            }
            set
            {
                // The previous texture reference is released before it is replaced by the new
                // load.
                if (m_downIconRef is not null)
                {
                    m_downIconRef.Dispose();
                }
                m_downicon = value;
                m_downIconRef = TextureManager.Load( GUIStyle.ResolveGUIPath(value) );
                // The shown icon changes only if the button is currently in the matching state and
                // the value is non-empty.
                if(Pressed && !string.IsNullOrEmpty(value))
                {
                    Icon = value;
                }
            }
        }

        //---------------------------------------------------------------------------
        private string m_upicon;
        /// <summary>
        /// Icon that should be displayed when Pressed is set to false.<br>
        /// CSS: up_icon
        /// </summary>
        [CSS("up_icon", "icon when pressed is false", eCSSMode.Style)]
        public string UpIcon
        {
            get
            {
                return m_upicon;
            }
            set
            {
                if (m_upIconRef is not null)
                {
                    m_upIconRef.Dispose();
                }
                m_upicon = value;
                m_upIconRef = TextureManager.Load( GUIStyle.ResolveGUIPath(value) );
                if (!Pressed && !string.IsNullOrEmpty(value))
                {
                    Icon = value;
                }
            }
        }

        //---------------------------------------------------------------------------
        private string m_overicon;
        /// <summary>
        /// Icon that should be displayed when mouse is over the button.<br>
        /// CSS: over_icon
        /// </summary>
        [CSS("over_icon", "icon when mosue is over button", eCSSMode.Style)]
        public string OverIcon
        {
            get
            {
                return m_overicon;
            }
            set
            {
                if (m_overIconRef is not null)
                {
                    m_overIconRef.Dispose();
                }
                m_overicon = value;
                m_overIconRef = TextureManager.Load( GUIStyle.ResolveGUIPath(value) );
                // The over icon is shown immediately only when the mouse is already over the
                // button.
                if (MouseOverCount > 0 && !string.IsNullOrEmpty(value))
                {
                    Icon = value;
                }
            }
        }
        //---------------------------------------------------------------------------
        /// <summary>
        /// Applied when the button is up (i.e., this.Pressed == false).<br>
        /// CSS: up_tint        /// </summary>
        [CSS("up_tint", "Applied to button when it's not pressed", eCSSMode.Style)]
        public Colour Colour_Up { get; set; }
        //---------------------------------------------------------------------------
        /// <summary>
        /// Applied when the button is down (i.e., this.Pressed == true).<br>
        /// CSS: down_tint        /// </summary>
        [CSS("down_tint", "Applied to button when pressed", eCSSMode.Style)]
        public Colour Colour_Down { get; set; }
        //---------------------------------------------------------------------------
        /// <summary>
        /// Applied when the button is up and the mouse is over the button (i.e., this.Pressed == false).<br>
        /// CSS: mouseover_up_tint        /// </summary>
        [CSS("mouseover_up_tint", "applied to button when the mouse is over it, and it's not pressed", eCSSMode.Style)]
        public Colour Colour_Over_Up { get; set; }
        //---------------------------------------------------------------------------
        /// <summary>
        /// Applied when the button is down and the mouse is over the button (i.e., this.Pressed == true).<br>
        /// CSS: mouseover_down_tint
        /// </summary>
        [CSS("mouseover_down_tint", "applied to button when the mouse is over it when pressed", eCSSMode.Style)]
        public Colour Colour_Over_Down { get; set; }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Applied when the button is in the unpressed state, is focused (mouse originally held down on it) but the mouse has left the button (i.e., this.Pressed == false).<br>
        /// CSS: up_focused_tint        /// </summary>
        [CSS("up_focused_tint", "Applied to button when in the unpressed state, is focused (mouse originally held down on it) but the mouse has left the button", eCSSMode.Style)]
        public Colour Colour_Up_Focus { get; set; }
        //---------------------------------------------------------------------------
        /// <summary>
        /// Applied when the button is in the pressed state, is focused (mouse originally held down on it) but the mouse has left the button (i.e., this.Pressed == true).<br>
        /// CSS: down_focused_tint        /// </summary>
        [CSS("down_focused_tint", "Applied to button when in the pressed state, is focused (mouse originally held down on it) but the mouse has left the button", eCSSMode.Style)]
        public Colour Colour_Down_Focus { get; set; }
        //---------------------------------------------------------------------------
        /// <summary>
        /// Applied when the button is in the unpressed state, is focused (mouse originally held down on it) and the mouse has returned to the button (i.e., this.Pressed == false).<br>
        /// CSS: mouseover_up_focused_tint        /// </summary>
        [CSS("mouseover_up_focused_tint", "Applied to button when the new state is not pressed, is focused and the mouse is still over the button", eCSSMode.Style)]
        public Colour Colour_Over_Up_Focus { get; set; }
        //---------------------------------------------------------------------------
        /// <summary>
        /// Applied when the button is in the pressed state, is focused (mouse originally held down on it) and the mouse has returned to the button (i.e., this.Pressed == true).<br>
        /// CSS: mouseover_down_focused_tint        /// </summary>
	    [CSS("mouseover_down_focused_tint", "Applied to button when the new state is pressed, is focused and the mouse is still over the button", eCSSMode.Style)]
	    public Colour Colour_Over_Down_Focus { get; set; }


        //---------------------------------------------------------------------------
        /// <summary>
        /// command to call when clicking the button.<br>
        /// CSS: click_command        /// </summary>
        [CSS("click_command", "the command to call when clicking the button", eCSSMode.Style)]
        public string ClickCommand { get; set; }

        //---------------------------------------------------------------------------
        /// <summary>
        /// argument to supply to command when clicking the button<br>
        /// CSS: command_arg        /// </summary>
        [CSS("command_arg", "the argument to use with the command when clicking the button", eCSSMode.Style)]
        public string ClickCommandArg { get; set; }

        /// <summary>
        /// flag to throw the command just to the owner module instead of everyone.<br>
        /// CSS: throw_click_command_to_owner        /// </summary>
        [CSS("throw_click_command_to_owner", "whether the click command should be broadcast just to the owner module or everyone", eCSSMode.Style)]
        public bool ThrowCommandToOwner { get; set; }

        //---------------------------------------------------------------------------
        /// <summary>
        /// whether right mouse click will activate button & throw right click event<br>
        /// CSS: allow_right_click        /// </summary>
        [CSS("allow_right_click", "whether right mouse click will activate button & throw right click event", eCSSMode.Style)]
        public bool AllowRightClick { get; set; }

        //---------------------------------------------------------------------------
        public eButtonFlags Flags;
        protected bool NewPressed = false;
        private bool m_mouseDownFlag = false;
        protected int m_mouseOverCount = 0;
        bool m_bDrawHighlighted = false;

        //---------------------------------------------------------------------------
        // icon colour
        private Colour m_iconColour;

        /// <summary>
        /// icon image colour<br>
        /// CSS: icon_colour
        /// </summary>
        [CSS("icon_colour", "icon image colour", eCSSMode.Style)]
        public Colour IconColour
        {
            get
            {
                // The getter reads the live image colour and returns White when there is no image.
                // The setter also keeps the value in m_iconColour, so a mouse leave can restore
                // it.
                return m_image == null ? Colour.White : m_image.ContentColour;
            }
            set
            {
                m_iconColour = value;
                if (m_image != null)
                {
                    m_image.ContentColour = value;
                }
            }
        }

        /// <summary>
        /// colour applied to icon when mouse over<br>
        /// CSS: icon_over_colour
        /// </summary>
        [CSS("icon_over_colour", "icon image colour", eCSSMode.Style)]
        public Colour IconOverColour { get; set; }


        //---------------------------------------------------------------------------
        // Set the colour of the label 
        //---------------------------------------------------------------------------

        /// <summary>
        /// label text colour<br>
        /// CSS: label_colour        /// </summary>
        protected Label eso => m_label;

        [CSS("label_colour", "label text colour", eCSSMode.Style)]
        public Colour LabelColour
        {
            get
            {
                return eso == null ? Colour.White : eso.ContentColour;
            }
            // The label colour is not stored; without a label element the value is dropped.
            set
            {
                // Try to set the child colour; don't save it.  It will be overriden
                // when the css style is applied anyway, so deffo don't try and access it!
                if (eso != null)
                {
                    eso.ContentColour = value;
                }
            }
        }

        /// <summary>
        /// CSS: label_colour_down
        /// </summary>
        [CSS("label_colour_down", "label text colour", eCSSMode.Style)]
        public Colour LabelColour_Down { get; set; }

        /// <summary>
        /// CSS: label_colour_up
        /// </summary>
        [CSS("label_colour_up", "label text colour", eCSSMode.Style)]
        public Colour LabelColour_Up { get; set; }

        /// <summary>
        /// CSS: label_colour_over
        /// </summary>
        [CSS("label_colour_over", "label text colour", eCSSMode.Style)]
        public Colour LabelColour_Over { get; set; }


        //---------------------------------------------------------------------------
        bool MouseDownFlag
        {
            get
            {
                return m_mouseDownFlag;
            }
            set
            {
                if (m_mouseDownFlag != value)
                {
                    m_mouseDownFlag = value;
                    // This re-renders only on an actual change.
                    RequireRender = true;
                }
            }
        }

        //---------------------------------------------------------------------------
        protected int MouseOverCount
        {
            get
            {
                return m_mouseOverCount;
            }
            private set
            {
                // Icon and render work happen only when the count crosses between zero and
                // positive. The count can exceed one because this gadget and any gadgets hooked
                // through HookMouseEvents all add to it. For example, 0 to 1 shows the over icon,
                // while 2 to 1 changes nothing.
                if ((m_mouseOverCount == 0 && value > 0) || (m_mouseOverCount > 0 && value == 0))
                {
                    // check if we need to set a hover icon alteration
                    RequireRender = true;
                    // if the mouse just entered, and we have a mouse-over icon, display it; OR
                    // the mouse just left, and we have a normal icon, display it
                    if (!string.IsNullOrEmpty(m_overicon))
                    {
                        // Entering shows the over icon. Leaving restores the up or down icon to
                        // match Pressed, and only when that icon is set.
                        if (value > 0)
                        {
                            Icon = m_overicon;
                        }
                        else if (value == 0 && !Pressed && !string.IsNullOrEmpty(m_upicon))
                        {
                            Icon = m_upicon;
                        }
                        else if (Pressed && !string.IsNullOrEmpty(m_downicon))
                        {
                            Icon = m_downicon;
                        }
                    }
                    // also pre-emptively set over state, since we know it
                    if (IconOverColour != null && m_iconColour != null && m_image != null)
                        m_image.ContentColour = value > 0 ? IconOverColour : m_iconColour;
                }
                // The count is stored after the transition checks, because they compare the old
                // value against the new one.
                m_mouseOverCount = value;
            }
        }

        /// <summary>
        /// Has the user pressed, held, or over-ridden this button with an external control?
        /// And is the mouse over this button?
        /// </summary>
        public bool Held
        {
            get
            {
                return (MouseOverCount > 0 && MouseDownFlag);
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Is the mouse touching the button right now?
        /// </summary>
        public bool IsMouseOver
        {
            get
            {
                return m_mouseOverCount > 0;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Draws this button as if the mouse is over it (highlighted)
        /// </summary>
        public bool DrawHighlighted
        {
            get
            {
                return m_bDrawHighlighted;
            }
            set
            {
                if (value != m_bDrawHighlighted)
                {
                    m_bDrawHighlighted = value;
                    // This re-renders only on an actual change.
                    RequireRender = true;
                }
            }
        }

        //---------------------------------------------------------------------------
        // AutoRepeater functionality
        public AutoRepeater AutoRepeater { get; set; }

        //---------------------------------------------------------------------------
        /// <summary>
        /// the hotkey name associated with this button, empty string or null if no hotkey.<br>
        /// CSS: hotkey_name        /// </summary>
        [CSS("hotkey_name", "CSS hotkey name entry", eCSSMode.Style)]
        public virtual string HotkeyName
        {
            get { return m_hotkeyName; }
            // The tooltip is updated before the field, and only when a tooltip exists.
            set {
                // also update label in tool tip if this is used
                if (ToolTipInfo != null)
                    ToolTipInfo.HotkeyName = value;

                m_hotkeyName = value;
            }
        }
        protected string m_hotkeyName = null;


        //---------------------------------------------------------------------------
        public bool BlockShiftShortcuts { get { return false; } }


        //---------------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        public Button()
            : base("button", true)
        {
            Initialise(eButtonFlags.None, "button");
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_flags">Whether this is a toggle button or not</param>
        /// <param name="_type">Type of this element for targeting in the CSS file.</param>
        public Button(eButtonFlags _flags = eButtonFlags.None, string _type = "button")
            : base(_type, true)
        {
            Initialise(_flags, _type);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="_flags">Whether this is a toggle button or not</param>
        /// <param name="_label">Label to show on the button</param>
        public Button(eButtonFlags _flags, string _label, int _width, int _height)
            : base("button", true)
        {
            Initialise(_flags, "button");
            // A null or empty label leaves the label untouched.
            if (_label != null && _label != "")
                this.Label = _label;
            Width = new GUIMeasurement(_width, eGUIMeasurementMode.Pixel);
            Height = new GUIMeasurement(_height, eGUIMeasurementMode.Pixel);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="_flags">Whether this is a toggle button or not</param>
        /// <param name="_label">Label to show on the button</param>
        public Button(eButtonFlags _flags, string _label, int _x, int _y, int _width, int _height)
            : base("button", true)
        {
            Initialise(_flags, "button");
            if (_label != null && _label != "")
                this.Label = _label;
            Left = new GUIMeasurement(_x, eGUIMeasurementMode.Pixel);
            Top = new GUIMeasurement(_y, eGUIMeasurementMode.Pixel);
            Width = new GUIMeasurement(_width, eGUIMeasurementMode.Pixel);
            Height = new GUIMeasurement(_height, eGUIMeasurementMode.Pixel);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Constructor that only passes the type and clipping on, without the button setup.
        /// </summary>
        /// <param name="_type">Type of this element for targeting in the CSS file.</param>
        /// <param name="clip">Whether contents are clipped</param>
        public Button(string _type, bool clip = false)
            : base(_type, clip)
        {
        }

        //---------------------------------------------------------------------------
        // names the child elements (which we'll explicitly create) such that they can be used
        // in CSS - done this way because it's simpler than creating an equally named gadget class.
        private const string sc_DefaultLabelStyle 	= "button_label";
        private const string sc_DefaultIconStyle 	= "button_icon";
        //---------------------------------------------------------------------------
        // shared initialisation to ensure shared style properties don't get forgotten for new
        // constructors
        private void Initialise(eButtonFlags _flags, string _type)
        {
            // setup button specific defaults
            DefaultLabelStyle = sc_DefaultLabelStyle;
            DefaultIconStyle = sc_DefaultIconStyle;
            AcceptsFlow = true;
            Colour_Down = Colour.White;
            Colour_Down_Focus = Colour.White;
            Colour_Over_Down = Colour.White;
            Colour_Over_Down_Focus = Colour.White;
            Colour_Over_Up = Colour.White;
            Colour_Over_Up_Focus = Colour.White;
            Colour_Up = Colour.White;
            Colour_Up_Focus = Colour.White;

            Flags = _flags;
            Type = _type;
            // Only Initialise creates the three state styles, and the (type, clip) constructor
            // does not call it. The StyleName accessors below dereference these styles.
            ButtonDown = new GUIStyle();
            ButtonOver = new GUIStyle();
            ButtonOverDown = new GUIStyle();
            StyleName = "button_up";

            // backwards compatible basic style names
            ButtonDown.StyleName = "button_down";
            ButtonOver.StyleName = "button_over";
            ButtonOverDown.StyleName = "button_over_down";
            // These go through the setters so the icon state starts consistent with no hover and
            // not pressed. A change from 0 to 0 is not a transition, so nothing is swapped.
            MouseOverCount = 0;
            Pressed = false;

            // set event listeners
            OnRender.Remove(CollectionFrame_Render);
            OnRender.DoEveryTime(Button_RenderEvent);
            
            OnMouseDown.DoEveryTime(PressButton);
            OnMouseUp.DoEveryTime(ReleaseButton);
            OnFocusAccept.DoEveryTime(AcceptFlow);

            OnEnter.DoEveryTime(MouseEnterEvent);
            OnLeave.DoEveryTime(MouseLeaveEvent);
        }

        /// <inheritdoc cref="IImageLoadCompletionListener.ImageLoadCompletionHandler"/>
        public void ImageLoadCompletionHandler(AsyncImageLoadCompletions recentCompletions)
        {
            // done this way so CSS names stay the same
            if (recentCompletions.ContainsGUIStyleCompletion(this.ButtonDown) || recentCompletions.ContainsGUIStyleCompletion(ButtonOver) || recentCompletions.ContainsGUIStyleCompletion(ButtonOverDown))
            {
                // This re-renders when any of the three state styles finishes loading an image.
                RequireRender = true;
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Call to hook all the events for rendering this button into.. another gadget. IE
        /// WindowBar uses this, or any other gadget that draws more gadgets as children
        /// </summary>
        public void HookMouseEvents(GUIBase _gadget)
        {
            // A hooked gadget's mouse-down clicks immediately instead of waiting for release, and
            // passes whether the right button was down.
            _gadget.OnMouseDown.DoEveryTime((float _mx, float _my, eMouseButtons _buttons) => { ClickButton(_buttons.HasFlag(eMouseButtons.Right));});
            _gadget.OnEnter.DoEveryTime(MouseEnterEvent);
            _gadget.OnLeave.DoEveryTime(MouseLeaveEvent);
            _gadget.OnFocusAccept.DoEveryTime(AcceptFlow);
        }

        //---------------------------------------------------------------------------
        protected virtual void AcceptFlow()
        {
            // When the gadget does not accept flow, focus accept produces no click.
            if (!AcceptsFlow) return;
        
            // For non-toggle buttons NewPressed is left as is, so ButtonClicked assigns Pressed
            // from whatever it currently holds.
            if ((Flags & eButtonFlags.ToggleButton) == eButtonFlags.ToggleButton)
            {
                NewPressed = !Pressed;
            }

            ButtonClicked();
        }

        //---------------------------------------------------------------------------
        // Needs doing, since the frame child looks like it gets deleted (the style
        // is used multiple times, so thats presumably a bad idea)
        public override void Destroy()
        {
            if (m_upIconRef is not null)
                m_upIconRef.Dispose();
            if (m_downIconRef is not null)
                m_downIconRef.Dispose();
            if (m_overIconRef is not null)
                m_overIconRef.Dispose();

            OnButtonStateChange.ClearListeners();
            OnButtonDown.ClearListeners();
            OnButtonUp.ClearListeners();
            OnButtonClick.ClearListeners();

            ButtonDown.Destroy();
            ButtonOver.Destroy();
            ButtonOverDown.Destroy();

            // A process registration can only exist when an AutoRepeater was set at press time.
            if (AutoRepeater != null)
            {
                m_eventRegistration_AutoRepeatProcess?.Remove();
            }

            base.Destroy();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Loads the gadget from a GUI Layout XML node.
        /// </summary>
        /// <param name="_node">GUI Layout Node.</param>
        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        /// <inheritdoc cref="IGadget.AddLayout"/>
        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout(this, _node, _instance, true);
        }

        //--------------------------------------------------------------------------------------------------
        // X/Y position already done by collection, colour by collection, so don't do it here.
        /// <summary>
        /// Saves the gadget out to XML.
        /// </summary>
        /// <param name="_parentNode">XmlElement node to append this gadget to</param>
        /// <param name="_parentDocument">The document we are saving to</param>
        /// <returns>The XmlElement node for this gadget</returns>
        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            // The button attributes are written onto the node before child contents are saved into
            // it.
            XmlElement node = SaveButtonAttributes(_parentNode, _parentDocument);
            LayoutManager.SaveContents(this, node, _parentDocument, this.SaveIgnoreList());
            return node;
        }

        //--------------------------------------------------------------------------------------------------
        // native button needs to save this
        // X/Y position already done by collection, colour by collection, so don't do it here.
        /// <summary>
        /// Saves the base button attributes - extracted so it can be reused for other save methods
        /// </summary>
        /// <param name="_parentNode">XmlElement node to append this gadget to</param>
        /// <param name="_parentDocument">The document we are saving to</param>
        /// <returns>The XmlElement node for this gadget</returns>
        protected XmlElement SaveButtonAttributes(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            node.SetAttribute("button_down_style", this.ButtonDown_StyleName);
            node.SetAttribute("button_over_style", this.ButtonOver_StyleName);
            node.SetAttribute("button_over_down_style", this.ButtonOverDown_StyleName);
            node.SetAttribute("click_command", this.ClickCommand);
            node.SetAttribute("command_arg", this.ClickCommandArg);
            // bool.ToString writes "True" or "False".
            node.SetAttribute("throw_click_command_to_owner", this.ThrowCommandToOwner.ToString());

            SaveIconAndName(node);

            return node;
        }

        /// <inheritdoc cref="IInputGadget.IsLengthyInputOperation"/>
        public bool IsLengthyInputOperation { get { return false; } }

        /// <inheritdoc cref="IInputGadget.ValueToString"/>
        public virtual string ValueToString()
        {
            // This writes "True" or "False". ValueFromString lower-cases its input, so the value
            // round-trips.
            return Pressed.ToString();
        }

        /// <inheritdoc cref="IInputGadget.ValueFromString"/>
        public virtual void ValueFromString(string _value)
        {
            // Only "1" or a case-insensitive "true" gives pressed; any other string gives
            // unpressed.
            Pressed = _value == "1" || _value.ToLower() == "true";
            RequireRender = true;
        }

        /// <inheritdoc cref="IInterfaceEvents.OnValueChanged"/>
        public ref WeakEventStruct<InputValueChanged> OnValueChanged { get { return ref m_backing_OnValueChanged; } }

        //---------------------------------------------------------------------------
        protected void ButtonClicked(bool _bRightClicked = false)
        {
            bool prevPressed = Pressed;
            // Pressed is committed before any event is thrown, so listeners read the new state.
            // For a non-toggle button NewPressed is true while it is being clicked, so Pressed
            // becomes true here and ReleaseButtonFlags clears it afterwards.
            Pressed = NewPressed;

            if ((Flags & eButtonFlags.ToggleButton) != 0)
            {
                // State-change and value-changed events fire only when the pressed state actually
                // flips. Down and up events fire on every toggle click.
                if (prevPressed != NewPressed)
                {
                    if (OnButtonStateChange.HasListeners)
                    {
                        OnButtonStateChange.Throw(NewPressed);
                    }

                    // also broadcast the value chanaged event for completion
                    if (OnValueChanged.HasListeners)
                    {
                        OnValueChanged.Throw(ValueToString());
                    }
                }

                if (NewPressed)
                {
                    if (OnButtonDown.HasListeners)
                    {
                        OnButtonDown.Throw();
                    }
                }
                else
                {
                    if (OnButtonUp.HasListeners)
                    {
                        OnButtonUp.Throw();
                    }
                }
            }
                
            // When an AutoRepeater is set, click events come from PressButton's immediate throw
            // and from AutoRepeatProcess, so they are not thrown again here on release.
            if( AutoRepeater == null )
            {
                if (_bRightClicked)
                {
                    if( OnButtonRightClick.HasListeners)
                    {
                        OnButtonRightClick.Throw();
                    }
                }
                else
                {
                    if( OnButtonClick.HasListeners)
                    {
                        OnButtonClick.Throw();
                    }
                }
            }

            // throw the command (string-based) if found
            if (!string.IsNullOrEmpty(ClickCommand))
            {
                object ownership = null;
                if (this.ThrowCommandToOwner)
                {
                    GUIBase workingParent = this;
                    // This walks up FocusParent to the first gadget that has an Owner. If none is
                    // found, ownership stays null and the command is executed with a null owner.
                    while (workingParent != null && workingParent.Owner == null)
                    {
                        workingParent = workingParent.FocusParent;
                    }
                    if (workingParent != null)
                        ownership = workingParent.Owner;
                }

                // handle command with arg/without
                if (!string.IsNullOrEmpty(ClickCommandArg))
                {
                    Command.execute_object(ClickCommand, ownership, ClickCommandArg);
                }
                else
                {
                    Command.execute_object(ClickCommand, ownership);
                }
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Actually invoke the button press itself. Throws click events, sets any required
        /// - public access for child gadgets to do this programatically
        /// </summary>
        public void ClickButton(bool _bRightClicked = false)
        {
            PressButtonFlags();

            // if this is an autorepeater, temporarily remove it for this click, as we don't want
            // 2 events (since pressing web buttons also sends mouse events!)
            AutoRepeater ar = AutoRepeater;
            // ButtonClicked throws OnButtonClick only while AutoRepeater is null, so it is cleared
            // for this call to get exactly one click event, then put back.
            AutoRepeater = null;
            ButtonClicked(_bRightClicked);

            // reapply
            AutoRepeater = ar;

            ReleaseButtonFlags();
        }

        //---------------------------------------------------------------------------
        protected void MouseEnterEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            MouseOverCount++;

            // note we use mouse enter/leave events instead of the int param in update calls, since we only want to process when we really need to
            // plus, that way if we move from one button to another, it stays within the same update - bit of a hack, but minimises a lot of potential logic
        }

        //---------------------------------------------------------------------------
        protected void MouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            MouseOverCount--;
        }

        //---------------------------------------------------------------------------
        protected void PressButtonFlags()
        {
            // A toggle only stages the flipped state in NewPressed, which is committed later by
            // ButtonClicked. A non-toggle button shows as pressed at once.
            if( (Flags & eButtonFlags.ToggleButton) != 0)
            {
                NewPressed = !this.Pressed;
            }
            else
            {
                Pressed = true;
                NewPressed = true;
            }
        }

        //---------------------------------------------------------------------------
        // tied into process call if needed for autorepeat & stored for unhooking
        private SystemWeakEventRegistration<ProcessEvent> m_eventRegistration_AutoRepeatProcess;

        /// <summary>
        /// Called (every update) while the button is held down - if we are an autorepeater, this time is checked
        /// to see if we can throw a button press event
        /// </summary>
        /// <param name="_delta">since the last call</param>
        private void AutoRepeatProcess(TimeSpan _delta)
        {
            // just in case we react to some web api call or similar which triggers this... check we're still autorepeater..
            if (AutoRepeater != null)
            {
                int numPresses = AutoRepeater.Update(_delta);
                // Update may report several presses for one delta, but only one click is thrown
                // per process call. For example, a return of 3 still yields a single
                // OnButtonClick.
                if (numPresses > 0)
                {
                    OnButtonClick.Throw();
                }
            }
        }

        //---------------------------------------------------------------------------
        protected virtual void PressButton(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The left button always presses. The right button presses only when AllowRightClick
            // is set.
            if (_buttons.HasFlag(eMouseButtons.Left) || (AllowRightClick && _buttons.HasFlag(eMouseButtons.Right)))
            {
                // if it's an autorepeater & we aren't yet pressed - start us doing the checking in our process call
                if (!MouseDownFlag)
                {
                    if (AutoRepeater != null)
                    {
                        AutoRepeater.Reset();
                        // regsiter to inspect pressing..
                        m_eventRegistration_AutoRepeatProcess = WindowManager.OnProcess.DoEveryTime(AutoRepeatProcess);

                        // however, we should throw a button press right away, since behaviour wise it's the first
                        OnButtonClick.Throw();
                    }
                }

                // This is set before PressButtonFlags so Held and render already see the hold.
                MouseDownFlag = true;

                // now apply the button press flags from the above
                PressButtonFlags();
            }
        }

        //---------------------------------------------------------------------------
        protected void ReleaseButtonFlags()
        {
            // Toggle buttons keep their pressed state on release; only non-toggle buttons reset
            // here.
            if( (Flags & eButtonFlags.ToggleButton) == 0)
            {
                NewPressed = false;
                Pressed = false;
            }
        }

        //---------------------------------------------------------------------------
        protected virtual void ReleaseButton(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // also handle system mouse buttons
            bool rightClick = AllowRightClick
                && !_buttons.HasFlag(eMouseButtons.Right)
                && SysFlags.HasFlag(eSystemFlags.Mouse_Right);

            bool leftClick = !_buttons.HasFlag(eMouseButtons.Left)
                && SysFlags.HasFlag(eSystemFlags.Mouse_Left);

            if (leftClick || rightClick)
            {
                // Held needs the pointer still over the button. Releasing elsewhere only resets
                // the flags and fires no click.
                if (Held)
                {
                    // This is reported as a right click only when the left button was not released
                    // in the same event.
                    ButtonClicked(rightClick && !leftClick);
                }
                // ReleaseButtonFlags runs after ButtonClicked, so a non-toggle button is seen as
                // pressed for the duration of its click events.
                ReleaseButtonFlags();
                MouseDownFlag = false;

                // also cancel autorepeat process
                if (AutoRepeater != null)
                {
                    // This stops the repeat process for this hold; the next press registers a new
                    // one.
                    m_eventRegistration_AutoRepeatProcess?.Remove();
                }
            }
        }

        //---------------------------------------------------------------------------
        protected virtual void Button_RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            // The base frame and content colour are the defaults that the state branches below
            // override.
            GUIFrame frame = Frame;
            Colour col = ContentColour;

            // mouse is over if it's here or any child gadgets
            bool mouseover = MouseOverCount > 0 || DrawHighlighted;

            // --- Set Elements Of Button According To Its State And Global Mouse Status ---
            if (MouseDownFlag)
            {
                // While the mouse is held, the shown state follows NewPressed only while the
                // pointer is over the button. Dragging off shows the committed Pressed instead.
                // For example, an unpressed toggle that is pressed has NewPressed true and Pressed
                // false: it draws down while over and up once dragged off.
                if (!(mouseover ? NewPressed : Pressed))
                {
                    // The over frame is used only when it is valid; otherwise the base frame is
                    // used.
                    frame = (mouseover && ButtonOver.Frame.Valid) ? ButtonOver.Frame : Frame;
                    col = (mouseover ? Colour_Over_Up_Focus : Colour_Up_Focus);
                }
                else
                {
                    // The over-down frame falls back to the down frame when it is not valid.
                    frame = (mouseover && ButtonOverDown.Frame.Valid) ? ButtonOverDown.Frame : ButtonDown.Frame;
                    col = (mouseover ? Colour_Over_Down_Focus : Colour_Down_Focus);
                }
            }
            else 
            {
                if (!Pressed)
                {
                    frame = (mouseover && ButtonOver.Frame.Valid) ? ButtonOver.Frame : Frame;
                    // A focused button that is not held uses the focus tints.
                    if (HasFocus)
                        col = (mouseover ? Colour_Over_Up_Focus : Colour_Up_Focus);
                    else
                        col = (mouseover ? Colour_Over_Up : Colour_Up);
                }
                else
                {
                    frame = (mouseover && ButtonOverDown.Frame.Valid) ? ButtonOverDown.Frame : ButtonDown.Frame;
                    if (HasFocus)
                        col = (mouseover ? Colour_Over_Down_Focus : Colour_Down_Focus);
                    else
                        col = (mouseover ? Colour_Over_Down : Colour_Down);
                }
            }
            // --------------------

            // draw the frame
            if (frame.Valid)
            {
                frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, col, DPIPixelToScreenConversion);
            }
            else
            {
                // note otherwise we render basic quad background
                // - note we should really create a styleless quad here, so it doesn't clash
                // with window backgrounds, textboxes etc
                if (col.alphaf != 0)
                {
                    // note we need to re-apply the new x/y for calculation caching reasons..
                    Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, col);
                }
            }


            // which style in use for the button determines whether we change any label colours
            if (!Deactivated && eso != null)
            {
                // The label colour is chosen by the identity of the frame chosen above. The
                // over-down frame and the base frame both fall to the up label colour. A null
                // colour leaves the label unchanged.
                if (ReferenceEquals(frame, ButtonDown.Frame))
                {
                    if (LabelColour_Down != null)
                        eso.ContentColour = LabelColour_Down;
                }
                else if (ReferenceEquals(frame, ButtonOver.Frame) && LabelColour_Over != null)
                {
                    eso.ContentColour = LabelColour_Over;
                }
                else
                {
                    if (LabelColour_Up != null)
                        eso.ContentColour = LabelColour_Up;
                }
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Whether the inspector should hook the value changed event.
        /// </summary>
        public virtual bool HookOnValueChanged { get; }

        /// <summary>
        /// The current inspector coalesce state of this button.
        /// </summary>
        public eInspectorCoalesceState CurrentState { get; protected set; }

        /// <summary>
        /// Changes the inspector state, applying the matching style.
        /// </summary>
        /// <param name="_state">the new state</param>
        public virtual void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            CurrentState = _state;
            RequireRender = true;
            // The reset style is applied first, so any state not listed in the switch ends on it.
            StyleName = "button_inspector_reset";
            switch (_state)
            {
                case eInspectorCoalesceState.Error:
                    StyleName = "button_inspector_error";
                    break;
                case eInspectorCoalesceState.Differing:
                    StyleName = "button_inspector_differing";
                    break;
                case eInspectorCoalesceState.Disallowed:
                    StyleName = "button_inspector_disallowed";
                    break;
            }
        }
    }


    //---------------------------------------------------------------------------
    /// <summary>
    /// A button that toggles between pressed/unpressed state
    /// </summary>
    public class ToggleButton
        : Button
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ToggleButton()
            : base(eButtonFlags.ToggleButton, "toggle_button")
        {
        }

        public override void Load( XmlElement _node )
        {
            base.Load( _node );

            if (_node.HasAttribute("pressed"))
            {
                bool res = false;
                // A value that fails to parse leaves res false, so the button loads unpressed.
                bool.TryParse(_node.GetAttribute("pressed"), out res);
                this.Pressed = res;
            }
        }

        /// <inheritdoc cref="Button.Save"/>
        public override XmlElement Save( XmlElement _parentNode, XmlDocument _parentDocument)
        {
            XmlElement node = base.Save(_parentNode, _parentDocument);
            // This writes "True" or "False", which bool.TryParse in Load reads back.
            node.SetAttribute("pressed", this.Pressed.ToString());

            return node;
        }
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// A button that has a default behaviour for being a close button
    /// - by default no click command, so throws an onclick event instead.
    /// </summary>
    public class CloseButton
        : Button
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public CloseButton()
            : base(eButtonFlags.None, "close_button")
        {
            // base.StyleName is "button_up" from Initialise at this point, giving
            // "close_button_up".
            this.StyleName = "close_" + base.StyleName;
        }
    }

    //---------------------------------------------------------------------------
    /// <summary>
    /// A button that identifies in CSS by default as a 'browse_button', exists as a
    /// type extension only so CSS overriing the default button doesn't break (some/)
    /// other usage
    /// </summary>
    public class BrowseButton
        : Button
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public BrowseButton()
            : base(eButtonFlags.None, "browse_button")
        {
            // needed since otherwise the default type assumes the button's style name immediately,
            // wiping out the size info from CSS
            this.StyleName = "browse_button";

            // also force the BlackArea panel to use a specific style (since otherwise they also will )
            m_subpanel.HandleMouseEvents = false;
            // Mouse events are turned off on the sub panel, so presses reach the button itself.
            m_subpanel.StyleName = "browse_button_sub_panel";
            // The sub panel renders with the button's own state logic, using the button's fields,
            // so it follows the button's pressed and hover state.
            m_subpanel.OnRender.DoEveryTime(base.Button_RenderEvent);
            this.AddGadget(m_subpanel, -1);
        }

        /// <summary>
        /// the black area panel contained when there should it not be
        /// </summary>
        protected GUIBase m_subpanel = new GUIBase("browse_button_sub_panel");


        /// <inheritdoc cref="Button.CreateImageGadget"/>
        protected override void CreateImageGadget()
        {
            base.CreateImageGadget();

            // parent icon gadget to sub-panel, so it stays within the black area (as the actual browse icon
            // is rendered in white instead)
            if (m_image != null)
            {
                // The icon is reparented under the sub panel each time the image gadget is
                // created.
                m_subpanel.AddGadget(m_image, -1);
            }
        }

        /// <inheritdoc cref="GUIBase.SaveIgnoreList"/>
        protected override List<GUIBase> SaveIgnoreList()
        {
            List<GUIBase> ignores = base.SaveIgnoreList();
            if (m_subpanel != null)
            {
                // The sub panel is built by the constructor, so it is kept out of saved contents
                // to avoid writing it as a layout child.
                ignores.Add(m_subpanel);
            }
            return ignores;
        }
    }
}
