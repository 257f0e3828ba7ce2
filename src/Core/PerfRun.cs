using System;
using System.Threading;
using System.Threading.Tasks;

namespace PCSolver.Core;

/// <summary>
/// 성능 측정 한 번 — <see cref="PerfSampler.Run"/> 을 백그라운드 과제로 돌리고,
/// 남은 초·측정 중 여부·멈춤 요청 여부를 알려 준다.
/// </summary>
public sealed class PerfRun
{
    readonly CancellationTokenSource _cts = new();
    volatile int _secondsLeft;

    /// <summary>측정 과제. null 이면 아직 시작되지 않은 것.</summary>
    public Task<PerfSummary?>? Measure { get; private set; }
    /// <summary>마지막으로 알려진 남은 초.</summary>
    public int SecondsLeft => _secondsLeft;
    /// <summary>측정 과제가 있고 아직 끝나지 않았는가.</summary>
    public bool IsMeasuring => Measure != null && !Measure.IsCompleted;
    /// <summary>멈춤을 청했는가.</summary>
    public bool StopRequested => _cts.IsCancellationRequested;

    PerfRun() { }

    /// <summary>
    /// 측정을 시작한다. 남은 초는 이 실행에 기록하고 <paramref name="secondsLeft"/> 에도 넘긴다.
    /// 측정이 던지면 기록하고 null 을 결과로 낸다. 끝나면 취소 토큰 원본을 해제한다.
    /// </summary>
    public static PerfRun Start(IPerfSource src, TimeSpan duration, TimeSpan interval,
        Action<int>? secondsLeft, Action<TimeSpan>? sleep = null)
    {
        // Starts at the requested duration, not at the rounded read count, until the sampler
        // reports the real figure.
        var run = new PerfRun { _secondsLeft = (int)Math.Round(duration.TotalSeconds) };
        var ct = run._cts.Token;
        run.Measure = Task.Run(() =>
        {
            try
            {
                // Every reported value is stored here first, so SecondsLeft stays current even
                // with no caller callback.
                return PerfSampler.Run(src, duration, interval, ct,
                    s => { run._secondsLeft = s; secondsLeft?.Invoke(s); }, sleep);
            }
            catch (Exception ex) { Log.Write("느림 재기", $"멈춤: {ex.GetType().Name}"); return null; }
            finally { run._cts.Dispose(); }
        });
        return run;
    }

    /// <summary>측정을 멈추도록 청한다. 이미 끝났으면 아무 일도 하지 않는다.</summary>
    public void Stop()
    {
        // Cancel can race with the dispose at the end of the task; hitting a disposed source just
        // means the run is already over.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { /* 이미 끝남 */ }
    }
}

/// <summary>
/// 현재 성능 측정을 붙잡아 두는 자리. 상태는 모두 잠금 안에서 읽고 바꾼다.
/// </summary>
public sealed class PerfGate
{
    readonly object _gate = new();
    Task _chain = Task.CompletedTask;
    PerfRun? _current;

    /// <summary>현재 측정(없으면 null).</summary>
    public PerfRun? Current { get { lock (_gate) return _current; } }
    /// <summary>현재 측정이 진행 중인가.</summary>
    public bool IsMeasuring => Current is { } r && r.IsMeasuring;
    /// <summary>현재 측정의 남은 초. 측정이 없으면 0.</summary>
    public int SecondsLeft => Current is { } r ? r.SecondsLeft : 0;

    /// <summary>
    /// 새 측정을 현재 자리에 놓고, <paramref name="finished"/> 가 있으면 기다릴 과제 사슬에 잇는다.
    /// </summary>
    public void Begin(PerfRun run, Task? finished)
    {
        // Runs chain rather than replace, so WhenDone waits for every run begun so far, not only
        // the latest.
        lock (_gate) { _current = run; if (finished != null) _chain = Task.WhenAll(_chain, finished); }
    }

    /// <summary>현재 측정에 멈춤을 청한다.</summary>
    public void StopMeasuring() { Current?.Stop(); }

    /// <summary>
    /// 지금까지 이어 둔 과제가 모두 끝나면 완료되는 과제. 이어 둔 것이 없으면 곧 완료된 과제.
    /// </summary>
    public Task WhenDone() { lock (_gate) return _chain; }
}
