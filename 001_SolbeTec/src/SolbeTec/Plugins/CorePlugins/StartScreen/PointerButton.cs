/*
 * Button that shows the "Pointer" cursor while the mouse hovers over it. Entering asks the window
 * manager to add the cursor and keeps the returned id. Leaving or destroying removes it and resets
 * the id to -1. The window manager is looked up through the module's IDE each time and may be
 * null, in which case nothing happens.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
    public class PointerButton : Button
    {
        private static IWindowInterface WindowManager => StartScreenModule.Ide?.WindowManager;

        /// <summary>
        /// -1 means no cursor is held; the guards below stop a second add or a remove without an
        /// add.
        /// </summary>
        private int m_cursorId = -1;

        public PointerButton() : base()
        {
            OnEnter += OnEnter_Cursor;
            OnLeave += OnLeave_Cursor;
        }

        void OnLeave_Cursor(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId != -1)
            {
                WindowManager?.RemoveCursor(m_cursorId);
                m_cursorId = -1;
            }
        }

        void OnEnter_Cursor(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId == -1)
            {
                // When no window manager is available the id stays -1, so a later enter can try
                // again.
                m_cursorId = WindowManager?.AddCursor("Pointer") ?? m_cursorId;
            }
        }

        /// <summary>
        /// Clears a cursor still held when the button is destroyed while hovered.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            if (m_cursorId != -1)
            {
                WindowManager?.RemoveCursor(m_cursorId);
                m_cursorId = -1;
            }
        }
    }
}
