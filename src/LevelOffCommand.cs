/*
 * Ends the always-on level display through LevelLive.Stop, redraws, and reports, passing Stop's
 * result on to the message.
 */
using Rhino;
using Rhino.Commands;

namespace Obvitix.Tools.Rhino;

/// <summary>○LevelOff。常時表示モードを解除する。</summary>
[System.Runtime.InteropServices.Guid("2f7a9e14-6b3d-4c85-a1f0-9d8e5c3b7a42")]
public sealed class LevelOffCommand : Command
{
    public override string EnglishName => "LevelOff";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var wasOn = LevelLive.Stop(doc, true);
        doc.Views.Redraw();
        RhinoApp.WriteLine(LevelMsg.Stopped(LevelSettings.Current.LangCode(), wasOn));
        return Result.Success;
    }
}
