using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace Obvitix.Tools.Rhino
{
    // Helpers shared by the live previews.
    public static class Live
    {
        static readonly Dictionary<string, KeyValuePair<string, object>> memo = new Dictionary<string, KeyValuePair<string, object>>();

        // Memoize one value per `slot` by its key. Returned unchanged on a key match.
        public static T Memo<T>(string slot, string key, Func<T> make) where T : class
        {
            lock (memo)
            {
                KeyValuePair<string, object> held;
                T old;

                // A null or wrongly typed held value counts as a miss, so make runs again and the
                // slot is overwritten.
                if (memo.TryGetValue(slot, out held) && held.Key == key && (old = held.Value as T) != null) return old;
            }

            // make runs outside the lock, so two callers missing at once may both build; the later
            // write wins.
            T v = make();

            lock (memo) memo[slot] = new KeyValuePair<string, object>(key, v);

            return v;
        }
    }
}
