/*
 * A keyframe on a sequence dope sheet that handles right-click menus and drag-and-drop. Mouse-up
 * and drop handlers are registered in the constructor. Releasing the right button builds the
 * context menu once, caching it in ContextMenu. The menu entries copy, stretch or delete the key,
 * and each change except stretch runs inside an undoable action on the owning Track. Dropped
 * resource gadgets replace this key's data at the same Key position. The menu location is recorded
 * both on release and whenever the menu becomes active, so shared menu options read the position
 * where the menu was opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using point = SolbeTec.Core.Utils.point;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class SequenceDopeSheetKey : DopeSheetKey
    {
        /// <summary>
        /// Supplies ReadOnly, SelectedKeys, Length and Sequence, and performs key deletion.
        /// </summary>
        protected readonly SequenceDopeSheet m_dopesheet;
        public readonly GMBaseTrack Track;
        public readonly IKeyframe Keyframe;
        /// <summary>
        /// Copied from the keyframe at construction, the same id that is passed to the base
        /// constructor.
        /// </summary>
        public readonly Guid KeyframeId;
        protected MenuEntry m_copyToStart;
        protected MenuEntry m_copyToEnd;

        /// <summary>
        /// Read later through a lambda by the shared menu options, so they see its value at the
        /// time an entry is chosen, not when the menu was built.
        /// </summary>
        private point m_contextMenuLocation;

        public SequenceDopeSheetKey(SequenceDopeSheet _dopesheet, GMBaseTrack _track, float _key, bool _stretch, float _length, IKeyframe _keyframe) : base(_keyframe.id, _key, _stretch, _length, _dopesheet)
        {
            m_dopesheet = _dopesheet;
            Track = _track;
            Keyframe = _keyframe;
            KeyframeId = _keyframe.id;
            Init();
        }

        private void Init()
        {
            OnWillAcceptDragGadget.DoEveryTime(TestDragGadget);
            OnGadgetDropped.DoEveryTime(DragGadgetDropped);
            OnMouseUp.DoEveryTime(KeyMouseUp);
        }

        private void KeyMouseUp(float _mousex, float _mousey, SolbeTec.Core.Utils.eMouseButtons _buttons)
        {
            // Fires only when the right button has just been released: it is no longer in _buttons
            // but the system flag still records it as pressed. Read-only sheets get no menu.
            if (!m_dopesheet.ReadOnly && (_buttons & SolbeTec.Core.Utils.eMouseButtons.Right) == 0 && ((SysFlags & eSystemFlags.Mouse_Right) != 0))
            {
                m_contextMenuLocation = new point(WindowManager.MouseX, WindowManager.MouseY);

                // The menu is built on the first right-click and reused afterwards.
                if(ContextMenu == null)
                {
                    CreateContextMenu();
                }

                ContextMenu?.ActivateMenuAtMousePos(this, false);
            }
        }

        protected virtual void OnClickToOpen()
        {
            ((SequenceTrackModel)OwnerTrack).OpenEditValue(this);
        }

        /// <summary>
        /// Subclasses add their own entries here and return true to have a separator placed after
        /// them; the base adds nothing.
        /// </summary>
        protected virtual bool InitContextMenu(ContextMenu _menu)
        {
            return false;
        }

        private void StretchUpdated()
        {
            if (m_dopesheet == null)
            {
                return;
            }
            Stretch = true;
            // Loops over a copy of the selection; every selected key is set to stretch, not just
            // this one. OnResized is then raised with the unchanged Length.
            foreach (DopeSheetKey key in new List<DopeSheetKey>(m_dopesheet.SelectedKeys))
            {
                key.Stretch = true;
            }
            OnResized.Throw(this, Length, false);
        }

        private void DeleteKey()
        {
            SolbeTec.Core.Utils.UndoManager.DoUndoableAction("Delete key", Track, () => { m_dopesheet.DeleteKey(this); });
        }

        private void CopyToEnd()
        {
            SolbeTec.Core.Utils.UndoManager.DoUndoableAction("Copy key to end", Track, () =>
            {
                // Inserts a clone of this key's channels at the sheet's Length, keeping its
                // stretch flag and length.
                Track.adapter<GMTrackAdapter>().insertKeyframe(m_dopesheet.Length, Keyframe.GetChannelCollection().Clone(), Stretch, Length);
            });
        }

        private void CopyToStart()
        {
            SolbeTec.Core.Utils.UndoManager.DoUndoableAction("Copy key to start", Track, () =>
            {
                Track.adapter<GMTrackAdapter>().insertKeyframe(0, Keyframe.GetChannelCollection().Clone(), Stretch, Length);
            });
        }

        protected virtual bool TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            return false;
        }

        /// <summary>
        /// Collects one keyframe datum per dropped gadget whose Tag is a resource the sequence can
        /// add, that can be turned into a keyframe, and whose type the track supports. Entries are
        /// indexed 0, 1, 2 in the order they pass. If none qualify, the key is left unchanged.
        /// </summary>
        protected virtual void DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
        {
            SolbeTec.Core.Utils.UndoManager.DoUndoableAction("Replace keyframe at " + Key, Track, () =>
            {
                var keyDatas = new ChannelValueCollection<IKeyframeData>(_draggadgets.Count);
                foreach (GUIBase gadget in _draggadgets)
                {
                    if (gadget.Tag != null)
                    {
                        if (gadget.Tag is ResourceBase resource &&
                            m_dopesheet.Sequence.adapter<GMSequenceAdapter>().canAddResource(resource) &&
                            SequenceExtensionManager.TryMakeKeyframe(resource, out var keyData) &&
                            Track.adapter<GMTrackAdapter>().supportsKeyframe(keyData.GetType()))
                        {
                            keyDatas.Add(keyDatas.Count, keyData);
                        }
                    }
                }

                if (keyDatas.Count > 0)
                {
                    Track.adapter<GMTrackAdapter>().setKeyframe(Key, keyDatas, Stretch, Length);
                }
            });
        }

        protected void CreateContextMenu()
        {
            ContextMenu menu = new ContextMenu();

            ((SequenceTrackModel)OwnerTrack).AddSharedContextMenuOptions(menu, () => m_contextMenuLocation);

            // The separator is added only when the shared options added entries, so the menu never
            // starts with one.
            if (menu.EntryCount != 0)
            {
                menu.AddSeparator();
            }

            if (InitContextMenu(menu))
            {
                menu.AddSeparator();
            }
            // Sprite-frame tracks get no copy, stretch or delete entries.
            if (!(Track is GMSpriteFramesTrack))
            {
                m_copyToStart = menu.AddLocalisedEntry("KeyMenu_CopyToStart", CopyToStart);
                m_copyToEnd = menu.AddLocalisedEntry("KeyMenu_CopyToEnd", CopyToEnd);

                menu.AddSeparator();
                // Parameter tracks and asset tracks use different labels for the same stretch and
                // delete actions.
                bool isParameterTrack = Track.adapter<GMTrackAdapter>().isParameterTrack;
                menu.AddLocalisedEntry(isParameterTrack ? "KeyMenu_StretchParam" : "KeyMenu_StretchAsset", StretchUpdated);
                menu.AddLocalisedEntry(isParameterTrack ? "KeyMenu_DeleteParam" : "KeyMenu_DeleteAsset", DeleteKey);
            }

            menu.AttachToGadget(this, true);
            menu.OnActiveStateChange.DoEveryTime(_active =>
            {
                if (_active)
                {
                    m_contextMenuLocation = new point(WindowManager.MouseX, WindowManager.MouseY);
                }
            });
        }
    }
}
