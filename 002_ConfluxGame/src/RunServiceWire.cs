using System;
using System.IO;
using System.Text.RegularExpressions;
using Conflux.Sim;

namespace Conflux.Game
{
    // A repeat of RunServiceFailure with two values swapped (GameTypes.cs holds the copy that builds).
#if false
    public enum RunServiceFailure { None, Temporary, NotYetUploaded, Permanent }
#endif

    /// <summary>Pure -conflux-run-service override and HTTP status classification.</summary>
    public static class RunServiceWire
    {
        /// <summary>The production leaderboard service. -conflux-run-service overrides it for testing.</summary>
        public const string Production = "https://run-service.example";
        private const string Flag = "-conflux-run-service";
        /// <summary>
        /// The delays in seconds between claim retries.
        /// </summary>
        public static readonly int[] ClaimRetrySeconds = { 5, 15, 45 };

        public static string Endpoint(string[] args)
        {
            // A trailing slash is removed so paths can be appended directly; when there is no
            // override the production endpoint is used.
            return Value(args)?.TrimEnd('/') ?? Production;
        }

        public static bool Overridden(string[] args)
        {
            return Value(args) != null;
        }

        private static string Value(string[] args)
        {
            if (args == null) return null;
            // The flag is ignored when it is the last argument or its value is blank.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == Flag && !string.IsNullOrWhiteSpace(args[i + 1])) return args[i + 1].Trim();
            return null;
        }

        /// <summary>
        /// Exactly 32 lowercase hex characters; uppercase letters are rejected.
        /// </summary>
        public static bool ValidRunId(string id) => id is { Length: 32 } && System.Linq.Enumerable.All(id,
            c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

        public static byte[] Multipart(string boundary, byte[] recording, string reportJson, string title = "")
        {
            using var body = new MemoryStream();
            void Text(string s) { var b = System.Text.Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); }
            Text("--" + boundary
                + "\r\nContent-Disposition: form-data; name=\"recording\"; filename=\"run.cfxrun\"\r\n"
                + "Content-Type: application/octet-stream\r\n\r\n");
            body.Write(recording, 0, recording.Length);
            Text("\r\n--" + boundary
                + "\r\nContent-Disposition: form-data; name=\"report\"; filename=\"report.json\"\r\n"
                + "Content-Type: application/json\r\n\r\n");
            Text(reportJson);
            // The title part is left out entirely when it is empty.
            if (!string.IsNullOrEmpty(title))
                Text("\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"title\"\r\n\r\n" + title);
            Text("\r\n--" + boundary + "--\r\n");
            return body.ToArray();
        }

        public static bool QueueExpired(long savedUtcTicks, long nowUtcTicks)
        {
            // Strictly more than 7 days; an entry exactly 7 days old is kept.
            return nowUtcTicks - savedUtcTicks > TimeSpan.FromDays(7).Ticks;
        }

        /// <summary>
        /// Any unclear response is retried. Only a JSON {"error":"..."} body on a 4xx other than
        /// 401, 408 and 429 can make the result permanent.
        /// </summary>
        public static RunServiceFailure Classify(long code, string body, bool claim)
        {
            if (code >= 200 && code < 300) return RunServiceFailure.None;
            if (code < 400 || code == 401 || code == 408 || code == 429 || code >= 500)
                return RunServiceFailure.Temporary;
            if (!ServiceError(body)) return RunServiceFailure.Temporary;
            // During a claim, a 404 means the run is not on the service yet rather than gone for
            // good.
            if (code == 404 && claim) return RunServiceFailure.NotYetUploaded;
            // Outside a claim, a 409 conflict is retried.
            if (code == 409 && !claim) return RunServiceFailure.Temporary;
            return RunServiceFailure.Permanent;
        }

        private static bool ServiceError(string body)
        {
            string text = body?.Trim();
            return !string.IsNullOrEmpty(text) && text[0] == '{' && text[text.Length - 1] == '}'
                && Regex.IsMatch(text, @"^\{\s*""error""\s*:\s*""[^""]");
        }

        public static string ClaimJson(int actorId, string title = "")
        {
            return string.IsNullOrEmpty(title)
                ? "{\"actorId\":" + actorId + "}"
                : "{\"actorId\":" + actorId + ",\"title\":" + DiscordActivity.Quote(title) + "}";
        }

        public static string StatusText(string status, string reason, int rank)
        {
            switch (status)
            {
                case "pending": return "Verifying…";
                case "verified": return rank > 0 ? "Verified (rank " + rank + ")" : "Verified";
                case "rejected": return "Not verified (" + Reason(reason) + ")";
                default: return "Not uploaded";
            }
        }

        private static string Reason(string reason)
        {
            switch (reason)
            {
                case "FingerprintMismatch": return "unofficial build";
                case "infrastructure": return "verifier unavailable";
                case "CheckpointMismatch":
                case "StartMismatch": return "replay mismatch";
                case "Incomplete": return "incomplete recording";
                case "IllegalRecord":
                case "UnknownFormat":
                case "Corrupt": return "invalid recording";
                // Unmapped reasons are shown exactly as the service sent them.
                default: return string.IsNullOrWhiteSpace(reason) ? "unknown reason" : reason;
            }
        }
    }
}
