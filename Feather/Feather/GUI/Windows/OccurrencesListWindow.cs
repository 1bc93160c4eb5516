/*
 * Turns lexer tokens into the IDE's search-results output. It clears that stream and builds one
 * Result per token, recording which resource and code file holds it and the trimmed source line as
 * context. It then writes the list and a completion message and opens the output panel. The result
 * kind is chosen from the token's resource or from that resource's parent.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using static SolbeTec.Utils.SearchReplace;

namespace DalroMex.Feather.GUI.Windows;

internal static class OccurrencesListWindow
{
    public static void PrintSearchResults(IReadOnlyList<Token> searchResults)
    {
        if (searchResults is null)
        {
            throw new System.ArgumentNullException(nameof(searchResults));
        }

        // Clearing first keeps earlier searches out of the new results.
        StudioConsole.Clear(eOutputStream.SearchResults);

        // Results will be printed here.
        List<Result> results = new List<Result>(searchResults.Count);

        // Convert search results.
        foreach (Token searchResult in searchResults)
        {
            Result result = new Result()
            {
                type = ResultType.NONE,
                lineNum = searchResult.Line - 1,
                charNum = searchResult.Column,
            };

            ResourceBase resource = searchResult.Resource;

            // Parent checks come first, so a resource whose parent is a script, object or timeline
            // is reported through that parent. Only then are rooms, room instances and top-level
            // scripts tested.
            if (resource.parent is GMScript scriptResource)
            {
                result.type = ResultType.SCRIPT;
                result.resource = scriptResource;
                result.name = scriptResource.name;
                result.script = scriptResource.adapter<GMScriptAdapter>().GetScriptPath();
            }
            else if (resource.parent is GMObject parentResource)
            {
                // Children of an object are cast to GMEvent, so any other child kind throws
                // InvalidCastException.
                GMEvent eventResource = (GMEvent) resource;
                string shortName = EventNames.GetShortName(eventResource, out string prefix, out string? argument);

                // The localised prefix, a space, then the localised short name form a format
                // string, and the event argument (or an empty string) fills its placeholder.
                string interPart = string.Format((string.IsNullOrEmpty(prefix) ? "" : $"{Language.GetString(prefix)} ") + Language.GetString(shortName), argument ?? string.Empty);

                result.type = ResultType.OBJECT;
                result.resource = parentResource;
                result.subresource = eventResource;
                result.name = parentResource.name + "-" + interPart;
                result.script = eventResource.adapter<GMEventAdapter>().GetCodePath();
            }
            else if (resource.parent is GMTimeline sequenceResource)
            {
                GMEvent eventResource = (GMEvent) resource;
                result.type = ResultType.TIMELINE;
                result.resource = sequenceResource;
                result.subresource = eventResource;
                // For example, event number 30 of timeline "tl" is named "tl-moment(30)".
                result.name = sequenceResource.name + "-moment(" + eventResource.eventNum + ")";
                result.script = eventResource.adapter<GMEventAdapter>().GetCodePath();
            }
            else if (resource is GMRoom roomResource)
            {
                result.type = ResultType.ROOM_CODE;
                result.resource = roomResource;
                result.name = roomResource.name;
                result.script = roomResource.adapter<GMRoomAdapter>().GetCreationCodePath();
            }
            else if (resource is GMRInstance instanceResource)
            {
                // For a room instance the owning room is the reported resource and the instance is
                // the subresource; no name is set.
                GMRoom ownerRoom = (GMRoom) resource.parent;
                result.type = ResultType.ROOM_INST;
                result.resource = ownerRoom;
                result.subresource = instanceResource;
                result.script = instanceResource.adapter<GMRInstanceAdapter>().GetCreationCodePath();
            }
            else if (resource is GMScript script)
            {
                result.type = ResultType.SCRIPT;
                result.resource = script;
                result.name = script.name;
                result.script = script.adapter<GMScriptAdapter>().GetScriptPath();
            }
            else
            {
                // Any other context stops the whole print, after the output has already been
                // cleared.
                throw new System.Exception("Unknown search result context");
            }

            // Look up the text and pull out the relevant snippet.
            DocumentHandler? doc = DocumentHandler.ResolveFor(resource);
            // Without a document handler the result keeps no context.
            if (doc is not null)
            {
                string docContents = doc.GetContents();

                int start = 0;
                int lineIndex = searchResult.Line - 1;
                while (start != -1 && lineIndex-- > 0)
                {
                    start = docContents.IndexOf("\n", start + 1, System.StringComparison.Ordinal);
                }

                // A -1 start means the text has fewer lines than the token's line, so "..." is
                // shown instead.
                if (start != -1)
                {
                    // The slice runs to the next newline or the end of the text; it still starts
                    // with the previous "\n", which Trim removes.
                    int end = docContents.IndexOf("\n", start + 1, System.StringComparison.Ordinal);
                    if (end == -1)
                    {
                        end = docContents.Length;
                    }

                    result.context = docContents[start..end].Trim();
                }
                else
                {
                    result.context = "...";
                }
            }

            results.Add(result);
        }

        // The result list is written as a single object argument, then the completion message key,
        // and then the panel is opened.
        StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), new object[] { results });
        StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), "SearchReplace_Complete");
        Command.execute("open_search_output_panel");
    }
}
