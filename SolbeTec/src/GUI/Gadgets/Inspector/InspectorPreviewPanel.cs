/*
 * Shows a collapsible preview of the inspected object inside the inspector. SetTarget and the two
 * InspectorManager events all lead to SetPreviewTarget. That method stores the target and works
 * out whether it is read-only. While the panel is expanded, it also pushes both onto the preview
 * gadget. CreatePreviewGadget builds that gadget from the asset extension for the target's runtime
 * type, and it is rebuilt only when that type changes or an update is forced. ToggleExpandCollapse
 * switches the grid between an auto-height layout that holds the gadget and a fixed-height header
 * layout, moving the expand icon between the two.
 */
using System;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    /// <summary>
    /// Inspector panel to show the preview for a selected resource.
    /// 
    /// The panel can be collapsed to a header and expanded again; when expanded it resizes its height to fit the preview gadget.
    /// 
    /// Preview gadgets are obtained from the asset extension registered for the target's type. Only gadgets deriving from GUIBase are added to this panel.
    /// </summary>
    public class InspectorPreviewPanel : Grid
    {
        /// <summary>
        /// Current preview gadget. While collapsed it stays alive and is only detached from the
        /// grid; it is destroyed when the target type changes or the panel is destroyed.
        /// </summary>
        private GUIBase m_previewGadget = null;
        /// <summary>
        /// Last target given to SetPreviewTarget, kept while collapsed so that expanding can
        /// rebuild or refresh the preview for it.
        /// </summary>
        private object m_previewTarget = null;
        private bool m_previewReadOnly = false;
        /// <summary>
        /// Runtime type of the last SetTarget target, or null for a null target; a change here is
        /// what triggers a new preview gadget.
        /// </summary>
        private Type m_targetType = null;
        private IInspectorModule m_module = null;
        private Image m_expandIcon = null;
        private Label m_resourceLabel = null;
        private Grid m_headerPanel = null;
        private const int kHeaderPanelHeight = 24;

        /// <summary>
        /// Starts true so that the constructor's single toggle, made when the preference is off,
        /// collapses the panel into its header layout.
        /// </summary>
        private bool m_bExpanded = true;

        public InspectorPreviewPanel(IInspectorModule _module)
        {
            m_module = _module;

            StyleName = "inspector_preview_panel";

            // Both subscriptions are removed again in Destroy.
            InspectorManager.OnInspectorUpdate.DoEveryTime(InspectorUpdateEvent);
            InspectorManager.OnInspectorPreviewRefresh.DoEveryTime(InspectorPreviewRefreshEvent);
            // Defaults to collapsed when the preference has never been stored.
            bool expandPref = PreferencesManager.Get("cloud.Inspector.PreviewExpand", false);

            //gadgets
            m_expandIcon = new Image();
            m_expandIcon.StyleName = "ins_expanded_icon";
            m_expandIcon.Top = GUIMeasurement.DpiPixels(2);
            m_expandIcon.Left = GUIMeasurement.NativePixels(00);
            m_expandIcon.HandleMouseEvents = true;

            m_resourceLabel = new Label();
            m_resourceLabel.StyleName = "resource_label";
            m_resourceLabel.Left = GUIMeasurement.NativePixels(00);
            m_resourceLabel.LocalisationCaption = "Button_Preview";

            m_headerPanel = new Grid();
            m_headerPanel.StyleName = "ins_collapsible_header_grid";
            // the expand icon's column and the label's (a style gives a grid no columns)
            m_headerPanel.GridColumnLayout = new[] { new GridLayout(16, eGridLayoutMode.DpiPixel), new GridLayout(1, eGridLayoutMode.RemainderProportion) };
            m_headerPanel.HandleMouseEvents = true;
            m_headerPanel.Top = GUIMeasurement.NativePixels(0);
            m_headerPanel.Height = GUIMeasurement.DpiPixels(kHeaderPanelHeight);

            m_headerPanel.AddChildGadget(m_resourceLabel, 0, 1, 1, 1);
            // Mouse handling is switched off on grid cell 1, the cell the label was added to.
            m_headerPanel.GridCells[1].HandleMouseEvents = false;

            AddGadget(m_expandIcon);

            if (!expandPref)
            {
                ToggleExpandCollapse();
            }

            // The icon toggles both ways, while a press on the header only expands.
            m_expandIcon.OnMouseDown.DoEveryTime((float _mousex, float _mousey, eMouseButtons _buttons) =>
            {
                if (_buttons.HasFlag(eMouseButtons.Left))
                {
                    ToggleExpandCollapse();
                }
            });

            m_headerPanel.OnMouseDown.DoEveryTime(HeaderPanelMouseDown);
        }

        public override void Destroy()
        {
            // Unsubscribing stops the static manager events from calling back into a destroyed
            // panel.
            InspectorManager.OnInspectorUpdate.Remove(InspectorUpdateEvent);
            InspectorManager.OnInspectorPreviewRefresh.Remove(InspectorPreviewRefreshEvent);
            // Both are destroyed here because either may be detached at this point: the preview
            // while collapsed, the header while expanded.
            m_previewGadget?.Destroy();
            m_headerPanel?.Destroy();
            base.Destroy();
        }

        private void HeaderPanelMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Left) && !m_bExpanded)
            {
                ToggleExpandCollapse();
            }
        }

        private void ToggleExpandCollapse()
        {
            // True when the panel is currently collapsed, so this call expands it.
            bool isHeader = !m_bExpanded;
            m_bExpanded = !m_bExpanded;

            if (isHeader)
            {
                m_headerPanel.RemoveFromParent();
                m_expandIcon.Top = GUIMeasurement.DpiPixels(2);
                AddGadget(m_expandIcon);

                // Clearing the fixed header height and using an auto row with ResizeGridHeight
                // lets the grid grow to the preview gadget's height.
                Height = null;
                GridRowLayout = new[] { new GridLayout(1, eGridLayoutMode.Auto) };
                GridResizeMode = eGridResizeMode.ResizeGridHeight;

                // A gadget kept from before collapsing is reattached. Otherwise one is built for
                // the stored target, for example after SetTarget changed the type while collapsed
                // and destroyed the old gadget.
                if (m_previewGadget != null)
                {
                    AddChildGadget(m_previewGadget, 0, 0, 1, 1);
                }
                else
                {
                    CreatePreviewGadget(m_previewTarget);
                }

                // Pushes the source and read-only flag, which were not passed to the gadget while
                // collapsed.
                SetPreviewTarget(m_previewTarget);
            }
            else
            {
                // Inside the header the icon is placed by its grid cell, so its offset is cleared;
                // expanding sets it back to 2 DPI pixels.
                m_expandIcon.Top = null;
                m_headerPanel.AddChildGadget(m_expandIcon, 0, 0, 1, 1);
                AddGadget(m_headerPanel);

                // A fixed header height with no grid resizing keeps the collapsed panel exactly
                // one header tall.
                Height = GUIMeasurement.DpiPixels(kHeaderPanelHeight);
                GridRowLayout = new [] { new GridLayout(1f, eGridLayoutMode.RemainderProportion) };
                GridResizeMode = eGridResizeMode.None;
                // Only detached, not destroyed, so expanding can reuse it.
                m_previewGadget?.RemoveFromParent();
            }

            m_expandIcon.StyleName = !m_bExpanded ? "ins_collapsed_icon" : "ins_expanded_icon";
            m_expandIcon.HandleMouseEvents = true;
        }

        public void SetTarget(object _target, bool _forceUpdate = false)
        {
            //need to refresh the view gadget?
            Type targetType = _target?.GetType();
            // Moving between two objects of the same type keeps the gadget and only changes its
            // source. Moving to another type, or to null, destroys the gadget, and a new one is
            // built only while expanded.
            if (targetType != m_targetType || _forceUpdate)
            {
                m_targetType = targetType;
                m_previewGadget?.Destroy();
                m_previewGadget = null;

                if (m_bExpanded)
                {
                    CreatePreviewGadget(_target);
                }
            }

            SetPreviewTarget(_target);
        }

        private void CreatePreviewGadget(object _target)
        {
            // A null target, a type with no extension, or a gadget that is not a GUIBase all leave
            // m_previewGadget null.
            Type targetType = _target?.GetType();
            if (targetType != null)
            {
                IInspectorPreviewGadget previewGadget = InspectorAssetExtManager.GetExtension(targetType)?.GetPreviewGadget(_target, m_module);

                if (previewGadget is GUIBase guiBase)
                {
                    m_previewGadget = guiBase;
                    AddChildGadget(guiBase, 0, 0, 1, 1);
                }
            }
        }

        private void InspectorUpdateEvent(bool _force)
        {
            // Passing the stored target again skips the target-change branch, so only the gadget's
            // source and read-only flag are refreshed.
            SetPreviewTarget(m_previewTarget);
        }

        private void InspectorPreviewRefreshEvent()
        {
            SetPreviewTarget(m_previewTarget);
        }

        private void SetPreviewTarget(object _target)
        {
            // The read-only flag is recomputed only when the target reference changes; later calls
            // with the same object reuse it. Null and anything that is not a FullEdit ResourceBase
            // come out read-only.
            if (_target != m_previewTarget)
            {
                m_previewTarget = _target;
                var project = (_target as ResourceBase)?.project;

                //if the target doesn't implement write, then it's definitely read only
                bool bWritable = _target is ResourceBase res && res.GetInspectableEditKind() == InspectableEditKind.FullEdit;
                m_previewReadOnly = !bWritable;
            }

            // While collapsed the gadget is detached, so nothing is pushed; expanding calls this
            // again.
            if (m_bExpanded)
            {
                if (m_previewGadget is IInspectorPreviewGadget previewGadget)
                {
                    previewGadget.SetSource(_target);
                    previewGadget.ReadOnly = m_previewReadOnly;
                }
            }
        }
    }
}
