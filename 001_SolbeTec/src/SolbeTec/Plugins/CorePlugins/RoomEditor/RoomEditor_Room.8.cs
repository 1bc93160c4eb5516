/*
 * Defines types nested in the room editor: a bookmark, an enum of mouse actions, a clipboard
 * record and a paste callback signature. The bookmark records which room is shown, its pan area,
 * which side window is active, and the gadgets open for room or instance creation code, so that
 * bookmarks can be compared and resolved to a document bookmark. Each clipboard record adds itself
 * to a dictionary shared by one copy operation, keyed by the copied item, and must be disposed to
 * take its entry out again.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.YYProject;
using SolbeTec.User;
using SolbeTec.Core;
using SolbeTec.Core.Serialisation;
using SolbeTec.Core.Undo;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ObjectEditor;
using SolbeTec.Utils;
using MouseInteractionItem = SolbeTec.Utils.MouseInteractionItem;
using MouseInteractionManager = SolbeTec.Utils.MouseInteractionManager;
using SolbeTec.FileAPI;
using SolbeTec.Plugins.CorePlugins.DataEditors;
using SolbeTec.Plugins.Interfaces;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public partial class RoomEditor_Room : PanArea, ISmartGuideClient
    {
        public class RoomBookmark : Bookmark, IEquatable<RoomBookmark>
        {
            /// <summary>
            /// Base for the gadget states a bookmark can carry; it holds only the floating
            /// workspace layout of that gadget.
            /// </summary>
            public class RoomGadget
            {
                public UserPrefs.FloatingWorkspaceAreaInfo _workspaceInfo;
            }

            public enum ActiveWindow
            {
                NONE = 0,
                ROOM_CREATION_CODE,
                INSTANCE_PROPERTIES,
                INSTANCE_CREATION_CODE,
                INSTANCE_EDIT_OBJECT,
                VARIABLES
            }

            public class RoomCreationCodeGadget : RoomGadget
            {
                public DocumentBookmark _creationCode;
            }

            public class InstancePropertiesGadget : RoomGadget
            {
                public IdReference _id;
            }

            public class ObjectInstancePropertiesGadget : InstancePropertiesGadget
            {
                public ObjectEditorModule.ObjectBookmark _objectBookmark;
                public DocumentBookmark _creationCode;
            }

            public IdReference _roomId;
            public UserPrefs.PanAreaInfo _panArea;
            public ActiveWindow _activeWindow;
            public RoomCreationCodeGadget _roomCreationCode;
            public InstancePropertiesGadget _instance;

            /// <summary>
            /// Picks the most specific document in order: the instance's creation code, then the
            /// document of its object bookmark, then the room creation code, else null. A room
            /// creation code gadget whose _creationCode is null also yields null.
            /// </summary>
            public override DocumentBookmark GetDocumentBookmark()
            {
                {
                    ObjectInstancePropertiesGadget objectInstancePropertiesGadget = _instance as ObjectInstancePropertiesGadget;
                    if (objectInstancePropertiesGadget != null)
                    {
                        if (objectInstancePropertiesGadget._creationCode != null)
                        {
                            return objectInstancePropertiesGadget._creationCode;
                        }
                        if (objectInstancePropertiesGadget._objectBookmark != null)
                        {
                            return objectInstancePropertiesGadget._objectBookmark.GetDocumentBookmark();
                        }
                    }
                }
                if (_roomCreationCode != null)
                {
                    return _roomCreationCode._creationCode;
                }
                return null;
            }


            public override bool Equals(object obj)
            {
                RoomBookmark o = obj as RoomBookmark;
                if (o == null) return false;
                return Equals(o);
            }

            public override int GetHashCode()
            {
                // Uses only the two fields that Equals requires to match, so bookmarks that are
                // equal always hash alike.
                return _roomId.GetHashCode() ^ _activeWindow.GetHashCode();
            }

            public bool Equals(RoomBookmark _rhs)
            {
                if (_rhs == null) return false;
                if (this == _rhs) return true;

                if (_roomId != _rhs._roomId || _activeWindow != _rhs._activeWindow)
                {
                    return false;
                }

                // Either both bookmarks have a room creation code gadget whose windows match, or
                // neither has one.
                if (_roomCreationCode != null || _rhs._roomCreationCode != null)
                {
                    if (_roomCreationCode == null || _rhs._roomCreationCode == null || !_roomCreationCode._creationCode.isSameWindow(_rhs._roomCreationCode._creationCode))
                        return false;
                }

                // Same rule for instance gadgets, compared by instance id.
                if (_instance != null || _rhs._instance != null)
                {
                    if (_instance == null || _rhs._instance == null || _instance._id != _rhs._instance._id)
                        return false;
                }

                // The casts give null for a plain InstancePropertiesGadget, so an object gadget
                // against a plain one ends in the final false branch.
                ObjectInstancePropertiesGadget instance1OIPB = _instance as ObjectInstancePropertiesGadget;
                ObjectInstancePropertiesGadget instance2OIPB = _rhs._instance as ObjectInstancePropertiesGadget;

                if (instance1OIPB != null && instance2OIPB != null)
                {
                    // Object bookmarks are compared only when both are set; one missing counts as
                    // a match.
                    if (instance1OIPB._objectBookmark != null && instance2OIPB._objectBookmark != null && !instance1OIPB._objectBookmark.Equals(instance2OIPB._objectBookmark))
                        return false;

                    // Likewise, the creation code windows decide the result only when both sides
                    // have one.
                    if (!(instance1OIPB._creationCode == null || instance2OIPB._creationCode == null || (instance1OIPB._creationCode as DocumentBookmark).isSameWindow(instance2OIPB._creationCode as DocumentBookmark)))
                        return false;

                    return true;
                }
                else if (instance1OIPB == null && instance2OIPB == null)
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public enum eRoomMouseAction
        {
            None,
            Select,
            Move,
            Scale,
            Rotate,
            /// <summary>
            /// Evaluates to 1|2|3|4 = 7; the members before it take the sequential values 0 to 4.
            /// </summary>
            Transform = Select | Move | Scale | Rotate
        }

        private class CopyClipboardData
        {
            GMRItem                                         m_item = null;
            Dictionary<GMRItem, CopyClipboardData>          m_clipboardDictionary = null;
            string                                          m_creationCode = null;
            string                                          m_dndLayout = null;

            /// <summary>
            /// Kept apart from the private fields, which start as null and become empty strings
            /// only once set.
            /// </summary>
            public string OriginalName = "";

            internal CopyClipboardData(GMRItem _item, Dictionary<GMRItem, CopyClipboardData> _clipboardDictionary)
            {
                m_item = _item;
                m_clipboardDictionary = _clipboardDictionary;

                m_creationCode = null;
                m_dndLayout = null;

                OriginalName = "";

                // Dictionary.Add throws ArgumentException if this item already has a record, so
                // one item can have only one record per dictionary.
                m_clipboardDictionary.Add(m_item, this);
            }

            internal void dispose()
            {
                // Removes the entry by item key, so the record must still hold the same item it
                // was built with.
                m_clipboardDictionary.Remove(m_item);
            }

            internal string CreationCode
            {
                get { return m_creationCode; }
                // Null is stored as "", so after any set the getter gives a string, while an
                // untouched record still gives null.
                set { m_creationCode = value ?? ""; }
            }

            internal string DndLayout
            {
                get { return m_dndLayout; }
                set { m_dndLayout = value ?? ""; }
            }

            /// <summary>
            /// Marks the layout as known to be empty, as distinct from never set (null).
            /// </summary>
            internal void HasNoLayout()
            {
                DndLayout = "";
            }

            internal void HasNoCreationCode()
            {
                CreationCode = "";
            }
        }
        
        /// <summary>
        /// Signature for handling one pasted item, given as an x and y offset together with a width
        /// and height.
        /// </summary>
        private delegate void ProcessPasteItem(GMRItem _item, int _offX, int _offY, int _w, int _h);

    }
}
