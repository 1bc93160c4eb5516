/*
 * Lists a path's points as rows of three editable numeric cells, holding x, y and speed. Each row
 * is a PathPointGadget filled by InitItemGadget. Double-clicking a row starts an in-place edit of
 * the cell under the pointer. The parsed value is written to the point as an undoable action on
 * the owner's module, and deletions are handed to the owner.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector.Path
{
    class PointsListBox : DataListBox<PathPoint>
    {
        private Inspector_PathPoints m_owner;

        /// <summary>
        /// Each row has three equal-width columns of centred labels, in the order x, y and speed.
        /// </summary>
        private class PathPointGadget : Grid
        {
            public Label m_editLabel;

            /// <summary>
            /// m_editLabel holds the label that is being edited in place, or null when no edit is
            /// in progress.
            /// </summary>
            public Label[] m_labels = new Label[3];

            /// <summary>
            /// This unscaled row height is used both for the gadget's own height and for RowHeight.
            /// </summary>
            public const float kHeight = 21;

            public PathPointGadget()
            {
                GridColumnLayout = new GridLayout[3] {
                    new GridLayout(1.0f, eGridLayoutMode.RemainderProportion),
                    new GridLayout(1.0f, eGridLayoutMode.RemainderProportion),
                    new GridLayout(1.0f, eGridLayoutMode.RemainderProportion)
                };

                Height = GUIMeasurement.DpiPixels(kHeight);

                for ( int i = 0; i < m_labels.Length; ++i )
                {
                    Label lbl = new Label();
                    lbl.AllowEditInPlace = true;
                    lbl.EnlargeOnEditPixels = (int)( 10 * DPIPixelToScreenConversion );
                    lbl.UseNumericTextBox = true;
                    lbl.EditableInputType = eNumericInputType.Real;
                    lbl.HAlignment = eFontAlign.Centre;
                    AddChildGadget(lbl, 0, i);
                    m_labels[i] = lbl;
                }
            }

            /// <summary>
            /// When this row gadget is set up for a point other than its current Tag while one of
            /// its labels is still being edited, that edit is first committed by firing its
            /// input-complete event with the current text.
            /// </summary>
            public void Setup(PathPoint _item)
            {
	            // if we have someone in edit mode, and that someone isn't the same gadget as "_gadget", we need to cancel edit
	            if ( m_editLabel != null && _item != Tag )
                {
		            // only way to check if we have input focus, is typecast, and check text changed
		            InternalNumericTextBox box = m_editLabel.EditBox as InternalNumericTextBox;
		            if ( box != null )
                    {
			            // just accept
			            box.OnInputComplete.Throw(box.Text);
                    }

		            m_editLabel = null;
	            }

                // The labels always show the point's current values, overwriting any uncommitted
                // edit text.
                m_labels[0].Caption = _item.x.ToString();
                m_labels[1].Caption = _item.y.ToString();
                m_labels[2].Caption = _item.speed.ToString();
            }
        }

        public PointsListBox(Inspector_PathPoints _owner) : base(false)
        {
            m_owner = _owner;
            OnItemDoubleClicked += PathItemDoubleClicked;
        }

        /// <summary>
        /// Picks the column by scanning cells from right to left and taking the first one whose
        /// left edge is at or before the click's x. A click inside the first column falls through
        /// to index 0, which is x.
        /// </summary>
        void PathItemDoubleClicked(PathPoint _item, GUIBase _g, point _pos)
        {
            PathPointGadget pg = _g as PathPointGadget;
            int index = 0;
            for ( int i = pg.GridCells.Count - 1; i >= 1; --i )
            {
                GUIBase gad = pg.RetrieveGridCell(0, i);
                if ( _pos.x >= gad.RelativeContentRect.x )
                {
                    index = i;
                    break;
                }
            }

            Label l = pg.m_labels[index];
            l.EditLabelInPlace(true);
            // The row's edit marker is cleared when the edit completes. Text that does not parse
            // as a float changes nothing.
            l.OnEditComplete.DoOnce((string _newCaption, string _oldCaption) =>
            {
                pg.m_editLabel = null;

                float newVal;
                if ( float.TryParse(_newCaption, out newVal) )
                {
                    UndoManager.DoUndoableAction("Inspector:Edit Path point", _item, () =>
                    {
                        // Index 0 sets x and index 1 sets y. The default branch, reached only with
                        // index 2, sets speed.
                        switch ( index )
                        {
                            case 0:
                                {
                                    _item.x = newVal;
                                    break;
                                }

                            case 1:
                                {
                                    _item.y = newVal;
                                    break;
                                }

                            default:
                                {
                                    _item.speed = newVal;
                                    break;
                                }
                        }
                    }, m_owner.OwnerModule);
                }
            });

            pg.m_editLabel = l;
        }

        protected override int RowHeight()
        {
            // Rounds up the scaled height. For example, 21 at a conversion of 1.5 is 31.5, which
            // becomes 32.
            return (int)Math.Ceiling(PathPointGadget.kHeight * DPIPixelToScreenConversion);
        }

        protected override GUIBase CreateItemGadget()
        {
            return new PathPointGadget();
        }

        /// <summary>
        /// Even-indexed rows use the owner's stripe colour, and odd rows, or any row without an
        /// owner, use black.
        /// </summary>
        protected override Colour RowBGColour(int _index)
        {
            if ( ( _index & 1 ) == 0 && m_owner != null )
            {
                return m_owner.StripeColour;
            }
            else
            {
                return Colour.NOALPHA_Black;
            }
        }

        protected override void InitItemGadget(GUIBase _gadget, PathPoint _item, bool _itemNewThisTime)
        {
            PathPointGadget g = _gadget as PathPointGadget;

            if (g == null || _item == null)
            {
                return;
            }

            g.Setup(_item);
        }

        /// <summary>
        /// Returns false without an owner, and the points are not deleted. Otherwise the owner
        /// deletes them and the method returns true.
        /// </summary>
        protected override bool OnDelete(IList<PathPoint> _deleteList)
        {
            if (m_owner == null)
            {
                return false;
            }

            m_owner.DeletePathPoints(_deleteList);

            return true;
        }
    }
}
