/*
 * Shows a resource as a clickable breadcrumb strip. A CanvasItemStack holds one CanvasItemEntry
 * for the current resource, stacked right to left, and a left click on that entry expands the
 * stack with entries for the resource's ancestors. Setting Resource creates the first entry only
 * once; after that it just relabels the entry and collapses any expansion. Clicking an added
 * ancestor entry raises OnEntrySelected with that ancestor, while clicking the first entry only
 * toggles expansion. Each CanvasItemEntry draws an icon and a caption looked up from its
 * resource's type, and swaps its inner grid style on mouse enter and leave.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using System.Linq;
using GUI = SolbeTec.GUI;
using Gadgets = SolbeTec.GUI.Gadgets;

namespace RoomEditor.SnapPanel
{
    class CanvasItemStack : StackPanel
    {
        /// <summary>
        /// Upper limit on entries while expanded, counting the first entry; with the default 3 the
        /// stack shows the resource plus at most two ancestors.
        /// </summary>
        public int MaxEntryCount { get; set; } = 3;
        public ResourceBase Resource
        {
            get
            {
                return mResource;
            }
            set
            {
                SetResource(value);
            }
        }
        private ResourceBase mResource;
        /// <summary>
        /// True while ancestor entries are present; SetResource collapses before relabelling, so
        /// ancestors of an old resource do not stay on screen.
        /// </summary>
        private bool mExpanded = false;

        // When an entry Grid is clicked
        public delegate void EntrySelectCallback(ResourceBase _selected);
        /// <summary>
        /// Raised only from ancestor entries added by ToggleExpand, carrying that entry's resource.
        /// </summary>
        public SolbeTec.Core.Utils.WeakEventStruct<EntrySelectCallback> OnEntrySelected = new SolbeTec.Core.Utils.WeakEventStruct<EntrySelectCallback>();

        public CanvasItemStack()
        {
            ResizeMode = eStackPanelResizeMode.ResizeAll;
            StackOrder = eStackOrder.RightToLeft;            
        }

        void SetResource(ResourceBase _res)
        {
            // Null and repeat assignments are ignored, so Resource cannot be cleared back to null
            // once it has been set.
            if (_res == mResource || _res == null)
            {
                return;
            }

            // The first entry is built only on the first non-null resource; later calls reuse it
            // and just change its Resource further down.
            if (mResource == null)
            {
                CanvasItemEntry entry = new CanvasItemEntry(_res);
                AddChildGadget(entry);
                entry.LayoutID = new GUI.Layout.LayoutID("firstEntry");

                entry.mInnerGrid.OnMouseDown.DoEveryTime((float _x, float _y, SolbeTec.Core.Utils.eMouseButtons _buttons) => {
                    if ((_buttons & SolbeTec.Core.Utils.eMouseButtons.Left) != 0)
                    {
                        ToggleExpand();
                    }
                });
            }

            mResource = _res;
            if (mExpanded)
            {
                ToggleExpand();
            }

            // The first stacked gadget is the entry created above, because it is added before any
            // ancestor entries and collapse never destroys index 0.
            var firstEntry = StackedGadgets.FirstOrDefault() as CanvasItemEntry;
            if (firstEntry != null)
            {
                firstEntry.Resource = _res;
            }
        }

        void ToggleExpand()
        {
            if (mResource == null)
            {
                return;
            }

            if (!mExpanded)
            {
                mExpanded = true;

                // Grab layouts, and expand
                ResourceBase resourceToAdd = mResource.parent;
                // entryCount starts at 1 because the first entry already exists. For example, with
                // MaxEntryCount 3 the parent and grandparent are added, then entryCount reaches 3
                // and the loop stops; a walk that reaches a null parent or a GMRoomUI stops
                // earlier.
                int entryCount = 1;

                while (resourceToAdd != null
                    && resourceToAdd.GetType() != typeof(GMRoomUI)
                    && entryCount < MaxEntryCount)
                {
                    CanvasItemEntry entry = new CanvasItemEntry(resourceToAdd);
                    AddChildGadget(entry);

                    // Each lambda captures its own entry, so a click reports the ancestor that
                    // this entry shows.
                    entry.mInnerGrid.OnMouseDown.DoEveryTime((float _x, float _y, SolbeTec.Core.Utils.eMouseButtons _buttons) => {
                        if ((_buttons & SolbeTec.Core.Utils.eMouseButtons.Left) != 0)
                        {
                            OnEntrySelected.Throw(entry.Resource);
                        }
                    });

                    resourceToAdd = resourceToAdd.parent;
                    entryCount++;
                }
            }
            else
            {
                mExpanded = false;

                var children = StackedGadgets;
                // We're not allowed to change a collection when enumerating it, so do this
                for (int i = 1; i < children.Count; i++)
                {
                    children[i].Destroy();
                }
            }

            // Notifies the parent, if there is one, after the set of stacked entries has changed.
            parent?.EarlyUpdateChildGadget(this);
        }
    }

    /// <summary>
    /// One row: an outer grid whose single column fills the remaining width and holds an inner
    /// grid, with the icon in column 0 and the label in column 1.
    /// </summary>
    class CanvasItemEntry : Grid
    {
        Image mIcon;
        Label mLabel;
        internal Grid mInnerGrid;

        public ResourceBase Resource
        {
            get
            {
                return mResource;
            }
            set
            {
                if (value != mResource)
                {
                    mResource = value;

                    mLabel.Caption = mResource?.name;

                    string fontIcon = null;
                    if (mResource != null)
                    {
                        // The icon comes from asset data keyed by the resource's runtime type
                        // name, preferring fontIcon and falling back to iconPath. A null resource,
                        // or a type with no data, clears the icon.
                        var assetData = IDEAssetData.GetData(mResource.GetType().Name);
                        fontIcon = assetData?.fontIcon ?? assetData?.iconPath;
                    }
                    mIcon.FontImagePath = fontIcon;
                }
            }
        }

        private ResourceBase mResource;

        private bool IsMouseOver
        {
            get
            {
                return mMouseOver;
            }
            set
            {
                if(value != mMouseOver)
                {
                    mMouseOver = value;
                    // The first enter or leave replaces the inner grid's initial box style with
                    // one of these two colour styles.
                    mInnerGrid.StyleName = mMouseOver ? "ui_itembox_over_colour" : "ui_itembox_default_colour";
                }
            }
        }
        private bool mMouseOver;

        bool mbHoverStyle;

        public CanvasItemEntry(ResourceBase _res = null, bool _bHoverStyle = false)
        {
            Height = GUI.GUIMeasurement.DpiPixels(26);

            GridColumnLayout = new GridLayout[]
            {
                new GridLayout(1.0f, SolbeTec.GUI.Gadgets.eGridLayoutMode.RemainderProportion),
            };
            GridResizeMode = SolbeTec.GUI.Gadgets.eGridResizeMode.ResizeLast;

            HandleMouseEvents = true;

            mInnerGrid = new Grid();
            mInnerGrid.StyleName = "room_ui_canvas_item_box";
            mInnerGrid.Bottom = GUI.GUIMeasurement.ZeroNativePixels;
            mbHoverStyle = _bHoverStyle;

            mIcon = new Image()
            {
                StyleName = "room_uilayer_icon",
            };
            Left = GUI.GUIMeasurement.ZeroDpiPixels;
            mInnerGrid.AddChildGadget(mIcon, 0, 0);

            mLabel = new Gadgets.Label()
            {
                Left = GUI.GUIMeasurement.ZeroNativePixels,
                MarginRight = GUI.GUIMeasurement.DpiPixels(8),
                HandleMouseEvents = false
            };
            mInnerGrid.AddChildGadget(mLabel, 0, 1);

            HandleMouseEvents = true;

            mInnerGrid.OnEnter.DoEveryTime((float _x, float _y, SolbeTec.Core.Utils.eMouseButtons _buttons) => {
                IsMouseOver = true;
            });

            mInnerGrid.OnLeave.DoEveryTime((float _x, float _y, SolbeTec.Core.Utils.eMouseButtons _buttons) => {
                IsMouseOver = false;
            });
            // Passing null here changes nothing, because mResource already starts null, so the
            // caption and icon stay unset.
            Resource = _res;

            // Hover-style entries switch mouse handling off on both grids and give the label and
            // icon the default colour style.
            if (mbHoverStyle)
            {
                mLabel.StyleName = "ui_itembox_default_colour";
                mIcon.StyleName = "ui_itembox_default_colour";
                mInnerGrid.ContentColour = SolbeTec.Core.Utils.Colour.NOALPHA_Black;
                HandleMouseEvents = false;
                mInnerGrid.HandleMouseEvents = false;
            }

            AddChildGadget(mInnerGrid, 0, 0);
        }
    }
}
