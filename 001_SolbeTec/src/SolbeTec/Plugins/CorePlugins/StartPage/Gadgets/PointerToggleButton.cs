/*
 * Toggle button with the same hover cursor behaviour: entering adds a "Pointer" cursor, and
 * leaving or destroying removes it, tracked through m_cursorId.
 */
using SmartAssembly.Attributes;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
    [DoNotObfuscateType]
    public class PointerToggleButton : ToggleButton
    {
        /// <summary>
        /// -1 when no cursor is held; the check on it prevents a second add on repeated enter
        /// events.
        /// </summary>
        private int m_cursorId = -1;

        public PointerToggleButton()
        {
            OnEnter += OnEnter_Cursor;
            OnLeave += OnLeave_Cursor;
        }

        private void OnLeave_Cursor(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Resetting the id to -1 after removal lets the next enter add a fresh cursor.
            if (m_cursorId != -1)
            {
                if (StartPageModule.Ide == null)
                {
                    return;
                }

                StartPageModule.Ide.WindowManager.RemoveCursor(m_cursorId);
                m_cursorId = -1;
            }
        }

        private void OnEnter_Cursor(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId == -1)
            {
                if (StartPageModule.Ide == null)
                {
                    return;
                }

                m_cursorId = StartPageModule.Ide.WindowManager.AddCursor("Pointer");
            }
        }

        /// <summary>
        /// Releases a cursor still held at destruction, after the base teardown has run.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            if (m_cursorId != -1)
            {
                StartPageModule.Ide.WindowManager.RemoveCursor(m_cursorId);
                m_cursorId = -1;
            }
        }
    }
}
