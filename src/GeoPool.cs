using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Works a loop over the geometry on as many cores as there are work, through
    /// Parallel.For with one local copy per worker.
    /// Slot i always reads and writes slot i only, so the body needs no further locking.
    /// </summary>
    internal static class GeoPool
    {
        /// <summary>
        /// One geometry copy per worker that will run — input that no two of them
        /// reach through the same object.
        /// </summary>
        public static TCopy[] Copies<TCopy>(int n, Func<TCopy> copy)
        {
            // There is at least one copy even when n is 0. For example, with 8 cores and n = 3
            // there are 3 copies.
            int w = Math.Max(1, Math.Min(Environment.ProcessorCount, n));
            var copies = new TCopy[w];
            for (int i = 0; i < w; i++) copies[i] = copy();
            return copies;
        }

        /// <summary>Works <c>body(i)</c> for i in 0..n-1, each worker with one of its own copies.</summary>
        public static bool For<TCopy>(int n, CancellationToken ct, TCopy[] copies, Action<int, TCopy> body)
        {
            // The stack hands each worker a copy and takes it back when that worker finishes.
            var pool = new ConcurrentStack<TCopy>(copies);
            try
            {
                // The worker limit equals the number of copies, so a copy is free soon after any
                // worker starts.
                Parallel.For(0, n, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = copies.Length },
                    localInit: () => {
                        var spin = new SpinWait();
                        TCopy c;
                        while (!pool.TryPop(out c)) spin.SpinOnce();
                        return c;
                    },
                    body: (i, state, c) => { body(i, c); return c; },
                    localFinally: c => pool.Push(c));
            }
            catch (OperationCanceledException) { return false; }
            return true;
        }
    }
}
