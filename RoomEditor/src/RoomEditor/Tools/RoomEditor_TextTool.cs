/*
 * Implements a room editor tool that places a text item where the user clicks, or inside a frame
 * dragged out to the right and down. The toolbar button makes this the room's active tool.
 * ActivateTool then hooks mouse down, move and up on the room, and DeactivateTool unhooks them and
 * releases the toggle button. Mouse down records a room-space point, mouse move grows the frame
 * that Render draws, and mouse up creates the item and then deactivates the tool. The item is made
 * through the UI manager when a UI folder is selected, or otherwise as an undoable GMRTextItem on
 * the asset layer. The chosen font is remembered across instances in LastUsedFont.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.RoomEditor;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec;
using SolbeTec.Plugins;

namespace RoomEditor.Tools
{
    class RoomEditor_TextTool : IRoomEditor_Tool
    {
        /// <summary>
        /// Shared by all instances; GetOrCreateFont reuses it while it is still active, and both
        /// creation paths update it on success.
        /// </summary>
        public static GMFont LastUsedFont { get; set; }

        /// <summary>
        /// Builds a new list and a new button each time it is read; the button's pressed state goes
        /// straight to SetActive.
        /// </summary>
        public List<ToolButton> Buttons
        {
            get
            {
                return new List<ToolButton>()
                {
                    new ToolButton()
                    {
                        Style = "room_toolbutton_create_text",
                        Callback = ToolButtonClick,
                        Toggle = true,
                    }
                };
            }

        }

        public List<Button> ButtonInstances { get; set; }

        public string LayerType
        {
            get
            {
                return "GMRAssetLayer";
            }
        }

        public bool AutoActivate
        {
            get
            {
                return false;
            }
        }

        public ScrollPanel LayerPropertiesPanel
        {
            get
            {
                return null;
            }
        }

        public GUIBase ToolInfoPanel
        {
            get
            {
                return null;
            }
        }

        public ContextMenu ToolMenu
        {
            get
            {
                return null;
            }
        }

        public string ToolMenuLocalisationCaption
        {
            get
            {
                return null;
            }
        }

        public SolbeTec.KeyboardShortcuts.OrderedShortcutCollection Shortcuts
        {
            get
            {
                return SolbeTec.KeyboardShortcuts.OrderedShortcutCollection.Empty;
            }
        }

        public string ToolCursor
        {
            get
            {
                return "IBar";
            }
        }

        public bool Active { get; private set; }

        public bool Dragging { get { return m_bDragging; } }

        public void GetToolStatusInfo(float mouseX, float mouseY, out string localisecaption, out string[] localisearguments)
        {
            localisecaption = "RoomEditor_TextTool_StatusInfo";
            localisearguments = null;
        }

        private RoomEditor_Room mParentRoom;
        private GMRAssetLayer mLayer;

        /// <summary>
        /// Fill colour of the frame that Render draws while dragging.
        /// </summary>
        private Colour FrameColor { get; set; } = new Colour(0x81000000);

        /// <summary>
        /// Room-space press point; it is null when no left press is pending, which makes mouse up
        /// do nothing.
        /// </summary>
        private point m_mouseDownPos;
        private point m_mousePos;
        private point m_roomPos;
        /// <summary>
        /// Frame width and height in room units, each at least 1, read only while m_bDragging is
        /// true.
        /// </summary>
        private point m_frameSize;
        private bool m_bDragging;
        public GUIBase CreateLayerGadget(RoomEditor_Room _parentRoom, SolbeTec.Resources.GMRLayer _layer, out bool _requiresMouse, out bool _clipToParent)
        {
            _requiresMouse = true;
            _clipToParent = false;
            return null;
        }
        public void ActivateTool(SolbeTec.Resources.GMRLayer _mainLayer, SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMRLayer> _allLayers, RoomEditor_Room _parentRoom)
        {
            mParentRoom = _parentRoom;
            // The cast yields null for any layer that is not a GMRAssetLayer, and CreateTextItem
            // then returns without creating anything.
            mLayer = _mainLayer as SolbeTec.Resources.GMRAssetLayer;

            // The Active guard keeps a repeated activation from subscribing the handlers a second
            // time.
            if (!this.Active && mParentRoom != null)
            {
                mParentRoom.OnMouseDown.DoEveryTime(Room_MouseDown);
                mParentRoom.OnMouseUp.DoEveryTime(Room_MouseUp);
                mParentRoom.OnMouseMove.DoEveryTime(Room_MouseMove);

                Active = true;
            }
        }

        public void DeactivateTool()
        {
            Active = false;

            // Relies on mParentRoom having been set by ActivateTool.
            mParentRoom.OnMouseDown.Remove(Room_MouseDown);
            mParentRoom.OnMouseUp.Remove(Room_MouseUp);
            mParentRoom.OnMouseMove.Remove(Room_MouseMove);

            // Unpresses any pressed toggle button so the toolbar matches the inactive state.
            if (ButtonInstances != null)
            {
                foreach (Button btn in ButtonInstances)
                {
                    ToggleButton tb = btn as ToggleButton;
                    if (tb != null && tb.Pressed)
                    {
                        tb.Pressed = false;
                    }
                }
            }
        }

        public void Initialise(RoomEditorModule _ownerModule)
        {
            
        }

        public void GetWindows(List<SolbeTec.GUI.Gadgets.Window> _windows)
        {
            
        }

        public void OnRoomEditorDisposed()
        {
            
        }

        public void ResetWindows(bool _active)
        {
            
        }

        public void RoomFocused(bool _active)
        {
            
        }

        public void SaveRoomWindowLayout(int _moduleDesktop)
        {
            
        }

        public void UpdateRoomName(string _name)
        {
            
        }

        void SetActive(bool _active)
        {
            // Changes which tool the room's tool set treats as active; with no room or no tool set
            // the call does nothing.
            var tools = mParentRoom?.RoomTools;

            if (tools != null)
            {
                if (_active)
                {
                    tools.ActiveTool = this;
                }
                else
                {
                    tools.ActiveTool = null;
                }
            }
        }

        void ToolButtonClick(bool _pressed)
        {
            SetActive(_pressed);
        }

        private void Room_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Only a left press starts placement; the point is converted from gadget-relative
            // coordinates into room space before it is stored.
            if ((_buttons & eMouseButtons.Left) == 0)
            {
                return;
            }

            float roomX;
            float roomY;
            mParentRoom.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out roomX, out roomY);
            m_mouseDownPos = new point(roomX, roomY);
        }

        void Room_MouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Runs for any button, but acts only once a left press has been recorded.
            if (m_mouseDownPos == null)
                return;

            // A frame size is passed only after a real drag, so a plain click creates an unframed
            // item.
            point frameSize = m_bDragging ? m_frameSize : null;

            if (RoomEditorModule.IsUIFolderSelected)
            {
                CreateUILayerTextItem(m_mouseDownPos.x, m_mouseDownPos.y, frameSize);
            }
            else
            {
                CreateTextItem(m_mouseDownPos.x, m_mouseDownPos.y, frameSize);
            }          

            // Placement is one-shot: the tool stops being active after each item, then the press
            // and drag state are cleared for the next use.
            SetActive(false);

            m_mouseDownPos = null;
            m_bDragging = false;
        }

        private void Room_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            float roomX;
            float roomY;
            mParentRoom.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out roomX, out roomY);
            m_mousePos = new point(roomX, roomY);

            if (!m_bDragging && m_mouseDownPos != null)
            {
                // Dragging starts only when the pointer is both right of and below the press
                // point; moving up or left first leaves it a click.
                if (roomX > m_mouseDownPos.x && roomY > m_mouseDownPos.y)
                {
                    m_bDragging = true;
                }
            }

            if (m_bDragging)
            {
                // Sizes are truncated to whole units and clamped to 1. For example, a press at
                // (10.5, 20) with the pointer at (13.2, 20.4) gives 2.7 → 2 and 0.4 → 0 → 1, so
                // the frame is 2 by 1.
                var width = Math.Max((int)(m_mousePos.x - m_mouseDownPos.x), 1);
                var height = Math.Max((int)(m_mousePos.y - m_mouseDownPos.y), 1);

                m_frameSize = new point(width, height);
            }
        }

        public void Render(TimeSpan _delta, rect _contentArea)
        {
            if (m_bDragging && m_frameSize != null)
            {
                const float depth = 1f;
                float canvasOffsetX = -mParentRoom.Layout.ClipOffsetX;
                float canvasOffsetY = -mParentRoom.Layout.ClipOffsetY;
                float scale = mParentRoom.Layout.ClipScale;

                // Maps room space to the canvas by subtracting the clip offset and then scaling.
                // For example, x 100 with ClipOffsetX 40 and ClipScale 2 gives px = (100 - 40) * 2
                // = 120, and a frame width of 30 becomes 60.
                float px = (m_mouseDownPos.x + canvasOffsetX) * scale;
                float py = (m_mouseDownPos.y + canvasOffsetY) * scale;
                float width = m_frameSize.x * scale;
                float height = m_frameSize.y * scale;

                SolbeTec.Graphics.Scene.DrawBox(px, py, width, height, FrameColor, null, depth);
            }
        }

        void CreateUILayerTextItem(float _posX, float _posY, point _frameSize)
        {
            var UIMan = mParentRoom?.OwnerModule?.RoomUIMan;
            // The item goes into the UI container under the mouse; if that node is missing or is
            // not a GMRUIContainer, nothing is created.
            var canvasNode = UIMan?.CanvasMouseOverNode as GMRUIContainer;

            if (canvasNode == null)
            {
                return;
            }

            var fontRes = GetOrCreateFont();
            if (fontRes == null)
            {
                return;
            }

            UIMan.CreateTextItemAt(canvasNode, fontRes, new point(_posX, _posY), _frameSize);

            LastUsedFont = fontRes;
        }

        private GMFont GetOrCreateFont()
        {
            GMFont fontRes = null;

            // Order of preference: the last used font if it is still active, then the project's
            // fonts sorted by name with the first one taken, then a newly created font.
            if (LastUsedFont != null && LastUsedFont.IsActive)
            {
                fontRes = LastUsedFont;
            }
            else
            {
                var availableFonts = ProjectInfo.Current.GetResourcesByType<GMFont>();

                if (availableFonts != null && availableFonts.Any())
                {
                    fontRes = availableFonts.OrderBy(_f => _f.name).First() as GMFont;
                }
            }

            if (fontRes == null)
            {
                // A new font is created in the container that holds the bound room, and its
                // resource node is then selected.
                var parent = mParentRoom?.BoundRoom?.parent as IResourceContainer;

                fontRes = ResourcesHelper.CreateNewResource(typeof(GMFont), null, parent, true) as GMFont;
                if (fontRes != null)
                {
                    Command.execute("select_resource_node", fontRes, false);
                }
            }

            return fontRes;
        }

        void CreateTextItem(float _posX, float _posY, point _frameSize)
        {
            var fontRes = GetOrCreateFont();
            var project = mParentRoom?.BoundRoom?.project;

            // Nothing is created without a font, a project and an asset layer.
            if (fontRes == null || project == null  || mLayer == null)
            {
                return;
            }

            GMRTextItem textItem = null;

            var undoKey = UndoManager.DoUndoableAction("Add room text item", mLayer,
                () =>
                {
                    textItem = new GMRTextItem();

                    // The initial text comes from the room editor preference.
                    string defaultText = PreferencesManager.Get<string>("cloud.Room Editor.textItemDefaultText");
                    textItem.text = defaultText;
                    textItem.name = GMRoomHelper.CreateUniqueAssetName(textItem);
                    textItem.parent = mLayer;

                    // The position is floored to whole units, so 12.7 becomes 12 and -3.2 becomes
                    // -4.
                    textItem.x = (float)Math.Floor(_posX);
                    textItem.y = (float)Math.Floor(_posY);

                    if (_frameSize != null)
                    {
                        textItem.frameW = _frameSize.x;
                        textItem.frameH = _frameSize.y;

                        // A dragged frame also turns on wrapping.
                        textItem.wrap = true;
                    }

                    textItem.fontId = fontRes;

                    textItem.AddToProject(this.mParentRoom.BoundRoom.project);
                    mLayer.assets.Add(textItem);
                    // Assigning the list back to itself runs the assets property setter after the
                    // in-place Add.
                    mLayer.assets = mLayer.assets;
                },
                null);

            // textItem is non-null only if the action delegate ran inside DoUndoableAction.
            if (textItem != null)
            {
                UndoAction action = UndoManager.GetAction(undoKey);

                // Completing an undo deletes the item, and completing a redo restores it.
                action.OnUndoActionComplete.DoEveryTime(() =>
                {
                    textItem.Delete();
                });

                action.OnRedoActionComplete.DoEveryTime(() =>
                {
                    textItem.Restore();
                });

                // The new item becomes the room's selection and an inspector is opened for it.
                mParentRoom.SelectItems(new List<ResourceBase>() { textItem });
                SolbeTec.Inspector.InspectorManager.OpenInspector(textItem, true, "text");
            }

            LastUsedFont = fontRes;
        }
    }
}
