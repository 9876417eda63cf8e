/*
 * Runs each job of the SDK end to end. A test starts a context through StartContext, waits until
 * the log file holds enough JSON lines, and then checks those lines, the counts the service
 * stored, or the lines the service received. The log file, the upload folder and the service are
 * shared by all tests, so uploaded lines are picked out by session id or user id. User ids whose
 * survey counts are read back get a fresh Guid, so counts from earlier runs don't add in. A
 * tracked session's log opens with four start lines, which is why later checks skip four lines or
 * wait for four plus the events they add.
 */
using DorraRio.Events;
using DorraRio.Interface;
using DorraRio.NETStandard;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorraRio.Tests
{
    /// <summary>
    /// One test a job of the SDK, started as an app starts it: new DorraRioContext(client, options, userId).
    /// </summary>
    public class JobTests : SdkTest
    {
        /// <summary>
        /// The four lines a tracked session starts with, in this order. NETWORK stands for
        /// NETWORK_ON or NETWORK_OFF, which AssertStartLines folds to it before comparing.
        /// </summary>
        private static readonly string[] StartEvents = { "SESSION_START", "DEVICE_INFO", "NETWORK", "BATTERY_STATUS" };

        /// <summary>
        /// Checks only the first four lines: their names in order, and that each carries the given
        /// session id and the given user id under insightsUid. With fewer than four lines the name
        /// sequences differ and the assert fails.
        /// </summary>
        private static void AssertStartLines(List<JObject> lines, string sessionId, string userId)
        {
            var names = EventNames(lines.Take(4)).Select(name => name.StartsWith("NETWORK_") ? "NETWORK" : name);
            Assert.Equal(StartEvents, names);
            Assert.All(lines.Take(4), line => Assert.Equal(sessionId, (string)line["sessionId"]));
            Assert.All(lines.Take(4), line => Assert.Equal(userId, (string)line["insightsUid"]));
        }

        [Fact]
        public void StartWritesSessionStartLines()
        {
            using var context = StartContext("u-start");
            var lines = WaitForLog(found => found.Count >= 4);

            Assert.NotNull(context.SessionId);
            AssertStartLines(lines, context.SessionId, "u-start");
            var prettyName = File.ReadAllLines("/etc/os-release").First(line => line.StartsWith("PRETTY_NAME=")).Substring(12).Trim('"');
            Assert.Equal(prettyName, (string)lines[1]["os"]);
            Assert.Equal(Environment.OSVersion.Version.ToString(), (string)lines[1]["osVersion"]);
            // Which of the two names appears depends on the machine's network state, so either is
            // accepted.
            Assert.Contains((string)lines[2]["event"], new[] { "NETWORK_ON", "NETWORK_OFF" });
            Assert.NotNull(lines[3]["batteryStatus"]);
        }

        [Fact]
        public void AutoSyncTimerUploadsTheLogUntilDisposed()
        {
            // Auto sync runs every second here, so the wait ends once the service has received a
            // line of this session.
            using (var context = StartContext("u-timer", syncSeconds: 1))
            {
                var sessionId = context.SessionId;
                WaitFor(InsightsService.UploadedLines, uploaded => uploaded.Any(line => (string)line["sessionId"] == sessionId));
            }

            // This context is disposed right after it starts. After 2.5 seconds, more than two
            // sync intervals, the log must still hold exactly its four start lines; a sync that
            // still ran would have taken them out of the log, as SyncLogFileUploadsTheLog shows.
            StartContext("u-disposed", syncSeconds: 1).Dispose();
            Thread.Sleep(2500);
            Assert.Equal(4, ReadLines(LogFile).Count);
        }

        [Fact]
        public async Task CustomEventsCarryTimeSessionAndGlobalAttributes()
        {
            using var context = StartContext("u-events");
            context.SetGlobalAttributes(new Dictionary<string, JToken> { { "team", "first" }, { "screen", "global" } });
            // The second call sets team again, but the asserts below expect "first" on every line,
            // so a key that is already set keeps its value.
            context.SetGlobalAttributes(new Dictionary<string, JToken> { { "team", "second" } });
            // Each custom line's timestamp must fall between this time and the time of the check.
            var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            var own = new Event { EventName = "OWN" };
            // The event's own screen must win over the global one (see the asserts on custom[0]
            // and custom[1]).
            own.AdditionalProperties["screen"] = "own";
            await context.AddEventAsync(own);
            await context.AddEventsAsync(new List<IEvent> { new Event { EventName = "BATCH_1" }, new Event { EventName = "BATCH_2" } });

            // 7 is the 4 start lines plus the 3 custom events; Skip(4) leaves the custom ones.
            var custom = WaitForLog(found => found.Count >= 7).Skip(4).ToList();
            Assert.Equal(new[] { "OWN", "BATCH_1", "BATCH_2" }, EventNames(custom));
            Assert.All(custom, line =>
            {
                Assert.Equal(context.SessionId, (string)line["sessionId"]);
                Assert.InRange((long)line["timestamp"], before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                Assert.Equal("first", (string)line["team"]);
                Assert.Equal("u-events", (string)line["insightsUid"]);
            });
            Assert.Equal("own", (string)custom[0]["screen"]);
            Assert.Equal("global", (string)custom[1]["screen"]);
        }

        [Fact]
        public async Task ManualSessionStartsEndsAndTakesANewUserId()
        {
            // The first count rule's event is used so that the later check can read its count back
            // from the service.
            var eventName = (string)InsightsService.Rules.First(rule => (string)rule["ruleType"] == "count")["eventName"];
            var uid = "u-manual-" + Guid.NewGuid().ToString("N");
            // With session tracking off, the constructor starts no session, so there is no session
            // id yet.
            using var context = StartContext("u-first", session: false, nps: true);
            Assert.Null(context.SessionId);

            // The user id is set before the start so the start lines already carry it.
            context.SetUserIdForSession(uid);
            // The extra events given to the start are written after the four start lines.
            await context.LogSessionStart(new List<IEvent> { new Event { EventName = "PLATFORM_READY" } });
            var sessionId = context.SessionId;
            await context.AddEventAsync(new Event { EventName = eventName });
            // 6 is the 4 start lines plus PLATFORM_READY and the rule event.
            var lines = WaitForLog(found => found.Count >= 6);
            AssertStartLines(lines, sessionId, uid);
            Assert.Equal(new[] { "PLATFORM_READY", eventName }, EventNames(lines.Skip(4)));

            // The end syncs by itself, so its lines are read where the upload took them, and the
            // survey counts go back under the session's user id.
            await context.LogSessionEnd();
            Assert.Null(context.SessionId);
            var uploaded = InsightsService.UploadedLines().Where(line => (string)line["sessionId"] == sessionId).ToList();
            Assert.Equal("SESSION_END", (string)uploaded.Last()["event"]);
            // The single AddEventAsync of the rule event makes the stored count 1 for this fresh
            // uid.
            Assert.Equal(1, InsightsService.StoredCount(await InsightsService.EventDetails(uid), eventName));

            // A second end with no session open writes nothing, so the log stays empty.
            await context.LogSessionEnd();
            Assert.Empty(ReadLines(LogFile));

            // A new user id and a new start give fresh start lines under that id.
            context.SetUserIdForSession("u-next");
            await context.LogSessionStart();
            AssertStartLines(WaitForLog(found => found.Count >= 4), context.SessionId, "u-next");
        }

        [Fact]
        public void IdleTimeoutEndsTheSessionOnce()
        {
            // _idleTimeInterval is static and private, so it is set through reflection to 1 and
            // restored in the finally block, or every later test would run with the short idle
            // time.
            var idleSeconds = typeof(AnalyticsContext).GetField("_idleTimeInterval", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var interval = idleSeconds.GetValue(null);
            idleSeconds.SetValue(null, 1);
            try
            {
                var uid = "u-idle-" + Guid.NewGuid().ToString("N");
                // The end syncs the log away, so lines are gathered from both the uploads and what
                // is left in the log, filtered to this test's uid.
                List<JObject> Lines() => InsightsService.UploadedLines().Concat(ReadLines(LogFile)).Where(line => (string)line["insightsUid"] == uid).ToList();
                using var context = StartContext(uid);
                // Waits until the session end has been written and the log file is gone, that is,
                // the sync after the end has finished.
                WaitFor(Lines, lines => lines.Any(line => (string)line["event"] == "SESSION_END") && !File.Exists(LogFile));
                Assert.Null(context.SessionId);

                // An event after the end starts the idle timer again; it must not end a second session.
                context.LogException("stack", "after the session");
                WaitFor(Lines, lines => lines.Any(line => (string)line["event"] == "DIAGNOSTICS") && !File.Exists(LogFile));
                // Exactly one SESSION_END: the idle timer started again by the DIAGNOSTICS line
                // must not end a second session.
                Assert.Single(Lines(), line => (string)line["event"] == "SESSION_END");
            }
            finally
            {
                idleSeconds.SetValue(null, interval);
            }
        }

        [Fact]
        public void LogExceptionWritesDiagnosticsWithMemory()
        {
            // Without a session there are no start lines, so the diagnostics line is the only line
            // in the log.
            using var context = StartContext("u-exception", session: false);
            try
            {
                throw new InvalidOperationException("disk full");
            }
            catch (Exception ex)
            {
                context.LogException(ex);
            }

            var line = WaitForLog(found => found.Count >= 1).Single();
            Assert.Equal("DIAGNOSTICS", (string)line["event"]);
            Assert.Equal("EXCEPTION", (string)line["group"]);
            Assert.Equal("disk full", (string)line["EXCEPTION_MESSAGE"]);
            Assert.Contains("InvalidOperationException", (string)line["EXCEPTION_STACKTRACE"]);
            // The exception is thrown in this method, so the method name shows up in the stack
            // trace.
            Assert.Contains(nameof(LogExceptionWritesDiagnosticsWithMemory), (string)line["EXCEPTION_STACKTRACE"]);
            var memTotal = File.ReadAllLines("/proc/meminfo").First(text => text.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
            // MemTotal is in kB; integer division by 1024 gives whole Mb, e.g. 16384256 kB gives
            // 16000Mb.
            Assert.Equal(long.Parse(memTotal) / 1024 + "Mb", (string)line["SYSTEM_TOTAL_MEMORY"]);
            Assert.Matches("^[0-9]+Mb$", (string)line["SYSTEM_AVAILABLE_MEMORY"]);
        }

        [Fact]
        public void DebugLogWritesFileAndRaisesOnLogReceived()
        {
            var received = new List<string>();
            // The handler and EnableFileLogging are static, so both are undone in the finally
            // block, or they would carry into later tests.
            EventHandler<string> handler = (sender, message) => received.Add(message);
            Logger.Instance.OnLogReceived += handler;
            Logger.EnableFileLogging = true;
            try
            {
                using var context = StartContext("u-debug", session: false);
                // Logged while the context is still open, after its start has written "Insights
                // SDK Initialized" to the debug file.
                Logger.Instance.Log("debug probe", System.Diagnostics.TraceEventType.Warning);
            }
            finally
            {
                Logger.EnableFileLogging = false;
                Logger.Instance.OnLogReceived -= handler;
            }

            var lines = ReadLines(Path.Combine(AnalyticsFolder, "TDCAFLogs_Debug.txt"));
            Assert.Contains(lines, line => ((string)line["message"]).Contains("Insights SDK Initialized"));
            var probe = lines.Single(line => (string)line["message"] == "debug probe");
            Assert.Equal("Warning", (string)probe["type"]);
            // The debug file's timestamp is written as "yyyy-MM-dd HH:mm:ss", with no time zone.
            Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", (string)probe["timestamp"]);
            Assert.Contains("debug probe", received);
        }

        [Fact]
        public void ApiKeyClientRejectsWhitespaceKey()
        {
            // A key that is only whitespace counts as missing and throws ArgumentNullException
            // naming appKey, not ArgumentException.
            var error = Assert.Throws<ArgumentNullException>(() => new DorraRioHttpClient("   ", "app"));
            Assert.Equal("appKey", error.ParamName);
        }

        [Fact]
        public async Task SyncLogFileUploadsTheLog()
        {
            using var context = StartContext("u-upload");
            await context.AddEventAsync(new Event { EventName = "UPLOAD_PROBE" });
            // Waiting for the fifth line makes sure the probe is in the log before the sync.
            WaitForLog(found => found.Count >= 5);

            Assert.True(await context.SyncLogFile());

            Assert.False(File.Exists(LogFile));
            // After a successful sync neither the log nor a waiting copy in the upload folder is
            // left.
            Assert.Empty(Directory.GetFiles(UploadFolder));
            var uploaded = EventNames(InsightsService.UploadedLines().Where(line => (string)line["sessionId"] == context.SessionId));
            Assert.Equal(new[] { "SESSION_START", "DEVICE_INFO" }, uploaded.Take(2));
            Assert.Equal("UPLOAD_PROBE", uploaded.Last());
        }

        [Fact]
        public async Task SurveyRulesDecideTheDialogAndCountsGoBack()
        {
            var rule = InsightsService.Rules.First(candidate => (string)candidate["ruleType"] == "count");
            var eventName = (string)rule["eventName"];
            var triggerPoint = int.Parse((string)rule["triggerPoint"]);
            var uid = "u-survey-" + Guid.NewGuid().ToString("N");
            // The count is seeded to exactly triggerPoint before the context starts, so with no
            // survey shown yet the rule is due, as in RuleTests.
            await InsightsService.EventDetails(uid, new JObject { ["uid"] = uid, ["eventName"] = eventName, ["count"] = triggerPoint });

            using var context = StartContext(uid, nps: true);
            // Waits for the start lines before the rules are asked.
            WaitForLog(found => found.Count >= 4);
            Assert.True(context.showNPSDialogBasedOnRules(eventName));
            Assert.False(context.showNPSDialogBasedOnRules("NO_RULE_EVENT"));

            await context.displayDialog(new DisplayDialogEvent { feature = eventName });
            await context.logNPSScore(9);
            await context.logNPSFeedback("clear");
            await context.closeDialog(new CloseDialogEvent { feature = eventName });
            // Skip(4) leaves only the four survey lines.
            var survey = ReadLines(LogFile).Skip(4).ToList();
            Assert.Equal(new[] { "NPS_DIALOG_DISPLAY", "USER_RESPONSE", "USER_FEEDBACK", "NPS_DIALOG_CLOSE" }, EventNames(survey));
            Assert.All(survey, line => Assert.Equal("NPS_SURVEY", (string)line["group"]));
            Assert.Equal(eventName, (string)survey[0]["feature"]);
            Assert.Equal(9, (int)survey[1]["npsSurveyScore"]);
            Assert.Equal("clear", (string)survey[2]["npsSurveyFeedback"]);

            await context.AddEventAsync(new Event { EventName = eventName });
            await context.AddEventAsync(new Event { EventName = eventName });
            await context.SyncLogFile();
            // The two events are sent as growth of 2 on top of the seeded triggerPoint.
            Assert.Equal(triggerPoint + 2, InsightsService.StoredCount(await InsightsService.EventDetails(uid), eventName));

            // A later sync sends only what grew since the last one.
            await context.AddEventAsync(new Event { EventName = eventName });
            await context.SyncLogFile();
            Assert.Equal(triggerPoint + 3, InsightsService.StoredCount(await InsightsService.EventDetails(uid), eventName));
        }

        [Fact]
        public void TrackIpLogsTheAddressTheServiceReports()
        {
            using var context = StartContext("u-ip", ip: true);
            var lines = WaitForLog(found => found.Any(line => (string)line["event"] == "USER_IP"));
            var userIp = lines.First(line => (string)line["event"] == "USER_IP");
            // The service reports the connection's address mapped to IPv4, and the test connects
            // from this machine, so it is the loopback address.
            Assert.Equal("127.0.0.1", (string)userIp["ip"]);
            Assert.Equal(context.SessionId, (string)userIp["sessionId"]);
        }

        [Fact]
        public async Task ClientCredentialsUploadAndWrongSecretKeepsTheLog()
        {
            // No user id is given here. With the right client id and secret, the token request
            // succeeds and the upload goes through.
            using (var context = StartContext(null, client: new DorraRioHttpClientV1(InsightsService.ClientId, InsightsService.ClientSecret, "LocalApp", ApplicationEnvironment.Stage).AddUserAgent("LocalApp", "1.0")))
            {
                await context.AddEventAsync(new Event { EventName = "V1_PROBE" });
                WaitForLog(found => found.Count >= 5);
                Assert.True(await context.SyncLogFile());
                Assert.Contains(InsightsService.UploadedLines(), line => (string)line["sessionId"] == context.SessionId && (string)line["event"] == "V1_PROBE");
            }

            using (var context = StartContext(null, client: new DorraRioHttpClientV1(InsightsService.ClientId, "wrong-secret", "LocalApp", ApplicationEnvironment.Stage)))
            {
                await context.AddEventAsync(new Event { EventName = "V1_REFUSED" });
                WaitForLog(found => found.Count >= 5);
                // A wrong secret gets no token, so the sync fails and reports false.
                Assert.False(await context.SyncLogFile());
                // The log then waits as exactly one file in the upload folder, still holding the
                // refused event.
                var waiting = Directory.GetFiles(UploadFolder).Single();
                Assert.Contains(ReadLines(waiting), line => (string)line["event"] == "V1_REFUSED");
            }
        }
    }
}
