using System;
using System.Linq;

using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using Render = SolbeTec.Sequences.Render;
using IconTTF = global::Graphics.IconTTF;


namespace SolbeTec.Sequences.Extensions
{
	// -------------------------------------------------------------------------
	/// <summary>
	/// A Canvas item to support the clipping mask track.
	/// </summary>
	public class CanvasClippingMask : CanvasItem
	{
		/// <summary>
		/// The icon stays null on a nested-sequence canvas, and every render path below checks it
		/// before drawing.
		/// </summary>
		private IconTTF                 m_icon                  = null;
		private ICanvasElement          m_mask                  = null;
		private ICanvasElement          m_subject               = null;
		
		// ---------------------------------------------------------------------
		// Public properties.
		// ---------------------------------------------------------------------
		public override IInspectable    InspectableObject
		{
			get
			{
				// The inspectable is created lazily on first request and then reused for the
				// lifetime of this item.
				if (m_inspectableItem == null)
				{
					m_inspectableItem = new CBaseItemInspectable(this);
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
        public CanvasClippingMask(SequenceCanvas _canvas, GMClipMaskTrack _track, GMSequence _sequence)
            : base(_canvas, _track, null, _sequence)
        { 
        	// load icon
        	if (_canvas.NestedSequence == false)
        	{
	        	// The font size scales with DPI, so at a conversion of 1.5 the icon is drawn at 19
	        	// pixels.
	        	m_icon 			= new IconTTF("dope_sheet_icon_font", "ds_trackpanel_clippingmask");
				m_icon.FontSize = (int) (13 * GUILayout.DPIPixelToScreenConversion);
			}
			// Gizmo rendering is switched on only when an icon was loaded, so nested sequences
			// never draw one.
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
        	// Unlike other items, this one records nothing of its own beyond the base deltas.
        	SaveDeltas(_autoCreateKeyframe);
        }
        
        
        // ---------------------------------------------------------------------
		/// <summary>
		/// The canvas has been informed that the elements parent has been
		/// assigned new children.
		/// </summary>
		public override void ChildHierarchyUpdated()
		{
			base.ChildHierarchyUpdated();
			
			// Both references are cleared first, so a failed lookup below leaves them null and
			// RenderElement draws nothing.
			m_mask = m_subject = null;
			
			
			// Find the identifier in track
			//
			if (Track.tracks == null)
				return;
							
			// The adapter identifies which child track plays the mask and which plays the subject,
			// whatever their order in the list.
			GMClipMaskTrackAdapter adapter  = ((GMClipMaskTrack) Track).adapter<GMClipMaskTrackAdapter>();
			GMBaseTrack maskTrack           = adapter.getMaskTrack();
			GMBaseTrack subjectTrack        = adapter.getSubjectTrack();
			if (maskTrack == null || subjectTrack == null)
				return;
			
			
			// Find the actual references
			m_mask      = Canvas.FindCanvasItem(maskTrack);
			// Either lookup may return null if the canvas holds no item for that track, and
			// rendering then skips this element.
			m_subject   = Canvas.FindCanvasItem(subjectTrack);
		}
		
		
		// ---------------------------------------------------------------------
		/// <summary>
		/// Render a small thumbnail for the content area.
		/// </summary>
		/// <param name="_deltatime">The timespan since the last render call.</param>
		/// <param name="_contentarea">The area occupied by this item.</param>
		public override void RenderThumbnail(TimeSpan _deltatime, rect _contentarea)
		{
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
			// Gizmo index 5 is the switch checked for this track type, and ForceEnableGizmo
			// overrides it.
			if (ForceEnableGizmo == false && SequenceExtensionManager.IsGizmoEnabled(5) == false)
            	return;
            
            // Draw centre
			point centre = _contentarea.Centre();
            // The centre is in canvas units, so it is multiplied by the layout's ClipScale to
            // place the icon on screen.
            m_icon.Draw(centre.x * _canvasLayout.ClipScale, centre.y * _canvasLayout.ClipScale, true);
		}

        public override void RenderElement(TimeSpan _deltatime, SolbeTec.GUI.GUILayout _canvasLayout) 
        {
            if (Visible   == false) return;
            if (ChildElements == null) return;
            // Without both halves resolved by ChildHierarchyUpdated there is nothing to clip, so
            // nothing is drawn.
            if (m_mask == null || m_subject == null) return;
            
            
            // Save the existing shader state, ready for restoration.
            Shader prevshader = ShaderManager.SetGlobalTextureShader(ShaderManager.Get("standard_alpha_test"));
            
			// Draw matrix
			Scene.PushMatrix(LocalMatrix);
            
           
            // Note: The components are rendered by queue, so it is guarenteed that
            // the mask will be rendered before the subject... unless we make an 
            // update to the template code to prevent that from happening. The
            // following code assumes this to be true.
            
            
            // Setup stencil state mode.
            Render.ClippingMask.PushStencil(); 
           
            // Draw the mask into the stencil buffer, overwrite values at locations contained in the shape.
            ICanvasElementHelper.RenderChildElements(m_mask, _deltatime, _canvasLayout); 
       	                        
            
            // Draw the subject into the image free areas of the mask.
            Render.ClippingMask.DoIncrAgainstStencil();
            // The subject is drawn only between the increment and decrement stencil modes, so it
            // lands inside the mask's footprint.
            ICanvasElementHelper.RenderChildElements(m_subject, _deltatime, _canvasLayout);
            // This step must follow the subject draw to return the stencil to its state before the
            // subject pass.
            Render.ClippingMask.DoDecrAgainstStencil();
            
            
            
            // Render the mask and subject for real based on the stencil contents
            ICanvasElementHelper.RenderChildElements(m_mask, _deltatime, _canvasLayout);
          
            
            // Restore stencil state.
            Render.ClippingMask.PopStencil();     
      
			
			// End of render code.
			Scene.PopMatrix();            
			// The shader is restored last, after the matrix pop, to undo the setup in reverse
			// order.
			ShaderManager.SetGlobalTextureShader(prevshader);
		}
	}
}
