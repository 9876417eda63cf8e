using System.Text;
using DorraRio.NETStandard;
using Newtonsoft.Json.Linq;
using Xunit;

// The SDK keeps static state (Logger, LockManager, the sync flag), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorraRio.Tests
{
    /// <summary>
    /// Gives each test a TDCAF_Analytics folder of its own, through XDG_DATA_HOME.
    /// </summary>
    public abstract class SdkTest : IDisposable
    {
        /// <summary>
        /// The GUID makes each instance's folder distinct, so no test reads files left by another.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "dorrario-" + Guid.NewGuid().ToString("N"));

        protected SdkTest()
        {
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        }

        protected string AnalyticsFolder => Path.Combine(root, "TDCAF_Analytics");

        protected string LogFile => Path.Combine(AnalyticsFolder, "TDCAFLogs.txt");

        protected string UploadFolder => Path.Combine(AnalyticsFolder, "UPLOAD");

        /// <summary>
        /// Starts the SDK on the given client, by default the API-key client with the service's key.
        /// </summary>
        protected static DorraRioContext StartContext(string userId, bool session = true, bool ip = false, bool nps = false, int syncSeconds = 3600, DorraRio.Http.IHttpClient client = null)
        {
            var options = new AutoTrackingOptions { ShouldTrackSession = session, ShouldTrackIp = ip, ShouldTrackNPS = nps, autoSyncInterval = syncSeconds };
            return new DorraRioContext(client ?? new DorraRioHttpClient(InsightsService.ApiKey, InsightsService.AppName), options, userId);
        }

        /// <summary>
        /// Blank lines are skipped, and every other line must be a whole JSON object or
        /// JObject.Parse throws. A missing file gives an empty list.
        /// </summary>
        internal static List<JObject> ReadLines(string file) =>
            File.Exists(file) ? File.ReadAllLines(file).Where(line => line.Length > 0).Select(JObject.Parse).ToList() : new List<JObject>();

        /// <summary>
        /// Waits for the SDK's unawaited writes until the log holds what the test looks for.
        /// </summary>
        protected List<JObject> WaitForLog(Func<List<JObject>, bool> done) => WaitFor(() => ReadLines(LogFile), done);

        /// <summary>
        /// Polls every 50 ms for up to 20 seconds. If the deadline passes before done returns true,
        /// the last value read fails the assertion. An IOException after the deadline is not caught
        /// and reaches the test.
        /// </summary>
        protected static T WaitFor<T>(Func<T> read, Func<T, bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                try
                {
                    T value = read();
                    if (done(value) || DateTime.UtcNow >= until)
                    {
                        // done is checked again here, so this passes when the condition was met
                        // and fails with the message on timeout.
                        Assert.True(done(value), "timed out waiting for the SDK");
                        return value;
                    }
                }
                // A file that the SDK is still creating or moving is read again on the next pass.
                catch (IOException) when (DateTime.UtcNow < until)
                {
                }
                Thread.Sleep(50);
            }
        }

        protected static List<string> EventNames(IEnumerable<JObject> lines) => lines.Select(line => (string)line["event"]).ToList();

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            // Only IOException is ignored, so a file still held open can leave the folder behind
            // without failing the test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// The Insights service replacement that stubs/with-insights-service.sh starts: its settings
    /// and what it holds.
    /// </summary>
    public static class InsightsService
    {
        private static readonly string Folder = FindFolder();
        private static readonly JObject Settings = JObject.Parse(File.ReadAllText(Path.Combine(Folder, "appsettings.json")));

        public static string ApiKey => (string)Settings["ApiKey"];
        public static string AppName => (string)Settings["AppName"];
        public static string ClientId => (string)Settings["ClientId"];
        public static string ClientSecret => (string)Settings["ClientSecret"];
        /// <summary>
        /// The rules file is read again on every access.
        /// </summary>
        public static JArray Rules => JArray.Parse(File.ReadAllText(Path.Combine(Folder, (string)Settings["RulesFile"])));

        public static List<JObject> UploadedLines()
        {
            var uploads = Path.Combine(Folder, (string)Settings["UploadsFolder"]);
            // Every file in the uploads folder is read as JSON lines, and the results are joined.
            // A missing folder gives an empty list.
            return Directory.Exists(uploads)
                ? Directory.GetFiles(uploads).SelectMany(SdkTest.ReadLines).ToList()
                : new List<JObject>();
        }

        public static async Task<JObject> EventDetails(string uid, JObject countToAdd = null)
        {
            using var client = new HttpClient();
            // With no countToAdd this is a GET that reads the counts. Otherwise it is a PUT that
            // sends the object as the JSON body. A non-success status throws.
            var request = new HttpRequestMessage(countToAdd == null ? HttpMethod.Get : HttpMethod.Put, "https://api-insights.example/event-details?uid=" + uid);
            request.Headers.Add("x-api-key", ApiKey);
            request.Headers.Add("x-app-name", AppName);
            if (countToAdd != null)
                request.Content = new StringContent(countToAdd.ToString(), Encoding.UTF8, "application/json");
            var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// First throws if no entry has this event name.
        /// </summary>
        public static int StoredCount(JObject details, string eventName) =>
            (int)details["details"].First(detail => (string)detail["eventName"] == eventName)["eventCount"];

        /// <summary>
        /// Walks up from the test binary's folder. If no parent holds stubs/InsightsService,
        /// directory becomes null and the loop throws. Because Folder is a static field, that error
        /// appears when InsightsService is first used.
        /// </summary>
        private static string FindFolder()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "InsightsService")))
                directory = directory.Parent;
            return Path.Combine(directory.FullName, "stubs", "InsightsService");
        }
    }
}
