/*
 * Toggle button that switches to the "Pointer" cursor while hovered. On enter it adds that cursor
 * through the window manager and stores the returned id. On leave or on Destroy it removes the
 * cursor and sets the id back to -1. Each window manager access is null-conditional, so without an
 * IDE the hover handlers do nothing.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
    public class PointerToggleButton : ToggleButton
    {
        private static IWindowInterface WindowManager => StartScreenModule.Ide?.WindowManager;

        /// <summary>
        /// -1 marks that no cursor is currently added; it keeps add and remove paired.
        /// </summary>
        private int m_cursorId = -1;

        public PointerToggleButton() : base()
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
                // With a null window manager the id is kept at -1, so the next enter retries.
                m_cursorId = WindowManager?.AddCursor("Pointer") ?? m_cursorId;
            }
        }

        /// <summary>
        /// Releases the cursor when the toggle is destroyed while the mouse is still over it.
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
