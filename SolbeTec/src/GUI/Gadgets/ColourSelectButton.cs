/*
 * Keeps one colour, mirrored in a child swatch, and sends every change through the SelectedColour
 * setter. The dialog callbacks, ValueFromString and the public property all use that setter.
 * m_dialog is both the open dialog and the flag that stops a second one opening. It is set in
 * OpenDialog and cleared by the dialog's result callback.
 */
using System;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets
{
    public delegate void ColourDialogOpened(ColourDialog _dialog);

    //---------------------------------------------------------------------------
    /// <summary>
    /// A button showing a colour swatch; a click opens a ColourDialog on the colour (in the
    /// button's window, in DialogParentGadget, or as a window of its own when
    /// SpawnDialogInParent is off). The colour follows the dialog while it is open, returns to
    /// the old one on cancel, and every change throws OnValueChanged with the colour as text
    /// ("#RRGGBB", or "#AARRGGBB" when not opaque, as Colour.ValueFromString reads it).
    /// </summary>
    public class ColourSelectButton : Button
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// This is thrown with the new dialog right after its callbacks are wired, so listeners can
        /// adjust the dialog before it is used.
        /// </summary>
        public WeakEventStruct<ColourDialogOpened> OnColourDialogOpened = new WeakEventStruct<ColourDialogOpened>();

        private readonly ColourSelected m_swatch;
        private Colour m_colour = Colour.White;
        private ColourDialog m_dialog;

        public bool SpawnDialogInParent { get; set; } = true;
        public GUIBase DialogParentGadget { get; set; }
        public bool AllowAlphaChannel { get; set; } = true;
        public bool UseAlphaGradient { get => m_swatch.AlphaGradient; set => m_swatch.AlphaGradient = value; }
        public bool IsDialogOpen => m_dialog != null;

        //---------------------------------------------------------------------------
        public ColourSelectButton()
            : base(eButtonFlags.None, "colour_select_button")
        {
            m_swatch = new ColourSelected();
            // The swatch fills the button, with zero offsets on every side, and ignores the mouse,
            // so clicks reach the button itself.
            m_swatch.HandleMouseEvents = false;
            m_swatch.Left = GUIMeasurement.ZeroNativePixels;
            m_swatch.Right = GUIMeasurement.ZeroNativePixels;
            m_swatch.Top = GUIMeasurement.ZeroNativePixels;
            m_swatch.Bottom = GUIMeasurement.ZeroNativePixels;
            m_swatch.AlphaGradient = true;
            m_swatch.SetSelectedColour(m_colour);
            AddChildGadget(m_swatch);

            OnButtonClick.DoEveryTime(OpenDialog);
        }

        //---------------------------------------------------------------------------
        public Colour SelectedColour
        {
            // The getter returns a copy, so changing the returned colour cannot bypass the setter.
            get { return new Colour(m_colour); }
            set
            {
                // The value is copied, so the caller's instance can change later without touching
                // m_colour. A null value falls back to white.
                Colour c = new Colour(value ?? Colour.White);
                if (!AllowAlphaChannel)
                    c.alpha = 255;
                // An unchanged colour throws no event, so a dialog that reports the same colour
                // twice stays silent.
                if (c == m_colour)
                    return;
                m_colour = c;
                m_swatch.SetSelectedColour(c);
                RequireRender = true;
                if (OnValueChanged.HasListeners)
                    OnValueChanged.Throw(ValueToString());
            }
        }

        //---------------------------------------------------------------------------
        public override string ValueToString()
        {
            // For example, red 255, green 128 and blue 0 give #FF8000 when opaque, and #80FF8000
            // at alpha 128.
            return m_colour.alpha == 255
                ? $"#{m_colour.red:X2}{m_colour.green:X2}{m_colour.blue:X2}"
                : $"#{m_colour.alpha:X2}{m_colour.red:X2}{m_colour.green:X2}{m_colour.blue:X2}";
        }

        //---------------------------------------------------------------------------
        public override void ValueFromString(string _value)
        {
            if (Colour.ValueFromString(_value, out uint value))
                SelectedColour = new Colour(value);
        }

        //---------------------------------------------------------------------------
        private void OpenDialog()
        {
            // Only one dialog is open at a time, and none opens while the button is deactivated.
            if (m_dialog != null || Deactivated)
                return;

            // DialogParentGadget wins. Otherwise the parent is the nearest Window ancestor when
            // SpawnDialogInParent is on, and null when it is off.
            GUIBase parent = DialogParentGadget ?? (SpawnDialogInParent ? FindParentWindow() : null);
            m_dialog = new ColourDialog(parent, m_colour, null);
            m_dialog.AllowAlphaChannel = AllowAlphaChannel;
            m_dialog.OnColourChanged.DoEveryTime(_c => SelectedColour = _c);
            m_dialog.Result.DoEveryTime((ColourDialog.DialogResult _result, Colour _col, Colour _initial) =>
            {
                // On OK the chosen colour stays; any other result puts back the colour the dialog
                // started with. Clearing m_dialog lets the next click open a new dialog.
                SelectedColour = _result == ColourDialog.DialogResult.OK ? _col : _initial;
                m_dialog = null;
            });
            if (OnColourDialogOpened.HasListeners)
                OnColourDialogOpened.Throw(m_dialog);
        }

        //---------------------------------------------------------------------------
        private GUIBase FindParentWindow()
        {
            // The search starts at the parent, so the button itself is never returned. The result
            // is null when no ancestor is a Window.
            GUIBase g = parent;
            while (g != null && !(g is Window))
                g = g.parent;
            return g;
        }

        //---------------------------------------------------------------------------
        public override void Destroy()
        {
            // An open dialog is closed as cancelled before the button is destroyed.
            m_dialog?.Close(eWindowCloseReason.Cancel);
            base.Destroy();
        }
    }
}
