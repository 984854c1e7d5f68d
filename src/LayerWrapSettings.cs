/*
 * Holds the wrap tool's target layer name and base mode, loaded once from Store under "layerwrap"
 * and cached in a static field. On load Base goes through Store.OneOf with Bases and a blank Layer
 * gets the default.
 */
namespace Obvitix.Tools.Rhino;

public sealed class LayerWrapSettings
{
    private const string File = "layerwrap";

    public string Layer { get; set; } = "◇Wrap";
    public string Base { get; set; } = "center";

    public static readonly string[] Bases = { "center", "min", "origin" };

    private static LayerWrapSettings current;
    public static LayerWrapSettings Current
    {
        get
        {
            if (current is not null) return current;
            var s = Store.Load<LayerWrapSettings>(File);
            s.Base = Store.OneOf(s.Base, Bases);
            if (string.IsNullOrWhiteSpace(s.Layer)) s.Layer = "◇Wrap";
            return current = s;
        }
    }

    public void Save() => Store.Save(File, this);

    // clears settings only, never anything wrapped
    public void Reset()
    {
        // Defaults come from a fresh instance, keeping them in one place.
        var d = new LayerWrapSettings();
        Layer = d.Layer;
        Base = d.Base;
        Save();
    }
}
