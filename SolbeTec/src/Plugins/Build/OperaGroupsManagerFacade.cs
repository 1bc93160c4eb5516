/*
 * Fetches the server's group list and checks a chosen group id against it, or picks a default id.
 * The facade builds one GroupsFinder and hands that same instance to GroupIdUpdater, so both
 * public calls share one finder and its request object. Each UpdateGroupId call fetches the whole
 * list again before checking the id. Failures are reported through the output module instead of
 * being thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;

namespace SolbeTec.Plugins.Build
{
    public sealed class OperaGroupsManagerFacade
    {
        private readonly IGroupsFinder groupsFinder;
        private readonly GroupIdUpdater groupIdUpdater;

        public OperaGroupsManagerFacade(IOperaAuthorizedModule outputTextProvider)
        {
            groupsFinder = new GroupsFinder(outputTextProvider);
            groupIdUpdater = new GroupIdUpdater(outputTextProvider, groupsFinder);
        }

        public List<IdNamePair> GXC_GetGroups() => groupsFinder.GXC_GetGroups();
        public (bool, string) UpdateGroupId(string groupId) => groupIdUpdater.UpdateGroupId(groupId);
    }

    public sealed class GroupsFinder : IGroupsFinder
    {
        private readonly IOperaAuthorizedModule outputTextProvider;
        /// <summary>
        /// Built without hooks, so each request carries only the URL, the GET method and the bearer
        /// header.
        /// </summary>
        private readonly TormeViaWebRequest operaWebRequest = new TormeViaWebRequest();

        public GroupsFinder(IOperaAuthorizedModule outputTextProvider)
        {
            this.outputTextProvider = outputTextProvider;
        }

        /// <summary>
        /// Never returns null. A failed call, a missing or non-array "data" field, or no usable
        /// entries all give an empty list and emit a message.
        /// </summary>
        public List<IdNamePair> GXC_GetGroups()
        {
            var result = new List<IdNamePair>();
            try
            {
                // The cast throws if the top-level JSON is not an object, and that case is handled
                // by the catch below.
                if (((Dictionary<string, object>)JsonHelper.DeserializeObject(operaWebRequest.Get("gms/groups"))).TryGetValue("data", out var groups) && groups is ArrayList asArrayList)
                {
                    // Entries that are not JSON objects map to null and are dropped, so a data
                    // array of three objects and one string yields three pairs.
                    result = asArrayList.ToArray()
                        .Select(ToGroupData)
                        .Where(data => data != null)
                        .ToList();
                }

                if(result.Count == 0)
                {
                    outputTextProvider.Output("Error on getting a list of groups {0}.", "opera_sync_zero_groups");
                    Log.WriteLine(eLog.Default, "Error on getting a list of groups {0}.", "opera_sync_zero_groups");
                }
                return result;   
            }
            catch (Exception e)
            {
                outputTextProvider.Output("Error on getting a list of groups {0}.", "Unknown Error - see log for details");
                Log.WriteLine(eLog.Default, "Exception (Get Groups) : {0}", e);
                return result;
            }
        }

        private IdNamePair ToGroupData(object deserializedObject)
        {
            if(deserializedObject is Dictionary<string, object> dictionary)
            {
                return new IdNamePair(JsonHelper.ReadField<string>(dictionary, "groupId"), JsonHelper.ReadField<string>(dictionary, "name"));
            }
            return null;
        }
    }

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
        /// Returns (false, null) when a non-empty id is missing from the list, and true with the id
        /// to use otherwise. With groups g1 and g2, "g2" gives (true, "g2"), "g9" gives (false,
        /// null), and null or "" gives (true, "g1").
        /// </summary>
        public (bool, string) UpdateGroupId(string groupId)
        {
            var allGroups = groupsFinder.GXC_GetGroups();

            var isGroupIdEmpty = string.IsNullOrEmpty(groupId);
            if (!isGroupIdEmpty && !allGroups.Any(group => group.id == groupId))
            {
                return (false, null);
            }
            else if (isGroupIdEmpty)
            {
                groupId = GetDefaultGroupId(allGroups);
            }

            return (true, groupId);
        }

        private string GetDefaultGroupId(List<IdNamePair> allGroups)
        {
            outputTextProvider.Output("tormevia_assigning_default_group");
            // An empty list, or a first group whose id is null, gives "".
            return allGroups.FirstOrDefault()?.id ?? "";
        }
    }
}
