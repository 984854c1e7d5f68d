/*
 * Keeps the Grade operation's settings in one shared instance: the first read of Current loads it
 * from the store and passes Percent through Store.Finite, later reads reuse it, and Save writes it
 * back.
 */
namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// The Grade operation's last settings, carried across commands and sessions.
    /// </summary>
    public sealed class GradeSettings
    {
        private const string File = "grade";

        private static GradeSettings current;

        public static GradeSettings Current
        {
            get
            {
                if (current is not null) return current;
                var c = Store.Load<GradeSettings>(File);
                c.Percent = Store.Finite(c.Percent);
                current = c;
                return c;
            }
        }

        public double Percent { get; set; } = 2;
        public bool FromEnd { get; set; }
        public bool Keep { get; set; } = true;


        public void Save() => Store.Save(File, this);

        public void Reset()
        {
            // A fresh instance supplies the defaults, so Reset stays in step with the property
            // initializers (Percent 2, FromEnd false, Keep true) before saving them.
            var d = new GradeSettings();
            Percent = d.Percent;
            FromEnd = d.FromEnd;
            Keep = d.Keep;
            Save();
        }
    }
}
