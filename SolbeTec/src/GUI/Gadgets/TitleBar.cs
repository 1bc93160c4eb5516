/*
 * Shows a window's title in a child Label and moves another gadget, normally the window, while the
 * left button is dragged over the bar. The mouse handlers registered in the constructor share one
 * piece of state, m_dragFrom: a left press sets it, each move shifts DragGadget by the distance
 * since the last recorded point and records the new point, and a release or a move without the
 * left button clears it. Title changes from code, from localisation or from in-place editing all
 * end in OnTitleChanged. Layout loading and saving are handed to LayoutManager.
 */
using System;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// The bar along the top of a window: it shows the title and, while the left button is held
    /// on it, drags its DragGadget (the window) with the mouse.
    /// </summary>
    public class TitleBar : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// Thrown from three places: the Title setter, the LocaliseTitle setter (with the caption
        /// that results) and the end of an in-place edit (with the new text).
        /// </summary>
        public WeakEventStruct<InputValueChanged> OnTitleChanged = new WeakEventStruct<InputValueChanged>();

        /// <summary>
        /// Mouse position from WindowManager at the last drag step, or null when no drag is
        /// running; every step reads the same source, so dx and dy are measured in one frame.
        /// </summary>
        private point m_dragFrom;

        public Label TitleLabel { get; private set; }
        public GUIBase DragGadget { get; set; }
        public bool AllowEditTitle { get; set; }
        /// <summary>
        /// The directions the bar drags its gadget in.
        /// </summary>
        public eDragFlags DragFlags { get; set; } = eDragFlags.eDrag_Horizontal | eDragFlags.eDrag_Vertical;

        /// <summary>
        /// Second name for TitleLabel, so code that uses m_label and code that uses TitleLabel
        /// reach the same Label.
        /// </summary>
        protected Label m_label => TitleLabel;

        //---------------------------------------------------------------------------
        public TitleBar()
            : this("title_bar", "title_bar", null)
        {
        }

        //---------------------------------------------------------------------------
        public TitleBar(string _type, string _styleName, string _title)
            : base(_type)
        {
            // A null or empty style name keeps the style the base gives for _type.
            if (!string.IsNullOrEmpty(_styleName))
                StyleName = _styleName;
            HandleMouseEvents = true;

            TitleLabel = new Label(_title ?? string.Empty);
            // The label fills the bar but takes no mouse input, so presses over the title text are
            // left to the bar's handlers.
            TitleLabel.HandleMouseEvents = false;
            TitleLabel.AutoEllipsis = true;
            // All four edges at zero pin the label to the bar's whole area, and AutoEllipsis
            // shortens a title that is too long to fit.
            TitleLabel.Left = GUIMeasurement.ZeroNativePixels;
            TitleLabel.Right = GUIMeasurement.ZeroNativePixels;
            TitleLabel.Top = GUIMeasurement.ZeroNativePixels;
            TitleLabel.Bottom = GUIMeasurement.ZeroNativePixels;
            TitleLabel.VAlignment = Graphics.eFontAlign.Middle;
            AddGadget(TitleLabel);

            OnMouseDown.DoEveryTime(TitleBar_MouseDown);
            OnMouseMove.DoEveryTime(TitleBar_MouseMove);
            // Releasing any button ends the drag.
            OnMouseUp.DoEveryTime((_x, _y, _b) => m_dragFrom = null);
            // Double-clicking starts an in-place edit only when AllowEditTitle is set; the result
            // comes back through OnEditComplete below.
            OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _b) =>
            {
                if (AllowEditTitle)
                    TitleLabel.EditLabelInPlace(true);
            });
            TitleLabel.OnEditComplete.DoEveryTime((_new, _old) => OnTitleChanged.Throw(_new));
        }

        //---------------------------------------------------------------------------
        public string Title
        {
            get { return TitleLabel.Caption; }
            set { TitleLabel.Caption = value; OnTitleChanged.Throw(value); }
        }

        public string LocaliseTitle
        {
            get { return TitleLabel.LocalisationCaption; }
            set { TitleLabel.LocalisationCaption = value; OnTitleChanged.Throw(TitleLabel.Caption); }
        }

        public string[] LocalisationArguments
        {
            get { return TitleLabel.LocalisationArguments; }
            set { TitleLabel.LocalisationArguments = value; }
        }

        public bool ArgsNeedLocalisation
        {
            get { return TitleLabel.ArgsNeedLocalisation; }
            set { TitleLabel.ArgsNeedLocalisation = value; }
        }

        public string LabelBindPropertyName
        {
            get { return TitleLabel.BindPropertyName; }
            set { TitleLabel.BindPropertyName = value; }
        }

        //---------------------------------------------------------------------------
        public bool IsTopLevelWindow()
        {
            // True when the parent window has no parent, and also when there is no parent window
            // at all, because the null-conditional yields null.
            return GetParentWindow()?.parent == null;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The title bar's menu: closing the window.
        /// </summary>
        public void CreateContextMenu(Window _window)
        {
            // Builds the menu only once: if a menu is already attached, or no window is given,
            // nothing happens.
            if (ContextMenu != null || _window == null)
                return;
            var menu = new ContextMenu();
            // The single entry closes the window with the Cancel reason.
            menu.AddLocalisedEntry("Window_Close", () => _window.Close(eWindowCloseReason.Cancel));
            menu.AttachToGadget(this, true);
        }

        //---------------------------------------------------------------------------
        private void TitleBar_MouseDown(float _mx, float _my, eMouseButtons _buttons)
        {
            // A drag starts only with the left button and a gadget to move; the handler's own
            // _mx/_my are not used.
            if (DragGadget == null || !_buttons.HasFlag(eMouseButtons.Left))
                return;
            m_dragFrom = new point(WindowManager.MouseX, WindowManager.MouseY);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Moves the drag gadget by how far the mouse went since the last move.
        /// </summary>
        private void TitleBar_MouseMove(float _mx, float _my, eMouseButtons _buttons)
        {
            // A move without a running drag, or after DragGadget was set to null, is ignored.
            if (m_dragFrom == null || DragGadget == null)
                return;
            // A move that arrives with the left button already up ends the drag here, even if the
            // release event was never seen.
            if (!_buttons.HasFlag(eMouseButtons.Left))
            {
                m_dragFrom = null;
                return;
            }
            // Example: the drag started at (100, 50) and the mouse is now at (110, 47), so dx is
            // 10 and dy is -3; a gadget at (200, 80) in its parent moves to (210, 77).
            float dx = WindowManager.MouseX - m_dragFrom.x;
            float dy = WindowManager.MouseY - m_dragFrom.y;
            // A move with no change leaves the gadget's layout untouched.
            if (dx == 0 && dy == 0)
                return;
            // RelativeContentRect is the gadget's place inside its parent, which is the frame that
            // Left and Top are set in.
            var r = DragGadget.RelativeContentRect;
            // With only eDrag_Horizontal set, the Top line is skipped and the gadget keeps its
            // height on screen.
            if (DragFlags.HasFlag(eDragFlags.eDrag_Horizontal))
                DragGadget.Left = GUIMeasurement.NativePixels(r.x + dx);
            if (DragFlags.HasFlag(eDragFlags.eDrag_Vertical))
                DragGadget.Top = GUIMeasurement.NativePixels(r.y + dy);
            // Moving the start point to the current mouse makes the next step measure only the new
            // movement, so the moves add up to the full drag without being counted twice.
            m_dragFrom = new point(WindowManager.MouseX, WindowManager.MouseY);
        }

        #region IGadget
        public virtual void Load(XmlElement _node)
        {
            // Loading, extra layouts and saving all go through LayoutManager's basic routines,
            // with no fields of the bar's own.
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion
    }
}
