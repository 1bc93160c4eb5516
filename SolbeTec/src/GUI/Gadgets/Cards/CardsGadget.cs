using System;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Cards
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// Lays out cards of one size in rows across its width, as many to a row as fit, and grows
    /// to the height of its rows. The cards are made by its GadgetCreator.
    /// </summary>
    public class CardsGadget : GUIBase
    //---------------------------------------------------------------------------
    {
        private IDynamicGadgetCreator<GUIBase> m_gadgetCreator;
        private float m_cardWidth = 100.0f;
        private float m_cardHeight = 100.0f;
        private float m_cardSpacing;
        private int m_columns = 1;

        //---------------------------------------------------------------------------
        public CardsGadget()
            : base("cards_gadget")
        {
            OnLayoutUpdate.DoEveryTime(CardsLayoutUpdate);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Makes the cards; setting it makes them anew.
        /// </summary>
        public IDynamicGadgetCreator<GUIBase> GadgetCreator
        {
            get { return m_gadgetCreator; }
            set
            {
                m_gadgetCreator = value;
                foreach (GUIBase card in ChildGadgets.ToList())
                {
                    RemoveGadget(card);
                    card.Destroy();
                }
                AsyncUpdateContent();
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Makes the cards the creator now wants that are not made yet, and lays them out again.
        /// </summary>
        public void AsyncUpdateContent()
        {
            int count = m_gadgetCreator?.GetCount() ?? 0;
            for (int i = ChildGadgets.Count; i < count; i++)
                AddChildGadget(m_gadgetCreator.Create(i));
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        public void SetCardDimensions(float _widthPx, float _heightPx, float _spacingPx)
        {
            m_cardWidth = Math.Max(1.0f, _widthPx);
            m_cardHeight = Math.Max(1.0f, _heightPx);
            m_cardSpacing = Math.Max(0.0f, _spacingPx);
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The index of the card at _x,_y (relative to this gadget's content), or -1 between cards
        /// and past the last one.
        /// </summary>
        public int FindIntersectedCardIndex(float _x, float _y)
        {
            float stepX = m_cardWidth + m_cardSpacing;
            float stepY = m_cardHeight + m_cardSpacing;
            if (_x < 0 || _y < 0)
                return -1;
            int column = (int)(_x / stepX);
            int row = (int)(_y / stepY);
            if (column >= m_columns || _x - column * stepX > m_cardWidth || _y - row * stepY > m_cardHeight)
                return -1;
            int index = row * m_columns + column;
            return index < ChildGadgets.Count ? index : -1;
        }

        //---------------------------------------------------------------------------
        private void CardsLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            float stepX = m_cardWidth + m_cardSpacing;
            float stepY = m_cardHeight + m_cardSpacing;
            m_columns = Math.Max(1, (int)((_contentArea.w + m_cardSpacing) / stepX));
            for (int i = 0; i < ChildGadgets.Count; i++)
            {
                GUIBase card = ChildGadgets[i];
                card.Left = GUIMeasurement.NativePixels((i % m_columns) * stepX);
                card.Top = GUIMeasurement.NativePixels((i / m_columns) * stepY);
                card.Width = GUIMeasurement.NativePixels(m_cardWidth);
                card.Height = GUIMeasurement.NativePixels(m_cardHeight);
            }
            int rows = (ChildGadgets.Count + m_columns - 1) / m_columns;
            var height = GUIMeasurement.NativePixels(Math.Max(0.0f, rows * stepY - m_cardSpacing));
            if (Height != height)
                Height = height;
        }
    }
}
