/*
 * Checks a group id against the groups fetched from a server and returns whether it is usable,
 * together with the id to use.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Plugins.CorePlugins.Build;

public sealed class GroupIdUpdater
{
    private readonly IOperaAuthorizedModule outputTextProvider;
    private readonly IGroupsFinder groupsFinder;
    
    public GroupIdUpdater(IOperaAuthorizedModule outputTextProvider, IGroupsFinder groupsFinder)
    {
        this.outputTextProvider = outputTextProvider;
        this.groupsFinder = groupsFinder;
    }

    /// <summary>
    /// Example with groups [a, b]: "b" gives (true, "b"), "" gives (true, "a") and outputs a
    /// message, and "c" gives (false, null). With no groups at all, "" gives (true, "").
    /// </summary>
    public (bool valid, string updateGroupID) UpdateGroupId(string groupId, string serverURL)
    {
        List<IdNamePair> allGroups = groupsFinder.GXC_GetGroups(serverURL);
        
        bool leaveGroupEmpty = string.IsNullOrEmpty(groupId);
        bool foundById = allGroups.Any(group => group.id == groupId);
        
        if (!leaveGroupEmpty && !foundById)
        {
            return (false, null);
        }

        if (leaveGroupEmpty)
        {
            groupId = GetDefaultGroupId(allGroups, serverURL);    
        }
        
        return (true, groupId);
    }
    
    string GetDefaultGroupId(List<IdNamePair> allGroups, string serverURL)
    {
        outputTextProvider.Output("tormevia_assigning_default_group");
        return allGroups.FirstOrDefault()?.id ?? "";
    }
}
