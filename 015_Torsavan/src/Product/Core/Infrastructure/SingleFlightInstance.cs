using System;
using System.Threading.Tasks;

namespace Torsavan.Product.Core.Infrastructure
{
    /// <summary>
    /// Creates at most one value at a time and lets callers replace that value only when the caller
    /// still owns the failed value.
    /// </summary>
    /// <typeparam name="T">Reference type identifying the created value.</typeparam>
    public sealed class SingleFlightInstance<T> where T : class
    {
        private readonly Func<Task<T>> _factory;
        private readonly object _gate = new object();
        private Task<T> _current;

        /// <summary>
        /// Creates the container.
        /// </summary>
        /// <param name="factory">Factory invoked when no creation is in flight or available.</param>
        public SingleFlightInstance(Func<Task<T>> factory)
        {
            _factory = factory ?? throw new ArgumentNullException("factory");
        }

        /// <summary>
        /// Gets the current creation task, or starts exactly one if none is available.
        /// </summary>
        public Task<T> GetAsync()
        {
            TaskCompletionSource<T> creation;
            Task<T> current;
            lock (_gate)
            {
                current = _current;
                // A faulted or canceled task is not reused, so the next caller starts a fresh
                // creation; a pending or completed one is shared.
                if (current != null && !current.IsFaulted && !current.IsCanceled)
                {
                    return current;
                }

                // RunContinuationsAsynchronously keeps awaiters of the shared task from running
                // inline inside SetResult or SetException in the factory's continuation.
                creation = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Publishing the pending task before the factory runs makes concurrent callers
                // share this one creation instead of starting their own.
                _current = creation.Task;
            }

            // Invoke the factory outside the gate.
            CreateInto(creation);
            return creation.Task;
        }

        /// <summary>
        /// Gets the latest value while enforcing ownership of retirement.
        /// </summary>
        /// <param name="failed">Instance observed as invalid by the caller.</param>
        /// <param name="mayRetire">
        /// Owner predicate. The container retires the failed value only when its predicate returns
        /// true and the same value is still the container's current value under its internal lock.
        /// </param>
        /// <returns>The replacement value, or <c>null</c> when the caller may not retire the value or no
        /// different value is available.</returns>
        public async Task<T> GetReplacementAsync(T failed, Func<T, bool> mayRetire)
        {
            if (mayRetire == null)
            {
                throw new ArgumentNullException("mayRetire");
            }

            // Check both conditions before taking the gate, then re-check at the commit point.
            if (IsCurrent(failed))
            {
                // The predicate runs outside the gate, so between it and the lock another caller
                // may already have retired or replaced the value; the second IsCurrent check
                // guards that.
                if (!mayRetire(failed))
                {
                    return null;
                }

                lock (_gate)
                {
                    if (IsCurrent(failed))
                    {
                        // Clearing rather than replacing lets the GetAsync call below be the
                        // single place a new creation starts.
                        _current = null;
                    }
                }
            }

            T replacement = await GetAsync();
            // If the factory hands back the same reference, the caller gets null rather than the
            // instance it already saw fail.
            return replacement == failed ? null : replacement;
        }

        private bool IsCurrent(T instance)
        {
            lock (_gate)
            {
                Task<T> current = _current;
                // Result is read only after RanToCompletion is confirmed, so this never blocks or
                // throws.
                return current != null
                    && current.Status == TaskStatus.RanToCompletion
                    && current.Result == instance;
            }
        }

        /// <summary>
        /// Called without await; every outcome, including a synchronous throw from the factory,
        /// ends up on the completion source.
        /// </summary>
        private async Task CreateInto(TaskCompletionSource<T> creation)
        {
            try
            {
                creation.SetResult(await _factory());
            }
            catch (Exception exception)
            {
                creation.SetException(exception);
            }
        }
    }
}
