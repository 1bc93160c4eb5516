/*
 * Displays a dockable window of live IDE diagnostics: frame rate, sleep counters, mouse positions
 * per desktop, and layout details of the focused gadget and window. A static window handle keeps
 * it to one instance, and any later activation just refocuses the existing window and deactivates
 * itself. Initialise builds the window from the "DebugInfo" layout and wires its controls. It also
 * hooks the static WindowManager process and focus events. On each process tick EnsureRender
 * samples the frame rate into a rolling buffer and asks the render panel to redraw, and
 * DebugInfo_Render then draws the text. When the window is destroyed, the static events are
 * unhooked, the bounds overlay is removed and the module deactivates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.TextEditor;
using System.Runtime.InteropServices;
using Core.CoreOS.System;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.CorePlugins
{
	[ModuleName("Debug Info", "Shows some simple IDE debug information")]
	public class DebugInfo : IModule
	{
		#region Statics
		//Multiple instances not allowed.
		static Window m_window = null;
		#endregion

		#region Private values
		private ModulePackage m_ide = null;
		private FontTTF m_debugFont = null;
		private GUIBase m_renderPanel = null;
		private bool m_trackGadgetCount = false;
		/// <summary>
		/// Rolling window of per-tick frame-rate samples, capped at 128 in EnsureRender.
		/// </summary>
		private IList<double> m_fpsrange = new List<double>(128);
		/// <summary>
		/// The gadget currently inspected; it carries the bounds overlay when that is enabled.
		/// </summary>
		private GUIBase m_activeGadget = null;
		private CheckBox m_showBoundsCheckbox = null;
		private CheckBox m_showDimensionsCheckbox = null;
		private Button m_selectParentBtn = null;
		#endregion

		#region interop
		/// <summary>
		/// Bound to the crash button as a crash test.
		/// </summary>
		[DllImport( "IDENativeLib" )]
		public static extern void DieDieDie();
		#endregion

		#region Properties
		public ModulePackage Package { get { return m_ide; } }
		#endregion

		/// <summary>
		/// Exceptions that surface in managed code, such as the native library failing to load, are
		/// logged instead of propagating into the button handler.
		/// </summary>
		private static void DebugInfo_Die()
		{
			Log.WriteLine( eLog.Developer, "Crash Test...." );
			try
			{
				DieDieDie();
			}
			catch(Exception e)
			{
				Log.WriteLine( eLog.Developer, "DebugInfo_Die(): {0}", e.Message );
			}
		}

		public void Initialise(ModulePackage _ide)
		{
			// The handle is static, so a window opened by another instance counts, and this
			// instance steps aside after focusing it.
			if(m_window != null)
			{
				_ide.WindowManager.SetFocus( m_window, true );
				PluginManager.DeactivateModule( GetType(),  this );
				return;
			}

			//Cache ide for events
			m_ide = _ide;

			// The first element of the created layout is cast with as, so a non-Window result
			// leaves m_window null and the module deactivates.
			m_window = m_ide.WindowManager.CreateLayout( "DebugInfo" )[ 0 ] as Window;
			if(m_window == null)
			{
				PluginManager.DeactivateModule( GetType(), this );
				return;
			}

			//Add the load dialog to the window manager
			m_ide.WindowManager.AddWindow( m_window, false );

			NumericTextBox dpiBox = m_window.FindGadget<NumericTextBox>( "textbox_dpi" );
			// Starts from the horizontal DPI of the desktop under the mouse. Edits override both
			// axes with the same truncated integer value.
			dpiBox.Value = DesktopManager.Get( WindowManager.MouseOverDesktopID ).DpiX;
			dpiBox.OnValueChanged += (value) =>
			{
				IDE.OverrideDPI((int)dpiBox.Value, (int)dpiBox.Value);
			};

			//Setup some events for this window
			CheckBox check = m_window.FindGadget<CheckBox>( "check_count" );
			if(check != null)
			{
				check.OnUpdated += (checkState) =>
				{
					// Counting gadgets happens on every render while this is on, in
					// DebugInfo_Render.
					m_trackGadgetCount = checkState;
					m_window.RequireRender = true;
				};
			}

			Button b = m_window.FindGadget<Button>( "crash_button" );
			if(b != null)
			{
				b.OnButtonClick += new ButtonClick( DebugInfo_Die );
			}

			m_window.UpdateLayout(false,false,null,null, null, 1.0f, 0.0f, 0.0f );

			// Docks into the LeftTopBottom container.
			m_ide.WindowManager.GetDock( eDockContainerType.LeftTopBottom ).DockGadget( m_window, -1, true, -1, true );

			m_renderPanel = m_window.FindGadget( "rpanel" );
			m_renderPanel.OnClientRender += new RenderCallback(DebugInfo_Render);

			// These events are static, so the handlers keep this instance alive and running until
			// the OnDestroyed handler removes them.
			WindowManager.OnFocusChange += new FocusChangeEvent(OnFocusGadgetChanged);
			WindowManager.OnProcess += new ProcessEvent(EnsureRender);

			//NOTE: use OnDestroyed to clear our static unique instance handle.
			m_window.OnDestroyed += new DestroyedCallback( (GUIBase a) =>
			{
				// Clearing the static handle lets a later activation open a fresh window.
				m_window = null;

				// Strips the overlay from the last inspected gadget so it stops drawing once this
				// window is gone.
				UpdateFocusGadgetDebugBounds(m_activeGadget, false);
				m_activeGadget = null;

				// Removal with a new delegate works because delegates with the same target and
				// method compare equal.
				WindowManager.OnProcess -= new ProcessEvent(EnsureRender);
				WindowManager.OnFocusChange -= new FocusChangeEvent(OnFocusGadgetChanged);
				PluginManager.DeactivateModule( GetType(), this );
			} );

			m_debugFont = FontManager.GetFont( IDE.DefaultFont, (float)IDE.DefaultFontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName, 0, true );

			m_showBoundsCheckbox = m_window.FindGadget<CheckBox>("show_bounds_checkbox");
			if(m_showBoundsCheckbox != null)
			{
				m_showBoundsCheckbox.OnUpdated += (checkState) =>
				{
					UpdateFocusGadgetDebugBounds(m_activeGadget, checkState);
				};
			}

			m_selectParentBtn = m_window.FindGadget<Button>("select_parent_btn");
			if(m_selectParentBtn != null)
			{
				m_selectParentBtn.OnButtonClick += OnSelectParentClicked;
			}

			m_showDimensionsCheckbox = m_window.FindGadget<CheckBox>("show_dimensions_checkbox");

		}

		private void OnFocusGadgetChanged(GUIBase _activegadget, GUIBase _activewindow)
		{
			// Clicks on this window's own controls would otherwise move focus, and with it the
			// overlay, off the gadget being inspected.
			if(_activegadget == m_selectParentBtn || _activegadget == m_showBoundsCheckbox)
			{
				return;
			}

			UpdateFocusGadgetDebugBounds(m_activeGadget, false);
			m_activeGadget = _activegadget;
			// The overlay follows focus: it is removed from the old gadget before being added to
			// the new one, so at most one gadget draws it.
			UpdateFocusGadgetDebugBounds(m_activeGadget, m_showBoundsCheckbox.Checked);
		}

		private void UpdateFocusGadgetDebugBounds(GUIBase _gadget, bool _enabled)
		{
			if(_gadget != null)
			{
				if(_enabled)
				{
					_gadget.OnPostRender += RenderGadgetBounds;
				}
				else
				{
					_gadget.OnPostRender -= RenderGadgetBounds;
				}

				// Forces a redraw so the overlay appears or disappears immediately.
				_gadget.RequireRender = true;
			}

		}

		private void OnSelectParentClicked()
		{
			if(m_activeGadget != null && m_activeGadget.parent != null)
			{
				// Does nothing when no gadget is tracked or the tracked gadget has no parent.
				m_ide.WindowManager.SetFocus(m_activeGadget.parent);
			}
		}

		private void RenderGadgetBounds(TimeSpan _deltatime, rect _contentArea)
		{
			// Translucent green (alpha 0.2) over the gadget's content area.
			Scene.DrawQuad( _contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, new Colour(0,1,0,0.2f), null );
		}

		private void EnsureRender(TimeSpan _delta)
		{
			//If we are minimized, we don't need to render
			if(!m_window.Minimized)
			{
				// The panel only redraws when asked, so it is flagged on every tick while the
				// window is visible.
				m_renderPanel.RequireRender = true;
		
			
				// Instantaneous rate from the tick delta, e.g. 16.667 ms gives about 60. Beyond
				// 128 samples the oldest is dropped. Minimizing clears the buffer so the average
				// restarts from new samples.
				m_fpsrange.Add( 1/_delta.TotalSeconds );
				if(m_fpsrange.Count > 128)
				{
					m_fpsrange.RemoveAt( 0 );
				}
			}
			else
			{
				m_fpsrange.Clear();
			}
		}

		private void DebugInfo_Render(TimeSpan _delta, rect _content)
		{
			if(m_debugFont != null)
			{
				string sleeps = "";
				if(IDE.Slept)
				{
					sleeps += " *";
				}
				// The earlier " *" marker is kept as a suffix. For example SleptCount 3,
				// FPSLoopCount 255, slept this frame and a 16.6 ms delta gives "3 (000000FF) *
				// 16.6".
				sleeps = IDE.SleptCount.ToString()+" (" + IDE.FPSLoopCount.ToString( "X8" )+")"+sleeps+" "+IDE.DeltaTime.TotalMilliseconds.ToString();

				if(Laptop.IsRunningOnBattery)
				{
					sleeps += " (B)";
				}


				string text = "FPS: " + (1/_delta.TotalSeconds).ToString( "F4" );

				// Average throws on an empty sequence, hence the 0.0 fallback right after a
				// minimize clears the buffer.
				text += "\nSampled FPS: " + (m_fpsrange.Count > 0 ? m_fpsrange.Average() : 0.0).ToString( "F4" );
				text += "\nSleeps: " + sleeps;
				// One line per desktop in depth order, with the screen mouse converted to that
				// desktop's client coordinates.
				foreach (int kDesktopId in DesktopManager.DesktopDepthOrder)
				{
					ipoint mouse = DesktopManager.PointToClient( kDesktopId, DesktopManager.ScreenMouse );
					text += "\nMouse: " + mouse.x.ToString() + ", " + mouse.y.ToString() + " on desktop " + kDesktopId.ToString();
				}

				GUIBase activation = m_ide.WindowManager.ActiveGadget;
				Window aw = m_ide.WindowManager.ActiveWindow as Window;
				if(activation != null)
				{
					rect gc = activation.RelativeContentRect;
					text += "\nGadget: " + activation.Type + " : " + activation.GetType().Name;
					text += "\n   Style: " + activation.StyleName;
					text += "\n   Content: " + gc;
					// A null LayoutID gives a null result, which concatenates as an empty string.
					text += "\n   Name: " + activation.LayoutID?.Name;
					text += "\n   ID: " + activation.LayoutID?.ID;

					// The checkbox is not required in the layout; without it the dimension lines
					// never appear.
					if(m_showDimensionsCheckbox != null && m_showDimensionsCheckbox.Checked)
					{
						text += "\n   Width: " + activation.Width;
						text += "\n   Height: " + activation.Height;
						text += "\n   MinWidth: " + activation.MinWidth;
						text += "\n   MinHeight: " + activation.MinHeight;
						text += "\n   MaxWidth: " + activation.MaxWidth + " MaxHeight: " + activation.MaxHeight;
						text += "\n   RelativeClipRect: " + activation.RelativeClipRect;
						text += "\n   AbsoluteContentRect: " + activation.AbsoluteContentRect;
						text += "\n   AbsoluteClipRect: " + activation.AbsoluteClipRect;
					}

					if(m_trackGadgetCount)
					{
						// Only computed while the count checkbox is on, since it runs every frame.
						text += "\n   Gadget#: " + GUIBase.GetGadgetCount( activation );
					}
				}

				if(aw != null)
				{
					rect gc = aw.RelativeContentRect;
					text += "\nWindow: " + aw.Title;
					text += "\n   Style: " + aw.StyleName;
					text += "\n   Content: " + gc;
					text += "\n   Name: " + aw.LayoutID?.Name;
					text += "\n   ID: " + aw.LayoutID?.ID;

					if(m_trackGadgetCount)
					{
						text += "\n   Gadget#: " + GUIBase.GetGadgetCount( aw );
					}
				}

				// Drawn from the top-left of the panel's content rectangle, all in one call.
				TextRenderer.DrawText(text, _content.x, _content.y, m_debugFont, eFontAlign.Left, eFontAlign.Left, null );
			}

		}

		#region IDisposable implementation
		private bool disposed;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}

		~DebugInfo()
		{
			Dispose(false);
		}
		#endregion
	}
}
