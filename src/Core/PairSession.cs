using System;
using System.Collections.Generic;
using System.Threading;

namespace PCSolver.Core
{
    /// <summary>
    /// 휴대폰과 맺은 연결 하나 — 짝 맺기, 대기함 올리기, AI 진단 묻기와 회신을 화면 대신 이어 준다.
    /// 서버와 말하는 일은 ServerClient 가, 대기함을 보내는 일은 Uploader 가 한다.
    /// </summary>
    public sealed class PairSession
    {
        private readonly ServerClient _client;
        private readonly Func<string> _pendingDir;
        private readonly object _gate = new object();
        // 이번 연결로 올린 점검 / 이 실행에서 어느 연결로든 올린 점검.
        private readonly HashSet<string> _sent = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _sentEver = new HashSet<string>(StringComparer.Ordinal);

        /// <param name="pendingDir">대기함 폴더 — 쓸 때마다 묻는다.</param>
        public PairSession(ServerClient client, Func<string> pendingDir)
        {
            _client = client;
            _pendingDir = pendingDir;
        }

        public bool IsPaired { get { return _client.IsPaired; } }

        /// <summary>마지막으로 맺은 연결(고객 · 기사 이름). 맺은 적이 없으면 null.</summary>
        public PairResult Pair { get; private set; }

        /// <summary>이번 연결로 마지막에 올린 점검 결과에 서버가 준 답(같은 PC 판정). 없으면 null.</summary>
        public UploadAnswer LatestAnswer { get; private set; }

        /// <summary>
        /// 휴대폰에 나온 번호로 짝을 맺는다. 공백 · 하이픈은 버리고, 6자리 숫자가 아니면 서버에 묻지 않는다.
        /// 실패해도 앞서 맺은 연결은 그대로 둔다.
        /// </summary>
        public PairResult Connect(string code)
        {
            string clean, error;
            if (!PairCode.TryNormalize(code, out clean, out error)) return new PairResult { Error = error };
            PairResult r = _client.Pair(clean);
            if (r.Ok)
            {
                // 새 연결 — 앞 연결로 올린 점검과 그 판정은 이번 연결의 것이 아니다.
                lock (_gate) _sent.Clear();
                LatestAnswer = null;
                Pair = r;
            }
            return r;
        }

        /// <summary>대기함에서 올라갈 내용을 모은다.</summary>
        public UploadPreview Preview()
        {
            return UploadPreview.Build(_pendingDir());
        }

        public UploadSummary SendPending(CancellationToken ct, Action<int, int> progress)
        {
            return SendPending(ct, progress, null, null);
        }

        /// <param name="only">null 이면 대기함 전부, 아니면 이 파일 이름들만.</param>
        /// <param name="techNote">기사 메모 — 점검 결과 하나에 실린다.</param>
        public UploadSummary SendPending(CancellationToken ct, Action<int, int> progress,
                                         IEnumerable<string> only, string techNote)
        {
            var up = new Uploader(_client, _pendingDir()) { TechNote = techNote };
            UploadSummary sum = up.SendAll(ct, progress, only);
            lock (_gate)
            {
                foreach (string id in sum.SentScanIds) { _sent.Add(id); _sentEver.Add(id); }
            }
            if (sum.LatestScan != null) LatestAnswer = sum.LatestScan;
            return sum;
        }

        /// <summary>이번 연결로 올린 점검인지.</summary>
        public bool WasSent(string scanId)
        {
            lock (_gate) return scanId != null && _sent.Contains(scanId);
        }

        /// <summary>이 실행에서 어느 연결로든 올린 점검인지.</summary>
        public bool WasSentEver(string scanId)
        {
            lock (_gate) return scanId != null && _sentEver.Contains(scanId);
        }

        public DiagnosisAnswer AskDiagnosis(string scanId)
        {
            return _client.GetDiagnosis(scanId);
        }

        /// <summary>AI 회신을 보낸다. choice 가 null 이면 회신을 지운다.</summary>
        public AiFeedbackResult SendAiFeedback(string scanId, object choice, string otherText)
        {
            bool ok = _client.SendAiFeedback(scanId, choice, otherText);
            return new AiFeedbackResult { Ok = ok, Status = _client.LastStatus, Error = _client.LastError };
        }
    }
}
