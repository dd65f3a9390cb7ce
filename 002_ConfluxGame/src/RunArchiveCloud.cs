/*
 * Sends finished run reports and their recordings to the run service, and reads back the board,
 * per-run status, earned achievements and claimed reports. Every public operation goes through
 * Call, which signs in, retries transient failures, classifies the response and updates the shared
 * static status (Available, Message, LastError, the in-flight count), raising StatusChanged.
 * ParseJson then turns the response body into a typed object. Upload checks eligibility, recording
 * completeness and size before it builds a multipart body, and Claim retries on the service's
 * not-yet-uploaded signal. The exception type tells a permanent rejection apart from temporary
 * unavailability.
 */
using System;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using UnityEngine;
using UnityEngine.Networking;

namespace Conflux.Game
{
    /// <summary>Uploads completed locally archived reports to this project's run service.</summary>
    public static class RunArchiveCloud
    {
        /// <summary>
        /// Response shapes for JsonUtility; field names must match the service's JSON keys exactly
        /// or the fields stay at their defaults.
        /// </summary>
        [Serializable] sealed class BoardResponse { public RunBoardEntry[] entries; }
        [Serializable] sealed class DetailResponse { public RunBoardEntry entry; public string report; }
        [Serializable] sealed class ErrorResponse { public string error; }
        [Serializable] sealed class EarnedAchievement { public string id; public string runId; public long earnedAt; }
        [Serializable] sealed class AchievementsResponse { public EarnedAchievement[] achievements; }

        /// <summary>
        /// Applies to the UTF-8 size of the serialized report JSON only; the recording bytes in the
        /// multipart body are not counted.
        /// </summary>
        const int MaximumReportBytes = 900_000;
        public static string LastError { get; private set; }
        public static bool Available { get; private set; }
        public static string Message { get; private set; } = "Global archive has not been contacted.";
        /// <summary>
        /// Incremented on entry to Call and decremented in its finally, so IsBusy stays true across
        /// retries and backoff delays.
        /// </summary>
        static int _activeRequests;
        public static bool IsBusy => _activeRequests > 0;
        public static event Action StatusChanged;

        /// <summary>
        /// Read from the command-line arguments on every access, so a launch-time endpoint override
        /// applies to each request.
        /// </summary>
        static string Endpoint { get { return RunServiceWire.Endpoint(Environment.GetCommandLineArgs()); } }

        /// <summary>
        /// Whether this build may publish. A future downloadable release binary is a non-debug build
        /// outside the Unity editor; debug and editor runs are local-only.
        /// </summary>
        public static bool AllowsBuild => !Application.isEditor && (!Debug.isDebugBuild || RunServiceWire.Overridden(Environment.GetCommandLineArgs()));

        /// <summary>
        /// A local save and a network upload are separate promises. Only a complete grid run from the
        /// payload captured at the beginning of the run may enter the lightweight global board.
        /// </summary>
        public static bool CanPublish(RunReport report) =>
            report != null && report.Complete && report.RankedEligible && report.CoverageStartTick == report.StartTick && AllowsBuild;

        /// <summary>
        /// Uploads one run to the global board. A network failure leaves the local report unchanged.
        /// </summary>
        public static async Task<RunServiceStatus> Upload(RunReport report, string title = "")
        {
            if (!CanPublish(report)) throw new RunArchiveRejectedException("This run is kept locally. Global ranking requires a complete run from a release build.");
            if (report.Schema != 1) throw new RunArchiveRejectedException("This report format is not supported.");
            if (!RunServiceWire.ValidRunId(report.RunId)) throw new RunArchiveRejectedException("This report has no run recording identity.");
            string path = RunArchiveStore.RecordingPath(report.RunId);
            // Waits for the recording writer to finish before anything reads the file; the
            // existence check after it covers a file removed in the meantime.
            if (!await RunRecordingFiles.WaitForRecording(path)) throw new RunArchiveRejectedException("This run's recording could not be completed.");
            if (!System.IO.File.Exists(path)) throw new RunArchiveRejectedException("This run's recording is no longer on this device.");
            byte[] recording = await System.IO.File.ReadAllBytesAsync(path);
            // A truncated recording without its end section is refused here rather than sent for
            // the service to reject.
            if (!Conflux.Net.RunRecordingFormat.HasCompleteEnd(recording)) throw new RunArchiveRejectedException("This run's recording could not be completed.");
            string json = RunReportWire.Serialize(report);
            // Counts bytes, not characters, so multi-byte text in the report weighs more against
            // the limit.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumReportBytes) throw new RunArchiveRejectedException("This report is too large to upload. It remains saved locally.");
            // "cfx" followed by 32 hex digits from a new GUID, so the boundary is unlikely to
            // occur inside the recording or JSON.
            string boundary = "cfx" + Guid.NewGuid().ToString("N");
            byte[] body = RunServiceWire.Multipart(boundary, recording, json, title);
            return ParseJson<RunServiceStatus>(await Call("POST", "/runs/" + report.RunId, body, "multipart/form-data; boundary=" + boundary));
        }

        /// <summary>Claims the local player's column of an uploaded run, retrying while the
        /// service has not yet received the upload.</summary>
        public static async Task<RunServiceStatus> Claim(string runId, int actorId, string title = "")
        {
            if (!RunServiceWire.ValidRunId(runId)) throw new RunArchiveRejectedException("This report has no run recording identity.");
            // The body is built once and resent unchanged on every attempt.
            byte[] body = System.Text.Encoding.UTF8.GetBytes(RunServiceWire.ClaimJson(actorId, title));
            for (int attempt = 0; ; attempt++)
            {
                // Passing claim=true lets Classify report NotYetUploaded for this call. Each Call
                // also runs its own transient retries.
                try { return ParseJson<RunServiceStatus>(await Call("POST", "/runs/" + runId + "/claims", body, "application/json", true)); }
                catch (RunNotYetUploadedException) when (attempt < RunServiceWire.ClaimRetrySeconds.Length)
                {
                    // With N delays the loop makes N+1 tries. If the delays were {2, 5}, it tries
                    // at once, then after 2 s, then after 5 s more; the third NotYetUploaded fails
                    // the filter and propagates.
                    await Task.Delay(RunServiceWire.ClaimRetrySeconds[attempt] * 1000);
                }
            }
        }

        /// <summary>Checks this install's durable upload and validation outcome for one run.</summary>
        public static async Task<RunServiceStatus> Status(string runId) =>
            ParseJson<RunServiceStatus>(await Call("GET", "/runs/" + runId + "/status", null, null));

        /// <summary>
        /// Returns the ids of achievements the service lists for this account; null entries become
        /// empty strings, so the array length matches the response.
        /// </summary>
        public static async Task<string[]> Achievements()
        {
            var response = ParseJson<AchievementsResponse>(await Call("GET", "/me/achievements", null, null));
            // A missing array counts as a malformed response, unlike Board, which treats missing
            // entries as empty.
            if (response.achievements == null) throw new InvalidOperationException("The run service returned an invalid response.");
            return Array.ConvertAll(response.achievements, a => a?.id ?? string.Empty);
        }

        /// <summary>Downloads public run metadata for the global board.</summary>
        public static async Task<RunBoardEntry[]> Board() =>
            ParseJson<BoardResponse>(await Call("GET", "/board", null, null)).entries ?? Array.Empty<RunBoardEntry>();

        /// <summary>Downloads one claimed global run for local reading without importing it as a save.</summary>
        public static async Task<(RunBoardEntry Entry, RunReport Report)> Load(string id)
        {
            var response = ParseJson<DetailResponse>(await Call("GET", "/runs/" + id, null, null));
            if (string.IsNullOrEmpty(response.report)) throw new InvalidOperationException("The archive returned an empty report.");
            var report = RunReportWire.Deserialize(response.report);
            // The report's own RunId must equal the requested id, so a response carrying a
            // different run is refused.
            if (report == null || report.Schema != 1 || report.RunId != id) throw new InvalidOperationException("This archived report is not supported by this version of the game.");
            return (response.entry, report);
        }

        /// <summary>
        /// Only a body that starts with '{' after trimming is parsed. Null, empty, array or
        /// plain-text bodies, a null result and JsonUtility's ArgumentException all become the same
        /// InvalidOperationException.
        /// </summary>
        internal static T ParseJson<T>(string body) where T : class
        {
            string json = body?.Trim();
            if (string.IsNullOrEmpty(json) || json[0] != '{') throw new InvalidOperationException("The run service returned an invalid response.");
            try { return JsonUtility.FromJson<T>(json) ?? throw new InvalidOperationException("The run service returned an invalid response."); }
            catch (ArgumentException) { throw new InvalidOperationException("The run service returned an invalid response."); }
        }

        /// <summary>
        /// Prefers the service's "error" text. Otherwise, for example an HTML page with status 503,
        /// it falls back to the generic message with "(503)".
        /// </summary>
        static string ErrorMessage(string body, long code)
        {
            try
            {
                string reason = ParseJson<ErrorResponse>(body).error;
                if (!string.IsNullOrWhiteSpace(reason)) return reason;
            }
            catch (InvalidOperationException) { }
            return "The global archive is unavailable (" + code + "). Local reports are available; try again later.";
        }

        static async Task<string> Call(string method, string path, byte[] body, string contentType, bool claim = false)
        {
            // The counter rises before the status message, so listeners already see IsBusy while
            // "Contacting" is shown.
            _activeRequests++;
            SetStatus("Contacting global archive…");
            try
            {
                // Sign-in must finish before the access token is read for the Authorization
                // header.
                await Conflux.Net.Transport.ServicesAuthentication.EnsureAsync();
                string url = Endpoint + path;
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // A fresh request is built for each attempt because a UnityWebRequest can be
                    // sent only once.
                    using var request = new UnityWebRequest(url, method);
                    if (body != null) request.uploadHandler = new UploadHandlerRaw(body) { contentType = contentType };
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.timeout = 60;
                    if (contentType != null) request.SetRequestHeader("Content-Type", contentType);
                    request.SetRequestHeader("Authorization", "Bearer " + AuthenticationService.Instance.AccessToken);
                    var operation = request.SendWebRequest();
                    while (!operation.isDone) await Task.Yield();
                    long code = request.responseCode;
                    // Transient means a connection error, no status code (0), 429 or any 5xx;
                    // other codes go straight to classification.
                    bool transient = request.result == UnityWebRequest.Result.ConnectionError || code == 0 || code == 429 || code >= 500;
                    if (transient && attempt < 2)
                    {
                        // Backoff is 1 s after the first try and 2 s after the second. An integer
                        // Retry-After can raise the delay but not lower it, capped at 30: on the
                        // second try, Retry-After 10 gives max(2, 10) = 10 s, and 90 gives 30 s.
                        int delay = 1 << attempt;
                        if (int.TryParse(request.GetResponseHeader("Retry-After"), out int retryAfter)) delay = Math.Min(30, Math.Max(delay, retryAfter));
                        await Task.Delay(delay * 1000);
                        continue;
                    }
                    string text = request.downloadHandler.text;
                    // On the third try a transient result gives up with the generic unavailable
                    // message.
                    if (transient) throw new InvalidOperationException("The global archive is unavailable (" + code + "). Local reports are available; try again later.");
                    // Classify sorts the response into a failure kind. The default case is the
                    // only path that returns a body and marks the archive available.
                    switch (RunServiceWire.Classify(code, text, claim))
                    {
                        case RunServiceFailure.NotYetUploaded: throw new RunNotYetUploadedException(ErrorMessage(text, code));
                        case RunServiceFailure.Temporary: throw new InvalidOperationException(ErrorMessage(text, code));
                        case RunServiceFailure.Permanent: throw new RunArchiveRejectedException(ErrorMessage(text, code));
                        default: { Available = true; SetStatus("Global archive is available."); return text; }
                    }
                }
                // Each third pass returns or throws, so this only guards the end of the loop.
                throw new InvalidOperationException("The global archive did not respond.");
            }
            catch (Exception exception)
            {
                // Any failure, including permanent rejections and sign-in errors, marks the
                // archive unavailable and records the exception text before rethrowing it
                // unchanged.
                Available = false;
                SetStatus(exception.Message, exception.Message);
                throw;
            }
            finally { _activeRequests--; StatusChanged?.Invoke(); }
        }

        /// <summary>
        /// With no error argument LastError is cleared, so a later success wipes the previous
        /// failure text.
        /// </summary>
        static void SetStatus(string message, string error = null)
        {
            Message = message;
            LastError = error;
            StatusChanged?.Invoke();
        }
    }
}
