/*
 * Plug-in entry point, loaded at Rhino startup. OnLoad sets the message language, installs the
 * short command aliases under the Product name, and rewrites aliases that still point at old
 * macros. It then runs the install steps of UndoSelect, RunSwitch and Trial, followed by the
 * first-run welcome. Each step has its own try block that prints the exception message, so one
 * failure does not stop the others.
 */
using System;
using Obvitix.Kit;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.PlugIns;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 道具一式のプラグイン。読み込み時にエイリアスと各部品を用意する。
    /// </summary>
    public class ObvitixToolsPlugIn : PlugIn
    {
        public const string Id = "9d1f809c-c913-47a6-ac05-19744cf8badc";
        /// <summary>
        /// Product is the name that Aliases.Install receives along with the alias table.
        /// </summary>
        public const string Product = "Quick";

        public const string Version = "0.1.0";

        /// <summary>
        /// AtStartup makes OnLoad, and with it the alias setup, run when Rhino starts rather than
        /// on the first command.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        // 短いエイリアスと、そのマクロ。
        static readonly (string Alias, string Command)[] ShortAliases =
        {
            ("LI",  "_Lift"),
            ("II",  "_LiftV"),
            ("LIS", "_LiftSettings"),
            ("MT",  "_MoveTap"),
            ("MC",  "_MoveToClick"),
            ("MX",  "_MoveX"),
            ("MY",  "_MoveY"),
            ("MZ",  "_MoveZ"),
            ("MVS", "_MoveSettings"),
            ("SW",  "_Swap"),
            ("FR",  "_Far"),
            ("CTP", "_CopyToPoints"),
            ("CL",  "_Clone"),
            ("FS",  "_Fit"),
            ("FitX", "_Fit _Axis=X"),
            ("FitY", "_Fit _Axis=Y"),
            ("FitZ", "_Fit _Axis=Z"),
            ("FitXYZ", "_Fit _Axis=XYZ"),
            ("ZSC", "_Fit _Axis=Z"),
            ("ZSC1", "_FitScalePreset 1"),
            ("ZSC2", "_FitScalePreset 2"),
            ("ZSC3", "_FitScalePreset 3"),
            ("ZSC4", "_FitScalePreset 4"),
            ("ZSC5", "_FitScalePreset 5"),
            ("ZSC6", "_FitScalePreset 6"),
            ("ZSC7", "_FitScalePreset 7"),
            ("ZSC8", "_FitScalePreset 8"),
            ("ZSC9", "_FitScalePreset 9"),
            ("FSS", "_FitSettings"),
            ("DR",  "_Drop"),
            ("BW",  "_Bow"),
            ("DS",  "_Slice"),
            ("EL",  "_ExtractLayer"),
            ("SF",  "_Shuffle"),
            ("SPR", "_Sprinkle"),
            ("RT",  "_Root"),
            ("FT",  "_FaceTo"),
            ("SPN", "_Spin"),
            ("RSP", "_RandomSpin"),
            ("RSC", "_RandomScale"),
            ("RZ",  "_RandomOffset"),
            ("TO",  "_Sift"),
            ("RLC", "_RandomLayerColors"),
            ("SL",  "_Slope"),
            ("GR",  "_Grade"),
            ("LN",  "_LayerNew"),
            ("LO",  "_LayerSolo"),
            ("LP",  "_LayerStep"),
            ("LM",  "_LayerMerge"),
            ("LR",  "_LayerRename"),
            ("LS",  "_LayerSort"),
            ("LU",  "_LayerPurge"),
            ("LW",  "_LayerWrap"),
            ("LB",  "_ChangeNestedBlockLayer"),
            ("SI",  "_Sight"),
            ("LK",  "_Leak"),
            ("HU",  "_Hull"),
            ("TH",  "_Thread"),
            ("RP",  "_Ripple"),
            ("CP",  "_Chip"),
            ("LD",  "_LayerDivider"),
            ("LDS", "_LayerDividerSettings"),
            ("QS",  "_QuickSettings"),
            ("QTB", "_QuickToolbar"),
            ("LJ",  "_SetLayerToObject"),
            ("PR",  "_Press"),
            ("PRS", "_PressSettings"),
            ("ER",  "_Erase"),
            ("KN",  "_SelSameName"),
            ("AK",  "_SelLength"),
            ("GW",  "_Grow"),
            ("PN",  "_Pin"),
            ("CPT", "_CenterPoint"),
            ("PO",  "_Plop"),
            ("DB",  "_SelDoubles"),
            ("OS",  "_SelInView"),
            ("AF",  "_Affix"),
            ("IK",  "_SelPrintColor"),
            ("SSD", "_SelFaceSides"),
            ("OT",  "_SelInvertOnLayer"),
            ("SM",  "_Seam"),
            ("FL",  "_Flare"),
            ("GA",  "_Gather"),
            ("PF",  "_Puff"),
            ("HM",  "_Home"),
            ("NB",  "_Number"),
            ("DTB", "_DotBox"),
            ("DTL", "_DotLength"),
            ("DTD", "_DotDistance"),
            ("DTA", "_DotAngle"),
            ("DTE", "_DotArea"),
            ("DTV", "_DotVolume"),
            ("MKF", "_MarkFrame"),
            ("MKC", "_MarkCloud"),
            ("MKA", "_MarkArrow"),
            ("MKX", "_MarkAxis"),
            ("MKN", "_MarkNorth"),
            ("MKS", "_MarkSymbol"),
            ("RD",  "_Round"),
            ("LE",  "_LayerExport"),
            ("LNK", "_Link"),
            ("BB",  "_Blob"),
            ("FD",  "_Fade"),
            ("TI",  "_Tile"),
            ("RH",  "_Reach"),
            ("CG",  "_Cling"),
            ("RF",  "_Relief"),
            ("PA",  "_Pair"),
            ("DF",  "_Draft"),
            ("SB",  "_Scrub"),
            ("FC",  "_Focus"),
            ("TW",  "_Twin"),
            ("RB",  "_Rib"),
            ("CT",  "_Cast"),
            ("VD",  "_Void"),
            ("HW",  "_Hollow"),
            ("SHW", "_Shadow"),
            ("PU",  "_Punch"),
            ("SHT", "_Shatter"),
            ("FA",  "_Facet"),
            ("SK",  "_Stack"),
            ("HG",  "_Hang"),
            ("PK",  "_Pack"),
            ("RK",  "_Rank"),
            ("WV",  "_Wave"),
            ("SV",  "_Shave"),
            ("SN",  "_Spine"),
            ("FO",  "_Fold"),
            ("NR",  "_SelNear"),
            ("SSM", "_SelSimilar"),
            ("WE",  "_Weave"),
            ("LG",  "_Legend"),
            ("SCB", "_ScaleBar"),
            ("PB",  "_Probe"),
            ("GP",  "_Gap"),
            ("WG",  "_Weigh"),
            ("SCN", "_Scan"),
            ("KK",  "_Kink"),
            ("BL",  "_Balance"),
            ("VE",  "_Veil"),
            ("TP",  "_Topple"),
            ("CTL", "_Cutlist"),
            ("SNG", "_Snug"),
            ("RSK", "_Reskin"),
            ("IS",  "_Inscribe"),
            ("KT",  "_Knit"),
            ("FJ",  "_Finger"),
            ("OV",  "_Overkill"),
            ("CHO", "_Chop"),
            ("STR", "_String"),
            ("LA",  "_Ladder"),
            ("CSC", "_Cascade"),
            ("VX",  "_Voxel"),
            ("STP", "_Strip"),
            ("BA",  "_Bar"),
            ("TRS", "_Transect"),
            ("SLC", "_Slice"),
            ("BR",  "_Bristle"),
            ("PLT", "_Plot"),
            ("DY",  "_Dye"),
            ("OW",  "_Outward"),
            ("CLU", "_Clump"),
            ("TRC", "_Trace"),
            ("PX",  "_Pixel"),
            ("WK",  "_Walk"),
            ("LV",  "_Level"),
            ("LVON", "_LevelOn"),
            ("LVOFF", "_LevelOff"),
            ("LVS", "_LevelSettings"),
            ("SLD", "_Solidify"),
        };

        // 古い名前のマクロのままのエイリアスを、いまのコマンドへ付け替える。
        // それ以外のマクロはそのまま残る。

        static readonly (string Alias, string OldMacro, string Command)[] Renamed =
        {
            ("KN",  "_SelKin",       "_SelSameName"),
            ("AK",  "_SelAlike",     "_SelLength"),
            ("OS",  "_SelOnscreen",  "_SelInView"),
            ("IK",  "_SelInk",       "_SelPrintColor"),
            ("SSD", "_SelSides",     "_SelFaceSides"),
            ("OT",  "_SelOthers",    "_SelInvertOnLayer"),
            ("DS",  "_DrawSplit",    "_Slice"),
        };

        /// <summary>
        /// For each Renamed entry, rewrites the alias only when its trimmed macro is the old
        /// command in one of four spellings. For example, KN holding "SelKin" or "! _SelKin"
        /// becomes _SelSameName.
        /// </summary>
        static void Repoint()
        {
            // Renamed holds the alias, the old macro and the new command. Aliases not listed there
            // are not touched here.
            foreach (var (alias, oldMacro, command) in Renamed) {
                // A null macro is skipped, so Repoint never creates an alias.
                var macro = CommandAliasList.GetMacro(alias)?.Trim();
                if (macro is null) {
                    continue;
                }
                // Matches the old macro as written, without its leading underscore, or with a "!"
                // or "! " prefix. The Trim above lets surrounding spaces match too.
                if (macro == oldMacro || macro == oldMacro.Substring(1) || macro == "!" + oldMacro
                                         || macro == "! " + oldMacro) {
                    // Writes the plain new macro, so a "!" prefix on the old one is not carried
                    // over.
                    CommandAliasList.SetMacro(alias, command);
                }
            }
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try {
                // Set first so later messages in OnLoad use Rhino's language. If it throws,
                // Lang.Choice keeps the value it already had.
                Lang.Choice = CommonPrefs.Lang();
            } catch (Exception e) {
                RhinoApp.WriteLine("ObvitixTools: " + e.Message);
            }
            // 他で取られていたら書き込まず、コンソールに知らせる
            try {
                // Install returns the aliases it did not write because they were taken, and each
                // one is reported by name. Some macros carry options, such as FitX running _Fit
                // _Axis=X. Some are shared: DS and SLC both run _Slice.
                foreach (var alias in Aliases.Install(Product, ShortAliases)) {
                    RhinoApp.WriteLine(string.Format(Lang.T(
                        "ObvitixTools: エイリアス {0} は使用中のため、そのまま",
                        "ObvitixTools: alias {0} is already in use, left as it is"), alias));
                }
            } catch (Exception e) {
                RhinoApp.WriteLine("ObvitixTools: " + e.Message);
            }
            try {
                // An alias that Install reports as in use may still hold an old macro. Repoint
                // runs afterwards and moves such aliases to the current command.
                Repoint();
            } catch (Exception e) {
                RhinoApp.WriteLine("ObvitixTools: " + e.Message);
            }
            try {
                UndoSelect.Install();
            } catch (Exception e) {
                RhinoApp.WriteLine("ObvitixTools: " + e.Message);
            }
            try {
                RunSwitch.Install();
            } catch (Exception e) {
                RhinoApp.WriteLine("ObvitixTools: " + e.Message);
            }
            try {
                // Installed at load. Commands such as Bow then ask Trial.Allow before doing any
                // work.
                Trial.Install();
            } catch (Exception e) {
                RhinoApp.WriteLine("ObvitixTools: " + e.Message);
            }
            try {
                // 最初の起動の挨拶
                WelcomeWindow.FirstRun(this);
            } catch (Exception e) {
                // A failure here only prints the message; loading continues.
                RhinoApp.WriteLine("ObvitixTools: " + e.Message);
            }
            // Every exception above has been caught and printed, so the load reports success.
            return LoadReturnCode.Success;
        }
    }
}
