using System;
using System.Linq;
using System.Threading;

namespace PCSolver.Core {
    /// <summary>
    /// AI 진단 상태를 되풀이해 묻습니다. 잠은 취소할 수 있는 기다림으로 합니다.
    /// </summary>
    public static class AiWatch {

        /// <summary>묻기 사이의 기다림.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

        /// <summary>끝 상태에 닿은 뒤의 기다림.</summary>
        public static readonly TimeSpan SlowInterval = TimeSpan.FromSeconds(20);

        /// <summary>15분이 지나면 묻기를 그만둡니다.</summary>
        public static readonly TimeSpan Limit = TimeSpan.FromMinutes(15);

        /// <summary>d 만큼 기다립니다. 취소되면 false.</summary>
        public static bool RealWait(TimeSpan d, CancellationToken ct) {
            // WaitOne returns true when the token is cancelled before d elapses, so the result is
            // negated: true means the full wait passed.
            return !ct.WaitHandle.WaitOne(d);
        }

        /// <summary>
        /// 진단이 끝 상태에 닿았는지.
        /// </summary>
        public static bool IsEndState(string state) {
            return state == "reviewed_same" || state == "reviewed_changed"
                || state == "review_failed" || state == "failed" || state == "none";
        }

        /// <summary>
        /// 이 답으로 묻기를 그만둘 까닭. 연결 실패와 408/429/5xx 는 그만두지 않습니다.
        /// </summary>
        public static AiStop StopFor(DiagnosisAnswer a) {
            // A null answer keeps polling rather than stopping.
            if (a == null) return AiStop.None;
            if (a.Ok && a.View != null) {
                return IsEndState(a.View.State) ? AiStop.EndState : AiStop.None;
            }
            if (a.Status == 401) return AiStop.Expired;
            if (a.Status == 404) return AiStop.NotFound;
            // 408 and 429 are left to retry along with 5xx and unreachable answers; every other
            // 4xx stops the loop as refused.
            if (a.Status >= 400 && a.Status < 500 && a.Status != 408 && a.Status != 429)
                return AiStop.Refused;                                      // 그 밖의 4xx
            return AiStop.None;
        }

        /// <summary>
        /// ask 를 한 바퀴씩 부르고 report 로 알립니다. wait 가 false 를 내면 취소로 보고 멈춥니다.
        /// </summary>
        public static AiStop Run(Func<DiagnosisAnswer> ask, Action<DiagnosisAnswer> report,
                                 Func<TimeSpan, CancellationToken, bool> wait,
                                 Func<DateTime> clock, CancellationToken ct) {
            if (ask == null) throw new ArgumentNullException(nameof(ask));
            var start = clock();
            // Set while the last view was an end state; it switches to the slow interval and turns
            // the time limit into a normal end instead of a give-up.
            bool atEndState = false;                // 끝 상태에 닿았는지
            while (true) {
                if (ct.IsCancellationRequested) return AiStop.Cancelled;
                DiagnosisAnswer a;
                // 예외는 닿지 않음과 같이 다룹니다.
                try { a = ask() ?? new DiagnosisAnswer { Unreachable = true }; }
                catch (Exception ex) { Log.Write("AI 진단 묻기", "예외 " + ex.GetType().Name); a = new DiagnosisAnswer { Unreachable = true }; }
                // Checked again after the call so an answer that arrives after cancellation is
                // never reported.
                if (ct.IsCancellationRequested) return AiStop.Cancelled;
                if (report != null) report(a);
                var stop = StopFor(a);
                if (stop == AiStop.EndState)     atEndState = true;
                else if (stop != AiStop.None)    return stop;
                else if (a.Ok && a.View != null) atEndState = false;
                var spent = clock() - start;
                // Past 15 minutes, stopping at an end state counts as EndState, otherwise as
                // TimeLimit.
                if (spent >= Limit) return atEndState ? AiStop.EndState : AiStop.TimeLimit;
                if (!wait(atEndState ? SlowInterval : Interval, ct))
                    return AiStop.Cancelled;
            }
        }
    }

    /// <summary>
    /// 화면에 보인 점검과 AI 진단을 묻는 점검의 짝을 지킵니다.
    /// </summary>
    public sealed class AiTarget {

        string _shown;
        public string Asking { get; private set; }

        /// <summary>새로 보인 점검을 적습니다. 다시 점검이면 그대로 둡니다.</summary>
        public void NoteShown(string scanId, bool isRecheck) {
            // A recheck keeps the current target, so polling for the earlier scan carries on.
            if (isRecheck) return;
            _shown = scanId;
            Asking = null;
        }

        /// <summary>올린 뒤 보인 점검을 물을 점검으로 삼습니다. 새로 삼지 않으면 null.</summary>
        public string AfterUpload(Func<string, bool> wasSent) {
            // Returns null when nothing is shown, the shown scan is already being asked about, or
            // it was not sent on this pairing, so callers start a poll only once per scan.
            if (string.IsNullOrEmpty(_shown) || Asking == _shown || !wasSent(_shown)) return null;
            Asking = _shown;
            return Asking;
        }

        /// <summary>보인 점검이 앞 연결로 올라간 것인지.</summary>
        public bool ShownSentEarlier(Func<string, bool> wasSent, Func<string, bool> wasSentEver) {
            return Asking == null && !string.IsNullOrEmpty(_shown) && !wasSent(_shown) && wasSentEver(_shown);
        }

        /// <summary>묻던 점검이 올린 목록에서 빠졌으면 묻기를 놓습니다.</summary>
        public bool LostAsking(Func<string, bool> wasSent) {
            if (Asking == null || wasSent(Asking)) return false;
            Asking = null;
            return true;
        }
    }

    /// <summary>
    /// 한 번에 한 가지 일만 하도록 막는 문.
    /// </summary>
    public sealed class BusyGate {

        readonly object _gate = new object();
        Busy _current;

        public Busy Current {
            get { lock (_gate) return _current; }
        }

        /// <summary>상태가 바뀌면 알립니다.</summary>
        public event Action<Busy> Changed;

        /// <summary>비어 있을 때만 들어갑니다. 못 들어가면 false.</summary>
        public bool TryEnter(Busy next) {
            if (next == Busy.Idle) return false;
            lock (_gate) {
                // Entering fails unless the gate is idle, so a second task is refused instead of
                // queued.
                if (_current != Busy.Idle) return false;
                _current = next;
            }
            // Changed is raised outside the lock so handlers that read Current or call back into
            // the gate cannot deadlock.
            Raise(next);
            return true;
        }

        /// <summary>from 일 때만 to 로 옮깁니다.</summary>
        public bool Move(Busy from, Busy to) {
            // Idle is reachable only through Release, and a move from idle would bypass TryEnter.
            if (to == Busy.Idle || from == Busy.Idle) return false;
            lock (_gate) {
                if (_current != from) return false;
                _current = to;
            }
            Raise(to);
            return true;
        }

        /// <summary>expected 일 때만 비웁니다.</summary>
        public bool Release(Busy expected) {
            if (expected == Busy.Idle) return false;
            lock (_gate) {
                if (_current != expected) return false;
                _current = Busy.Idle;
            }
            Raise(Busy.Idle);
            return true;
        }

        void Raise(Busy now) {
            // The handler is copied first so an unsubscribe between the check and the call cannot
            // leave a null to invoke.
            var h = Changed;
            if (h != null) h(now);
        }
    }
}
