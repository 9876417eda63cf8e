/*
 * Records analytics events for one app session at a time and uploads them, with survey (NPS)
 * counting layered on top. The constructor wires the device tracker's app-state and raised-event
 * callbacks and starts a one-shot sync timer. A session can open when SessionId is null and an
 * event, a foreground change or a manual call arrives; it ends on backgrounding, a manual end or
 * the idle timer, which every recorded event restarts. Each end clears SessionId and calls
 * SyncAnalyticsData, which pushes survey counts (or saves them to files while offline) and then
 * uploads the cached log files. Survey rules and per-event counts load at session start, and
 * counting happens only when a user id was given and the tracker's options enable NPS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Timers;
using System.Threading.Tasks;
using DorraRio.Constants;
using DorraRio.Events;
using DorraRio.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorraRio
{
    public abstract class AnalyticsContext : IDisposable , IAnalyticsContext, INPSEvents
    {
        private readonly IInsightsServiceController serviceController;
        private readonly INPSController npsController;
        /// <summary>
        /// Cache of recorded events; it is handed to EventsController, and SyncAnalyticsData
        /// uploads what it holds.
        /// </summary>
        private readonly IFileCache fileCache;
        /// <summary>
        /// Seconds between automatic syncs. initialize replaces the 240 default with the tracker's
        /// option before the sync timer is created.
        /// </summary>
        private int autoSyncInterval = 240;
        private Timer _autoSyncTimer; // For timer based triggers
        private Timer _idleTimer;
        /// <summary>
        /// Idle seconds before a session is ended: 1800 becomes a 1,800,000 ms timer, thirty
        /// minutes.
        /// </summary>
        private static int _idleTimeInterval = 1800;
        /// <summary>
        /// Key under which the user id sits in the session attributes. The lookups fall back to
        /// "userId" when it is null, and SetUserIdForSession then does nothing.
        /// </summary>
        public string USER_ID_KEY = "insightsUid";

        /// <summary>
        /// Survey rules and the backend's per-user counts from the last load, kept so that an
        /// offline sync can write them to files.
        /// </summary>
        private EventDetailsResponse npsRules;
        private EventDetailsResponse eventCountResponse;
        /// <summary>
        /// Copy of the counts as last known to the service, sent next to the current counts. It is
        /// copied, not shared, so later increments to eventCountMap leave it unchanged.
        /// </summary>
        private Dictionary<string, int> eventCountFromBackend; 

        protected readonly IDeviceEventTracker deviceEventTracker;
        private readonly string userId;

        public abstract IPerformanceValues GetPerformanceValues();


        internal IEventsController SessionEventsController { get; private set; }
        public string ApplicationName { get; set; }

        /// <summary>
        /// Reads through to the events controller, so it is null between sessions.
        /// </summary>
        public string  SessionId { get => SessionEventsController.SessionId;  }

        /// <summary>
        /// Throws for a null service controller, file cache or tracker. A null userId is allowed
        /// and turns off every survey load and count below. The survey controller is built here
        /// with its own file cache, not the one passed in.
        /// </summary>
        protected AnalyticsContext(IInsightsServiceController serviceController, IFileCache fileCache, 
                                    IDeviceEventTracker deviceEventTracker, string userId)
        {
            if (serviceController == null)
                throw new ArgumentNullException("serviceController");

            if (fileCache == null)
                throw new ArgumentNullException("fileCache");

            if (deviceEventTracker == null)
                throw new ArgumentNullException("deviceEventTracker");

            this.serviceController = serviceController;
            this.fileCache = fileCache;
            this.deviceEventTracker = deviceEventTracker;
            npsController = new NPSController(serviceController, new NPSFileCache());
            this.userId = userId;
            initialize();

        }

        /// <summary>
        /// The sync interval must be read before StartSyncTimer, because the interval is only
        /// applied when the timer is created. The count and dialog maps start empty so that lookups
        /// work even when survey loading is off or fails.
        /// </summary>
        private void initialize()
        {
            
            SessionEventsController = new EventsController(fileCache);
            SessionEventsController.OnEventRecorded += OnEventRecorded;
            // Start device event tracker
            deviceEventTracker.StartAutoTracking();
            autoSyncInterval = deviceEventTracker.AutoTrackingOptions.autoSyncInterval;
            StartSyncTimer();

            deviceEventTracker.OnAppStateChanged += OnAppStateChanged;
            deviceEventTracker.DeviceDidRaiseEvent += DeviceDidRaiseEvent;

            SessionEventsController.eventCountMap = new Dictionary<String, int>();
            SessionEventsController.showNPSDialog = new Dictionary<String, bool>();
            this.SessionEventsController.AdditionalProperties = new Dictionary<string, JToken>
                                                {
                                                    { USER_ID_KEY,userId}
                                                };

            Logger.Instance.Log("***************** Insights SDK Initialized **************",TraceEventType.Information);
            Logger.Instance.Log($"INSIGHTS_SDK_VERSION : {deviceEventTracker.
                SystemInformation.InsightsSdkVersion}, INTEGRATED_CLIENT_VERSION :" +
                $" {deviceEventTracker.SystemInformation.IntegratedClientVersion}",TraceEventType.Information);
            Logger.Instance.Log(deviceEventTracker.AutoTrackingOptions.GetOptionsAsString(),TraceEventType.Information);

            // Opens the first session only if automatic session tracking is on; otherwise
            // LogSessionStart or a device event opens it.
            RecordSessionStart();
        }

        /// <summary>
        /// Does nothing while a session is open, so repeated calls from events and state changes
        /// share one id. With force, a session opens even when automatic session tracking is off:
        /// DeviceDidRaiseEvent and LogSessionStart force it, while AddEventAsync, AddEventsAsync
        /// and foreground changes do not.
        /// </summary>
        private async Task RecordSessionStart(List<IEvent> platformEvents = null, bool force = false)
        {
            if (SessionEventsController.SessionId == null)
            {
                // Both operands are plain flags, so the non-short-circuit | simply means either
                // condition.
                if (deviceEventTracker.AutoTrackingOptions.ShouldTrackSession | force)
                {
                    SessionEventsController.SessionId = Guid.NewGuid().ToString();
                    await logStartUpEvents(platformEvents);
                    // The first session creates the idle timer here; before that, ResetIdleTimer
                    // has nothing to restart.
                    StartIdleTimer();
                }
            }
        }

        /// <summary>
        /// Loads survey data, then writes the start batch. Each half has its own catch, so a
        /// failure in the first does not stop the second, and errors go only to the console.
        /// </summary>
        private async Task logStartUpEvents(List<IEvent> platformEvents)
        {
            try
            {
                Logger.Instance.Log("logStartUpEvents",TraceEventType.Information);

                if (userId != null && deviceEventTracker.AutoTrackingOptions.ShouldTrackNPS)
                {
                    // The id sent to the service is the one held in the attributes, which
                    // SetUserIdForSession may have replaced, not the constructor's value.
                    string uidKey = USER_ID_KEY != null ? USER_ID_KEY : "userId";
                    SessionEventsController.AdditionalProperties.TryGetValue(uidKey, out var userId);
                    if (await Reachable.IsInternetAvailableAsync())
                    {
                        // Online: rules and this user's counts come from the service.
                        npsRules = await npsController.GetNPSRules();
                        eventCountResponse = await npsController.GetUsersEventCount(userId);
                        SessionEventsController.eventCountMap = npsController.UpdateEventCountMap(eventCountResponse);
                    }
                    else
                    {
                        // Offline: uses the values that the offline branch of SyncAnalyticsData
                        // writes to files.
                        npsRules = await npsController.ReadNPSRulesFromFile(0);
                        eventCountResponse = await npsController.ReadNPSRulesFromFile(1);
                        SessionEventsController.eventCountMap = await npsController.ReadUserCountFromFile();
                    }
                    // The snapshot is taken before the session-start increment below. If the
                    // service reports 5 starts, the baseline stays 5 and eventCountMap becomes 6.
                    eventCountFromBackend = new Dictionary<string, int>(SessionEventsController.eventCountMap);
                    // Dialog decisions are fixed once per session from the loaded rules and
                    // counts; showNPSDialogBasedOnRules only reads them.
                    SessionEventsController.showNPSDialog = npsController.EvaluateNPSSnapshot(npsRules, eventCountResponse);
                    // Only names the service already counts are incremented; an absent key stays
                    // absent.
                    if (SessionEventsController.eventCountMap.TryGetValue(EventValue.SessionStart, out int existingEventCount))
                    {
                        SessionEventsController.eventCountMap[EventValue.SessionStart] = existingEventCount + 1;
                    }
                }
            }
            catch(Exception ex) { Console.WriteLine(ex.ToString()); }
            // A survey load that fails leaves the session's start events to be written all the same.
            try
            {
                SessionStartEvent sessionStart = new SessionStartEvent(deviceEventTracker.SystemInformation);
                DeviceInfoEvent deviceEvent = new DeviceInfoEvent(deviceEventTracker.SystemInformation);
                ConnectivityEvent networkEvent = new ConnectivityEvent(deviceEventTracker.SystemInformation);
                BatteryEvent batteryEvent = new BatteryEvent(deviceEventTracker.SystemInformation);
                List<IEvent> events = new List<IEvent>(){ sessionStart, deviceEvent, networkEvent, batteryEvent};
                if (deviceEventTracker.AutoTrackingOptions.ShouldTrackIp) {
                    string loggedIp = deviceEventTracker.SystemInformation.UserIp;
                    await SyncUserIp();
                    // SyncUserIp already logs an address that changed, as the session id is set.
                    if (deviceEventTracker.SystemInformation.UserIp != null && deviceEventTracker.SystemInformation.UserIp == loggedIp) {
                        events.Add(new UserIpEvent(deviceEventTracker.SystemInformation.UserIp, deviceEventTracker.SystemInformation));
                    }
                }

                // Platform events from a foreground change go into the same batch, after the
                // built-in ones.
                if (platformEvents != null) platformEvents.ForEach(_event => events.Add(_event));

                await SessionEventsController.AddAsync(events);
            }
            catch(Exception ex) { Console.WriteLine(ex.ToString()); }
        }

        /// <summary>
        /// Writes network and battery snapshots and the stop event in one batch. Callers clear
        /// SessionId afterwards.
        /// </summary>
        private async Task RecordSessionEndEvent()
        {
            // Only an open session is ended, so a second idle timeout or a background change after
            // one writes no stop event.
            if (deviceEventTracker.AutoTrackingOptions.ShouldTrackSession && SessionEventsController.SessionId != null)
            {
                Event _event = new Event();
                _event.EventName = EventValue.SessionStop;
                _event.GroupName = EventValue.SessionGroup;
                
                ConnectivityEvent networkEvent = new ConnectivityEvent(deviceEventTracker.SystemInformation);
                BatteryEvent batteryEvent = new BatteryEvent(deviceEventTracker.SystemInformation);

                List<IEvent> events = new List<IEvent>() { networkEvent, batteryEvent, _event };

                await SessionEventsController.AddAsync(events);

                if (userId != null && deviceEventTracker.AutoTrackingOptions.ShouldTrackNPS)
                {
                    if (SessionEventsController.eventCountMap.TryGetValue(EventValue.SessionStop, out int existingEventCount))
                    {
                        SessionEventsController.eventCountMap[EventValue.SessionStop] = existingEventCount + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Device events always open a session, even with automatic session tracking off, before
        /// they are stored.
        /// </summary>
        private async void DeviceDidRaiseEvent(object sender, DeviceEventArg arg)
        {
            await RecordSessionStart(null, true);
            await SessionEventsController.AddAsync(arg.Events);
            Logger.Instance.Log("Custom event added",TraceEventType.Information);
            
        }

        /// <summary>
        /// Asks the service for the client address only when online. A non-null, changed address
        /// updates SystemInformation and is logged at once inside a session. The location count
        /// rises on every online call, changed or not: a loaded count of 2 becomes 3.
        /// </summary>
        private async Task SyncUserIp()
        {
            if (await Reachable.IsInternetAvailableAsync())
            {
                await Task.Run(async () => {
                    Logger.Instance.Log("Before Calling GetClientIpAsync",TraceEventType.Information);
                    string userIp = await serviceController.GetClientIpAsync(default(System.Threading.CancellationToken));
                    if (userIp != null)
                    {
                        if (!String.Equals(deviceEventTracker.SystemInformation.UserIp, userIp))
                        {
                            deviceEventTracker.SystemInformation.UserIp = userIp;
                            if (SessionEventsController.SessionId != null)
                            {
                                await SessionEventsController.AddAsync(new UserIpEvent(userIp, deviceEventTracker.SystemInformation));
                            }
                        }
                    }
                });
                if (userId != null && deviceEventTracker.AutoTrackingOptions.ShouldTrackNPS)
                {
                    if (SessionEventsController.eventCountMap.TryGetValue(EventValue.LocationEvent, out int existingEventCount))
                    {
                        SessionEventsController.eventCountMap[EventValue.LocationEvent] = existingEventCount + 1;
                    }
                }
            }   
        }

        /// <summary>
        /// Survey counts go first, log files second. The log upload runs whether or not the survey
        /// step ran, and its result is the return value. Online, counts saved by an earlier offline
        /// sync take priority over memory; offline, the rules, backend counts and current counts
        /// are written to files for that later use.
        /// </summary>
        private async Task<bool> SyncAnalyticsData()
        {
            if (userId != null && deviceEventTracker.AutoTrackingOptions.ShouldTrackNPS) {
                string uidKey = USER_ID_KEY != null ? USER_ID_KEY : "userId";
                SessionEventsController.AdditionalProperties.TryGetValue(uidKey, out var userId);
                if (await Reachable.IsInternetAvailableAsync())
                {
                    Dictionary<String, int> eventCountMap = new Dictionary<String, int>();
                    Dictionary<String, int> eventCount = new Dictionary<String, int>();
                    // File present: the baseline comes from the saved backend response and the
                    // current counts from the saved user counts.
                    if (npsController.DoesNPSFileExist())
                    {
                        EventDetailsResponse eventCountResponse = await npsController.ReadNPSRulesFromFile(1);
                        eventCount = npsController.UpdateEventCountMap(eventCountResponse);
                        eventCountMap = await npsController.ReadUserCountFromFile();
                    }
                    else
                    {
                        // No file: the baseline is the snapshot from session start and the current
                        // counts are the live map.
                        eventCount = eventCountFromBackend;
                        eventCountMap = SessionEventsController.eventCountMap;
                    }
                    await npsController.UpdateUsersEventCount(userId, eventCountMap, eventCount);
                    // The service now holds these counts, so the next sync sends only what grows
                    // from here.
                    eventCountFromBackend = new Dictionary<string, int>(eventCountMap);
                }
                else
                {
                    await npsController.WriteNPSRulesToFile(npsRules, true);
                    await npsController.WriteNPSRulesToFile(this.eventCountResponse, false);
                    await npsController.WriteUserCountToFile(SessionEventsController.eventCountMap);
                }
            }
            return await serviceController.SyncAllLogFileAsync(fileCache);
        }

        /// <summary>
        /// Returns false without any work when offline. The timers and session ends call
        /// SyncAnalyticsData directly instead.
        /// </summary>
        public async Task<bool> SyncLogFile()
        {
            if (!await Reachable.IsInternetAvailableAsync())
                return false;
            return await SyncAnalyticsData();
        }

        /// <summary>
        /// Manual start is allowed only when automatic session tracking is off; otherwise it logs
        /// an error and returns. It does nothing if a session is already open.
        /// </summary>
        public async Task LogSessionStart(List<IEvent> platformEvents = null)
        {
            Logger.Instance.Log("LogSessionStart",TraceEventType.Information);

            if (deviceEventTracker.AutoTrackingOptions.ShouldTrackSession)
            {
                Logger.Instance.Log("ShouldTrackSession already enabled",TraceEventType.Error);
                return;
            }

            await RecordSessionStart(platformEvents, true);
        }

        /// <summary>
        /// Manual end for the same mode. Unlike the automatic end, it writes only the stop event,
        /// without network and battery snapshots.
        /// </summary>
        public async Task LogSessionEnd()
        {
            Logger.Instance.Log("LogSessionEnd",TraceEventType.Information);
            if (deviceEventTracker.AutoTrackingOptions.ShouldTrackSession)
            {
                Logger.Instance.Log("ShouldTrackSession already enabled",TraceEventType.Error);
                return;
            }

            if (SessionEventsController.SessionId == null)
            {
                Logger.Instance.Log("Session already ended",TraceEventType.Error);
                return;
            }

            Event _event = new Event();
            _event.EventName = EventValue.SessionStop;
            _event.GroupName = EventValue.SessionGroup;

            List <IEvent> events = new List<IEvent>() { _event };

            await SessionEventsController.AddAsync(events);

            if (userId != null && deviceEventTracker.AutoTrackingOptions.ShouldTrackNPS)
            {
                if (SessionEventsController.eventCountMap.TryGetValue(EventValue.SessionStop, out int existingEventCount))
                {
                    SessionEventsController.eventCountMap[EventValue.SessionStop] = existingEventCount + 1;
                }
            }

            // The sync sends the counts under the user id, so the attributes are cleared after it;
            // that also removes the user id, so it has to be set again for the next session.
            SessionEventsController.SessionId = null;
            await SyncAnalyticsData();   
            this.SessionEventsController.AdditionalProperties.Clear();
        }

        /// <summary>
        /// This is the way to change the id, because SetGlobalAttributes never overwrites an
        /// existing key.
        /// </summary>
        public void SetUserIdForSession(string userId)
        {
            if(USER_ID_KEY != null)
            {
                // Replaces the id that the constructor or an earlier call set.
                this.SessionEventsController.AdditionalProperties[USER_ID_KEY] = userId;
            }
        }

        /// <summary>
        /// Adds only keys not yet present; a null dictionary is ignored. If the attributes hold the
        /// user id key and the caller passes that key plus "plan", only "plan" is added.
        /// </summary>
        public void SetGlobalAttributes(IDictionary<string,JToken>additionalProps)
        {
            if(additionalProps != null)
            {
                foreach (KeyValuePair<string, JToken> pair in additionalProps)
                {
                    if (!this.SessionEventsController.AdditionalProperties.ContainsKey(pair.Key))
                    {
                        this.SessionEventsController.AdditionalProperties.Add(pair);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike AddEventAsync, this counts no survey events. It opens a session only under
        /// automatic session tracking.
        /// </summary>
        public async Task AddEventsAsync(List<IEvent> events)
        {
            await RecordSessionStart(null, false);
            await SessionEventsController.AddAsync(events);
            Logger.Instance.Log("Event Added",TraceEventType.Information);
           
        }

        public async Task AddEventAsync(IEvent analyticsEvent)
        {
            await RecordSessionStart(null, false);
            await SessionEventsController.AddAsync(analyticsEvent);
            Logger.Instance.Log("Event Added",TraceEventType.Information);

            // Existing names grow by one, so a loaded "Login" count of 3 becomes 4. A name not in
            // the map is counted only if it is one of the three survey names listed, which start
            // at 1.
            if (userId != null && deviceEventTracker.AutoTrackingOptions.ShouldTrackNPS)
            {
                if (SessionEventsController.eventCountMap.TryGetValue(analyticsEvent.EventName, out int existingEventCount))
                {
                    SessionEventsController.eventCountMap[analyticsEvent.EventName] = existingEventCount + 1;
                }
                else if(analyticsEvent.EventName == "USER_RESPONSE" ||
                                        analyticsEvent.EventName == "NPS_DIALOG_DISPLAY" ||
                                        analyticsEvent.EventName == "NPS_DIALOG_SCORE_CLOSE")
                {
                    SessionEventsController.eventCountMap[analyticsEvent.EventName] = 1;
                }
            }
        }

        /// <summary>
        /// The score is stored under "npsSurveyScore" before the caller's properties are merged, so
        /// a caller key of that name is skipped. The event goes through AddEventAsync, so
        /// USER_RESPONSE is counted.
        /// </summary>
        public async Task logNPSScore(int score, IDictionary<String, JToken> additionalProps=null)
        {
            Logger.Instance.Log($"logging npx score{score}",TraceEventType.Information);
            Event npsEvent = new Event();
            npsEvent.EventName = "USER_RESPONSE";
            npsEvent.GroupName = "NPS_SURVEY";
            npsEvent.AdditionalProperties.Add("npsSurveyScore", score);
            if (additionalProps != null)
            {
                foreach (KeyValuePair<string, JToken> pair in additionalProps)
                {
                    if (!npsEvent.AdditionalProperties.ContainsKey(pair.Key))
                    {
                        npsEvent.AdditionalProperties.Add(pair);
                    }
                }
            }
            await this.AddEventAsync(npsEvent);
        }

        /// <summary>
        /// Same merge rule as logNPSScore, with the text stored under "npsSurveyFeedback".
        /// </summary>
        public async Task logNPSFeedback(String feedback, IDictionary<String, JToken> additionalProps=null)
        {
            Logger.Instance.Log($"logging npx fb{feedback}",TraceEventType.Information);
            Event npsEvent = new Event();
            npsEvent.EventName = "USER_FEEDBACK";
            npsEvent.GroupName = "NPS_SURVEY";
            npsEvent.AdditionalProperties.Add("npsSurveyFeedback", feedback);
            if (additionalProps != null)
            {
                foreach (KeyValuePair<string, JToken> pair in additionalProps)
                {
                    if (!npsEvent.AdditionalProperties.ContainsKey(pair.Key))
                    {
                        npsEvent.AdditionalProperties.Add(pair);
                    }
                }
            }
            await this.AddEventAsync(npsEvent);
        }

        /// <summary>
        /// An event name with no decision gives false, the default of bool.
        /// </summary>
        public bool showNPSDialogBasedOnRules(String eventName)
        {
            SessionEventsController.showNPSDialog.TryGetValue(eventName, out var showDialog);
            return showDialog;
        }

        public async Task displayDialog(DisplayDialogEvent displayDialogEvent)
        {
            Event displayEvent = new Event()
            {
                EventName = "NPS_DIALOG_DISPLAY",
                GroupName = "NPS_SURVEY"
            };
            displayEvent.AdditionalProperties.Add("feature", displayDialogEvent.feature);
            displayEvent.AdditionalProperties.Add("eventCount", displayDialogEvent.eventCount);

            await this.AddEventAsync(displayEvent);
        }

        public async Task closeDialog(CloseDialogEvent closeDialogEvent)
        {
            Event displayEvent = new Event()
            {
                EventName = "NPS_DIALOG_CLOSE",
                GroupName = "NPS_SURVEY"
            };
            displayEvent.AdditionalProperties.Add("feature", closeDialogEvent.feature);

            await this.AddEventAsync(displayEvent);
        }

        /// <summary>
        /// Fires for every recorded event, so any activity pushes the idle end back by the full
        /// interval.
        /// </summary>
        private void OnEventRecorded(object sender, EventArgs arg)
        {
            ResetIdleTimer();
        }

        private async void OnAppStateChanged(object sender, AppStateChangedArg arg)
        {
            if (arg.NewState == AppState.ForeGround)
            {
                // Checked before this foreground change adds its start events, so the sync below
                // runs only when cached events already existed.
                bool oldfileExist = fileCache.FileExists(fileCache.FilePath());
                List<IEvent> platformEvents = null;
                if (arg.PlatformEvents != null)
                {
                    platformEvents = new List<IEvent>(arg.PlatformEvents);
                }
                await RecordSessionStart(platformEvents, false);
                if (oldfileExist)
                {
                    await SyncAnalyticsData();
                }
                if (deviceEventTracker.AutoTrackingOptions.ShouldTrackIp) {
                    await SyncUserIp();
                }
            }
            else
            {
                // Order matters: the stop event needs SessionId still set, and clearing it
                // afterwards makes the next foreground change open a new session.
                await RecordSessionEndEvent();
                StopIdleTimer();
                SessionEventsController.SessionId = null;
                await SyncAnalyticsData();
            }
        }

        /// <summary>
        /// One-shot timer, created once. With AutoReset off, the elapsed handler restarts it after
        /// each sync finishes, so a slow sync delays the next one instead of overlapping it. 240
        /// seconds gives 240,000 ms.
        /// </summary>
        private void StartSyncTimer()
        {
            if (_autoSyncTimer == null)
            {
                _autoSyncTimer = new Timer();
                _autoSyncTimer.Elapsed += new ElapsedEventHandler(OnAutoSyncTimerElapsed);
                _autoSyncTimer.Interval = autoSyncInterval * 1000; // millisec
                _autoSyncTimer.AutoReset = false;
                _autoSyncTimer.Start();
            }
        }

        private async void OnAutoSyncTimerElapsed(Object source, ElapsedEventArgs e)
        {
            Logger.Instance.Log("Timer fired",TraceEventType.Information);
            await SyncAnalyticsData();
            // The interval is reapplied before the restart, so each cycle uses the current value.
            _autoSyncTimer.Interval = autoSyncInterval * 1000; 
            _autoSyncTimer.Start();
        }

        /// <summary>
        /// Ends the session the same way moving to the background does.
        /// </summary>
        private async void OnIdleTimerElapsed(Object source, ElapsedEventArgs e)
        {
            Logger.Instance.Log("Idle timer fired",TraceEventType.Information);
            await RecordSessionEndEvent();
            StopIdleTimer(); 
            SessionEventsController.SessionId = null;
            await SyncAnalyticsData();
        }

        /// <summary>
        /// An existing timer is restarted from zero instead of being replaced, so its elapsed
        /// handler stays subscribed once.
        /// </summary>
        private void StartIdleTimer()
        {
            if (_idleTimer != null)
            {
                _idleTimer.Stop();
                _idleTimer.Interval = _idleTimeInterval * 1000; // millisec
                _idleTimer.Start();
            }
            else
            {
                _idleTimer = new Timer();
                _idleTimer.Elapsed += new ElapsedEventHandler(OnIdleTimerElapsed);
                _idleTimer.Interval = _idleTimeInterval * 1000; // millisec
                _idleTimer.AutoReset = false;
                _idleTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing before the first session creates the idle timer. After StopIdleTimer it
        /// still restarts the timer, which is only stopped, not discarded.
        /// </summary>
        private void ResetIdleTimer() {
            if (_idleTimer != null)
            {
                Logger.Instance.Log("Idle Timer reset",TraceEventType.Information);
                _idleTimer.Stop();
                _idleTimer.Interval = _idleTimeInterval * 1000;
                _idleTimer.Start();
            }
        }

        private void StopIdleTimer()
        {
            if (_idleTimer != null)
            {
                _idleTimer.Stop();
            }
        }

        public void Dispose () {
            Clean();
        }

        /// <summary>
        /// Unhooks the tracker and events callbacks and disposes both timers. It neither ends the
        /// session nor syncs.
        /// </summary>
        public void Clean()
        {
            Logger.Instance.Log("The event cleaned",TraceEventType.Information);
            deviceEventTracker.Clean();
            deviceEventTracker.DeviceDidRaiseEvent -= DeviceDidRaiseEvent;
            deviceEventTracker.OnAppStateChanged -= OnAppStateChanged;
            deviceEventTracker.DeviceDidRaiseEvent -= DeviceDidRaiseEvent;
            SessionEventsController.OnEventRecorded -= OnEventRecorded;
            _autoSyncTimer?.Stop();
            _autoSyncTimer?.Dispose();
            _autoSyncTimer = null;
            _idleTimer?.Stop();
            _idleTimer?.Dispose();
            _idleTimer = null;
        }

        /// <summary>
        /// Logs the exception, then records it as an event only when it has a message, passing the
        /// full ToString text as the stack argument.
        /// </summary>
        public void LogException(Exception ex)
        {
            Logger.Instance.Log(ex, "LogException");
            if (ex != null && ex.Message != null)
                LogException(ex.ToString(), ex.Message.ToString());
        }

        /// <summary>
        /// Blocks the caller until the task that hands the event to the controller has run. Any
        /// failure here is logged, not thrown.
        /// </summary>
        public void LogException(string exceptionStack, string exceptionMessage)
        {
            try
            {
                Logger.Instance.Log(exceptionStack + exceptionMessage + "LogException",TraceEventType.Error);
                ExceptionEvent exceptionEvent = new ExceptionEvent(exceptionStack, exceptionMessage, GetPerformanceValues());
                List<Event> events = new List<Event>() { exceptionEvent };
                Task.Run(() => {
                    SessionEventsController.AddAsync(events);
                }).Wait();
                Logger.Instance.Log("LogException.end",TraceEventType.Information);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(ex, "Error inside LogException");
            }
        }
    }

    /// <summary>
    /// Dev environment's authentication and insights addresses, returned by Endpoints.GetEndpoints
    /// for ApplicationEnvironment.Dev.
    /// </summary>
    class DevEndpoints : IEndpoints
    {
        public Uri AuthenticationAPI { get { return new Uri("https://stage.auth.example/oauth/token"); } }
        public Uri InsightsAPI { get { return new Uri("https://dev.api.example/insights/v1/"); } }
    }
}
