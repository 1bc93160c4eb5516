/*
 * Opens a single small window that lists the keys and mouse buttons currently held down, redrawing
 * it on every window-manager process step. The window is held in a static field, so a second
 * Initialise focuses the existing window and deactivates the new module instead. Destroying the
 * window clears that field, drops the process hook and deactivates the module.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using CorePlugins.Attributes;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Keyboard State", "Shows the current keyboard state")]
    public class KeyboardState : IProvideIDE, IDisposable, IShortcutContext
    {
        static Window m_window;
        private ModulePackage m_ide;

        // Keep a reference to the font so it isn't collected and released while still in use
        FontTTF m_debugFont;

        #region IDisposable
        public ModulePackage Package => m_ide;
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        private bool disposed = false;
        protected virtual void Dispose( bool disposing )
        {
            if( !disposed )
            {
                disposed = true;
            }
        }

        ~KeyboardState()
        {
            Dispose( false );
        }
        #endregion

        public void Initialise( ModulePackage _ide )
        {
            if( m_window != null )
            {
                _ide.WindowManager.SetFocus( m_window );
                PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
                return;
            }

            m_debugFont = FontManager.GetFont( IDE.DefaultFont, IDE.DefaultFontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName );

            m_ide = _ide;

            m_window = new Window( eWindowFlags.None | eWindowFlags.None | eWindowFlags.MinimizeButton | eWindowFlags.ResizeButton | eWindowFlags.None );
            m_window.Title = "Key & Mouse States";
            m_window.Width = new GUIAlignmentInput( 256 );
            m_window.Height = new GUIAlignmentInput( 64 );
            m_window.OnClientRender.DoEveryTime( KeyInfo_Render );
            WindowManager.OnProcess.DoEveryTime( EnsureRender );

            m_window.OnDestroyed.DoEveryTime( _a =>
            {
                m_window = null;

                WindowManager.OnProcess.Remove( EnsureRender );
                PluginManager.ResourceEditorManager.DeactivateModule( GetType(), this );
            } );

            m_ide.WindowManager.AddWindow( m_window );
        }

        /// <summary>
        /// Flags a redraw on every process step while the window isn't minimized, so the list
        /// follows the keys as they change.
        /// </summary>
        private void EnsureRender( TimeSpan _delta )
        {
            if( !m_window.Minimized )
                m_window.RequireRender = true;
        }
        void KeyInfo_Render( TimeSpan _delta, rect _content )
        {
            if( m_debugFont == null )
                return;

            string str_keys = "Keyboard: ";
            string last = "";

            // Key codes 1 to 511 are polled one by one, and each held key's name is appended. The
            // separator is only set after the first match, so two held keys produce "Keyboard:
            // first, second".
            for( int i = 1; i < 512; ++i )
            {
                if( KeyboardManager.IsKeyDown( ( Key )i ) )
                {
                    str_keys += last + ( ( Key )i ).ToString();
                    last = ", ";
                }
            }


            {
                str_keys += "\nMouse: ";
                last = "";
                // Buttons are tested as flags against DesktopManager.MouseButtons, and the loop
                // stops after XButton1, so enum values coming after it are never listed.
                foreach( eMouseButtons e in Enum.GetValues( typeof( eMouseButtons ) ) )
                {
                    if( ( DesktopManager.MouseButtons & e ) != 0 )
                    {
                        str_keys += last + e.ToString();
                        last = ", ";
                    }
                    if( e == eMouseButtons.XButton1 )
                        break;
                }
            }

            // Drawn at the top-left of the client area; the newline puts the mouse line under the
            // keys.
            TextEditor.TextRenderer.DrawText( str_keys, _content.x, _content.y, m_debugFont, eFontAlign.Left, eFontAlign.Left );
        }
    }
}
