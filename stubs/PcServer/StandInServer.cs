// Stands in for PCSolver's server, which is not in the repository (shared/SERVER.md): it answers
// every call the program makes, on http://127.0.0.1:PORT/ and http://localhost:PORT/, and does the
// work of each call on what it is sent. The AI service behind the real server is not rebuilt: a
// diagnosis is made from the uploaded scan's own findings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PcServer
{
    public sealed class StandInOptions
    {
        /// <summary>0 = any free loopback port.</summary>
        public int Port { get; set; }
        /// <summary>The first pairing code; null = one is made up.</summary>
        public string Code { get; set; }
        public string ShopName { get; set; } = "예시 수리점";
        public string CustomerName { get; set; } = "예시 고객";
        public string TechName { get; set; } = "예시 기사";
        /// <summary>The ad-names list, one name a line; null = ad-names.txt beside the stand-in.</summary>
        public string NamesFile { get; set; }
        /// <summary>Where error reports are written; null = error_reports beside the stand-in.</summary>
        public string ReportDir { get; set; }
        /// <summary>Bodies above this are refused with 413.</summary>
        public long MaxBodyBytes { get; set; } = 4L << 20;
    }

    public sealed class StandInServer : IDisposable
    {
        private static readonly string Here = Path.GetDirectoryName(typeof(StandInServer).Assembly.Location);
        private static readonly TimeSpan Kst = TimeSpan.FromHours(9);
        private static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(10);   // what the pair window tells the user

        private readonly StandInOptions _o;
        private readonly object _gate = new object();
        private readonly Dictionary<string, (string Customer, DateTime Made)> _codes =   // code → customer, when made
            new Dictionary<string, (string Customer, DateTime Made)>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>(StringComparer.Ordinal);  // token → customer
        private readonly Dictionary<string, Scan> _scans = new Dictionary<string, Scan>(StringComparer.Ordinal);
        private readonly List<Scan> _scanOrder = new List<Scan>();
        private readonly Dictionary<string, Fix> _fixes = new Dictionary<string, Fix>(StringComparer.Ordinal);
        private readonly Random _random = new Random();
        private HttpListener _listener;
        private int _reportCount;

        private sealed class Scan
        {
            public string Id, Token, Customer, At, Received;
            public JObject Body;
            public int Asks;
            public JObject Feedback;
        }

        private sealed class Fix
        {
            public string Token, ScanId;
            public JObject Body;
        }

        public StandInServer(StandInOptions options)
        {
            _o = options ?? new StandInOptions();
            FirstCode = NewCode(_o.Code);
        }

        public string FirstCode { get; }
        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture); } }
        public string ErrorReportUrl { get { return BaseUrl + "/api/error-report"; } }
        public string ReportDir { get { return _o.ReportDir ?? Path.Combine(Here, "error_reports"); } }
        public int ErrorReportCount { get { lock (_gate) return _reportCount; } }

        /// <summary>Adds a pairing code, good for one pairing within 10 minutes, for the given customer (null = the options' customer).</summary>
        public string NewCode(string code = null, string customerName = null)
        {
            lock (_gate)
            {
                while (code == null || _codes.ContainsKey(code))
                    code = _random.Next(0, 1000000).ToString("D6", CultureInfo.InvariantCulture);
                _codes[code] = (customerName ?? _o.CustomerName, DateTime.UtcNow);
                return code;
            }
        }

        /// <summary>Ends every pairing: later calls with their tokens get 401.</summary>
        public void EndPairings()
        {
            lock (_gate) _tokens.Clear();
        }

        public void Start()
        {
            Port = _o.Port > 0 ? _o.Port : FreePort();
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Prefixes.Add("http://localhost:" + Port.ToString(CultureInfo.InvariantCulture) + "/");
            _listener.Start();
            var t = new Thread(Loop) { IsBackground = true, Name = "PcServer" };
            t.Start(_listener);
        }

        public void Dispose()
        {
            var l = _listener;
            _listener = null;
            if (l != null) { try { l.Close(); } catch (Exception) { } }
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Loop(object state)
        {
            var l = (HttpListener)state;
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch (Exception) { return; }   // closed
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            int status;
            object answer;
            try { status = Handle(ctx.Request, out answer); }
            catch (Exception e)
            {
                status = 500;
                answer = Error("서버가 요청을 처리하지 못했습니다 (" + e.GetType().Name + ")");
            }
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(answer));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        private static object Error(string text) { return new { error = text }; }

        // The scan a diagnosis or feedback call names, if this pairing uploaded it.
        private bool FindScan(JObject j, string token, out Scan s, out object answer)
        {
            string scanId = Str(j, "scanId");
            answer = null;
            if (scanId != null && _scans.TryGetValue(scanId, out s) && s.Token == token) return true;
            s = null;
            answer = Error("이 점검을 찾지 못했습니다");
            return false;
        }

        private int Handle(HttpListenerRequest req, out object answer)
        {
            string path = req.Url.AbsolutePath;
            if (req.HttpMethod != "POST") { answer = Error("POST 만 받습니다"); return 405; }
            // The body is read whole before any answer, so the client is never cut off mid-send.
            string body;
            using (var r = new StreamReader(req.InputStream, new UTF8Encoding(false))) body = r.ReadToEnd();
            if (Encoding.UTF8.GetByteCount(body) > _o.MaxBodyBytes) { answer = Error("보낸 내용이 너무 커서 받지 못했습니다"); return 413; }
            JObject j = ParseObject(body);
            if (j == null) { answer = Error("보낸 내용을 읽지 못했습니다 (JSON 이 아님)"); return 400; }

            switch (path)
            {
                case "/api/pair": return Pair(j, out answer);
                case "/api/ad-names": return AdNames(out answer);
                case "/api/error-report": return ErrorReport(j, body, out answer);
            }

            string customer;
            string token = Bearer(req);
            lock (_gate)
            {
                if (token == null || !_tokens.TryGetValue(token, out customer))
                {
                    answer = Error("연결이 끝났습니다 — 휴대폰에서 새 번호를 받아 다시 연결해 주세요");
                    return 401;
                }
                switch (path)
                {
                    case "/api/upload/scan": return UploadScan(j, token, customer, out answer);
                    case "/api/upload/fix-report": return UploadFix(j, token, customer, out answer);
                    case "/api/pc/diagnosis": return Diagnosis(j, token, out answer);
                    case "/api/pc/ai-feedback": return Feedback(j, token, out answer);
                }
            }
            answer = Error("없는 길입니다: " + path);
            return 404;
        }

        private static JObject ParseObject(string body)
        {
            try
            {
                using (var r = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None })
                    return JToken.Load(r) as JObject;
            }
            catch (Exception) { return null; }
        }

        private static string Bearer(HttpListenerRequest req)
        {
            string h = req.Headers["Authorization"] ?? "";
            return h.StartsWith("Bearer ", StringComparison.Ordinal) && h.Length > 7 ? h.Substring(7).Trim() : null;
        }

        private static string Str(JObject o, string name)
        {
            JToken t = o == null ? null : o[name];
            return t != null && t.Type == JTokenType.String ? ((string)t).Trim() : null;
        }

        private static string Now()
        {
            return DateTimeOffset.UtcNow.ToOffset(Kst).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        // ── /api/pair: a code is good for one pairing within CodeLife and gives a fresh token ──
        private int Pair(JObject j, out object answer)
        {
            string code = Str(j, "code") ?? "";
            if (!Regex.IsMatch(code, "^[0-9]{6}$")) { answer = Error("휴대폰에 나온 6자리 숫자를 넣어 주세요"); return 400; }
            string customer;
            lock (_gate)
            {
                (string Customer, DateTime Made) held;
                if (!_codes.TryGetValue(code, out held))
                {
                    answer = Error("번호가 맞지 않거나 이미 쓴 번호입니다 — 휴대폰에서 새 번호를 받아 주세요");
                    return 404;
                }
                if (DateTime.UtcNow - held.Made > CodeLife)
                {
                    answer = Error("받은 지 10분이 지난 번호입니다 — 휴대폰에서 새 번호를 받아 주세요");
                    return 404;
                }
                _codes.Remove(code);
                customer = held.Customer;
                string token = Guid.NewGuid().ToString("N");
                _tokens[token] = customer;
                answer = new { token = token, shopName = _o.ShopName, customerName = customer, techName = _o.TechName };
            }
            Console.WriteLine("짝 맺음: " + customer);
            return 200;
        }

        // ── /api/upload/scan: keep the scan (the customer's, whichever pairing sends it), match its
        //    fingerprint against the scans of earlier pairings ──
        private int UploadScan(JObject j, string token, string customer, out object answer)
        {
            string id = Str(j, "ScanId");
            if (string.IsNullOrEmpty(id) || !(j["Findings"] is JArray))
            {
                answer = Error("점검 번호나 결과 줄이 없어 받지 못했습니다");
                return 400;
            }
            Scan held;
            if (_scans.TryGetValue(id, out held) && held.Customer != customer)
            {
                answer = Error("이 점검은 다른 고객으로 이미 받았습니다");
                return 409;
            }

            Scan lastSame = null;
            var others = new HashSet<string>(StringComparer.Ordinal);
            var reasons = new List<string>();
            foreach (Scan s in _scanOrder)
            {
                if (s.Id == id || s.Token == token) continue;   // this pairing's own scans are not a last visit
                List<string> why = SamePc(j["Fingerprint"] as JObject, s.Body["Fingerprint"] as JObject);
                if (why.Count == 0) continue;
                if (s.Customer == customer) { lastSame = s; reasons = why; }
                else others.Add(s.Customer);
            }

            if (held == null)
            {
                held = new Scan { Id = id, Token = token, Customer = customer };
                _scans[id] = held;
                _scanOrder.Add(held);
            }
            held.Body = j;
            held.At = Str(j, "AtKst") ?? Now();
            held.Received = Now();

            answer = new
            {
                match = lastSame != null ? "same" : "new",
                reasons = reasons,
                otherCustomerCount = others.Count,
                lastVisit = lastSame == null ? null : new { at = lastSame.At, summary = VisitSummary(lastSame) },
            };
            return 200;
        }

        private static readonly string[][] Marks =
        {
            new[] { "BoardUuid", "메인보드 번호" }, new[] { "BoardSerial", "메인보드 일련번호" },
            new[] { "MachineGuid", "윈도우 번호" }, new[] { "SystemDiskSerial", "디스크 번호" },
            new[] { "ActiveMac", "랜카드 번호" },
        };

        /// <summary>The marks two fingerprints share; empty when they are not the same PC.</summary>
        private static List<string> SamePc(JObject a, JObject b)
        {
            var why = new List<string>();
            if (a == null || b == null) return why;
            foreach (string[] m in Marks)
            {
                string x = Str(a, m[0]), y = Str(b, m[0]);
                if (!string.IsNullOrEmpty(x) && string.Equals(x, y, StringComparison.OrdinalIgnoreCase)) why.Add(m[1]);
            }
            var macs = Macs(b);
            if (Macs(a).Any(macs.Contains) && !why.Contains("랜카드 번호")) why.Add("랜카드 번호");
            return why;
        }

        private static HashSet<string> Macs(JObject f)
        {
            var list = f["Macs"] as JArray;
            return new HashSet<string>(list == null ? Enumerable.Empty<string>()
                : list.Where(t => t.Type == JTokenType.String && ((string)t).Trim().Length > 0)
                      .Select(t => ((string)t).Trim().ToUpperInvariant()));
        }

        // A visit is a pairing: the fixes on all its scans, else the concerns of the scan named.
        private string VisitSummary(Scan s)
        {
            int fixedCount = _fixes.Values.Where(f => _scans[f.ScanId].Token == s.Token)
                .SelectMany(f => (f.Body["Results"] as JArray ?? new JArray()).OfType<JObject>())
                .Count(r => r["Ok"] != null && r["Ok"].Type == JTokenType.Boolean && (bool)r["Ok"]);
            if (fixedCount > 0) return "고친 것 " + fixedCount + "건";
            int concerns = Findings(s.Body).Count(f => Weight(f) > 0);
            return "점검 · 볼 줄 " + concerns + "개";
        }

        // ── /api/upload/fix-report: kept beside the scan it belongs to, if that scan is this customer's ──
        private int UploadFix(JObject j, string token, string customer, out object answer)
        {
            string id = Str(j, "ReportId"), scanId = Str(j, "ScanId");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(scanId))
            {
                answer = Error("고친 결과 번호나 점검 번호가 없어 받지 못했습니다");
                return 400;
            }
            Scan s;
            if (!_scans.TryGetValue(scanId, out s) || s.Customer != customer)
            {
                answer = Error("이 고친 결과가 붙을 점검을 받은 적이 없습니다");
                return 404;
            }
            _fixes[id] = new Fix { Token = token, ScanId = scanId, Body = j };
            answer = new { ok = true };
            return 200;
        }

        // ── /api/pc/diagnosis: one in-progress answer, then an answer made from the scan's findings ──
        private int Diagnosis(JObject j, string token, out object answer)
        {
            Scan s;
            if (!FindScan(j, token, out s, out answer)) return 404;
            s.Asks++;
            if (s.Asks == 1)
            {
                answer = new { state = "running", since = s.Received, answer = (object)null, feedback = s.Feedback };
                return 200;
            }
            answer = new
            {
                state = s.Asks == 2 ? "first" : "reviewed_same",
                reviewSameAi = true,
                since = s.Received,
                answer = MakeAnswer(s.Body),
                feedback = s.Feedback,
            };
            return 200;
        }

        private static IEnumerable<JObject> Findings(JObject scan)
        {
            return (scan["Findings"] as JArray ?? new JArray()).OfType<JObject>();
        }

        private static int Weight(JObject f)
        {
            string s = Str(f, "Severity");
            return s == "Danger" ? 2 : s == "Caution" ? 1 : 0;
        }

        private static object MakeAnswer(JObject scan)
        {
            // Most severe first; equal weights keep the scan's order.
            var worst = Findings(scan).Select((f, i) => new { f, i }).Where(x => Weight(x.f) > 0)
                .OrderByDescending(x => Weight(x.f)).ThenBy(x => x.i).Select(x => x.f).ToList();
            string summary = worst.Count == 0
                ? "점검 결과에서 손볼 곳을 찾지 못했습니다 — 증상이 남아 있으면 기사에게 알려 주세요"
                : "위험 " + worst.Count(f => Weight(f) == 2) + "줄 · 주의 " + worst.Count(f => Weight(f) == 1)
                    + "줄이 나왔습니다. 먼저 볼 것: " + Str(worst[0], "Title");
            var candidates = worst.Take(3).Select((f, i) =>
            {
                string kind = Str(f, "FixKind");
                return new
                {
                    rank = i + 1,
                    cause = Str(f, "Title"),
                    why = Str(f, "Detail"),
                    likelihood = Weight(f) == 2 ? "high" : "medium",
                    evidence = new[] { Str(f, "Id") },
                    steps = new[] { string.IsNullOrEmpty(kind) ? "목록의 그 줄을 펼쳐 안내를 따릅니다" : "목록의 그 줄에서 [고치기] 를 누릅니다" },
                    fix = string.IsNullOrEmpty(kind) ? null : new { findingId = Str(f, "Id"), fixKind = kind, name = Str(f, "Title") },
                };
            }).ToList();
            return new
            {
                summary = summary,
                confidence = worst.Any(f => Weight(f) == 2) ? "high" : worst.Count > 0 ? "medium" : "low",
                points = worst.Take(5).Select(f => new { text = Str(f, "Title"), seen = true }).ToList(),
                candidates = candidates,
                sources = new object[0],
            };
        }

        // ── /api/pc/ai-feedback: stored, and echoed by the next diagnosis ──
        private int Feedback(JObject j, string token, out object answer)
        {
            Scan s;
            if (!FindScan(j, token, out s, out answer)) return 404;
            JToken choice = j["choice"];
            string other = Str(j, "otherText") ?? "";
            bool clear = choice == null || choice.Type == JTokenType.Null;
            bool number = !clear && choice.Type == JTokenType.Integer && (long)choice >= 1 && (long)choice <= 3;
            string word = !clear && choice.Type == JTokenType.String ? (string)choice : null;
            if (!clear && !number && word != "not_fixed" && word != "other")
            {
                answer = Error("회신 값이 맞지 않습니다");
                return 400;
            }
            if (word == "other" && (other.Length == 0 || other.Length > 300))
            {
                answer = Error("다른 원인은 1~300자로 적어 주세요");
                return 400;
            }
            s.Feedback = clear ? null : new JObject
            {
                ["choice"] = choice.DeepClone(),
                ["otherText"] = word == "other" ? other : null,
                ["at"] = Now(),
                ["where"] = "pc",
            };
            answer = new { ok = true };
            return 200;
        }

        // ── /api/ad-names: read from the names file on every call ──
        private int AdNames(out object answer)
        {
            string file = _o.NamesFile ?? Path.Combine(Here, "ad-names.txt");
            if (!File.Exists(file)) { answer = Error("광고 이름 목록 파일이 없습니다"); return 500; }
            var names = File.ReadAllLines(file, Encoding.UTF8).Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            answer = new { names = names };
            return 200;
        }

        // ── error reports (what PGERR_ENDPOINT receives): written to a folder and counted ──
        private int ErrorReport(JObject j, string body, out object answer)
        {
            if (string.IsNullOrEmpty(Str(j, "program")) || string.IsNullOrEmpty(Str(j, "kind")))
            {
                answer = Error("program · kind 가 없는 오류 보고입니다");
                return 400;
            }
            Directory.CreateDirectory(ReportDir);
            string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "_"
                + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
            File.WriteAllText(Path.Combine(ReportDir, name), body, new UTF8Encoding(false));
            lock (_gate) _reportCount++;
            Console.WriteLine("오류 보고: " + Str(j, "kind") + " / " + Str(j, "task"));
            answer = new { ok = true };
            return 200;
        }
    }
}
