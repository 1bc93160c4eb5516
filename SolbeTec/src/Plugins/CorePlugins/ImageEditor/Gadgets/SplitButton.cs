/*
 * Toggle button split diagonally into left and right halves, each with its own pressed state and
 * frame. Mouse presses and flow accept keys update m_pressed and m_held, then raise OnSplitPressed
 * with the chosen half. Rendering reads those arrays and the hovered half to pick a frame for each
 * half. Pressing one half clears the other unless the middle button is also held.
 */
using System;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{
    public class SplitButton : GUI.Gadgets.Button
    {
        /// <summary>
        /// Handlers get the selected half; Both comes only from a mouse press with the middle
        /// button held once both halves are pressed.
        /// </summary>
        public delegate void SplitPressedEvent(eSplit _splitIndex);

        public enum eSplit
        {
            Left = 0,
            Right,
            Both
        }

        GUIStyle m_rightUpStyle, m_rightDownStyle, m_rightOverStyle;
        /// <summary>
        /// Indexed by eSplit.Left and eSplit.Right; m_held stays true from a press until the left
        /// mouse button is released.
        /// </summary>
        private bool[] m_held = new bool[2];
        private bool[] m_pressed = new bool[2];
        int m_hoverSplit;
        private string[] m_toolTips;
        private string m_rightSplitToolTip;
        public string RightSplitToolTip
        {
            get
            {
                return m_rightSplitToolTip;
            }
            set
            {
                m_rightSplitToolTip = value;
            }
        }
        public WeakEvent<SplitPressedEvent> OnSplitPressed;
        public void SetPressed(int _split, bool _pressed)
        {
            if (_split == 0 || _split == 1)
                m_pressed[_split] = _pressed;
        }
        public void ClearPressed()
        {
            m_pressed[1] = m_pressed[0] = false;
        }
        public SplitButton()
            : base(GUI.Gadgets.eButtonFlags.ToggleButton, "split_button")
        {
            // The right half uses its own styles, which this class creates and destroys; the left
            // half uses the base button's styles.
            m_rightUpStyle = CreateStyle("split_button_up_right");
            m_rightDownStyle = CreateStyle("split_button_down_right");
            m_rightOverStyle = CreateStyle("split_button_over_right");
            StyleName = "split_button_up_left";
            ButtonDown.StyleName = "split_button_down_left";
            ButtonOver.StyleName = "split_button_over_left";
            OnMouseMove += new GUI.MouseCallback(SplitButton_MouseMove);
            // Replacing the base flow-input handler makes accept keys switch halves instead of
            // toggling the whole button.
            OnKeyDown -= new GUI.KeyDownCallback(KeyDown_AcceptFlowInput);
            OnKeyDown += new GUI.KeyDownCallback(SplitButton_KeyDown);
        }
        public override void Destroy()
        {
            m_rightUpStyle.Destroy();
            m_rightDownStyle.Destroy();
            m_rightOverStyle.Destroy();
            base.Destroy();
        }
        GUIStyle CreateStyle(string _styleName)
        {
            return new SolbeTec.GUI.Styles.GUIStyle
            {
                StyleName = _styleName
            };
        }
        bool SplitButton_KeyDown(OpenTK.Input.Key _key, uint _char, OpenTK.Input.KeyModifiers _modifiers, bool _repeat)
        {
            if (GUI.WindowManager.FlowAcceptKey.Contains(_key))
            {
                if (!FlowFocusAccept || IDE.WindowManager.ActiveByFlow)
                {
                    // If the left half is pressed the right one is chosen, otherwise the left; XOR
                    // with 1 then clears the other half. For example, with left pressed the result
                    // is right pressed and left cleared.
                    eSplit split = (eSplit)(m_pressed[0] ? 1 : 0);
                    m_pressed[(int)split] = true;
                    m_pressed[(int)split ^ (int)eSplit.Right] = false;
                    if (OnSplitPressed != null)
                        OnSplitPressed.Throw(new object[] { split });
                    return true;
                }
            }
            return false;
        }
        void SplitButton_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (MouseOverCount > 0)
            {
                int num = (int)GetSplitAt(_mousex, _mousey);
                // Built once, on the first hover, from the caption at that moment and
                // RightSplitToolTip, so RightSplitToolTip set after that is not read here.
                if (m_toolTips == null)
                    m_toolTips = new string[] { ToolTipCaption, RightSplitToolTip };
                if (num != m_hoverSplit)
                {
                    ToolTipCaption = m_toolTips[num];
                    m_hoverSplit = num;
                }
            }
        }
        eSplit GetSplitAt(float _x, float _y)
        {
            m_layout.ConvertRelativePositionToGadgetOrigin(_x, _y, out _x, out _y);
            rect contentRect = RelativeContentRect;
            eSplit split = eSplit.Left;
            // The line from (w, 0) to (0, h) divides the halves. With w=100 and h=40, the point
            // (60, 20) gives 0.6+0.5=1.1 > 1, so Right, and (30, 10) gives 0.55, so Left; points
            // on the line count as Left.
            if (_x / contentRect.w + _y / contentRect.h > 1f)
                split = eSplit.Right;
            return split;
        }
        protected override void Button_RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            GUIFrame leftFrame = Frame, rightFrame = m_rightUpStyle.Frame;
            Colour colour = ContentColour;
            if (MouseOverCount <= 0)
                m_hoverSplit = -1;
            // A half shows its over frame when it is hovered and not pressed, or while a click
            // holds a half that was already pressed (NewPressed false). Otherwise a pressed half
            // shows its down frame and an unpressed one its up frame.
            if ((m_hoverSplit == (int)eSplit.Left && !(m_pressed[(int)eSplit.Left])) || (m_held[0] && m_pressed[0] && !NewPressed))
                leftFrame = ButtonOver.Frame;
            else if (m_pressed[0])
                leftFrame = ButtonDown.Frame;
            if ((m_hoverSplit == (int)eSplit.Right && !(m_pressed[(int)eSplit.Right])) || (m_held[1] && m_pressed[1] && !NewPressed))
                rightFrame = m_rightOverStyle.Frame;
            else if (m_pressed[1])
                rightFrame = m_rightDownStyle.Frame;
            leftFrame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, colour, null, null);
            rightFrame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, colour, null, null);
        }
        protected override void PressButton(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Left))
            {
                int num = (int)GetSplitAt(_mousex, _mousey);
                // NewPressed is true only when this click selects a half that was not already
                // pressed.
                NewPressed = !(m_pressed[num]);
                m_held[num] = true;
                m_pressed[num] = true;
                // With the middle button also down, the other half keeps its state, so both halves
                // can end up pressed.
                if (_buttons.HasFlag(eMouseButtons.Middle))
                {
                    if (m_pressed[0] && m_pressed[1])
                        num = (int)eSplit.Both;
                }
                else
                    m_pressed[num ^ (int)eSplit.Right] = false;
                if (OnSplitPressed != null)
                    OnSplitPressed.Throw(new object[] { (eSplit)(num) });
            }
        }
        protected override void ReleaseButton(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Held flags clear once the left button is no longer reported while SysFlags still has
            // Mouse_Left set.
            if (!(_buttons.HasFlag(eMouseButtons.Left)) && SysFlags.HasFlag(GUI.eSystemFlags.Mouse_Left))
            {
                m_held[1] = m_held[0] = false;
                NewPressed = false;
            }
        }
    }
}
