/*
 * Runs one action on the gadgets of every window on a desktop, walking the normal window list
 * first and then the on-top list.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;



namespace SolbeTec.GUI
{
    public static class DesktopDetailsExtensions
    {
        public static void ForEachGadgetOnDesktop<TInterface>(this DesktopDetails desktopDetails, Action<TInterface> action) where TInterface : class
        {
            void broadcastToAllInList(IReadOnlyList<GUIBase> list, Action<TInterface> c)
            {
                // The count is read once, so windows appended to the list during the walk are not
                // visited.
                var cnt = list.Count;
                for (var i = 0; i < cnt; i++)
                    list[i].ForEachGadgetInTree(c);
            }

            broadcastToAllInList(desktopDetails.WindowList, action);
            broadcastToAllInList(desktopDetails.OnTopWindowList, action);
        }
    }
}
