/*
 * Lazily removes up to count items from the front of a queue. Nothing is dequeued until the result
 * is enumerated, and stopping early removes fewer.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Infrastructure
{
    public static class QueueExtensions
    {
        public static IEnumerable<T> DequeueRange<T>(this Queue<T> queue, int count)
        {
            for (var i = 0; queue.Count > 0 && i < count; ++i)
            {
                yield return queue.Dequeue();
            }
        }

        public static IEnumerable<T> DequeueRange<T>(this ConcurrentQueue<T> queue, int count)
        {
            for (var i = 0; i < count; ++i)
            {
                // A failed TryDequeue means the queue is empty at that moment, possibly drained by
                // another thread, so the range ends.
                if (queue.TryDequeue(out T element))
                {
                    yield return element;
                }
                else
                {
                    break;
                }
            }
        }
    }
}
