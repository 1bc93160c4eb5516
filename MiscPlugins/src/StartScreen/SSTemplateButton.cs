/*
 * Provides the start screen's template tile plus two tour gadgets. SSTemplateButton is a toggle
 * that shows either a font icon or a loaded texture: SetImage picks between them, and the render
 * event dims the tile while it is deactivated and draws any texture clipped by a frame mask in two
 * blend passes. SSTourIcon is a small numbered badge. SSTourButton pairs a button with such a
 * badge, exposes their settings as CSS properties, and its Save writes caption and number back to
 * layout XML.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    class SSTemplateButton : ToggleButton
    {
        public ITemplateProject AssetItem;

        public Image IconImage { get; private set; }

        /// <summary>
        /// Style whose frame is drawn as the mask in the texture pass; the asset-item constructor
        /// creates it.
        /// </summary>
        private GUIStyle m_maskFrame;
        /// <summary>
        /// Texture drawn through the mask; while it is null the render event skips both extra
        /// passes.
        /// </summary>
        private TextureRef m_imageTex;

        private ScrollPanel m_titleOverlay;
        private Label m_titleLabel;

        private bool m_bDimmed = false;
        /// <summary>
        /// Dims or restores the tile. A deactivated tile ignores mouse input, swaps its title label
        /// style and is released if it was pressed, and RequireRender asks for a redraw so the new
        /// look shows.
        /// </summary>
        public void DeactivateButton(bool _deactivate)
        {
            m_bDimmed = _deactivate;

            HandleMouseEvents = !_deactivate;
            RequireRender = true;
            if (m_titleLabel != null)
            {
                m_titleLabel.StyleName = _deactivate ? "label_deactivated" : "label_reactivated";
            }

            if (_deactivate )
            {
                Pressed = false;
            }
        }



        /// <summary>
        /// Treats the path as a font icon when IconTTF.FromString accepts it, otherwise as a
        /// texture file. The icon branch reuses or creates the Image gadget, parents it once, and
        /// drops any texture so the mask pass stops. The texture branch detaches the icon gadget
        /// without destroying it, so a later icon path can re-parent it, and disposes the old
        /// texture before loading the new one.
        /// </summary>
        public void SetImage( string _path )
        {
            if( global::Graphics.IconTTF.FromString(_path) != null )
            {
                if( IconImage == null )
                {
                    IconImage = new GUI.Gadgets.Image();
                    IconImage.StyleName = "ss_template_button_image";
                }

				IconImage.FontImagePath = _path;
                
                if( IconImage.parent == null )
                { // Need to parent
                    this.AddChildGadget( IconImage );
                }

                if( m_imageTex != null )
                {
                    m_imageTex.Dispose();
                    m_imageTex = null;
                }
            }
            else
            {
                if (IconImage != null)
                {
                    IconImage.RemoveFromParent();
                }

                if( m_imageTex != null )
                {
                    m_imageTex.Dispose();
                }
                m_imageTex = TextureManager.Load( _path );
                RequireRender = true;
            }
        }


        /// <summary>
        /// Builds an image tile with no title label or icon yet, and creates the mask style used
        /// for textured rendering.
        /// </summary>
        public SSTemplateButton( ITemplateProject _assetItem )
        {
            AssetItem = _assetItem;

            StyleName = "ss_template_button";
            Left = new GUIAlignmentInput( 0f, eGUIAlignmentMode.Pixel );

            m_maskFrame = new GUIStyle();
            m_maskFrame.StyleName = "template_frame_mask";
        }

        /// <summary>
        /// Builds a labelled tile: the icon is looked up by name in the start screen icon font and
        /// the caption is a localisation key.
        /// </summary>
        public SSTemplateButton( string _icon, string _label, ITemplateProject _assetItem )
        {
            AssetItem = _assetItem;

            this.StyleName = "ss_template_button";
            this.Left = new GUIAlignmentInput(0f, GUI.eGUIAlignmentMode.Pixel);

            IconImage = new GUI.Gadgets.Image();
            IconImage.StyleName = "ss_blanktemplate_icon_large";
            IconImage.FontIcon = new global::Graphics.IconTTF("start_screen_icon_font",_icon);
            this.AddChildGadget(IconImage);

            // Title Label
            m_titleLabel = new Label();
            m_titleLabel.StyleName = "ss_label_blanktemplate";
            m_titleLabel.LocalisationCaption = _label;
            this.AddChildGadget(m_titleLabel);
        }

        /// <summary>
        /// Releases the mask style, the texture and the icon gadget before the base teardown; the
        /// icon is destroyed here whether or not SetImage has detached it from the tile.
        /// </summary>
        public override void Destroy()
        {
            if( m_maskFrame != null )
            {
                m_maskFrame.Destroy();
            }

            if( m_imageTex != null )
            {
                m_imageTex.Dispose();
            }

            if( IconImage != null )
            {
                IconImage.Destroy();
            }

			if (m_titleOverlay != null)
			{
				m_titleOverlay.Destroy();
			}

            base.Destroy();
        }

        protected override void Button_RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            // The dimmed look applies only while no pointer is over the tile: m_bDimmed true with
            // MouseOverCount 0 dims, the same with a count of 1 shows full colour.
            bool deactivated = m_bDimmed && ( MouseOverCount <= 0 ) ;
            ContentColour = deactivated ? new Colour(0x40ffffff) : Colour.White;

			// Label and icon colours follow the pressed state only when both label colours are
			// set; otherwise their colours are left as they were.
			if (LabelColour_Down != null && LabelColour_Up != null)
			{
				Colour col = Pressed ? LabelColour_Down : LabelColour_Up;

				// dim col when deactivated
				if( deactivated )
				{
					// Keeps the red, green and blue of the chosen colour and sets its alpha to 64.
					col = new Colour( col.red, col.green, col.blue, 64 );
				}

				if (m_titleLabel != null)
				{
					m_titleLabel.ContentColour = col;
				}
				if (IconImage != null)
				{
					IconImage.ContentColour = col;
				}
			}
            // The base render runs before the texture passes, so the masked texture lands on top
            // of the button's own content.
            base.Button_RenderEvent(_deltatime, _contentArea);

            TextureRef tex = m_imageTex;
            if ((tex != null))
            {
                var prevWriteMask = States.GetCurrent().GetRenderState(eRenderState.ColourWriteEnable);

                // write the frame mask into the alpha channel only
                States.Set(eRenderState.SrcColourBlend, 1u);
                States.Set(eRenderState.SrcAlphaBlend, 1u);
                States.Set(eRenderState.DestColourBlend, 0u);
                States.Set(eRenderState.DestAlphaBlend, 0u);
                States.Set(eRenderState.ColourWriteEnable, 8u);
                // Draws the mask frame over the whole content area; with the write mask set just
                // above, this pass only changes the destination alpha that the next pass blends
                // against.
                m_maskFrame.Frame.RenderFrame(_contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, this.ContentColour, _cutouts: null, batch: null);

                // draw the texture through the destination alpha
                States.Set(eRenderState.ColourWriteEnable, 15u);
                States.Set(eRenderState.SrcColourBlend, 6u);
                States.Set(eRenderState.SrcAlphaBlend, 6u);
                States.Set(eRenderState.DestColourBlend, 7u);
                States.Set(eRenderState.DestAlphaBlend, 7u);

                // The source region is the full texture, so the whole image is scaled into the
                // content area.
                var area = new rect(0, 0, tex.width, tex.height);

                Scene.DrawTexturedQuadRegion(tex, _contentArea, area);

                // Only the write mask is restored from the saved value; the blend factors below
                // are set to fixed values, so rendering after this tile sees those values whatever
                // was set before.
                States.Set(eRenderState.ColourWriteEnable, (uint)prevWriteMask);

                // back to standard alpha blending
                States.Set(eRenderState.SrcColourBlend, 4u);
                States.Set(eRenderState.SrcAlphaBlend, 4u);
                States.Set(eRenderState.DestColourBlend, 5u);
                States.Set(eRenderState.DestAlphaBlend, 5u);
            }
        }
    }

	public class SSTourIcon : GUIBase, IGadget
    {
        public SSTourIcon()
        {
            // Fixed 24 by 24 pixel badge, with the back image, front image and number label
            // stacked in that child order.
            this.Width = new GUIAlignmentInput(24f, eGUIAlignmentMode.Pixel, true);
            this.Height = new GUIAlignmentInput(24f, eGUIAlignmentMode.Pixel, true);
            GUI.Gadgets.Image backImage = new GUI.Gadgets.Image();
            backImage.StyleName = "ss_tour_icon_back";
            this.AddChildGadget(backImage);
            backImage = new GUI.Gadgets.Image();
            backImage.StyleName = "ss_tour_icon_front";
            this.AddChildGadget(backImage);
            m_label = new GUI.Gadgets.Label();
            m_label.StyleName = "ss_label_touricon";
            this.AddChildGadget(m_label);
        }

		public GUI.Gadgets.Label m_label;

		private int m_iconNumber = 0;
		public int IconNumber { get { return m_iconNumber; } set
			{
				m_iconNumber = value;
				// Negative numbers clear the text: -1 shows nothing, 3 shows "3".
				m_label.Caption = m_iconNumber >= 0 ? m_iconNumber.ToString() : string.Empty;
			} }

		/// <summary>
		/// Writes the same label as IconNumber, so whichever is set last decides the text.
		/// </summary>
		public string IconLabel { get { return m_label.Caption; } set { m_label.Caption = value; } }

		#region IGadget interface

		public virtual void Load(System.Xml.XmlElement _node)
		{
			GUI.Layout.LayoutManager.BasicLoad<SSTourIcon>(this, _node);			
		}

		public virtual void AddLayout(System.Xml.XmlElement _node, GUI.Layout.LayoutInstanceID _instance)
		{
            GUI.Layout.LayoutManager.BasicAddLayout<SSTourIcon>(this, _node, _instance, true);		
        }

		public virtual System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _parentDocument)
		{
			return GUI.Layout.LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
		}

		#endregion
	}

	public class SSTourButton : GUIBase, IGadget
	{
		[CSS("icon_number", "icon number", eCSSMode.Style)]
		public int IconNumber { get { return m_icon.IconNumber; } set { m_icon.IconNumber = value; } }
		
		[CSS("localise_caption", "button caption", eCSSMode.Style)]
		public string Caption { get { return m_button.LocalisedLabel; } set { m_button.LocalisedLabel = value; } }

        [CSS("button_style", "button style", eCSSMode.Style)]
        public string ButtonStyle { get { return m_button.StyleName; } set { m_button.StyleName = value; } }

        public Button m_button;
		private SSTourIcon m_icon;
        private Label m_extraLabel = null;

        public SSTourIcon TourIcon { get { return m_icon; } }

		public SSTourButton()
		{
			StyleName = "ss_tour_button";

			m_button = new Button();
			m_button.StyleName = "ss_tour_button_button";
			AddChildGadget(m_button);

			m_icon = new SSTourIcon();
			m_icon.Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel);
			m_icon.Top = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel);
			AddChildGadget(m_icon);

			OnRender.DoEveryTime(RenderContent);
		}

        [CSS( "extra_label", "extra label localised caption", eCSSMode.Style )]
        public string ExtraLabelCaption
        {
            // Returns null until a caption has been set; the first set creates and attaches the
            // extra label, and later sets reuse it.
            get { return m_extraLabel != null ? m_extraLabel.LocalisationCaption : null; }
            set 
            {
                if( m_extraLabel == null )
                {
                    m_extraLabel = new Label();
                    m_extraLabel.StyleName = "ss_button_extra_label";
                    this.AddChildGadget(m_extraLabel);
                }
                m_extraLabel.LocalisationCaption = value;
            }
        }

		#region IGadget interface

		public void Load(System.Xml.XmlElement _node)
		{
			GUI.Layout.LayoutManager.BasicLoad<SSTourButton>(this, _node);			
		}

		public void AddLayout(System.Xml.XmlElement _node, GUI.Layout.LayoutInstanceID _layout)
		{
            GUI.Layout.LayoutManager.BasicAddLayout<SSTourButton>(this, _node, _layout, true);		
        }

		public System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document)
		{
			System.Xml.XmlElement xmlNode = GUI.Layout.LayoutManager.SaveGadget(this, _parentNode, _document);
			// Caption and icon number are written under the same attribute names as their CSS
			// properties, the number as its decimal text.
			xmlNode.SetAttribute("localise_caption", this.Caption);
			xmlNode.SetAttribute("icon_number", IconNumber.ToString());
			
			return xmlNode;
		}
		#endregion
	}
}
