/*
 * Runs an action on the thread pool and waits up to the given time. If the delay finishes first,
 * it throws TimeoutException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Calvoro.PT.Transport
{
    static class Utils
    {
        public static void CallWithTimeout(Action action, int timeoutMilliseconds)
        {
            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                var task = Task.Run(action, cancellationTokenSource.Token);
                if (task == Task.WhenAny(task, Task.Delay(timeoutMilliseconds, cancellationTokenSource.Token)).Result)
                {
                    // Wait rethrows any exception from the action, wrapped in AggregateException.
                    task.Wait();
                }
                else
                {
                    // Cancelling only ends the delay; an action already running is not interrupted
                    // and keeps going after the throw.
                    cancellationTokenSource.Cancel();
                    throw new TimeoutException();
                }
            }
        }
    }
}
