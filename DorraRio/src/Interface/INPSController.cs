/*
 * Declares the NPS rule workflow around EventDetailsResponse: rules and a user's event counts are
 * fetched, a server response becomes a string-keyed count map, rules and counts are evaluated into
 * a string-keyed flag map, and both rules and counts can be saved to and loaded from local files.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DorraRio.Interface
{
    public interface INPSController
    {
        Task<EventDetailsResponse> GetNPSRules();

        Task<EventDetailsResponse> GetUsersEventCount(JToken userId, string eventName = null);

        Dictionary<string, int> UpdateEventCountMap(EventDetailsResponse responseFromServer);

        Dictionary<string, bool> EvaluateNPSSnapshot(EventDetailsResponse responseFromServer, EventDetailsResponse eventCountResponse);

        Task<EventDetailsResponse> UpdateUsersEventCount(JToken userId, Dictionary<string, int> eventCountMap, Dictionary<string, int> eventCountFromBackend);

        Task<bool> WriteUserCountToFile(Dictionary<string, int> eventCountMap);

        /// <summary>
        /// Existing content is deleted by default unless false is passed.
        /// </summary>
        Task<bool> WriteNPSRulesToFile(EventDetailsResponse npsRules, bool isDeleteContent = true);

        Task<Dictionary<string, int>> ReadUserCountFromFile();

        Task<EventDetailsResponse> ReadNPSRulesFromFile(int counter = 0);

        bool DoesNPSFileExist();
    }
}
