using System;
using System.Collections.Generic;
using System.Diagnostics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;

namespace SolbeTec.GUI
{
	public class DesktopDetails
	{
		// This DesktopDetails class contains the information to manage a single Desktop.
		
		public readonly int						DesktopId;
		List<GUIBase>							m_WindowList = new List<GUIBase>();
		List<GUIBase>							m_OnTopWindowList = new List<GUIBase>();

		public IProvideIDE	OwnerModule;
		public Gadgets.eDockState[] OldDockState = new Gadgets.eDockState[3];

		public bool						ForceRender;
		public DockManager				DockMan;

		public WeakEventStruct<PreProcessEvent> OnPreProcess = new WeakEventStruct<PreProcessEvent>();
		public WeakEventStruct<ProcessEvent> OnProcess = new WeakEventStruct<ProcessEvent>();
		public WeakEventStruct<PostLayoutEvent> OnPostLayout = new WeakEventStruct<PostLayoutEvent>();
		public WeakEventStruct<PostInputEvent> OnPostInput = new WeakEventStruct<PostInputEvent>();
		public DesktopChrome Chrome;

		// ---------------------------------------------

		public							DesktopDetails( int desktopId )
		{
			DesktopId = desktopId;
		}

		// ---------------------------------------------

		public void	DirtyLayoutTree()
		{
			foreach( GUIBase _window in m_WindowList )		_window.DirtyLayoutTree();
			foreach( GUIBase _window in m_OnTopWindowList )	_window.DirtyLayoutTree();
		}

		// ---------------------------------------------
		
		public void ForEachGadgetOnDesktop<TInterface>( Action<TInterface> action ) where TInterface : class
		{
			void		broadcastToAllInList( List<GUIBase> list, Action<TInterface> c )
			{
				// The count is read once, so the list must not change while the action runs.
				for( int i = 0, n = list.Count; i < n; i++ )
					list[ i ].ForEachGadgetInTree<TInterface>( c );
			}

			// Regular windows are visited before on-top windows.
			broadcastToAllInList( m_WindowList, action );
			broadcastToAllInList( m_OnTopWindowList, action );
		}

		// ---------------------------------------------

		public bool	InsertWindow( bool onTop, GUIBase _window, int insertIndex )
		{
			List<GUIBase>		theList = onTop ? m_OnTopWindowList : m_WindowList;

			// A window already in the list is not inserted again, and false is returned. An
			// insertIndex outside 0..Count throws.
			if( !theList.Contains( _window ) )
			{
				theList.Insert( insertIndex, _window );

				// If the gadget is a Desktop gadget, give it a link to the desktop for which it is being created.
				//	NOTE: Gadget must be a root-level gadget for the DesktopLink to be set. E.g. if you try to make a Gadget that is also
				//	a Child, it will not receive its DesktopLink.

				if( _window is IDesktopLinkGadget id )
				{
					// The link is only set on root windows; child gadgets are skipped with a trace
					// message.
					if( _window.parent == null )
					{
						var		desktopRef = GUIBase.WindowManager.GetDesktop( this.DesktopId );

						id.DesktopLink = desktopRef;
					}
					else
						Trace.WriteLine( "~~~ Setting desktop link on non-root gadget? : " + _window.GetType().Name );
				}
				else
				{
					Trace.WriteLine( "~~~ Cannot set a desktop link on gadget: " + _window.GetType().Name );
				}
				return true;
			}

			return false;
		}

		public void	AddWindow( bool onTop, GUIBase _window )
		{
			// Appending puts the window last, which is frontmost in the render order used by
			// Window2Front.
			InsertWindow( onTop, _window, onTop ? m_OnTopWindowList.Count : m_WindowList.Count );
		}

		// ---------------------------------------------

		// Bring the given window to the front of the regular list of windows.
		//	Used to change the render order of windows, to bring a window to the front.

		public bool		Window2Front( GUIBase _window )
		{
			var		list = m_WindowList;
			var		i = list.IndexOf( _window );

			// A window that is already last in the list, or absent from it, returns false. On-top
			// windows are never moved by this method.
			if( i >= 0 && i < list.Count - 1 )
			{
				list.Remove( _window );
				list.Add( _window );
				return true;
			}

			return false;
		}

		// Move the window to the given insert index of its list.
		//	Used for changing the render order of Windows.
		
		public bool		Window2Back( GUIBase _window, int insertIndexForWindowList, int insertIndexForOnTopWindowList )
		{
			var		list = m_WindowList;

			// The regular list is searched first, so only one of the two indices is used.
			if( list.Contains( _window ) )
			{
				// The index is applied after removal, so it counts positions in the list without
				// this window. An index above that count throws.
				list.Remove( _window );
				list.Insert( insertIndexForWindowList, _window );
				return true;
			}

			list = m_OnTopWindowList;
			if( list.Contains( _window ) )
			{
				list.Remove( _window );
				list.Insert( insertIndexForOnTopWindowList, _window );
				return true;
			}

			return false;
		}

		// ---------------------------------------------

		public bool		TryRemoveWindow( GUIBase _window )
		{
			// The short-circuit checks the on-top list only when the window was not in the regular
			// list.
			if( m_WindowList.Remove( _window ) || m_OnTopWindowList.Remove( _window ) )
			{
				if( _window is IDesktopLinkGadget id )
					id.DesktopLink = null;

				// A render is forced so the removed window disappears from the screen.
				this.ForceRender = true;
				return true;
			}

			return false;
		}

		// ---------------------------------------------

		public IReadOnlyList<GUIBase> WindowList			=> m_WindowList;
		public IReadOnlyList<GUIBase> OnTopWindowList		=> m_OnTopWindowList;

		/// <summary>
		/// Returns the first window in the window list of this desktop if it is a stackpanel.
		/// </summary>
		public StackPanel	stackPanel									=> m_WindowList.Count > 0 ? m_WindowList[ 0 ] as StackPanel : null;

		// ---------------------------------------------

		public bool			HasChrome()				=> this.Chrome != null;

		/// <summary>
		/// Returns NULL if no chrome or no toolbar, otherwise gets access to the master toolbar for the chrome.
		/// </summary>
		public GUIBase		MasterToolBar			=> this.Chrome?.MasterToolbar;

		/// <summary>
		/// Returns NULL if no chrome or no menubar, otherwise gets access to the master menubar for the chrome.
		/// </summary>
		public MenuBar	MasterMenuBar			=> this.Chrome?.MasterMenuBar;

		/// <summary>
		/// Shunt, scale, tweak to take account of the new sizes of the viewport.
		///	This is done on desktops who have floating gadgets (not in the desktop's dock system) with pixel-sizes
		///	referring to their position in the viewport; those need to be reflecting on the screen correctly if
		///	the input viewport resizes on the main desktop.
		/// </summary>
		/// <param name="ratio">The factor applied to every pixel-based measurement.</param>
		public void		ScaleAllWindows( float ratio )
		{
			void	applyToList( IReadOnlyList<GUIBase> windowsList, float d )
			{
				foreach( var win in windowsList )
				{
					if( win is Gadgets.Window window )
					{
						// Only Pixel-mode measurements are scaled; measurements in other modes,
						// and null ones, are left unchanged.
						if( window.Left != null && window.Left.mode == eGUIMeasurementMode.Pixel )		window.Left		= window.Left	.MultipliedBy( d );
						if( window.Top != null && window.Top.mode == eGUIMeasurementMode.Pixel )		window.Top		= window.Top	.MultipliedBy( d );
						if( window.Right != null && window.Right.mode == eGUIMeasurementMode.Pixel )	window.Right	= window.Right	.MultipliedBy( d );
						if( window.Bottom != null && window.Bottom.mode == eGUIMeasurementMode.Pixel )	window.Bottom	= window.Bottom	.MultipliedBy( d );

						if( window.Width != null && window.Width.mode == eGUIMeasurementMode.Pixel )	window.Width	= window.Width	.MultipliedBy( d );
						if( window.Height != null && window.Height.mode == eGUIMeasurementMode.Pixel )	window.Height	= window.Height	.MultipliedBy( d );

						// Layout is marked dirty so the changed measurements are picked up on the
						// next layout pass.
						window.DirtyLayoutTree();
					}
				}
			}

			applyToList( this.WindowList, ratio );
			applyToList( this.OnTopWindowList, ratio );
		}

		/// <summary>
		/// Floating windows (e.g. Steam Window) need to have their pixel-based measurements sized to the viewport after it gets resized.
		/// </summary>
		/// <param name="newViewWidth">The new width of the output window. (Expressed as a float because that's what non-Windows frameworks like.)</param>
		/// <param name="newViewHeight">The new height of the output window. (Expressed as a float because that's what non-Windows frameworks like.)</param>
		internal void	BringFloatingWindowsIntoView( float newViewWidth, float newViewHeight )
		{
			void applyToList( IReadOnlyList<GUIBase> windowsList )
			{
				foreach( var win in windowsList )
				{
					if( win is Gadgets.Window window )
					{
						var		rel = window.RelativeContentRect;
						var		rel_left = rel.left;
						var		rel_top = rel.top;

						// If the window runs past the right edge, slide it left so its right edge
						// meets the view edge. Example: view width 800, left 700, width 200 gives
						// a new left of 600.
						if( rel.right > newViewWidth )
							rel_left = newViewWidth - rel.w;

						if( rel.bottom > newViewHeight )
							rel_top = newViewHeight - rel.h;

						// The clamp runs after the shift, so a window wider than the view keeps
						// its left edge at 0 and still overflows on the right.
						if( rel_left < 0 )
							rel_left = 0;

						if( rel_top < 0 )
							rel_top = 0;


						// Only a changed position triggers an update, so windows already in view
						// keep their measurements untouched.
						var		wantUpdateX = rel_left != rel.left;
						var		wantUpdateY = rel_top != rel.top;

						if( wantUpdateX )
						{
							if( window.Left != null && window.Left.mode == eGUIMeasurementMode.Pixel )
							{
								Trace.WriteLine( "--- SHUNT LEFT:  " + window.Title );
								window.Left = GUIMeasurement.NativePixels( rel_left );
							}

							// Right is moved by the same amount as Left, so a window pinned on
							// both sides keeps its width.
							if( window.Right != null && window.Right.mode == eGUIMeasurementMode.Pixel )
							{
								Trace.WriteLine( "--- SHUNT RIGHT:  " + window.Title );
								window.Right = GUIMeasurement.NativePixels( rel_left + rel.w );
							}

							// A window with no horizontal anchor but a pixel-like width gets an
							// explicit Left so the new position can take effect.
							if( window.Left == null && window.Right == null && window.Width?.IsPixelish == true )
							{
								Trace.WriteLine( "--- SHUNT LEFT:  " + window.Title );
								window.Left = GUIMeasurement.NativePixels( rel_left );
							}
						}

						if( wantUpdateY )
						{
							if( window.Top != null && window.Top.mode == eGUIMeasurementMode.Pixel )
							{
								Trace.WriteLine( "--- SHUNT TOP:  " + window.Title );
								window.Top = GUIMeasurement.NativePixels( rel_top );
							}

							if( window.Bottom != null && window.Bottom.mode == eGUIMeasurementMode.Pixel )
							{
								Trace.WriteLine( "--- SHUNT BOTTOM:  " + window.Title );
								window.Bottom = GUIMeasurement.NativePixels( rel_top + rel.h );
							}

							if( window.Top == null && window.Bottom == null && window.Height?.IsPixelish == true )
							{
								Trace.WriteLine( "--- SHUNT TOP:  " + window.Title );
								window.Top = GUIMeasurement.NativePixels( rel_top );
							}
						}
					}
				}
			}

			applyToList( this.WindowList );
			applyToList( this.OnTopWindowList );
		}
	}
}
