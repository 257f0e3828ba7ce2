/*
 * Calls the server from this PC through an IServerTransport to pair, upload a scan summary, upload
 * a fix report, fetch a diagnosis and send AI feedback, and turns transport exceptions and bad
 * answers into result objects or false. Pair has to succeed first: it keeps the token that the
 * four later calls send as bearer, and without it they return a 401 failure without calling the
 * transport. Every request passes through PostCore, which maps an exception or null answer to
 * status 0 and logs only a masked reason. Callers then separate status 0 (unreachable), non-200
 * (message from ErrorOf) and a 200 whose body is not a JSON object. UploadFixReport and
 * SendAiFeedback report through the Last* properties, which they reset on entry, while the other
 * calls return their own answer objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace PCSolver.Core
{
    /// <summary>
    /// PC 쪽에서 서버를 부르는 길.
    ///
    /// 서버가 닿지 않거나 거절되어도 점검 결과는 이 PC 에 남고, 여기서 난 일은 예외로 새지 않는다.
    ///
    /// 모든 메서드는 동기다 — 시간제한은 전송부에 넘기는 Timeout 으로 묶는다.
    /// 접속 토큰(token)은 로그에 남기지 않는다.
    /// </summary>
    public class ServerClient
    {
        // 로그에 남기는 까닭 글의 길이 — 아무리 길어도 잘라 둔다.
        private const int LogReasonMax = 200;

        /// <summary>
        /// Handed to the transport on every request, so no call waits longer than the transport
        /// honours for 15 seconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        private readonly IServerTransport _t;
        /// <summary>
        /// Set only by a successful Pair. A failed later Pair leaves an earlier token in place, so
        /// IsPaired stays true.
        /// </summary>
        private string _token;

        // 진단 받기가 끊긴 동안에는 같은 실패를 되풀이해 로그에 남기지 않는다.
        private bool _diagDown;

        /// <summary>
        /// @param t 서버로 가는 전송부.
        /// </summary>
        public ServerClient(IServerTransport t)
        {
            // The null check runs in the constructor, so every later method can use the transport
            // without checking.
            if (t == null) { throw new ArgumentNullException("t"); }
            _t = t;
        }

        /// <summary>서버와 짝을 맺은 뒤이면 true. 접속 토큰은 Pair 가 받아 이 안에만 둔다.</summary>
        public bool IsPaired { get { return !string.IsNullOrEmpty(_token); } }

        /// <summary>
        /// 마지막 호출이 실패한 까닭. null 이면 실패가 없었다.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>마지막 호출의 답 번호 — 서버에 닿지 못했으면 0.</summary>
        public int LastStatus { get; private set; }

        /// <summary>true = 마지막 호출이 서버에 닿지 못했다.</summary>
        public bool LastUnreachable { get; private set; }

        /// <summary>true = 서버가 내용을 거절했다 — 400·404·409 에 error 가 붙은 답, 또는 413.</summary>
        public bool LastRefused { get; private set; }

        // ── Pair ──
        public PairResult Pair(string code)
        {
            // Trim comes before the match, so " 123456 " passes. Null becomes "" and fails, as do
            // "12345" and "12a456".
            string c = (code ?? "").Trim();
            if (!Regex.IsMatch(c, @"^[0-9]{6}$"))
            {
                return new PairResult { Error = "휴대폰에 나온 6자리 숫자를 넣어 주세요" };
            }

            // The code is passed as a secret as well as in the body, so SafeReason masks it if it
            // shows up in a connection-failure log line.
            TransportAnswer a = Post("/api/pair", Json.Serialize(new { code = c }), null, c);
            // Status 0 is what PostCore produces for any exception or null answer, so it means the
            // server was never reached.
            if (a.Status == 0)
            {
                return new PairResult { Error = "서버에 연결하지 못했습니다 — 인터넷 연결을 확인하고 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다" };
            }
            // Pair does not use IsRefusal; every non-200 answer is shown as ErrorOf's text.
            if (a.Status != 200)
            {
                Log.Write("짝 맺기", "서버가 받지 않았습니다 (답 번호 " + a.Status + ")");
                return new PairResult { Error = ErrorOf(a) };
            }

            // A 200 whose body is not an object, or whose token is missing, empty or not a string,
            // is a failure and leaves _token unchanged.
            JObject j = ParseObject(a.Body);
            string token = j == null ? null : Str(j, "token");
            if (string.IsNullOrEmpty(token))
            {
                Log.Write("짝 맺기", "서버 답에 열쇠가 없습니다");
                return new PairResult { Error = "서버가 보낸 답을 읽지 못했습니다. 잠시 뒤 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다" };
            }

            // Stored only after a non-empty token is read, so IsPaired turns true only on a
            // complete answer.
            _token = token;

            Log.Write("짝 맺기", "연결됐습니다");
            return new PairResult
            {
                Ok = true,
                Token = token,
                ShopName = Str(j, "shopName"),
                CustomerName = Str(j, "customerName"),
                TechName = Str(j, "techName"),
            };
        }

        // ── 점검 결과 업로드 ──

        /// <summary>
        /// 점검이 끝난 뒤 이번 점검의 요약을 서버에 보내고, 서버의 대조 결과를 받는다(POST /api/upload/scan).
        /// </summary>
        public UploadAnswer UploadScan(UploadScan s)
        {
            if (s == null) { throw new ArgumentNullException("s"); }
            // No request is made. The 401 is set locally, and UploadScan does not touch the Last*
            // properties.
            if (!IsPaired)
            {
                return new UploadAnswer
                {
                    Error = "서버와 아직 연결되지 않았습니다. 휴대폰에서 받은 6자리 번호로 먼저 연결해 주세요",
                    Status = 401,
                };
            }

            TransportAnswer a = Post("/api/upload/scan", Json.Serialize(s), _token);
            if (a.Status == 0)
            {
                return new UploadAnswer { Error = "서버에 연결하지 못했습니다 — 인터넷 연결을 확인하고 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다", Unreachable = true };
            }
            if (a.Status != 200)
            {
                // 닿지 못한 일과 서버가 내용을 거절한 일은 따로 가른다.
                return new UploadAnswer { Error = ErrorOf(a), Status = a.Status, Refused = IsRefusal(a) };
            }

            // A 200 with an unreadable body keeps Status 200 but leaves Ok false, so callers must
            // check Ok, not Status.
            JObject j = ParseObject(a.Body);
            if (j == null)
            {
                return new UploadAnswer
                {
                    Error = "서버가 보낸 답을 읽지 못했습니다. 잠시 뒤 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다",
                    Status = a.Status,
                };
            }

            // Fields of the wrong JSON type fall back quietly: Match becomes null, Reasons an
            // empty list, OtherCustomerCount 0 and LastVisitText "".
            return new UploadAnswer
            {
                Ok = true,
                Status = 200,
                Match = Str(j, "match"),
                Reasons = Strings(j["reasons"]),
                OtherCustomerCount = Count(j["otherCustomerCount"]),
                LastVisitText = LastVisitOf(j["lastVisit"] as JObject),
            };
        }

        // ── 수리 기록 업로드 ──

        /// <summary>
        /// 고친 기록을 서버에 보낸다(POST /api/upload/fix-report).
        /// </summary>
        /// <returns>true = 서버가 받았다. false = 받지 않았다 — 까닭은 LastError.</returns>
        public bool UploadFixReport(FixReport r)
        {
            if (r == null) { throw new ArgumentNullException("r"); }

            // Reset before any check so a failure left by an earlier call never shows as this
            // call's reason.
            LastError = null;
            LastStatus = 0;
            LastUnreachable = false;
            LastRefused = false;
            if (!IsPaired)
            {
                LastError = "서버와 아직 연결되지 않았습니다. 휴대폰에서 받은 6자리 번호로 먼저 연결해 주세요";
                LastStatus = 401;
                return false;
            }

            TransportAnswer a = Post("/api/upload/fix-report", Json.Serialize(r), _token);
            // Recorded before branching, so LastStatus is 0 when unreachable and the real code for
            // any answer that came back.
            LastStatus = a.Status;
            if (a.Status == 0)
            {
                LastError = "서버에 연결하지 못했습니다 — 인터넷 연결을 확인하고 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다";
                LastUnreachable = true;
                return false;
            }
            if (a.Status != 200)
            {
                LastError = ErrorOf(a);
                LastRefused = IsRefusal(a);
                return false;
            }
            return true;
        }

        // ── 진단 받기 ──

        /// <summary>
        /// 이 점검에 대한 서버의 진단을 받는다(POST /api/pc/diagnosis).
        /// 연결되지 않았으면 401, 닿지 않으면 Unreachable 로 돌아온다.
        /// </summary>
        public DiagnosisAnswer GetDiagnosis(string scanId)
        {
            if (!IsPaired)
            {
                return new DiagnosisAnswer
                {
                    Error = "서버와 아직 연결되지 않았습니다. 휴대폰에서 받은 6자리 번호로 먼저 연결해 주세요",
                    Status = 401,
                };
            }

            // 이미 끊긴 동안(_diagDown)에는 다시 실패해도 로그에 남기지 않는다.
            TransportAnswer a = PostCore("/api/pc/diagnosis", Json.Serialize(new { scanId = scanId }), _token, !_diagDown, null);
            // True only after an unreachable call, and cleared by any answer that came back. A run
            // of failures logs once: the first is written, the second is silent, a success resets
            // the flag, and the next failure is written again.
            _diagDown = a.Status == 0;
            if (a.Status == 0)
            {
                return new DiagnosisAnswer { Error = "서버에 연결하지 못했습니다 — 인터넷 연결을 확인하고 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다", Unreachable = true };
            }
            if (a.Status != 200)
            {
                return new DiagnosisAnswer { Error = ErrorOf(a), Status = a.Status };
            }

            JObject j = ParseObject(a.Body);
            if (j == null)
            {
                return new DiagnosisAnswer
                {
                    Error = "서버가 보낸 답을 읽지 못했습니다. 잠시 뒤 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다",
                    Status = a.Status,
                };
            }

            DiagnosisAnswer answer = new DiagnosisAnswer { Ok = true, Status = 200, View = ParseDiagnosis(j) };

            // 서버 시계와 이 PC 시계의 차. 서버 시각이 없으면 null.
            DateTimeOffset? serverNow = a.ServerDate;
            // Server time minus local UTC time. If the server is 30 seconds ahead the offset is
            // +30s; a negative value means the PC clock is ahead.
            answer.ClockOffset = serverNow == null ? (TimeSpan?)null : serverNow.Value - DateTimeOffset.UtcNow;
            return answer;
        }

        // ── AI 회신 ──

        /// <summary>
        /// 고객의 AI 회신을 보낸다(POST /api/pc/ai-feedback). choice 가 null 이면 지운다.
        /// </summary>
        /// <returns>true = 서버가 받았다. false = 받지 않았다 — 까닭은 LastError.</returns>
        public bool SendAiFeedback(string scanId, object choice, string otherText)
        {
            // Same reset as UploadFixReport, so LastUnreachable and LastRefused start false on
            // each call.
            LastError = null;
            LastStatus = 0;
            LastUnreachable = false;
            LastRefused = false;
            if (!IsPaired)
            {
                LastError = "서버와 아직 연결되지 않았습니다. 휴대폰에서 받은 6자리 번호로 먼저 연결해 주세요";
                LastStatus = 401;
                return false;
            }

            // A null choice is still serialized and sent; the log line at the end then records it
            // as a clear.
            TransportAnswer a = Post("/api/pc/ai-feedback",
                Json.Serialize(new { scanId = scanId, choice = choice, otherText = otherText }), _token);
            LastStatus = a.Status;
            if (a.Status == 0)
            {
                LastError = "서버에 연결하지 못했습니다 — 인터넷 연결을 확인하고 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다";
                LastUnreachable = true;
                return false;
            }
            // This path sets LastError from ErrorOf and logs the status, but leaves LastRefused
            // false.
            if (a.Status != 200)
            {
                LastError = ErrorOf(a);
                Log.Write("AI 회신", "서버가 받지 않았습니다 (답 번호 " + a.Status + ")");
                return false;
            }

            Log.Write("AI 회신", choice == null ? "지움" : "보냄");
            return true;
        }

        // ── 진단 답 풀이 ──

        /// <summary>
        /// 진단 답 JObject 를 화면에 실을 값으로 푼다. 꼴이 맞지 않는 자리는 버린다.
        /// </summary>
        internal static DiagnosisView ParseDiagnosis(JObject o)
        {
            // State falls back to "none" when missing or not a string; the other text fields stay
            // null in that case.
            DiagnosisView view = new DiagnosisView
            {
                State = Text(o, "state") ?? "none",
                FailKind = Text(o, "failKind"),
                ReviewSameAi = Bool(o, "reviewSameAi"),
                ReviewReason = Text(o, "reviewReason"),
                Since = Text(o, "since"),
            };

            // Get ignores key case, so "Answer" and "answer" both match, unlike Str, which matches
            // the name exactly.
            JObject answer = Get(o, "answer") as JObject;

            if (answer != null)
            {
                AiAnswer a = new AiAnswer { Summary = Text(answer, "summary"), Confidence = Text(answer, "confidence") };

                JArray points = Get(answer, "points") as JArray;
                if (points != null)
                {
                    // Take(5) counts objects before blank texts are dropped. With five objects of
                    // which two have blank text, three points remain and a sixth object is never
                    // read.
                    foreach (JObject p in points.OfType<JObject>().Take(5))   // 다섯 개까지
                    {
                        string text = Text(p, "text");
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            a.Points.Add(new AiPoint { Text = text.Trim(), Seen = Bool(p, "seen") });
                        }
                    }
                }

                JArray candidates = Get(answer, "candidates") as JArray;
                if (candidates != null)
                {
                    // Take(3) counts raw tokens, so a non-object among the first three uses up a
                    // slot and fewer than three candidates come out.
                    foreach (JToken token in candidates.Take(3))
                    {
                        JObject c = token as JObject;
                        if (c == null) { continue; }
                        JToken rankToken = Get(c, "rank");
                        // Only JSON integers count, clamped to 0–9: 12 gives 9, -3 gives 0, and
                        // the string "2" gives 0.
                        AiCandidate candidate = new AiCandidate
                        {
                            Rank = rankToken != null && rankToken.Type == JTokenType.Integer
                                ? (int)Math.Max(0L, Math.Min(9L, (long)rankToken))
                                : 0,
                            Cause = Text(c, "cause"),
                            Why = Text(c, "why"),
                            Facts = Strings(Get(c, "facts")).Take(5).ToList(),
                            Guesses = Strings(Get(c, "guesses")).Take(5).ToList(),
                            Likelihood = Text(c, "likelihood"),
                            Evidence = Strings(Get(c, "evidence")),
                            HowToCheck = Text(c, "howToCheck"),
                            Steps = Strings(Get(c, "steps")).Take(10).ToList(),
                            Parts = Text(c, "parts"),
                        };

                        // findingId 가 없으면 고침 항목은 없는 것으로 둔다.
                        JObject fix = Get(c, "fix") as JObject;
                        string findingId = fix == null ? null : Text(fix, "findingId");
                        // The fix object is dropped whole when findingId is missing or empty, even
                        // if fixKind and name are present.
                        if (!string.IsNullOrEmpty(findingId))
                        {
                            candidate.Fix = new AiFix
                            {
                                FindingId = findingId,
                                FixKind = Text(fix, "fixKind"),
                                Name = Text(fix, "name"),
                            };
                        }

                        // The candidate is built first and dropped here if Cause is blank. A
                        // dropped candidate still used one of the three slots.
                        if (!string.IsNullOrWhiteSpace(candidate.Cause)) { a.Candidates.Add(candidate); }
                    }
                }

                JArray sources = Get(answer, "sources") as JArray;
                if (sources != null)
                {
                    // Sources have no count limit, and Title or Url may be null when the field is
                    // not a string.
                    foreach (JObject s in sources.OfType<JObject>())
                    {
                        a.Sources.Add(new AiSource { Title = Text(s, "title"), Url = Text(s, "url") });
                    }
                }

                view.Answer = a;
            }

            JObject fb = Get(o, "feedback") as JObject;
            if (fb != null)
            {
                JToken c = Get(fb, "choice");
                // choice 는 정수나 문자열일 때만 받는다.
                string choice = c == null ? null
                    : c.Type == JTokenType.Integer ? ((long)c).ToString(CultureInfo.InvariantCulture)
                    : c.Type == JTokenType.String ? (string)c : null;
                // A choice of 2 becomes "2" and "other" stays as it is, but 2.0 or true gives null
                // and no Feedback is set at all.
                if (choice != null)
                {
                    view.Feedback = new AiFeedback { Choice = choice, OtherText = Text(fb, "otherText"), At = Text(fb, "at"), Where = Text(fb, "where") };
                }
            }

            JObject pn = Get(o, "pendingNew") as JObject;
            if (pn != null)
            {
                view.PendingNew = new AiPending { State = Text(pn, "state"), FailKind = Text(pn, "failKind") };
            }

            return view;
        }

        /// <summary>
        /// Used by the diagnosis parser only; the upload and pairing paths read fields through Str,
        /// which is case-sensitive.
        /// </summary>
        private static JToken Get(JObject o, string name)
        {
            return o.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static string Text(JObject o, string name)
        {
            JToken t = Get(o, name);
            // A number or bool under the name gives null, not its text form.
            return t != null && t.Type == JTokenType.String ? (string)t : null;
        }

        private static bool Bool(JObject o, string name)
        {
            JToken t = Get(o, name);
            // Only a real JSON true gives true; the string "true" or 1 gives false.
            return t != null && t.Type == JTokenType.Boolean && (bool)t;
        }

        /// <summary>
        /// 서버가 내용을 거절했는지 — 413 이거나, 400·404·409 에 error 설명이 붙은 답이면 true.
        /// </summary>
        private static bool IsRefusal(TransportAnswer a)
        {
            if (a.Status == 413) { return true; }                 // SCAN_TOO_LARGE
            // A 400, 404 or 409 counts as a refusal only when the body carries a non-blank error
            // string. A bare 400 or any 500 does not.
            if (a.Status != 400 && a.Status != 404 && a.Status != 409) { return false; }
            JObject j = ParseObject(a.Body);
            return j != null && !string.IsNullOrWhiteSpace(Str(j, "error"));
        }

        /// <summary>
        /// The params array lets Pair pass the pairing code as a secret to mask; other callers pass
        /// none.
        /// </summary>
        private TransportAnswer Post(string path, string json, string bearer, params string[] secrets)
        {
            return PostCore(path, json, bearer, true, secrets);
        }

        // logDown — false 면 닿지 못한 일을 로그에 남기지 않는다.
        private TransportAnswer PostCore(string path, string json, string bearer, bool logDown, string[] secrets)
        {
            TransportAnswer a;
            try
            {
                // The transport call is the only step inside the try, so a failed request never
                // escapes as an exception.
                a = _t.PostJson(path, json, bearer, Timeout);
                if (a == null) { a = new TransportAnswer { Status = 0, Error = "답 없음" }; }
            }
            catch (Exception ex)
            {
                // Only the exception type name is kept, not its message, so text inside the
                // exception never reaches the log.
                a = new TransportAnswer { Status = 0, Error = "예외 " + ex.GetType().Name };
            }

            // 닿지 못한 일만 한 줄 남긴다. 토큰과 비밀은 SafeReason 이 가린다.
            if (a.Status == 0 && logDown)
            {
                Log.Write("서버 요청", path + " 연결 실패: " + SafeReason(a.Error, bearer, secrets));
            }
            return a;
        }

        private static string SafeReason(string reason, string bearer, string[] secrets)
        {
            // Line breaks are replaced with spaces so the reason stays on one log line.
            string r = (reason ?? "(까닭 없음)").Replace("\r", " ").Replace("\n", " ");
            List<string> kill = new List<string>();
            if (!string.IsNullOrEmpty(bearer)) { kill.Add(bearer); }
            if (secrets != null) { kill.AddRange(secrets.Where(x => !string.IsNullOrEmpty(x))); }
            foreach (string k in kill)
            {
                // Exact values are replaced before the pattern below, so a bearer token that
                // appears without a "Bearer" prefix is still masked.
                r = r.Replace(k, "***");
            }

            // Catches any "Bearer <value>" in any letter case that the exact replacements did not
            // cover.
            r = Regex.Replace(r, @"(?i)bearer\s+\S+", "Bearer ***");
            // A reason of 250 characters keeps its first 200 and gains "…"; 200 or fewer are left
            // whole.
            return r.Length <= LogReasonMax ? r : r.Substring(0, LogReasonMax) + "…";
        }

        // 서버가 보낸 error 설명이 있으면 그대로, 없으면 답 번호로 지은 안내문.
        private static string ErrorOf(TransportAnswer a)
        {
            JObject j = ParseObject(a.Body);
            string e = j == null ? null : Str(j, "error");
            // A blank error such as "  " counts as missing, so the text built from the status code
            // is used.
            return string.IsNullOrWhiteSpace(e) ? UploadTexts.ServerFailed(a.Status) : e;
        }

        private static JObject ParseObject(string body)
        {
            // Empty or whitespace bodies return null without starting the parser.
            if (string.IsNullOrWhiteSpace(body)) { return null; }
            try
            {
                // With date parsing off, a date-like string stays JTokenType.String. Otherwise Str
                // would return null for it and LastVisitOf would lose the visit time.
                using (JsonTextReader r = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None }) // 날짜로 바꾸지 않음
                {
                    // A root that is an array or a scalar gives null, just like a parse error.
                    return JToken.Load(r) as JObject;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Str(JObject o, string name)
        {
            // The indexer matches the name exactly, so "Token" would not be found where "token" is
            // asked for.
            JToken t = o[name];
            return t == null || t.Type != JTokenType.String ? null : (string)t;
        }

        /// <summary>int 범위 안의 양의 정수만. 범위를 벗어나거나 꼴이 다르면 0.</summary>
        private static int Count(JToken t)
        {
            // 5 gives 5, while 0, -1, 5.0 and "5" give 0. So does 3000000000, because it is above
            // int.MaxValue.
            if (t == null || t.Type != JTokenType.Integer) { return 0; }
            long n = (long)t;
            return n > 0 && n <= int.MaxValue ? (int)n : 0;
        }

        private static List<string> Strings(JToken t)
        {
            List<string> list = new List<string>();
            JArray a = t as JArray;
            if (a == null) { return list; }
            foreach (JToken x in a)
            {
                // Blank strings and non-string items are skipped, so a list's length can be
                // smaller than the JSON array's.
                if (x.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)x)) { list.Add((string)x); }
            }

            return list;
        }

        /// <summary>
        /// 마지막 방문 — 시각(날짜꼴일 때만)과 요약을 안내문 한 줄로 붙인다.
        /// 날짜꼴 시각도 요약도 없으면 "".
        /// </summary>
        private static string LastVisitOf(JObject v)
        {
            if (v == null) { return ""; }
            // A missing or non-string "at" becomes "", which fails the pattern below and leaves
            // the stamp empty.
            string at = Str(v, "at") ?? "";
            string summary = (Str(v, "summary") ?? "").Trim();
            // Only the date and the hours:minutes are captured, with T or a space between them.
            // Seconds and any zone suffix are dropped, and the two parts are joined with a space.
            Match dm = Regex.Match(at, @"^([0-9]{4}-[0-9]{2}-[0-9]{2})[T ]([0-9]{2}:[0-9]{2})");
            string stamp = dm.Success ? dm.Groups[1].Value + " " + dm.Groups[2].Value : "";
            // The line is built when either part exists: a valid time with no summary, or a
            // summary with an empty stamp.
            if (!dm.Success && summary.Length == 0) { return ""; }   // 시각이 날짜꼴 아님 + 요약 없음 = 아무것도 없다
            return UploadTexts.LastVisit(stamp, summary);
        }
    }
}
