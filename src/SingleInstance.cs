using System;
using System.Threading;
using PCSolver.Core;

namespace PCSolver
{
    /// <summary>
    /// 창은 하나만 뜬다. 두 번 실행하면 이미 떠 있는 창을 앞으로 부르고 이쪽은
    /// 끝낸다. 이름 원형: "Local\PCSolver.SingleInstance".
    /// </summary>
    public static class SingleInstance
    {
        private const string MutexName = "Local\\PCSolver.SingleInstance";
        private const string EventName = "Local\\PCSolver.ShowWindow";

        private static Mutex _mutex;
        private static EventWaitHandle _wake;
        private static Thread _listener;
        private static volatile bool _stop;

        /// <summary>뮤텍스를 잡으면 true(이 번이 유일한 실행). 이미 떠 있으면 그 창을 부르고 false.</summary>
        public static bool TryAcquire()
        {
            bool first;
            try
            {
                // The mutex is created already owned, so the first instance holds it for its whole
                // life; "first" is false when another process created the name.
                _mutex = new Mutex(true, MutexName, out first);
            }
            catch (UnauthorizedAccessException)
            {
                // 다른 권한으로(예: 관리자 상승본과 비권한본) 떠 있으면 이름 생성이 막힌다.
                // 잠금을 못 건 채 켜지면 또 중복이 생기므로 이쪽을 닫는다.
                Log.Write("두 번 실행 확인", "이미 떠 있음(권한이 다른 쪽이 실행 중)");
                // Returning false closes this launch, because starting without the lock would
                // allow two copies.
                return false;
            }
            catch (Exception ex)
            {
                // 그 밖의 이유로 잠금을 못 걸 때(드문 경우) 실행을 막지 않는다.
                Log.Write("두 번 실행 확인", "잠금을 걸지 못해 막지 않음: " + ex.Message);
                // Any other failure lets this copy run without the lock rather than block the
                // user.
                return true;
            }

            if (first) return true;

            try
            {
                EventWaitHandle wake;
                // The event exists only after the running copy has called ListenForWake; before
                // that the wake is skipped and only logged.
                if (EventWaitHandle.TryOpenExisting(EventName, out wake))
                {
                    using (wake) wake.Set();
                    Log.Write("두 번 실행 확인", "이미 떠 있어 그 창을 앞으로 불렀습니다");
                }
                else Log.Write("두 번 실행 확인", "이미 떠 있으나 그 창을 부르지 못했습니다(신호 없음)");
            }
            catch (Exception ex)
            {
                Log.Write("두 번 실행 확인", "이미 떠 있으나 그 창을 부르지 못했습니다: " + ex.Message);
            }

            // 늦게 뜬 쪽이 연 핸들은 명시적으로 놓는다. 뮤텍스를 못 잡은 스레드라 ReleaseMutex는 하지 않는다.
            try { _mutex.Dispose(); } catch { }
            // Cleared so a later Release does not call ReleaseMutex on a mutex this thread never
            // owned.
            _mutex = null;
            return false;
        }

        /// <summary>늦게 뜬 쪽의 신호를 기다리는 배경 루프를 건다. onWake는 듣기 스레드에서 불린다.</summary>
        public static void ListenForWake(Action onWake)
        {
            try
            {
                // AutoReset means each Set wakes the listener once and then resets, so one second
                // launch gives one onWake.
                _wake = new EventWaitHandle(false, EventResetMode.AutoReset, EventName, out _);
            }
            catch (Exception ex)
            {
                Log.Write("깨우기 신호 준비", "실패: " + ex.Message);
                return;
            }

            _listener = new Thread(() =>
            {
                while (!_stop)
                {
                    try
                    {
                        // The 500 ms timeout lets the loop check _stop regularly even if no signal
                        // ever comes.
                        if (!_wake.WaitOne(500)) continue;
                        if (_stop) break;     // Release 후 onWake 방지
                        onWake();
                    }
                    catch (Exception ex)
                    {
                        // 멈춘다는 것을 남기고 접는다.
                        Log.Write("깨우기 처리", "실패: " + ex.Message);
                        // Any exception from onWake ends the listener for good; later launches
                        // will no longer bring the window forward.
                        break;
                    }
                }
            });
            _listener.IsBackground = true;   // 배경 스레드가 아니면 신호가 안 와도 프로세스가 끝나지 않는다
            _listener.Start();
        }

        public static void Release()
        {
            // Set before signalling, so the woken loop sees _stop and exits instead of calling
            // onWake.
            _stop = true;
            // 기다리는 루프를 깨운 뒤 핸들을 놓고, 마지막에 null로 바꾼다.
            try { if (_wake != null) _wake.Set(); } catch { }
            try
            {
                // Only the first instance reaches here with a non-null mutex, because a late copy
                // nulls it in TryAcquire.
                if (_mutex != null) { _mutex.ReleaseMutex(); _mutex.Dispose(); }
            }
            catch { }
            try { if (_wake != null) _wake.Dispose(); } catch { }
            _mutex = null;
            _wake = null;
        }
    }
}
