using DorraRio.Constants;
using DorraRio.Model;
using DorraRio.Interface;


namespace DorraRio.NETStandard
{
    public sealed class DorraRioContext : AnalyticsContext
    {
        public static DorraRioContext Instance;
        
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
