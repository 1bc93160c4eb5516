/*
 * Provides draggable ruler lines along the top and left edges of a host gadget, snaps rulers,
 * moved items, resized edges and placed points to rulers, other items' edges, centres and origins,
 * or a grid, and draws alignment and spacing guides. The host's mouse events drive ruler creation,
 * hover and dragging. During an item drag the editor calls the Process and Calculate methods,
 * which leave their choice in SnapCandidateX and SnapCandidateY or fill AlignedX and AlignedY for
 * Render to draw. Render records the client rectangle and scale factors that every conversion
 * uses. Ruler lists are kept per resource in a static dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI.Styles;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.TextEditor;
using SolbeTec.Inspector;

namespace SolbeTec.GUI
{
	/// <summary>
	/// ISmartGuideClient is an dummy interface for GUIBase, or any class that
	/// owns a SmartGuideManager object. This is used to avoid a circular dependency
	/// in the assemblies
	/// </summary>
	public interface ISmartGuideClient
	{
		/// <summary>
		/// Reports grid spacing along x and y in client units; ProcessRulerSnapping treats a zero
		/// size as no grid on that axis.
		/// </summary>
		void GetGridSnapParams(out float _hsize, out float _vsize);
		/// <summary>
		/// Supplies the rectangles that snapping and guide drawing test against; the manager keeps
		/// the returned list in AABoundsList until the next mouse release.
		/// </summary>
		List<rect> GetAlignableItemBounds(bool _bIncludeSelection = false, bool _bExcludeTops = false);
		/// <summary>
		/// Consulted on every mouse move before hover detection runs, and by BlockInput while a
		/// ruler is hovered.
		/// </summary>
		bool AllowSmartGuideInput();
	}

	/// <summary>
	/// - Manages Ruler lines that can be dragged from the Horizontal and Vertical rulers
	/// - Renders Alignment indicators when items are being dragged
	/// </summary>
	public class SmartGuideManager
	{
		public delegate bool InputFilterDelegate();

		/// <summary>
		/// One guide: a horizontal line at y = Value or a vertical line at x = Value, both in
		/// client coordinates.
		/// </summary>
		private class RulerLine
		{
			[InspectableIgnore]
			public bool Horizontal;


			/// <summary>
			/// Shown in the inspector, so edits made there go through this setter and repaint the
			/// overlay; writing an unchanged value asks for no repaint.
			/// </summary>
			[Inspectable( "RulerLine_Value", null, 110 )]
			public float Value
			{
				get { return m_value; }
				set
                {
					if( value != m_value )
                    {
						m_value = value;
						m_renderGadget.RequireRender = true;
					}
                }
			}

			private float m_value;

			private GUIBase m_renderGadget;

			/// <summary>
			/// m_renderGadget is assigned before Value because the setter dereferences it whenever
			/// the new value differs from the default zero.
			/// </summary>
			public RulerLine( bool _hruler, float _val, GUIBase _renderGadget )
            {
				m_renderGadget = _renderGadget;
				Horizontal = _hruler;
				Value = _val;
            }
		}

		/// <summary>
		/// Distance within which the pointer counts as over a ruler; OnMouseMove converts it to
		/// client units per axis.
		/// </summary>
		private GUIMeasurement m_RulerGrabDist = GUIMeasurement.DpiPixels( 6 );
		private GUIBase m_hostGadget;

		/// <summary>
		/// m_dragRuler follows the mouse between a left press and its release; m_overRuler is the
		/// ruler under the pointer while no button is held.
		/// </summary>
		SmartGuideManager.RulerLine m_dragRuler = null;
		SmartGuideManager.RulerLine m_overRuler = null;

		IWindowInterface WindowInterface;
		const string kHCursor = "HorizontalSplitter";
		const string kVCursor = "VerticalSplitter";
		/// <summary>
		/// Handle returned by AddCursor, kept with m_cursorType so SetCursor can remove it before
		/// installing another.
		/// </summary>
		int m_cursorId;
		string m_cursorType = null;

		/// <summary>
		/// Separate gadget that does all drawing; it ignores mouse events so clicks still reach the
		/// host gadget.
		/// </summary>
		public GUIBase RenderOverlay
		{
			get;
			private set;
		}

		/// <summary>
		/// Changes the window cursor only when the requested name differs from the current one, so
		/// repeated calls on every mouse move do nothing; passing null removes the cursor without
		/// adding another.
		/// </summary>
		private void SetCursor( string _cursor )
        {
			if( _cursor != m_cursorType )
			{
				if( m_cursorId >= 0 )
					WindowInterface.RemoveCursor( m_cursorId );

				if( _cursor != null )
					m_cursorId = WindowInterface.AddCursor( _cursor );

				m_cursorType = _cursor;
			}
        }

		/// <summary>
		/// Ruler thickness and tick lengths in DPI pixels; every use multiplies them by
		/// DPIPixelToScreenConversion.
		/// </summary>
		public const float kRulerWidth = 17;
		public const float kMajorTickSize = 6;
		public const float kMinorTickSize = 4;

		[CSS( "ruler_line_colour" )]
		public Colour RulerLineColour { get; set; } = new Colour( Colour.Orange );

		[CSS( "ruler_locked_colour" )]
		public Colour RulerLockedColour { get; set; } = new Colour( 0xffa08000 );

		[CSS("bounds_colour" )]
		static Colour BoundsColour { get; set; } = new Colour( 0x80808080 );

		[CSS( "ruler_bg_colour" )]
		public Colour RulerBGColour { get; set; } = new Colour( 0xff232323 );

		[CSS("ruler_bg_corner_colour" )]
		public Colour RulerCornerColour { get; set; } = new Colour( 0xff282828 );

		[CSS( "ruler_tick_colour" )]
		public Colour RulerTickColour { get; set; } = new Colour( 0xff444444 );

		[CSS( "ruler_text_colour" )]
		public Colour RulerTextColour { get; set; } = new Colour( 0xff9b9b9b );

		[CSS( "guide_axis_colour" )]
		public Colour GuideAxisColour { get; set; } = new Colour( 0xffffff00 );

		[CSS( "guide_offset_colour" )]
		public Colour GuideOffsetColour { get; set; } = new Colour( 0xffff00ff );

		/// <summary>
		/// Gap, in DPI pixels, between the pointer and the value label drawn beside a dragged
		/// ruler.
		/// </summary>
		static float m_rulerTextOffset = 32;

		private Resources.ResourceBase m_resourceId;

		/// <summary>
		/// Rulers of the current resource; this same list object is what StoreRulers puts into
		/// ms_storedRulers.
		/// </summary>
		private List<RulerLine> m_rulerLines = new List<RulerLine>();

		/// <summary>
		/// Set by Render from the area and client sizes. With a 200-pixel-wide area showing 100
		/// client units, client-to-render x is 2 and render-to-client x is 0.5.
		/// </summary>
		private point m_clientToRenderScale = new point( 1.0f, 1.0f ); 
		private point m_renderToClientScale = new point( 1.0f, 1.0f ); 
		private FontTTF m_rulerFont;	// Independent of Application Font
		private FontTTF m_offsetFont;   // Independent of Application Font

		/// <summary>
		/// Enabled off hides guides and ruler lines and stops ruler input; RulerLock keeps rulers
		/// drawn in the locked colour but stops them being created, hovered or dragged.
		/// </summary>
		public bool Enabled { get; private set; } = true;
		bool m_bSnappingEnabled = true;
		public bool RulerLock { get; private set; }

		/// <summary>
		/// Visible region in client coordinates, set by Render; null until the first render, and
		/// each mouse handler returns early until then.
		/// </summary>
		private rect m_clientRect;

		/// <summary>
		/// Drawing switches: target bounds boxes every alignable item and the selection, test
		/// bounds recolours the selection box green.
		/// </summary>
		private bool m_bRenderTargetBounds = true;
		private static bool m_bRenderTestBounds = false;

		/// <summary>
		/// Per-drag state: the client's alignable rectangles plus the selection and moved bounds
		/// and origins recorded by the Process methods; OnMouseUp clears the bounds and
		/// AABoundsList, so guides disappear when a drag ends.
		/// </summary>
		public List<rect> AABoundsList { get; set; }
		private rect m_selectionBounds;
		private point m_selectionOrigin;
		private point m_movedOrigin;
		/// <summary>
		/// Last mouse position in client units and its change since the previous move;
		/// ProcessSnapping uses the sign of this delta as the direction of travel.
		/// </summary>
		private point m_mousePos;
		private point m_mousePosDelta = new point();
		private rect m_initialBounds;
		private rect m_movedBounds;

		private float DPIPixelToScreenConversion
		{
			get => m_hostGadget.DPIPixelToScreenConversion;
		}

		/// <summary>
		/// Top ruler strip in the host's content space, starting after one ruler width so the
		/// corner square belongs to neither strip.
		/// </summary>
		private rect HRulerRect
		{
			get
			{
				float size = kRulerWidth * DPIPixelToScreenConversion;
				return new rect( size, 0, m_hostGadget.RelativeContentRect.right, size, false );
			}
		}

		/// <summary>
		/// Left ruler strip, likewise starting below the corner square.
		/// </summary>
		private rect VRulerRect
		{
			get
			{
				float size = kRulerWidth * DPIPixelToScreenConversion;
				return new rect( 0, size, size, m_hostGadget.RelativeContentRect.bottom, false );
			}
		}

		public Resources.ResourceBase AssociatedResource
        {
			get => m_resourceId;
			set
            {
				// Switching resource saves the current rulers under the old resource before
				// loading the new one's. If the new resource has none stored, it starts with no
				// rulers, unless there was no previous resource.
				if( value != m_resourceId )
                {
					if( m_resourceId != null )
					{
						StoreRulers();
						m_rulerLines = new List<RulerLine>();
					}

					m_resourceId = value;

					if( m_resourceId != null )
						LoadRulers();
				}
            }
        }

		/// <summary>
		/// Replacing the settings repaints, since they decide whether rulers and guides are drawn
		/// and how far snapping reaches.
		/// </summary>
		public SmartGuideSettings Settings
        {
			get => m_settings;
			set
            {
				m_settings = value;
				RenderOverlay.RequireRender = true;
			}
		}
		private bool DrawRulers
		{
			get => m_settings.EnableRulers;
		}
		private bool DrawGuides
        {
			get => m_settings.EnableGuides;
        }
		/// <summary>
		/// Snap distance in DPI pixels; each routine scales it to screen pixels and then to client
		/// units, and zero skips snapping in the move, scale and point routines.
		/// </summary>
		private float SnapTolerance // from Settings
		{
			get => m_settings.SnapDistance;
		}
		private SmartGuideSettings m_settings;
		private ISmartGuideClient m_sgClient = null;
		private InputFilterDelegate AllowInput;

		//----------------------------------------------------------

		private static Dictionary<ResourceBase, List<RulerLine>> ms_storedRulers = new Dictionary<ResourceBase, List<RulerLine>>();

		//------ Alignment helpers --

		private static float ms_minOriginDist = 5;
		/// <summary>
		/// Minimum separation in client units between an origin and a rectangle's edges or centre
		/// for the origin to be tested as its own coordinate.
		/// </summary>
		private float MinOriginDist => ms_minOriginDist * m_renderToClientScale.x;
        
		/// <summary>
		/// One snap or alignment match. TargetAxis indexes the target's coordinate and TestAxis the
		/// tested item's (0 left or top, 1 centre, 2 right or bottom, 3 origin). Distance is signed
		/// and its meaning depends on the caller: point snapping stores target minus point, move
		/// and scale snapping store current position minus target.
		/// </summary>
		class AlignmentInfo
        {
			public rect TargetRect;
			public int TargetAxis;
			public int TestAxis;
			public RulerLine Ruler;



			public float AlignValue;
			public float Distance;

			public AlignmentInfo( rect _target, float _alignValue, float _distance, int _targetAxis, int _testAxis )
            {
				TargetRect = _target;
				AlignValue = _alignValue;
				Distance = _distance;
				TargetAxis = _targetAxis;
				TestAxis = _testAxis;
            }

			/// <summary>
			/// Ruler matches leave TargetRect null; AlignValue is the ruler position at the moment
			/// of the match.
			/// </summary>
			public AlignmentInfo( RulerLine _rline, float _distance, int _testAxis )
			{
				Ruler = _rline;
				AlignValue = _rline.Value;
				Distance = _distance;
				TestAxis = _testAxis;
			}
		}

		/// <summary>
		/// Tolerance in client units under which CalculateAlignments counts two coordinates as
		/// aligned.
		/// </summary>
		static float ms_epsilon = 0.5f;

        /// <summary>
        /// Indexed by the selection's coordinate (0 left, 1 centre, 2 right, 3 origin), each list
        /// holds every item aligned with it along x; AlignedY does the same for top, centre, bottom
        /// and origin along y. CalculateAlignments refills both and Render draws from them.
        /// </summary>
        List<AlignmentInfo>[] AlignedX = new List<AlignmentInfo>[] { new List<AlignmentInfo>(), new List<AlignmentInfo>(), new List<AlignmentInfo>(), new List<AlignmentInfo>() };
		List<AlignmentInfo>[] AlignedY = new List<AlignmentInfo>[] { new List<AlignmentInfo>(), new List<AlignmentInfo>(), new List<AlignmentInfo>(), new List<AlignmentInfo>() };


		// Latest Axis test results
		AlignmentInfo SnapCandidateX;
		/// <summary>
		/// Best x and y matches from the latest ProcessPointSnapping or ProcessSnapping call; null
		/// means no snap on that axis, and callers read them straight after the call.
		/// </summary>
		AlignmentInfo SnapCandidateY;

		//--------------------------------------------------------

		public SmartGuideManager( GUIBase _hostGadget, IWindowInterface iwin, SmartGuideSettings _settings, ISmartGuideClient _sgClient )
		{
			StyleManager.Set( this, "smartguide_style" );

			m_hostGadget = _hostGadget;
			m_settings = _settings;
			m_sgClient = _sgClient;
			WindowInterface = iwin;

			// The manager handles every mouse event of the host, alongside whatever the host does
			// with them.
			m_hostGadget.OnMouseDown.DoEveryTime( OnMouseDown );
			m_hostGadget.OnMouseUp.DoEveryTime( OnMouseUp );
			m_hostGadget.OnMouseMove.DoEveryTime( OnMouseMove );

			// Glyphs are rendered monochrome whenever the default font style is anything other
			// than Normal.
			Graphics.eRenderMode renderMode = (IDE.DefaultFontStyleAA != Graphics.eRenderMode.Normal) ? Graphics.eRenderMode.Mono
					: Graphics.eRenderMode.Normal;

			m_rulerFont = FontManager.GetFont( IDE.DefaultFont, 7,
				IDE.DefaultFontStyle,
				renderMode,
				IDE.DefaultFontStyleName,
				true
				);

			// Offset labels and ruler numbers share one font object.
			m_offsetFont = m_rulerFont;



			// All guide drawing happens through this overlay, which calls RenderSmartGuides each
			// time it renders.
			RenderOverlay = new GUIBase();
			RenderOverlay.LayoutID = new LayoutID( "SmartGuideRenderGadget" );
			RenderOverlay.HandleMouseEvents = false;
			RenderOverlay.OnRender.DoEveryTime( RenderSmartGuides );

			// Clearing the resource on destruction stores the current rulers for it, so another
			// manager showing that resource later can load them.
			m_hostGadget.OnDestroyed.DoEveryTime( ( GUIBase _g ) =>
			{
				AssociatedResource = null;
			} );
		}

		public bool SnappingEnabled
		{
			// Holding the middle mouse button suspends snapping without changing the toggle.
			get => m_bSnappingEnabled && !GUIBase.WindowManager.MouseButtons.HasFlag( eMouseButtons.Middle );
		}

		public void ToggleEnabled()
		{
			Enabled = !Enabled;
			RenderOverlay.RequireRender = true;
		}

		public void ToggleRulerLock()
		{
			RulerLock = !RulerLock;
			// Dropping the hover target means that after unlocking, a fresh mouse move is needed
			// before a ruler can be grabbed.
			if( RulerLock )
				m_overRuler = null;

			RenderOverlay.RequireRender = true;
		}

		public void ToggleSnapping()
		{
			m_bSnappingEnabled = !m_bSnappingEnabled;
		}

		/// <summary>
		/// Restores the three toggles to their defaults; rulers and settings are left as they are.
		/// </summary>
		public void Reset()
        {
			Enabled = true;
			RulerLock = false;
			m_bSnappingEnabled = true;
		}

		// Input handling

		private bool RulersEnabled
		{
			// Rulers accept input only while drawn, enabled and unlocked.
			get => DrawRulers && Enabled && !RulerLock;
		}

		public bool IsDraggingRuler
		{
			get => RulersEnabled && m_dragRuler != null;
		}

		/// <summary>
		/// Tells the host whether pointer input belongs to the rulers: anywhere in either strip
		/// including the corner, during any ruler drag, and over a ruler when the client allows it.
		/// Coordinates are compared directly with the ruler width, so they are relative to the
		/// host's top-left.
		/// </summary>
		public bool BlockInput( float _mousex, float _mousey )
		{
			if( RulersEnabled )
			{
				float dim = kRulerWidth * DPIPixelToScreenConversion;
				if( _mousex < dim || _mousey < dim )
					return true;

				if( m_dragRuler != null )
					return true;

				if( m_overRuler != null )
					return m_sgClient.AllowSmartGuideInput();
			}

			return false;
		}

		/// <summary>
		/// Saves the current list under the resource, or removes the entry when there are no
		/// rulers, so the dictionary holds no empty lists.
		/// </summary>
		void StoreRulers()
        {
			if( m_resourceId != null )
            {
				if( m_rulerLines.Any() )
					ms_storedRulers[m_resourceId] = m_rulerLines;
				else
					ms_storedRulers.Remove( m_resourceId );
            }
        }

		/// <summary>
		/// Takes the stored list if one exists; otherwise the current list stays, which the
		/// AssociatedResource setter has already emptied when a previous resource existed.
		/// </summary>
		void LoadRulers()
        {
			if( m_resourceId != null )
			{
				List<RulerLine> _rw;
				if( ms_storedRulers.TryGetValue( m_resourceId, out _rw ) )
					m_rulerLines = _rw;

				RenderOverlay.RequireRender = true;
			}
        }

		/// <summary>
		/// Converts the overlay's content area corners into the host's child space to get the
		/// visible client rectangle, then draws with both.
		/// </summary>
		void RenderSmartGuides( TimeSpan _deltatime, rect _contentarea )
		{
			if( !DrawRulers && !DrawGuides )
				return;

			m_hostGadget.Layout.ConvertRelativePositionToChildSpace( _contentarea.left, _contentarea.top, out float x0, out float y0 );
			m_hostGadget.Layout.ConvertRelativePositionToChildSpace( _contentarea.right, _contentarea.bottom, out float x1, out float y1 );

			rect renderRect = new rect( x0, y0, x1, y1, false );
			Render( _contentarea, renderRect );
		}

		/// <summary>
		/// Scales by render-to-client, adds the client origin and rounds to whole units. With scale
		/// 0.5 and client x 100, render x 50 gives 125.
		/// </summary>
		private void RenderToClient( float rx, float ry, out float cx, out float cy )
		{
			cx = (float)Math.Round( rx * m_renderToClientScale.x + m_clientRect.x );
			cy = (float)Math.Round( ry * m_renderToClientScale.y + m_clientRect.y );
		}

		/// <summary>
		/// Inverse mapping without rounding: subtract the client origin, then scale by
		/// client-to-render.
		/// </summary>
		private void ClientToRender( float cx, float cy, out float rx, out float ry )
		{
			rx = (cx - m_clientRect.x) * m_clientToRenderScale.x;
			ry = (cy - m_clientRect.y) * m_clientToRenderScale.y;
		}

		private float ClientToRenderX( float cx )
		{
			return (cx - m_clientRect.x) * m_clientToRenderScale.x;
		}
		private float ClientToRenderY( float cy )
		{
			return (cy - m_clientRect.y) * m_clientToRenderScale.y;
		}

		/// <summary>
		/// Maps the top-left corner and scales width and height, building the result from width and
		/// height.
		/// </summary>
		private rect ClientToRender( rect _in )
        {
			return new rect( ClientToRenderX( _in.left ), ClientToRenderY( _in.top ), _in.w * m_clientToRenderScale.x, _in.h * m_clientToRenderScale.y, true );
		}

		/// <summary>
		/// A left press grabs the hovered ruler or, inside a ruler strip, creates a ruler there and
		/// starts dragging it. The top strip makes horizontal rulers at the pointer's client y, the
		/// left strip vertical ones at client x.
		/// </summary>
		public void OnMouseDown( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			if( m_clientRect == null )
				return;

			if( !_buttons.HasFlag( eMouseButtons.Left ) )
				return;

			if( !DrawRulers || !Enabled || RulerLock )
				return;

			point mpos = new point( _mousex, _mousey );

			float rmx, rmy;
			// Ruler values are stored in client units, so the press point is converted before use.
			RenderToClient( _mousex, _mousey, out rmx, out rmy );

			if( m_overRuler != null )
			{
				m_dragRuler = m_overRuler;
			}
			else
			{
				rect hrulerArea = HRulerRect;
				rect vrulerArea = VRulerRect;

				// Start a ruler if we're over one
				if( hrulerArea.Contains( mpos ) )
				{
					RulerLine newruler = new RulerLine( true, rmy, RenderOverlay );
					m_rulerLines.Add( newruler );
					m_dragRuler = newruler;

					SetCursor( kHCursor );
					RenderOverlay.RequireRender = true;
				}
				else if( vrulerArea.Contains( mpos ) )
				{
					RulerLine newruler = new RulerLine( false, rmx, RenderOverlay );
					m_rulerLines.Add( newruler );
					m_dragRuler = newruler;
					SetCursor( kVCursor );
					RenderOverlay.RequireRender = true;
				}
			}

			// For any drag the alignable rectangles are fetched once, so ProcessRulerSnapping can
			// snap the ruler to them, and the ruler is shown in the inspector.
			if( m_dragRuler != null )
			{
				AABoundsList = m_sgClient.GetAlignableItemBounds( false, true );
				InspectorManager.InspectSingle( m_dragRuler );
			}
		}

		/// <summary>
		/// Ends a ruler drag, deleting the ruler when released over its own strip or past the far
		/// edge of the content. Per-drag bounds are cleared on every release, whether or not a
		/// ruler was dragged.
		/// </summary>
		public void OnMouseUp( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			if( m_clientRect == null )
				return;

			if( m_dragRuler != null )
			{
				bool dropDelete = false;
				rect gadgetRect = m_hostGadget.RelativeContentRect;
				float rulerSize = kRulerWidth * DPIPixelToScreenConversion;

				if( !m_dragRuler.Horizontal )
				{
					// A vertical ruler is deleted when released left of the left strip's inner
					// edge or right of the content; a horizontal one when above the top strip's
					// lower edge or below the content.
					if( _mousex < gadgetRect.x + rulerSize || _mousex > gadgetRect.right )
						dropDelete = true;
				}
				else
				{
					if( _mousey < gadgetRect.y + rulerSize || _mousey > gadgetRect.bottom )
						dropDelete = true;
				}

				if( dropDelete )
					m_rulerLines.Remove( m_dragRuler );

				SetCursor( null );
				m_dragRuler = null;

				RenderOverlay.RequireRender = true;
			}

			m_selectionBounds = null;
			m_movedBounds = null;
			m_initialBounds = null;
			AABoundsList = null;
		}

		/// <summary>
		/// Tracks the pointer in client units, then either moves the dragged ruler through snapping
		/// or, with no button held, finds a ruler within grab distance and sets the matching resize
		/// cursor.
		/// </summary>
		public void OnMouseMove( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			if( m_clientRect == null )
				return;

			RenderToClient( _mousex, _mousey, out float xpos, out float ypos );

			point curMousePos = new point( xpos, ypos );
			// The delta is computed only once a previous position exists, so the first move leaves
			// it at zero.
			if( m_mousePos != null )
            {
				m_mousePosDelta.x = curMousePos.x - m_mousePos.x;
				m_mousePosDelta.y = curMousePos.y - m_mousePos.y;
			}

			m_mousePos = curMousePos;

			// Position and delta are updated before this check because ProcessSnapping needs the
			// travel direction for item drags even with rulers off.
			if( RulerLock || !DrawRulers || !Enabled )
				return;

			// if we're dragging something
			float clientMouse, clientPos;

			if( m_dragRuler != null )
			{
				// A horizontal ruler follows the pointer's y, a vertical one its x.
				clientMouse = m_dragRuler.Horizontal ? ypos : xpos;
				clientPos = ProcessRulerSnapping( m_dragRuler, clientMouse );
				m_dragRuler.Value = clientPos;

				RenderOverlay.RequireRender = true;
			}
			else
			{
				RulerLine foundRuler = null;
				bool bAllowInput = ( m_sgClient == null ? true : m_sgClient.AllowSmartGuideInput() );

				if( _buttons == 0 && bAllowInput )
				{ 
					float mdist = m_RulerGrabDist.ToPixels( m_hostGadget ) * m_renderToClientScale.x;
					float ydist = m_RulerGrabDist.ToPixels( m_hostGadget ) * m_renderToClientScale.y;

					// The first ruler in list order within range wins, not the nearest.
					foreach( RulerLine rline in m_rulerLines )
					{
						if( rline.Horizontal )
						{
							if( Math.Abs( ypos - rline.Value ) < ydist )
							{
								foundRuler = rline;
								break;
							}
						}
						else
						{
							if( Math.Abs( xpos - rline.Value ) < mdist )
							{
								foundRuler = rline;
								break;
							}
						}
					}
				}

				m_overRuler = foundRuler;
				SetCursor( m_overRuler == null ? null : m_overRuler.Horizontal ? kHCursor : kVCursor );
			}
		}

		/// <summary>
		/// Snaps a dragged corner point to rulers and item coordinates with no direction filter.
		/// Each snapped axis of _sizeDelta receives the signed distance from the point to its
		/// target; an axis without a match keeps its incoming value. Returns whether either axis
		/// snapped.
		/// </summary>
		public bool ProcessCornerScaleInput( point dragPt, point _sizeDelta )
		{
			if( !SnappingEnabled )
				return false;

			if( SnapTolerance != 0 && dragPt != null )
			{
				ProcessPointSnapping( dragPt );
				if( SnapCandidateX != null )
					_sizeDelta.x = SnapCandidateX.Distance;

				if( SnapCandidateY != null )
					_sizeDelta.y = SnapCandidateY.Distance;
			}

			return SnapCandidateX != null || SnapCandidateY != null;
		}

		/// <summary>
		/// Snaps the moving edges of a resize, measured from m_initialBounds, which is latched at
		/// the first call and cleared by OnMouseUp. A left or top match gives initial minus target,
		/// otherwise target minus initial right or bottom: initial right 100 snapping to 120 gives
		/// _sizeDelta.x 20. _snapDelta is 1 on each snapped axis, 0 otherwise.
		/// </summary>
		public bool ProcessEdgeScaleInput( rect _currentBounds, rect _scaledBounds, point _scaleAxis, point _sizeDelta, point _snapDelta )
		{
			if( !SnappingEnabled )
				return false;

			if( m_initialBounds == null )
				m_initialBounds = _currentBounds;

			m_movedBounds = new rect( _scaledBounds );

			_sizeDelta.x = _sizeDelta.y = 0;
			_snapDelta.x = _snapDelta.y = 0;

			if( SnapTolerance != 0 )
			{
				ProcessSnapping( _currentBounds, m_movedBounds, _scaleAxis );

				if( SnapCandidateX != null )
					_sizeDelta.x = ( SnapCandidateX.TestAxis == 0 ) ? m_initialBounds.left - SnapCandidateX.AlignValue : SnapCandidateX.AlignValue - m_initialBounds.right;

				if( SnapCandidateY != null )
					_sizeDelta.y = ( SnapCandidateY.TestAxis == 0 ) ? m_initialBounds.top - SnapCandidateY.AlignValue : SnapCandidateY.AlignValue - m_initialBounds.bottom;
			}

			_snapDelta.x = ( SnapCandidateX != null ) ? 1 : 0;
			_snapDelta.y = ( SnapCandidateY != null ) ? 1 : 0;

			return _snapDelta.x != 0 || _snapDelta.y != 0;
		}

		/// <summary>
		/// Returns a copy of _testPos with each snapped axis replaced by its target coordinate;
		/// _currentPos turns on the direction filter in ProcessPointSnapping.
		/// </summary>
		public point CalculatePointSnapping( point _testPos, point _currentPos )
		{
			var _outPos = new point( _testPos );
			if( !SnappingEnabled || SnapTolerance == 0 )
				return _outPos;

			ProcessPointSnapping( _testPos, _currentPos );
			if( SnapCandidateX != null )
				_outPos.x = SnapCandidateX.AlignValue;

			if( SnapCandidateY != null )
				_outPos.y = SnapCandidateY.AlignValue;

			return _outPos;
		}

		public point CalculateGridSnapping( point _testPos, point _currentPos )
        {
			return ProcessGridSnap( _testPos, _currentPos );
        }

		/// <summary>
		/// Records the selection and moved bounds for drawing, then replaces the proposed offset on
		/// each snapped axis with one landing the matched coordinate exactly on its target, since
		/// Distance is current minus target. Example: left edge 40, offset 8, target 50: Distance
		/// is -10 and clientX becomes 10.
		/// </summary>
		public void ProcessMoveInput( ref float clientX, ref float clientY, rect aabounds, point _selectionOrigin )
		{
			if( !SnappingEnabled )
				return;

			m_selectionBounds = new rect( aabounds );
			m_selectionOrigin = _selectionOrigin;
			m_movedOrigin = _selectionOrigin == null ? null : new point( _selectionOrigin.x + clientX, _selectionOrigin.y + clientY );
			m_movedBounds = new rect( aabounds.x + clientX, aabounds.y + clientY, aabounds.w, aabounds.h, true );

			if( SnapTolerance != 0 )
			{
				ProcessSnapping( aabounds, m_movedBounds, null, m_selectionOrigin, m_movedOrigin );

				if( SnapCandidateX != null )
					clientX = -SnapCandidateX.Distance;

				if( SnapCandidateY != null )
					clientY = -SnapCandidateY.Distance;
			}
		}

		/// <summary>
		/// Fills left, centre and right into _xpos and top, centre and bottom into _ypos; both
		/// arrays need at least three entries.
		/// </summary>
		private void GetAxisCoords( rect _rect, float[] _xpos, float[] _ypos )
		{
			_xpos[0] = _rect.left;
			_xpos[2] = _rect.right;
			_xpos[1] = ( _xpos[0] + _xpos[2] ) * 0.5f;

			_ypos[0] = _rect.top;
			_ypos[2] = _rect.bottom;
			_ypos[1] = ( _ypos[0] + _ypos[2] ) * 0.5f;
		}

		/// <summary>
		/// Row 0 gets left, centre and right, row 1 top, centre and bottom; a fourth column, where
		/// the array has one, is left for an origin.
		/// </summary>
		private void GetAxisCoords2( rect _rect, float[,] _pos )
		{
			_pos[0, 0] = _rect.left;
			_pos[0, 1] = ( _rect.left + _rect.right ) * 0.5f;
			_pos[0, 2] = _rect.right;

			_pos[1, 0] = _rect.top;
			_pos[1, 1] = ( _rect.top + _rect.bottom ) * 0.5f;
			_pos[1, 2] = _rect.bottom;
		}

		// ProcessRulerSnapping
		// Align to guides and ruler boundaries
		private float ProcessRulerSnapping( RulerLine _ruler, float _inputValue )
		{
			if( !SnappingEnabled )
				return _inputValue;

			m_sgClient.GetGridSnapParams( out float hsize, out float vsize );
			float gridSnap = _ruler.Horizontal ? vsize : hsize;
			bool bSnapGrid = gridSnap != 0;
			bool bSnapGadget = AABoundsList != null && m_settings.SnapRulers;

			if( !bSnapGrid && !bSnapGadget )
				return _inputValue;

			float outValue = _inputValue;
			float tolerance = SnapTolerance * DPIPixelToScreenConversion;
			float[] ftolerance = new float[] { tolerance * m_renderToClientScale.x, tolerance * m_renderToClientScale.y };
			 float[] fdist = new float[] { ftolerance[0], ftolerance[1] };
			float threshhold = 0.1f;
 
			// Horizontal rulers compare against y coordinates (row 1), vertical ones against x
			// (row 0).
			int snapAxis = _ruler.Horizontal ? 1 : 0;
			float thisAlign = _ruler.Value;
			// Direction of travel: +1 when the input is past the current value, -1 before it, 0
			// when equal.
			int sign = Math.Sign( _inputValue - thisAlign );

			// test object edges first
			if( bSnapGadget )
			{
				float[,] _axes = new float[2, 3];
				foreach( rect bounds in AABoundsList )
				{
					GetAxisCoords2( bounds, _axes );
					for( int j = 0; j < 3; j++ )
					{
						float testVal = _axes[snapAxis, j];
						float offset = testVal - _inputValue;
						float adist = Math.Abs( offset );
						if( adist < fdist[snapAxis] )
                        {
							if( Math.Abs( thisAlign - testVal ) < threshhold || sign == Math.Sign( offset ) )
							{
								fdist[snapAxis] = adist;
								outValue = testVal;
							}
						}
					}
				}
			}

			// find neighbouring grid spaces
			if( bSnapGrid )
			{
				// Grid lines below and above the input. Spacing 10, input 27, ruler at 20,
				// tolerance 8: 20 is 7 away and accepted because the ruler sits on it, then 30 is
				// 3 away and ahead, so the result is 30.
				float high = (float)Math.Floor( _inputValue / gridSnap ) * gridSnap;
				float low = (float)Math.Ceiling( _inputValue / gridSnap ) * gridSnap;
				float[] _testVals = new float[] { high, low };
				for( int i = 0; i < 2; i++ )
				{
					float testVal = _testVals[i];
					float offset = testVal - _inputValue;
					float adist = Math.Abs( offset );
					if( adist < fdist[snapAxis] )
					{
						if( Math.Abs( thisAlign - testVal ) < threshhold || sign == Math.Sign( offset ) )
						{
							fdist[snapAxis] = adist;
							outValue = testVal;
						}
					}
				}
			}

			return outValue;
		}

		/// <summary>
		/// Snaps each axis of _inputPos separately to the nearer grid line within tolerance, with
		/// the same direction rule as ruler snapping and _currentPos as the previous position.
		/// </summary>
		private point ProcessGridSnap( point _inputPos, point _currentPos )
        {
			point _outPos = new point( _inputPos );

			m_sgClient.GetGridSnapParams( out float hsize, out float vsize);
			float tolerance = SnapTolerance * DPIPixelToScreenConversion;
			float[] ftolerance = new float[] { tolerance * m_renderToClientScale.x, tolerance * m_renderToClientScale.y };
			float[] fdist = new float[] { ftolerance[0], ftolerance[1] };
			float threshhold = 0.1f;

			for( int snapAxis = 0; snapAxis < 2; ++snapAxis )
			{
				float cPos = ( snapAxis == 0 ? _inputPos.x : _inputPos.y );
				float gridSnap = ( snapAxis == 0 ? hsize : vsize );
				float pPos = ( snapAxis == 0 ? _currentPos.x : _currentPos.y );

				int sign = Math.Sign( cPos - pPos );

				// find neighbouring grid spaces
				float high = (float)Math.Floor( cPos / gridSnap ) * gridSnap;
				float low = (float)Math.Ceiling( cPos / gridSnap ) * gridSnap;
				float[] _testVals = new float[] { high, low };

				for( int i = 0; i < 2; i++ )
				{
					float testVal = _testVals[i];
					float offset = testVal - cPos;
					float adist = Math.Abs( offset );
					if( adist < fdist[snapAxis] )
					{
						if( Math.Abs( pPos - testVal ) < threshhold || sign == Math.Sign( offset ) )
						{
							fdist[snapAxis] = adist;
							if( snapAxis == 0 )
								_outPos.x = testVal;
							else
								_outPos.y = testVal;
						}
					}
				}
			}

			return _outPos;
		}


		/// <summary>
		/// ProcessPointSnapping
		///     calculate if a point is 'near' an alignment axis in multiple permutations
		///	( ruler_x, ruler_y,
		///	  aligned_x, aligned_y,
		///	  array aligned_x[] * array,
		///	  array aligned_y[] }
		///   
		/// </summary>
		/// <param name="_testPt"></param>
		/// <param name="_currentPos"></param>
		private void ProcessPointSnapping( point _testPt, point _currentPos = null)
		{
			var alignments = new AlignmentInfo[2];


			// Without a current position there is no direction filter and any target within
			// tolerance may be taken.
			int[] sign = null;
			float[] cPos = null;

			if( _currentPos != null )
			{
				sign = new int[] { Math.Sign( _testPt.x - _currentPos.x ), Math.Sign( _testPt.y - _currentPos.y ) };
				cPos = new float[] { _currentPos.x, _currentPos.y };
			}

			float tolerance = SnapTolerance * DPIPixelToScreenConversion;
			// Tolerance per axis in client units; fdist shrinks to the best distance found so far.
			float[] ftolerance = new float[] { tolerance * m_renderToClientScale.x, tolerance * m_renderToClientScale.y };
			 float[] fdist = new float[] { ftolerance[0], ftolerance[1] };

 
			float threshhold = 0.1f;

			float[] xy = new float[] { _testPt.x, _testPt.y };

			
			// Rulers are tested first; an item coordinate must be strictly closer to replace a
			// ruler match because both share fdist.
			if( DrawRulers )
			{ 
				foreach( RulerLine ruler in m_rulerLines )
				{
					int axis = ruler.Horizontal ? 1 : 0;
					float offset = ruler.Value - xy[axis];
					float adist = Math.Abs( offset );
					if( adist < fdist[axis] )
                    {
						bool bTest = true;
						if( cPos != null )
							bTest = Math.Abs( cPos[axis] - ruler.Value ) < threshhold || sign[axis] == Math.Sign( offset );

						if( bTest )
						{
							fdist[axis] = adist;
							// Distance is target minus point, so adding it to the point lands
							// exactly on the ruler.
							alignments[axis] = new AlignmentInfo( ruler, offset, 0 );
						}
					}
				}
			}

			if( AABoundsList != null && DrawGuides )
			{
				float[,] _axes = new float[2, 3];

				foreach( rect bounds in AABoundsList )
				{
					GetAxisCoords2( bounds, _axes );
					for( int i = 0; i < 2; i++ )
					{
						for( int j = 0; j < 3; j++ )
						{
							float testVal = _axes[i, j];
							float offset = testVal - xy[i];
							float adist = Math.Abs( offset );
							if( adist < fdist[i] )
							{
								bool bTest = true;
								if( cPos != null )
									bTest = Math.Abs( cPos[i] - testVal ) < threshhold || sign[i] == Math.Sign( offset );

								if( bTest )
								{
									fdist[i] = adist;
									alignments[i] = new AlignmentInfo( bounds, testVal, offset, j, 0 );
								}

							}
						}
					}
				}
			}

			SnapCandidateX = alignments[0];
			SnapCandidateY = alignments[1];
		}
		/// <summary>
		/// ProcessSnapping
		/// 
		/// test if edges or origins are 'close' to an alignment axis
		/// </summary>
		/// <param name="_testRect"></param>
		/// <param name="_scaleDir"></param>
		private void ProcessSnapping( rect _currentRect, rect _testRect, point _scaleDir, point _currentOrigin = null, point _movedOrigin = null )
		{
			// Compares the moved rectangle's coordinates with every item coordinate and ruler,
			// keeping the closest match per axis. A match counts when the unmoved coordinate
			// already lies within the threshold of the target, or when the target lies in the
			// direction the mouse last moved.
			bool bScaling = _scaleDir != null;

			var alignments = new AlignmentInfo[2];
			int[] sign = new int[] { Math.Sign( m_mousePosDelta.x ), Math.Sign( m_mousePosDelta.y ) };
			float[] scaleDir = bScaling ? new float[] { _scaleDir.x, _scaleDir.y } : null;

			float[,] testAxes = new float[2, 4];
			float[,] boundsAxes = new float[2, 3];
			float[,] currentAxes = new float[2, 4];

			GetAxisCoords2( _currentRect, currentAxes );
			GetAxisCoords2( _testRect, testAxes );

			int[] boundsMax = new int[2] { 3, 3 };

			// Add origin if necessary
			if( !bScaling && _movedOrigin != null )
			{
				float[] origin = new float[] { _currentOrigin.x, _currentOrigin.y };
				float[] m_movedOriginArray = new float[] { _movedOrigin.x, _movedOrigin.y };

				float minOriginDist = MinOriginDist;

				for( int i = 0; i < 2; i++ )
				{
					const int numBounds = 3;

					bool _bOriginTest = true;
					for( int j = 0; j < numBounds; j++ )
					{
						if( Math.Abs( origin[i] - currentAxes[i, j] ) <= minOriginDist )
							_bOriginTest = false;
					}
					if( _bOriginTest )
					{
						currentAxes[i, 3] = origin[i];
						testAxes[i, 3] = m_movedOriginArray[i];

						boundsMax[i] = 4;
					}

				}
			}

			float tolerance = SnapTolerance * DPIPixelToScreenConversion;
			float[] ftolerance = new float[] { tolerance * m_renderToClientScale.x, tolerance * m_renderToClientScale.y };

			// When scaling, each axis tolerance is weighted by the absolute scale direction; an
			// axis under 0.1 gets -1, which no distance can meet, so it never snaps.
			if( bScaling )
			{
				float sdx = Math.Abs( _scaleDir.x );
				float sdy = Math.Abs( _scaleDir.y );
				ftolerance[0] = sdx >= 0.1f ? ftolerance[0] * sdx : -1.0f;
				ftolerance[1] = sdy >= 0.1f ? ftolerance[1] * sdy : -1.0f;
			}

			float[] fdist = new float[] { ftolerance[0], ftolerance[1] };

			// Scaling accepts a target up to 1 unit from the unmoved coordinate regardless of
			// direction, moving only 0.1.
			float threshhold = bScaling ? 1.0f : 0.1f;

			if( AABoundsList != null && DrawGuides )
			{
				foreach( var bounds in AABoundsList )
				{
					GetAxisCoords2( bounds, boundsAxes );
					for( int i = 0; i < 2; i++ )
					{
						for( int k = 0; k < boundsMax[i]; k++ )
						{
							// When scaling the centre is skipped and only the moving edge is
							// tested: a positive direction moves the right or bottom edge, a
							// negative one the left or top.
							if( bScaling && k == 1 )
								continue;

							// special case, scaled from left/; n right edge is excluded
							if( bScaling && k == 0 && scaleDir[i] >= 0.0f )
								continue;

							if( bScaling && k == 2 && scaleDir[i] <= 0.0f )
								continue;

							for( int j = 0; j < 3; j++ )
							{
								float offset = testAxes[i, k] - boundsAxes[i, j];
								float adist = Math.Abs( offset );
								if( adist <= fdist[i] )
								{
									// Distance is taken from the unmoved coordinate, which
									// ProcessMoveInput negates to get the final offset.
									float offsetDist = currentAxes[i, k] - boundsAxes[i, j];

									// -sign(offset) is the direction from the moved coordinate to
									// the target, so it equals the mouse direction when the target
									// lies ahead.
									if( Math.Abs( offsetDist ) < threshhold || sign[i] == -Math.Sign( offset ) )
									{
										fdist[i] = adist;
										alignments[i] = new AlignmentInfo( bounds, boundsAxes[i, j], offsetDist, j, k );
									}
								}
							}
						}
					}
				}
			}				

			// Rulers run after items with a strict comparison, so they replace an item match only
			// when closer; centres and origins are never snapped to rulers.
			if( DrawRulers )
            {
				foreach( RulerLine ruler in m_rulerLines )
				{
					int axis = ruler.Horizontal ? 1 : 0;

					for( int k = 0; k < 3; k++ )
					{
						if( k == 1 )
							continue;

						// special case, scaled from left/; n right edge is excluded
						if( bScaling && k == 0 && scaleDir[axis] >= 0.0f )
							continue;

						if( bScaling && k == 2 && scaleDir[axis] <= 0.0f )
							continue;

						float offset = testAxes[axis, k] - ruler.Value;
						float adist = Math.Abs( offset );
						if( adist < fdist[axis] )
						{
							float offsetDist = currentAxes[axis, k] - ruler.Value;

							if( Math.Abs( offsetDist ) < threshhold || sign[axis] == -Math.Sign( offset ) )
							{
								fdist[axis] = adist;
								alignments[axis] = new AlignmentInfo( ruler, offsetDist, k );
							}
						}
					}
				}
			}

			SnapCandidateX = alignments[0];
			SnapCandidateY = alignments[1];
		}

		/// <summary>
		/// True when the origin on axis dim is farther than MinOriginDist from all three
		/// coordinates of that row.
		/// </summary>
		private bool TestOriginAxis( int dim, float[,] boundsAxes, float[] _origin )
        {
			float minOriginDist = MinOriginDist;

			bool _bOriginTest = true;
			for( int j = 0; j < 3; j++ )
			{
				if( Math.Abs( _origin[dim] - boundsAxes[dim, j] ) <= minOriginDist )
					_bOriginTest = false;
			}

			return _bOriginTest;
		}



		/// <summary>
		/// Fills AlignedX and AlignedY with every item coordinate lying within ms_epsilon of the
		/// selection's edges, centre or origin, and records the selection for Render. Does nothing,
		/// leaving the previous lists, when there are no bounds or no rectangle.
		/// </summary>
		public void CalculateAlignments( rect _currentRect, point _selectionOrigin = null )
		{
			if( AABoundsList == null || _currentRect == null )
				return;

			m_selectionBounds = _currentRect;
			m_selectionOrigin = _selectionOrigin;

			float[,] currentAxes = new float[2, 4];
			float[,] boundsAxes = new float[2, 3];
			int[] boundsMax = new int[2] { 3, 3 };
			GetAxisCoords2( _currentRect, currentAxes );

			for( int i = 0; i < 4; i++ )
			{
				AlignedX[i].Clear();
				AlignedY[i].Clear();
			}
			// Add origin if necessary

			if( _selectionOrigin != null )
			{
				float[] origin = new float[] { _selectionOrigin.x, _selectionOrigin.y };

				for( int i = 0; i < 2; i++ )
				{
					if( TestOriginAxis( i, currentAxes, origin ) )
					{
						boundsMax[i] = 4;
						currentAxes[i, 3] = origin[i];
					}
				}
			}

			// A zero-size selection is treated as a point: only its top-left is tested and any
			// origin is dropped.
			if( _currentRect.w == 0 && _currentRect.h == 0 )
				boundsMax[0] = boundsMax[1] = 1;


			foreach( var bounds in AABoundsList )
			{
				GetAxisCoords2( bounds, boundsAxes );
				for( int i = 0; i < 2; i++ )
				{
					List<AlignmentInfo>[] dst = i == 0 ? AlignedX : AlignedY;

					for( int k = 0; k < boundsMax[i]; k++ )
					{
						for( int j = 0; j < 3; j++ )
						{
							float offset = currentAxes[i, k] - boundsAxes[i, j];
							if( Math.Abs( offset ) < ms_epsilon )
								dst[k].Add( new AlignmentInfo( bounds, boundsAxes[i, j], offset, j, k ) );
						}
					}
				}
			}
		}

		/// <summary>
		/// Picks the first step from 10, 25, 50, 100, 250 up to 50000 that exceeds the length per
		/// tick. Length 1000 with 10 ticks gives 100 per tick, so 250. Returns -1 when nothing is
		/// larger, including a zero count, where the float division gives infinity.
		/// </summary>
		private int GetTickInterval( float _len, int _count )
		{
			float _tickLen = _len / _count;
			int[] _yardsticks = new int[] { 10, 25, 50 };
			for( int sc = 1; sc <= 1000; sc *= 10 )
			{
				for( int i = 0; i < _yardsticks.Length; i++ )
				{
					if( _tickLen < _yardsticks[i] * sc )
						return _yardsticks[i] * sc;
				}
			}

			return -1;
		}

		/// <summary>
		/// Draws both ruler backgrounds, then collects tick lines into one line list while drawing
		/// labels, and covers the corner last.
		/// </summary>
		private void RenderRulers( rect _area, rect _clientRect )
		{
			float rsscale = kRulerWidth * DPIPixelToScreenConversion;

			float majorTickSize = kMajorTickSize * DPIPixelToScreenConversion;

			Scene.DrawQuad( _area.x, _area.y, _area.w, rsscale, RulerBGColour, null );
			Scene.DrawQuad( _area.x, _area.y, rsscale, _area.h, RulerBGColour, null);

			PrimitiveBuilder<VertexFormatXYC> pb = new PrimitiveBuilder<VertexFormatXYC>( ePrimType.LineList, 100, "SmartGuideManager::Render" );

			try
			{
				float clientXScale = m_clientToRenderScale.x;
				float clientYScale = m_clientToRenderScale.y;

				// using the target resource size estimate the number of 25, 50 or 100 pixel increments there should be in the given space
				int dist = (int)( 40.0f * DPIPixelToScreenConversion );
				float minorsz = kMinorTickSize * DPIPixelToScreenConversion;
				float majorsz = majorTickSize;
				// Aims for one labelled interval per 40 DPI pixels of ruler.
				int tickdist = GetTickInterval( _clientRect.w, (int)_area.w / dist );
				if( tickdist > 0 )
				{
					float cactuallylength = tickdist * clientXScale;
					// Offset from the left of the visible region to the first multiple of
					// tickdist. Client x 130 with step 50 gives 20, first label 150; client x -130
					// gives 30, first label -100, shown as 100.
					float xInitial = Math.Abs( _clientRect.x % tickdist );
					if( _clientRect.x > 0 )
						xInitial = tickdist - xInitial;

					float clientX = (float)Math.Floor( _clientRect.x + xInitial );
					float xpos = _area.x + xInitial * clientXScale;

					float ybottom = _area.y + rsscale;

					FontTTFforDPI tfont = m_rulerFont.FontForCurrentDPI();

					for( float curx = xpos; curx < _area.w; curx += cactuallylength )
					{
						pb.AddXYC( curx, _area.y, RulerTickColour );
						pb.AddXYC( curx, _area.y + rsscale, RulerTickColour );

						const int _ticks = 6;
						float scaledxdist = cactuallylength / _ticks;
						// Five inner ticks split each interval into six; the third, at the
						// midpoint, uses the major length.
						for( int i = 1; i < _ticks; i++ )
						{
							float thisx = curx + scaledxdist * i;
							float thissz = ( i == 3 ) ? majorsz : minorsz;

							pb.AddXYC( thisx, ybottom - thissz, RulerTickColour );
							pb.AddXYC( thisx, ybottom, RulerTickColour );
						}

						TextRenderer.DrawText( Math.Abs( clientX ).ToString(), curx + 2, ybottom - minorsz + 1, tfont,
							SolbeTec.Graphics.eFontAlign.Left, SolbeTec.Graphics.eFontAlign.Left, RulerTextColour );

						clientX += tickdist;
					}
				}

				tickdist = GetTickInterval( _clientRect.h, (int)_area.h / dist );
				if( tickdist > 0 )
				{
					float cactuallydist = tickdist * clientYScale;
					float yInitial = Math.Abs( _clientRect.y % tickdist );
					if( _clientRect.y > 0 )
						yInitial = tickdist - yInitial;

					float clientY = (float)Math.Floor( _clientRect.y + yInitial );

					float ypos = _area.y + yInitial * clientYScale;
					float textdist = 2 * DPIPixelToScreenConversion;
					float xright = _area.x + rsscale;

					for( float cury = ypos; cury < _area.h; cury += cactuallydist )
					{
						pb.AddXYC( _area.x, cury, RulerTickColour );
						pb.AddXYC( _area.x + rsscale, cury, RulerTickColour );

						const int _ticks = 6;
						float scaledydist = cactuallydist / _ticks;
						for( int i = 1; i < _ticks; i++ )
						{
							float thisy = cury + scaledydist * i;
							float thissz = ( i == 3 ) ? majorsz : minorsz;
							pb.AddXYC( xright - thissz, thisy, RulerTickColour );
							pb.AddXYC( xright, thisy, RulerTickColour );

						}

						// The left ruler's labels are written one character per row down the
						// strip.
						RenderVerticalText( Math.Abs( clientY ).ToString(), textdist, cury, m_rulerFont, RulerTextColour );

						clientY += tickdist;
					}
				}

				// Ruler outlines
				pb.AddXYC( _area.x, _area.y + rsscale, RulerTickColour ); pb.AddXYC( _area.right, _area.y + rsscale, RulerTickColour );
				pb.AddXYC( _area.x + rsscale, _area.y, RulerTickColour ); pb.AddXYC( _area.x + rsscale, _area.bottom, RulerTickColour );
			}
			catch( Exception _ex )
			{
				Console.WriteLine( "RenderRulers exception:{0}", _ex.Message );
			}

			// End is reached whether or not building threw, after the exception is written to the
			// console.
			pb.End( true );

			// ruler corner overlap
			Scene.DrawQuad( _area.x, _area.y, rsscale - 1, rsscale - 1, RulerCornerColour, null );
		}

		/// <summary>
		/// Draws each character on its own row, stepping down by 70% of the font height.
		/// </summary>
		private void RenderVerticalText( string text, float _x, float _y, FontTTF _font, Colour _colour )
		{
			FontTTFforDPI tFont = _font.FontForCurrentDPI();
			int vertOffset = (int)( tFont.FontHeight * 0.7f );
			foreach( Char _c in text )
			{
				TextRenderer.DrawText( _c.ToString(), _x, _y, tFont, eFontAlign.Left, eFontAlign.Bottom, _colour );
				_y += vertOffset;
			}
		}

		/// <summary>
		/// Draws every ruler as a line from the ruler strip to the far edge, in the locked colour
		/// while rulers are locked, then a value label near the pointer for a dragged ruler.
		/// </summary>
		private void RenderRulerLines( rect _area, rect _clientRect )
		{
			PrimitiveBuilder<VertexFormatXYC> pb = new PrimitiveBuilder<VertexFormatXYC>( ePrimType.LineList, 100, "SmartGuideManager::Render" );

			float rssize = kRulerWidth * DPIPixelToScreenConversion;
			float clientXScale = m_clientToRenderScale.x;
			float clientYScale = m_clientToRenderScale.y;

			var rcolour = RulerLock ? RulerLockedColour : RulerLineColour;
			foreach( RulerLine l in m_rulerLines )
			{
				if( l.Horizontal )
				{
					// Client value to render position relative to the area; lines start one ruler
					// width in so they begin at the strip's edge.
					float rlY = ( l.Value - _clientRect.y ) * clientYScale;
					pb.AddXYC( rssize, rlY, rcolour );
					pb.AddXYC( _area.right, rlY, rcolour );
				}
				else
				{
					float rlx = ( l.Value - _clientRect.x ) * clientXScale;
					pb.AddXYC( rlx, rssize, rcolour );
					pb.AddXYC( rlx, _area.bottom, rcolour );
				}
			}

			pb.End( true );

			if( m_dragRuler != null )
			{
				// The label sits beside the pointer along the ruler, so the pointer is read from
				// the window and converted into the overlay's space.
				RenderOverlay.Layout.ConvertScreenPositionToRelative( GUIBase.WindowManager.MouseX, GUIBase.WindowManager.MouseY, out float mx, out float my );
				float tx, ty;
				if( m_dragRuler.Horizontal )
				{
					tx = mx + m_rulerTextOffset * DPIPixelToScreenConversion;
					ty = ClientToRenderY( m_dragRuler.Value );
				}
				else
				{
					tx = ClientToRenderX( m_dragRuler.Value );
					ty = my - m_rulerTextOffset * DPIPixelToScreenConversion;
				}

				// The label shows the ruler value rounded to a whole client unit.
				string vals = ( (int)Math.Round( m_dragRuler.Value ) ).ToString();

				float w, h;
				FontTTFforDPI tnFont = m_offsetFont.FontForCurrentDPI();
				tnFont.MeasureString( vals, out w, out h );

				float overshoot = 4 * DPIPixelToScreenConversion;
				if( m_dragRuler.Horizontal )
				{
					Scene.DrawQuad( tx - overshoot, ty - h * 0.5f - overshoot, w + overshoot * 2, h + overshoot * 2, new Colour( 0x80000000 ), null );
					TextRenderer.DrawText( vals, tx, ty, tnFont, eFontAlign.Left, eFontAlign.Middle, null );
				}
				else
				{
					Scene.DrawQuad( tx - w * 0.5f - overshoot, ty - h * 0.5f - overshoot, w + overshoot * 2, h + overshoot * 2, new Colour( 0x80000000 ), null );
					TextRenderer.DrawText( vals, tx, ty, tnFont, eFontAlign.Centre, eFontAlign.Middle, null );
				}
			}
		}

		/// <summary>
		/// Records the visible client rectangle and scale factors, draws rulers and ruler lines,
		/// then boxes for the selection and alignable items, guide lines through aligned
		/// coordinates and offset lines to the nearest item on each side. Returns at once for an
		/// empty client rectangle.
		/// </summary>
		public void Render( rect _area, rect _clientRect )
		{
			if( _clientRect.w <= 0 || _clientRect.h <= 0 )
				return;

			m_clientRect = _clientRect;
            m_clientToRenderScale.x = _area.w / m_clientRect.w;
            m_clientToRenderScale.y = _area.h / m_clientRect.h;
			m_renderToClientScale.x = 1.0f / m_clientToRenderScale.x;
			m_renderToClientScale.y = 1.0f / m_clientToRenderScale.x;

            // Ruler strips stay visible while disabled; only the ruler lines and guides are
            // hidden.
            if ( DrawRulers )
			{
                if (Enabled)
                {
					RenderRulerLines( _area, _clientRect );
				}

				// Strips are drawn after the ruler lines, so they cover any line lying inside a
				// strip.
				RenderRulers( _area, _clientRect );

			}

			if( !Enabled )
				return;

			if( m_selectionBounds != null )
			{
				if( m_bRenderTargetBounds || m_bRenderTestBounds )
				{
					rect srmb = ClientToRender( m_selectionBounds );

					Colour bndscolour = m_bRenderTestBounds ? Colour.Green : BoundsColour;
					Scene.DrawBox( srmb.x, srmb.y, srmb.w, srmb.h, bndscolour, null );
				}
			}

			if( AABoundsList != null && AABoundsList.Any() )
			{
				if( m_bRenderTargetBounds )
				{
					foreach( rect bounds in AABoundsList )
					{
						rect rbounds = ClientToRender( bounds );
						Scene.DrawBox( rbounds.left, rbounds.top, rbounds.w, rbounds.h, BoundsColour, null );
					}
				}

				// With no selection or guides off nothing further is drawn and no builder is
				// created.
				if( m_selectionBounds == null || !DrawGuides )
					return;

				PrimitiveBuilder<VertexFormatXYC> pb = new PrimitiveBuilder<VertexFormatXYC>( ePrimType.LineList, 100, "SmartGuideManager::Render" );

				rect rmb = m_selectionBounds;
				rect rSelectBnds = ClientToRender( m_selectionBounds );

				float[] testVals = new float[2];
				float[] vals = new float[2];

				// Axis 0 draws horizontal guides from AlignedY, spanning the selection and matched
				// items along x; axis 1 draws vertical guides from AlignedX.
				for( int axis = 0; axis < 2; axis++ )
				{
					float[] minmax = new float[] { float.MaxValue, float.MaxValue };
					AlignmentInfo[] best = new AlignmentInfo[2];

					if( axis == 0 )
					{
						testVals[0] = rmb.left;
						testVals[1] = rmb.right;
					}
					else
					{
						testVals[0] = rmb.top;
						testVals[1] = rmb.bottom;
					}

					for( int pos = 0; pos < 4; pos++ )
					{
						// Each guide starts as the selection's span and widens to cover every item
						// aligned at this coordinate.
						float minp = testVals[0];
						float maxp = testVals[1];

						List<AlignmentInfo>[] aligned = axis == 0 ? AlignedY : AlignedX;

						if( aligned[pos].Any() )
						{
							float align = 0;
							foreach( AlignmentInfo alignment in aligned[pos] )
							{
								rect tpbds = alignment.TargetRect;
								if( axis == 0 )
								{
									vals[0] = tpbds.left;
									vals[1] = tpbds.right;
								}
								else
								{
									vals[0] = tpbds.top;
									vals[1] = tpbds.bottom;
								}

								minp = Math.Min( minp, vals[0] );
								maxp = Math.Max( maxp, vals[1] );
								align = alignment.AlignValue;

								// Gaps along the guide: 0 and 1 measure from the selection's left
								// or top to an item's near and far side, 2 and 3 from the
								// selection's right or bottom. Selection left 100, item right 80
								// gives deltas[1] 20.
								float[] deltas = new float[] { 0, 0, 0, 0 };
								deltas[0] = testVals[0] - vals[0];
								deltas[1] = testVals[0] - vals[1];
								deltas[2] = vals[0] - testVals[1];
								deltas[3] = vals[1] - testVals[1];

								for( int i = 0; i < 4; i++ )
								{
									int mode = i / 2;
									// Only positive gaps count, and each side keeps its smallest,
									// so best[0] is the nearest item before the selection and
									// best[1] the nearest after it.
									if( deltas[i] > 0 && deltas[i] < minmax[mode] )
                                    {
										minmax[mode] = deltas[i];
										best[mode] = alignment;
                                    }
								}
							}

							DrawHVLine( minp, maxp, align, axis == 0, GuideAxisColour, pb );
						}
					}

					for( int i = 0; i < 2; i++ )
					{
						if( best[i] != null )
						{
							float mindist = minmax[i];
							float val = best[i].AlignValue;
							float posOrigin = testVals[i];
							// The offset line runs from the selection edge outward by the gap,
							// backwards for the leading side, forwards for the trailing one.
							float posOffset = ( ( i & 1 ) == 0 ) ? posOrigin - mindist : posOrigin + mindist;

							DrawOffsetLine( posOrigin, posOffset, val, axis == 0, mindist, pb );
						}
					}
				}
				pb.End( true );
			}
		}

		/// <summary>
		/// Takes client coordinates and adds one line, horizontal at y = val from min to max or
		/// vertical at x = val.
		/// </summary>
		private void DrawHVLine( float min, float max, float val, bool bHorizontal, Colour colour, PrimitiveBuilder<VertexFormatXYC> prim )
		{
			if( bHorizontal )
			{
				float x0 = ClientToRenderX( min );
				float x1 = ClientToRenderX( max );
				float y = ClientToRenderY( val );

				DrawLine( x0, y, x1, y, colour, prim );
			}
			else
			{
				float y0 = ClientToRenderY( min );
				float y1 = ClientToRenderY( max );
				float x = ClientToRenderX( val );

				DrawLine( x, y0, x, y1, colour, prim );
			}
		}

		/// <summary>
		/// Like DrawHVLine in the offset colour, labelled at its midpoint with the gap rounded to
		/// whole client units.
		/// </summary>
		private void DrawOffsetLine( float min, float max, float val, bool bHorizontal, float dist, PrimitiveBuilder<SolbeTec.Graphics.VertexFormatXYC> prim )
		{
			FontTTFforDPI tFont = m_offsetFont.FontForCurrentDPI();
			int distPix = (int)Math.Round( dist );
			if( bHorizontal )
			{
				float x0 = ClientToRenderX( min );
				float x1 = ClientToRenderX( max );
				float y = ClientToRenderY( val );

				DrawLine( x0, y, x1, y, GuideOffsetColour, prim );

				float xcentre = ( x0 + x1 ) * 0.5f;
				TextRenderer.DrawText( distPix.ToString(), xcentre, y, tFont, eFontAlign.Centre, eFontAlign.Left, GuideOffsetColour );
			}
			else
			{
				float y0 = ClientToRenderY( min );
				float y1 = ClientToRenderY( max );
				float x = ClientToRenderX( val );

				DrawLine( x, y0, x, y1, GuideOffsetColour, prim );

				float ycentre = ( y0 + y1 ) * 0.5f;
				TextRenderer.DrawText( distPix.ToString(), x, ycentre, tFont, eFontAlign.Right, eFontAlign.Middle, GuideOffsetColour );
			}
		}

		/// <summary>
		/// Adds the two end points to the caller's line list; nothing is drawn until the caller
		/// ends the builder.
		/// </summary>
		private void DrawLine( float x0, float y0, float x1, float y1, Colour colour, PrimitiveBuilder<VertexFormatXYC> prim )
		{
			prim.AddXYC( x0, y0, colour );
			prim.AddXYC( x1, y1, colour );
		}
	}
}
