/*
 * Fetches the list of groups from the server and checks or picks a group id against that list. The
 * facade builds one GroupsFinder and a GroupIdUpdater that share the same output provider, and the
 * updater asks that finder for groups. GroupsFinder sends an authorized GET for "gms/groups"
 * through TormeViaWebRequest and parses the JSON into id/name pairs. It reports failures through
 * the output provider and the log, and returns an empty or partial list instead of throwing.
 * GroupIdUpdater then accepts a known id, rejects an unknown one, or falls back to the first group
 * when the id is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.Build;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
    public sealed class OperaGroupsManagerFacade
    {
        readonly IGroupsFinder groupsFinder;
        readonly GroupIdUpdater groupIdUpdater;

        /// <summary>
        /// Each call to UpdateGroupId goes through this same finder, so every update makes a fresh
        /// request for the group list.
        /// </summary>
        public OperaGroupsManagerFacade(IOperaAuthorizedModule outputTextProvider)
        {
            groupsFinder = new GroupsFinder(outputTextProvider);
            groupIdUpdater = new GroupIdUpdater(outputTextProvider, groupsFinder);
        }

        public List<global::SolbeTec.Plugins.Build.IdNamePair> GXC_GetGroups()
        {
            return groupsFinder.GXC_GetGroups();
        }

        public (bool groupIdResult, string groupIdValue) UpdateGroupId(string groupId)
        {
            return groupIdUpdater.UpdateGroupId(groupId);
        }
    }

    public sealed class GroupsFinder : IGroupsFinder
    {
        readonly IOperaAuthorizedModule outputTextProvider;
        readonly TormeViaWebRequest operaWebRequest = new TormeViaWebRequest();

        public GroupsFinder(IOperaAuthorizedModule outputTextProvider)
        {
            this.outputTextProvider = outputTextProvider;
        }

        public List<global::SolbeTec.Plugins.Build.IdNamePair> GXC_GetGroups()
        {
            var result = new List<global::SolbeTec.Plugins.Build.IdNamePair>();

            try
            {
                string getStringResult = operaWebRequest.Get("gms/groups");
                // The reply must be a JSON object at the top level; anything else makes this cast
                // throw, and the catch below turns that into an empty result.
                Dictionary<string, object> gmsData = (Dictionary<string, object>)JsonHelper.DeserializeObject(getStringResult);

                if (gmsData.TryGetValue("data", out object dataObject))
                {
                    var dataList = dataObject as ArrayList;
                    if (dataList != null)
                    {
                        // Entries that are not JSON objects map to null and are dropped, so a data
                        // array holding two objects and a number yields two pairs.
                        result = dataList.ToArray().Select(ToGroupData).Where(data => data != null).ToList();
                    }
                }

                const string errorMessage = "opera_sync_zero_groups";
                // A missing "data" key, a non-array value and an empty array are all reported
                // alike as zero groups.
                if (result.Count == 0)
                {
                    outputTextProvider.Output("Error on getting a list of groups {0}.", errorMessage);
                    Log.WriteLine(eLog.Critical, "Error on getting a list of groups {0}.", errorMessage);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Network, parsing and cast failures all end here; the user sees a generic message
                // while the full exception goes to the log.
                const string unknownError = "Unknown Error - see log for details";
                outputTextProvider.Output("Error on getting a list of groups {0}.", unknownError);
                Log.WriteLine(eLog.Critical, "Exception (Get Groups) : {0}", ex);
                return result;
            }
        }

        global::SolbeTec.Plugins.Build.IdNamePair ToGroupData(object deserializedObject)
        {
            var groupEntry = deserializedObject as Dictionary<string, object>;
            if(groupEntry != null)
            {
                string groupId = JsonHelper.ReadField<string>(groupEntry, "groupId");
                string name = JsonHelper.ReadField<string>(groupEntry, "name");
                return new global::SolbeTec.Plugins.Build.IdNamePair(groupId, name);
            }

            return null;
        }
    }

    public sealed class GroupIdUpdater
    {
        readonly IOperaAuthorizedModule outputTextProvider;
        readonly IGroupsFinder groupsFinder;

        public GroupIdUpdater(IOperaAuthorizedModule outputTextProvider, IGroupsFinder groupsFinder)
        {
            this.outputTextProvider = outputTextProvider;
            this.groupsFinder = groupsFinder;
        }

        /// <summary>
        /// Worked cases: for "abc" with no group of that id the result is (false, null); for ""
        /// with groups g1 and g2 it is (true, g1's id); for "" with no groups it is (true, "").
        /// Because a failed fetch yields an empty list, any non-empty id is rejected when the
        /// server cannot be reached.
        /// </summary>
        public (bool groupIdResult, string groupIdValue) UpdateGroupId(string groupId)
        {
            List<global::SolbeTec.Plugins.Build.IdNamePair> allGroups = groupsFinder.GXC_GetGroups();
            bool groupIdWasEmpty = string.IsNullOrEmpty(groupId);

            if (!groupIdWasEmpty && !allGroups.Any(group => group.id == groupId))
            {
                return (false, null);
            }

            if (groupIdWasEmpty)
            {
                groupId = GetDefaultGroupId(allGroups);
            }

            return (true, groupId);
        }

        string GetDefaultGroupId(List<global::SolbeTec.Plugins.Build.IdNamePair> allGroups)
        {
            // Tells the user a default is being assigned before the choice is made, even if no
            // group exists.
            outputTextProvider.Output("tormevia_assigning_default_group");
            global::SolbeTec.Plugins.Build.IdNamePair defaultGroup = allGroups.FirstOrDefault();
            // Yields an empty string rather than null when the list is empty or the first entry's
            // id is null.
            return defaultGroup?.id ?? "";
        }
    }

    public class TormeViaWebRequest
    {
        /// <summary>
        /// Optional hooks; both stay null when the parameterless constructor is used, and the
        /// null-conditional calls then skip them.
        /// </summary>
        readonly Action<HttpWebRequest> onBeforeRequest;
        readonly Action<HttpWebResponse> onAfterRequest;

        public TormeViaWebRequest()
        {}

        public TormeViaWebRequest(Action<HttpWebRequest> onBeforeRequest, Action<HttpWebResponse> onAfterRequest)
        {
            this.onBeforeRequest = onBeforeRequest;
            this.onAfterRequest = onAfterRequest;
        }

        public string Get(string requestPath)
        {
            // The path is appended with no separator, so any slash between server and path must
            // come from the expanded value.
            var targetUrl = MacroExpansion.Expand("${gxc_server}") + requestPath;
            var webRequest = WebRequest.Create(targetUrl) as HttpWebRequest;
            webRequest.Method = "GET";
            webRequest.Headers.Add("Authorization", $"Bearer {OperaAuthorization.OAUTH2_access_token}");
            onBeforeRequest?.Invoke(webRequest);
            // HttpWebRequest throws a WebException on error status codes, so the code below,
            // including the after-request hook, runs only for successful responses.
            HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            string getData = "";
            using (Stream responseStream = webResponse.GetResponseStream())
            using (StreamReader reader = new StreamReader(responseStream))
            {
                getData = reader.ReadToEnd();
            }
            // The hook receives the response after its body stream has already been read and
            // closed.
            onAfterRequest?.Invoke(webResponse);
            return getData;
        }
    }
}
