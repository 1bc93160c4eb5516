/*
 * Hands out gadgets built from one layout and reuses them across refreshes. Index marks the next
 * gadget to hand out, Poll returns it, Add appends a newly built gadget as already in use, and
 * Reuse clears item delegates and rewinds. Also defines a combo box that reports expand and
 * collapse requests through a callback instead of opening its list.
 */
using System.Collections.Generic;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class GadgetPool
    {
        internal readonly string LayoutName;
        private readonly IList<GUIBase> List;
        public int Index;

        public int Size => List.Count;
        public GUIBase Poll() => List[Index++];

        public GadgetPool(string _layout, int capacity)
        {
            LayoutName = _layout;
            List = new List<GUIBase>(capacity);
            Index = 0;
        }

        public void Add(GUIBase g)
        {
            List.Add(g);
            Index++;
        }

        public void Reuse()
        {
            foreach (GUIBase g in List)
            {
                ListBox.ClearItemDelegates(g);
            }

            Index = 0;
        }

        public void Free()
        {
            foreach (GUIBase g in List)
            {
                g.Destroy();
            }
        }
    }
    
    public class RedirectedComboBox : ComboBox
    {
        public System.Action<bool> ToggleExpanded;

        public bool Active { get; set; }
        
        /// <summary>
        /// When already active or deactivated, toggling reports a collapse.
        /// </summary>
        protected override void ToggleListBoxVisibility()
        {
            if (!Active && !Deactivated)
            {
                ToggleExpanded?.Invoke(true);
                Active = true;
            }
            else
            {
                ToggleExpanded?.Invoke(false);
                Active = false;
            }

            DirtyLayout();
        }
    }
}
