using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>Rules every Quick prompt shares, so one prompt does not clear or unselect
/// what another one has picked.</summary>
static class Picks
{
    /// <summary>
    /// Keep existing picks on entry and exit, so chained prompts build on each other's selection.
    /// </summary>
    public static void Keep(GetObject go)
    {
        go.EnableClearObjectsOnEntry(false);
        go.EnableUnselectObjectsOnExit(false);
        // Without this, a post-selection would drop what was already selected.
        go.DeselectAllBeforePostSelect = false;
    }

    /// <summary>Turns pre-selection off, so the pick is always made at the prompt.</summary>
    public static void Option(GetObject go) => go.EnablePreSelect(false, true);

    /// <summary>Unselects every object the pick returned.</summary>
    public static void Release(GetObject go)
    {
        // Object() can be null if the picked object is gone, so those entries are skipped.
        for (int i = 0; i < go.ObjectCount; i++)
            go.Object(i).Object()?.Select(false);
    }
}
