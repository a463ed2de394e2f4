/*
 * Keeps a per-thread stack of ambient search scopes, so deep packing loops can poll cancellation
 * and report progress without being handed a token. Constructing a scope pushes it as the thread's
 * current scope, and Dispose pops it again, so scopes must be disposed on the thread that created
 * them and in reverse order. Checkpoint throws on cancellation and sends throttled progress, while
 * Report sends exact counts; both do nothing when no scope is open. The ordering helpers route
 * LINQ sorts through a comparer that calls Checkpoint on every comparison. They then unwrap any
 * InvalidOperationException around a cancellation, so callers see the OperationCanceledException
 * itself.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace TortaRia.RecNest.Packing
{
    public sealed class NestingSearchScope : System.IDisposable
    {
        /// <summary>
        /// Innermost open scope on this thread; null when none is open, which turns every static
        /// helper into a no-op.
        /// </summary>
        [System.ThreadStatic] static NestingSearchScope current;
        /// <summary>
        /// Scope that was current when this one was created; Dispose restores it.
        /// </summary>
        readonly NestingSearchScope previous;
        readonly CancellationToken cancellation;
        readonly System.Action<string, int, int> progress;
        readonly int ownerThread;
        /// <summary>
        /// Stopwatch timestamp of the last throttled progress call.
        /// </summary>
        long lastReport;
        /// <summary>
        /// Counts Checkpoint calls made after the first report; only every 128th of them reads the
        /// clock.
        /// </summary>
        int ticks;
        /// <summary>
        /// False until the first report, so the first Checkpoint that has a phase always reports.
        /// </summary>
        bool reported;
        bool disposed;

        public NestingSearchScope(
            CancellationToken cancellation,
            System.Action<string, int, int> progress = null)
        {
            this.cancellation = cancellation;
            this.progress = progress;
            previous = current;
            ownerThread = Thread.CurrentThread.ManagedThreadId;
            current = this;
        }

        /// <summary>
        /// Cancellation is checked on every call, while progress is throttled in two stages. Before
        /// the first report, every call reports. After it, only calls whose incremented tick count
        /// is a multiple of 128 read the clock, and those report only if a tenth of a second has
        /// passed since the last report. Counts are always passed as zero. The second cancellation
        /// check catches a cancel requested from inside the callback.
        /// </summary>
        public static void Checkpoint(string phase = null)
        {
            var active = current;
            if (active == null)
                return;
            active.cancellation.ThrowIfCancellationRequested();
            if (active.progress == null || phase == null)
                return;
            if (active.reported && (++active.ticks & 127) != 0)
                return;
            var now = Stopwatch.GetTimestamp();
            if (active.reported
                && now - active.lastReport < Stopwatch.Frequency / 10)
                return;
            active.lastReport = now;
            active.reported = true;
            active.progress(phase, 0, 0);
            active.cancellation.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// While a scope is Active, returns the given comparer (or the default one when it is null)
        /// wrapped so that each comparison hits a checkpoint. Otherwise the argument comes back
        /// unchanged, possibly null, and LINQ then uses the default comparer.
        /// </summary>
        internal static IComparer<TKey> Comparer<TKey>(IComparer<TKey> comparer)
        {
            return Active
                ? new SearchComparer<TKey>(
                    comparer ?? System.Collections.Generic.Comparer<TKey>.Default)
                : comparer;
        }

        /// <summary>
        /// A scope with neither a cancelable token nor a progress callback counts as inactive, so
        /// sorts skip the per-comparison overhead.
        /// </summary>
        internal static bool Active => current != null
            && (current.cancellation.CanBeCanceled || current.progress != null);

        /// <summary>
        /// Unthrottled: passes the caller's counts straight to the callback and checks cancellation
        /// both before and after.
        /// </summary>
        public static void Report(string phase, int completed = 0, int total = 0)
        {
            var active = current;
            if (active == null)
                return;
            active.cancellation.ThrowIfCancellationRequested();
            active.progress?.Invoke(phase, completed, total);
            active.cancellation.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// A second Dispose is ignored. Disposing from another thread, or while an inner scope is
        /// still current, throws and leaves the stack unchanged.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            if (ownerThread != Thread.CurrentThread.ManagedThreadId
                || !ReferenceEquals(current, this))
                throw new System.InvalidOperationException(
                    "Dispose nesting search scopes on their owning thread in reverse order.");
            current = previous;
            disposed = true;
        }

        sealed class SearchComparer<TKey> : IComparer<TKey>
        {
            readonly IComparer<TKey> comparer;

            internal SearchComparer(IComparer<TKey> comparer)
            {
                this.comparer = comparer;
            }

            public int Compare(TKey first, TKey second)
            {
                // The phase name is fixed, so sort progress is always reported as sorting,
                // whatever the outer phase is.
                Checkpoint("sorting");
                return comparer.Compare(first, second);
            }
        }
    }

    /// <summary>
    /// Replacements for OrderBy and ThenBy whose comparers call checkpoints. Whether to wrap is
    /// decided when the query is built, not when it is enumerated.
    /// </summary>
    static class ScopedSearchOrdering
    {
        internal static System.Linq.IOrderedEnumerable<TSource> OrderByScoped<
            TSource, TKey>(
            this System.Collections.Generic.IEnumerable<TSource> source,
            System.Func<TSource, TKey> selector,
            IComparer<TKey> comparer = null)
        {
            return Wrap(source.OrderBy(
                selector,
                NestingSearchScope.Comparer(comparer)));
        }

        internal static System.Linq.IOrderedEnumerable<TSource>
            OrderByDescendingScoped<TSource, TKey>(
            this System.Collections.Generic.IEnumerable<TSource> source,
            System.Func<TSource, TKey> selector,
            IComparer<TKey> comparer = null)
        {
            return Wrap(source.OrderByDescending(
                selector,
                NestingSearchScope.Comparer(comparer)));
        }

        internal static System.Linq.IOrderedEnumerable<TSource> ThenByScoped<
            TSource, TKey>(
            this System.Linq.IOrderedEnumerable<TSource> source,
            System.Func<TSource, TKey> selector,
            IComparer<TKey> comparer = null)
        {
            // ThenBy on a CancelableOrdering goes through its CreateOrderedEnumerable, so the
            // unwrapping survives the chain without a second Wrap.
            return source.ThenBy(
                selector,
                NestingSearchScope.Comparer(comparer));
        }

        internal static System.Linq.IOrderedEnumerable<TSource>
            ThenByDescendingScoped<TSource, TKey>(
            this System.Linq.IOrderedEnumerable<TSource> source,
            System.Func<TSource, TKey> selector,
            IComparer<TKey> comparer = null)
        {
            return source.ThenByDescending(
                selector,
                NestingSearchScope.Comparer(comparer));
        }

        static System.Linq.IOrderedEnumerable<TSource> Wrap<TSource>(
            System.Linq.IOrderedEnumerable<TSource> ordered)
        {
            return NestingSearchScope.Active
                ? new CancelableOrdering<TSource>(ordered)
                : ordered;
        }

        sealed class CancelableOrdering<TSource>
            : System.Linq.IOrderedEnumerable<TSource>
        {
            readonly System.Linq.IOrderedEnumerable<TSource> ordered;

            internal CancelableOrdering(
                System.Linq.IOrderedEnumerable<TSource> ordered)
            {
                this.ordered = ordered;
            }

            public System.Linq.IOrderedEnumerable<TSource> CreateOrderedEnumerable
                <TKey>(
                System.Func<TSource, TKey> selector,
                IComparer<TKey> comparer,
                bool descending)
            {
                // Rewrapping keeps cancellation unwrapping in place for every further ThenBy.
                return new CancelableOrdering<TSource>(
                    ordered.CreateOrderedEnumerable(
                        selector,
                        comparer,
                        descending));
            }

            /// <summary>
            /// The sort itself runs on the first MoveNext, which is where a cancellation thrown by
            /// the comparer surfaces.
            /// </summary>
            public System.Collections.Generic.IEnumerator<TSource> GetEnumerator()
            {
                using (var iterator = ordered.GetEnumerator())
                    while (MoveNext(iterator))
                        yield return iterator.Current;
            }

            System.Collections.IEnumerator
                System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            static bool MoveNext(
                System.Collections.Generic.IEnumerator<TSource> iterator)
            {
                try { return iterator.MoveNext(); }
                catch (System.InvalidOperationException exception)
                {
                    // Follows nested InvalidOperationExceptions down to the first cause of another
                    // type. An OperationCanceledException found there is rethrown with its
                    // original stack trace; anything else rethrows the caught exception unchanged.
                    System.Exception cause = exception;
                    while (cause is System.InvalidOperationException
                        && cause.InnerException != null)
                        cause = cause.InnerException;
                    if (cause is System.OperationCanceledException)
                        ExceptionDispatchInfo.Capture(cause).Throw();
                    throw;
                }
            }
        }
    }
}
