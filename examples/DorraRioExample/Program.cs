// What an app does with the SDK, printing what each step returned. The key, app name and client
// credentials are those in stubs/InsightsService/appsettings.json: run it under
// stubs/with-insights-service.sh.
using DorraRio;
using DorraRio.Events;
using DorraRio.Interface;
using DorraRio.NETStandard;

var options = new AutoTrackingOptions { ShouldTrackSession = true, ShouldTrackIp = true, ShouldTrackNPS = true };
DorraRioContext.Instance = new DorraRioContext(new DorraRioHttpClient("local-api-key", "LocalApp"), options, "example-user");
var context = DorraRioContext.GetInstance();
// The constructor starts the session, and loads the survey rules, in the background.
await Task.Delay(2000);
Console.WriteLine($"session: {context.SessionId}");

await context.AddEventAsync(new Event { GroupName = "REPORTS", EventName = "REPORT_EXPORTED" });
await context.AddEventsAsync(new List<IEvent> { new Event { EventName = "PROJECT_OPENED" }, new Event { EventName = "PROJECT_SAVED" } });
Console.WriteLine("events added");

try
{
    throw new InvalidOperationException("example failure");
}
catch (Exception ex)
{
    context.LogException(ex);
    Console.WriteLine($"exception logged: {ex.Message}");
}

Console.WriteLine($"showNPSDialogBasedOnRules(REPORT_EXPORTED): {context.showNPSDialogBasedOnRules("REPORT_EXPORTED")}");
await context.logNPSScore(9);
await context.logNPSFeedback("Exports are quick.");
Console.WriteLine("survey score and feedback logged");
Console.WriteLine($"SyncLogFile: {await context.SyncLogFile()}");
context.Dispose();

using (var staged = new DorraRioContext(new DorraRioHttpClientV1("local-client", "local-secret", "LocalApp", ApplicationEnvironment.Stage), new AutoTrackingOptions { ShouldTrackSession = true }))
{
    await staged.AddEventAsync(new Event { EventName = "STAGE_CHECK" });
    Console.WriteLine($"Stage session: {staged.SessionId}, SyncLogFile: {await staged.SyncLogFile()}");
}
