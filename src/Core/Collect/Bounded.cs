/*
 * Runs a blocking call on its own background thread and polls it in 200 ms slices, so the caller
 * can stop waiting on cancellation or after the time limit while the call itself may keep running.
 * An exception thrown inside the call is caught on the worker and rethrown on the caller's thread,
 * wrapped with the message from Describe.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace PCSolver.Core.Collect
{
    /// <summary>윈도우 호출을 따로 스레드에서 돌리고, 제한 시간이 지나면 더 기다리지 않는다.</summary>
    internal static class Bounded
    {
        private static readonly TimeSpan Slice = TimeSpan.FromMilliseconds(200);

        public static T Run<T>(Func<T> f, TimeSpan limit, CancellationToken ct)
        {
            T result = default(T);
            Exception error = null;
            var worker = new Thread(() =>
            {
                try { result = f(); }
                catch (Exception ex) { error = ex; }
            });
            // Background status means an abandoned call that never returns does not keep the
            // process alive.
            worker.IsBackground = true;
            worker.Start();

            var deadline = DateTime.UtcNow + limit;
            // Join returns false each time the 200 ms slice passes, so cancellation and the
            // deadline are checked about five times a second.
            while (!worker.Join(Slice))
            {
                ct.ThrowIfCancellationRequested();
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("윈도우가 " + (int)limit.TotalSeconds + "초 안에 답하지 않음");
            }

            if (error != null)
                throw new InvalidOperationException(Describe(error), error);
            return result;
        }

        internal static string Describe(Exception ex)
        {
            var win32 = ex as Win32Exception;
            // Adds the native code only when the message does not already contain the same text,
            // so the code is never shown twice.
            if (win32 != null && ex.Message.IndexOf("오류 " + win32.NativeErrorCode, StringComparison.Ordinal) < 0)
                return ex.Message + " (오류 " + win32.NativeErrorCode + ")";
            return ex.Message;
        }
    }
}
