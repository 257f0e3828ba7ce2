using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvteFen
{
    // =====================================================================
    //  ErrorReporter - 오류 수집기 클라이언트
    //
    //    * 최우선 원칙 : 앱을 절대로 죽이지 않는다. 전부 try/catch로 감싸고
    //      전송은 백그라운드 스레드에서만 한다(화면을 멈추지 않음). 보내지
    //      못하면 조용히 <데이터 폴더>\error_reports\ 큐에 보관하고,
    //      다음 실행 때 백그라운드에서 다시 보낸다.
    //    * 보내는 성공은  HTTP 200 . 봉투 필드명은 {program, version, computer,
    //      win, kind, task, message, log_tail, occurred}.
    // =====================================================================
    public static class ErrorReporter
    {
        // 수집기 주소와 인증 토큰
        private const string Endpoint = "https://watch.example/api/error-report";
        /// <summary>
        /// The bearer token is sent on every request, including to an endpoint overridden by
        /// PGERR_ENDPOINT.
        /// </summary>
        private const string Token = "YOUR_ERROR_REPORT_TOKEN";

        private const int TimeoutMs = 3000;     // 웹서버 응답이 늦어도 앱은 멈추지 않게
        /// <summary>
        /// The cap applies after each save, so the queue holds at most 50 files; the newest report
        /// is never the one removed.
        /// </summary>
        private const int MaxQueued = 50;       // 넘으면 가장 오래된 것부터 지운다

        private static string _program = "";
        private static string _version = "";
        /// <summary>
        /// An empty string means "no queue": SaveToQueue and FlushPending both return at once on
        /// length zero.
        /// </summary>
        private static string _queueDir = ""; // 설정하지 않았거나 만들지 못했으면 큐 기능을 끈다(보내는 것만 계속 시도)

        // 모든 Main() 맨 처음에 딱 한 번 → 이전 실행 때 보내지 못한 보고를 다시 보낸다.
        // dataDir : 큐(error_reports) 상위에 쓸 데이터 폴더. null이거나 폴더를 만들지 못하면 큐를 끈다.
        public static void Init(string program, string version, string dataDir)
        {
            _program = program ?? "";
            _version = version ?? "";
            // OR-ing keeps protocols already enabled and adds TLS 1.2 for the HTTPS endpoint; a
            // failure here only leaves the defaults.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            // 큐는 만들지 못해도 보고(Report)는 계속 된다 — 그때는 보내지 못한 것만 보관하지 못할 뿐 프로그램을 죽이지 않는다.
            try { _queueDir = Path.Combine(dataDir, "error_reports"); Directory.CreateDirectory(_queueDir); }
            catch { _queueDir = ""; }

            // Resending runs on its own thread so a slow or absent server never delays startup.
            RunInBackground(FlushPending);
        }

        // Report() : 웹서버로 1건 보낸다. 다른 코드에서는 이것만 부른다. 절대로 throw 하지 않는다.
        public static void Report(string kind, string task, string message, string logTail)
        {
            // An empty program name is the sign that Init has not run, so reports made earlier are
            // dropped rather than sent unlabelled.
            if (_program.Length == 0) return; // Init() 전 : 조용히 넘어간다(프로그램은 계속 간다)
            string json;
            // The JSON is built on the calling thread, so the timestamp is the moment of the
            // report, not the moment of sending.
            try { json = BuildJson(kind, task, message, logTail); }
            catch { return; }

            RunInBackground(() =>
            {
                // A report is queued only after the send fails; one that succeeded is never
                // written to disk.
                if (!TrySend(json)) SaveToQueue(json);
            });
        }

        // 보고는 화면을 멈추면 안 된다(느린 인터넷이 화면을 막지 않게)
        private static void RunInBackground(Action work)
        {
            try
            {
                // The inner catch keeps any failure in the work from ending the process through an
                // unhandled thread exception.
                var t = new Thread(() => { try { work(); } catch { } });
                t.IsBackground = true; // 다 보내기를 기다리며 프로그램이 닫히지 않게
                t.Start();
            }
            catch { /* 스레드도 못 만들면 보내지 않는다 */ }
        }

        // ---------------- JSON (라이브러리 없이 직접 만든다) ----------------

        internal static string BuildJson(string kind, string task, string message, string logTail)
        {
            var s = new StringBuilder(512);
            s.Append('{');
            Append(s, "program", _program, first: true);
            Append(s, "version", _version);
            Append(s, "computer", GetSafe(() => Environment.MachineName)); // 참고용(식별에는 쓰지 않음)
            Append(s, "win", GetSafe(() => Environment.OSVersion.VersionString)); // C#의 cmd 'ver'에 해당
            Append(s, "kind", kind ?? "");
            Append(s, "task", task ?? "");
            Append(s, "message", Scrub(message ?? ""));
            Append(s, "log_tail", Scrub(logTail ?? ""));
            // occurred is a bare number of Unix milliseconds in UTC, the only field not written as
            // a string.
            s.Append(",\"occurred\":").Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            s.Append('}');
            return s.ToString();
        }

        // "이름":"값" 한 쌍을 붙인다. 첫 필드가 아니면 앞에 쉼표를 넣는다.
        private static void Append(StringBuilder sb, string name, string value, bool first = false)
        {
            // Only the first field omits the leading comma, so "program" must stay first and
            // passed with first: true.
            if (!first) sb.Append(',');
            sb.Append('"').Append(name).Append("\":\"").Append(JsonEscape(value)).Append('"');
        }

        // 사용자 계정 이름(집 폴더 위치 포함)은 보내지 않는다 → 가린다. 대소문자는 구분하지 않는다.
        internal static string Scrub(string s)
        {
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // This masks the folder after \Users\ or /Users/ up to the next separator, quote or
            // line break; e.g. C:\Users\kim\a.txt becomes C:\Users\<계정>\a.txt.
            string r = Regex.Replace(s, @"([\\/]Users[\\/])[^\\/\r\n""]+", "$1<계정>", RegexOptions.IgnoreCase);
            string user = GetSafe(() => Environment.UserName);
            if (user.Length > 0)
            {
                // The account name is escaped so characters such as '.' or '$' match literally;
                // every occurrence anywhere in the text is masked, not only in paths.
                r = Regex.Replace(r, Regex.Escape(user), "<계정>", RegexOptions.IgnoreCase);
            }
            return r;
        }

        private static string GetSafe(Func<string> get)
        {
            try { return get() ?? ""; } catch { return ""; }
        }

        // JSON 글자열 값 변환 : \  "  줄바꿈 등은 \n \r \t 로, 기타 조종 글자는 \u00XX 로.
        internal static string JsonEscape(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c); // 한글 등은 UTF-8로 그대로
                        break;
                }
            }
            return sb.ToString();
        }

        // ---------------- 전송 ----------------

        private static bool TrySend(string json)
        {
            try
            {
                // A non-empty PGERR_ENDPOINT replaces the built-in address.
                string endpoint = Environment.GetEnvironmentVariable("PGERR_ENDPOINT"); // 시험용 수집기 주소
                if (string.IsNullOrEmpty(endpoint)) endpoint = Endpoint;
                var req = (HttpWebRequest)WebRequest.Create(endpoint);
                req.Method = "POST";
                req.ContentType = "application/json"; // 인코딩은 UTF-8(BOM 없음)
                req.Headers["Authorization"] = "Bearer " + Token;
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                // The body is sent without a BOM even though queued files are saved with one.
                byte[] body = new UTF8Encoding(false).GetBytes(json);
                req.ContentLength = body.Length;
                using (var rs = req.GetRequestStream()) { rs.Write(body, 0, body.Length); }
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // Any status other than 200, including other 2xx codes, counts as not
                    // delivered and the report is queued.
                    return resp.StatusCode == HttpStatusCode.OK; // HTTP 200 = 도착
                }
            }
            catch { return false; } // 끊김/서버 오류 → 큐에 보관
        }

        // ---------------- 보낼 곳이 없을 때의 두 번째 보험(큐) ----------------

        internal static void SaveToQueue(string json)
        {
            if (_queueDir.Length == 0) return; // 큐 폴더가 없으면 보내지 못한 것은 그대로 버린다(프로그램은 계속 감)
            try
            {
                // The UTC timestamp comes first so that sorting by name sorts by time; the 8 GUID
                // characters keep two saves in the same millisecond from colliding.
                string fn = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "_" +
                            Guid.NewGuid().ToString("N").Substring(0, 8) + ".json"; // 시간 순서대로 정리되는 이름
                File.WriteAllText(Path.Combine(_queueDir, fn), json, new UTF8Encoding(true)); // 저장은 BOM 있는 UTF-8
                // 쌓인 것이 MaxQueued개를 넘으면 가장 오래된 것부터 지운다(이름순 = 시간순)
                var all = Directory.GetFiles(_queueDir, "*.json").OrderBy(f => f).ToArray();
                // When there are 50 or fewer files the loop does not run; otherwise the oldest
                // ones by name are deleted until 50 remain.
                for (int i = 0; i < all.Length - MaxQueued; i++)
                {
                    try { File.Delete(all[i]); } catch { }
                }
            }
            catch { /* 큐에 못 넣어도 원래 할 일을 막지 않는다 */ }
        }

        // 앱을 켤 때 백그라운드에서 : 보내지 못한 보고를 순서대로 다시 보낸다. 보낸 것만 지운다.
        internal static void FlushPending()
        {
            if (_queueDir.Length == 0) return; // 큐 폴더를 만들지 못했으면 보낼 것도 없다
            string[] files;
            try { files = Directory.GetFiles(_queueDir, "*.json").OrderBy(f => f).ToArray(); }
            catch { return; }
            foreach (var f in files)
            {
                string json;
                // Encoding.UTF8 recognises and drops the BOM written by SaveToQueue, so the body
                // sent again matches the original JSON.
                try { json = File.ReadAllText(f, Encoding.UTF8); }
                catch { continue; }
                // Stopping at the first failure keeps the order and avoids a 3-second timeout for
                // every remaining file while offline.
                if (!TrySend(json)) return; // 다시 못 보내면 멈추고 다음 실행 때 다시 - 지우지 않는다
                // A file is deleted only after a confirmed 200.
                try { File.Delete(f); } catch { }
            }
        }

        // 단위 시험 전용 — 실제 시작 경로(Init)에서는 부르지 않는다
        internal static void ResetForTest(string program, string version, string queueDir)
        {
            _program = program;
            _version = version;
            _queueDir = queueDir;
        }
    }
}
