using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>대기함(pending 폴더)의 점검 결과·고친 결과를 서버에 올립니다.</summary>
    public class Uploader
    {
        /// <summary>올린 파일이 가는 폴더.</summary>
        public const string SentFolder = "sent";

        /// <summary>서버가 받지 않았거나 읽지 못한 파일이 가는 폴더.</summary>
        public const string RejectedFolder = "rejected";

        /// <summary>읽을 파일의 가장 큰 크기 — 비정상 파일 방어.</summary>
        private const long MaxFileBytes = 2 * 1024 * 1024;

        private readonly ServerClient _client;
        private readonly string _dir;
        /// <summary>
        /// Path of the scan file that carries TechNote for this run, or null; it is set anew at
        /// each SendAll.
        /// </summary>
        private string _noteTarget;

        public Uploader(ServerClient c, string pendingDir)
        {
            if (c == null) throw new ArgumentNullException("c");
            if (string.IsNullOrEmpty(pendingDir)) throw new ArgumentNullException("pendingDir");
            _client = c;
            _dir = pendingDir;
        }

        /// <summary>기술지원자 메모 — 이번에 올리는 점검 결과 파일 하나에 실려 나갑니다.</summary>
        public string TechNote { get; set; }

        public UploadSummary SendAll() { return SendAll(System.Threading.CancellationToken.None, null); }
        public UploadSummary SendAll(System.Threading.CancellationToken ct, Action<int, int> progress) { return SendAll(ct, progress, null); }

        /// <param name="only">null 이면 모두, 아니면 이 파일 이름만.</param>
        public UploadSummary SendAll(System.Threading.CancellationToken ct,
            Action<int, int> progress, IEnumerable<string> only)
        {
            var sum = new UploadSummary();
            // 이번에 못 올렸거나 고르지 않은 점검 아이디 — 여기에 딸린 고친 결과는 올리지 않고
            // 대기함에 둡니다(점검 결과가 먼저 올라가야 합니다).
            var heldScans = new HashSet<string>(StringComparer.Ordinal);

            List<PendingFile> queue;
            try
            {
                if (!Directory.Exists(_dir)) return sum;
                queue = ListQueue(_dir);
                // 창이 고른 것만 보냅니다(나머지는 다음에).
                if (only != null)
                {
                    var names = new HashSet<string>(only.Where(n => !string.IsNullOrEmpty(n)),
                                                    StringComparer.OrdinalIgnoreCase);
                    // 고르지 않은 점검의 아이디를 붙잡아 그에 딸린 고친 결과가 먼저 가지 않게 합니다.
                    foreach (var skipped in queue.Where(f => !f.IsFix && !names.Contains(f.Name)))
                    {
                        var heldId = TryReadScanId(skipped.Path);
                        if (heldId != null) heldScans.Add(heldId);
                    }
                    queue = queue.Where(f => names.Contains(f.Name)).ToList();
                }
            }
            catch (Exception e)
            {
                Log.Write("대기함 올리기", "대기함을 읽지 못했습니다: " + e.GetType().Name);
                // A folder read failure counts as one failure, with Total left at 0, so the caller
                // still sees an error.
                sum.Failed = 1;
                sum.FirstError = "대기함 폴더를 읽지 못했습니다. 점검 결과는 이 PC 에 남아 있습니다";
                return sum;
            }
            sum.Total = queue.Count;
            // 기술지원자 메모는 점검 파일 하나에만 실립니다.
            PendingFile noteFile = null;
            if (!string.IsNullOrWhiteSpace(TechNote))
            {
                var scans = queue.Where(f => !f.IsFix).ToList();
                // 재점검이 아닌 마지막 점검 파일을 먼저 고르고, 없으면 마지막 점검 파일에 싣습니다.
                noteFile = scans.LastOrDefault(f => !IsRecheckFile(f.Path)) ?? scans.LastOrDefault();
            }
            _noteTarget = noteFile == null ? null : noteFile.Path;

            bool stopped = false;   // 도중에 멈췄는지
            for (int i = 0; i < queue.Count; i++)
            {
                if (ct.IsCancellationRequested)
                {
                    sum.Cancelled = true;
                    // Includes the current file, which was never attempted.
                    sum.Remaining = queue.Count - i;
                    Log.Write("대기함 올리기", "그만두었습니다 (남은 파일 " + sum.Remaining + "개는 다음에)");
                    stopped = true;
                    break;
                }
                if (progress != null) progress(i, queue.Count);
                var f = queue[i];
                string err;
                bool stop;
                // ListQueue puts all scans ahead of all fixes, so by the time any fix is reached,
                // heldScans is complete.
                var outcome = f.IsFix
                    ? SendFix(f.Path, f.Name, sum, heldScans, out err, out stop)
                    : SendScan(f.Path, f.Name, sum, heldScans, out err, out stop);
                if (outcome == Outcome.Sent) continue;
                if (outcome == Outcome.Rejected)
                {
                    MoveAside(f.Path, f.Name, RejectedFolder);
                    sum.Rejected++;
                    continue;
                }
                sum.Failed++;
                if (sum.FirstError == null) sum.FirstError = err;
                if (stop)
                {
                    // The files after this one are counted as Failed; they stay in the queue
                    // untouched.
                    int left = queue.Count - i - 1;
                    sum.Failed += left;
                    Log.Write("대기함 올리기", "더 올리지 않고 멈춥니다 (남은 파일 " + left + "개는 다음에)");
                    stopped = true;
                    break;
                }
            }
            // Skip the final 100% report when stopped, so the bar does not claim everything was
            // sent.
            if (!stopped && progress != null) progress(queue.Count, queue.Count);
            Log.Write("대기함 올리기", "올림 " + sum.Sent + "건 · 못 올림 " + sum.Failed + "건"
                + (sum.Rejected > 0 ? " · 따로 치움 " + sum.Rejected + "건" : "")
                + (sum.Cancelled ? " · 그만둠" : ""));
            return sum;
        }

        /// <summary>대기함 파일을 보낼 차례로 잇습니다 — 점검 결과를 먼저, 고친 결과를 그 뒤에,
        /// 각각은 파일 이름 순입니다.</summary>
        public static List<PendingFile> ListQueue(string dir)
        {
            // The extension is checked again because a three-letter pattern in GetFiles also
            // matches longer extensions such as ".jsonx".
            var files = Directory.GetFiles(dir, "*.json")
                .Where(p => p.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                // 이름 순서는 문화와 상관없이 고정합니다.
                .OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal)
                .Select(p => new PendingFile { Path = p, Name = Path.GetFileName(p), IsFix = IsFixName(p) })
                .ToList();
            return files.Where(f => !f.IsFix).Concat(files.Where(f => f.IsFix)).ToList();
        }

        /// <summary>재점검 결과 파일인가 — 읽지 못하면 false.</summary>
        private static bool IsRecheckFile(string path)
        {
            try
            {
                if (new FileInfo(path).Length > MaxFileBytes) return false;
                var r = Json.ReadFile<ScanResult>(path);
                return r != null && r.IsRecheck;
            }
            catch (Exception) { return false; }
        }

        /// <summary>고친 결과 파일은 이름이 fix- 로 시작합니다.</summary>
        private static bool IsFixName(string path)
        {
            var fn = Path.GetFileName(path);
            return fn.StartsWith("fix-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>점검 결과 파일을 올릴 묶음으로 읽습니다. 너무 크거나 번호가 없으면 예외를 냅니다.</summary>
        public static UploadScan LoadScan(string path)
        {
            // The size is checked before reading, so an oversized file is never parsed. The
            // InvalidDataException makes the caller move it to rejected.
            if (new FileInfo(path).Length > MaxFileBytes)
                throw new InvalidDataException("파일이 너무 큽니다");
            var r = Json.ReadFile<ScanResult>(path);
            if (r == null || string.IsNullOrWhiteSpace(r.ScanId))
                throw new InvalidDataException("점검 번호가 없습니다");
            return UploadBuilder.FromScan(r);
        }

        /// <summary>고친 결과 파일을 올릴 묶음으로 읽습니다.</summary>
        public static FixReport LoadFix(string path)
        {
            if (new FileInfo(path).Length > MaxFileBytes)
                throw new InvalidDataException("파일이 너무 큽니다");
            var r = Json.ReadFile<FixReport>(path);
            if (r == null || string.IsNullOrWhiteSpace(r.ReportId) || string.IsNullOrWhiteSpace(r.ScanId))
                throw new InvalidDataException("번호가 없습니다");
            return UploadBuilder.Rescrub(r);
        }

        /// <summary>점검 파일에서 번호만 집어 봅니다 — 못 읽으면 null.</summary>
        private static string TryReadScanId(string path)
        {
            try
            {
                if (new FileInfo(path).Length > MaxFileBytes) return null;
                var r = Json.ReadFile<ScanResult>(path);
                return r == null || string.IsNullOrWhiteSpace(r.ScanId) ? null : r.ScanId;
            }
            catch (Exception) { return null; }
        }

        /// <summary>점검 결과 한 건을 올립니다. 못 올린 점검 아이디는 heldScans 에 넣어
        /// 그에 딸린 고친 결과(SendFix)가 올라가지 않게 합니다.</summary>
        private Outcome SendScan(string path, string name, UploadSummary sum,
                                  HashSet<string> heldScans,
                                  out string error, out bool stop)
        {
            string scanId;
            var outcome = SendScanCore(path, name, sum, out error, out stop, out scanId);
            // A scan that failed is held so that its fixes wait. A rejected scan is not held, and
            // its fixes may still be sent.
            if (outcome == Outcome.Failed && scanId != null) heldScans.Add(scanId);
            return outcome;
        }

        private Outcome SendScanCore(string path, string name, UploadSummary sum,
                                      out string error, out bool stop, out string scanId)
        {
            scanId = null;
            error = null;
            stop = false;
            UploadScan u;
            // Any read failure, size limit included, leads to Rejected, which moves the file out
            // of the pending folder for good.
            try { u = LoadScan(path); }
            catch (Exception e)
            {
                // 못 읽는 파일은 다시 보낼 수 없으니 따로 치웁니다.
                Log.Write("대기함 올리기", name + " 읽지 못해 따로 치움: " + e.GetType().Name);
                return Outcome.Rejected;
            }
            scanId = u.ScanId;
            if (_noteTarget != null && string.Equals(path, _noteTarget, StringComparison.OrdinalIgnoreCase))
                u.TechNote = TechNote;   // 기술지원자 메모
            UploadAnswer r;
            try
            {
                r = _client.UploadScan(u);
            }
            catch (Exception e)
            {
                Log.Write("대기함 올리기", name + " 올리다 예외: " + e.GetType().Name);
                error = "점검 결과를 올리지 못했습니다. 잠시 뒤 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다";
                return Outcome.Failed;
            }
            if (!r.Ok)
            {
                if (r.Refused)
                {
                    // 서버가 받지 않은 것은 따로 치웁니다.
                    Log.Write("대기함 올리기", name + " 서버가 받지 않아 따로 치움 (답 번호 " + r.Status + ")");
                    return Outcome.Rejected;
                }
                // 서버에 닿지 않거나 인증이 안 되면(401) 남은 것도 보내지 않고 멈춥니다.
                error = r.Error;
                // Stop the whole run when the server cannot be reached or returns 401, since every
                // later file would fail the same way. Other failures move on to the next file.
                stop = r.Unreachable || r.Status == 401;
                Log.Write("대기함 올리기", name + " 못 올림 (답 번호 " + r.Status + ")");
                return Outcome.Failed;
            }
            // The file is moved only after the server has accepted it. If the move fails, the same
            // file is sent again next time.
            MoveAside(path, name, SentFolder);
            sum.Sent++;
            sum.LatestScan = r;
            sum.SentScanIds.Add(u.ScanId);
            Log.Write("대기함 올리기", name + " 올림");
            return Outcome.Sent;
        }

        /// <summary>고친 결과 한 건을 올립니다. 붙을 점검이 이번에 못 올라갔으면(heldScans)
        /// 대기함에 두고, 막히면 점검 결과와 같은 방식으로 멈춥니다.</summary>
        private Outcome SendFix(string path, string name, UploadSummary sum,
                                 HashSet<string> heldScans,
                                 out string error, out bool stop)
        {
            error = null;
            stop = false;
            FixReport f;
            try { f = LoadFix(path); }
            catch (Exception e)
            {
                Log.Write("대기함 올리기", name + " 읽지 못해 따로 치움: " + e.GetType().Name);
                return Outcome.Rejected;
            }
            if (heldScans.Contains(f.ScanId))
            {
                Log.Write("대기함 올리기", name + " 은 붙을 점검이 아직 안 올라가 다음에 함께 올림");
                error = "고친 결과는 그 점검 결과가 먼저 올라가야 올릴 수 있어 이 PC 에 남겨 두었습니다 — 다음 연결 때 함께 올립니다";
                return Outcome.Failed;
            }
            bool ok;
            try { ok = _client.UploadFixReport(f); }
            catch (Exception e)
            {
                Log.Write("대기함 올리기", name + " 올리다 예외: " + e.GetType().Name);
                error = "고친 결과를 올리지 못했습니다. 잠시 뒤 다시 눌러 주세요. 이 PC 에 남아 있습니다";
                return Outcome.Failed;
            }
            if (!ok)
            {
                // These Last* values describe the UploadFixReport call just made. They must be
                // read before any other call to the client.
                if (_client.LastRefused)
                {
                    // 서버가 받지 않은 것은 따로 치웁니다.
                    Log.Write("대기함 올리기", name + " 서버가 받지 않아 따로 치움 (답 번호 " + _client.LastStatus + ")");
                    return Outcome.Rejected;
                }
                error = _client.LastError;
                // 서버에 닿지 않거나 인증이 안 되면(401) 멈춥니다.
                stop = _client.LastUnreachable || _client.LastStatus == 401;
                Log.Write("대기함 올리기", name + " 못 올림 (답 번호 " + _client.LastStatus + ")");
                return Outcome.Failed;
            }
            MoveAside(path, name, SentFolder);
            sum.Sent++;
            Log.Write("대기함 올리기", name + " 올림");
            return Outcome.Sent;
        }

        private enum Outcome { Sent, Failed, Rejected }

        /// <summary>파일을 대기함 아래 folder 로 옮깁니다. 같은 이름이 있으면 뒤에 번호를 붙입니다.</summary>
        private void MoveAside(string path, string name, string folder)
        {
            // Failures here are only logged. The file stays in the pending folder, and the item
            // has already been counted as sent or rejected.
            try
            {
                var dir = Path.Combine(_dir, folder);
                Directory.CreateDirectory(dir);
                var to = Path.Combine(dir, name);
                var stem = Path.GetFileNameWithoutExtension(name);
                var ext = Path.GetExtension(name);
                // A numeric suffix avoids overwriting an earlier file. For example, with a.json
                // present, the next ones are named a-2.json, then a-3.json.
                for (int i = 2; File.Exists(to); i++)
                    to = Path.Combine(dir, stem + "-" + i + ext);
                File.Move(path, to);
            }
            catch (Exception e)
            {
                // 옮기지 못하면 같은 파일을 다음에 또 보내게 되므로 로그에 남깁니다.
                Log.Write("대기함 올리기", name + " 을 " + folder + " 로 옮기지 못했습니다: " + e.GetType().Name);
            }
        }
    }
}
