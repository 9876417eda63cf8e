/*
 * Decides, rule by rule, whether an NPS survey is due for an event, and moves event counts and
 * rules between the insights service and NPSFileCache. EvaluateNPSSnapshot combines the server
 * rules with the user's event details into a map from event name to bool. The fetch, read and
 * write methods pass straight through to IInsightsServiceController or to the file cache.
 * UpdateEventCountMap totals the backend counts per event, and UpdateUsersEventCount sends only
 * the difference between a local total and that backend total.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorraRio.Interface;

namespace DorraRio
{
    public class LastNPSEvent {
        public int displayedAt;
        public string lastSurveyShown;
    }

    public class NPSController: INPSController {
        private readonly IInsightsServiceController serviceController;
        private readonly NPSFileCache fileCache;
        public string USER_ID_KEY = "insightsUid";

        public NPSController(IInsightsServiceController serviceController, IFileCache npsFileCache) {
            this.serviceController = serviceController;
            // The cast throws InvalidCastException for any other IFileCache, because the read
            // helpers used below exist only on NPSFileCache.
            this.fileCache = (NPSFileCache)npsFileCache;
        }

        /// <summary>
        /// Tests whether enough events have happened since the last survey to reach the next
        /// multiple of triggerPoint. The % binds before the -, so mod is the distance from
        /// lastShownParam to that multiple: triggerPoint 5 with lastShown 7 gives 5 - 2 = 3, and
        /// eventCount 10 passes since 10 - 7 = 3. With lastShown 10 the distance is a full 5, so
        /// eventCount must reach 15.
        /// </summary>
        private bool checkBasedOnLastShownAndEventCount(int eventCount, int lastShownParam, int triggerPoint, string eventName)
        {
          // A zero triggerPoint or a null event name returns false before the modulo could divide
          // by zero.
          if (triggerPoint != 0 && eventName != null)
          {
            var mod = triggerPoint - lastShownParam % triggerPoint;
            return (eventCount - lastShownParam >= mod);
          }
          return false;
        }

        /// <summary>
        /// Only rules whose condition is "once every" and whose type is "count" or "duration"
        /// produce entries; other rules are skipped. A later rule for the same event overwrites the
        /// earlier entry, so the last one wins. When there are rules, eventCountResponse and its
        /// Details must be non-null, because Array.Find throws on a null array.
        /// </summary>
        public Dictionary<string, bool> EvaluateNPSSnapshot(EventDetailsResponse responseFromServer, EventDetailsResponse eventCountResponse) {
            Dictionary<string, bool> eventNameMapForNPS = new Dictionary<string, bool>();
            if (responseFromServer != null && responseFromServer.NPS != null && responseFromServer.NPS.Rules != null)
            {
                    Rules[] npsRules = responseFromServer.NPS.Rules;
                    int triggerPoint = 0;
                    foreach (Rules npsRule in npsRules)
                    {
                        // A rule's event that the user has never fired has no detail entry; it
                        // counts as 0 events, never surveyed.
                        Details eventCountDetails = Array.Find(eventCountResponse.Details, o => o.EventName == npsRule.EventName)
                            ?? new Details { EventName = npsRule.EventName, Survey = new Model.Survey() };
                        // A count rule is due when EventCount is an exact multiple of TriggerPoint
                        // and the since-last-shown check also passes. For example, TriggerPoint
                        // "5" with EventCount 10 and DisplayedAt 7 maps to true, while EventCount
                        // 12 maps to false. int.Parse throws on a non-numeric TriggerPoint, and
                        // "0" makes the first % throw DivideByZeroException.
                        if (npsRule.RuleCondition == "once every" && npsRule.RuleType == "count") {
                            triggerPoint = int.Parse(npsRule.TriggerPoint);
                            if ((eventCountDetails.EventCount % triggerPoint == 0) && checkBasedOnLastShownAndEventCount(eventCountDetails.EventCount, eventCountDetails.Survey.DisplayedAt, triggerPoint, npsRule.EventName))
                            {
                                // Removing and then adding acts as an overwrite, since Add alone
                                // throws on a key that is already present.
                                if (eventNameMapForNPS.ContainsKey(npsRule.EventName))
                                {
                                    eventNameMapForNPS.Remove(npsRule.EventName);
                                }
                                eventNameMapForNPS.Add(npsRule.EventName, true);
                            }
                            else
                            {
                                if (eventNameMapForNPS.ContainsKey(npsRule.EventName))
                                {
                                    eventNameMapForNPS.Remove(npsRule.EventName);
                                }
                                eventNameMapForNPS.Add(npsRule.EventName, false);
                            }
                        }
                        else if (npsRule.RuleCondition == "once every" && npsRule.RuleType == "duration")
                        {
                            // A duration rule reads LastSurveyShown as year-month-day split on
                            // '-', and TriggerPoint as the day count before 'D', so "30D" gives
                            // 30. The rule is due once the whole days from that date to today
                            // reach that count.
                            if (eventCountDetails.Survey.LastSurveyShown != null)
                            {
                                var dt = eventCountDetails.Survey.LastSurveyShown;
                                var lastSurveyShown = dt.Split(new char[] { '-' });
                                var lastSurveyShownDate = new DateTime(int.Parse(lastSurveyShown[0]), int.Parse(lastSurveyShown[1]), int.Parse(lastSurveyShown[2])).Date;
                                var today = System.DateTime.Today;
                                var countDays = (today - lastSurveyShownDate).TotalDays;
                                var triggerdays = npsRule.TriggerPoint.Split(new char[] { 'D' });
                                var numDays = int.Parse(triggerdays[0].ToString());
                                // When too few days have passed, no entry is added, so the event
                                // is absent from the map rather than mapped to false.
                                if (countDays >= numDays)
                                {
                                    if (eventNameMapForNPS.ContainsKey(npsRule.EventName))
                                    {
                                        eventNameMapForNPS.Remove(npsRule.EventName);
                                    }
                                    eventNameMapForNPS.Add(npsRule.EventName, true);
                                }
                            }
                            else
                            {
                                // An event that has no LastSurveyShown maps to false under a
                                // duration rule.
                                if (eventNameMapForNPS.ContainsKey(npsRule.EventName))
                                {
                                    eventNameMapForNPS.Remove(npsRule.EventName);
                                }
                                eventNameMapForNPS.Add(npsRule.EventName, false);
                            }
                        }
                    }
            }
            // Empty when the rules response, its NPS or its Rules is null.
            return eventNameMapForNPS;
        }

        public async Task<EventDetailsResponse> GetNPSRules()
        {
            Logger.Instance.Log("Fetching user event count", System.Diagnostics.TraceEventType.Information);
            return await this.serviceController.GetNPSRules(default(System.Threading.CancellationToken));
        }

        public async Task<EventDetailsResponse> GetUsersEventCount(JToken userId, string eventName = null)
        {
            Logger.Instance.Log("Fetching user event count", System.Diagnostics.TraceEventType.Information);
            return await this.serviceController.GetUserEventCount((string)userId, eventName, default(System.Threading.CancellationToken));
        }

        /// <summary>
        /// Adds up EventCount per EventName across all detail entries, so two entries for one event
        /// with 3 and 4 give 7. Only a positive running total is added to; otherwise the new
        /// entry's count replaces it.
        /// </summary>
        public Dictionary<string, int> UpdateEventCountMap (EventDetailsResponse responseFromServer)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            if (responseFromServer != null && responseFromServer.Details != null) {
                Details[] eventCountFromResponse = responseFromServer.Details;

                foreach (Details o in eventCountFromResponse) {
                    int count;
                    result.TryGetValue(o.EventName, out count);
                    var finalCount = count > 0 ? o.EventCount + count : o.EventCount;
                    result[o.EventName] = finalCount;
                }
            }
            return result;
        }

        /// <summary>
        /// Sends one PUT per event in eventCountMap, awaited one after another. The count sent is
        /// the local total minus the backend total when the backend knows the event, otherwise the
        /// full local total, so local 12 against backend 10 sends 2. The service replies are
        /// discarded and the method returns null.
        /// </summary>
        public async Task<EventDetailsResponse> UpdateUsersEventCount(JToken userId, Dictionary<string, int> eventCountMap, Dictionary<string, int> eventCountFromBackend)
        {
            Logger.Instance.Log("Updating user event count", System.Diagnostics.TraceEventType.Information);
            Shared.Shared.EventCount eventCount;
            foreach (var entry in eventCountMap)
            {
                eventCount = new Shared.Shared.EventCount();
                eventCount.uid = (string)userId;
                eventCount.eventName = entry.Key;
                var finalCount = entry.Value;
                int originalCount;
                if (eventCountFromBackend.TryGetValue(entry.Key, out originalCount))
                {
                    finalCount = entry.Value - originalCount;
                }
                eventCount.count = finalCount;
                // The local date is written in yyyy-MM-dd form, the same year-month-day shape the
                // duration rule splits on '-'.
                eventCount.lastEventOccurrence = System.DateTime.Now.ToString("yyyy-MM-dd");
                await this.serviceController.UpdateEventCount(eventCount, (string)userId, default(System.Threading.CancellationToken));
            }
            return null;
        }

        public async Task<bool> WriteUserCountToFile(Dictionary<string, int> eventCountMap)
        {
            // The map is written as one JSON line; AppendFileContents with false uses
            // WriteLineAsync, and the file is opened in append mode, so this line goes after any
            // existing ones.
            string eventCountJson = JsonConvert.SerializeObject(eventCountMap);
            return (await fileCache.AppendFileContents(false, eventCountJson));
        }

        public async Task<bool> WriteNPSRulesToFile(EventDetailsResponse npsRules, System.Boolean isDeleteContent)
        {
            // When isDeleteContent is set, the NPS file is removed first, so the rules become its
            // first line; otherwise they are added after the existing content.
            if (isDeleteContent) this.fileCache.Delete(null);
            string npsRulesString = JsonConvert.SerializeObject(npsRules);
            return await fileCache.AppendFileContents(false, npsRulesString);
        }

        public async Task<Dictionary<string, int>> ReadUserCountFromFile()
        {
            return await fileCache.ReadUserCountFromFile();
        }

        public async Task<EventDetailsResponse> ReadNPSRulesFromFile(int counter)
        {
            // A positive counter makes NPSFileCache skip the first line and parse the second as
            // the rules.
            return await fileCache.ReadNPSRulesFromFile(counter);
        }

        public bool DoesNPSFileExist()
        {
            return fileCache.FileExists();
        }
    }
}
