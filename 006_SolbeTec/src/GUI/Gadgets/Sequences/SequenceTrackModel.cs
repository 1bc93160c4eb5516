/*
 * Turns one sequence track into a row of the dope sheet. It builds SequenceDopeSheetKey objects
 * from the track's keyframe store. When a key is edited, moved or resized, SaveKeyframes writes
 * the keys back inside undoable actions. Changes on the bound track (child tracks, keyframes,
 * modifiers, colour, creation flag) are copied into model properties that raise PropertyChanged.
 * Hidden and locked states are stored on the track as modifiers and pushed down to every key and
 * child model. Reparenting and reordering edit both the track lists held by the resources and the
 * Children lists of the models. Context menus, drag-and-drop and pick-whip drops hand user actions
 * to the owning SequenceDopeSheet, and UpdateTrackBounds works out the first/last key span used to
 * size the background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Events;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Plugins;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions.Modifiers;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    /// <summary>
    /// One instance per track row. OnApplyBinding fills Track, Children and Keyframes from the
    /// bound controller. After that, BoundObject_OnChange keeps them in step with the track's own
    /// change notifications.
    /// </summary>
    public class SequenceTrackModel : ControllerBinding, IDopeSheetModel
    {
        /// <summary>
        /// Maps KeyframeId to the model key. CreateDopeSheetKeys gives this field a new dictionary
        /// whenever the track's store yields a keyframe list. Creation keys are skipped there, so
        /// they never appear in this map.
        /// </summary>
        private Dictionary<Guid, SequenceDopeSheetKey> m_keyMap = new Dictionary<Guid, SequenceDopeSheetKey>();
        /// <summary>
        /// Created on the first ShowValueDialog call. Each gadget removes itself from this list
        /// when destroyed, and Dispose destroys whatever is still listed.
        /// </summary>
        private IList<GUIBase> m_valueDialogs;
        /// <summary>
        /// Closed and cleared at the start of ShowValueDialog, and destroyed in Dispose if still
        /// set.
        /// </summary>
        private MessageDialog m_valueDialogError;
        private readonly SequenceDopeSheet m_dopesheet;
        private IList<DopeSheetKey> m_keyframes;
        private IList<IDopeSheetModel> m_children;
        private SequenceDopeSheetHierarchyItem m_trackHierarchyGadget;
        /// <summary>
        /// Together with m_firstKeyOnTrack, this holds the time span the track background covers.
        /// The constructor seeds the pair with float.MaxValue/0 so that any real key counts as a
        /// new bound. UpdateTrackBounds recomputes both.
        /// </summary>
        private float m_lastKeyOnTrack;
        private float m_firstKeyOnTrack;
        /// <summary>
        /// Read once from the track adapter in the constructor. Fixed leaves the bounds as passed
        /// in. Parent also takes in the parent's keys and starts from the parent's bounds. Children
        /// widens the span over every descendant and pushes it down to Parent-mode children.
        /// </summary>
        private eTrackBackgroundResize m_bgResize;
        private bool m_isHidden;
        private bool m_isReadOnly;
        private bool m_isLocked;
        private bool m_isCreationTrack;
        private Colour m_trackColour;
        private bool m_inheritTrackColour;
        private readonly GMSequence m_sequence;
        public eTrackBackgroundResize BackgroundResizeMode => m_bgResize;
        /// <summary>
        /// When true, OnPropertyChanged returns at once: setters still store their values, but no
        /// listener is told.
        /// </summary>
        public bool DontThrowChanged { get; set; } = false;

        public SequenceDopeSheetHierarchyItem HierarchyGadget
        {
            get
            {
                return m_trackHierarchyGadget;
            }
        }

        /// <summary>
        /// The resource this model reads and writes. OnApplyBinding overwrites it with the bound
        /// controller cast to GMBaseTrack. Resource keeps the track given to the constructor; the
        /// background mode and the hierarchy gadget are taken from Resource.
        /// </summary>
        public GMBaseTrack Track;
        public GMBaseTrack Resource
        {
            get;
            private set;
        }

        public bool IsReadOnly
        {
            get
            {
                return m_isReadOnly;
            }
            set
            {
                // The equality guard stops repeated sets from raising PropertyChanged; the other
                // flag and colour setters below use the same pattern.
                if (m_isReadOnly == value)
                {
                    return;
                }

                m_isReadOnly = value;

                OnPropertyChanged(nameof(IsReadOnly));
            }
        }

        /// <summary>
        /// Hiding is stored on the track itself as an InvisibleModifier, then mirrored onto each
        /// key and cascaded through every child setter. Each child's equality guard ends the
        /// recursion at any subtree that already has the requested state.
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
                {
                    return;
                }

                m_isHidden = value;
                // Setting a new InvisibleModifier on hide and removing by type on show keeps the
                // modifier's presence equal to the flag.
                if (m_isHidden)
                {
                    Track.adapter<GMTrackAdapter>().setModifier(new InvisibleModifier());
                }
                else
                {
                    Track.adapter<GMTrackAdapter>().removeModifier<InvisibleModifier>();
                }

                OnPropertyChanged(nameof(IsHidden));

                // Keyframes can be null before the first binding, so the key loop is skipped then.
                if (Keyframes != null)
                {
                    foreach (var key in Keyframes)
                    {
                        key.KeyHidden = m_isHidden;
                    }
                }

                if (HasChildren)
                {
                    foreach (var child in Children)
                    {
                        child.IsHidden = m_isHidden;
                    }
                }
            }
        }

        /// <summary>
        /// Locking adds a LockedModifier to the track, clears this track's key selection and raises
        /// OnTrackLocked. It then marks every key as locked and cascades to children, so every
        /// model in the subtree whose state changes raises its own OnTrackLocked.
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
                {
                    return;
                }

                m_isLocked = value;
                if (m_isLocked)
                {
                    Track.adapter<GMTrackAdapter>().setModifier(new LockedModifier());

                    // Deselecting happens as soon as the lock is applied, so no key on a locked
                    // track stays in the panel's selection.
                    m_dopesheet.Tracks.TrackPanel.DeselectAllKeys(this);
                }
                else
                {
                    Track.adapter<GMTrackAdapter>().removeModifier<LockedModifier>();
                }

                OnPropertyChanged(nameof(IsLocked));

                // Raised on every change, locking or unlocking, with the new state as argument.
                m_dopesheet.OnTrackLocked.Throw(this, m_isLocked);

                if (Keyframes != null)
                {
                    foreach (var key in Keyframes)
                    {
                        key.KeyLocked = m_isLocked;
                    }
                }

                if (HasChildren)
                {
                    foreach (var child in Children)
                    {
                        child.IsLocked = m_isLocked;
                    }
                }
            }
        }

        public bool HasShadow
        {
            get;
            set;
        }

        /// <summary>
        /// The private setter runs a fixed sequence: clear the selection, destroy the old key
        /// objects, store the new list, notify, let the track panel refresh selection, recompute
        /// TrackHeight, then tell the hierarchy gadget.
        /// </summary>
        public IList<DopeSheetKey> Keyframes
        {
            get
            {
                return m_keyframes;
            }
            private set
            {
                // The selection is cleared first because the keys it refers to are destroyed in
                // the next step.
                m_selectedKeys?.Clear();

                if (m_keyframes != null)
                {
                    foreach (var key in m_keyframes)
                    {
                        key.Destroy();
                    }
                }

                m_keyframes = value;

                OnPropertyChanged(nameof(Keyframes));

                m_dopesheet.Tracks.TrackPanel.UpdateTrackKeySelection(this);

                if (m_keyframes != null && m_keyframes.Count > 0)
                {
                    // MaxBy compares heights converted to pixels for this dope sheet, because
                    // DesiredHeight is a GUIMeasurement. The winning key's measurement itself is
                    // stored. For example, keys wanting 18 and 30 pixels give the 30-pixel key's
                    // measurement.
                    TrackHeight = m_keyframes.MaxBy((key) => key.DesiredHeight.ToPixels(m_dopesheet)).DesiredHeight;
                }
                else
                {
                    // An empty or null list falls back to the same 21 DPI-pixel default that
                    // m_trackHeight starts with.
                    TrackHeight = GUIMeasurement.DpiPixels(21);
                }

                if (m_trackHierarchyGadget != null)
                {
                    m_trackHierarchyGadget.OnKeyframesUpdated();
                }
            }
        }

        /// <summary>
        /// Changed only by OnKeySelected and by the Keyframes setter, which clears it. A key that
        /// is selected again is moved to the end, so the most recently selected key is last.
        /// </summary>
        private IList<DopeSheetKey> m_selectedKeys;
        public IList<DopeSheetKey> SelectedKeys
        {
            get
            {
                return m_selectedKeys;
            }
        }

        /// <summary>
        /// Returns the dictionary object that is current at the time of the call. A rebuild assigns
        /// a new dictionary to m_keyMap, so callers should read this again after Keyframes changes.
        /// </summary>
        public IDictionary<Guid, SequenceDopeSheetKey> KeyframesById => m_keyMap;

        public bool AllowChildren
        {
            get
            {
                // False whenever no track is bound; otherwise the adapter decides.
                return Track != null && Track.adapter<GMTrackAdapter>().allowChildren;
            }
        }

        public bool AllowReorder
        {
            get
            {
                return Track != null &&  Track.adapter<GMTrackAdapter>().allowReorder;
            }
        }

        public bool AllowReorderToRoot
        {
            get
            {
                // Evaluated only when AllowReorder is true, which also guarantees Track is
                // non-null before the adapter is read.
                return AllowReorder && Track.adapter<GMTrackAdapter>().allowReorderToRoot;
            }
        }

        public bool AllowReorderWithinParentType
        {
            get
            {
                return AllowReorder && Track.adapter<GMTrackAdapter>().allowReorderWithinParentType;
            }
        }

        /// <summary>
        /// True for any non-null list, including an empty one. BoundObject_OnChange replaces a
        /// cleared child list with an empty list, so a track that once had children keeps reporting
        /// true.
        /// </summary>
        public bool HasChildren
        {
            get
            {
                return Children != null;
            }
        }

        /// <summary>
        /// The setter has no equality guard. Every assignment raises PropertyChanged and recomputes
        /// which child draws the shadow, including the read-modify-write assignments in SetParent
        /// and MoveItem.
        /// </summary>
        public IList<IDopeSheetModel> Children
        {
            get
            {
                return m_children;
            }
            set
            {
                m_children = value;

                OnPropertyChanged(nameof(Children));

                UpdateChildrenShadow();
            }
        }

        public IDopeSheetModel Parent
        {
            get;
            set;
        }

        /// <summary>
        /// Only meaningful after UpdateTrackBounds has run. ExportEmbeddedAnimCurve, the curve
        /// conversions and anim-curve drops all read these bounds.
        /// </summary>
        public float FirstKeyOnTrack => m_firstKeyOnTrack;

        public float LastKeyOnTrack => m_lastKeyOnTrack;

        /// <summary>
        /// Seeded from the track in the constructor and refreshed when the track reports an
        /// "isCreationTrack" change.
        /// </summary>
        public bool IsCreationTrack
        {
            get
            {
                return m_isCreationTrack;
            }
            set
            {
                if (m_isCreationTrack == value)
                {
                    return;
                }

                m_isCreationTrack = value;

                OnPropertyChanged(nameof(IsCreationTrack));
            }
        }

        public Colour TrackColour
        {
            get
            {
                return m_trackColour;
            }
            set
            {
                if (m_trackColour == value)
                {
                    return;
                }

                m_trackColour = value;

                OnPropertyChanged(nameof(TrackColour));
            }
        }

        public bool InheritTrackColour
        {
            get
            {
                return m_inheritTrackColour;
            }
            set
            {
                if (m_inheritTrackColour == value)
                {
                    return;
                }

                m_inheritTrackColour = value;

                OnPropertyChanged(nameof(InheritTrackColour));
            }
        }

        private GUIMeasurement m_trackHeight = GUIMeasurement.DpiPixels(21);
        /// <summary>
        /// Virtual so derived row models can report a different height. The Keyframes setter
        /// assigns this whenever keys are rebuilt.
        /// </summary>
        public virtual GUIMeasurement TrackHeight
        {
            get
            {
                return m_trackHeight;
            }
            set
            {
                if (m_trackHeight == value)
                {
                    return;
                }

                m_trackHeight = value;

                OnPropertyChanged(nameof(TrackHeight));
            }
        }

        /// <summary>
        /// Built lazily by the ContextMenu getter and cached for the life of the model.
        /// </summary>
        private ContextMenu m_contextMenu;
        /// <summary>
        /// Saved when the menu is requested and again when it becomes active. Menu actions read it
        /// through GetCursorPoint, so key times come from where the menu was opened, not from where
        /// the mouse is when an entry is clicked.
        /// </summary>
        private point m_contextMenuLocation;

        public ContextMenu ContextMenu
        {
            get
            {
                // The cursor position is captured on every access, even when the cached menu is
                // returned.
                m_contextMenuLocation = new point(WindowManager.MouseX, WindowManager.MouseY);

                // If CreateContextMenu bails out because no track is bound, m_contextMenu stays
                // null and the next access tries again.
                if (m_contextMenu == null && HasContextMenuOptions())
                {
                    CreateContextMenu();
                }

                return m_contextMenu;
            }
        }

        /// <summary>
        /// Action to select/deselect keys on this track
        /// </summary>
        public Action<DopeSheetKey, bool> Select { get; set; }

        /// <summary>
        /// Resource is assigned only for a non-null track. The background mode and creation flag
        /// are then read from the track, and the selected-key list is created here so OnKeySelected
        /// never needs to build it.
        /// </summary>
        public SequenceTrackModel(GMSequence _sequence, GMBaseTrack _track, SequenceDopeSheet _dopesheet)
        {
            m_sequence = _sequence;
            Track = _track;
            m_dopesheet = _dopesheet;
            if (_track != null)
            {
                Resource = _track;
            }
            m_bgResize = Resource.adapter<GMTrackAdapter>().backgroundMode;
            // These are the same empty-bound sentinels UpdateTrackBounds uses as defaults.
            // float.MaxValue means no first key has been seen yet.
            m_firstKeyOnTrack = float.MaxValue;
            m_lastKeyOnTrack = 0.0f;
            m_isCreationTrack = _track.isCreationTrack;
            m_selectedKeys = new List<DopeSheetKey>();
        }

        /// <summary>
        /// Does nothing when the hierarchy gadget has not been created or has been destroyed.
        /// </summary>
        public void BeginRename()
        {
            if (m_trackHierarchyGadget != null)
            {
                m_trackHierarchyGadget.EditTrackName();
            }
        }

        public void ShowProperties()
        {
            if (m_trackHierarchyGadget != null)
            {
                m_trackHierarchyGadget.ShowProperties();
            }
        }

        /// <summary>
        /// Returns the cached gadget if there is one. Otherwise the adapter builds it and it is
        /// bound to the same object as this model. It forgets itself on destruction and is hooked
        /// to the dope sheet's track-link events.
        /// </summary>
        public GUIBase CreateHierarchyGadget()
        {
            if (m_trackHierarchyGadget != null)
            {
                return m_trackHierarchyGadget;
            }

            m_trackHierarchyGadget = Resource.adapter<GMTrackAdapter>().getSequenceDopeSheetHierarchyItem(m_dopesheet, this);
            m_trackHierarchyGadget.BindModelObject(BoundObject);

            // Clearing the field on destruction means the next call builds a fresh gadget instead
            // of returning a destroyed one.
            m_trackHierarchyGadget.OnDestroyed.DoEveryTime((a) => m_trackHierarchyGadget = null);

            // These three subscriptions are made each time a new gadget is created, so every live
            // gadget follows link start, abort and completion.
            m_dopesheet.OnBeginTrackLink.DoEveryTime(m_trackHierarchyGadget.StartTrackLinking);
            m_dopesheet.OnAbortTrackLink.DoEveryTime(m_trackHierarchyGadget.AbortTrackLinking);
            m_dopesheet.OnCompleteTrackLink.DoEveryTime(m_trackHierarchyGadget.CompleteTrackLinking);

            return m_trackHierarchyGadget;
        }

        /// <summary>
        /// Only canvas-target drops are handled. The drop target is recorded as this model's track
        /// and its name, and other context types are ignored.
        /// </summary>
        public void PickWhipDropped(PickWhipContext _context, float _mousex, float _mousey)
        {
            var canvasContext = _context as CanvasTargetEventContext;
            if (canvasContext != null)
            {
                canvasContext.TargetId = Track;
                canvasContext.TargetName = Track.name;
            }
        }

        public bool IsPickWhipTarget(PickWhipContext _context, float _mousex, float _mousey)
        {
            // Accepts any canvas-target context; the mouse position is not consulted.
            return _context is CanvasTargetEventContext;
        }
        /// <summary>
        /// Linking needs another bound track of the same runtime type, and Track.IsCircular must
        /// not report a cycle. Two tracks of one class with no cycle return true; a mismatched type
        /// returns false before the cycle test runs.
        /// </summary>
        public bool CanLinkWithOtherTrack(SequenceTrackModel _other)
        {
            if (_other.Track == null)
            {
                return false;
            }

            if (_other.Track.GetType() != this.Track.GetType())
            {
                return false;
            }

            if (Track.IsCircular(_other.Track))
            {
                return false;
            }

            return true;
        }

        public void OpenEditValue(SequenceDopeSheetKey _key)
        {
            // Passes the key's time, its keyframe and its stretch flag, so SetValueAtKey takes the
            // replace-existing path.
            SetValueAtKey(_key.Key, _key.Keyframe, _key.Stretch);
        }

        /// <summary>
        /// Builds the menu for this row. It adds a handler that refreshes the saved cursor position
        /// when the menu opens, then adds the shared entries with a getter that reads that saved
        /// position.
        /// </summary>
        private void CreateContextMenu()
        {
            if (Track == null)
            {
                return;
            }

            m_contextMenu = new ContextMenu();

            m_contextMenu.OnActiveStateChange.DoEveryTime((_active) =>
            {
                if (_active)
                {
                    m_contextMenuLocation = new point(WindowManager.MouseX, WindowManager.MouseY);
                }
            });

            AddSharedContextMenuOptions(m_contextMenu, () => m_contextMenuLocation);
        }

        private bool HasContextMenuOptions()
        {
            return true;
        }

        /// <summary>
        /// Public so other menus can reuse these entries; GetCursorPoint supplies the x used to
        /// turn a screen position into a key time. Sprite-frames tracks get image-editor entries
        /// sent through dope-sheet broadcasts and return early. All other tracks get key editing
        /// entries, plus anim-curve entries when the parameter adapter allows them.
        /// </summary>
        public void AddSharedContextMenuOptions(ContextMenu _menu, Func<point> GetCursorPoint)
        {
            if (Track is GMSpriteFramesTrack spriteFramesTrack)
            {
                if (!IsReadOnly)
                {
                    // The owner is null when the parent is missing or is not a GMSprite. Such a
                    // null owner passes the not-Stacked test, so the full frame editing set is
                    // added.
                    var spriteOwner = this.Track.parent?.Owner as GMSprite;
                        if(spriteOwner?.type != eGMSpriteType.Stacked)
                        {
                        _menu.AddLocalisedEntry("ImageEditor_AddFrame", "", "SpriteEditor.AddFrame", () => m_dopesheet.Broadcast("Sprite_AddFrame"));
                        _menu.AddLocalisedEntry("ImageEditor_InsertFrame", "", "Insert", () => m_dopesheet.Broadcast("Sprite_InsertFrame"));
                        _menu.AddSeparator();
                        _menu.AddLocalisedEntry("ImageEditor_Cut", "", "Cut", () => m_dopesheet.Broadcast("Sprite_CutSelected"));
                        _menu.AddLocalisedEntry("SpriteEditor_ContextMenu_Copy", string.Empty, "Copy", () => m_dopesheet.Broadcast("Sprite_CopyFrames"));
                        _menu.AddLocalisedEntry("SpriteEditor_ContextMenu_Paste", string.Empty, "Paste", () => m_dopesheet.Broadcast("Sprite_PasteFrames"));
                        _menu.AddSeparator();
                    }

                    // Delete is added for every editable sprite-frames track, stacked or not.
                    var deleteEntry = _menu.AddLocalisedEntry("ImageEditor_DeleteFrames", string.Empty, "Delete", () => m_dopesheet.Broadcast("Sprite_DeleteFrames"));

                    // For stacked sprites, Delete is enabled each time the menu opens, but only
                    // while fewer keys are selected than the sprite has frames. With 3 frames, 2
                    // selected keys leave it enabled and 3 disable it; missing data counts as 0,
                    // so a sprite with no frames disables it.
                    if (spriteOwner?.type == eGMSpriteType.Stacked)
                    {
                        _menu.OnActiveStateChange.DoEveryTime((_active) =>
                        {
                            if (_active)
                            {
                                deleteEntry.Active = (m_dopesheet?.SelectedKeys?.OfType<SequenceDopeSheetKey>()?.Count() ?? 0) < (spriteOwner?.frames?.Count() ?? 0);
                            }
                        });

                        return;
                    }
                }

                // A read-only sprite-frames track ends up with no entries at all.
                return;
            }

            // Copy, cut and paste go through named global commands, not through dope-sheet
            // methods.
            _menu.AddLocalisedEntry("ContextMenu_CopyKeys", "", "Copy", () => Command.execute("sequence_editor_copy"));
            _menu.AddLocalisedEntry("ContextMenu_CutKeys", "", "Cut", () => Command.execute("sequence_editor_cut"));
            _menu.AddLocalisedEntry("ContextMenu_PasteKeys", "", "Paste", () => Command.execute("sequence_editor_paste"));
            _menu.AddSeparator();

            var addEntry = _menu.AddLocalisedEntry("ContextMenu_AddKey", "", null, () =>
            {
                // The key time comes from the saved cursor x, not from the mouse at click time.
                var mousekey = m_dopesheet.Tracks.GetMouseKey(GetCursorPoint().x);
                // A non-parameter track with no keys has no value to copy into a new key, so the
                // add-tracks window asks for one first. Every other track gets AddKey directly at
                // that time.
                if (!Track.adapter<GMTrackAdapter>().isParameterTrack && Track.adapter<GMTrackAdapter>().getKeyframes().Count == 0)
                {
                    // If this is not a parameter track, and has no keys for a given track we need to chose what the keyframe should be first by showing the track add window
                    m_dopesheet.ShowAddTracksWindow(Track, mousekey);
                }
                else
                {
                    m_dopesheet.AddKey(mousekey, new List<GMBaseTrack>() { Track }, false);
                }
            });

            var splitEntry = _menu.AddLocalisedEntry("ContextMenu_SplitKey", "", null, () =>
            {
                var mousekey = m_dopesheet.Tracks.GetMouseKey(GetCursorPoint().x);
                // Splits only this track, at the cursor's key time.
                m_dopesheet.SplitKey(mousekey, new List<GMBaseTrack>() { Track }, false);
            });

            _menu.AddLocalisedEntry("ContextMenu_PasteKeysInPlace", "", null, () =>
            {
                var mousekey = m_dopesheet.Tracks.GetMouseKey(GetCursorPoint().x);
                // Pastes at the cursor's key time instead of the position stored with the copied
                // keys.
                m_dopesheet.PasteKeys(mousekey);
            });
            _menu.AddSeparator();

            var deleteKeyEntry = _menu.AddLocalisedEntry("ContextMenu_DeleteKeys", "", "Delete", () =>
            {
                // Acts on the dope sheet's whole selection, not only this track's keys.
                m_dopesheet.DeleteSelectedKeys();
            });

            // Update the enabled status of menu items on activation

            _menu.OnActiveStateChange.DoEveryTime((_active) =>
            {
                // Runs every time the menu becomes active or inactive, using the keyframe the
                // adapter returns for the cursor time (or null).
                var mousekey = m_dopesheet.Tracks.GetMouseKey(GetCursorPoint().x);
                var thisOrNullKey = Track.adapter<GMTrackAdapter>().getThisOrNullKeyframe(mousekey);
                // The null-conditional treats a track without a parameter adapter as having no
                // curve.
                var hasAnimCurve = Track.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() ?? false;

                if (deleteKeyEntry != null)
                {
                    deleteKeyEntry.Active = m_dopesheet.SelectedKeys.Count != 0;
                }
                if (splitEntry != null)
                {
                    // Split needs no curve, a found key, and a cursor strictly after that key's
                    // start. With a key at 10, a cursor at 15 enables Split and disables Add,
                    // while a cursor at exactly 10 leaves Split disabled.
                    splitEntry.Active = !hasAnimCurve && thisOrNullKey != null && mousekey > thisOrNullKey.Key;
                }
                if (addEntry != null)
                {
                    addEntry.Active = !hasAnimCurve && thisOrNullKey == null;
                }
            });

            // Parameter tracks support setting embedded or external anim curves instead of key frames
            var paramAdapter = Track.adapter<GMParameterTrackAdapter>();
            // Curve entries appear only when the parameter adapter exists and explicitly allows
            // anim curves.
            if (paramAdapter?.allowAnimCurve == true)
            {
                _menu.AddSeparator();

                var convertToCurveEntry =
                    _menu.AddLocalisedEntry("ContextMenu_ConvertToAnimCurve", ConvertTrackToEmbeddedCurve);

                _menu.AddLocalisedEntry("ContextMenu_SetToAnimCurve", ShowAnimCurveBrowserForTrack);

                var convertToKeysEntry =
                    _menu.AddLocalisedEntry("ContextMenu_ConvertToKeys", ConvertTrackCurveToKeys);

                var exportAnimCurveEntry = _menu.AddLocalisedEntry("ContextMenu_ExportEmbeddedAnimCurve", ExportEmbeddedAnimCurve);

                // Convert-to-curve is enabled when there is no curve or only an external one, and
                // its label switches to the embed wording for an external curve. Convert-to-keys
                // needs any curve, and export needs an embedded one.
                _menu.OnActiveStateChange.DoEveryTime((_active) =>
                {
                    var animCurve = Track.adapter<GMParameterTrackAdapter>()?.getAnimCurve();
                    convertToCurveEntry.Active = animCurve == null || animCurve.IsEmbedded == false;
                    convertToCurveEntry.LocalisedLabel = animCurve != null && animCurve.IsEmbedded == false ? "SequenceEditor_AnimCurve_EmbedCurve" : "ContextMenu_ConvertToAnimCurve";
                    convertToKeysEntry.Active = animCurve != null;
                    exportAnimCurveEntry.Active = (animCurve?.IsEmbedded == true);
                });
            }
        }

        private void ExportEmbeddedAnimCurve()
        {
            // Uses the stored bounds, so the exported span is whatever UpdateTrackBounds last
            // computed.
            m_dopesheet.ExportEmbeddedAnimCurve(Track, FirstKeyOnTrack, LastKeyOnTrack);
        }

        private void ConvertTrackCurveToKeys()
        {
            // Returns only when the adapter reports false. With no parameter adapter the
            // comparison is null == false, which is false, so the undoable action still runs, and
            // its null-conditional then does nothing.
            if (Track.adapter<GMParameterTrackAdapter>()?.hasAnimCurve() == false)
            {
                return;
            }

            UndoManager.DoUndoableAction("Convert track curve to keys", Track,
                () => Track.adapter<GMParameterTrackAdapter>()?.convertAnimCurveToKeys());
        }

        /// <summary>
        /// An external curve is just embedded. Otherwise the keys are converted into a curve
        /// starting at the first key and clamped to the sequence length, each path as its own
        /// undoable action.
        /// </summary>
        private void ConvertTrackToEmbeddedCurve()
        {
            var paramAdapter = Track.adapter<GMParameterTrackAdapter>();
            if (paramAdapter == null)
            {
                return;
            }

            var animCurve = paramAdapter.getAnimCurve();
            if (animCurve != null && !animCurve.IsEmbedded)
            {
                // Just need to embed anim curve
                UndoManager.DoUndoableAction("Embed external anim curve", Track, () => paramAdapter.convertAnimCurveKeysToEmbedded());
            }
            else
            {
                // Clamp track to end of sequence and convert
                UndoManager.DoUndoableAction("Convert track keys to curve", Track, () =>
                {
                    // Clamping keeps the curve inside the sequence. With first key 2, last key end
                    // 30 and sequence length 24, lastKey becomes 24 and the curve spans 22
                    // starting at 2.
                    var lastKey = Math.Min(LastKeyOnTrack, m_sequence.length);
                    var trackLength = lastKey - FirstKeyOnTrack;
                    paramAdapter.convertKeysToAnimCurve(FirstKeyOnTrack, trackLength);
                });
            }
        }

        private void ShowAnimCurveBrowserForTrack()
        {
            // Returns only on an explicit false; a null adapter still opens the browser.
            if (Track.adapter<GMParameterTrackAdapter>()?.allowAnimCurve == false)
            {
                return;
            }

            m_dopesheet.ShowAnimCurveBrowserForTrack(Track, (curve) =>
            {
                // The bounds are read when a curve is chosen, using the same clamp as
                // ConvertTrackToEmbeddedCurve.
                var lastKey = Math.Min(LastKeyOnTrack, m_sequence.length);
                var trackLength = lastKey - FirstKeyOnTrack;

                m_dopesheet.AssignExternalAnimCurve(Track, curve, FirstKeyOnTrack, trackLength);
            });
        }

        /// <summary>
        /// Looks up the extension registered for the track's runtime type. A null result makes
        /// SetValueAtKey return before the explorer is shown.
        /// </summary>
        private Type[] GetSupportedAssetTypes()
        {
            var extension = SequenceExtensionManager.GetExtensionForTrackType(Track.GetType());
            if (extension == null)
            {
                return null;
            }
            return extension.SupportedResources;
        }

        /// <summary>
        /// Opens an asset picker at the mouse. When an item is picked, one undoable action either
        /// replaces the asset in an existing key's first channel, keeping its length and disabled
        /// flag, or clears the time and adds a new key.
        /// </summary>
        private void SetValueAtKey(float _key, IKeyframe _existingKey, bool _stretch)
        {
            var ownerIDE = m_dopesheet.Owner as IProvideIDE;
            var explorer = new AssetExplorer(ownerIDE, "SequenceEditor_SetKeyAsset");
            var supportedResourceTypes = GetSupportedAssetTypes();
            if (supportedResourceTypes == null)
            {
                return;
            }

            var viewParams = new ResourceListViewParams(ownerIDE, supportedResourceTypes, new[] { m_dopesheet.Sequence })
            {
                // Folders are hidden, and so is anything the sequence adapter says cannot be added
                // to this sequence.
                FilterFunction = (_res) => _res != null && !(_res is GMFolder) && m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(_res),
                AddNew = true,
                AddNone = false,
            };

            var resourceTree = ResourcesHelper.BuildResourceListView(viewParams, null);

            foreach (var listItem in resourceTree)
            {
                explorer.AddChildGadget(listItem, true);
            }

            explorer.OnItemSelected.DoEveryTime((ListViewItem _listItem) =>
            {
                UndoManager.DoUndoableAction("Set key value", Track, () =>
                {
                    // Items whose Tag is not a resource leave the track untouched, though the undo
                    // action is still opened.
                    if (_listItem.Tag is not ResourceBase resource)
                    {
                        return;
                    }

                    if (_existingKey != null)
                    {
                        var channels = _existingKey.GetChannelCollection();
                        channels[0].As<AssetKeyframe>().Id = resource;
                        Track.adapter<GMTrackAdapter>().replaceKeyframe(_existingKey.id, _key, channels, _stretch, _existingKey.Length, _existingKey.Disabled);
                    }
                    else
                    {
                        // New keys last the asset's duration but at least one unit, so a 0.5-long
                        // asset gives length 1 and a 12-long asset gives 12.
                        var assetDuration = resource.adapter<IDEResourceAdapter>().getAssetDuration();
                        // Removing first keeps a stale key from staying at the same time as the
                        // new one.
                        Track.adapter<GMTrackAdapter>().removeKeyframe(_key);
                        Track.adapter<GMTrackAdapter>().addKeyframe(_key, 0, resource, _stretch, Math.Max(assetDuration, 1.0f));
                    }
                });
            });

            explorer.ActivateAtMouse(null);
        }

        /// <summary>
        /// Saves the track after a key property edit. Key and Length are handled by the move and
        /// resize handlers, and any change during a drag is skipped until the drag handler saves.
        /// </summary>
        private void DopeSheetKey_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_e.PropertyName == "Key" || _e.PropertyName == "Length")
            {
                return;
            }

            var key = (DopeSheetKey)_sender;
            if (key.IsMoving || key.IsResizing)
            {
                return;
            }

            // Opens its own undo action only when none is running; otherwise the save joins the
            // action already in progress.
            if (UndoManager.CurrentAction == null)
            {
                UndoManager.DoUndoableAction("Changed " + _e.PropertyName, Track,
                    () => SaveKeyframes());
            }
            else
            {
                SaveKeyframes();
            }
        }

        /// <summary>
        /// A move may span keys on several tracks. Every track with a selected key, plus this one,
        /// is registered with the undo action, while this model saves its own keys. OnKeyMoved is
        /// raised after the action finishes.
        /// </summary>
        private void DopeSheetKey_Moved(DopeSheetKey _key, float _newKey, bool _snapped)
        {
            var tracks = m_dopesheet.GetSelectedKeyTracks();

            if (!tracks.Contains(Track))
            {
                tracks.Add(Track);
            }

            UndoManager.DoUndoableAction("Moved keyframe(s)", tracks, () =>
            {
                SaveKeyframes();

                m_dopesheet.UpdateSelectedKeyTracks();
            });

            m_dopesheet.OnKeyMoved.Throw(_key, _newKey, _snapped);
        }

        /// <summary>
        /// Registers the same track set as DopeSheetKey_Moved. Unlike the move handler, it raises
        /// OnKeyResized inside the undoable action.
        /// </summary>
        private void DopeSheetKey_Resized(DopeSheetKey _key, float _newlength, bool _snapped)
        {
            var tracks = m_dopesheet.GetSelectedKeyTracks();

            if (!tracks.Contains(Track))
            {
                tracks.Add(Track);
            }

            UndoManager.DoUndoableAction("Resized keyframe(s)", tracks, () =>
            {
                SaveKeyframes();

                m_dopesheet.UpdateSelectedKeyTracks();

                m_dopesheet.OnKeyResized.Throw(_key, _newlength, _snapped);
            });
        }

        /// <summary>
        /// Moves the first keyframe of every child flagged as a creation track to the start of this
        /// model's first key. If the first key is saved at 8, each creation child's first key gets
        /// Key 8. It reads m_keyframes[0], so it relies on at least one model key whenever child
        /// tracks exist.
        /// </summary>
        private void UpdateCreationKeyframesToStartOfFirstKey()
        {
            if (Track.tracks == null)
            {
                return;
            }

            var firstKey = m_keyframes[0];
            foreach (var track in Track.tracks)
            {
                if (!track.isCreationTrack)
                {
                    continue;
                }

                var creationTrackKeys = track.adapter<GMTrackAdapter>().getKeyframes();
                if (creationTrackKeys.Count > 0)
                {
                    creationTrackKeys[0].Key = firstKey.Key;
                }
            }
        }

        /// <summary>
        /// Takes the bound controller as the track. If it is not a GMBaseTrack, it breaks into the
        /// debugger and returns, leaving Children and Keyframes unchanged. Child models are built
        /// before this track's keys.
        /// </summary>
        protected override void OnApplyBinding(ResourceBase _controller)
        {
            Track = _controller as GMBaseTrack;
            if (Track == null)
            {
                YYDebug.BreakDebugger();
                return;
            }

            var childtracks = Track.tracks;
            if (childtracks != null)
            {
                Children = m_dopesheet.RecurseHierarchy(this, childtracks);
            }

            Keyframes = CreateDopeSheetKeys(Track);
        }

        /// <summary>
        /// Changes are ignored once the dope sheet is destroyed, and when they come from any object
        /// other than this track; child tracks have their own models. The rest is routed by
        /// property name.
        /// </summary>
        protected override void BoundObject_OnChange(object _sender, string _propertyname)
        {
            if (m_dopesheet.Destroyed)
            {
                return;
            }

            if (_sender != Track)
            {
                return;
            }

            if (_propertyname == "tracks")
            {
                var childTracks = Track.tracks;
                if (childTracks != null)
                {
                    // recurseHierarchy starts true when there are no child models or the counts
                    // differ; otherwise the loop checks each position and sets it at the first
                    // mismatch. Child models are rebuilt only when this ends up true.
                    bool recurseHierarchy = (Children == null || childTracks.Count != Children.Count);

                    if (!recurseHierarchy)
                    {
                        for (var i = 0; i < childTracks.Count; ++i)
                        {
                            if (childTracks[i] != Children[i])
                            {
                                recurseHierarchy = true;
                                break;
                            }
                        }
                    }

                    if (recurseHierarchy)
                    {
                        Children = m_dopesheet.RecurseHierarchy(this, childTracks);
                    }
                }
                else
                {
                    // A null child list on the track replaces any non-empty model list with an
                    // empty one, not with null.
                    if (Children != null && Children.Count > 0)
                    {
                        Children = new List<IDopeSheetModel>();
                    }
                }
            }
            else if (_propertyname == "keyframes")
            {
                Keyframes = CreateDopeSheetKeys(Track);
            }
            else if (_propertyname == "modifiers")
            {
                if (m_trackHierarchyGadget != null && m_trackHierarchyGadget.LinkCheckbox != null)
                {
                    // The link checkbox mirrors whether the track currently carries a
                    // LinkModifier.
                    m_trackHierarchyGadget.LinkCheckbox.Checked = Track.adapter<GMTrackAdapter>().hasModifier<LinkModifier>();
                }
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
                IsCreationTrack = Track.isCreationTrack;
                // need to refresh keyframes to reflect changed keyframe type
                Keyframes = CreateDopeSheetKeys(Track);
            }
        }

        /// <summary>
        /// Builds a fresh store from the model keys in list order and hands it to the track in one
        /// call. Then it realigns creation child tracks. Only keys held in m_keyframes are written.
        /// </summary>
        public void SaveKeyframes()
        {
            var keyframeStore = Track.adapter<GMTrackAdapter>().createEmptyKeyframeStore();

            // The loop casts each entry to SequenceDopeSheetKey; CreateDopeSheetKeys adds only
            // that type.
            foreach (SequenceDopeSheetKey key in m_keyframes)
            {
                // The key's edited values are written onto the result of ShallowClone, not onto
                // key.Keyframe itself.
                var keyframe = key.Keyframe.ShallowClone();
                key.CopyToKeyframe(keyframe);

                keyframeStore.Add(keyframe);
            }

            Track.adapter<GMTrackAdapter>().setKeyframeStore(keyframeStore);

            UpdateCreationKeyframesToStartOfFirstKey();
        }

        /// <summary>
        /// Returns an empty list when the track has no store. Otherwise it builds one model key per
        /// non-creation keyframe, sets its state from this model, wires its move, resize and
        /// property handlers, and records it in the id map.
        /// </summary>
        private List<DopeSheetKey> CreateDopeSheetKeys(GMBaseTrack _track)
        {
            var trackKeyframes = _track.adapter<GMTrackAdapter>().getKeyframeStore()?.GetKeyframes();

            if (trackKeyframes == null)
            {
                return new List<DopeSheetKey>();
            }

            var keyframes = new List<DopeSheetKey>();
            m_keyMap = new Dictionary<Guid, SequenceDopeSheetKey>();
            foreach (var keyframe in trackKeyframes)
            {
                if (keyframe.IsCreationKey)
                {
                    // Keep keyframes which should be excluded from the model here so keyframes in the dependant tracks aren't messed up
                    continue;
                }

                // The adapter chooses the concrete key type, which is why an "isCreationTrack"
                // change triggers a rebuild.
                var sequenceDopeSheetKey = _track.adapter<GMTrackAdapter>().getSequenceDopeSheetKey(m_dopesheet, keyframe);

                // These are set before the PropertyChanged subscription, so any change
                // notification they raise does not reach DopeSheetKey_PropertyChanged.
                sequenceDopeSheetKey.KeyDisabled = keyframe.Disabled;
                // GetKeyBounds counts only keys with an OwnerTrack, so setting it here is what
                // lets these keys affect the background span.
                sequenceDopeSheetKey.OwnerTrack = this;
                sequenceDopeSheetKey.KeyHidden = IsHidden;
                sequenceDopeSheetKey.KeyLocked = IsLocked;
                sequenceDopeSheetKey.OnMoved.DoEveryTime(DopeSheetKey_Moved);
                sequenceDopeSheetKey.OnResized.DoEveryTime(DopeSheetKey_Resized);

                sequenceDopeSheetKey.PropertyChanged.DoEveryTime(DopeSheetKey_PropertyChanged);
                keyframes.Add(sequenceDopeSheetKey);
                m_keyMap[sequenceDopeSheetKey.KeyframeId] = sequenceDopeSheetKey;
            }

            return keyframes;
        }
        ////////////////////////////////////////////////////////////////////////////////
        //// IDOPESHEETMODEL IMPLEMENTATION

        public bool WillAcceptAsChild(IDopeSheetModel _model)
        {
            // Accepts any SequenceTrackModel as long as this track allows children; the child's
            // track type is not checked.
            if (Track == null || !Track.adapter<GMTrackAdapter>().allowChildren)
            {
                return false;
            }

            if (!(_model is SequenceTrackModel))
            {
                return false;
            }

            return true;
        }

        public void AcceptChild(IDopeSheetModel _model, int _index)
        {
            // The child moves itself, so the undo bookkeeping lives in SetParent.
            _model.SetParent(this, _index);
        }

        /// <summary>
        /// Moves this track under a new parent, or to the root when _parent is null. The undo
        /// action covers the old and new parent tracks, the sequence (if either parent exists) and
        /// this track. Inside it, the track leaves its old list, enters the new one and takes the
        /// parent's colour.
        /// </summary>
        public void SetParent(IDopeSheetModel _parent, int _index)
        {
            var relatedResources = new List<ResourceBase>();
            if (_parent != null)
            {
                relatedResources.Add(((SequenceTrackModel)_parent).Track);
            }
            if (Parent != null)
            {
                relatedResources.Add(((SequenceTrackModel)Parent).Track);
            }
            if (_parent != null || Parent != null)
            {
                relatedResources.Add(m_sequence);
            }
            if (Track != null)
            {
                relatedResources.Add(Track);
            }

            UndoManager.DoUndoableAction("Changed track parent", relatedResources, () =>
            {
                // Remove from previous position in hierarchy
                if (Parent != null)
                {
                    var parentTrack = ((SequenceTrackModel)Parent).Track;
                    // Each list is read, changed and assigned back, so the owning resource's
                    // setter runs and sees the change.
                    var modifiedTracks = parentTrack.tracks;
                    modifiedTracks.Remove(Track);
                    parentTrack.tracks = modifiedTracks;

                    var parentChildren = Parent.Children;
                    parentChildren.Remove(this);
                    Parent.Children = parentChildren;
                }
                else
                {
                    var modifiedTracks = m_sequence.tracks;
                    modifiedTracks.Remove(Track);
                    m_sequence.tracks = modifiedTracks;
                }

                // Insert in new position in hierarchy
                if (_parent != null)
                {
                    var parentModel = (SequenceTrackModel)_parent;
                    // A parent with no child list gets a new ResourceList. An index outside
                    // 0..Count-1 appends.
                    var parentTracks = parentModel.Track.tracks ?? new ResourceList<GMBaseTrack>();
                    if (_index > -1 && _index < parentTracks.Count)
                    {
                        parentTracks.Insert(_index, Track);
                    }
                    else
                    {
                        parentTracks.Add(Track);
                    }
                    parentModel.Track.tracks = parentTracks;

                    var parentChildren = _parent.Children;
                    // The child model is always appended to the parent's Children, whatever _index
                    // was used for the track list.
                    parentChildren.Add(this);
                    _parent.Children = parentChildren;

                    // A reparented track takes the new parent's colour through the adapter.
                    Track.adapter<GMTrackAdapter>().setTrackColour(parentModel.Track.trackColour);
                }
                else
                {
                    // Reinsert in sequence as root level track
                    var modifiedTracks = m_sequence.tracks;
                    // Root placement inserts at _index as given.
                    modifiedTracks.Insert(_index, Track);
                    m_sequence.tracks = modifiedTracks;
                }

                // Parent is assigned last, after both removal branches have used the old value.
                Parent = _parent;
            });

            if (Track != null && Parent == _parent)
            {
                // after re-ordering (but not re-parenting), select the newly placed track properly
                // necessary as selecting the moved track whilst under the dragging mouse can cause
                // the tracks to incorrectly diverge
                m_dopesheet.SelectTrack(Track, false, false, false);
            }
        }

        /// <summary>
        /// Reorders this track among its siblings as one undoable action, registered on the list
        /// owner: the parent track, or the sequence for root tracks. With root tracks [A,B,C],
        /// moving A to 2 removes it to give [B,C]; since 2 is not below Count 2, A is appended,
        /// giving [B,C,A].
        /// </summary>
        public void MoveItem(int _newindex)
        {
            ResourceBase relatedResource;
            if (Parent != null)
            {
                relatedResource = ((SequenceTrackModel)Parent).Track;
            }
            else
            {
                relatedResource = m_sequence;
            }

            UndoManager.DoUndoableAction("Reordered tracks", relatedResource, () =>
            {
                // The dope sheet's IgnoreChange is saved, raised for the edit, then restored, so
                // any outer setting survives.
                var ignoreChangeSave = m_dopesheet.IgnoreChange;
                m_dopesheet.IgnoreChange = true;

                // Remove and reinsert at new index
                if (Parent == null)
                {
                    var tracks = m_sequence.tracks;
                    tracks.Remove(Track);
                    if (_newindex > -1 && _newindex < tracks.Count)
                    {
                        tracks.Insert(_newindex, Track);
                    }
                    else
                    {
                        tracks.Add(Track);
                    }
                    m_sequence.tracks = tracks;
                }
                else
                {
                    var parentTrack = ((SequenceTrackModel)Parent).Track;
                    var tracks = parentTrack.tracks;
                    tracks.Remove(Track);
                    if (_newindex > -1 && _newindex < tracks.Count)
                    {
                        tracks.Insert(_newindex, Track);
                    }
                    else
                    {
                        tracks.Add(Track);
                    }
                    parentTrack.tracks = tracks;

                    // Under a parent the child models are reordered too; at the root only the
                    // sequence's track list changes.
                    var children = Parent.Children;
                    children.Remove(this);
                    children.Insert(_newindex, this);
                    Parent.Children = children;
                }

                m_dopesheet.IgnoreChange = ignoreChangeSave;
            });
        }

        /// <summary>
        /// Decides whether dragged gadgets can drop onto this track, returning at the first
        /// decisive gadget. An anim curve on a parameter track returns the adapter's answer, even
        /// if false. Any other resource returns true if the sequence can add it, it matches the
        /// track's default resource (or there is none), and the track supports its keyframe type.
        /// </summary>
        public bool TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            var track = BoundObject as GMBaseTrack;
            if (track == null)
            {
                return false;
            }

            foreach (var gadget in _draggadgets)
            {
                if (gadget.Tag != null)
                {
                    var resource = gadget.Tag as ResourceBase;
                    if (resource != null)
                    {
                        var animCurve = resource as GMAnimCurve;
                        if (animCurve != null && track is GMParameterTrack)
                        {
                            // External anim curves can be dropped onto parameter tracks
                            return track.adapter<GMParameterTrackAdapter>().supportsAnimCurve(animCurve);
                        }

                        if (m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(resource))
                        {
                            var defaultResource = track.getDefaultResource();
                            if (defaultResource == null || defaultResource == resource)
                            {
                                var keyframeType = SequenceExtensionManager.GetKeyframeType(resource);
                                if (track.adapter<GMTrackAdapter>().supportsKeyframe(keyframeType))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Drops at the key time under the mouse. On a parameter track, the first dragged anim
        /// curve is assigned over the current bounds and the rest are ignored. Otherwise every
        /// acceptable resource becomes keyframe data, inserted together as one undoable action.
        /// </summary>
        public void DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            var track = BoundObject as GMBaseTrack;
            if (track == null)
            {
                return;
            }

            var dropKey = m_dopesheet.Tracks.GetKeyAtMouseLocation(true);

            if (track is GMParameterTrack)
            {
                foreach (var gadget in _draggadgets)
                {
                    var animCurve = gadget.Tag as GMAnimCurve;
                    if (animCurve != null)
                    {
                        m_dopesheet.AssignExternalAnimCurve(track, animCurve, FirstKeyOnTrack, LastKeyOnTrack - FirstKeyOnTrack);
                        return;
                    }
                }
            }

            UndoManager.DoUndoableAction("Add keyframe(s)", track, () =>
            {
                var keyframes = new ChannelValueCollection<IKeyframeData>(_draggadgets.Count);
                // Starts at 1 so the inserted length is never below one unit.
                float largestDuration = 1.0f;

                foreach (var gadget in _draggadgets)
                {
                    if (gadget.Tag != null)
                    {
                        var resource = gadget.Tag as ResourceBase;
                        if (resource != null)
                        {
                            if (resource is GMAnimCurve)
                            {
                                // external anim curve keyframes cant be dropped on any other track than parameter tracks
                                continue;
                            }

                            if (m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(resource))
                            {
                                var defaultResource = track.getDefaultResource();
                                if (defaultResource == null || defaultResource == resource)
                                {
                                    // Durations are scaled by the sequence playback speed: at
                                    // speed 1.5, assets of 2 and 5 give 3 and 7.5, so the keys are
                                    // inserted with length 7.5.
                                    var duration = resource.adapter<IDEResourceAdapter>().getAssetDuration() * m_dopesheet.Sequence.playbackSpeed;
                                    largestDuration = Math.Max(largestDuration, duration);

                                    if (SequenceExtensionManager.TryMakeKeyframe(resource, out var data))
                                    {
                                        // Channels are numbered by insertion order, 0, 1, 2 and so
                                        // on.
                                        keyframes.Add(keyframes.Count, data);
                                    }
                                }
                            }
                        }
                    }
                }

                if (keyframes.Count > 0)
                {
                    track.adapter<GMTrackAdapter>().insertKeyframe(dropKey, keyframes, false, largestDuration);
                }
            });
        }

        private WeakEventStruct<PropertyChangedEventHandler> m_PropertyChanged = new WeakEventStruct<PropertyChangedEventHandler>();
        /// <summary>
        /// Returned by ref so subscribers change the stored struct itself; a copy of the struct
        /// would hold its own listeners.
        /// </summary>
        public ref WeakEventStruct<PropertyChangedEventHandler> PropertyChanged => ref m_PropertyChanged;

        /// <summary>
        /// Every call in this class passes nameof explicitly, so the CallerMemberName default is
        /// not relied on. No event args are allocated when nothing is listening.
        /// </summary>
        void OnPropertyChanged([CallerMemberName] string _propertyName = null)
        {
            if (DontThrowChanged)
            {
                return;
            }

            if (m_PropertyChanged.HasListeners)
            {
                m_PropertyChanged.Throw(this, new PropertyChangedEventArgs(_propertyName));
            }
        }

        /// <summary>
        /// Closes any open error dialog, asks the track adapter for a value dialog and tracks the
        /// gadget until it is destroyed. If the adapter has no dialog or creates no gadget, nothing
        /// is shown.
        /// </summary>
        private void ShowValueDialog(float _key, IKeyframe _existingKey, ValueDialogCallback _complete)
        {
            if (m_valueDialogError != null)
            {
                m_valueDialogError.Close(eWindowCloseReason.ClosedByUser);
                m_valueDialogError = null;
            }

            if (m_valueDialogs == null)
            {
                m_valueDialogs = new List<GUIBase>(8);
            }

            var valueDisplay = Track.adapter<GMTrackAdapter>().getKeyframeValueDialog();
            var gadget = valueDisplay?.CreateGadget(m_dopesheet.WindowInterface, _existingKey, _key, _complete);
            if (gadget != null)
            {
                m_valueDialogs.Add(gadget);
                gadget.OnDestroyed.DoEveryTime((a) => { m_valueDialogs.Remove(gadget); });
            }
        }

        /// <summary>
        /// Seeds the bounds from the arguments, or from the parent when the parent resizes over
        /// children and this track follows its parent. GetKeyBounds then widens them, an untouched
        /// first bound becomes 0, and Children-mode tracks push the result down to Parent-mode
        /// children.
        /// </summary>
        public void UpdateTrackBounds(float _parentMin = float.MaxValue, float _parentMax = 0)
        {
            m_firstKeyOnTrack = _parentMin;
            m_lastKeyOnTrack = _parentMax;

            if (Parent != null)
            {
                // The parent's bounds are used only in this pairing, so a Parent-mode child of a
                // Children-mode parent starts from the span the parent already worked out over the
                // whole family.
                if (Parent.BackgroundResizeMode == eTrackBackgroundResize.Children && m_bgResize == eTrackBackgroundResize.Parent)
                {
                    m_firstKeyOnTrack = Parent.FirstKeyOnTrack;
                    m_lastKeyOnTrack = Parent.LastKeyOnTrack;
                }
            }

            GetKeyBounds(ref m_firstKeyOnTrack, ref m_lastKeyOnTrack, this, m_bgResize);

            // Nothing widened the first bound, so it falls back to 0 instead of leaving
            // float.MaxValue.
            if (m_firstKeyOnTrack == float.MaxValue)
            {
                m_firstKeyOnTrack = 0.0f;
            }

            if (m_bgResize == eTrackBackgroundResize.Children && HasChildren)
            {
                foreach (var child in Children)
                {
                    if (child.BackgroundResizeMode == eTrackBackgroundResize.Parent)
                    {
                        // The child gets this track's final span; if this span is 5..40, the child
                        // starts from 5..40 and may only widen it with its own keys.
                        child.UpdateTrackBounds(m_firstKeyOnTrack, m_lastKeyOnTrack);
                    }
                }
            }
        }

        /// <summary>
        /// Widens _first/_last from a model's keys. Only the first and last entries of the list are
        /// used, and the end is Key + Length. Keys at 4 (length 2) and 10 (length 3) give 4 and 13.
        /// Parent mode also looks at the parent's own keys, and Children mode recurses through
        /// every descendant.
        /// </summary>
        private void GetKeyBounds(ref float _first, ref float _last, IDopeSheetModel _currentModel, eTrackBackgroundResize _resizeMode)
        {
            if (_resizeMode == eTrackBackgroundResize.Fixed)
            {
                return;
            }

            if (_currentModel.Keyframes != null && _currentModel.Keyframes.Count > 0)
            {
                var firstKey = _currentModel.Keyframes[0];
                if (firstKey.OwnerTrack != null && firstKey.Key < _first) //ignore keys from creation track
                {
                    _first = firstKey.Key;
                }
                var lastKey = _currentModel.Keyframes[_currentModel.Keyframes.Count - 1];
                if (lastKey.OwnerTrack != null && (lastKey.Key + lastKey.Length) > _last) //ignore keys from creation track
                {
                    _last = (lastKey.Key + lastKey.Length);
                }
            }

            if (_resizeMode == eTrackBackgroundResize.Parent && Parent != null)
            {
                // The parent is checked in Node mode, so only its own keys count and the walk goes
                // no further up or down.
                GetKeyBounds(ref _first, ref _last, Parent, eTrackBackgroundResize.Node);
            }

            if (_resizeMode == eTrackBackgroundResize.Children && _currentModel.HasChildren)
            {
                foreach (var child in _currentModel.Children)
                {
                    GetKeyBounds(ref _first, ref _last, child, _resizeMode);
                }
            }
        }

        /// <summary>
        /// Only the first child draws a shadow; every later child is set to false.
        /// </summary>
        private void UpdateChildrenShadow()
        {
            var i = 0;
            foreach (var child in Children)
            {
                child.HasShadow = i == 0;
                ++i;
            }
        }

        /// <summary>
        /// Selecting moves the key to the end of m_selectedKeys, adding it if missing; deselecting
        /// removes it. The hierarchy gadget is told in both cases.
        /// </summary>
        public void OnKeySelected(DopeSheetKey _key, bool _selected)
        {
            if (_selected == true)
            {
                if (m_selectedKeys.Contains(_key))
                {
                    m_selectedKeys.Remove(_key);
                }

                m_selectedKeys.Add(_key);
            } else
            {
                m_selectedKeys.Remove(_key);
            }

            if(HierarchyGadget != null)
            {
                HierarchyGadget.OnKeySelected();
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            if (m_valueDialogs != null)
            {
                // Iterates over a snapshot because each Destroy raises OnDestroyed, whose handler
                // removes that dialog from m_valueDialogs.
                foreach (var dialog in m_valueDialogs.ToList())
                {
                    if (!dialog.Destroyed)
                    {
                        dialog.Destroy();
                    }
                }
            }

            m_valueDialogError?.Destroy();
        }
    }
}
