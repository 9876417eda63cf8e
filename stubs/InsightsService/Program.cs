// Replaces the Insights web service, its token server and the reachability host, which can't be
// had on this machine. It serves https on the address in appsettings.json with a self-signed
// certificate for the SDK's fixed host names (with-insights-service.sh maps them to this machine)
// and writes a CA bundle, the machine's CAs plus that certificate, for SSL_CERT_FILE.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration;
string FromRoot(string key) => Path.Combine(builder.Environment.ContentRootPath, settings[key]);

var certificate = CreateCertificate(settings.GetSection("HostNames").Get<string[]>());
Directory.CreateDirectory(Path.GetDirectoryName(FromRoot("CaBundleFile")));
File.WriteAllText(FromRoot("CaBundleFile"),
    File.ReadAllText(settings["SystemCaFile"]) + "\n" + certificate.ExportCertificatePem() + "\n");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

var tokens = new ConcurrentDictionary<string, bool>();
var uploads = new ConcurrentDictionary<string, string>();
var counts = new ConcurrentDictionary<string, ConcurrentDictionary<string, EventRecord>>();

var app = builder.Build();
// The V1 client's paths sit below these bases; the API-key client's at the root.
app.UsePathBase("/insights/clients/v1");
app.UsePathBase("/insights/v1");
app.Use(async (context, next) =>
{
    var request = context.Request;
    var path = request.Path.Value ?? string.Empty;
    bool open = (HttpMethods.IsHead(request.Method) && path == "/") || path == "/oauth/token" || path.StartsWith("/uploads/");
    var bearer = request.Headers.Authorization.ToString();
    bool apiKey = request.Headers["x-api-key"] == settings["ApiKey"] && request.Headers["x-app-name"] == settings["AppName"];
    bool token = bearer.StartsWith("Bearer ") && tokens.ContainsKey(bearer.Substring("Bearer ".Length));
    if (open || apiKey || token)
    {
        await next();
        return;
    }
    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
});
app.UseRouting();

app.MapMethods("/", new[] { HttpMethods.Head }, () => Results.Ok());

app.MapPost("/oauth/token", async (HttpRequest request) =>
{
    var expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(settings["ClientId"] + ":" + settings["ClientSecret"]));
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    if (request.Headers.Authorization != expected || form == null || form["grant_type"] != "client_credentials")
        return Results.Unauthorized();
    var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[accessToken] = true;
    return Results.Json(new { access_token = accessToken });
});

IResult ClientIp(HttpContext context) => Results.Json(new { clientIp = context.Connection.RemoteIpAddress?.MapToIPv4().ToString() });
app.MapGet("/deviceinfo", ClientIp);
app.MapGet("/device-info", ClientIp);

JsonArray ReadRules() => (JsonArray)JsonNode.Parse(File.ReadAllText(FromRoot("RulesFile")));
IResult NpsConfiguration() => Results.Json(new JsonObject
{
    ["nps"] = new JsonObject { ["isNPSEnabled"] = "true", ["rules"] = ReadRules() }
});
app.MapGet("/configuration", (string type) => type == "nps" ? NpsConfiguration() : Results.NotFound());
app.MapGet("/configuration/nps", NpsConfiguration);

// One entry for each event held for the user and for each event a rule names. The SDK reports no
// survey display to the service, so every event reads as never surveyed.
ConcurrentDictionary<string, EventRecord> EventsOf(string uid) => counts.GetOrAdd(uid, _ => new ConcurrentDictionary<string, EventRecord>());
IResult EventDetails(string uid)
{
    var events = EventsOf(uid);
    var details = new JsonArray();
    foreach (var name in events.Keys.Union(ReadRules().Select(rule => (string)rule["eventName"])))
    {
        events.TryGetValue(name, out var record);
        details.Add(new JsonObject
        {
            ["eventName"] = name,
            ["eventCount"] = record?.Count ?? 0,
            ["survey"] = new JsonObject { ["displayedAt"] = 0, ["lastSurveyShown"] = null, ["lastEventOccurrence"] = record?.LastEventOccurrence }
        });
    }
    return Results.Json(new JsonObject { ["details"] = details });
}
app.MapGet("/event-details", (string uid) => EventDetails(uid));
// The SDK sends the growth since it last read, so the count is added to the stored one.
app.MapPut("/event-details", (string uid, EventCount eventCount) =>
{
    EventsOf(uid).AddOrUpdate(eventCount.eventName,
        _ => new EventRecord(eventCount.count, eventCount.lastEventOccurrence),
        (_, stored) => new EventRecord(stored.Count + eventCount.count, eventCount.lastEventOccurrence));
    return EventDetails(uid);
});

// An upload URL names a one-time id that the service issued for the file, so the PUT to it needs
// no other credentials.
IResult UploadUrl(HttpRequest request, string fileName)
{
    var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    uploads[id] = Path.GetFileName(fileName);
    return Results.Json($"https://{request.Host}/uploads/{id}");
}
app.MapGet("/uploadfile", (HttpRequest request, string fileName) => UploadUrl(request, fileName));
app.MapPost("/files", (HttpRequest request, FileRequest body) => UploadUrl(request, body.file));
app.MapPut("/uploads/{id}", async (string id, HttpRequest request) =>
{
    if (!uploads.TryRemove(id, out var fileName))
        return Results.NotFound();
    Directory.CreateDirectory(FromRoot("UploadsFolder"));
    // The file is written beside the folder and moved in whole, so a reader never meets half of it.
    var partFile = FromRoot("UploadsFolder") + "." + id + ".part";
    using (var file = File.Create(partFile))
    {
        await request.Body.CopyToAsync(file);
    }
    File.Move(partFile, Path.Combine(FromRoot("UploadsFolder"), fileName), true);
    return Results.Ok();
});

app.Run();

static X509Certificate2 CreateCertificate(string[] hostNames)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=Insights service replacement", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    foreach (var hostName in hostNames)
        names.AddDnsName(hostName);
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
}

record EventRecord(int Count, string LastEventOccurrence);
record EventCount(string uid, string eventName, int count, string lastEventOccurrence);
record FileRequest(string file);
