/*
 * Builds an inspector panel for editing margins and padding: a row of toggle buttons at the top, a
 * PaddingGadget in the middle, and a guide-preview checkbox at the bottom. Binding or retargeting
 * stores the edited resources in a static set and recomputes a static bitmask of edges whose
 * guides should be drawn, then raises a static event so listeners can redraw. Buttons are created
 * on the first bind, after the gadget is bound, because they read its padding-only and expanded
 * state. Destroy unregisters the cancel shortcut and clears the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    public class InspectorUIMarginPadding : Grid, IInspectorRootGadget, IInspectorFocusable
    {
        public bool IsExpanded { get; set; } = true;

        StackPanel mButtonStack;
        internal ToggleButton mPaddingBtn;
        internal ToggleButton mMarginBtn;
        CheckBox mDisplayGuidesCheck;
        PaddingGadget mPaddingGadget;
        Shortcut mCancelShortcut;

        /// <summary>
        /// 15 sets bits 0 to 3 and 240 sets bits 4 to 7, so together they cover the same eight bits
        /// as 0xFF.
        /// </summary>
        internal const int kAllMargin = 15;
        internal const int kAllPadding = 240;

        /// <summary>
        /// Static, so every instance shares it; the constructor seeds the checkbox from it.
        /// </summary>
        static bool ShowAllGuides { get; set; } = true;


        /// <summary>
        /// Bit n set means DisplayGuideForEdge returns true for the edge whose enum value is n; 0
        /// shows no guides.
        /// </summary>
        static int EdgeDisplayFlags = 0;
        static HashSet<ResourceBase> EditingTargets = null; //res changing editor determines display
        public static WeakEventStruct<Action> OnGuideDisplayFlagsUpdated = new();

        public InspectorUIMarginPadding()
        {
            // Three rows: 32 px for the buttons, the remainder for the padding gadget, and 28 px
            // for the checkbox.
            GridRowLayout = new[] {GridLayout.DpiPixels(32), GridLayout.RemainderProportion(1), GridLayout.DpiPixels(28)};
            Height = GUIMeasurement.DpiPixels(190);

            //btns at top
            mButtonStack = new StackPanel
            {
                ResizeMode = eStackPanelResizeMode.ResizeHeight,
                Top = GUIMeasurement.ZeroDpiPixels
            };
            AddChildGadget(mButtonStack);

            //padding area
            mPaddingGadget = new PaddingGadget(this);
            AddGadget(mPaddingGadget, 1, 0, 1, 1);

            //guide option toggle
            mDisplayGuidesCheck = new CheckBox
            {
                LocalisedLabel = "Inspector_PaddingShowPreview",
                StackOrder = eStackOrder.LeftToRight
            };
            AddGadget(mDisplayGuidesCheck, 2, 0, 1, 1);

            mDisplayGuidesCheck.SetChecked(ShowAllGuides);
            // The handler ignores the string value and reads Checked directly before recomputing
            // the mask.
            mDisplayGuidesCheck.OnValueChanged.DoEveryTime(
                (_strval) =>
                {
                    ShowAllGuides = mDisplayGuidesCheck.Checked;
                    UpdateEdgeDisplayFlags();
                }
            );

            //close editors when I'm clicked
            HandleMouseEvents = true;
            OnMouseDown.DoEveryTime(
                (x, y, _buttons) => { mPaddingGadget.CloseValueEditor(); }
            );

            // Registered globally here, so Destroy must unregister it.
            mCancelShortcut = new GadgetShortcut("Cancel", () => mPaddingGadget.CloseValueEditor(), this);
            KeyboardShortcutManager.RegisterShortcut(mCancelShortcut);
        }

        public override void Destroy()
        {
            KeyboardShortcutManager.UnregisterShortcut(mCancelShortcut);

            // Because these are static, clearing them makes DisplayGuideForEdge and
            // IsEditingTarget return false for every caller until another bind.
            EdgeDisplayFlags = 0;
            EditingTargets = null;
            base.Destroy();
        }


        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // The gadget is bound before CreateButtons, which reads its mPaddingOnly and
            // mMarginsExpanded.
            mPaddingGadget.BindInspectable(_inspectable, _recurse);

            CreateButtons();

            // Replaces any previous set; if the target is not a ResourceBase, the `as` cast adds
            // null.
            EditingTargets = new()
            {
                _inspectable.InvocationTarget as ResourceBase
            };
            UpdateEdgeDisplayFlags();
        }

        public override void SetInspectableTargets(IEnumerable<object> _objects, bool _recurse = true)
        {
            // Objects that are not ResourceBase are dropped.
            EditingTargets = new(_objects.OfType<ResourceBase>());

            mPaddingGadget.SetInspectableTargets(_objects, _recurse);

            UpdateEdgeDisplayFlags();
        }

        void CreateButtons()
        {
            // The null check builds the buttons only once, so later rebinds keep the first layout.
            if (mPaddingBtn == null)
            {
                mPaddingBtn = new ToggleButton
                {
                    StyleName = "rounded_button_up", Width = GUIMeasurement.DpiPixels(100), LocalisedLabel = "Flex_Padding"
                };

                mButtonStack.AddChildGadget(mPaddingBtn);

                mPaddingBtn.OnButtonClick.DoEveryTime(
                    () =>
                    {
                        mPaddingGadget.ExpandRegion(false);
                        mPaddingBtn.Pressed = true;
                    }
                );

                if (!mPaddingGadget.mPaddingOnly)
                {
                    mMarginBtn = new ToggleButton
                    {
                        StyleName = "rounded_button_up",
                        Width = GUIMeasurement.DpiPixels(100),
                        MarginRight = GUIMeasurement.DpiPixels(12),
                        LocalisedLabel = "Flex_Margin"
                    };

                    // Index 0 places the margin button before the padding button.
                    mButtonStack.AddChildGadget(mMarginBtn, 0);

                    mMarginBtn.OnButtonClick.DoEveryTime(
                        () =>
                        {
                            mPaddingGadget.ExpandRegion(true);
                            mMarginBtn.Pressed = true;
                        }
                    );
                }
                else
                {
                    // With no margin button, padding is the only region, so its button stays
                    // pressed and ignores clicks.
                    mPaddingBtn.HandleMouseEvents = false;
                }

                //initial toggle states
                mPaddingBtn.Pressed = ((mPaddingGadget.mPaddingOnly) || (!mPaddingGadget.mMarginsExpanded));

                // careful! mMarginBtn is null for padding-only gadgets
                if (mMarginBtn != null)
                    mMarginBtn.Pressed = mPaddingGadget.mMarginsExpanded;
            }
        }

        public void FocusProperty(string _propName, string _args)
        {
            if (_args != null)
            {
                // For example "Margin" or "marginTop" opens the margin region, any other non-null
                // string opens padding, and null leaves the region unchanged.
                bool bwasMargin = _args.Contains("margin", StringComparison.OrdinalIgnoreCase);
                mPaddingGadget.ExpandRegion(bwasMargin);
            }
        }

        #region Guides

        public static bool DisplayGuideForEdge(eMarginPadding _edge)
        {
            // For example, edge value 3 tests mask 1 << 3 = 8; with 0xFF every edge value from 0
            // to 7 returns true.
            return ((EdgeDisplayFlags & (1 << (int)_edge)) != 0);
        }

        /// <summary>
        /// Returns false while no set exists, such as before any bind or after Destroy.
        /// </summary>
        public static bool IsEditingTarget(ResourceBase res) => EditingTargets?.Contains(res) ?? false;
        internal void UpdateEdgeDisplayFlags()
        {
            if (ShowAllGuides)
            {
                EdgeDisplayFlags = 0xFF; //0b11111111
            }
            else
            {
                // With the preview off, only the edges the gadget is currently editing are shown.
                EdgeDisplayFlags = mPaddingGadget.EditingEdges;
            }

            // Listeners are notified on every recompute, even when the mask did not change.
            OnGuideDisplayFlagsUpdated.Throw();
        }

        #endregion

        #region IInspectorRootGadget interface

        /// <summary>
        /// The panel has no separate name gadget, and the name and tooltip setters below ignore
        /// their input.
        /// </summary>
        public bool IsNameGadget(GUIBase _gadget)
        {
            return false;
        }

        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
        {
        }

        public void SetNameAndTooltip(string _name, string _tooltip)
        {
        }

        #endregion
    }
}
