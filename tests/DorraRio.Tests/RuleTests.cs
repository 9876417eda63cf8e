using System.Net;
using DorraRio.Http;
using DorraRio.Interface;
using DorraRio.Model;
using DorraRio.NETStandard;
using DorraRio.Utilities;
using Newtonsoft.Json;
using Xunit;

namespace DorraRio.Tests
{
    /// <summary>
    /// The rules and error paths that the SDK's jobs rest on.
    /// </summary>
    public class RuleTests : SdkTest
    {
        /// <summary>
        /// TriggerPoint is text: a number of events for a count rule, such as "5", or days for a
        /// duration rule, such as "30D".
        /// </summary>
        private static Rules Rule(string eventName, string ruleType, string triggerPoint) =>
            new Rules { EventName = eventName, RuleCondition = "once every", RuleType = ruleType, TriggerPoint = triggerPoint };

        /// <summary>
        /// DisplayedAt is the count at which the survey was last shown; lastSurveyShown is a date
        /// in "yyyy-M-d" form, or null when never shown.
        /// </summary>
        private static Details Detail(string eventName, int count, int displayedAt = 0, string lastSurveyShown = null) =>
            new Details { EventName = eventName, EventCount = count, Survey = new Survey { DisplayedAt = displayedAt, LastSurveyShown = lastSurveyShown } };

        /// <summary>
        /// Rules go in the first response's NPS and counts in the second's Details; the result maps
        /// each event name to whether its survey is due.
        /// </summary>
        private static Dictionary<string, bool> Evaluate(Rules[] rules, params Details[] details) =>
            new NPSController(null, new NPSFileCache()).EvaluateNPSSnapshot(
                new EventDetailsResponse { NPS = new NPS { Rules = rules } }, new EventDetailsResponse { Details = details });

        [Fact]
        public void CountRuleIsDueAtAMultiplePastTheLastDisplayAndTheLastRuleDecides()
        {
            // As the asserts require, a count rule is due when the count is a multiple of the
            // trigger and past DisplayedAt. DUE: 10 % 5 == 0 and 10 > 7, so due. NOT_MULTIPLE: 12
            // % 5 == 2, so not due. NOT_PAST: 10 is not past 10, so not due. LAST_SAYS_NO: trigger
            // 5 says yes but trigger 3 says no (10 % 3 == 1), and the last rule decides.
            // LAST_SAYS_YES is the reverse. Events with no details get false for either rule type.
            var snapshot = Evaluate(
                new[]
                {
                    Rule("DUE", "count", "5"), Rule("NOT_MULTIPLE", "count", "5"), Rule("NOT_PAST", "count", "5"),
                    Rule("LAST_SAYS_NO", "count", "5"), Rule("LAST_SAYS_NO", "count", "3"),
                    Rule("LAST_SAYS_YES", "count", "3"), Rule("LAST_SAYS_YES", "count", "5"),
                    Rule("NEVER_FIRED", "count", "5"), Rule("NEVER_FIRED_EITHER", "duration", "30D"),
                },
                Detail("DUE", 10, displayedAt: 7), Detail("NOT_MULTIPLE", 12, displayedAt: 7), Detail("NOT_PAST", 10, displayedAt: 10),
                Detail("LAST_SAYS_NO", 10), Detail("LAST_SAYS_YES", 10));

            Assert.True(snapshot["DUE"]);
            Assert.False(snapshot["NOT_MULTIPLE"]);
            Assert.False(snapshot["NOT_PAST"]);
            Assert.False(snapshot["LAST_SAYS_NO"]);
            Assert.True(snapshot["LAST_SAYS_YES"]);
            Assert.False(snapshot["NEVER_FIRED"]);
            Assert.False(snapshot["NEVER_FIRED_EITHER"]);
        }

        [Fact]
        public void DurationRuleIsDueOnceItsDaysHavePassed()
        {
            // "yyyy-M-d" writes month and day without leading zeros; DateTime.Today is local time.
            string DaysAgo(int days) => DateTime.Today.AddDays(-days).ToString("yyyy-M-d");
            var snapshot = Evaluate(
                new[] { Rule("OLD", "duration", "30D"), Rule("RECENT", "duration", "30D"), Rule("NEVER", "duration", "30D") },
                Detail("OLD", 1, lastSurveyShown: DaysAgo(30)), Detail("RECENT", 1, lastSurveyShown: DaysAgo(29)), Detail("NEVER", 1));

            Assert.True(snapshot["OLD"]);
            // A survey shown 29 days ago leaves no entry at all, rather than false, so the check
            // is ContainsKey.
            Assert.False(snapshot.ContainsKey("RECENT"));
            // A duration rule whose survey was never shown gives false, not due.
            Assert.False(snapshot["NEVER"]);
        }

        /// <summary>
        /// A service whose survey count request fails, as InsightsServiceController reports it: null.
        /// </summary>
        private sealed class CountsFailService : IInsightsServiceController
        {
            public IHttpClient HttpClient => null;
            public Task<string> GetClientIpAsync(CancellationToken cancellationToken) => Task.FromResult<string>(null);
            /// <summary>
            /// The count request fails the way the summary above describes, giving null.
            /// </summary>
            public Task<EventDetailsResponse> GetUserEventCount(string userId, string eventName, CancellationToken cancellationToken) => Task.FromResult<EventDetailsResponse>(null);
            public Task<EventDetailsResponse> GetNPSRules(CancellationToken cancellationToken) =>
                Task.FromResult(new EventDetailsResponse { NPS = new NPS { Rules = new[] { Rule("SAVED", "count", "4") } } });
            public Task<EventDetailsResponse> UpdateEventCount(DorraRio.Shared.Shared.EventCount eventCount, string userId, CancellationToken cancellationToken) => Task.FromResult<EventDetailsResponse>(null);
            /// <summary>
            /// A sync that always fails keeps the test from uploading anything.
            /// </summary>
            public Task<bool> SyncAllLogFileAsync(IFileCache fileCache) => Task.FromResult(false);
        }

        private sealed class CountsFailContext : AnalyticsContext
        {
            public CountsFailContext(IAutoTrackingOptions options)
                : base(new CountsFailService(), new InsightsFileCache(), new DeviceEventTracker(new SystemInfo(), options), "u-counts-fail")
            {
            }

            public override IPerformanceValues GetPerformanceValues() => null;
        }

        [Fact]
        public void SurveyLoadFailureStillWritesTheSessionStart()
        {
            // ShouldTrackNPS loads the rules and the counts at start; the hour-long sync interval
            // keeps the timer from running during the test.
            using var context = new CountsFailContext(new AutoTrackingOptions { ShouldTrackSession = true, ShouldTrackNPS = true, autoSyncInterval = 3600 });
            var lines = WaitFor(() => ReadLines(LogFile), found => found.Count >= 4);
            Assert.Equal(new[] { "SESSION_START", "DEVICE_INFO" }, EventNames(lines.Take(2)));
            // With the counts missing, SAVED's rule cannot be met, so no dialog is shown.
            Assert.False(context.showNPSDialogBasedOnRules("SAVED"));
        }

        [Fact]
        public void EventCountMapAddsUpAnEventListedTwice()
        {
            // TWICE appears twice and its counts add up: 2 + 3 = 5.
            var map = new NPSController(null, new NPSFileCache()).UpdateEventCountMap(
                new EventDetailsResponse { Details = new[] { Detail("TWICE", 2), Detail("ONCE", 4), Detail("TWICE", 3) } });

            Assert.Equal(5, map["TWICE"]);
            Assert.Equal(4, map["ONCE"]);
        }

        [Fact]
        public async Task OfflineSurveyFileReadsBackRulesCountsAndMap()
        {
            var controller = new NPSController(null, new NPSFileCache());
            var rules = new EventDetailsResponse { NPS = new NPS { IsNPSEnabled = "true", Rules = new[] { Rule("SAVED", "count", "4") } } };
            var counts = new EventDetailsResponse { Details = new[] { Detail("SAVED", 8, displayedAt: 4) } };

            // true writes the rules response and false the counts response; ReadNPSRulesFromFile
            // reads them back by index 0 and 1.
            await controller.WriteNPSRulesToFile(rules, true);
            await controller.WriteNPSRulesToFile(counts, false);
            await controller.WriteUserCountToFile(new Dictionary<string, int> { { "SAVED", 9 } });

            // Compared as serialized JSON, so every field must round trip through the file.
            Assert.Equal(JsonConvert.SerializeObject(rules), JsonConvert.SerializeObject(await controller.ReadNPSRulesFromFile(0)));
            Assert.Equal(JsonConvert.SerializeObject(counts), JsonConvert.SerializeObject(await controller.ReadNPSRulesFromFile(1)));
            Assert.Equal(new Dictionary<string, int> { { "SAVED", 9 } }, await controller.ReadUserCountFromFile());
            Assert.False(controller.DoesNPSFileExist());
        }

        [Fact]
        public async Task ServiceErrorTakesCodeMessageAndFieldsFromTheBody()
        {
            var json = new HttpResponseMessage(HttpStatusCode.BadRequest)
            {
                Content = new StringContent("{\"errorcode\":\"E_INPUT\",\"code\":\"C_INPUT\",\"message\":\"bad input\",\"field\":\"name\"}")
            };
            // errorcode becomes ErrorCode and message becomes Message; code and field go into
            // Data; StatusCode is the response's number.
            var error = await InvalidServiceOperationException.FromResponse(json);
            Assert.Equal("E_INPUT", error.ErrorCode);
            Assert.Equal("bad input", error.Message);
            Assert.Equal(400, error.StatusCode);
            Assert.Equal("name", error.Data["field"]);
            Assert.Equal("C_INPUT", error.Data["code"]);

            var codeOnly = await InvalidServiceOperationException.FromResponse(
                new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("{\"code\":\"C_ONLY\"}") });
            // With no errorcode in the body, code is used as the ErrorCode.
            Assert.Equal("C_ONLY", codeOnly.ErrorCode);

            var text = await InvalidServiceOperationException.FromResponse(
                new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("gateway down") });
            // A body that isn't JSON becomes the message as it is.
            Assert.Equal("gateway down", text.Message);
            Assert.Equal(502, text.StatusCode);
        }

        /// <summary>
        /// Notes each request; with no handler behind it, it answers OK itself.
        /// </summary>
        private sealed class Recorder : DelegatingHandler
        {
            private readonly string name;
            private readonly List<string> seen;

            public Recorder(string name, List<string> seen)
            {
                this.name = name;
                this.seen = seen;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                seen.Add(name + " " + request.Method);
                // With no inner handler, this Recorder ends the chain itself, so no request leaves
                // the process.
                return InnerHandler == null ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)) : base.SendAsync(request, cancellationToken);
            }
        }

        [Fact]
        public async Task CatalystClientSendsThroughTheGivenHandlers()
        {
            var seen = new List<string>();
            using var client = new CatalystClient(new Recorder("inner", seen), "app", new Recorder("first", seen), new Recorder("second", seen));
            using var response = await client.PutAsync(new Uri("https://upload.example/file"), new StringContent("log"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The given handlers run in the order given, and the first argument runs last, just
            // before the answer.
            Assert.Equal(new[] { "first PUT", "second PUT", "inner PUT" }, seen);
        }

        [Fact]
        public async Task HeadersAndUrisAreBuiltEscapedAndReadBack()
        {
            var product = HttpHeaderExtensions.CreateProductInfoHeader("My App (beta)!", "1.0, rc#1");
            // Spaces, parentheses, "!", "," and "#" are dropped; letters, digits and dots are
            // kept.
            Assert.Equal("MyAppbeta", product.Product.Name);
            Assert.Equal("1.0rc1", product.Product.Version);

            var request = new HttpRequestMessage();
            request.Headers.AppendPagedRange(50, 100);
            // The first argument is the page size and the second the first item: 100 to 100 + 50 -
            // 1 = 149.
            Assert.Equal("items=100-149", request.Headers.Range.ToString());

            // Keys and values are escaped (space as %20, & as %26, = as %3D) and pairs are joined
            // with &.
            Assert.Equal("q=a%20b&k%26=x%3Dy", UriUtils.GetQueryString(new Dictionary<string, string> { { "q", "a b" }, { "k&", "x=y" } }));
            // A second query is joined with & after an existing ?, and its own leading ? is
            // dropped; a path with no query gets a ?.
            Assert.Equal("/a?x=1&y=2", UriUtils.AppendQuery("/a?x=1", "?y=2"));
            Assert.Equal("/a?y=2", UriUtils.AppendQuery("/a", "y=2"));

            var message = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") };
            message.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"v1\"");
            var response = await new DorraRioHttpResponse().Initialize(message);
            Assert.Equal("\"v1\"", response.Headers["ETag"]);
            // Content headers are read back too; StringContent sets this Content-Type by default.
            Assert.Equal("text/plain; charset=utf-8", response.Headers["Content-Type"]);
        }

        [Fact]
        public void EndpointsGiveEachEnvironmentItsHosts()
        {
            // Dev uses the stage token host with its own service host under insights/v1; Qa shares
            // Stage's hosts; Prod has its own.
            var expected = new Dictionary<ApplicationEnvironment, (string token, string service)>
            {
                { ApplicationEnvironment.Dev, ("https://stage.auth.example/oauth/token", "https://dev.api.example/insights/v1/") },
                { ApplicationEnvironment.Qa, ("https://stage.auth.example/oauth/token", "https://stage.api.example/insights/clients/v1/") },
                { ApplicationEnvironment.Stage, ("https://stage.auth.example/oauth/token", "https://stage.api.example/insights/clients/v1/") },
                { ApplicationEnvironment.Prod, ("https://auth.example/oauth/token", "https://api.example/insights/clients/v1/") },
            };
            foreach (var environment in expected)
            {
                var endpoints = Endpoints.GetEndpoints(environment.Key);
                Assert.Equal(environment.Value, (endpoints.AuthenticationAPI.ToString(), endpoints.InsightsAPI.ToString()));
            }
            // An environment value outside the enum throws NotImplementedException.
            Assert.Throws<NotImplementedException>(() => Endpoints.GetEndpoints((ApplicationEnvironment)99));
        }

        [Fact]
        public void OrientationTextsAndEventTimestampsAreWrittenAsTheLogExpects()
        {
            Assert.Equal("LANDSCAPE", DeviceOrientation.Landscape.JSONValue());
            Assert.Equal("PORTRAIT", DeviceOrientation.Portrait.JSONValue());
            // Unknown and Other both write an empty text.
            Assert.Equal("", DeviceOrientation.UnKnown.JSONValue());
            Assert.Equal("", DeviceOrientation.Other.JSONValue());

            var written = JsonConvert.SerializeObject(new Event { EventName = "TIMED", TimeOfEvent = DateTimeOffset.FromUnixTimeMilliseconds(1500) });
            // TimeOfEvent is written as timestamp in Unix milliseconds and reads back to the same
            // instant.
            Assert.Contains("\"timestamp\":1500", written);
            Assert.Equal(1500, JsonConvert.DeserializeObject<Event>(written).TimeOfEvent.ToUnixTimeMilliseconds());
        }
    }
}
