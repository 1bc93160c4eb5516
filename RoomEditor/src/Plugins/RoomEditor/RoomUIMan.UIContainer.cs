using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using Utils = SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.RoomEditor
{

    /// <summary>
    /// This file contains methods & properties dealing with:
    ///     - Hit-testing and area selection of the UI items and nodes.
    ///     - Bounds of the UI items.
    ///     - Effect layers.
    /// </summary>
    internal partial class RoomUIMan
    {
        /// <summary>
        /// Selects items overlapping the rect and, if the preference is set, flex panels inside it.
        /// The tree selection is replaced.
        /// </summary>
        public System.Collections.Generic.List<Resources.ResourceBase> FindItemsInArea(rect _area)
        {
            var res = new List<Resources.ResourceBase>();

            // Clamp to minimum size
            _area.w = System.Math.Max(_area.w, 1);
            _area.h = System.Math.Max(_area.h, 1);
            point[] rect = new point[]
            {
                new SolbeTec.Core.Utils.point(_area.left, _area.top), new SolbeTec.Core.Utils.point(_area.right, _area.top),
                new SolbeTec.Core.Utils.point(_area.right, _area.bottom), new SolbeTec.Core.Utils.point(_area.left, _area.bottom)
            };

            // Select items
            foreach (var info in m_itemInfoMap.Values)
            {
                var itemArea = info.Area;
                if (itemArea == null)
                {
                    continue;
                }

                // Don't select hidden items
                var gadget = info.Gadget;
                if (gadget == null || gadget.RequestDisabled || gadget.parent?.RequestDisabled == true)
                {
                    continue;
                }

                if (info.Controller != null && RoomItemHelper.DoPolysOverlap(itemArea, rect))
                {

                    res.Add(info.Controller);
                }
            }

            // Clear then re-select nodes (do it after items so node selections occupy spots closer to the origin when selecting multiple items)
            // Same with UIContainers, but I will only select ones with flexpanels (probably doens't matter) - also the tree only expands parents of selected nodes, ie the ones that make up the selection, so if we select a uicon child without its parent we end up not seeing the child
            // which is the counter intuitive behaviour this whole bit is supposed to avoid.
            var tree = RoomUIPanel.RoomUITree;
            tree.ClearSelectedNodes();
            bool areaSelectNodes =
                Core.Utils.Preferences.PreferencesManager.Get<bool>(
                    "cloud.Room Editor.UILayers.areaSelectNodes");

            if (areaSelectNodes)
            {
                foreach (var layer in GetVisibleUILayers(false))
                    foreach (var nodeRes in YogaNodeManager.Instance.FindNodesContainedInArea(layer, _area, DesktopId))
                    {
                        if (nodeRes is not Resources.GMRFlexPanel)
                        {
                            continue;
                        }
                        tree.ExpandNodeParents(nodeRes);
                        tree.SelectAndScrollToNode(nodeRes, false);
                    }
            }

            // Select 
            foreach (var item in res)
            {
                tree.ExpandNodeParents(item);
                tree.SelectAndScrollToNode(item, false);
            }
            
            return res;
        }

        // Find the topmost item at the given room pos
        ResourceBase FindItemAtPosition(Resources.GMRUILayer uiLayer, float mx, float my)
        {
            point roomPos = new point(mx, my);

            // find topmost layer gadget with the given res (must be done per layer and gadget since GMRItem is not necessarily a GUIGadget)
            var selGadget = UIContainer.Gadgets.OfType<RoomEditor.RoomEditor_UILayer>()
                .FirstOrDefault((_layerGadget) => _layerGadget.UIContainer == uiLayer);
            if (selGadget != null)
            {
                // return topmost of all the items
                var itemInfos = selGadget.ItemGadgets.Select(_g => _g.ImageInfo);
                // Item gadgets are searched in reverse so the topmost item wins.
                foreach (var imgInfo in itemInfos.Reverse())
                {
                    if (imgInfo != null && RoomItemHelper.IsPointWithinPoly(roomPos, imgInfo.Area))
                    {
                        return imgInfo.Controller;
                    }
                }
            }
            return null;
        }

        List<GMRItem> FindAllItemsAtPosition(Resources.GMRUILayer uiLayer, float mx, float my)
        {
            var output = new List<GMRItem>();
            point roomPos = new point(mx, my);

            // find topmost layer gadget with the given res (must be done per layer and gadget since GMRItem is not necessarily a GUIGadget)
            var selGadget = UIContainer.Gadgets.OfType<RoomEditor.RoomEditor_UILayer>()
                .FirstOrDefault((_layerGadget) => _layerGadget.UIContainer == uiLayer);
            if (selGadget != null)
            {
                // collect all the items, topmost first
                var itemInfos = selGadget.ItemGadgets.Select(_g => _g.ImageInfo);
                foreach (var imgInfo in itemInfos.Reverse())
                {
                    if (imgInfo != null && RoomItemHelper.IsPointWithinPoly(roomPos, imgInfo.Area) &&
                        imgInfo.Controller != null)
                    {
                        output.Add(imgInfo.Controller);
                    }
                }
            }
            return output;
        }
        
        // Get the oriented bounding box for the given item/container node
        point[] GetOBBForItem(Resources.ResourceBase _res, Resources.GMRUILayer _ownerLayer)
        {
            point[] output = null;
            var itemRes = _res as GMRItem;

            if (itemRes != null)
            {
                ImageInfo i = null;
                m_itemInfoMap?.TryGetValue(itemRes, out i);
                if (i != null)
                {
                    output = i.Area;
                }
            }
            else
            {
                var layout = YogaNodeManager.Instance.GetNodeRect(_res, _ownerLayer, DesktopId);
                if (layout != null)
                {
                    output = new SolbeTec.Core.Utils.point[]
                    {
                        new point(layout.left, layout.top), new point(layout.right, layout.top),
                        new point(layout.right, layout.bottom), new point(layout.left, layout.bottom)
                    };
                }
            }

            return output;
        }

        // Bounds used as smart guides: all visible items except the selection, plus the selection's parent container
        public List<rect> GetUISmartGuideBounds(List<Resources.GMRItem> selected)
        {
            var bounds = GetAllVisibleItemAABBBounds(selected);
            var parentCon = selected.FirstOrDefault()?.parent as Resources.GMRUIContainer;
            if (parentCon != null)
            {
                var uiLayer = YogaNodeManager.GetOwnerUILayer(parentCon);
                var parentRect = YogaNodeManager.Instance.GetNodeRect(parentCon, uiLayer, DesktopId);
                if (parentRect != null)
                {
                    bounds.Add(parentRect);
                }
            }
            return bounds;
        }

        // An item gadget is visible if neither it nor any parent up to its layer is disabled
        private bool ItemGadgetVisible(GUIBase _g)
        {
            for (; _g != null; _g = _g.parent)
            {
                if (_g.RequestDisabled)
                {
                    return false;
                }
                if (_g is RoomEditor.RoomEditor_UILayer)
                {
                    break;
                }
            }
            return true;
        }

        private List<rect> GetAllVisibleItemAABBBounds(List<Resources.GMRItem> _exclusions)
        {
            var bounds = new List<rect>();
            if (!RoomUI.visible)
            {
                return bounds;
            }

            foreach (var info in m_itemInfoMap.Values)
            {
                if (_exclusions.Contains(info.Controller))
                {
                    continue;
                }

                var obb = info.Area;
                if (obb == null)
                {
                    continue;
                }

                if (ItemGadgetVisible(info.Gadget))
                {
                    bounds.Add(RoomItemHelper.CalculateAABounds(obb));
                }
            }
            return bounds;
        }

        // The master rect of everything in the ui (items and flexpanels).
        public rect GetUIItemTotalBounds()
        {
            if (RoomUI == null)
            {
                return null;
            }

            // hidden?
            if (!RoomUI.visible)
            {
                return null;
            }
            if (m_roomItemBoundsDirty)
            {
                CalculateUIItemBounds();
            }
            return m_roomItemBounds;
        }

        /// <summary>
        /// bx starts at 0, so the bounds always include the origin.
        /// </summary>
        private void CalculateUIItemBounds()
        {
            m_roomItemBoundsDirty = false;

            float[] bx = new float[4];

            // update room bounds
            foreach (var info in m_itemInfoMap.Values)
            {
                var obb = info.Area;
                if (obb == null)
                {
                    continue;
                }

                // Don't include hidden items
                var gadget = info.Gadget;
                if (!ItemGadgetVisible(gadget))
                {
                    continue;
                }

                for (int i = 0; i < obb.Length; i++)
                {
                    bx[0] = System.Math.Min(bx[0], obb[i].x);
                    bx[1] = System.Math.Min(bx[1], obb[i].y);
                    bx[2] = System.Math.Max(bx[2], obb[i].x);
                    bx[3] = System.Math.Max(bx[3], obb[i].y);
                }
            }
            m_roomItemBounds = new rect(bx[0], bx[1], bx[2], bx[3], false);
        }

        #region EffectLayers

        public void CheckForActiveEffects()
        {
            var rm = ActiveRoomEditor?.RoomEditArea;
            if (rm is not null)
            {
                rm.CheckEffectLayers = true;
            }
        }

        /// <summary>
        /// True when a visible, enabled post-processing effect exists. It is animated if its shader
        /// has gm_pTime.
        /// </summary>
        internal bool HasActiveEffects(out bool _animatedEffects)
        {
            _animatedEffects = false;

            if (RoomUI == null)
            {
                return false;
            }

            // For now, the room itself must be set to visible to allow draw of effects
            if (!RoomUI.visible || ActiveRoom == null)
            {
                return false;
            }
            
            var items = RoomUI.GetAllLayers().OfType<IEffectLayer>();

            bool bHasActiveEffects = false;
            foreach (IEffectLayer effectLayer in items)
            {
                if (effectLayer.effectEnabled && ((effectLayer as IUILayerLockVis)?.IsVisible != false))
                {
                    var def = RoomEffectsManager.GetEffectDef(effectLayer.effectType);
                    if (def != null)
                    {
                        if (def.EffectType == RoomEffectsManager.eEffectType.Filter)
                        {
                            bHasActiveEffects = true;

                            Shader shCheckParams = ShaderManager.Get(effectLayer.effectType);
                            if (shCheckParams != null)
                            {
                                if (shCheckParams.HasParameter("gm_pTime"))
                                {
                                    _animatedEffects = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return bHasActiveEffects;
        }
        #endregion
    }
}
