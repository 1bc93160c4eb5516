/*
 * A dope-sheet key tied to one keyframe of a sequence track. The constructor stores the sheet,
 * track and keyframe, then hooks drag-accept, drop and mouse-up handlers. Releasing the right
 * button on an editable sheet builds the context menu if none is attached and opens it at the
 * mouse. Menu actions and drops each run as an undoable action on the track. Subclasses add menu
 * entries and accept drags by overriding the virtual hooks.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Core.Utils;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class SequenceDopeSheetKey : DopeSheetKey
    {
        protected readonly SequenceDopeSheet m_dopesheet;
        public readonly GMBaseTrack Track;
        public readonly IKeyframe Keyframe;
        public readonly Guid KeyframeId;

        protected MenuEntry m_copyToStart;
        protected MenuEntry m_copyToEnd;
        /// <summary>
        /// Screen position of the mouse when the menu last opened. The shared menu options read it
        /// through a lambda, so they get the value current when they run, not when the menu was
        /// built.
        /// </summary>
        private point m_contextMenuLocation;

        public SequenceDopeSheetKey(SequenceDopeSheet _dopesheet, GMBaseTrack _track, float _key, bool _stretch, float _length, IKeyframe _keyframe)
            : base(_keyframe.id, _key, _stretch, _length, _dopesheet)
        {
            m_dopesheet = _dopesheet;
            Track = _track;
            Keyframe = _keyframe;
            KeyframeId = _keyframe.id;
            // Each instance subscribes its own handlers at construction.
            Init();
        }

        private void Init()
        {
            OnWillAcceptDragGadget.DoEveryTime(TestDragGadget);
            OnGadgetDropped.DoEveryTime(DragGadgetDropped);
            OnMouseUp.DoEveryTime(KeyMouseUp);
        }

        private void KeyMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The menu opens only when the sheet is editable and the right button, pressed on this
            // key, has just been released.
            if (!m_dopesheet.ReadOnly && (_buttons & eMouseButtons.Right) == 0 && (SysFlags & eSystemFlags.R_FIRED) != 0)
            {
                // Captured before the menu opens so that shared options see where the click
                // happened.
                m_contextMenuLocation = new point(WindowManager.MouseX, WindowManager.MouseY);
                // The menu is built on first use; the null-conditional call below still covers a
                // ContextMenu that remains null afterwards.
                if (ContextMenu == null)
                {
                    CreateContextMenu();
                }
                ContextMenu?.ActivateMenuAtMousePos(this, false);
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if OwnerTrack is not a SequenceTrackModel.
        /// </summary>
        protected virtual void OnClickToOpen()
        {
            ((SequenceTrackModel)OwnerTrack).OpenEditValue(this);
        }

        /// <summary>
        /// Returning true means the override added entries, and CreateContextMenu then puts a
        /// separator after them. The base adds nothing.
        /// </summary>
        protected virtual bool InitContextMenu(ContextMenu _menu)
        {
            return false;
        }

        private void StretchUpdated()
        {
            if (m_dopesheet == null)
                return;

            // This key is always set, even if it is not among the selected keys.
            Stretch = true;

            // Update all selected keys to also enable their stretch flag
            foreach (DopeSheetKey otherKey in new List<DopeSheetKey>(m_dopesheet.SelectedKeys))
            {
                // The loop runs over a copy, so it is unaffected if setting Stretch changes the
                // selection.
                otherKey.Stretch = true;
            }

            // Raised with the unchanged Length, so listeners can redraw the stretched keys.
            OnResized.Throw(this, Length, false);
        }

        private void DeleteKey()
        {
            UndoManager.DoUndoableAction("Delete key", Track, () =>
            {
                m_dopesheet.DeleteKey(this);
            });
        }

        private void CopyToEnd()
        {
            UndoManager.DoUndoableAction("Copy key to end", Track, () =>
            {
                // Inserts cloned channel data at the sheet's Length, keeping this key's stretch
                // flag and length.
                Track.adapter<GMTrackAdapter>().insertKeyframe(m_dopesheet.Length, Keyframe.GetChannelCollection().Clone(), Stretch, Length, false);
            });
        }

        private void CopyToStart()
        {
            UndoManager.DoUndoableAction("Copy key to start", Track, () =>
            {
                // Same as CopyToEnd but at time 0.
                Track.adapter<GMTrackAdapter>().insertKeyframe(0, Keyframe.GetChannelCollection().Clone(), Stretch, Length, false);
            });
        }

        /// <summary>
        /// The base rejects every drag; subclasses override this to accept some.
        /// </summary>
        protected virtual bool TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            return false;
        }

        protected virtual void DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            UndoManager.DoUndoableAction("Replace keyframe at " + Key.ToString(), Track, () =>
            {
                // Each dropped gadget counts only if its Tag is a resource the sequence can add,
                // that converts to keyframe data, and whose data type the track supports. Accepted
                // items are indexed by the running count. For example, if three gadgets are
                // dropped and the middle one fails, the two kept get indices 0 and 1.
                ChannelValueCollection<IKeyframeData> keyframeData = new ChannelValueCollection<IKeyframeData>(_draggadgets.Count);
                foreach (GUIBase gadget in _draggadgets)
                {
                    if (gadget.Tag != null)
                    {
                        ResourceBase res = gadget.Tag as ResourceBase;

                        IKeyframeData frameData;
                        if (res != null &&
                            m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(res) &&
                            SequenceExtensionManager.TryMakeKeyframe(res, out frameData))
                        {
                            if (Track.adapter<GMTrackAdapter>().supportsKeyframe(frameData.GetType()))
                                keyframeData.Add(keyframeData.Count, frameData);
                        }
                    }
                }

                // If nothing qualified, the keyframe is left as it was.
                if (keyframeData.Count > 0)
                {
                    Track.adapter<GMTrackAdapter>().setKeyframe(Key, keyframeData, Stretch, Length, false);
                }
            });
        }

        protected void CreateContextMenu()
        {
            // Menu order: shared track options, a separator, subclass entries plus a separator,
            // then this key's own entries.
            ContextMenu cm = new ContextMenu();
            ((SequenceTrackModel)OwnerTrack).AddSharedContextMenuOptions(cm, () => { return m_contextMenuLocation; });

            if (cm.EntryCount != 0)
            {
                cm.AddSeparator();
            }

            if (InitContextMenu(cm))
            {
                cm.AddSeparator();
            }

            // Sprite-frame tracks get no copy, stretch or delete entries.
            if (!(Track is GMSpriteFramesTrack))
            {
                m_copyToStart = cm.AddLocalisedEntry("KeyMenu_CopyToStart", CopyToStart);
                m_copyToEnd = cm.AddLocalisedEntry("KeyMenu_CopyToEnd", CopyToEnd);
                cm.AddSeparator();
                // Labels differ between parameter tracks and asset tracks; the actions are the
                // same.
                bool isParamTrack = Track.adapter<GMTrackAdapter>().isParameterTrack;
                cm.AddLocalisedEntry(isParamTrack ? "KeyMenu_StretchParam" : "KeyMenu_StretchAsset", StretchUpdated);
                cm.AddLocalisedEntry(isParamTrack ? "KeyMenu_DeleteParam" : "KeyMenu_DeleteAsset", DeleteKey);
            }

            cm.AttachToGadget(this, true);
            // Refreshes the location each time the menu becomes active, including when it opens
            // through the attached gadget rather than KeyMouseUp.
            cm.OnActiveStateChange.DoEveryTime((bool _active) =>
            {
                if (_active)
                    m_contextMenuLocation = new point(WindowManager.MouseX, WindowManager.MouseY);
            });
        }
    }
}
