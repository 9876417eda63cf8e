/*
 * Wraps an injected IHttpClient to fetch the client IP address, a user's event details and the NPS
 * rules, to push event-count updates, and to upload queued log files. Each request method builds a
 * relative path, sends it, and parses the body only on an OK status. Each one logs and swallows
 * exceptions, so callers get null instead of an error. Log syncing runs in a fixed order: the
 * static isSynchingFile flag turns away overlapping calls, then validateAsync checks reachability
 * and that the log file exists. Next, the log file is moved into the upload directory under
 * LockManager's log-file semaphore, and uploadFilesAsync sends each queued file by first asking
 * the service for an upload URL and then PUTting the bytes there. The file also defines
 * InvalidServiceOperationException, whose FromResponse lifts an error code, a message and every
 * top-level JSON field out of a failed HttpResponseMessage.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using DorraRio.Http;
using DorraRio.Shared.Shared;
using Newtonsoft.Json;
using System.IO;
using HttpMethod = DorraRio.Http.HttpMethod;

namespace DorraRio
{
    /// <summary>
    /// Insights service controller.
    /// </summary>
    public class InsightsServiceController : IInsightsServiceController
    {
        /// <summary>
        /// Flag to track is Synching file or Sending IP Request
        /// </summary>
        private static volatile bool isSynchingFile = false;

        /// <summary>
        /// Path prefix shared by the get and update event-count calls; the user id is appended to
        /// it by plain string concatenation, so a user id of abc gives event-details?uid=abc.
        /// </summary>
        private string EVENT_COUNT_ENDPOINT = "event-details?uid=";
        /// <summary>
        /// Gets the http client.
        /// </summary>
        /// <value>The http client.</value>
        public IHttpClient HttpClient { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InsightsServiceController"/> class.
        /// </summary>
        /// <param name="httpClient">Http client.</param>
        public InsightsServiceController(IHttpClient httpClient)
        {
            // Every request in this class goes through this one client, and several methods choose
            // their path spelling by testing whether it is a DorraRioHttpClient.
            this.HttpClient = httpClient;
        }

        /// <summary>
        /// Gets the Client IP Address.
        /// </summary>
        /// <returns>The user IP Address</returns>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<string> GetClientIpAsync(CancellationToken cancellationToken)
        {
            // Stays null when the request throws, the status is not OK, or the JSON has neither a
            // body.clientIp nor a top-level clientIp.
            string userIp = null;
            try
            {
                Logger.Instance.Log("Sending UserIpRequest", System.Diagnostics.TraceEventType.Information);
                // A DorraRioHttpClient is asked for deviceinfo and any other client for
                // device-info.
                var path = HttpClient is DorraRioHttpClient ? "deviceinfo" : "device-info";
                // The response is disposed when this block ends, so its Content is read inside the
                // block.
                using (var response = await this.HttpClient.CreateRequest(HttpMethod.Get, path).SendAsync(cancellationToken, true).ConfigureAwait(false))
                {
                    string responseStr = response.Content;
                    Logger.Instance.Log("After Receiving Response", System.Diagnostics.TraceEventType.Information);
                    // A non-OK status only logs an error and leaves userIp null.
                    if (response.StatusCode == DorraRioHttpStatusCode.OK)
                    {
                        Logger.Instance.Log("Status code is OK", System.Diagnostics.TraceEventType.Information);
                        // JObject.Parse throws for a body that is not a JSON object, and the outer
                        // catch then leaves the result null.
                        JObject json = JObject.Parse(responseStr);
                        // Two response shapes are accepted, tried in this order:
                        // {"body":{"clientIp":...}} and then {"clientIp":...} at the top level. If
                        // body exists but holds no clientIp, the indexer yields null and ToString
                        // throws, which the catch logs.
                        if (json["body"] != null)
                        {
                            userIp = json["body"]["clientIp"].ToString();
                        }
                        else if (json["clientIp"] != null)
                        {
                            userIp = json["clientIp"].ToString();
                        }
                        Logger.Instance.Log($"ipaddress {userIp}", System.Diagnostics.TraceEventType.Information);
                    }
                    else
                    {
                        Logger.Instance.Log("UserIpRequest statuscode error", System.Diagnostics.TraceEventType.Error);
                    }
                }
            }
            catch (Exception exp)
            {
                // Errors from sending, reading or parsing, including cancellation, end here, so
                // this method reports failure as a null result rather than an exception.
                Logger.Instance.Log(exp, "UserIp Exception");
            }
            return userIp;
        }

        /// <summary>
        /// Gets the user event count.
        /// </summary>
        /// <returns>The users event count.</returns>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<EventDetailsResponse> GetUserEventCount(string userId, string eventName, CancellationToken cancellationToken)
        {
            // Null unless an OK response deserializes to a non-null object.
            EventDetailsResponse userEventCount = null;
            try
            {
                Logger.Instance.Log("Sending get user event count request", System.Diagnostics.TraceEventType.Information);
                var urlPath = this.EVENT_COUNT_ENDPOINT + userId;
                string path = string.Format(urlPath);
                // The user id is sent twice, in the query string and as an x-uid header set on the
                // shared client before the request is created.
                this.HttpClient.AddHeader("x-uid", userId);
                using (var response = await this.HttpClient.CreateRequest(HttpMethod.Get, path).SendAsync(cancellationToken, true).ConfigureAwait(false))
                {
                    string responseStr = response.Content;
                    Logger.Instance.Log("After Receiving Response", System.Diagnostics.TraceEventType.Information);
                    if (response.StatusCode == DorraRioHttpStatusCode.OK)
                    {
                        Logger.Instance.Log("Status code is OK", System.Diagnostics.TraceEventType.Information);
                        // DeserializeObject gives null for an empty or literal null body, which
                        // keeps the result null; malformed JSON throws and is caught below.
                        EventDetailsResponse json = JsonConvert.DeserializeObject<EventDetailsResponse>(responseStr);
                        if (json != null)
                        {
                            userEventCount = json;
                            Logger.Instance.Log($"user event count {json.ToString()}", System.Diagnostics.TraceEventType.Information);
                        }
                    }
                    else
                    {
                        Logger.Instance.Log("GetUserEventCount statuscode error", System.Diagnostics.TraceEventType.Error);
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Log(exp, "GetUserEventCount Exception");
            }
            return userEventCount;
        }

        /// <summary>
        /// Gets the nps rules.
        /// </summary>
        /// <returns>The nps rules.</returns>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<EventDetailsResponse> GetNPSRules(CancellationToken cancellationToken)
        {
            // The rules arrive in the same EventDetailsResponse type that carries event details,
            // and NPSController reads them through its NPS.Rules property; any failure returns
            // null.
            EventDetailsResponse npsRules = null;
            try
            {
                Logger.Instance.Log("Sending get nps rules request", System.Diagnostics.TraceEventType.Information);
                string urlPath = string.Empty;
                // A DorraRioHttpClient takes the rule type as a query (configuration?type=nps);
                // any other client takes it as a path segment (configuration/nps).
                if (HttpClient is DorraRioHttpClient)
                {
                    urlPath = "configuration?type=nps";
                }
                else
                {
                    urlPath = "configuration/nps";
                }
                using (var response = await this.HttpClient.CreateRequest(HttpMethod.Get, urlPath).SendAsync(cancellationToken, true).ConfigureAwait(false))
                {
                    string responseStr = response.Content;
                    Logger.Instance.Log("After Receiving Response", System.Diagnostics.TraceEventType.Information);
                    if (response.StatusCode == DorraRioHttpStatusCode.OK)
                    {
                        Logger.Instance.Log("Status code is OK", System.Diagnostics.TraceEventType.Information);
                        // The same null and exception handling as GetUserEventCount applies to
                        // this parse.
                        EventDetailsResponse json = JsonConvert.DeserializeObject<EventDetailsResponse>(responseStr);
                        if (json != null)
                        {
                            npsRules = json;
                            Logger.Instance.Log($"nps rules {json.ToString()}", System.Diagnostics.TraceEventType.Information);
                        }
                    }
                    else
                    {
                        Logger.Instance.Log("GetNPSRules statuscode error", System.Diagnostics.TraceEventType.Error);
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Log(exp, "GetNPSRules Exception");
            }
            return npsRules;
        }

        /// <summary>
        /// Updates the user event count.
        /// </summary>
        /// <returns>The users event count.</returns>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task<EventDetailsResponse> UpdateEventCount(Shared.Shared.EventCount eventCount, string userId, CancellationToken cancellationToken)
        {
            // Same contract as GetUserEventCount, but sent as a PUT whose JSON body is the
            // serialized EventCount; an OK reply is parsed as EventDetailsResponse and anything
            // else gives null.
            EventDetailsResponse userEventCount = null;
            try
            {
                Logger.Instance.Log("Sending update user event count request", System.Diagnostics.TraceEventType.Information);
                var urlPath = this.EVENT_COUNT_ENDPOINT + userId ;
                string path = string.Format(urlPath);
                // NPSController.UpdateUsersEventCount fills uid, eventName, count and
                // lastEventOccurrence before calling this, with count already reduced to a delta
                // against the backend total.
                string requestBody = JsonConvert.SerializeObject(eventCount);
                using (var response = await this.HttpClient.CreateRequest(HttpMethod.Put, path).SetJsonContent(requestBody).SendAsync(cancellationToken, true).ConfigureAwait(false))
                {
                    string responseStr = response.Content;
                    if (response.StatusCode == DorraRioHttpStatusCode.OK)
                    {
                        Logger.Instance.Log("Status code is OK", System.Diagnostics.TraceEventType.Information);
                        EventDetailsResponse json = JsonConvert.DeserializeObject<EventDetailsResponse>(responseStr);
                        if (json != null)
                        {
                            userEventCount = json;
                            Logger.Instance.Log($"user event count {json.ToString()}", System.Diagnostics.TraceEventType.Information);
                        }
                    }
                    else
                    {
                        Logger.Instance.Log("UpdateEventCount statuscode error", System.Diagnostics.TraceEventType.Error);
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Log(exp, "UpdateEventCount Exception");
            }
            return userEventCount;
        }

        /// <summary>
        /// Sync log files in non blocking thread
        /// </summary>
        public async Task<bool> SyncAllLogFileAsync(IFileCache fileCache)
        {
            // Ends true only when validation passed, the move succeeded, and no single file upload
            // threw. A file whose PUT simply returned a non-OK status does not make this false.
            bool success = false;
            try
            {
                Logger.Instance.Log("Called syncanalyticsdata", System.Diagnostics.TraceEventType.Information);
                // The flag is set before the reachability check is awaited, so a second caller
                // arriving during the check or the upload is turned away.
                if (!isSynchingFile)
                {
                    // The flag is static, so it guards syncs across every controller instance in
                    // the process, not just this one.
                    isSynchingFile = true;
                    // When validation fails, nothing is moved or uploaded and the result stays
                    // false.
                    bool readytoSync = await validateAsync(fileCache);
                    if (readytoSync)
                    {
                        //Move the usage logfile to temp folder with GUID
                        try
                        {
                            // Holding LockManager.SemaphoreLogFileLock makes the move wait for,
                            // and then block, any other code holding that same semaphore.
                            await LockManager.SemaphoreLogFileLock.WaitAsync();
                            // The cache moves its current log file into its upload directory;
                            // NPSFileCache does this by renaming it to a fresh GUID-named .txt
                            // file there.
                            fileCache.MoveLogFileToUploadDirectory();
                        }
                        catch (Exception e)
                        {
                            // The rethrown exception reaches the outer catch, which resets
                            // isSynchingFile and returns false, after the finally below has
                            // released the semaphore.
                            throw;
                        }
                        finally
                        {
                            // Released in finally, so a failed move cannot leave the semaphore
                            // held and stall the next waiter.
                            LockManager.SemaphoreLogFileLock.Release();
                        }
                        // Uploading starts only after the semaphore is released, so network work
                        // never holds the log-file lock. Files left behind by earlier syncs are
                        // sent together with the one just moved.
                        success = await uploadFilesAsync(fileCache);
                    }
                    // Reset on the normal path whether or not validation passed; the catch below
                    // resets it when an exception escapes.
                    isSynchingFile = false;
                }
                else
                {
                    // A call that arrives during a running sync returns false without touching any
                    // files.
                    Logger.Instance.Log("Sync already in progress", System.Diagnostics.TraceEventType.Error);
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Log(exp, "SyncAllLogFileAsync");
                isSynchingFile = false;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Validates the on asynchronous.
        /// </summary>
        /// <returns>The on asynchronous.</returns>
        private async Task<bool> validateAsync(IFileCache fileCache)
        {
            // Reachability is checked first, so with no network the file system is not touched at
            // all.
            bool reachable = await Reachable.IsInternetAvailableAsync();
            if (!reachable)
            {
                Logger.Instance.Log("Reachability Failed", System.Diagnostics.TraceEventType.Information);
                return false;
            }
            // The file at fileCache.FilePath() must exist; NPSFileCache ignores the argument to
            // FileExists and checks its own fixed path anyway.
            if (!fileCache.FileExists(fileCache.FilePath()))
            {
                Logger.Instance.Log("Logfile not found", System.Diagnostics.TraceEventType.Error);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Uploads the files asynchronous.
        /// </summary>
        /// <returns>The files asynchronous.</returns>
        private async Task<bool> uploadFilesAsync(IFileCache fileCache)
        {
            // A default token can never be cancelled, so each per-file request runs until it
            // completes or fails.
            var cancellationToken = default(CancellationToken);
            // Files that fail to upload stay in the directory and are retried on the next sync.
            // A file whose upload throws does not stop the files after it; the result is false then.
            bool uploaded = true;
            // The directory listing decides what is sent, not the single file moved by this sync;
            // in NPSFileCache this is Directory.GetFiles on the upload directory.
            var paths = fileCache.GetUploadableFiles();
            foreach (var path in paths)
            {
                try
                {
                    // A false result (the storage PUT answered non-OK) keeps the file but leaves
                    // uploaded unchanged.
                    if (await uploadFileAsync(path, cancellationToken))
                    {
                        // A file is deleted only after its storage PUT answered OK.
                        fileCache.Delete(path);
                        Logger.Instance.Log($"Sync success and file deleted in path : {path}", System.Diagnostics.TraceEventType.Information);
                    }
                }
                catch (Exception exp)
                {
                    Logger.Instance.Log(exp, "uploadFileAsync");
                    // One thrown failure marks the whole batch as failed, but the loop still goes
                    // on to the remaining files.
                    uploaded = false;
                }
            }
            Logger.Instance.Log("uploadFilesAsync completed", System.Diagnostics.TraceEventType.Information);
            return uploaded;
        }

        /// <summary>
        /// Uploads the file asynchronous.
        /// </summary>
        /// <returns>The file asynchronous.</returns>
        /// <param name="filePath">File path.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        private async Task<bool> uploadFileAsync(string filePath, CancellationToken cancellationToken)
        {
            // Uploads in two steps: first it gets an upload URL from the service, then it PUTs the
            // file's bytes to that absolute URL.
            string uploadUriString = string.Empty;
            Logger.Instance.Log($"File Path to upload : {filePath}", System.Diagnostics.TraceEventType.Information);
            var fileName = Path.GetFileName(filePath);
            // A DorraRioHttpClient asks with GET uploadfile?fileName=<name>, while any other
            // client POSTs {"file":"<name>"} to files; in both cases the response body is taken as
            // the URL.
            if (HttpClient is DorraRioHttpClient)
            {
                var path = string.Format("uploadfile?fileName={0}", fileName);
                using (var response = await this.HttpClient.CreateRequest(HttpMethod.Get, path).SendAsync(cancellationToken, true))
                {
                    // The body is a JSON string literal, so removing every double quote turns
                    // "abc" into abc.
                    uploadUriString = response.Content.Replace("\"", "");
                }
            }
            else
            {
                var data = new
                {
                    file = fileName
                };
                string myContent = JsonConvert.SerializeObject(data);
                using (var response = await this.HttpClient.CreateRequest(HttpMethod.Post, "files").SetJsonContent(myContent).SendAsync(cancellationToken, true))
                {
                    uploadUriString = response.Content.Replace("\"", "");
                }
            }
            Logger.Instance.Log($"File Upload url : {uploadUriString}", System.Diagnostics.TraceEventType.Information);
            Logger.Instance.Log("Reading file " + filePath, System.Diagnostics.TraceEventType.Information);
            byte[] fileBytes = null;
            // The whole file is read into one buffer sized from fs.Length before the upload
            // request is built.
            using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read))
            {
                fileBytes = new byte[fs.Length];
                fs.Read(fileBytes, 0, (int)fs.Length);
            }
            // new Uri throws UriFormatException when the first step's body is not an absolute URL;
            // uploadFilesAsync catches that, keeps the file and marks the sync as failed.
            Uri uploadUri = new Uri(uploadUriString);
            // The empty relative path together with uploadUri sends the PUT to the absolute URL
            // from the first step, not to a path under the service base.
            using (var uploadResponse = await this.HttpClient.CreateRequest(HttpMethod.Put, "", uploadUri).SetUploadBytes(fileBytes).SendAsync(cancellationToken, false))
            {
                string messagestr = uploadResponse.Content;
                Logger.Instance.Log($"File uploaded Sucessfully - Message:{messagestr}, status: {uploadResponse.StatusCode}", System.Diagnostics.TraceEventType.Information);
                // Only an OK status counts as uploaded; any other status returns false and the
                // caller keeps the file for a later sync.
                return (uploadResponse.StatusCode == DorraRioHttpStatusCode.OK);
            }
        }
    }

    /// <summary>
    /// Invalid service operation exception.
    /// </summary>
    public class InvalidServiceOperationException : InvalidOperationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidServiceOperationException"/> class.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        public InvalidServiceOperationException(string errorCode)
            : this(errorCode, Resources.ErrorMessageUnknown)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidServiceOperationException"/> class.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        /// <param name="message">Message.</param>
        public InvalidServiceOperationException(string errorCode, string message)
            : this(errorCode, message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidServiceOperationException"/> class.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        /// <param name="innerException">Inner exception.</param>
        public InvalidServiceOperationException(string errorCode, Exception innerException)
            : this(errorCode, Resources.ErrorMessageUnknown, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidServiceOperationException"/> class.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        /// <param name="message">Message.</param>
        /// <param name="innerException">Inner exception.</param>
        public InvalidServiceOperationException(string errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            // ErrorCode holds the service's code string, kept apart from the message given to the
            // base exception; constructors taking no message use Resources.ErrorMessageUnknown
            // instead.
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <value>The error code.</value>
        public string ErrorCode { get; private set; }

        /// <summary>
        /// Gets the http CreateRequest status code.
        /// </summary>
        /// <value>The CreateRequest status code.</value>
        public int StatusCode { get; internal set; }

        /// <summary>
        /// Creates a new instance of <see cref="InvalidServiceOperationException"/>
        /// from the specified HTTP response.
        /// </summary>
        /// <param name="response">Response to examine.</param>
        /// <returns>The populated instance of the <see cref="InvalidServiceOperationException"/> class.</returns>
        public static async Task<InvalidServiceOperationException> FromResponse(HttpResponseMessage response)
        {
            // Only failed responses are accepted: a null response or a success response throws an
            // argument exception instead of returning an object.
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            if (response.IsSuccessStatusCode)
            {
                throw new ArgumentException("!response.IsSuccessStatusCode", "response");
            }

            // The body is read when Content exists and ContentLength is not 0; a null
            // ContentLength, meaning the length is unknown, still reads it.
            var responseContent = response.Content != null && response.Content.Headers.ContentLength != 0
                ? await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                : null;

            // Starts as the raw body, so an error body that is not JSON still becomes the
            // exception message.
            var message = responseContent;
            var errorCode = ResponseErrorCode.Unknown;
            // Gathers every top-level JSON property as a string, to be copied into Exception.Data
            // below.
            var data = new System.Collections.Generic.Dictionary<string, object>();

            // Try parsing a JSON response first
            if (!string.IsNullOrWhiteSpace(responseContent))
            {
                try
                {
                    // JObject.Parse throws for an array or plain text; the catch then keeps the
                    // raw body as the message.
                    var body = JObject.Parse(responseContent);
                    if (body.Type == JTokenType.Object)
                    {
                        // "errorcode" is preferred over "code"; if neither exists, errorCode keeps
                        // the "UNKNOWN" default.
                        errorCode = body.Value<string>("errorcode") ?? body.Value<string>("code") ?? errorCode;
                        // A JSON body without a message property sets message to null here, so the
                        // fallback text below is used instead of the raw body.
                        message = body.Value<string>("message");
                        foreach (var pair in body)
                        {
                            // Nested objects and arrays are stored as their JSON text, so
                            // {"detail":{"a":1}} stores detail as that object's JSON string.
                            data.Add(pair.Key, pair.Value.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    // Parse failures go only to debug output; the method still returns an
                    // exception built from the raw body.
                    System.Diagnostics.Debug.WriteLine(e, "Failed to parse error response");
                }
            }

            // A blank message falls back to the reason phrase. For example, a 404 with an empty
            // body and reason Not Found gives the message "Unknown error: Not Found", the Unknown
            // code and StatusCode 404.
            var error = new InvalidServiceOperationException(errorCode, !string.IsNullOrWhiteSpace(message) ? message : string.Format(System.Globalization.CultureInfo.InvariantCulture, "Unknown error: {0}", response.ReasonPhrase))
            { StatusCode = (int)response.StatusCode };
            foreach (var pair in data)
            {
                // Indexer assignment copies each parsed property into Exception.Data and
                // overwrites any existing key instead of throwing.
                error.Data[pair.Key] = pair.Value;
            }
            return error;
        }

        /// <summary>
        /// Provides a textual representation of this exception's properties.
        /// </summary>
        /// <returns>A textual representation of this exception's properties.</returns>
        public override string ToString()
        {
            // Appends the service error code after the standard exception text, including the
            // stack trace that base.ToString() produces.
            return base.ToString() + string.Format("\n\tErrorCode: {0}", this.ErrorCode);
        }
    }
}
