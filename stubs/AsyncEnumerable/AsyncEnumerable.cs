// Stand-in for the AsyncEnumerator package (not served by any registry here): an asynchronous
// sequence whose producer hands each item to the consumer's callback and waits for it.
using System;
using System.Threading.Tasks;

namespace System.Collections.Async
{
    public interface IAsyncEnumerable<T>
    {
        Task ForEachAsync(Func<T, Task> action);

        Task ForEachAsync(Action<T> action);
    }

    /// <summary>
    /// Thrown by Yield.Break to end the sequence early.
    /// </summary>
    public class AsyncEnumerationCanceledException : OperationCanceledException
    {
        internal object Origin { get; set; }
    }

    public static class AsyncEnumerator<T>
    {
        public sealed class Yield
        {
            readonly Func<T, Task> _consumer;

            internal Yield(Func<T, Task> consumer)
            {
                _consumer = consumer;
            }

            /// <summary>
            /// Hands the item to the consumer; completes when the consumer is done with it.
            /// </summary>
            public Task ReturnAsync(T item)
            {
                return _consumer(item);
            }

            /// <summary>
            /// Ends the sequence: nothing after this call runs in the producer.
            /// </summary>
            public void Break()
            {
                throw new AsyncEnumerationCanceledException { Origin = this };
            }
        }
    }

    public class AsyncEnumerable<T> : IAsyncEnumerable<T>
    {
        readonly Func<AsyncEnumerator<T>.Yield, Task> _producer;

        public AsyncEnumerable(Func<AsyncEnumerator<T>.Yield, Task> producer)
        {
            _producer = producer;
        }

        public async Task ForEachAsync(Func<T, Task> action)
        {
            var yield = new AsyncEnumerator<T>.Yield(action);
            try
            {
                await _producer(yield).ConfigureAwait(false);
            }
            catch (AsyncEnumerationCanceledException ex) when (ex.Origin == yield)
            {
                // The producer called Break: the sequence ends here.
            }
        }

        public Task ForEachAsync(Action<T> action)
        {
            return ForEachAsync(item =>
            {
                action(item);
                return Task.CompletedTask;
            });
        }
    }
}
