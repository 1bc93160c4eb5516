/*
 * Visits a GUIBase and all its descendants depth-first, running the action on each node castable
 * to TInterface before descending into its children.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.GUI;

// These are utilities to make recursive craziness explicit vs careless. Is 'broadcast' a word? :)

public static class GUIBaseExtensions {
    public static void ForEachGadgetInTree<TInterface>(this GUIBase gadget, Action<TInterface> action)
        where TInterface : class {
        void broadcastToAllInList(List<GUIBase> list, Action<TInterface> c) {
            int count = list.Count;
            for (int i = 0; i < count; i++) {
                list[i].ForEachGadgetInTree(c);
            }
        }

        if (gadget is TInterface castGadget) {
            action(castGadget);
        }

        // Order is Gadgets, then ChildWindows, then ChildGadgets; each list's count is read once,
        // so items appended during the walk are not visited.
        broadcastToAllInList(gadget.Gadgets, action);
        broadcastToAllInList(gadget.ChildWindows, action);
        broadcastToAllInList(gadget.ChildGadgets, action);
    }
}
