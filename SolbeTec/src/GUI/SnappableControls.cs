/*
 * Builds a small control that shows a snappable widget's current orientation and lets the user
 * change it, either by clicking to cycle through orientations or through a dropdown popup of
 * toggle buttons with a reset. SnappableControls keeps its own orientation in step with the widget
 * in both directions. The popup reports a chosen orientation through OnOrientationChanged, which
 * the control's Orientation setter writes back to the widget. When the widget itself changes, the
 * control adopts the new value without writing it back.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI;

/// <summary>
/// Small popup for modifying a SnappableControlsSelection widget
/// </summary>
public class SnappableControlsPopup : PopupWindow
{
    /// <summary>
    /// Raised by SetOrientation with the new value; SnappableControls subscribes to it after
    /// creating the popup.
    /// </summary>
    public WeakEventStruct<SnappableOrientationChanged> OnOrientationChanged = new WeakEventStruct<SnappableOrientationChanged>();
        
    private eSnappableWidgetOrientation m_orientation;
    private eSnappableWidgetOrientation m_defaultOrientation;

    
    // buttons
    private ToggleButton m_btnTop;
    private ToggleButton m_btnBottom;
    private ToggleButton m_btnLeft;
    private ToggleButton m_btnRight;
    private ToggleButton m_btnPopout;
    private Button m_btnReset;
    /// <summary>
    /// Maps each orientation to its toggle button so SetOrientation can press one and release the
    /// rest; filled only for buttons found in the layout.
    /// </summary>
    private Dictionary<eSnappableWidgetOrientation, ToggleButton> m_orientationButtons = new Dictionary<eSnappableWidgetOrientation, ToggleButton>();

    private readonly bool allowFloatingOrientation;

    public SnappableControlsPopup(eSnappableWidgetOrientation _orientation, eSnappableWidgetOrientation _defaultOrientation, bool allowFloatingOrientation)
    {
        m_orientation = _orientation;
        m_defaultOrientation = _defaultOrientation;
        this.allowFloatingOrientation = allowFloatingOrientation;
        
        Init();
    }

    private void Init()
    {
        // load layout
        var list = LayoutManager.CreateLayout("SnappableControlsDropdown");
        // With no usable layout the popup stays empty: no buttons are wired and the size is left
        // unset.
        if (list == null || list.Count == 0) return;
            
        var layout = list[0] as GUIBase;
        if (layout == null) return;
            
        AddChildGadget(layout);

        GUIMeasurement width;
        GUIMeasurement height;
        // A layout without an explicit size is updated early so its computed content rect can be
        // read and converted to pixel measurements for the popup.
        if (layout.Width is null || layout.Height is null)
        {
            // force update and read calculated size
            EarlyUpdateChildGadget(layout);
            width = new GUIMeasurement(layout.RelativeContentRect.w, eGUIMeasurementMode.Pixel);
            height = new GUIMeasurement(layout.RelativeContentRect.h, eGUIMeasurementMode.Pixel);
        }
        else
        {
            width = layout.Width;
            height = layout.Height;
        }
            
        // match size
        Width  = width;
        Height = height;
        
        // buttons
        m_btnTop = InitOrientationButton("snappable_state_top", eSnappableWidgetOrientation.Top);
        m_btnBottom = InitOrientationButton("snappable_state_bottom", eSnappableWidgetOrientation.Bottom);
        m_btnLeft = InitOrientationButton("snappable_state_left", eSnappableWidgetOrientation.Left);
        m_btnRight = InitOrientationButton("snappable_state_right", eSnappableWidgetOrientation.Right);
        
        // When floating is not allowed, the popout button is removed from the layout instead of
        // being registered.
        if (allowFloatingOrientation)
            m_btnPopout = InitOrientationButton("snappable_state_popout", eSnappableWidgetOrientation.Floating);
        else
            this.FindGadget<ToggleButton>("snappable_state_popout").Destroy();

        // reset
        m_btnReset = this.FindGadget<Button>("snappable_reset");
        if (m_btnReset != null)
        {
            m_btnReset.OnButtonClick.DoEveryTime(OnResetClicked);
        }
    }

    private ToggleButton InitOrientationButton(string _layoutId, eSnappableWidgetOrientation _orientation)
    {
        ToggleButton btn = this.FindGadget<ToggleButton>(_layoutId);
        if (btn == null) return null;
            
        // Dictionary.Add throws on a duplicate key, so each orientation must be registered only
        // once.
        m_orientationButtons.Add(_orientation, btn);

        // apply current orientation setting
        if (_orientation == m_orientation)
        {
            // radio button grouping is handled via toggle buttons
            btn.Pressed = true;
        }

        // press callback
        btn.OnButtonClick.DoEveryTime(() =>
        {
            // _always_ set state to pressed
            btn.Pressed = true;
                
            // Choosing the current orientation leaves the popup open and raises no event.
            if (m_orientation == _orientation)
                return;

            SetOrientation(_orientation);

            // close popup
            Close(eWindowCloseReason.Cancel);
        });

        return btn;
    }

    /// <summary>
    /// Acts like a radio group: every other registered button is released, the chosen one is
    /// pressed, then the new value is stored and announced to listeners.
    /// </summary>
    private void SetOrientation(eSnappableWidgetOrientation _orientation)
    {
        foreach (var kvp in m_orientationButtons)
        {
            if(kvp.Value != null && kvp.Key != _orientation)
                kvp.Value.Pressed = false;
        }

        if(m_orientationButtons.TryGetValue(_orientation, out var selectedBtn) && selectedBtn != null)
            selectedBtn.Pressed = true;
        
        m_orientation = _orientation;

        OnOrientationChanged.Throw(m_orientation);
    }

    #region Callbacks
    private void OnResetClicked()
    {
        // Reset goes through the same path as a button click, so listeners receive the default
        // orientation and the buttons update before the popup closes.
        SetOrientation(m_defaultOrientation);

        Close(eWindowCloseReason.Cancel);
    }
    #endregion
        
    #region IDisposable
    public override void Destroy()
    {
        base.Destroy();

        // Listeners are dropped so subscribers such as SnappableControls no longer receive
        // orientation changes from a destroyed popup.
        OnOrientationChanged.ClearListeners();
    }
    #endregion 
}
    
/// <summary>
/// Widget component that shows orientation state and allows resetting or changing (via dropdown) the attached snapping widget 
/// </summary>
public class SnappableControls : GUIBase
{
    public ISnappableWidget SnappableWidget { get; protected set; }

    private Button m_selectionButton;
    private Button m_dropdownButton;
    private SnappableControlsPopup m_controls;

    private eSnappableWidgetOrientation m_orientation;
    /// <summary>
    /// Setting a new value refreshes the icon and, unless the change came from the widget, pushes
    /// it to the widget. Setting the same value does nothing.
    /// </summary>
    public eSnappableWidgetOrientation Orientation
    {
        get => m_orientation;
        set
        {
            if(m_orientation == value)
                return;
            
            m_orientation = value;

            UpdateSelectionIcon();

            if(!m_ignoreOrientation)
                SnappableWidget.SnappableOrientation = m_orientation;
        }
    }

    public bool AllowFloatingOrientation { get; set; }
    /// <summary>
    /// Set only while OnWidgetOrientationChanged applies a widget-driven change, so the value is
    /// not written back to the widget.
    /// </summary>
    private bool m_ignoreOrientation = false;
    
    public SnappableControls(ISnappableWidget _widget)
    {
        SnappableWidget = _widget;
        m_orientation = SnappableWidget.SnappableOrientation;
        AllowFloatingOrientation = true;
        
        // Subscribes to the widget's orientation changes; Destroy removes this handler again.
        _widget.OnSnappableOrientationChanged.DoEveryTime(OnWidgetOrientationChanged);
        
        Init();
    }
    #region IDisposable
    public override void Destroy()
    {
        SnappableWidget.OnSnappableOrientationChanged.Remove(OnWidgetOrientationChanged);

        base.Destroy();
    }
    #endregion
    
    private void Init()
    {
        // load layout
        List<IGadget> list = LayoutManager.CreateLayout("SnappableControlsButton");
        AddChildGadget((list[0] as GUIBase));

        // hook up callbacks
        m_dropdownButton = this.FindGadget<Button>("snappable_dropdown_btn");
        m_selectionButton = this.FindGadget<Button>("snappable_selection_btn");
        if (m_dropdownButton != null)
        {
            // Bound to state changes rather than clicks, so pressing opens the popup and releasing
            // closes it.
            m_dropdownButton.OnButtonStateChange.DoEveryTime(ShowControls);
        }
        if (m_selectionButton != null)
        {
            m_selectionButton.OnButtonClick.DoEveryTime(CycleOrientation);
        }
        
        UpdateSelectionIcon();
    }

    private void ShowControls(bool _pressed)
    {
        if (m_dropdownButton == null) return;

        if (_pressed)
        {
            // activate popup window
            point pos = new point(m_dropdownButton.AbsoluteContentRect.left, m_dropdownButton.AbsoluteContentRect.bottom);
            // The popup starts from this control's current orientation and the widget's default,
            // which its reset button applies.
            m_controls = new SnappableControlsPopup(Orientation, SnappableWidget.SnappableOrientationDefault, AllowFloatingOrientation);
            m_controls.FocusParent = this;
            m_controls.DestroyOnClose = true;

            // The popup opens at the bottom-left corner of the dropdown button's content rect.
            m_controls.ActivateAt(pos, null, true, false);

            // register popup callback
            m_controls.OnDestroyed.DoEveryTime((gadget) =>
            {
                // Releases the dropdown button when the popup is destroyed, which happens on every
                // close because DestroyOnClose is set.
                m_dropdownButton.Pressed = false;
            });

            m_controls.OnOrientationChanged.DoEveryTime((_newOrientation) =>
            {
                // Goes through the Orientation setter, so the icon updates and the widget receives
                // the new orientation.
                Orientation = _newOrientation;
            });
        }
        else
        {
            m_controls?.Close(eWindowCloseReason.Cancel);
        }
    }

    private void UpdateSelectionIcon()
    {
        if(m_selectionButton == null)
            return;

        // Values outside these five cases leave the current style unchanged.
        switch(Orientation)
        {
            case eSnappableWidgetOrientation.Top:               m_selectionButton.StyleName = "snappable_selection_btn_top";    break;
            case eSnappableWidgetOrientation.Bottom:            m_selectionButton.StyleName = "snappable_selection_btn_bottom"; break;
            case eSnappableWidgetOrientation.Left:              m_selectionButton.StyleName = "snappable_selection_btn_left";   break;
            case eSnappableWidgetOrientation.Right:             m_selectionButton.StyleName = "snappable_selection_btn_right";  break;
            case eSnappableWidgetOrientation.Floating:          m_selectionButton.StyleName = "snappable_selection_btn_popout"; break;
        }
    }

    private void CycleOrientation()
    {
        // Steps to the next enum value by its integer. For example, 2 becomes 3, and 4 becomes 5,
        // which wraps to 0, or to 1 when floating is not allowed, so value 0 is skipped in that
        // case.
        int newOrientation = (int) Orientation + 1;
        if(newOrientation > 4)
        {
            newOrientation = 0;
            if (!AllowFloatingOrientation) newOrientation++;
        }
        Orientation = (eSnappableWidgetOrientation) newOrientation;
    }
    
    private void OnWidgetOrientationChanged(eSnappableWidgetOrientation _orientation)
    {
        // Events can still arrive after the control is destroyed, so they are ignored here.
        if (Destroyed) return;
        
        // change is from widget, don't attempt to update back
        m_ignoreOrientation = true;
        Orientation = _orientation;
        m_ignoreOrientation = false;
    }
}
