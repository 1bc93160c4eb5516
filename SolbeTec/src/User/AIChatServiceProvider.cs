/*
 * Lazily builds and caches the list of AI chat services, which holds one UserAI instance.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.User
{
    public static class AIChatServiceProvider
    {
        private static List<IAIChatService> ms_services;
        public static IList<IAIChatService> GetChatServices()
        {
            if (ms_services == null)
            {
                ms_services = new List<IAIChatService>();
                ms_services.Add(new UserAI());
            }
            // ToList hands back a new list, so callers cannot add or remove cached services.
            return ms_services.ToList();
        }
    }
}
