/*
 * Holds the slice command's stored target and keep-line flag. The settings are loaded once from
 * the "drawsplit" store and cached in a static field, so every caller shares the same instance.
 * The loaded Target is passed through Store.OneOf together with the allowed Targets.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // Settings for the slice command: which target to work through, and whether the
    // picked line is kept.
    public sealed class SliceSettings
    {
        public static readonly string[] Targets = { "top", "all" };
        private const string File = "drawsplit";
        private static SliceSettings current;

        public string Target { get; set; } = "top";
        public bool KeepLine { get; set; }

        public static SliceSettings Current
        {
            get
            {
                if (current != null) return current;
                SliceSettings s = Store.Load<SliceSettings>(File);
                s.Target = Store.OneOf(s.Target, Targets);
                current = s; return s;
            }
        }

        public void Save() => Store.Save(File, this);
        public void Reset()
        {
            // Defaults come from a fresh instance, so Reset follows the property initializers
            // (Target "top", KeepLine false) and saves them at once.
            SliceSettings d = new SliceSettings();
            Target = d.Target; KeepLine = d.KeepLine;
            Save();
        }
    }
}
