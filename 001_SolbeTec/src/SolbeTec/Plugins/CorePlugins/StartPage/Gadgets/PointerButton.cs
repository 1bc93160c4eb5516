/*
 * A button that shows the "Pointer" cursor while hovered. It keeps the id returned by AddCursor in
 * m_cursorId so that it can remove exactly that cursor when the mouse leaves or the button is
 * destroyed.
 */
using SmartAssembly.Attributes;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.StartPage;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
    [DoNotObfuscateType]
    public class PointerButton : Button
    {
        /// <summary>
        /// -1 means no cursor is held; checking it stops repeated enter events from adding more
        /// than one cursor.
        /// </summary>
        private int m_cursorId = -1;

        public PointerButton()
        {
            OnEnter += OnEnter_Cursor;
            OnLeave += OnLeave_Cursor;
        }

        private void OnLeave_Cursor(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_cursorId != -1)
            {
                // With no IDE the id is kept, so a later leave or destroy can still remove the
                // cursor.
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
        /// Removes a cursor that is still held, so destroying the button while it is hovered does
        /// not leave the pointer cursor registered.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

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
    }
}
