/*
 * Builds a popup showing a track's name from the TrackInfoWindow layout and sizes itself to fit.
 * Initialise adds the layout's gadgets, fills the name label and binds the track. It then sets the
 * height from the children's bounds and the width from a base width plus the label_name caption
 * width. A resize handler on that label keeps the width in step afterwards.
 */
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Sequences;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
  public class TrackInfoWindow : PopupWindow
  {
    private Label m_nameLabel;
    private readonly float m_originalWidth;

    public TrackInfoWindow()
    {
      DestroyOnClose = true;
      StyleName      = "track_options_window";

      // Base width, read before any layout is added: the declared Width in pixels, or 128 scaled
      // by the DPI factor, e.g. 256 at a factor of 2.
      m_originalWidth = Width != null ? Width.ToPixels( this ) : 128 * DPIPixelToScreenConversion;
    }

    public void Initialise( IWindowInterface _interface, GMBaseTrack _track )
    {
      var children = _interface.CreateLayout( "TrackInfoWindow" );
      if( children == null )
      {
        YYDebug.MissingLayout( "TrackInfoWindow", "Initialise", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceDopeSheet\\TrackInfoWindow.cs", 27 );
        return;
      }

      // Add everything that we get back into this window
      foreach( var gadget in children.OfType<GUIBase>() )
        AddChildGadget( gadget );
      
      // Get the label and set its inital caption
      Label lbl = FindGadget<Label>( "label_track_name" );
      if( lbl != null )
      {
        // A user-defined track with a non-empty name shows that name; built-in tracks, or an empty
        // name, use the adapter's localised display name.
        if( _track.builtinName == eBuiltinTrack.UserDefined && !string.IsNullOrEmpty( _track.name ) )
          lbl.Caption = _track.name;
        else
          lbl.LocalisationCaption = _track.adapter<GMTrackAdapter>().displayName;
      }
      BindModelObject( _track );

      // Get the child size and set our own using that
      float[] bounds = new float[] { float.MaxValue, float.MaxValue, float.MinValue, float.MinValue };
      // The bounds start inverted, so the first child replaces them; children are early-updated
      // first so their positions are current before measuring.
      foreach( var gadget in ChildGadgets )
        EarlyUpdateChildGadget( gadget, true, true );
      
      GUILayout.CalculateBounds( ChildGadgets, eGUIArea.Default, bounds );
      // Height is bounds[3] minus bounds[1] plus the window's own Height, e.g. children spanning
      // 10 to 90 with a Height of 20 give 100.
      var measure = new GUIMeasurement( bounds[ 3 ] - bounds[ 1 ] + ( Height != null ? Height.ToPixels( this ) : 0 ), eGUIMeasurementMode.POINTS );

      m_nameLabel = FindGadget<Label>( "label_name" );
      float stateWidth = m_nameLabel.Font.FontForCurrentDPI().GetWidth( m_nameLabel.Caption );
      Resize( Content, new GUIMeasurement( m_originalWidth + stateWidth, eGUIMeasurementMode.POINTS ), measure );
      m_nameLabel.OnResize.DoEveryTime( ToolTip_OnResize );
    }

    public void EditName()
    {
      // Does nothing if Initialise returned before m_nameLabel was found.
      m_nameLabel?.EditLabelInPlace();
    }
    
    private void ToolTip_OnResize( GUIMeasurement[] _anchors, GUIMeasurement _width, GUIMeasurement _height )
    {
      // CaptionIncludeEditBox counts text being typed during EditName, so the window widens as the
      // name is edited; the height is kept.
      float stateWidth = m_nameLabel.Font.FontForCurrentDPI().GetWidth( m_nameLabel.CaptionIncludeEditBox );
      Resize( Content, new GUIMeasurement( m_originalWidth + stateWidth, eGUIMeasurementMode.POINTS ), Height );
    }
  }
}
