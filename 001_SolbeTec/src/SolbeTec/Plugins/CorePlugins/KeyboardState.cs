/*
 * Shows one debug window that lists the keys and mouse buttons currently held down. m_window is
 * static, so a second Initialise only focuses the open window and deactivates the new module
 * instance. While the window is open, a WindowManager process handler marks it for redraw, and its
 * render handler polls input every frame. Closing the window clears the static reference, removes
 * the handler and deactivates the module.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins
{
    [ModuleName( "Keyboard State", "Shows the current keyboard state" )]
    public class KeyboardState : IModule, IDisposable
    {
        static Window m_window;
        private ModulePackage m_ide;
        private FontTTF m_debugFont;

        public ModulePackage Package
        {
            get { return m_ide; }
        }

        private bool disposed = false;
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
            if( !disposed )
            {                
                disposed = true;
            }
        }

        ~KeyboardState( )
        {
            Dispose( false );
        }

        public void Initialise( ModulePackage _ide )
        {
            if( m_window != null )
            {
                _ide.WindowManager.SetFocus( m_window, true );
                PluginManager.DeactivateModule( GetType( ), this );
                return;
            }
            
            m_debugFont = FontManager.GetFont( IDE.DefaultFont, IDE.DefaultFontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName, 0, true );

            this.m_ide = _ide;
            // Created as resizable with maximise and close buttons, starting at 256 by 64.
            m_window = new Window( eWindowFlags.RESIZEABLE | eWindowFlags.MAXIMISEBUTTON | eWindowFlags.CLOSEBUTTON | eWindowFlags.ACTIVATED );
            m_window.Title = "Key & Mouse States";
            m_window.Width  = new GUIAlignmentInput( 256, eGUIAlignmentMode.FLAT, true );
            m_window.Height = new GUIAlignmentInput( 64, eGUIAlignmentMode.FLAT, true );
            m_window.OnClientRender += KeyInfo_Render;
            WindowManager.OnProcess += EnsureRender;

            // Clearing m_window here is what lets a later Initialise create a fresh window.
            m_window.OnDestroyed += delegate( GUIBase a )
            {
                m_window = null;
                WindowManager.OnProcess -= EnsureRender;
                PluginManager.DeactivateModule( this.GetType( ), this );
            };

            m_ide.WindowManager.AddWindow( m_window, false, false, -1 );
        }

        private void EnsureRender( TimeSpan _delta )
        {
            // Runs on every process pass, so the list keeps updating even without GUI events;
            // minimised windows are skipped.
            if( m_window.Minimized == false )
                m_window.RequireRender = true;
        }

        void KeyInfo_Render( TimeSpan _delta, rect _content )
        {
            if( m_debugFont == null )
                return;

            string keyboard = "Keyboard: ";
            string space = "";
            // Polls every key code from 1 to 511 by casting the int to Key, and joins the names of
            // pressed keys with ", ".
            for( int i = 1; i < 512; ++i )
            {
                if( KeyboardManager.IsKeyDown( (global::Core.CoreOS.Input.Key)i ) )
                {
                    keyboard += space + ((global::Core.CoreOS.Input.Key)i).ToString( );
                    space = ", ";
                }
            }
            keyboard += "\nMouse: ";
            space = "";
            // Enum values come in order; None never matches because ANDing with it gives None, and
            // the loop stops after Wheel, so values after it are never shown.
            foreach( eMouseButtons value in Enum.GetValues( typeof( eMouseButtons ) ) )
            {
                if( (DesktopManager.MouseButtons & value) != eMouseButtons.None )
                {
                    keyboard += space + value.ToString( );
                    space = ", ";
                }
                if( value == eMouseButtons.Wheel )
                    break;
            }

            TextEditor.TextRenderer.DrawText( keyboard, _content.x, _content.y, m_debugFont, eFontAlign.Left, eFontAlign.Left );
        }
    }
}
