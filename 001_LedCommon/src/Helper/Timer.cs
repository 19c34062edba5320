/*
 * Repeating timer built on its own CancellationTokenSource. After dueTime, which the token can
 * cancel, a loop runs the callback on the thread pool and logs any exception. It then either stops
 * after one run when autoReset is false, or waits period and goes again. Dispose only cancels, and
 * the loop checks that at the start of each iteration.
 */
using MvvmCross;
using MvvmCross.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Led.Common.Helper
{
    public sealed class Timer : CancellationTokenSource, IDisposable
    {
        public Timer(TimerCallback callback, object state, int dueTime, int period, bool autoReset = true)
        {
            var logger = Mvx.IoCProvider.Resolve<IMvxLog>();
            // OnlyOnRanToCompletion means that a cancel during the first delay skips the loop
            // entirely.
            Task.Delay(dueTime, Token).ContinueWith(async (t, s) =>
            {
                var tuple = (Tuple<TimerCallback, object>)s;
                while (true)
                {
                    try
                    {
                        if (IsCancellationRequested)
                            break;

                        await Task.Run(() => tuple.Item1(tuple.Item2));
                    }
                    catch (Exception ex)
                    {
                        // A failed iteration is logged, and then goes on as a successful one does.
                        logger.Debug($"------------------Timer iteration with state {state} failed. exception message {ex.Message}");
                    }

                    if (!autoReset)
                    {
                        Dispose();
                        break;
                    }

                    // This wait takes no token, so a cancel is seen only after the period ends.
                    await Task.Delay(period);
                }
            }, Tuple.Create(callback, state),
              CancellationToken.None,
              TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
              TaskScheduler.Default);
        }

        /// <summary>
        /// Because the class lists IDisposable again, disposing through the interface also lands
        /// here and only cancels.
        /// </summary>
        public new void Dispose()
        {
            Cancel();
        }
    }
}
