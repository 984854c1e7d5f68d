using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// One progress meter and one Esc route for commands that run long.
    /// The meter shows only after DelayMs and refreshes at most every TickMs,
    /// so a command that finishes quickly draws nothing. A nested Progress is
    /// not shown: it reports into the outer one.
    /// </summary>
    public sealed class Progress : IDisposable
    {
        private const long DelayMs = 300;      // no meter before this
        private const long TickMs = 100;       // at most one UI refresh per this
        private static Progress live;

        private readonly string label;
        private readonly bool cancellable;
        private readonly Progress outer;
        private readonly Stopwatch sw = Stopwatch.StartNew();
        /// <summary>
        /// Starts at -100 so the first tick after DelayMs is not held back by TickMs.
        /// </summary>
        private long lastUi = -100;
        private int total;
        private int done;
        private int bumped;
        private bool shown;
        private bool cancelled;
        private bool disposed;
        private const char Full = '█', Empty = '░';

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr w, out uint pid);

        /// <param name="total">Steps to reach; 0 is unknown and shows an indeterminate meter.</param>
        /// <param name="cancellable">False for work a mid-way cancel would corrupt; Esc is then ignored.</param>
        public static Progress Start(string label, int total = 0, bool cancellable = true)
        {
            // While an outer meter is live, a new one only forwards to it: no event hook and no
            // meter of its own.
            if (live != null) return new Progress(label, total, cancellable, live);
            Progress p = new Progress(label, total, cancellable, null);
            live = p;
            if (cancellable)
            {
                RhinoApp.EscapeKeyPressed += p.OnEscape;
                // The key state's low bit records a press since the last query; reading it once
                // here discards a press made before the run.
                EscDown();  // clears a press made before the run
            }
            return p;
        }

        private Progress(string label, int total, bool cancellable, Progress outer)
        {
            this.label = label ?? "";
            this.total = Math.Max(0, total);
            this.cancellable = cancellable;
            this.outer = outer;
        }

        /// <summary>True once Esc was pressed; checked by the command between items.</summary>
        public bool Cancelled { get { return outer != null ? outer.Cancelled : cancelled; } }

        /// <summary>One more item done. Command thread only.</summary>
        public void Step(int n = 1)
        {
            // Only the command thread touches done, so it needs no lock; workers go through Bump.
            done += n;
            Tick();
        }

        /// <summary>
        /// Another item done, from a worker thread while the command thread
        /// waits in Await. The next tick adds it to the count.
        /// </summary>
        public void Bump(int n = 1)
        {
            if (outer != null) { outer.Bump(n); return; }
            // Interlocked, because several pool threads may bump at once while Tick reads the sum.
            Interlocked.Add(ref bumped, n);
        }

        /// <summary>
        /// Runs <paramref name="work"/> on the thread pool while this thread
        /// keeps the meter and Esc alive. Esc cancels the token; the work stops
        /// only where it checks it. Returns false when cancelled, with
        /// <paramref name="result"/> left at its default.
        /// </summary>
        public bool Await<TR>(Func<System.Threading.CancellationToken, TR> work,
                              out TR result)
        {
            result = default(TR);
            if (Cancelled) return false;
            System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
            System.Threading.Tasks.Task<TR> task =
                System.Threading.Tasks.Task.Run(() => work(cts.Token));
            // Waking every 40 ms lets the UI refresh and Esc be checked while the work runs.
            while (!task.Wait(40))
            {
                // Step(0) adds nothing but drives Tick, which polls Esc.
                Step(0);
                // Returns without waiting for the task, so work that ignores the token can still
                // be running afterwards.
                if (Cancelled) { cts.Cancel(); return false; }
            }
            // GetResult rethrows an exception from the work itself rather than wrapping it in
            // AggregateException.
            result = task.GetAwaiter().GetResult();
            return true;
        }

        /// <summary>Reports a run refused as too heavy (n over limit) and returns Cancel.</summary>
        public static Result TooHeavy(string label, long n, long limit, string hint = null)
        {
            RhinoApp.WriteLine(string.Format(Lang.T("{0}: 重すぎるため中止しました ({1} > 上限 {2})。{3}", "{0}: stopped, too heavy ({1} > limit {2}). {3}"),
                               label, n, limit, hint ?? ""));
            return Result.Cancel;
        }

        /// <summary>Sets the count, and the total when newTotal is not negative; worker bumps are cleared.</summary>
        public void Set(int count, int newTotal = -1)
        {
            if (newTotal >= 0) total = newTotal;
            done = count;
            // Bumps are cleared so the count set here is not added to twice.
            Interlocked.Exchange(ref bumped, 0);
            Tick();
        }

        /// <summary>Reports a cancelled run, nothing changed, and returns Cancel.</summary>
        public static Result CancelResult(string label)
        {
            RhinoApp.WriteLine(string.Format(Lang.T("{0}: キャンセルしました（変更なし）", "{0}: cancelled (nothing changed)"), label));
            return Result.Cancel;
        }

        private void OnEscape(object sender, EventArgs e)
        {
            // Non-cancellable runs ignore Esc entirely.
            if (cancellable) cancelled = true;
        }

        /// <summary>Esc is down or was pressed since the last call, while this process has the foreground window.</summary>
        private static bool EscDown()
        {
            try
            {
                // 0x8001 checks both "down now" and "pressed since the last call".
                if ((GetAsyncKeyState(0x1B) & 0x8001) == 0) return false;
                uint pid;
                GetWindowThreadProcessId(GetForegroundWindow(), out pid);
                // Esc is only honoured while this process owns the foreground window, so a key
                // press in another application does not cancel.
                return (int)pid == Process.GetCurrentProcess().Id;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Refreshes the meter and the prompt and polls Esc, no more often than TickMs.</summary>
        private void Tick()
        {
            if (disposed) return;
            if (outer != null) { outer.Tick(); return; }
            long now = sw.ElapsedMilliseconds;
            // Both delays act here: nothing before 300 ms, then at most one refresh per 100 ms.
            if (now < DelayMs || now - lastUi < TickMs) return;
            lastUi = now;
            // Polled as well as the event, because the event may not fire while this thread is
            // busy.
            if (cancellable && EscDown()) cancelled = true;
            try
            {
                long count = (long)done + Volatile.Read(ref bumped);
                // Example: 37 of 120 done gives 100*37/120 = 30%; the long product avoids int
                // overflow; total 0 gives -1, the indeterminate state.
                int pct = total > 0 ? (int)Math.Min(100, Math.Max(0, 100 * count / total)) : -1;
                if (!shown)
                {
                    shown = true;
                    StatusBar.ShowProgressMeter(0, 100, label, true, pct >= 0);
                }
                if (pct >= 0) StatusBar.UpdateProgressMeter(pct, true);
                string prompt = pct >= 0 ? label + " " + Bar(pct) + " " + pct + "%" : label + " ...";
                if (cancellable) prompt += "  (" + Lang.T("Esc でキャンセル", "Esc to cancel") + ")";
                RhinoApp.SetCommandPrompt(prompt);
                // Lets Rhino process pending messages so the meter and prompt actually redraw
                // mid-command.
                RhinoApp.Wait();
            }
            catch (Exception)
            {
            }
        }

        private static string Bar(int pct)
        {
            int n = Math.Max(0, Math.Min(10, pct / 10));
            return new string(Full, n) + new string(Empty, 10 - n);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // A nested meter owns nothing to release; the outer one stays live.
            if (outer != null) return;
            if (live == this) live = null;
            if (cancellable) RhinoApp.EscapeKeyPressed -= OnEscape;
            if (shown)
            {
                try { StatusBar.HideProgressMeter(); }
                catch (Exception) { }
            }
        }
    }
}
