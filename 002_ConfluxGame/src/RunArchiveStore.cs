using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Conflux.Game
{
    public sealed class RunArchiveQueued
    {
        public RunReport Report;
        public RunArchiveUpload Upload;
        /// <summary>
        /// RecordingPath is set only for Host uploads; other modes leave it null.
        /// </summary>
        public int ClaimActor; public string RecordingPath; public long SavedUtcTicks; public string Title = "";
    }

    /// <summary>Retains extended finished-run sidecars for a bounded period.</summary>
    public static class RunArchiveStore
    {
        [Serializable]
        sealed class Record 
        { 
            public RunReport Report; 
            public bool Pending; 
            public string Rejection; 
            public long SavedUtcTicks; 
            public RunArchiveUpload Upload; 
            public int ClaimActor; 
            /// <summary>local|pending|waiting|validating|ranked|finished|hidden|rejected; authoritative when
            /// present, otherwise derived from the two booleans for old reports.</summary>
            public string Status; public string Reason; public int Rank; public string Title;
            /// <summary>
            /// Achievement ids kept with the run; Save stores an empty array instead of null.
            /// </summary>
            public string[] Earns;
        }
        static readonly object Gate = new();
        /// <summary>
        /// Newest reports kept in the main folder; older pending ones move to the pending folder
        /// instead of being deleted.
        /// </summary>
        const int KeepHistory = 10;
        /// <summary>
        /// Limit on pending records across both folders; a Save that would exceed it throws instead
        /// of silently dropping a queued run.
        /// </summary>
        const int Capacity = 256;
        const int MaximumFileBytes = 8 * 1024 * 1024;
        internal static string RootOverride;
        static string DirectoryPath => Path.Combine(RootOverride ?? Application.persistentDataPath, "run-reports-v1");
        static string PendingDirectoryPath => Path.Combine(DirectoryPath, "pending");
        public static string RecordingsFolder => Path.Combine(DirectoryPath, "recordings");
        public static string RecordingPath(string runId) => Path.Combine(RecordingsFolder, runId + ".cfxrun");

        /// <param name="upload">How eligible runs reach the services; the caller sets it from the
        /// payload it built the report from — never from anything authenticated in it.</param>
        /// <param name="claimActor">The local player's slot in the run's recording — names the column to claim.</param>
        public static void Save(RunReport report, RunArchiveUpload upload = RunArchiveUpload.None, int claimActor = 0, string title = "", string[] earns = null)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            lock (Gate)
            {
                Directory.CreateDirectory(DirectoryPath);
                // Make terminal reports of older committed runs eligible for removal. Local retention is
                // independent of this device's upload queue.
                Prune(KeepHistory);
                string path = FindPath(report.RunId);
                Record existing = Read(path);
                if (existing != null)
                {
                    // Saving the same run twice is a no-op only if the content is identical; a
                    // different report under the same id is refused so neither copy is
                    // overwritten.
                    if (JsonUtility.ToJson(existing.Report) != JsonUtility.ToJson(report)) throw new InvalidOperationException("A different report already uses this run ID.");
                    return;
                }
                // Host uploads are queued only when the recording already exists on disk, because
                // the upload needs that file.
                bool queued = upload != RunArchiveUpload.None && report.RankedEligible && report.Complete
                    && (upload != RunArchiveUpload.Host || RunRecordingFiles.HasRecording(RecordingPath(report.RunId)));
                if (queued && Records().Count(x => x.Item2.Pending) >= Capacity) throw new IOException("The local upload queue is full. Retry publishing pending runs before queuing more reports.");
                // Keeps nine so that, with the record written next, the main folder holds at most
                // ten.
                Prune(9);
                // ClaimActor and Upload are cleared for runs that are not queued, so a local-only
                // record never looks uploadable.
                Write(path, new Record { Report = report, Pending = queued, SavedUtcTicks = DateTime.UtcNow.Ticks, Upload = queued ? upload : RunArchiveUpload.None, ClaimActor = queued ? claimActor : 0, Status = queued ? "pending" : "local", Reason = "", Title = title ?? "", Earns = earns ?? Array.Empty<string>() });
                PruneRecordings();
            }
        }

        /// <summary>Deletes orphaned grid recordings, keeping any still referenced by a local report.</summary>
        static void PruneRecordings()
        {
            try
            {
                var keep = new HashSet<string>(Records().Select(x => x.Item2.Report.RunId), StringComparer.Ordinal);
                // Recordings younger than an hour are kept even when unreferenced, so a recording
                // still being written before its report is saved survives.
                new RunRecordingFiles(RecordingsFolder).Prune(keep, TimeSpan.FromHours(1));
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not prune run recordings: " + e.Message);
            }
        }

        public static RunReport[] List()
        {
            lock (Gate)
            {
                Prune(KeepHistory);
                // Only main-folder reports appear; equal timestamps are ordered by run id so the
                // list is stable.
                return Records(false).OrderByDescending(x => x.Item2.SavedUtcTicks).ThenBy(x => x.Item2.Report.RunId, StringComparer.Ordinal).Take(KeepHistory).Select(x => x.Item2.Report).ToArray();
            }
        }

        public static RunReport Load(string runId) { lock (Gate) { return Read(FindPath(runId))?.Report; } }

        public static RunArchiveQueued[] Pending()
        {
            lock (Gate)
            {
                Prune(KeepHistory);
                // Oldest first, so the upload queue drains in save order across both folders.
                return Records().Where(x => x.Item2.Pending).OrderBy(x => x.Item2.SavedUtcTicks).Select(x => new RunArchiveQueued
                   {Report = x.Item2.Report, Upload = x.Item2.Upload, ClaimActor = x.Item2.ClaimActor, RecordingPath = x.Item2.Upload == RunArchiveUpload.Host ? RecordingPath(x.Item2.Report.RunId) : null, SavedUtcTicks = x.Item2.SavedUtcTicks, Title = x.Item2.Title ?? "" }).ToArray();
            }
        }

        /// <summary>The world service's recorded outcome for one run: the authoritative status token,
        /// its reason (only meaningful for rejections), and the placement on a "ranked" verdict.
        /// An unknown run reads as "local".</summary>
        public static (string status, string reason, int rank) ServiceStatus(string runId)
        {
            lock (Gate)
            {
                var item = Read(FindPath(runId));
                if (item == null) return ("local", "", 0);
                // A stored status token wins; the older fields are consulted only when none was
                // written.
                if (!string.IsNullOrEmpty(item.Status)) return (item.Status, item.Reason ?? "", item.Rank);
                // Reports saved before the service reported verdicts carry only the two booleans.
                if (!string.IsNullOrEmpty(item.Rejection)) return ("rejected", item.Rejection, 0);
                return (item.Pending ? "pending" : "local", "", 0);
            }
        }

        /// <summary>The achievement ids this install was told the server granted with the run — kept
        /// locally so a relaunched menu still shows the toast its player dismissed too fast to read.
        /// Empty for an unknown run or one the server granted nothing.</summary>
        public static string[] Earns(string runId)
        {
            lock (Gate) { return Read(FindPath(runId))?.Earns ?? Array.Empty<string>(); }
        }

        /// <summary>Stamps a run with the service's recorded outcome. An unknown run is ignored,
        /// like every other setter here.</summary>
        public static void MarkStatus(string runId, string status, string reason, int rank)
        {
            lock (Gate)
            {
                var path = FindPath(runId);
                var item = Read(path);
                if (item == null) return;
                // A null status is stored as local, so later reads never fall through to the older
                // fields.
                item.Status = status ?? "local";
                item.Reason = Trim(reason);
                item.Rank = rank;
                Write(path, item);
            }
        }

        /// <summary>Stored reasons are treated as untrusted text: bounded on write so a hostile or
        /// broken value cannot grow the local file.</summary>
        static string Trim(string reason) =>
            string.IsNullOrEmpty(reason) ? "" : reason.Length <= 1000 ? reason : reason[..1000];

        /// <summary>The permanent world-service rejection for one local report, if one was recorded.</summary>
        public static string RejectionReason(string runId) { lock (Gate) return Read(FindPath(runId))?.Rejection; }

        /// <summary>Marks a previously uploaded pending report as permanently rejected. It is no longer
        /// queued for automatic upload, but remains local and displays the service's recorded reason.</summary>
        public static void MarkRejected(string runId, string reason)
        {
            lock (Gate)
            {
                Prune(KeepHistory);
                string path = FindPath(runId); var item = Read(path);
                // A record already moved to the pending folder is deleted rather than kept, since
                // that folder holds only runs still waiting to upload.
                if (item == null) return; if (IsQueued(path)) { File.Delete(path); return; }
                // An empty reason is replaced by a fixed message so a rejected run always has text
                // to show.
                item.Pending = false; item.Rejection = Trim(string.IsNullOrWhiteSpace(reason) ? "This report cannot be published." : reason); item.Status = "rejected"; item.Reason = item.Rejection; item.Rank = 0; Write(path, item);
                Prune(KeepHistory);
            }
        }

        public static void MarkUploaded(string runId)
        {
            lock (Gate)
            {
                Prune(KeepHistory);
                string path = FindPath(runId); var item = Read(path);
                // A call for a run that is not pending does nothing, so repeated upload
                // confirmations are harmless.
                if (item == null || !item.Pending) return; if (IsQueued(path)) { File.Delete(path); return; }
                item.Pending = false; Write(path, item);
                Prune(KeepHistory);
            }
        }

        static string ReportPath(string runId)
        {
            // Run ids become file names, so only letters, digits, underscore and hyphen up to 96
            // characters are allowed; that rules out path separators and dots.
            if (string.IsNullOrEmpty(runId) || runId.Length > 96 || runId.Any(c => !char.IsLetterOrDigit(c) && c != '_' && c != '-')) throw new ArgumentException("Invalid local run identity.", nameof(runId));
            return Path.Combine(DirectoryPath, runId + ".json");
        }
        /// <summary>
        /// Looks in the main folder first, then the pending folder; when neither file exists it
        /// returns the main-folder path, which is where a new record is written.
        /// </summary>
        static string FindPath(string runId) { var path = ReportPath(runId); if (File.Exists(path)) return path; var queued = Path.Combine(PendingDirectoryPath, Path.GetFileName(path)); return File.Exists(queued) ? queued : path; }
        static bool IsQueued(string path) => string.Equals(Path.GetDirectoryName(path), PendingDirectoryPath, StringComparison.OrdinalIgnoreCase);
        static Record Read(string path)
        {
            if (!File.Exists(path)) return null;
            try
            {
                var info = new FileInfo(path);
                // Oversized files are ignored rather than read into memory.
                if (info.Length > MaximumFileBytes) return null;
                var item = JsonUtility.FromJson<Record>(File.ReadAllText(path, Encoding.UTF8));
                // A record that fails to parse or has another schema counts as missing, so later
                // writes to that id may replace it.
                return item?.Report != null && item.Report.Schema == 1 ? item : null;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException) { Debug.LogWarning("Could not read saved run report: " + Path.GetFileName(path)); return null; }
        }
        static List<(string Path, Record Report)> Records(bool includeQueue = true)
        {
            var results = new List<(string, Record)>();
            if (!Directory.Exists(DirectoryPath)) return results;
            foreach (string file in Directory.GetFiles(DirectoryPath, "*.json"))
            {
                Record item = Read(file);
                if (item != null) results.Add((file, item));
            }
            if (includeQueue && Directory.Exists(PendingDirectoryPath))
                foreach (string file in Directory.GetFiles(PendingDirectoryPath, "*.json"))
                {
                    Record item = Read(file);
                    if (item != null) results.Add((file, item));
                }
            return results;
        }
        static void Prune(int keep)
        {
            // Never leave already-uploaded queued copies occupying the 256 local queue-record cap.
            if (Directory.Exists(PendingDirectoryPath)) foreach (var stale in Records().Where(x => IsQueued(x.Path) && !x.Report.Pending)) File.Delete(stale.Path);
            foreach (var old in Records(false).OrderByDescending(x => x.Report.SavedUtcTicks).ThenBy(x => x.Report.Report.RunId, StringComparer.Ordinal).Skip(keep))
            {
                // Past the newest keep reports, finished ones are deleted and pending ones move to
                // the pending folder, so queued uploads are never lost to retention.
                if (!old.Report.Pending) { File.Delete(old.Path); continue; }
                Directory.CreateDirectory(PendingDirectoryPath);
                var target = Path.Combine(PendingDirectoryPath, Path.GetFileName(old.Path));
                if (!File.Exists(target)) File.Move(old.Path, target);
                else
                {
                    // A current-queue record owns the run ID. Remove only an exact duplicate.
                    var kept = Read(target);
                    // An identical copy in the pending folder lets the duplicate go; a differing
                    // one stops the prune instead of choosing one.
                    if (kept == null || JsonUtility.ToJson(kept.Report) != JsonUtility.ToJson(old.Report.Report)) throw new IOException("Conflicting pending reports use the same run identity.");
                    File.Delete(old.Path);
                }
            }
        }
        static void Write(string path, Record record)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(record));
            // Same limit that Read enforces, so a record written here can always be read back.
            if (bytes.Length > MaximumFileBytes) throw new IOException("This run report exceeds the local archive size limit.");
            string temporary = path + ".tmp";
            // An OS or fault-injection failure may occur after file creation. Do not leave a
            // partial record in the fixed-size archive queue; the authoritative path was not replaced.
            try
            {
                // Flush(true) forces the bytes to disk before the swap, so a crash leaves either
                // the old record or the complete new one.
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // Replace swaps over an existing record; Move is used for a new one because
                // Replace needs a target file.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
