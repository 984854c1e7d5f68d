/*
 * Opens the purchase page in the default browser through the shell. When run as a command, it also
 * tells the user where to enter the key afterwards. Open is also called by the licence page's Buy
 * button, and a failure to start the browser is written to the command line instead of being
 * thrown.
 */
using System;
using System.Diagnostics;
using Obvitix.Kit;
using Rhino.Commands;

namespace Obvitix.Tools.Rhino
{
    [System.Runtime.InteropServices.Guid("5b0c1e7a-3f4d-4b8e-9a61-2d7c84e0f913")]
    public sealed class QuickBuyCommand : Command
    {
        public override string EnglishName { get { return "QuickBuy"; } }

        public static void Open()
        {
            try { Process.Start(new ProcessStartInfo("https://buy.polar.sh/polar_cl_PLACEHOLDER") { UseShellExecute = true }); }
            catch (Exception x) { global::Rhino.RhinoApp.WriteLine("QuickBuy: " + x.Message); }
        }

        protected override Result RunCommand(global::Rhino.RhinoDoc doc, RunMode mode)
        {
            Open();
            global::Rhino.RhinoApp.WriteLine(Lang.T(
                "購入後、届いたキーを QuickSettings（QS）→ ライセンス に入れてください",
                "after buying, enter the key in QuickSettings (QS) -> Licence"));
            return Result.Success;
        }
    }
}
