/*
 * Shows an animation curve's channels as a vertical list. Each channel gets a ChannelItem row, and
 * an expanded channel is followed by one ChannelPointItem row per point. Populate rebuilds the
 * rows from m_animCurve.channels and reuses detached gadgets from two pools; ExpandCollapse adds
 * or removes the point rows of one channel. The channel selection lives in m_selectedChannels:
 * SelectChannel and SelectChannelRange change it, raise OnSelectionChanged and request a render,
 * and ClientRender draws highlights from it. Copy, paste, duplicate and delete go through a static
 * copy buffer and UndoManager actions, and deletes wait for a confirmation dialog. Shortcuts
 * registered in the constructor are unregistered in Destroy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using static SolbeTec.GUI.Gadgets.TreeView;
using SolbeTec.Graphics;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    public class ChannelStack : StackPanel
    {
        /// <summary>
        /// Module that decides whether channels may be added or removed, owns the point selection
        /// and reports which channels are disabled.
        /// </summary>
        internal IAnimCurveEditor       m_module;
        internal GMAnimCurve            m_animCurve;

        internal GUI.IWindowInterface WindowInterface { get; private set; }

        /// <summary>
        /// Context menu for channel rows; the enabled state of its entries is refreshed every time
        /// it becomes active.
        /// </summary>
        internal ContextMenu m_contextMenu;

        private ContextMenu         m_panelContextMenu;
        private ColourDialog        m_colourDialog;

        /// <summary>
        /// Detached rows kept for reuse; Populate and AddChannelPointGadgets take from the end of
        /// these lists, and Destroy destroys whatever is left in them.
        /// </summary>
        private List<ChannelItem> m_channelItemPool = new List<ChannelItem>();
        private List<ChannelPointItem> m_channelPointPool = new List<ChannelPointItem>();

        /// <summary>
        /// Holds channel indices, not channel objects, so an entry follows the position in the list
        /// rather than a particular channel.
        /// </summary>
        internal HashSet<int> m_expandState = new HashSet<int>();

        /// <summary>
        /// Order matters: SelectChannelRange uses the last entry as the anchor of a range.
        /// </summary>
        private List<GMAnimCurveChannel> m_selectedChannels = new List<GMAnimCurveChannel>();
        public List<GMAnimCurveChannel>     SelectedChannels 
        { 
            get => m_selectedChannels;  
        }

        private List<ChannelItem>       SelectedItems 
        { 
            // Rebuilt on every read from the rows currently in the stack, so a selected channel
            // without a row is not included; callers get a new list each time.
            get => StackedGadgets.Select(_g => _g as ChannelItem).Where(_item => _item != null).Where( _ch => m_selectedChannels.Contains( _ch.m_channel ) ).ToList(); 
        }

        /// <summary>
        /// Null when no channel or more than one channel is selected.
        /// </summary>
        public GMAnimCurveChannel ActiveChannel => SelectedChannels.Count == 1 ? SelectedChannels[ 0 ] : null;

        public WeakEventStruct<Action>  OnSelectionChanged = new WeakEventStruct<Action>();

        public delegate void PointEditEvent( float _val );

        /// <summary>
        /// Listeners are cleared in Destroy.
        /// </summary>
        public WeakEventStruct<PointEditEvent> OnPointYEdited = new WeakEventStruct<PointEditEvent>();

        [CSS( "point_item_bg_colour", "" )]
        public Colour       PointItemBGColour { get; set; }

        [CSS( "point_item_select_colour", "" )]
        public Colour       PointItemSelectColour { get; set; }

        [CSS( "channel_select_colour", "" )]
        public Colour       SelectionColour { get; set; }
        
        /// <summary>
        /// Kept so that Destroy can unregister every shortcut this instance registered.
        /// </summary>
        List<Shortcut> _shortcuts = new List<Shortcut>();

        /// <summary>
        /// Each menu entry for Rename, Copy and Paste, plus Delete and Duplicate when the module
        /// allows adding and removing channels, is paired with a keyboard shortcut bound to this
        /// gadget.
        /// </summary>
        public ChannelStack( GMAnimCurve _animCurve, IAnimCurveEditor _module, GUIBase _parentGadget, GUI.IWindowInterface _iwin )
        {
            {
                WindowInterface = _iwin;
                m_module = _module;
                m_animCurve = _animCurve;

                StyleName = "animcurve_channelstack";

                m_contextMenu = new ContextMenu();
                MenuEntry renameEntry = m_contextMenu.AddLocalisedEntry( "AnimCurve_Rename", "", "Rename", Menu_Rename );
                _shortcuts.Add(RegisterShortcut("Rename", Menu_Rename));
                if( m_module.AllowAddRemoveChannels )
                {
                    m_contextMenu.AddLocalisedEntry("AnimCurve_Delete", "", "Delete", DeleteSelectedChannels);
                    _shortcuts.Add(RegisterShortcut("Delete", DeleteSelectedChannels));
                }
                MenuEntry editColourEntry = m_contextMenu.AddLocalisedEntry( "AnimCurve_EditColour", () => { GMAnimCurveChannel _ch = SelectedChannels.Count == 1 ? SelectedChannels[ 0 ] : null; ShowChannelColourPicker( _ch ); } );
                m_contextMenu.AddLocalisedEntry( "AnimCurve_CopyCurve", "", "Copy", () => { CopyChannels(); } );
                MenuEntry pasteEntry = m_contextMenu.AddLocalisedEntry( "AnimCurve_PasteCurve", "", "Paste", () => { PasteChannels(); } );
                _shortcuts.Add(RegisterShortcut("Copy", () => { CopyChannels(); }));
                _shortcuts.Add(RegisterShortcut("Paste", () => { PasteChannels(); }));
                if ( m_module.AllowAddRemoveChannels )
                {
                    m_contextMenu.AddLocalisedEntry("AnimCurve_DuplicateCurve", "", "AnimCurveEditor.Duplicate", DuplicateChannels);
                    _shortcuts.Add(RegisterShortcut("AnimCurveEditor.Duplicate", DuplicateChannels));
                }

                // Each time the menu opens, Rename and Edit Colour are enabled only when exactly
                // one channel row is selected, and Paste only when the copy buffer holds
                // something.
                m_contextMenu.OnActiveStateChange.DoEveryTime( ( bool _active ) =>
                {
                    if( _active )
                    {
                        bool renameVis = SelectedItems.Count == 1;
                        renameEntry.Deactivated = !renameVis;
                        editColourEntry.Deactivated = !renameVis;
                        pasteEntry.Deactivated = m_copyBuffer == null || !m_copyBuffer.Any( );
                    }
                });
            }

            // This menu hangs on the parent gadget, and its Paste always adds new channels
            // (PasteChannels(true)) instead of overwriting the selected one.
            if( m_module.AllowAddRemoveChannels )
            {
                // context menu in case we have no channels and click to add a new channel
                m_panelContextMenu = new ContextMenu();
                MenuEntry panelPasteEntry = m_panelContextMenu.AddLocalisedEntry("AnimCurve_PasteCurve", "", "Paste", () => { PasteChannels(true); });
                m_panelContextMenu.OnActiveStateChange.DoEveryTime((bool _active ) =>
                {
                    panelPasteEntry.Deactivated = m_copyBuffer == null || !m_copyBuffer.Any() || !m_module.AllowAddRemoveChannels;
                });
                m_panelContextMenu.AttachToGadget( _parentGadget, true );
            }

            // Any mouse-down on the parent clears the selection, because SelectChannel(null) keeps
            // its default of clearing.
            _parentGadget?.OnMouseDown.DoEveryTime(( float _x, float _y, eMouseButtons _button ) => { SelectChannel( null ); });
            OnClientRender.DoEveryTime( ClientRender );
        }

        /// <summary>
        /// The shortcut is bound to this gadget and returned so the caller can keep it for
        /// unregistering.
        /// </summary>
        private Shortcut RegisterShortcut(string hotkeyName, Action onExecute)
        {
            var shortcut = new GadgetShortcut(hotkeyName, onExecute, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        /// <summary>
        /// Pooled rows are destroyed here explicitly; then the shortcuts are unregistered, any
        /// colour dialog is destroyed and point-edit listeners are cleared before the base cleanup.
        /// </summary>
        public override void Destroy()
        {
            foreach( ChannelItem item in m_channelItemPool )
            {
                item.Destroy();
            }

            foreach( ChannelPointItem item in m_channelPointPool )
            {
                item.Destroy();
            }

            foreach( var shortcut in _shortcuts )
            {
                KeyboardShortcutManager.UnregisterShortcut(shortcut);
            }
            _shortcuts.Clear();

            m_colourDialog?.Destroy();

            OnPointYEdited.ClearListeners( );

            base.Destroy();
        }

        /// <summary>
        /// With _bClearSelection true and a null channel the selection ends up empty. A channel
        /// already selected is not added again. OnSelectionChanged is raised even when nothing
        /// changed.
        /// </summary>
        public void SelectChannel( GMAnimCurveChannel _chan, bool _bClearSelection = true )
        {
            if( _bClearSelection )
                m_selectedChannels.Clear();

            if( _chan != null && !m_selectedChannels.Contains( _chan ) )
            {
                m_selectedChannels.Add( _chan );
            }

            RequireRender = true;

            OnSelectionChanged.Throw();
        }

        public void SetExpandState( int _channelIndex, bool _bExpand = true )
        {
            if( _bExpand )
            {
                m_expandState.Add( _channelIndex );
            }
            else
            {
                m_expandState.Remove( _channelIndex );
            }
        }

        /// <summary>
        /// Replaces the selection with the contiguous run between _chan and the last selected
        /// channel. Example: channels A–E with [B] selected and D clicked gives first=3, last=1, so
        /// B, C and D are selected. If either channel is not in the curve, nothing changes and no
        /// event is raised.
        /// </summary>
        public void SelectChannelRange( GMAnimCurveChannel _chan )
        {
            if (!m_selectedChannels.Any( ))
            {
                SelectChannel( _chan );
                return;
            }

            int first = m_animCurve.channels.IndexOf( _chan );
            int last = m_animCurve.channels.IndexOf( m_selectedChannels.Last( ) );
            if( first >= 0 && last >= 0 )
            {
                int min = Math.Min( first, last );
                int max = Math.Max( first, last );
                m_selectedChannels.Clear( );
                for( int i = min; i <= max; ++i )
                    m_selectedChannels.Add( m_animCurve.channels[ i ] );

                RequireRender = true;

                OnSelectionChanged.Throw();
            }
        }

        internal void PointMouseDown( ChannelPointItem _ptItem, eMouseButtons _buttons )
        {
            // Clicking a point on a channel that is not the single active one first makes that
            // channel the only selection.
            if( _ptItem.m_parentItem.m_channel != ActiveChannel )
                _ptItem.m_parentItem.m_owner.SelectChannel( _ptItem.m_parentItem.m_channel );

            bool multiselect = Hotkey.IsPressed( "Select Multiple" );
            bool shift = ( _buttons & eMouseButtons.ShiftMod ) != 0;
            bool LMB = _buttons.HasFlag( eMouseButtons.Left );
            bool RMB = _buttons.HasFlag( eMouseButtons.Right );

            if ( LMB || RMB )
            {
                // Shift selects a range of points up to the clicked index. Otherwise the point
                // selection is cleared unless the multi-select hotkey is held.
                if( shift )
                {
                    m_module.SelectPointRange( _ptItem.PointIndex );
                }
                else
                {
                    bool clear = !multiselect;
                    // A right-click on a point that is already selected keeps the existing point
                    // selection, so the context menu acts on all of those points.
                    if (RMB && m_module.SelectedPoints.Contains(_ptItem.PointIndex))
                    {
                        clear = false;
                    }
                    m_module.SelectPoint( _ptItem.PointIndex, clear );
                }
            }
        }

        /// <summary>
        /// Ignores points of channels other than the active one. The point context menu opens only
        /// when _buttons lacks the Right flag and the pointer is still over the point.
        /// </summary>
        internal void PointMouseUp( ChannelPointItem _ptItem, eMouseButtons _buttons )
        {
            if (_ptItem.m_parentItem.m_channel != ActiveChannel)
            {
                return;
            }
            if(((_buttons & eMouseButtons.Right) == 0) && (_ptItem.SysFlags & eSystemFlags.MouseIn) != 0)
            {
                m_module.ShowPointContextMenu( this );
            }
        }

        /// <summary>
        /// Static, so the buffer is shared by every ChannelStack instance. It holds duplicates, not
        /// the channels themselves.
        /// </summary>
        private static List< GMAnimCurveChannel > m_copyBuffer = new List< GMAnimCurveChannel >();

        // copies the selected channels into the copy buffer, removing them if _cut is set
        public void CopyChannels(bool _cut = false)
        {
            // With nothing selected the buffer is left as it was, so the previous copy stays
            // available. Each channel is stored as a DuplicateSimple copy with the original name
            // put back; a result that is not a GMAnimCurveChannel is skipped.
            if( SelectedChannels.Any( ) )
            {
                m_copyBuffer.Clear();
                foreach( GMAnimCurveChannel chan in SelectedChannels )
                {
                    var resource = chan.DuplicateSimple( ) as GMAnimCurveChannel;

                    if ( resource != null )
                    {
                        resource.name = chan.name;
                        m_copyBuffer.Add( resource );
                    }
                }

                if (_cut)
                {
                    // Cut deletes every selected channel in one undo step, looping over a copy of
                    // the selection list.
                    UndoManager.DoUndoableAction("Cut Channels", m_animCurve, ( ) =>
                    {
                        foreach (GMAnimCurveChannel chan in new List<GMAnimCurveChannel>(SelectedChannels))
                        {
                            m_animCurve.DeleteChannel(chan);
                        }
                    });
                }

            }
        }


        /// <summary>
        /// There are two modes. If exactly one channel is selected and adding is not forced, that
        /// channel's points are replaced by copies of the first buffered channel's points.
        /// Otherwise the buffered channels are added as new channels, which needs
        /// AllowAddRemoveChannels.
        /// </summary>
        public void PasteChannels(bool _forceAddChannel = false)
        {
            if (m_copyBuffer.Count > 0)
            {
                GMAnimCurveChannel selChannel = SelectedChannels.Count == 1 ? SelectedChannels[ 0 ] : null;

                if( selChannel != null && !_forceAddChannel )
                {
                    // hit paste on one channel, and apply to THAT channel only?  Could be user error (ctrl+v different channel), but allows a quick reset
                    if( m_copyBuffer != null && m_copyBuffer.Count > 0 )
                    {
                        var copyChannel = m_copyBuffer[ 0 ];

                        UndoManager.DoUndoableAction( "Paste Channel overwrite", selChannel, ( ) =>
                        {
                            // NOTE: Creates a new point list
                            selChannel.points = copyChannel.points.Select(_pt => new CurvePoint(_pt)).ToResourceList();
                        } );
                    }
                }
                else
                {
                    if( !m_module.AllowAddRemoveChannels )
                    {
                        return;
                    }

                    // Ends as one past the highest index among the selected channels (selected at
                    // 1 and 4 gives 5), or -1 when no selected channel is found. Every pasted
                    // channel is given this same index.
                    int insertIndex = -1;
                    foreach (GMAnimCurveChannel chan in SelectedChannels)
                    {
                        int index = m_animCurve.channels.IndexOf( chan );
                        if( index >= 0 )
                        {
                            insertIndex = Math.Max( index + 1, insertIndex );
                        }
                    }

                    GMAnimCurveChannel selectChannel = null;
                    UndoManager.DoUndoableAction( "Paste Channels", m_animCurve, ( ) =>
                    {
                        foreach( var _c in m_copyBuffer )
                        {
                            // Each buffered channel is duplicated again, so the buffer itself
                            // stays in place and can be pasted repeatedly. Names are made unique
                            // within the curve.
                            _c.project = m_animCurve.project;

                            var resource = _c.DuplicateSimple( ) as GMAnimCurveChannel;

                            if( resource != null )
                            {
                                resource.name = GMAnimCurveAdapter.MakeUniqueChannelName( m_animCurve, _c.name );
                                m_animCurve.AddChannel( resource, insertIndex );

                                if( selectChannel == null )
                                    selectChannel = resource;
                            }
                        }
                    });

                    // The first pasted channel becomes the only selection.
                    if (selectChannel != null)
                        SelectChannel(selectChannel);
                }
            }
        }

        /// <summary>
        /// Overwrites the copy buffer as a side effect. With nothing selected, CopyChannels does
        /// nothing and the old buffer contents are pasted. The forced paste always adds new
        /// channels, even when one channel is selected.
        /// </summary>
        public void DuplicateChannels()
        {
            CopyChannels();
            PasteChannels(true);
        }

        /// <summary>
        /// A channel row gets a background only when its channel is selected. Every point row gets
        /// the point background, or the selection colour when its channel is the only selected one
        /// and its index is in the module's selected points. The height minus one leaves a
        /// one-pixel gap between point rows.
        /// </summary>
        private void ClientRender( TimeSpan _deltatime, rect _contentArea )
        {
            foreach( GUIBase ge in StackedGadgets )
            {
                ChannelItem item = ge as ChannelItem;
                ChannelPointItem ptItem = ge as ChannelPointItem;

                rect r = ge.RelativeContentRect;

                if ( item != null )
                {
                    // draw a background if selected
                    if (m_selectedChannels.Contains(item.m_channel))
                    {
                        Scene.DrawQuad(r.x, r.y, r.w, r.h, SelectionColour);
                    }
                }
                else if( ptItem != null )
                {
                    Colour col = PointItemBGColour;

                    if( m_selectedChannels.Count == 1 && m_selectedChannels[ 0 ] == ptItem.m_parentItem.m_channel && m_module.SelectedPoints.Contains( ptItem.PointIndex ) )
                        col = PointItemSelectColour;

                    Scene.DrawQuad( r.x, r.y, r.w, r.h - 1, col );
                }
            }
        }

        /// <summary>
        /// Acts only when exactly one selected channel has a row in the stack.
        /// </summary>
        public void Menu_Rename()
        {
            List< ChannelItem > items = SelectedItems;
            if (items.Count == 1)
                items[0].Rename();
        }

        

        /// <summary>
        /// Only one dialog exists at a time, and an earlier one is cancelled first. Colour changes
        /// are written to the channel as they happen; OK keeps the chosen colour and Cancel
        /// restores the starting colour.
        /// </summary>
        internal void ShowChannelColourPicker( GMAnimCurveChannel _channel )
        {
            if ( _channel == null )
                return;
            
            if ( m_colourDialog != null )
                m_colourDialog.Close( eWindowCloseReason.Cancel );
            
            m_colourDialog = new ColourDialog( null, new Colour(_channel.colour) );

            m_colourDialog.AllowAlphaChannel = false;

            m_colourDialog.OnColourChanged.DoEveryTime( ( Colour _col ) =>
            {
                _channel.colour = _col.Value;
            } );

            m_colourDialog.Result.DoEveryTime( ( ColourDialog.DialogResult _result, Colour _col, Colour _initialColour ) =>
            {
                switch (_result)
                {
                case ColourDialog.DialogResult.OK:
                    _channel.colour = _col.Value;

                    break;
                case ColourDialog.DialogResult.Cancel:
                    _channel.colour = _initialColour.Value;

                    break;
                }
            } );

            // The reference is cleared only when the dialog being destroyed is still the current
            // one, so closing an older dialog does not drop a newer one.
            m_colourDialog.OnDestroyed.DoEveryTime( ( GUIBase _g ) =>
            {
                if( _g == m_colourDialog )
                    m_colourDialog = null;
            } );
        }

        /// <summary>
        /// Linear search of the rows by stored channel index; returns null when no row has that
        /// index.
        /// </summary>
        public ChannelItem GetChannelItem( int _channelIdx )
        {
            foreach( GUIBase item in StackedGadgets )
            {
                ChannelItem ci = item as ChannelItem;
                if ( ci != null && ci.m_channelIndex == _channelIdx )
                    return ci;
            }
            return null;
        }

        /// <summary>
        /// Every current row goes to a pool (channel rows lose their handlers first) and the stack
        /// is emptied. Then one ChannelItem is added per channel, each followed by its point rows
        /// if expanded. Selected channels no longer in the curve are dropped, and if none remain
        /// the first channel is selected. The selection event always fires, and any open colour
        /// dialog is cancelled.
        /// </summary>
        public void Populate( string _itemStyle, string _itemContentLayout )
        {
            // store our old gadgets
            foreach( GUIBase item in StackedGadgets )
            {
                ChannelItem ci = item as ChannelItem;
                ChannelPointItem cpi = item as ChannelPointItem;

                if( ci != null )
                {
                    ci.RemoveEventHandlers();
                    m_channelItemPool.Add( ci );
                }
                else if( cpi != null )
                {
                    m_channelPointPool.Add( cpi );
                }
            }
            
            RemoveStackedGadgets(false);

            for ( int i = 0; i < m_animCurve.channels.Count; ++i )
            {
                ChannelItem item;

                // add ChannelItem
                if ( m_channelItemPool.Count > 0 )
                {
                    item = m_channelItemPool.Last( );
                    m_channelItemPool.RemoveAt( m_channelItemPool.Count - 1 );
                }
                else
                {
                    // A new row gets the index when it is built; a pooled row is given the curve
                    // and index by Init.
                    item = new ChannelItem( this, i, _itemStyle, _itemContentLayout );
                }

                bool bChannelDisabled = m_module.ChannelDisabled( i );
                item.Init( m_animCurve, i, bChannelDisabled );
                AddChildGadget( item );

                if( item.Expanded )
                {
                    AddChannelPointGadgets( item, false );
                }

            }

            m_selectedChannels = m_selectedChannels.Where( _ch => m_animCurve.channels.Contains( _ch ) ).ToList( );

            if( !m_selectedChannels.Any() &&  m_animCurve.channels.Any() )
                m_selectedChannels.Add( m_animCurve.channels[ 0 ] );

            RequireRender = true;
            
            OnSelectionChanged.Throw();

            m_colourDialog?.Close( eWindowCloseReason.Cancel );
        }

        /// <summary>
        /// Builds one point row per point. With _bInsert the rows go directly after the channel
        /// row; otherwise they are appended, which is how Populate works, since it adds rows in
        /// order. m_childItems records the rows so ExpandCollapse can remove them later.
        /// </summary>
        private void AddChannelPointGadgets( ChannelItem _item, bool _bInsert )
        {
            IList< CurvePoint > points = _item.Points;
            List< ChannelPointItem > newItems = new List< ChannelPointItem >( points.Count );
            for ( int i = 0; i < points.Count; ++i )
            {
                ChannelPointItem ptItem;
                if ( m_channelPointPool.Any( ) )
                {
                    ptItem = m_channelPointPool.Last( );
                    m_channelPointPool.RemoveAt( m_channelPointPool.Count - 1 );
                }
                else
                {
                    ptItem = new ChannelPointItem( WindowInterface );
                }

                ptItem.Init( _item, i );
                newItems.Add( ptItem );
            }

            if (_bInsert)
            {
                int index = StackedGadgets.IndexOf(_item);

                foreach (ChannelPointItem item in newItems)
                    AddChildGadget(item, ++index);
            }
            else
            {
                foreach (ChannelPointItem item in newItems)
                    AddChildGadget(item);
            }
            
            _item.m_childItems = newItems;
        }

        internal void ExpandCollapse( ChannelItem _item, bool _bExpanded )
        {
            if ( _bExpanded )
            {
                AddChannelPointGadgets( _item, true );
            }
            else
            {
                // Collapsing needs m_childItems set by an earlier expand. The rows are removed
                // from the stack and returned to the pool.
                foreach ( ChannelPointItem p in _item.m_childItems )
                {
                    p.RemoveFromParent( );
                    m_channelPointPool.Add( p );
                }

                _item.m_childItems = null;
            }
        }

        public void DeleteSelectedChannels()
        {
            DeleteChannels(SelectedChannels, null);
        }

        internal void DeleteChannel(ChannelItem _item)
        {
            DeleteChannels(new List<GMAnimCurveChannel>() { _item.m_channel }, null);
        }

        /// <summary>
        /// Does nothing when the list is empty or the module forbids removal. With no message
        /// given, a default one is built that lists the channel names joined by ", ". Deletion
        /// happens only after OK: focus goes back to the gadget that was active when the dialog
        /// opened, and all channels are deleted in one undo step.
        /// </summary>
        public void DeleteChannels( List< GMAnimCurveChannel > _channels, string _msg = null )
        {
            if( !_channels.Any( ) )
                return;

            if( !m_module.AllowAddRemoveChannels )
            {
                return;
            }

            string bmodName = "cloud.AnimCurveEditor.Confirm Dialogs.deleteConfirm";
            string[] localiseTokens = null;
            if( _msg == null ) 
            {
                _msg = "AnimCurve_DeleteConfirm";
                var names = _channels.Select(_channel => _channel.name);
                localiseTokens = new string[] { string.Join(", ", names) };
            }

            GUIBase window = WindowInterface.ActiveGadget;
            PresentConfirmationDialog(_msg, localiseTokens, bmodName, ( ) =>
            {
                WindowInterface.SetFocus(window, true, false, false);
                UndoManager.DoUndoableAction("Delete Channels", m_animCurve, ( ) =>
                {
                    foreach( GMAnimCurveChannel chan in _channels )
                        m_animCurve.DeleteChannel( chan );
                });
            });
        }

        /// <summary>
        /// Tracks the one confirmation dialog this instance has open; a newer dialog replaces it.
        /// </summary>
        ConfirmDialog ms_confirmDialog;

        ////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Facilitates ConfirmDialog creation. Closes ms_confirmDialog if it is
        /// already shown and creates a new one. _prefName is passed on to the
        /// dialog as its preference name.
        /// </summary>
        ////////////////////////////////////////////////////////////////////////
        private ConfirmDialog PresentConfirmationDialog(
          string _locMessage, string[] _locArgs, string _prefName, Action _confirmAction )
        {
            if (ms_confirmDialog != null)
                ms_confirmDialog.Close();

            ms_confirmDialog = ConfirmDialog.ShowDialog( "OKCancelDialog",
            ( result ) =>
            {
              // Any result other than OK (the dialog's confirm button) just dismisses the dialog without acting.
              if ( result == ConfirmDialog.eResult.OK )
                _confirmAction(); // dialog resulted in confirmation (yes)

              // Cleared after any result, since the dialog is finished.
              ms_confirmDialog = null;
            },
            _locMessage, null, _prefName, true, _locArgs: _locArgs);

            if( ms_confirmDialog != null )
            {
                // Clears the field only when the dialog being destroyed is still the tracked one,
                // so an old dialog cannot clear a newer one.
                ms_confirmDialog.OnDestroyed.DoEveryTime( ( GUIBase _g ) =>
                {
                    if( _g == ms_confirmDialog )
                        ms_confirmDialog = null;
                });
            }

            return ms_confirmDialog;
        }
    }
}
