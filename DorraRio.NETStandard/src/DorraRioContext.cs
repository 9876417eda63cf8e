using DorraRio.Constants;
using DorraRio.Model;
using DorraRio.Interface;
using DorraRio.Http;


namespace DorraRio.NETStandard
{
    public sealed class DorraRioContext : AnalyticsContext
    {
        public static DorraRioContext Instance;

        /// <summary>
        /// Starts the SDK on this platform: the caller picks the client (DorraRioHttpClient or
        /// DorraRioHttpClientV1) and the tracking options.
        /// </summary>
        public DorraRioContext(IHttpClient httpClient, IAutoTrackingOptions autoTrackingOptions, string userId = null)
            : base(new InsightsServiceController(httpClient), new InsightsFileCache(),
                   new DeviceEventTracker(new SystemInfo(), autoTrackingOptions), userId)
        {
        }
        
        /// <summary>
        /// Returns the static field as it stands, with no creation, so it is null until something
        /// assigns Instance.
        /// </summary>
        public static DorraRioContext GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Each call runs a new WMI memory query.
        /// </summary>
        public override IPerformanceValues GetPerformanceValues()
        {
            return new PerformanceValues();
        }
    }
}
