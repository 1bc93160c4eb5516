/*
 * Keeps one sequence track and its row in the dope sheet in step. Binding the track builds child
 * models and dope-sheet keys from the track's keyframe store, and change notifications from the
 * track rebuild whichever part changed. Edits to keys, from property changes, moves or resizes, go
 * back through SaveKeyframes inside undoable actions. The model also builds the track's context
 * menu, accepts drag-and-drop and pick-whip drops, reparents and reorders tracks, and computes the
 * key span used to size the track background and to place anim curves. Hidden and locked state is
 * mirrored onto modifiers, keys and all child models.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions.Modifiers;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    /// <summary>
    /// Model behind one dope-sheet row. It is built around a single GMBaseTrack, holds child models
    /// for that track's sub-tracks, and raises PropertyChanged through a weak event so views can
    /// bind to it.
    /// </summary>
    public class SequenceTrackModel : ControllerBinding, IDopeSheetModel
    {
        /// <summary>
        /// Track key bounds, used to resize the background
        /// </summary>
        private float m_lastKeyOnTrack;
        /// <summary>
        /// The constructor sets the first bound to float.MaxValue and the last to 0, so the first
        /// key compared replaces both; UpdateTrackBounds recomputes them.
        /// </summary>
        private float m_firstKeyOnTrack;

        public eTrackBackgroundResize BackgroundResizeMode { get { return m_bgResize; } }
        /// <summary>
        /// Read once from the track adapter in the constructor. GetKeyBounds uses it to choose the
        /// bounds: this track's keys only, these plus the parent's keys, all descendants' keys, or
        /// none when Disabled.
        /// </summary>
        private eTrackBackgroundResize m_bgResize;

        /// <summary>
        /// Gadgets opened by ShowValueDialog. The list is created on first use, each gadget removes
        /// itself when destroyed, and Dispose destroys any that remain.
        /// </summary>
        private IList<GUIBase> m_valueDialogs;
        private MessageDialog m_valueDialogError;

        private readonly SequenceDopeSheet m_dopesheet;

        /// <summary>
        /// When true, OnPropertyChanged raises nothing: setters still store their values but
        /// listeners are not told.
        /// </summary>
        public bool DontThrowChanged { get; set; }


        private IList<DopeSheetKey> m_keyframes;
        public SequenceDopeSheetHierarchyItem HierarchyGadget { get { return m_trackHierarchyGadget; } }
        public GMBaseTrack Resource
        {
            get;
            private set;
        }

        private IList<IDopeSheetModel> m_children;
        private SequenceDopeSheetHierarchyItem m_trackHierarchyGadget;

        /// <summary>
        /// Notifies only on a real change. AddSharedContextMenuOptions reads it to leave out the
        /// sprite frame editing entries.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return m_isReadOnly;
            }
            set
            {
                if (m_isReadOnly == value)
                    return;
                m_isReadOnly = value;
                OnPropertyChanged();
            }
        } private bool m_isReadOnly;
        /// <summary>
        /// Hiding adds an InvisibleModifier to the track and showing removes it. The new value is
        /// then pushed to every key and, through each child's own setter, down the subtree. A
        /// SequenceTrackModel child already in that state returns early and leaves its own subtree
        /// alone.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                return m_isHidden;
            }
            set
            {
                if (m_isHidden == value)
                    return;

                m_isHidden = value;
                if (m_isHidden)
                    Track.adapter<GMTrackAdapter>().setModifier<InvisibleModifier>(new InvisibleModifier());
                else
                    Track.adapter<GMTrackAdapter>().removeModifier<InvisibleModifier>();

                OnPropertyChanged();
		
				// Keyframes stays null until OnApplyBinding first assigns it.
				if (Keyframes != null)
					foreach (DopeSheetKey key in Keyframes)
						key.KeyHidden = m_isHidden;

				if (HasChildren)
                    foreach (IDopeSheetModel child in Children)
                        child.IsHidden = m_isHidden;
            }
        } private bool m_isHidden;
        /// <summary>
        /// Locking adds a LockedModifier and removes this track's keys from the track panel
        /// selection, so no locked key stays selected. OnTrackLocked is raised after
        /// PropertyChanged, for both lock and unlock. Keys and children then follow the same way as
        /// in IsHidden.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                return m_isLocked;
            }
            set
            {
                if (m_isLocked == value)
                    return;
                
                m_isLocked = value;
                if (m_isLocked)
                {
                    Track.adapter<GMTrackAdapter>().setModifier<LockedModifier>(new LockedModifier());
                    m_dopesheet.Tracks.TrackPanel.DeselectAllKeys(this);
                }
                else
                    Track.adapter<GMTrackAdapter>().removeModifier<LockedModifier>();
                
                OnPropertyChanged();
                m_dopesheet.OnTrackLocked.Throw(this, m_isLocked);

                if (Keyframes != null)
					foreach (DopeSheetKey key in Keyframes)
						key.KeyLocked = m_isLocked;

				if (HasChildren)
                    foreach (IDopeSheetModel child in Children)
                        child.IsLocked = m_isLocked;
            }
        } private bool m_isLocked;
        public bool HasShadow { get; set; }
        /// <summary>
        /// Assigning a list clears this track's selection, destroys every old key and asks the
        /// track panel to refresh selection. The row height becomes the tallest key's DesiredHeight
        /// in pixels: keys wanting 21 and 40 give 40. A null or empty list falls back to 21 pixels,
        /// matching the field default. Last, any hierarchy gadget refreshes.
        /// </summary>
        public IList<DopeSheetKey> Keyframes 
        { 
            get { return m_keyframes; }
            private set
            {
                // The selection is cleared before the old keys are destroyed, so it never holds
                // destroyed keys.
                m_selectedKeys?.Clear();

                if (m_keyframes != null)
                    foreach (DopeSheetKey key in m_keyframes)
                        key.Destroy();
                m_keyframes = value; 
                OnPropertyChanged();
                m_dopesheet.Tracks.TrackPanel.UpdateTrackKeySelection(this);

                if ((m_keyframes != null) && (m_keyframes.Count > 0))
                    TrackHeight = new GUIAlignmentInput(m_keyframes.Max(key => key.DesiredHeight.value), eGUIAlignmentMode.Pixel);
                else
                    TrackHeight = new GUIAlignmentInput(21, eGUIAlignmentMode.Pixel, true);

                if (m_trackHierarchyGadget != null)
                    m_trackHierarchyGadget.OnKeyframesUpdated();
            }
        }
        public IList<DopeSheetKey> SelectedKeys { get { return m_selectedKeys; } }

        /// <summary>
        /// Maps each keyframe id to its dope-sheet key. CreateDopeSheetKeys replaces the whole
        /// dictionary when it rebuilds, so a reference taken before a rebuild keeps the old map.
        /// </summary>
        public IDictionary<Guid, SequenceDopeSheetKey> KeyframesById { get { return m_keyMap; } }

        private readonly GMSequence m_sequence;
        public GMBaseTrack Track;

        /// <summary>
        /// False when there is no Track, so the adapter is only read for a bound track.
        /// </summary>
        public bool AllowChildren { get { return (Track != null) && Track.adapter<GMTrackAdapter>().allowChildren; } }
        public bool AllowReorder { get { return (Track != null) && Track.adapter<GMTrackAdapter>().allowReorder; } }
        /// <summary>
        /// Both reorder variants require AllowReorder first, which also covers a null Track before
        /// the adapter is read.
        /// </summary>
        public bool AllowReorderToRoot { get { return AllowReorder && Track.adapter<GMTrackAdapter>().allowReorderToRoot; } }
        public bool AllowReorderWithinParentType { get { return AllowReorder && Track.adapter<GMTrackAdapter>().allowReorderWithinParentType; } }
        /// <summary>
        /// Only tests that a list exists, so an empty Children list still counts as having
        /// children.
        /// </summary>
        public bool HasChildren { get { return (Children != null); } }
        /// <summary>
        /// Every assignment, even of the same list, raises PropertyChanged and recomputes which
        /// child draws the shadow. SetParent and MoveItem assign an edited list back to get this.
        /// </summary>
        public IList<IDopeSheetModel> Children 
        { 
            get { return m_children; } 
            set 
            { 
                m_children = value;
                OnPropertyChanged();
                UpdateChildrenShadow();
            } 
        }
        public IDopeSheetModel Parent { get; set; }

        public float FirstKeyOnTrack { get { return m_firstKeyOnTrack; } }
        public float LastKeyOnTrack { get { return m_lastKeyOnTrack; } }
        
        /// <summary>
        /// Seeded from the track in the constructor and resynced in BoundObject_OnChange when
        /// "isCreationTrack" changes.
        /// </summary>
        public bool IsCreationTrack
        {
            get { return m_isCreationTrack; }
            set
            {
                if (m_isCreationTrack == value)
                    return;

                m_isCreationTrack = value;
                OnPropertyChanged();
            }
        }
        private bool m_isCreationTrack;

        /// <summary>
        /// Set from the track's colour in BoundObject_OnChange. It notifies only when the colour
        /// differs.
        /// </summary>
        public Colour TrackColour
        {
            get => m_trackColour;
            set
            {
                if( m_trackColour == value )
                    return;
                m_trackColour = value;
                OnPropertyChanged();
            }
        }

        private Colour m_trackColour;

        public bool InheritTrackColour
        {
            get => m_inheritTrackColour;
            set
            {
                if( m_inheritTrackColour == value )
                    return;
                
                m_inheritTrackColour = value;
                OnPropertyChanged();
            }
        }

        private bool m_inheritTrackColour;


        /// <summary>
        /// Virtual so derived rows can change how height is stored. The equality check stops
        /// repeated notifications when the Keyframes setter computes the same height again.
        /// </summary>
        public virtual GUIAlignmentInput TrackHeight
        {
            get => m_trackHeight;
            set
            {
                if (m_trackHeight == value)
                    return;
                m_trackHeight = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// 21-pixel default, the same value the Keyframes setter uses when the track has no keys.
        /// </summary>
        private GUIAlignmentInput m_trackHeight = new GUIAlignmentInput(21, eGUIAlignmentMode.Pixel, true);


        private IDictionary<Guid, SequenceDopeSheetKey> m_keyMap = new Dictionary<Guid, SequenceDopeSheetKey>();

        private ContextMenu m_contextMenu;
        /// <summary>
        /// Each read records the current mouse position, so cursor-based entries act where the menu
        /// was requested. The menu is built on the first read and reused after that, because
        /// HasContextMenuOptions always returns true. With no Track, CreateContextMenu leaves the
        /// field null: the getter returns null and tries again on the next read.
        /// </summary>
        public ContextMenu ContextMenu
        {
            get
            {
                m_contextMenuLocation = new point(IDE.WindowManager.MouseX, IDE.WindowManager.MouseY);

                if (m_contextMenu == null && HasContextMenuOptions())
                    CreateContextMenu();
                return m_contextMenu;
            }
        }

        /// <summary>
        /// This track's selected keys, kept by OnKeySelected in order of most recent selection.
        /// </summary>
        private IList<DopeSheetKey> m_selectedKeys;
        private point m_contextMenuLocation = new point(0f, 0f);

        public Action<DopeSheetKey, bool> Select { get; set; }
        /// <summary>
        /// A struct. PropertyChanged returns it by reference, so subscribing changes this field and
        /// not a copy.
        /// </summary>
        private WeakEventStruct<PropertyChangedEventHandler> m_PropertyChanged = new WeakEventStruct<PropertyChangedEventHandler>();

        /// <summary>
        /// Resource is set only for a non-null track. Background mode and creation flag are read
        /// here, the bounds get their sentinel values, and the selection list is allocated. Keys
        /// and children wait for OnApplyBinding.
        /// </summary>
        public SequenceTrackModel(GMSequence _sequence, GMBaseTrack _track, SequenceDopeSheet _dopesheet)
        {
            m_sequence = _sequence;
            Track = _track;
            m_dopesheet = _dopesheet;

            if (_track != null)
                Resource = _track;

            m_bgResize = Resource.adapter<GMTrackAdapter>().backgroundMode;
            m_firstKeyOnTrack = float.MaxValue;
            m_lastKeyOnTrack = 0;
            m_isCreationTrack = _track.isCreationTrack;

            m_selectedKeys = new List<DopeSheetKey>();
        }

        /// <summary>
        /// Does nothing until CreateHierarchyGadget has made a gadget, or after that gadget is
        /// destroyed.
        /// </summary>
        public void BeginRename()
        {
            if(m_trackHierarchyGadget != null)
                m_trackHierarchyGadget.EditTrackName();
        }

        public void ShowProperties()
        {
            if (m_trackHierarchyGadget != null)
                m_trackHierarchyGadget.ShowProperties();
        }

        /// <summary>
        /// Returns the cached gadget if there is one. Otherwise the track adapter builds it and it
        /// is bound to the same object as this model. The cache clears when the gadget is
        /// destroyed, so the next call builds a new one. Each new gadget also subscribes to the
        /// dope sheet's begin, abort and complete track-link events.
        /// </summary>
        public GUIBase CreateHierarchyGadget()
        {
            if (m_trackHierarchyGadget != null) 
                return m_trackHierarchyGadget;
            m_trackHierarchyGadget = Resource.adapter<GMTrackAdapter>().getSequenceDopeSheetHierarchyItem(m_dopesheet, this);
            m_trackHierarchyGadget.BindModelObject(BoundObject);
            m_trackHierarchyGadget.OnDestroyed.DoEveryTime(_gadget => {m_trackHierarchyGadget = null;});

            m_dopesheet.OnBeginTrackLink.DoEveryTime(m_trackHierarchyGadget.StartTrackLinking);
            m_dopesheet.OnAbortTrackLink.DoEveryTime(m_trackHierarchyGadget.AbortTrackLinking);
            m_dopesheet.OnCompleteTrackLink.DoEveryTime(m_trackHierarchyGadget.CompleteTrackLinking);

            return m_trackHierarchyGadget;
        }

        public void PickWhipDropped(PickWhipContext _context, float _mousex, float _mousey)
        {
            // Only canvas-target contexts are filled in, with this track as the target and its
            // name. IsPickWhipTarget accepts the same context type, so hover and drop agree.
            if(_context is CanvasTargetEventContext)
            {
                CanvasTargetEventContext cont = _context as CanvasTargetEventContext;
                cont.TargetId = Track;
                cont.TargetName = Track.name;
            }
        }

        public bool IsPickWhipTarget(PickWhipContext _context, float _mousex, float _mousey)
        {
            return _context is CanvasTargetEventContext;
        }

        /// <summary>
        /// Linking needs the other track to exist and to have exactly the same runtime type as this
        /// one; a subclass does not match. LinkModifierExt.IsCircular must also find no loop
        /// through existing links.
        /// </summary>
        public bool CanLinkWithOtherTrack(SequenceTrackModel _other)
        {
            if (_other.Track == null)
                return false;
            if(_other.Track.GetType() != Track.GetType())
                return false;

            if (LinkModifierExt.IsCircular(Track, _other.Track))
                return false;
            return true;
        }

        /// <summary>
        /// Passes the key's time, keyframe and stretch flag to SetValueAtKey, which opens an asset
        /// picker to change the key's asset.
        /// </summary>
        public void OpenEditValue(SequenceDopeSheetKey _key)
        {
            SetValueAtKey(_key.Key, _key.Keyframe, _key.Stretch);
        }

        /// <summary>
        /// The menu refreshes m_contextMenuLocation each time it becomes active. The shared options
        /// get the location through a lambda, so they read the field when they run, not a copy
        /// taken now.
        /// </summary>
        private void CreateContextMenu()
        {
            if(Track == null)
                return;

            m_contextMenu = new ContextMenu();
            m_contextMenu.OnActiveStateChange.DoEveryTime(_active =>
            {
                if (_active)
                {
                    m_contextMenuLocation = new point(IDE.WindowManager.MouseX, IDE.WindowManager.MouseY);
                }
            });
            
            AddSharedContextMenuOptions(m_contextMenu, () => m_contextMenuLocation);
        }

        private bool HasContextMenuOptions()
        {
            return true;
        }

        /// <summary>
        /// GetCursorPoint supplies the screen point whose x becomes a key time through GetMouseKey.
        /// Sprite frame tracks get only frame entries, which broadcast named messages to the dope
        /// sheet, and none at all when read-only; the method returns before any key entries are
        /// added. Other tracks get key copy, cut and paste, then add, split, paste-in-place and
        /// delete, with curve entries for parameter tracks.
        /// </summary>
        public void AddSharedContextMenuOptions(ContextMenu _menu, Func<point> GetCursorPoint)
        {
            if (Track is GMSpriteFramesTrack)
            {
                if (!IsReadOnly)
                {
                    _menu.AddLocalisedEntry("ImageEditor_AddFrame", "", "SpriteEditor.AddFrame", () => m_dopesheet.Broadcast("Sprite_AddFrame"));
                    _menu.AddLocalisedEntry("ImageEditor_InsertFrame", "", "Insert", () => m_dopesheet.Broadcast("Sprite_InsertFrame"));
                    
                    _menu.AddSeparator();

                    _menu.AddLocalisedEntry("ImageEditor_Cut", "", "Cut", () => m_dopesheet.Broadcast("Sprite_CutSelected"));

                    _menu.AddLocalisedEntry("SpriteEditor_ContextMenu_Copy", string.Empty, "Copy", () => m_dopesheet.Broadcast("Sprite_CopyFrames"));
                    _menu.AddLocalisedEntry("SpriteEditor_ContextMenu_Paste", string.Empty, "Paste", () => m_dopesheet.Broadcast("Sprite_PasteFrames"));
                    
                    _menu.AddSeparator();

                    _menu.AddLocalisedEntry("ImageEditor_DeleteFrames", string.Empty, "Delete", () => m_dopesheet.Broadcast("Sprite_DeleteFrames"));
                }

                return;
            }

            _menu.AddLocalisedEntry("ContextMenu_CopyKeys", "", "Copy", () => Command.execute("sequence_editor_copy"));
            _menu.AddLocalisedEntry("ContextMenu_CutKeys", "", "Cut", () => Command.execute("sequence_editor_cut"));
            _menu.AddLocalisedEntry("ContextMenu_PasteKeys", "", "Paste", () => Command.execute("sequence_editor_paste"));
            
            _menu.AddSeparator();

            // For a non-parameter track with no keyframes yet, this opens the add-tracks window at
            // that time. Otherwise a key is added to this track only.
            MenuEntry addEntry = _menu.AddLocalisedEntry("ContextMenu_AddKey", "", callback: () =>
            {
                float newKey = m_dopesheet.Tracks.GetMouseKey(GetCursorPoint().x);
                if (!Track.adapter<GMTrackAdapter>().isParameterTrack && Track.adapter<GMTrackAdapter>().getKeyframes().Count == 0)
                {
                    m_dopesheet.ShowAddTracksWindow(Track, newKey);
                }
                else
                {
                    m_dopesheet.AddKey(newKey, new List<GMBaseTrack> { Track }, false);
                }
            });

            MenuEntry splitEntry = _menu.AddLocalisedEntry("ContextMenu_SplitKey", "", callback: () =>
            {
                float newKey = m_dopesheet.Tracks.GetMouseKey(GetCursorPoint().x);
                m_dopesheet.SplitKey(newKey, new List<GMBaseTrack> { Track }, false);
            });
            // Pastes the copied keys at the cursor time, not at the playhead.
            _menu.AddLocalisedEntry("ContextMenu_PasteKeysInPlace", "", callback: () =>
            {
                float key = m_dopesheet.Tracks.GetMouseKey(GetCursorPoint().x);
                m_dopesheet.PasteKeys(key);
            });

            _menu.AddSeparator();

            MenuEntry deleteKeyEntry = _menu.AddLocalisedEntry("ContextMenu_DeleteKeys", "", "Delete", callback: () =>
            {
                m_dopesheet.DeleteSelectedKeys();
            });

            // Runs each time the menu's active state changes. Delete needs a selected key anywhere
            // in the dope sheet, not only on this track. Add needs no curve and no keyframe
            // returned for the cursor time. Split needs no curve and a returned key that starts
            // before the cursor. Example: key at 10, cursor 15 enables split and disables add;
            // cursor exactly 10 disables both.
            _menu.OnActiveStateChange.DoEveryTime(_active =>
            {
                float newKey = m_dopesheet.Tracks.GetMouseKey(GetCursorPoint().x);
                IKeyframe thisKey = Track.adapter<GMTrackAdapter>().getThisOrNullKeyframe(newKey);
                // Tracks without a parameter adapter count as having no curve.
                bool hasAnimCurve = Track.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() ?? false;

                if (deleteKeyEntry != null)
                    deleteKeyEntry.Active = m_dopesheet.SelectedKeys.Count > 0;

                if (splitEntry != null)
                    splitEntry.Active = !hasAnimCurve && ( thisKey != null && newKey > thisKey.Key );
                if (addEntry != null)
                    addEntry.Active = !hasAnimCurve && (thisKey == null);
            });


            // Curve entries appear only when the track has a parameter adapter that allows anim
            // curves.
            if (Track.adapter<GMParameterTrackAdapter>()?.allowAnimCurve ?? false)
            {
                //
                // Working with curves on parameter track
                //

                _menu.AddSeparator();

                MenuEntry convertToCurveEntry = _menu.AddLocalisedEntry("ContextMenu_ConvertToAnimCurve", callback: () =>
                {
                    ConvertTrackToEmbeddedCurve();
                });

                _menu.AddLocalisedEntry("ContextMenu_SetToAnimCurve", callback: () =>
                {
                    ShowAnimCurveBrowserForTrack();
                });

                MenuEntry convertToKeysEntry = _menu.AddLocalisedEntry("ContextMenu_ConvertToKeys", callback: () =>
                {
                    ConvertTrackCurveToKeys();
                });

                MenuEntry exportAnimCurveEntry = _menu.AddLocalisedEntry("ContextMenu_ExportEmbeddedAnimCurve", callback: () =>
                {
                    ExportEmbeddedAnimCurve();
                });

                // Convert-to-curve is active unless the curve is already embedded. With an
                // external curve its label switches to the embed wording, matching what
                // ConvertTrackToEmbeddedCurve then does. Convert-to-keys needs any curve; export
                // needs an embedded one.
                _menu.OnActiveStateChange.DoEveryTime(_active =>
                {
                    GMAnimCurve curve = Track.adapter<GMParameterTrackAdapter>()?.getAnimCurve();

                    convertToCurveEntry.Active = (curve == null || !curve.IsEmbedded);
                    convertToCurveEntry.LocalisedLabel = curve != null && !curve.IsEmbedded ? "SequenceEditor_AnimCurve_EmbedCurve" : "ContextMenu_ConvertToAnimCurve";

                    convertToKeysEntry.Active = (curve != null);
                    exportAnimCurveEntry.Active = (curve != null && curve.IsEmbedded);
                });
            }
        }

        private void ExportEmbeddedAnimCurve()
        {
            // Uses the key span from the most recent UpdateTrackBounds call.
            m_dopesheet.ExportEmbeddedAnimCurve(Track, FirstKeyOnTrack, LastKeyOnTrack);
        }

        private void ConvertTrackCurveToKeys()
        {
            // Returns when the parameter adapter reports no curve. The conversion runs as one undo
            // step on this track.
            if (!Track.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() ?? false)
                return;

            UndoManager.DoUndoableAction("Convert track curve to keys", Track, () =>
            {
                Track.adapter<GMParameterTrackAdapter>()?.convertAnimCurveToKeys();
            });
        }

        /// <summary>
        /// Tracks without a parameter adapter are ignored. An external curve is embedded as it is.
        /// Otherwise the keys become a curve that starts at FirstKeyOnTrack and ends at the last
        /// key's end or the sequence length, whichever is earlier. Example: first key 10, last end
        /// 120, sequence length 100 gives a curve length of 90.
        /// </summary>
        private void ConvertTrackToEmbeddedCurve()
        {
            GMParameterTrackAdapter paramAdapter = Track.adapter<GMParameterTrackAdapter>();

            if (paramAdapter == null)
                return;

            GMAnimCurve curve = paramAdapter.getAnimCurve();

            if (curve != null && !curve.IsEmbedded)
            {
                UndoManager.DoUndoableAction("Embed external anim curve", Track, () =>
                {
                    paramAdapter.convertAnimCurveKeysToEmbedded();
                });
            }
            else
            {
                UndoManager.DoUndoableAction("Convert track keys to curve", Track, () =>
                {
                    float length = Math.Min(LastKeyOnTrack, m_sequence.length) - FirstKeyOnTrack;
                    paramAdapter.convertKeysToAnimCurve(FirstKeyOnTrack, length);
                });
            }
        }

        private void ShowAnimCurveBrowserForTrack()
        {
            if (!Track.adapter<GMParameterTrackAdapter>()?.allowAnimCurve ?? false)
                return;

            // The span is worked out when the browser returns a curve, with the same clamp to the
            // sequence length as ConvertTrackToEmbeddedCurve.
            m_dopesheet.ShowAnimCurveBrowserForTrack(Track, (curve) =>
            {
                float length = Math.Min(LastKeyOnTrack, m_sequence.length) - FirstKeyOnTrack;
                m_dopesheet.AssignExternalAnimCurve(Track, curve, FirstKeyOnTrack, length);
            });
        }

        /// <summary>
        /// Returns null when no extension is registered for this exact track type. SetValueAtKey
        /// then returns before showing the explorer.
        /// </summary>
        private Type[] GetSupportedAssetTypes()
        {
            ISequenceExtension extension = SequenceExtensionManager.GetExtensionForTrackType(Track.GetType());

            if (extension == null)
                return null;

            return extension.SupportedResources;
        }
        /// <summary>
        /// Lists resources of the supported types in the context of the owning sequence. It leaves
        /// out nulls, folders and anything the sequence refuses, and offers an add-new entry but no
        /// none entry.
        /// </summary>
        private void SetValueAtKey(float _key, IKeyframe _existingKey, bool _stretch)
        {
            IProvideIDE provideIDE = m_dopesheet.Owner as IProvideIDE;

            AssetExplorer explorer = new AssetExplorer(provideIDE, "SequenceEditor_SetKeyAsset");

            Type[] types = GetSupportedAssetTypes();
            if (types == null) 
                return;
            var p = new ResourceListViewParams(provideIDE, types, new[] { m_dopesheet.Sequence });
            p.FilterFunction = _res => _res != null && !(_res is GMFolder) && m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(_res);
            p.AddNew = true;
            p.AddNone = false;
            List<ListViewItem> items = ResourcesHelper.BuildResourceListView(p, null).ToList();

            foreach (ListViewItem item in items)
            {
                explorer.AddChildGadget(item);
            }

            // The choice is applied inside an undo action, and tags that are not resources are
            // ignored. For an existing key only the first channel's asset changes; time, length
            // and disabled flag are kept. Otherwise any key at that time is removed and a new one
            // is added with the asset's duration, at least 1: a duration of 0 gives length 1.
            explorer.OnItemSelected.DoEveryTime((ListViewItem _listItem) =>
            {
                UndoManager.DoUndoableAction("Set key value", Track, () =>
                {
                    ResourceBase res = _listItem.Tag as ResourceBase;

                    if (res == null)
                        return;
                    
                    if(_existingKey != null)
                    {
                        ChannelValueCollection<IKeyframeData> keyframeData = _existingKey.GetChannelCollection();
                        ((AssetKeyframe)keyframeData[0]).Id = res;
                        Track.adapter<GMTrackAdapter>().replaceKeyframe(_existingKey.id, _key, keyframeData, _stretch, _existingKey.Length, _existingKey.Disabled);
                    }
                    else
                    {
                        float duration = res.adapter<IDEResourceAdapter>().getAssetDuration();
                        Track.adapter<GMTrackAdapter>().removeKeyframe(_key, false);
                        Track.adapter<GMTrackAdapter>().addKeyframe(_key, 0, res, _stretch, Math.Max(duration, 1));
                    }
                });
            });

            explorer.ActivateAtMouse();
        }
        /// <summary>
        /// Key and Length changes are skipped because the move and resize handlers save them. Other
        /// changes are ignored while the key is being dragged or resized. A change opens its own
        /// undo action named after the property, or, when an action is already running, saves
        /// inside it so the change joins that step.
        /// </summary>
        private void DopeSheetKey_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_e.PropertyName == "Key" || _e.PropertyName == "Length")
                return;

            DopeSheetKey key = (DopeSheetKey)_sender;
            if (key.IsMoving || key.IsResizing)
                return;

            if (UndoManager.CurrentAction == null)
            {
                UndoManager.DoUndoableAction("Changed " + _e.PropertyName, Track, SaveKeyframes);
            }
            else
            {
                SaveKeyframes();
            }
        }

        private void DopeSheetKey_Moved(DopeSheetKey _key, float _newKey, bool _snapped)
        {
            // The undo step covers every track holding a selected key plus this one.
            // UpdateSelectedKeyTracks refreshes them after the save. OnKeyMoved is raised after
            // the action ends, unlike OnKeyResized, which is raised inside it.
            List<GMBaseTrack> tracks = m_dopesheet.GetSelectedKeyTracks();
            if (!tracks.Contains(Track))
                tracks.Add(Track);
            
            UndoManager.DoUndoableAction("Moved keyframe(s)", tracks, () =>
            {
                SaveKeyframes();
                m_dopesheet.UpdateSelectedKeyTracks();
            });
            m_dopesheet.OnKeyMoved.Throw(_key, _newKey, _snapped);
        }

        private void DopeSheetKey_Resized(DopeSheetKey _key, float _newlength, bool _snapped)
        {
            List<GMBaseTrack> tracks = m_dopesheet.GetSelectedKeyTracks();
            if (!tracks.Contains(Track))
                tracks.Add(Track);

            UndoManager.DoUndoableAction("Resized keyframe(s)", tracks, () =>
            {
                SaveKeyframes();
                m_dopesheet.UpdateSelectedKeyTracks();
                m_dopesheet.OnKeyResized.Throw(_key, _newlength, _snapped);
            });
        }

        /// <summary>
        /// Moves the first keyframe of each creation child track to the time of this track's first
        /// dope-sheet key. It reads the first entry of m_keyframes, so it expects at least one key
        /// to exist.
        /// </summary>
        private void UpdateCreationKeyframesToStartOfFirstKey()
        {
            if (Track.tracks == null)
            {
                return;
            }

            DopeSheetKey firstKey = m_keyframes[0];
            foreach (GMBaseTrack child in Track.tracks)
            {
                if (child.isCreationTrack)
                {
                    var childAdapter = child.adapter<GMTrackAdapter>();
                    IReadOnlyList<IKeyframe> creationKeyFrames = childAdapter.getKeyframes();
                    if (creationKeyFrames.Count > 0)
                    {
                        creationKeyFrames[0].Key = firstKey.Key;
                    }
                }
            }
        }

        /// <summary>
        /// If the bound object is not a track, it breaks into the debugger and leaves the model
        /// with no children or keys. Child models are built before keys, so they exist when the
        /// Keyframes setter refreshes the hierarchy gadget.
        /// </summary>
        protected override void OnApplyBinding(ResourceBase _controller)
        {
            Track = _controller as GMBaseTrack;

            if (Track == null)
            {
                YYDebug.BreakDebugger();
                return;
            }

            ResourceList<GMBaseTrack> subtracks = Track.tracks;
            if (subtracks != null)
                Children = m_dopesheet.RecurseHierarchy(this, subtracks);

            Keyframes = CreateDopeSheetKeys(Track);
        }

        protected override void BoundObject_OnChange(object _sender, string _propertyname)
        {
            // Nothing is updated once the dope sheet is destroyed, or for notifications from any
            // object other than this model's own track.
            if (m_dopesheet.Destroyed)
                return;

            if (_sender != Track)
                return;

            // Child models are rebuilt only when the count differs or an element comparison fails.
            // When the track's list becomes null, existing children are replaced with an empty
            // list, not null, so HasChildren stays true.
            if (_propertyname == "tracks")
            {
                ResourceList<GMBaseTrack> tracks = Track.tracks;
                if (tracks != null)
                {
                    bool changed = Children == null || tracks.Count != Children.Count;
                    if (!changed)
                    {
                        for (int i = 0; i < tracks.Count; i++)
                        {
                            if (tracks[i] != Children[i])
                            {
                                changed = true;
                                break;
                            }
                        }
                    }

                    if (changed)
                        Children = m_dopesheet.RecurseHierarchy(this, tracks);
                }
                else if (Children != null && Children.Count > 0)
                    Children = new List<IDopeSheetModel>();
                
            }
            else if (_propertyname == "keyframes")
            {
                // Any keyframe change rebuilds every dope-sheet key; existing keys are destroyed
                // by the Keyframes setter.
                Keyframes = CreateDopeSheetKeys(Track);
            }
            else if (_propertyname == "modifiers")
            {
                // Keeps the hierarchy gadget's link checkbox in step with whether the track has a
                // LinkModifier.
                if (m_trackHierarchyGadget != null && m_trackHierarchyGadget.LinkCheckbox != null)
                    m_trackHierarchyGadget.LinkCheckbox.Checked = Track.adapter<GMTrackAdapter>().hasModifier<LinkModifier>();
            }
            else if (_propertyname == "trackColour")
            {
                TrackColour = new Colour(Track.trackColour);
            }
            else if (_propertyname == "inheritsTrackColour")
            {
                InheritTrackColour = Track.inheritsTrackColour;
            }
            else if (_propertyname == "isCreationTrack")
            {
                // Keys are rebuilt as well, since CreateDopeSheetKeys filters out creation keys.
                IsCreationTrack = Track.isCreationTrack;
                Keyframes = CreateDopeSheetKeys(Track);
            }
        }

        /// <summary>
        /// Writes the dope-sheet state back to the track. It takes a fresh store from the adapter,
        /// shallow-clones each key's keyframe, overwrites the clone with the key's current state,
        /// and replaces the track's store. Creation keys are realigned last. The loop casts each
        /// entry, so every key must be a SequenceDopeSheetKey.
        /// </summary>
        public void SaveKeyframes()
        {
            IKeyframeStore sequenceKeyframeStore = Track.adapter<GMTrackAdapter>().createEmptyKeyframeStore();

            foreach (SequenceDopeSheetKey dopesheetKey in m_keyframes)
            {
                IKeyframe keyframe = dopesheetKey.Keyframe.ShallowClone();
                dopesheetKey.CopyToKeyframe(keyframe);
                sequenceKeyframeStore.Add(keyframe);
            }

            Track.adapter<GMTrackAdapter>().setKeyframeStore(sequenceKeyframeStore);
            UpdateCreationKeyframesToStartOfFirstKey();
        }

        /// <summary>
        /// With no store or no keyframe list it returns an empty list and leaves m_keyMap as it
        /// was. Otherwise it replaces the map and skips creation keys. Each key comes from the
        /// adapter, copies the disabled, hidden and locked state, is owned by this model, and
        /// reports moves, resizes and property changes to the handlers here. A repeated keyframe id
        /// overwrites the earlier map entry.
        /// </summary>
        private List<DopeSheetKey> CreateDopeSheetKeys(GMBaseTrack _track)
        {
            IKeyframeStore store = _track.adapter<GMTrackAdapter>().getKeyframeStore();
            if (store == null)
                return new List<DopeSheetKey>();

            IReadOnlyList<IKeyframe> keyframes = store.GetKeyframes();
            if (keyframes == null)
                return new List<DopeSheetKey>();

            List<DopeSheetKey> keys = new List<DopeSheetKey>();
            m_keyMap = new Dictionary<Guid, SequenceDopeSheetKey>();

            foreach (IKeyframe keyframe in keyframes)
            {
                if (keyframe.IsCreationKey) continue;
                SequenceDopeSheetKey key = _track.adapter<GMTrackAdapter>().getSequenceDopeSheetKey(m_dopesheet, keyframe);

                key.KeyDisabled = keyframe.Disabled;
                
                key.OwnerTrack = this;
                key.KeyHidden = IsHidden;
                key.KeyLocked = IsLocked;

               
                key.OnMoved.DoEveryTime(new DopeSheetKeyMoved(DopeSheetKey_Moved));
                key.OnResized.DoEveryTime(new DopeSheetKeyResized(DopeSheetKey_Resized));
                key.PropertyChanged.DoEveryTime(DopeSheetKey_PropertyChanged);

                keys.Add(key);
                m_keyMap[key.KeyframeId] = key;
            }

            return keys;
        }

        /// <summary>
        /// Only SequenceTrackModel rows are accepted, and only when this track's adapter allows
        /// children.
        /// </summary>
        public bool WillAcceptAsChild(IDopeSheetModel _model)
        {
            if (Track == null || !Track.adapter<GMTrackAdapter>().allowChildren)
                return false;
            return _model is SequenceTrackModel;
        }

        public void AcceptChild(IDopeSheetModel _model, int _index)
        {
            // Delegates to the child, so the child's SetParent makes the change and records the
            // undo step.
            _model.SetParent(this, _index);
        }

        public void SetParent(IDopeSheetModel _parent, int _index)
        {
            // The undo action records the new parent's track, the old parent's track, the sequence
            // when either parent exists, and the track itself. The casts require both parents to
            // be SequenceTrackModel.
            List<ResourceBase> resources = new List<ResourceBase>();
            if (_parent != null)
                resources.Add(((SequenceTrackModel)_parent).Track);
            if (Parent != null)
                resources.Add(((SequenceTrackModel)Parent).Track);
            if(_parent != null || Parent != null)
                resources.Add(m_sequence);
            if (Track != null)
                resources.Add(Track);

            UndoManager.DoUndoableAction("Changed track parent",
                resources,
                () =>
                {
                    // First detaches the track from its current owner: the old parent's track list
                    // and child models, or the sequence's root list.
                    if (Parent != null)
                    {
                        GMBaseTrack oldparent = ((SequenceTrackModel)Parent).Track;
                        ResourceList<GMBaseTrack> oldparenttracks = oldparent.tracks;
                        oldparenttracks.Remove(Track);
                        oldparent.tracks = oldparenttracks;

                        IList<IDopeSheetModel> children = Parent.Children;
                        children.Remove(this);
                        Parent.Children = children;
                    }
                    else
                    {
                        ResourceList<GMBaseTrack> tracks = m_sequence.tracks;
                        tracks.Remove(Track);
                        m_sequence.tracks = tracks;
                    }

                    // An index inside the new parent's list inserts there; any other index
                    // appends. With 3 children, index 5 or -1 adds at the end. The track then
                    // takes the new parent's colour. At root level the track is inserted at _index
                    // in the sequence list.
                    if (_parent != null)
                    {
                        SequenceTrackModel newparent = (SequenceTrackModel) _parent;
                        ResourceList<GMBaseTrack> tracks = newparent.Track.tracks ?? new ResourceList<GMBaseTrack>();

                        if(_index > -1 && _index < tracks.Count)
                            tracks.Insert(_index, Track);
                        else
                            tracks.Add(Track);
                        newparent.Track.tracks = tracks;

                        IList<IDopeSheetModel> children = _parent.Children;
                        children.Add(this);
                        _parent.Children = children;

                        Track.adapter<GMTrackAdapter>().setTrackColour(newparent.Track.trackColour);
                    }
                    else
                    {
                        ResourceList<GMBaseTrack> tracks = m_sequence.tracks;
                        tracks.Insert(_index, Track);
                        m_sequence.tracks = tracks;
                    }

                    // Parent changes last, so the branches above still see the old parent.
                    Parent = _parent;
                });
            // The track is selected only when Parent now matches the requested parent.
            if(Track != null && Parent == _parent)
                m_dopesheet.SelectTrack(Track);
        }

        /// <summary>
        /// The undo step records only the list's owner: the parent track, or the sequence at root
        /// level.
        /// </summary>
        public void MoveItem(int _newindex)
        {
            ResourceBase resource;
            if (Parent != null)
                resource = ((SequenceTrackModel)Parent).Track;
            else 
                resource = m_sequence;

            UndoManager.DoUndoableAction("Reordered tracks",
                resource,
                () =>
                {
                    // IgnoreChange is raised while the lists are edited, then set back to its
                    // previous value, not to false, so an outer caller's setting survives.
                    bool oldIgnore = m_dopesheet.IgnoreChange;
                    m_dopesheet.IgnoreChange = true;
                    if (Parent == null)
                    {
                        ResourceList<GMBaseTrack> tracks = m_sequence.tracks;
                        tracks.Remove(Track);

                        // An out-of-range index appends: with 4 remaining tracks, index 4 or -1
                        // puts the track last.
                        if (_newindex > -1 && _newindex < tracks.Count)
                            tracks.Insert(_newindex, Track);
                        else
                            tracks.Add(Track);
                        m_sequence.tracks = tracks;
                    }
                    else
                    {
                        GMBaseTrack tracksobj = ((SequenceTrackModel)Parent).Track;
                        ResourceList<GMBaseTrack> tracks = tracksobj.tracks;

                        tracks.Remove(Track);
                        if (_newindex > -1 && _newindex < tracks.Count)
                            tracks.Insert(_newindex, Track);
                        else
                            tracks.Add(Track);
                        tracksobj.tracks = tracks;

						// Child models are reinserted at the same index, so model order follows
						// the track list.
						IList<IDopeSheetModel> children = Parent.Children;
						children.Remove(this);
                        children.Insert(_newindex, this);
                        Parent.Children = children;
                    }

                    m_dopesheet.IgnoreChange = oldIgnore;
                });
        }

        /// <summary>
        /// Returns true on the first dragged resource this track can key. An anim curve over a
        /// parameter track decides the answer on its own through supportsAnimCurve. Any other
        /// resource must be accepted by the sequence, match the track's default resource if there
        /// is one, and have a keyframe type the track supports. Tags that are not resources are
        /// skipped.
        /// </summary>
        public bool TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            GMBaseTrack thisTrack = BoundObject as GMBaseTrack;
            if (thisTrack == null)
                return false;

            foreach (GUIBase gui in _draggadgets)
            {
                if (gui.Tag == null)
                    continue;
                ResourceBase dragResource = gui.Tag as ResourceBase;
                if (dragResource == null)
                    continue;

                GMAnimCurve curve = dragResource as GMAnimCurve;
                if (curve != null && thisTrack is GMParameterTrack)
                {
                    return thisTrack.adapter<GMParameterTrackAdapter>().supportsAnimCurve(curve, true);
                }

                if (!m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(dragResource))
                    continue;

                ResourceBase defaultKeyResource = thisTrack.adapter<GMTrackAdapter>().getDefaultResource();
                if (defaultKeyResource != null && defaultKeyResource != dragResource)
                    continue;

                Type keyframeType = SequenceExtensionManager.GetKeyframeType(dragResource);
                if (thisTrack.adapter<GMTrackAdapter>().supportsKeyframe(keyframeType))
                    return true;
            }

            return false;
        }

        public void DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            GMBaseTrack track = BoundObject as GMBaseTrack;
            if (track == null)
                return;

            // The drop time comes from the mouse location in the track area, not from the passed
            // coordinates.
            float dropKey = m_dopesheet.Tracks.GetKeyAtMouseLocation();

            // On a parameter track the first dragged anim curve is assigned over the key span, and
            // nothing else is dropped.
            if (track is GMParameterTrack)
            {
                foreach (GUIBase gui in _draggadgets)
                {
                    GMAnimCurve curve = gui.Tag as GMAnimCurve;
                    if (curve != null)
                    {
                        m_dopesheet.AssignExternalAnimCurve(track, curve, FirstKeyOnTrack, LastKeyOnTrack - FirstKeyOnTrack);
                        return;
                    }
                }
            }

            // One undo step adds one keyframe with a channel per accepted resource, numbered from
            // 0 in the order added. Length is asset duration times playback speed, and the longest
            // wins with a floor of 1. Durations 2 and 0.5 at speed 30 give 60. If no resource
            // produced keyframe data, nothing is inserted.
            UndoManager.DoUndoableAction("Add keyframe(s)", track, () =>
            {
                ChannelValueCollection<IKeyframeData> keyframeData = new ChannelValueCollection<IKeyframeData>(_draggadgets.Count);
                float longestAnimationDuration = 1;

                foreach (GUIBase gui in _draggadgets)
                {
                    if (gui.Tag == null)
                        continue;

                    if (gui.Tag is not ResourceBase dragResource)
                        continue;

                    if (dragResource is GMAnimCurve)
                        continue;

                    if (!m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(dragResource))
                        continue;

                    ResourceBase defaultKeyResource = track.adapter<GMTrackAdapter>().getDefaultResource();
                    if (defaultKeyResource != null && defaultKeyResource != dragResource)
                        continue;

                    float length = dragResource.adapter<IDEResourceAdapter>().getAssetDuration() * m_dopesheet.Sequence.playbackSpeed;
                    longestAnimationDuration = Math.Max(longestAnimationDuration, length);

                    if (SequenceExtensionManager.TryMakeKeyframe(dragResource, out IKeyframeData newKeyframe))
                        keyframeData.Add(keyframeData.Count, newKeyframe);
                }

                if (keyframeData.Count > 0)
                    track.adapter<GMTrackAdapter>().insertKeyframe(dropKey, keyframeData, false, longestAnimationDuration);
            });
        }

        /// <summary>
        /// Returned by reference so callers subscribe on this model's own struct field.
        /// </summary>
        public ref WeakEventStruct<PropertyChangedEventHandler> PropertyChanged { get { return ref m_PropertyChanged; } }
        /// <summary>
        /// CallerMemberName passes the calling property's name, for example "IsLocked". Nothing is
        /// raised when there are no listeners or DontThrowChanged is set.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string _propertyName = null)
        {
            if (DontThrowChanged)
                return;
            if (PropertyChanged.HasListeners)
                PropertyChanged.Throw(this, new PropertyChangedEventArgs(_propertyName));
        }

        private void ShowValueDialog(float _key, IKeyframe _existingKey, ValueDialogCallback _complete)
        {
            // Any error dialog still open is closed with Cancel before a new value dialog opens.
            if (m_valueDialogError != null)
            {
                m_valueDialogError.Close(eWindowCloseReason.Cancel);
                m_valueDialogError = null;
            }

            if (m_valueDialogs == null)
            {
                m_valueDialogs = new List<GUIBase>(8);
            }

            var adapter = Track.adapter<GMTrackAdapter>();
            IKeyframeValueDialog dialog = adapter.getKeyframeValueDialog();

            // Tracks whose adapter gives no value dialog, or a dialog that makes no gadget, open
            // nothing and add nothing to the list.
            var gadget = dialog?.CreateGadget(m_dopesheet.WindowInterface, _existingKey, _key, _complete);

            if (gadget != null)
            {
                m_valueDialogs.Add(gadget);
                gadget.OnDestroyed.DoEveryTime(_gadget => { m_valueDialogs.Remove(gadget); });
            }

        }

        /// <summary>
        /// Updates the bounds around children tracks for background rendering, so it becomes resizable
        /// for dynamic tracks
        /// </summary>
        public void UpdateTrackBounds(float _parentMin = float.MaxValue, float _parentMax = 0f)
        {
            // Each call starts from the passed bounds. The defaults, float.MaxValue and 0, let any
            // key replace them. A ParentKeys child under a ChildKeys parent starts from the
            // parent's bounds instead, so both draw the same span.
            m_firstKeyOnTrack = _parentMin;
            m_lastKeyOnTrack = _parentMax;


            if (Parent != null && Parent.BackgroundResizeMode == eTrackBackgroundResize.ChildKeys && m_bgResize == eTrackBackgroundResize.ParentKeys)
            {
                m_firstKeyOnTrack = Parent.FirstKeyOnTrack;
                m_lastKeyOnTrack = Parent.LastKeyOnTrack;
            }

            // If no key widened the first bound it becomes 0, so a track with no keys gets the
            // span 0 to 0. A ChildKeys track then passes its bounds down to its ParentKeys
            // children.
            GetKeyBounds(ref m_firstKeyOnTrack, ref m_lastKeyOnTrack, this, m_bgResize);

            if (m_firstKeyOnTrack == float.MaxValue)
                m_firstKeyOnTrack = 0;

            if (m_bgResize == eTrackBackgroundResize.ChildKeys && HasChildren)
            {
                foreach (IDopeSheetModel child in Children)
                {
                    if (child.BackgroundResizeMode == eTrackBackgroundResize.ParentKeys)
                        child.UpdateTrackBounds(m_firstKeyOnTrack, m_lastKeyOnTrack);
                }
            }
        }

        /// <summary>
        /// Widens _first and _last using only the first and last entries of the model's key list,
        /// so it relies on keys being in time order. The end counts length: a last key at 40 with
        /// length 8 gives 48. Keys without an owner track are ignored. In ParentKeys mode it adds
        /// this model's parent's own keys in Keys mode, which recurses no further. In ChildKeys
        /// mode it recurses through all descendants.
        /// </summary>
        private void GetKeyBounds(ref float _first, ref float _last, IDopeSheetModel _currentModel, eTrackBackgroundResize _resizeMode)
        {
            if (_resizeMode == eTrackBackgroundResize.Disabled)
                return;

            if (_currentModel.Keyframes != null && _currentModel.Keyframes.Count > 0)
            {
                DopeSheetKey firstKey = _currentModel.Keyframes[0];
                if ((firstKey.OwnerTrack != null) && firstKey.Key < _first)
                {
                    _first = firstKey.Key;
                }

                DopeSheetKey lastKey = _currentModel.Keyframes[_currentModel.Keyframes.Count - 1];
                if (lastKey.OwnerTrack != null && lastKey.Key + lastKey.Length > _last)
                {
                    _last = lastKey.Key + lastKey.Length;
                }
            }

            if (_resizeMode == eTrackBackgroundResize.ParentKeys && Parent != null)
            {
                GetKeyBounds(ref _first, ref _last, Parent, eTrackBackgroundResize.Keys);
            }

            if (_resizeMode == eTrackBackgroundResize.ChildKeys && _currentModel.HasChildren)
            {
                foreach (IDopeSheetModel child in _currentModel.Children)
                {
                    GetKeyBounds(ref _first, ref _last, child, _resizeMode);
                }
            }
        }

        /// <summary>
        /// Only the first child draws a shadow; every other child's flag is cleared.
        /// </summary>
        private void UpdateChildrenShadow()
        {
            int i = 0;

            foreach (IDopeSheetModel child in Children)
            {
        		child.HasShadow = (i == 0); // Set the first child as having shadow
                i++;
            }
        }
        /// <summary>
        /// Removing the key before adding it again keeps one entry per key and moves a reselected
        /// key to the end. The hierarchy gadget is told after each change.
        /// </summary>
        public void OnKeySelected(DopeSheetKey _key, bool _selected)
        {
            if (_selected)
            {
                if (m_selectedKeys.Contains(_key))
                    m_selectedKeys.Remove(_key);
                m_selectedKeys.Add(_key);
            }
            else
                m_selectedKeys.Remove(_key);

            if (HierarchyGadget != null)
                HierarchyGadget.OnKeySelected();
        }

        /// <summary>
        /// The value dialogs are iterated over a copy, because each Destroy runs the OnDestroyed
        /// handler, which removes that gadget from m_valueDialogs. Any error dialog is destroyed as
        /// well.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (m_valueDialogs != null)
            {
                foreach (var d in m_valueDialogs.ToList())
                {
                    if (!d.Destroyed)
                        d.Destroy();
                }
            }

            m_valueDialogError?.Destroy();
        }

    }
}
