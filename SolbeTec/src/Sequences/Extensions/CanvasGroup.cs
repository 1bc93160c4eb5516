using System;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Graphics;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using AnimCurve = SolbeTec.GUI.Gadgets.Sequences.AnimCurve;
using IconTTF = global::Graphics.IconTTF;



namespace SolbeTec.Sequences.Extensions
{
	// -------------------------------------------------------------------------
	/// <summary>
	/// A Canvas item to support the group track, which itself doesn't do anything
	/// visually but for the selection process.
	/// </summary>
	public class CanvasGroup : CanvasItem
	{
		// ---------------------------------------------------------------------
		// Member data.
		// ---------------------------------------------------------------------
		private IconTTF                 m_icon                  = null;
		
		
		
		// ---------------------------------------------------------------------
		// Public properties.
		// ---------------------------------------------------------------------
		public override IInspectable    InspectableObject
		{
			// The inspectable is created lazily on first request and then cached.
			get
			{
				if (m_inspectableItem == null)
				{
					// Group items use CItemInspectable, while the clipping mask uses the base
					// inspectable.
					m_inspectableItem = new CItemInspectable(this);
				}
				return m_inspectableItem;
			}
		}
		

		
		// ---------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="_canvas">The canvas our track is attached to.</param>
        /// <param name="_track">The track data we are mirroring.</param>
        /// <param name="_sequence">The sequence the track belongs to.</param>
        public CanvasGroup(SequenceCanvas _canvas, GMGroupTrack _track, GMSequence _sequence)
            : base(_canvas, _track, null, _sequence)
        { 
        	// load icon
        	if (_canvas.NestedSequence == false)
        	{
	        	// The folder icon is loaded only outside nested sequences, and its size scales
	        	// with DPI: 13 pixels becomes 26 at a conversion of 2.
	        	m_icon 			= new IconTTF("asset_type_icon_font", "AT_icon_default_folder");
				m_icon.FontSize = (int) (13 * GUILayout.DPIPixelToScreenConversion);
			}
			// Gizmos are enabled only when an icon exists, which matches the null checks in both
			// render methods.
			EnableGizmoRendering = (m_icon != null);			
		}
       
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Associate a resource ID that lives in IDE land to the element.
		/// We don't use this, so return null.
		/// </summary>
		/// <returns>An appropriate resource ID.</returns>
        public override ResourceBase GetResourceId()
        {
			return null;
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Called when the user has changed the value and the canvas has
		/// been instructed to remember the state. The capacity is provided
		/// for us to do so.
		/// </summary>
        protected override void RecordSequenceState(bool _autoCreateKeyframe)
        {
        	// The group stores only the base deltas for its own parameters.
        	SaveDeltas(_autoCreateKeyframe);
        }
        
        
        // ---------------------------------------------------------------------
		/// <summary>
		/// Render a small thumbnail for the content area.
		/// </summary>
		/// <param name="_deltatime">The timespan since the last render call.</param>
		/// <param name="_contentarea">The area occupied by this item.</param>
		public override void RenderThumbnail(TimeSpan _deltatime, rect _contentarea)
		{
			// No thumbnail is drawn on nested canvases, where the icon was never loaded.
			if (m_icon == null) return;

			// Draw centre
			point centre = _contentarea.Centre();
            m_icon.Draw(centre.x, centre.y, true);
        }
		
        
        
        // ---------------------------------------------------------------------
		/// <summary>
		/// Render any highlights associated with this item within the parent
		/// canvas containing a number of items.
		/// </summary>
		/// <param name="_deltatime">The change in time since the last render call.</param>
		/// <param name="_canvasLayout">The layout of the Canvas, which should be SequenceCanvas type.</param>
		protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
		{
			if (m_icon == null) return;
			// Gizmo index 1 is the switch checked for group tracks, and ForceEnableGizmo overrides
			// it.
			if (ForceEnableGizmo == false && SequenceExtensionManager.IsGizmoEnabled(1) == false)
            	return;
            
            // Draw centre
			point centre = _contentarea.Centre();
            // The centre is scaled by ClipScale to convert it from canvas space to screen space.
            m_icon.Draw(centre.x * _canvasLayout.ClipScale, centre.y * _canvasLayout.ClipScale, true);
		}
	}
}
