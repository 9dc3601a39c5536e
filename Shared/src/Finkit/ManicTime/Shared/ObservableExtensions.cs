using System;
using System.Threading;
using System.Threading.Tasks;

namespace Finkit.ManicTime.Shared
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Returns the current value when it matches; otherwise waits for an event whose selected
        /// value matches. Events are listened to before the current value is read, so none is
        /// missed in between. Gives the default value when the timeout passes first.
        /// </summary>
        public static async Task<TResult> WaitForEventAsync<TEvent, TResult>(this IObservable<TEvent> observable, Func<Task<TResult>> getCurrent,
            Func<TResult, bool> isMatch, Func<TEvent, TResult> select, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var matched = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var gate = new object();
            using (observable.Subscribe(e =>
                   {
                       var value = select(e);
                       lock (gate)
                       {
                           if (isMatch(value))
                               matched.TrySetResult(value);
                       }
                   }))
            {
                var current = await getCurrent().ConfigureAwait(false);
                lock (gate)
                {
                    if (isMatch(current))
                        return current;
                }

                var delay = Task.Delay(timeout, cancellationToken);
                if (await Task.WhenAny(matched.Task, delay).ConfigureAwait(false) == matched.Task)
                    return matched.Task.Result;
                cancellationToken.ThrowIfCancellationRequested();
                return default(TResult);
            }
        }
    }
}
