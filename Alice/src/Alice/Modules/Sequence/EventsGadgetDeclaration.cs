/*
 * Declares the seven sequence events the events window lists, each with a numeric id, a
 * localisation key and an icon path, and builds script function stubs for them. The window reads
 * EventGadgets in list order to make one row per event, and keys its rows by the id.
 * EventFunctionStubTemplate joins a sequence name and an event name into a function name. It asks
 * CodePublisher2.Driver whether that name is already defined, adding a numeric suffix when it is,
 * and wraps the result in an empty function body.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Resources;
using System.Threading.Tasks;

namespace Alice.Modules.Sequence
{
    class EventsGadgetDeclaration
    {
        /// <summary>
        /// Ids run 0 to 6 in list order; the window uses them as dictionary keys, so each id must
        /// stay distinct or adding the rows throws.
        /// </summary>
        private static EventGadget m_create = new EventGadget(0, "Event_Create", "ResourceIcons\\EventIcons\\icon_event_other.png");
        private static EventGadget m_destroy = new EventGadget(1, "Event_Destroy","ResourceIcons\\EventIcons\\icon_event_destroy.png");
        private static EventGadget m_cleanUp = new EventGadget(2, "Event_CleanUp", "ResourceIcons\\EventIcons\\icon_event_cleanup.png");
        private static EventGadget m_step = new EventGadget(3, "Event_Step", "ResourceIcons\\EventIcons\\icon_event_step.png");
        private static EventGadget m_beginStep = new EventGadget(4, "Event_StepBegin", "ResourceIcons\\EventIcons\\icon_event_step.png");
        private static EventGadget m_endStep = new EventGadget(5, "Event_StepEnd", "ResourceIcons\\EventIcons\\icon_event_step.png");
        private static EventGadget m_asyncEvent = new EventGadget(6, "Event_Async_Event", "ResourceIcons\\EventIcons\\icon_event_asynchronous.png");
        public static List<EventGadget> EventGadgets = new List<EventGadget>
        {
            m_create,
            m_destroy,
            m_cleanUp,
            m_step,
            m_beginStep,
            m_endStep,
            m_asyncEvent
        };

        public class EventGadget
        {
            public int m_event {get; private set; } = -1;
            public string m_displayName { get; private set; } = "";
            /// <summary>
            /// The constructor never assigns this, so it keeps its empty default.
            /// </summary>
            public string m_function { get; private set; } = "";
            public string m_icon { get; private set; } = "";
            public EventGadget(int _name, string _displayName, string _icon )
            {
                m_event = _name;
                m_displayName = _displayName;
                m_icon = _icon;
            }
           
        }

        public class EventFunctionStubTemplate
        {
            public string EventName { get; private set; } = "";
            public string SequenceName { get; private set; } = "";
            public EventFunctionStubTemplate( string _eventName, string _sequenceName )
            {
                EventName = _eventName;
                SequenceName = _sequenceName;
            }

            /// <summary>
            /// Returns "function X()", a newline, "{", two newlines and "}", which gives a body
            /// holding one empty line.
            /// </summary>
            public async Task<string> GetFunctionStub()
            {
                string funName = await GetFunctionName();
                return $"function {funName}(){Environment.NewLine}{{" +
                       $"{Environment.NewLine}" +
                       $"{Environment.NewLine}}}";
            }

            /// <summary>
            /// Suffixes build on the previous candidate: if "Seq_Create" is defined the next try is
            /// "Seq_Create_1", then "Seq_Create_1_2". After ten suffixes the last candidate is
            /// returned even if it is still defined.
            /// </summary>
            public async Task<string> GetFunctionName()
            {
                string functionName = SequenceName + "_" + EventName;
                var iter = 0;
                while( await IsSymbolDefined( functionName ) && iter < 10 )
                {
                    functionName = $"{functionName}_{++iter}";
                }

                return functionName;
            }
            Task<bool> IsSymbolDefined(string symbolName) => CodePublisher2.Driver.IsSymbolDefined(symbolName);
        }
    }
}
