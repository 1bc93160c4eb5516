/*
 * Lists the tags (modifiers) on one track as toggle buttons and lets the user add or remove them.
 * Initialise builds the TrackTagsList layout, fills its panel through AddTagButtons, wires the add
 * and remove buttons, and watches the track so the buttons are rebuilt when its modifiers property
 * changes. Add opens a context menu of the tags the track's extension supports; remove asks for
 * confirmation and then strips the selected tags inside an undoable action. m_tagsMenu and
 * m_removingTags keep the window open while the menu or the confirmation is up.
 */
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.GUI.Sequences;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
  public class TrackTagsWindow : PopupWindow
  {
    private GMBaseTrack m_track;
    private IWindowInterface m_interface;
    private ContextMenu m_tagsMenu;
    private Button m_btnAdd;
    private Button m_btnRemove;

    private ConfirmDialog m_dialog;
    private bool m_removingTags = false;
    /// <summary>
    /// Tags whose toggle buttons are on; cleared on every rebuild and filled only by button state
    /// changes.
    /// </summary>
    private readonly List<IModifier> m_selectedTags = new List<IModifier>( 4 );

    public TrackTagsWindow()
    {
      DestroyOnClose = true;
      StyleName      = "track_tags_window";
      CloseOnFocusLost = false;
      // The window refuses to close while the tags menu exists or a removal confirmation is
      // pending.
      TestCanClose = () => m_tagsMenu == null && !m_removingTags;

      // Drops the watch set up in Initialise so a destroyed window gets no more change callbacks,
      // and closes any dialog it still has open.
      OnDestroyed.DoEveryTime( _c =>
      {
        // Stop watching the track for changes
        if( m_track != null )
          m_track.StopWatchingForChange( TrackOnChange );

        // Close any dialogs we have open
        if( m_dialog != null && !m_dialog.Destroyed )
          m_dialog.Close();
      } );
    }

    public void Initialise( IWindowInterface _interface, GMBaseTrack _track )
    {
      m_interface = _interface;
      m_track     = _track;
      
      var children = _interface.CreateLayout( "TrackTagsList" );
      // Exactly one root gadget is expected; it must contain panel, btn_add and btn_remove for the
      // lookups below.
      if( children == null || children.Count != 1 )
      {
        YYDebug.MissingLayout( "TrackTagsList", "Initialise", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceDopeSheet\\TrackTagsWindow.cs", 43 );
        return;
      }

      GUIBase panel = ( GUIBase )children[ 0 ];
      AddChildGadget( panel );
      // Runs before m_btnRemove is assigned, which is why AddTagButtons checks it for null on this
      // first pass.
      AddTagButtons( _interface, _track );

      m_btnAdd = FindGadget<Button>( "btn_add" );
      m_btnAdd.OnButtonClick.DoEveryTime( ShowAllTags );
      
      m_btnRemove = FindGadget<Button>( "btn_remove" );
      m_btnRemove.OnButtonClick.DoEveryTime( RemoveSelectedTags );
      m_btnRemove.Deactivated = true;

      // Listen in to any changes on the track, rebuilt out buttons if any are added or removed
      _track.StartWatchingForChange( TrackOnChange );
    }

    private void TrackOnChange( object _sender, string _propertyname )
    {
      // Only modifiers changes rebuild the buttons; the Destroyed check drops callbacks that reach
      // a window that is already gone.
      if( Destroyed || _propertyname != "modifiers" )
        return;

      // Rebuild all of our buttons
      AddTagButtons( m_interface, m_track );
    }

    private void ShowAllTags()
    {
      ISequenceExtension track = SequenceExtensionManager.GetExtensionForTrackType( m_track.GetType() );
      m_tagsMenu = new ContextMenu();

      foreach( var modifierext in SequenceExtensionManager.GetModifiers() )
      {
        var modifier = modifierext.QueryModifierType();
        if( !track.SupportsModifier( modifier ) )
          continue;

        // Add an entry for every tag this track supports
        var entry = m_tagsMenu.AddLocalisedEntry( 
          modifier.LocalisedName, modifier.Icon, 
          null, () => modifierext.BeginEdit( m_interface, new GMBaseTrack[] { m_track }, modifier, () =>
          {
            // Runs only when the edit flow started from the menu entry calls back; a deep clone is
            // added, so the queried modifier itself is not attached to the track.
            var clone = modifier.DeepClone();

            // Do a reflective call to the addModifier method to get around the runtime fixed type
            var type = clone.GetType();
            // addModifier is generic over a modifier type known here only at runtime, so it is
            // built with MakeGenericMethod and invoked inside an undoable action.
            MethodInfo mi = typeof( GMTrackAdapter ).GetMethod( "addModifier" ).MakeGenericMethod( type );
            
            UndoManager.DoUndoableAction( "Add tag", m_track, () =>
            {
              mi.Invoke( m_track.adapter<GMTrackAdapter>(), new object[] { clone } );
            } );
          } ) );
        
        // Does this object already have this tag?
        var type2 = modifier.GetType();
        // hasModifier is called the same way; a tag the track already has stays listed but
        // inactive, with a tooltip saying why.
        if( (bool)typeof( GMTrackAdapter ).GetMethod( "hasModifier" ).MakeGenericMethod( type2 ).Invoke( m_track.adapter<GMTrackAdapter>(), null ) )
        {
          // This tag already exists so disable this button
          entry.Active = false;
          entry.ToolTipLocalisationCaption = "SequenceTooltip_TagAlreadyExists";
        }
        else
          entry.ToolTipLocalisationCaption = modifier.LocalisedDescription;
      }

      // Opens at the add button's bottom-right corner in desktop coordinates.
      m_tagsMenu.ActivateMenuAtDesktopPos( (int)( m_btnAdd.AbsoluteContentRect.x + m_btnAdd.AbsoluteContentRect.w ),
                                           (int)( m_btnAdd.AbsoluteContentRect.y + m_btnAdd.AbsoluteContentRect.h ),
                                           m_btnAdd, false, -1 );

      // Clean up when the tags menu closes
      m_tagsMenu.OnActiveStateChange.DoEveryTime( active =>
      {
        if( !active )
        {
          // Destroy the options menu
          if( !m_tagsMenu.Destroyed )
            m_tagsMenu.Destroy();
          // Clearing the field is what lets TestCanClose allow closing again.
          m_tagsMenu = null;
          
          // Re-focus the tags window
          if( !Destroyed && !Closing )
            m_interface.SetFocus( this, true, false, false );
        }
      } );
    }

    private void RemoveSelectedTags()
    {
      // If there's a dialog open, close it
      if( m_dialog != null && !m_dialog.Destroyed )
        m_dialog.Close();
      
      if( m_selectedTags.Count == 0 )
        return;

      // Set before the dialog opens so the window cannot close under it; cleared when the dialog
      // is destroyed, or straight away below if ShowDialog returns null. With nothing selected,
      // the method returns first and no dialog appears.
      m_removingTags = true;
      // The message argument is one localised name for a single tag, or the names joined with
      // commas for several.
      m_dialog = ConfirmDialog.ShowDialog( "YesNoDialog", _result =>
          {
            if( _result == ConfirmDialog.eResult.Yes )
            {
              UndoManager.DoUndoableAction( "Remove tags", m_track, () =>
              {
                // Entries are removed by each tag's runtime type, and the collection is then
                // assigned back through the property.
                var tags = m_track.modifiers;
                foreach( IModifier tag in m_selectedTags )
                  tags.Remove( tag.GetType() );
                m_track.modifiers = tags;
              } );
            }
          }, 
          "SequenceMessage_DeleteTagMsg", "Dialog_AreYouSure", "machine.Sequences.Delete Tag Dialog",
          true,
          -1,
          new string[] { m_selectedTags.Count == 1 ? Language.GetString( m_selectedTags[ 0 ].LocalisedName )
                                                   : m_selectedTags.Select( t => t.LocalisedName ).Aggregate( ( c, n ) => Language.GetString( c ) + ", " + Language.GetString( n ) ) } );

      if( m_dialog != null )
      {
        m_interface.SetOwner( m_dialog );
        m_dialog.OnDestroyed.DoEveryTime( _c =>
        {
          m_removingTags = false;

          // Re-focus the tags window
          if( !Destroyed && !Closing )
            m_interface.SetFocus( this, true, false, false );
        } );
      }
      else
        m_removingTags = false;
    }

    private void AddTagButtons( IWindowInterface _interface, GMBaseTrack _track )
    {
      var tags = _track.modifiers;
      // With no modifiers collection, the existing buttons and selection are left as they are.
      if( tags == null )
        return;

      StackPanel panel = FindGadget<StackPanel>( "panel" );
      // Rebuilding empties the selection as well, so the remove button stays disabled until a new
      // toggle turns on.
      panel.RemoveStackedGadgets();
      m_selectedTags.Clear();
      if( m_btnRemove != null )
        m_btnRemove.Deactivated = true;

      foreach( var tag in tags.Values )
      {
        var children = _interface.CreateLayout( "TrackTagButton" );
        // A missing button layout stops the loop, leaving buttons only for the tags handled so
        // far.
        if( children == null || children.Count != 1 )
        {
          YYDebug.MissingLayout( "TrackTagButton", "AddTagButtons", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\SequenceDopeSheet\\TrackTagsWindow.cs", 182 );
          return;
        }
        ToggleButton btn = ( ToggleButton )children[ 0 ];
        btn.Icon = tag.Icon;
        btn.ToolTipLocalisationCaption = tag.LocalisedName;
        btn.ToolTipLocalisationDescription = tag.LocalisedDescription;
        // Each handler captures its own tag; the remove button is active only while at least one
        // tag is selected.
        btn.OnButtonStateChange.DoEveryTime( _state =>
        {
          if( _state )
            m_selectedTags.Add( tag );
          else
            m_selectedTags.Remove( tag );
          m_btnRemove.Deactivated = m_selectedTags.Count == 0;
        } );

        panel.AddChildGadget( btn );
      }
    }
  }
}
