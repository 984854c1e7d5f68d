using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Obvitix.Kit
{
    // A trial is a licence for fixed dates; this class asks the register
    // whether this machine may have one, writes down what it heard, and
    // decides later whether what it heard still stands. It rides the
    // licence's own signature check: wall time and a signed file, not
    // identity.
    public static class TrialKey
    {
        public enum State
        {
            None,
            Active,
            Ended,
            ClockBack,
            Offline
        }

        public sealed class Info
        {
            public State State;
            public DateTime Start;
            public DateTime Exp;
            public int DaysLeft;
        }

        // Tolerated clock skew, 15 minutes: a clock that never set itself
        // back refuses nothing.
        const long Skew = 900;
        /// <summary>
        /// One lock serves the fetch slot, the file read and the file replacement.
        /// </summary>
        static readonly object gate = new object();
        /// <summary>
        /// A six-second timeout bounds each request even when Start is called with a longer wait.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        static DateTime lastFetch = DateTime.MinValue;
        static Task<bool> running;

        // Override path for tests; production resolves the data folder's
        // license directory.
        public static string FolderOverride;
        static string FilePath(string product, bool create) =>
            Path.Combine(FolderOverride ?? Path.Combine(DataFolder.Root(create), "license"), "trial-" + product + ".json");

        // The clock, in Unix seconds.
        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Reads the local file: a start only happens when the register
        // returns a trial key, so a file is that answer.
        public static Info Check(string product)
        {
            // Check reads only the disk and the clock; it never waits on the network.
            var i = Read(product);
            // An active trial refreshes from the register at most daily,
            // in the background, so an end the register decides is heard.
            if (i.State == State.Active && (DateTime.UtcNow - lastFetch).TotalHours >= 24)
            {
                // The stamp is set before the fetch finishes, so a failed fetch is not retried
                // until another 24 hours pass.
                lastFetch = DateTime.UtcNow;
                _ = Fetch(product); // swallows its own failures by design.
            }
            return i;
        }

        // Start: ask the register, waiting at most the given time, and say
        // whether a trial is now on file. No answer in time is Offline.
        public static Info Start(string product, TimeSpan wait)
        {
            var t = Fetch(product);
            bool ok;
            // When the task has faulted, t.Result throws. The catch turns that into Offline, just
            // like a timeout. A timed-out fetch keeps running and may still write the file later.
            try { ok = t.Wait(wait) && t.Result; }
            catch (Exception) { ok = false; }
            if (!ok)
            {
                return new Info { State = State.Offline };
            }
            // Only a successful start updates the daily refresh stamp.
            lastFetch = DateTime.UtcNow;
            return Read(product);
        }

        // The fetch has exactly one in flight, whoever asks: Start's
        // wait and Check's background refresh then end up reading the
        // same answer rather than writing the file twice.
        static Task<bool> Fetch(string product)
        {
            lock (gate)
            {
                // A completed task, successful or not, is replaced, so a new request can follow a
                // failed one.
                if (running is Task<bool> prev && !prev.IsCompleted)
                {
                    return prev;
                }
                var t = Task.Run(() => Ask(product));
                running = t;
                return t;
            }
        }

        // One asking: POST this machine, keep the bytes only once they
        // verify. A thrown exception, a non-2xx, or bytes that do not
        // verify each return false rather than crash, and the last
        // received file still stands.
        static bool Ask(string product)
        {
            try
            {
                // The product is serialised as JSON, so quotes in it are escaped. The machine id
                // is inserted as it stands.
                var body = "{\"machine\":\"" + Licence.MachineId() + "\"," + "\"product\":"
                    + JsonSerializer.Serialize(product) + "}";
                using var req = new HttpRequestMessage(HttpMethod.Post, Licence.Api + "trial");
                req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                using var res = http.SendAsync(req).GetAwaiter().GetResult();
                if (!res.IsSuccessStatusCode)
                {
                    return false;
                }
                var text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(text);
                var payload = S(doc.RootElement, "payload");
                var sig = S(doc.RootElement, "sig");
                // The bytes are verified with the same Parse that Read uses before anything is
                // written, so a rejected answer never replaces the file on disk.
                if (Parse(payload, sig, product) == null)
                {
                    return false;
                }
                Write(product, payload, sig, Now);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A missing property or one that is not a string becomes an empty string, never null, so
        /// the comparisons below need no null checks.
        /// </summary>
        static string S(JsonElement e, string n) =>
            e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        sealed class Payload
        {
            // The trial's start, expiry and issue time, in Unix seconds.
            public long Start, Exp, Issued;
        }

        // Verify the register's signature and return what the claim asks
        // of this machine and this product, or null.
        static Payload Parse(string payload, string sig, string product)
        {
            var json = Licence.Signed(payload, sig);
            if (json == null)
            {
                return null;
            }
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Only version 1 claims are accepted. A v that is not an integer throws, and Ask's or
            // Read's catch turns that into failure or None.
            if (!r.TryGetProperty("v", out var v) || v.GetInt32() != 1)
            {
                return null;
            }
            // The claim has to name this machine and this product, so a file copied from another
            // machine or another product reads as None.
            if (S(r, "kind") != "trial" || S(r, "machine") != Licence.MachineId())
            {
                return null;
            }
            if (!r.TryGetProperty("trial", out var t) || t.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (S(t, "product") != product
                || !t.TryGetProperty("start", out var st)
                || !t.TryGetProperty("exp", out var ex))
            {
                return null;
            }
            var p = new Payload { Start = st.GetInt64(), Exp = ex.GetInt64() };
            // issued only guards against a clock set back (see Read); a
            // missing or unparseable one falls back to the start.
            p.Issued = DateTime.TryParse(S(r, "issued"), null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var issued) ? new DateTimeOffset(issued.ToUniversalTime()).ToUnixTimeSeconds() : p.Start;
            // A claim whose expiry is not after its start is rejected as None.
            return p.Exp > p.Start ? p : null;
        }

        static Info Read(string product)
        {
            var path = FilePath(product, false);
            string payload, sig;
            long last;
            lock (gate)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return new Info { State = State.None };
                    }
                    using var doc = JsonDocument.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
                    var r = doc.RootElement;
                    payload = S(r, "payload");
                    sig = S(r, "sig");
                    // A missing seen value counts as 0, which disables the furthest-clock test for
                    // that file.
                    last = r.TryGetProperty("seen", out var o) && o.ValueKind == JsonValueKind.Number
                        ? o.GetInt64() : 0;
                }
                catch (Exception)
                {
                    return new Info { State = State.None };
                }
            }
            // Parsing happens outside the lock; only the file read needs it.
            var p = Parse(payload, sig, product);
            if (p == null)
            {
                return new Info { State = State.None };
            }
            var now = Now;
            var i = new Info { Start = DateTimeOffset.FromUnixTimeSeconds(p.Start).UtcDateTime,
                Exp = DateTimeOffset.FromUnixTimeSeconds(p.Exp).UtcDateTime };
            // A clock behind the trial's start, its issue time, or the
            // furthest ever seen has been set back.
            if (now + Skew < p.Start || now + Skew < p.Issued || now + Skew < last)
            {
                var back = i;
                back.State = State.ClockBack;
                return back;
            }
            if (now >= p.Exp)
            {
                var end = i;
                end.State = State.Ended;
                return end;
            }
            var d = i;
            d.State = State.Active;
            // Rounds the remaining seconds up to whole days and never shows less than 1 while the
            // trial is active. For example, 90,000 seconds left gives 2 days.
            d.DaysLeft = (int)Math.Max(1, (p.Exp - now + 86399) / 86400);
            // Writing at most hourly keeps each read from rewriting the file, so seen can trail
            // the real clock by up to an hour.
            if (now > last + 3600)
            {
                // Record the furthest clock seen, at most hourly.
                try { Write(product, payload, sig, now); } catch (Exception) { }
            }
            return d;
        }

        static void Write(string product, string payload, string sig, long seen)
        {
            var path = FilePath(product, true);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                w.WriteString("payload", payload);
                w.WriteString("sig", sig);
                w.WriteNumber("seen", seen);
                w.WriteEndObject();
            }
            // Written to a temporary file, then moved over the old one.
            lock (gate)
            {
                // The new content is complete on disk before the old file is removed. Between the
                // delete and the move, no file exists at the path.
                File.WriteAllBytes(path + ".tmp", ms.ToArray());
                if (File.Exists(path)) { File.Delete(path); }
                File.Move(path + ".tmp", path);
            }
        }

        // What a payload and signature say as of now, without reading the
        // network or this machine's file; the furthest clock seen is not
        // checked here.
        public static State Verify(string payload, string sig, string product)
        {
            // Verify applies the same start and issue tests with the same skew as Read, but
            // without the furthest-clock test.
            var p = Parse(payload, sig, product);
            if (p == null)
            {
                return State.None;
            }
            var now = Now;
            if (now + Skew < p.Start || now + Skew < p.Issued)
            {
                return State.ClockBack;
            }
            return now < p.Exp ? State.Active : State.Ended;
        }
    }
}
