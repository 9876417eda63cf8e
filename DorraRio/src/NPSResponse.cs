/*
 * JSON shapes for the survey service's replies, bound by Newtonsoft.Json through their
 * JsonProperty names. AnalyticsContext holds both its survey rules and the user's event counts in
 * EventDetailsResponse. The nps part carries the enable flag and the rules, and details carries
 * per-event counts, each with a survey.
 */
using System;
using Newtonsoft.Json;
using DorraRio.Model;

namespace DorraRio
{
    public class EventDetailsResponse
    {
        [JsonProperty("statusCode")]
        public String StatusCode { get; set; }

        [JsonProperty("applicationName")]
        public String ApplicationName { get; set; }

        [JsonProperty("nps")]
        public NPS NPS { get; set; }

        [JsonProperty("details")]
        public Details[] Details { get; set; }

        [JsonProperty("uIds")]
        public String[] Uids { get; set; }
    }

    public class NPS
    {
        /// <summary>
        /// The flag is kept as a string, not a bool.
        /// </summary>
        [JsonProperty("isNPSEnabled")]
        public String IsNPSEnabled { get; set; }

        [JsonProperty("rules")]
        public Rules[] Rules { get; set; }
    }

    public class Rules
    {
        [JsonProperty("eventName")]
        public String EventName { get; set; }
        [JsonProperty("ruleCondition")]
        public String RuleCondition { get; set; }
        [JsonProperty("ruleType")]
        public String RuleType { get; set; }
        [JsonProperty("triggerPoint")]
        public String TriggerPoint { get; set; }
    }

    public class Details
    {
        [JsonProperty("eventName")]
        public String EventName { get; set; }
        [JsonProperty("eventCount")]
        public int EventCount { get; set; }
        [JsonProperty("survey")]
        public Survey Survey { get; set; }
    }
}
