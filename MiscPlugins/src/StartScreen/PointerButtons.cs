/*
 * Two button types, a plain and a toggle button, that show the "Pointer" cursor while the mouse is
 * over them. Each registers enter and leave handlers in its constructor. Entering pushes the
 * cursor onto the window manager and keeps the returned id, and leaving removes it by that id.
 * Destroy also removes it, so a button destroyed while hovered does not leave the cursor in place.
 * The window manager is read from StartScreenModule on every use and may be null, in which case no
 * cursor is pushed.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    public class PointerButton : Button
    {
        /// <summary>
        /// Looked up on each access, so a module available only after construction is still found.
        /// </summary>
        private static IWindowInterface WindowManager
        {
            get
            {
                return StartScreenModule.Ide?.WindowManager;
            }
        }

        /// <summary>
        /// -1 means no cursor is pushed; any other value is the id to hand back to RemoveCursor.
        /// </summary>
        private int m_cursorId = -1;

        public PointerButton() : base()
        {
            OnEnter.DoEveryTime(OnEnter_Cursor);
            OnLeave.DoEveryTime(OnLeave_Cursor);
        }

        private void OnLeave_Cursor(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId != -1)
            {
                WindowManager?.RemoveCursor(m_cursorId);
                m_cursorId = -1;
            }
        }

        private void OnEnter_Cursor(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The -1 check keeps a repeated enter from pushing a second cursor that a single leave
            // would not remove.
            if (m_cursorId == -1)
            {
                if (WindowManager == null)
                {
                    return;
                }

                m_cursorId = WindowManager.AddCursor("Pointer");
            }
        }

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

    public class PointerToggleButton : ToggleButton
    {
        private static IWindowInterface WindowManager
        {
            get
            {
                return StartScreenModule.Ide?.WindowManager;
            }
        }

        private int m_cursorId = -1;

        public PointerToggleButton() : base()
        {
            OnEnter.DoEveryTime(OnEnter_Cursor);
            OnLeave.DoEveryTime(OnLeave_Cursor);
        }

        private void OnLeave_Cursor(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId != -1)
            {
                WindowManager?.RemoveCursor(m_cursorId);
                m_cursorId = -1;
            }
        }

        private void OnEnter_Cursor(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId == -1)
            {
                if (WindowManager == null)
                {
                    return;
                }

                m_cursorId = WindowManager.AddCursor("Pointer");
            }
        }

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
