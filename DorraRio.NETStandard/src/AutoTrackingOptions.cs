/*
 * Holds the auto-tracking switches, all off by default, plus a sync interval defaulting to 240,
 * and serializes them to JSON with Json.NET.
 */
using Newtonsoft.Json;
using DorraRio.NETStandard;

namespace DorraRio.NETStandard
{
    public class AutoTrackingOptions : IAutoTrackingOptions
    {
        public bool ShouldTrackIp { get; set; } = false;

        public bool ShouldTrackSession { get; set; } = false;

        public bool ShouldTrackNPS { get; set; } = false;

        public int autoSyncInterval { get; set; } = 240;

        public string GetOptionsAsString()
        {
            // Each public property is written under its own name, so autoSyncInterval stays
            // lowercase in the JSON.
            return JsonConvert.SerializeObject(this);
        }
    }
}
