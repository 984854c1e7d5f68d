/*
 * Shows a licence page where the user sees whether a full licence or a trial is in effect, enters
 * a key to activate it, releases the key from this PC, opens the purchase page, and opens the
 * welcome window or the sample file. Create builds the controls once and wires every button
 * through Guard, and Fill refreshes the state line and whether Release can be pressed. Activate
 * and Release call Licence on a worker thread with Task.Run, then return to the UI thread with
 * AsyncInvoke to show the outcome in the result label and call Load. StateLine is public and
 * static, so other code can show the same status text.
 */
using Obvitix.Kit;
using Eto.Forms;
using System;
using System.Threading.Tasks;
using Rhino;
using RhinoCommand = Rhino.Commands.Command;
using Eto.Drawing;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>ライセンス・お試し・購入。</summary>
    public sealed class LicencePage : SettingsPage
    {
        /// <summary>
        /// Also used as the English half of Title.
        /// </summary>
        public const string Name = "Licence";

        readonly Label state = new Label();
        /// <summary>
        /// The placeholder only shows the expected key shape. The text is not checked here;
        /// Licence.Activate reports a badly shaped key as BadKey.
        /// </summary>
        readonly TextBox key = new TextBox { PlaceholderText = "OBVITIX-XXXX-XXXX-XXXX-XXXX", Width = 260 };
        readonly Button activate = new Button();
        readonly Button release = new Button();
        readonly Button buy = new Button();
        readonly Button welcome = new Button { Text = "Welcome" };
        readonly Button sample = new Button { Text = "Open Sample" };
        /// <summary>
        /// This label receives every outcome message from Activate, Release and the sample button.
        /// </summary>
        readonly Label result = Note("");

        public override string Title { get { return T("ライセンス", Name); } }

        protected override Control Create()
        {
            activate.Text = T("有効にする", "Activate");
            release.Text = T("この PC から外す", "Release this PC");
            buy.Text = T("購入する（Polar）", "Buy (Polar)");

            // Every handler goes through Guard, including the sample lambda, so that all button
            // work is handled the same way.
            activate.Click += (s, e) => Guard(Activate);
            release.Click += (s, e) => Guard(Release);
            buy.Click += (s, e) => Guard(QuickBuyCommand.Open);
            welcome.Click += (s, e) => Guard(() => WelcomeWindow.Open());
            // SampleMissing returns null when the sample can be opened. Any other value is shown
            // as the message, and the sample is not opened.
            sample.Click += (s, e) => Guard(() =>
            {
                string missing = WelcomeWindow.SampleMissing();
                if (missing != null) { result.Text = missing; return; }
                WelcomeWindow.OpenSampleLater();
            });

            // Every row puts null in the first cell, so the content sits in the second column
            // under the table from Body.
            var table = Body();
            table.Rows.Add(new TableRow(null, Note(T(
                "ライセンスキーが無くても、最初に使った日から 9 日間はどのファイルでも使えます（体験版）。そのあとは QuickSample.3dm の中だけで動きます。キーを入れるとどのファイルでも使えます",
                "without a key (Quick) runs in every file for 9 days from the first use (trial), then only inside QuickSample.3dm; with a key it runs in every file"))));
            table.Rows.Add(new TableRow(null, state));
            table.Rows.Add(new TableRow(null, Caption(T("ライセンスキー", "Licence key"))));
            table.Rows.Add(new TableRow(null, key));
            table.Rows.Add(new TableRow(null, new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Items = { activate, release }
            }));
            table.Rows.Add(new TableRow(null, result));
            table.Rows.Add(new TableRow(null, Caption(T("キーをお持ちでない方", "No key yet"))));
            table.Rows.Add(new TableRow(null, new StackLayout
            {
                Orientation = Orientation.Horizontal, Items = { buy }
            }));
            table.Rows.Add(new TableRow(null, Caption(T("はじめに", "Getting started"))));
            table.Rows.Add(new TableRow(null, new StackLayout
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Items = { sample, welcome }
            }));
            // A null row in an Eto TableLayout takes up the spare height, so the rows above keep
            // their natural size.
            table.Rows.Add(null);
            return table;
        }

        protected override void Fill()
        {
            state.Text = StateLine();
            // Release is enabled only while a key is stored. Release checks this again, because
            // the stored key can change after Fill runs.
            release.Enabled = !string.IsNullOrEmpty(Licence.DisplayKey);
        }

        public static string StateLine()
        {
            // A full licence takes precedence over the trial. Otherwise the text depends on the
            // "quick" trial state.
            if (Trial.IsFull) return T("有効: ", "Active: ") + Licence.DisplayKey;
            return TrialState();
        }

        static string TrialState()
        {
            // Any state not named below, such as a trial that has not started, falls through to
            // the default message.
            var info = TrialKey.Check("quick");
            switch (info.State)
            {
                case TrialKey.State.Active:
                    // Exp is converted to local time and formatted with the current culture's
                    // short date pattern "d".
                    return string.Format(T("体験版: 残り {0} 日（{1} まで）",
                                           "Trial: {0} days left (until {1})"),
                                         info.DaysLeft,
                                         info.Exp.ToLocalTime().ToString("d"));
                case TrialKey.State.Ended:
                    return T("9 日間の体験期間は終わりました（サンプルファイルの中では引き続き使えます）",
                             "the 9-day trial has ended (it still runs inside the sample file)");
                case TrialKey.State.ClockBack:
                    return T("体験版: この PC の時計が戻っています",
                             "Trial: this PC's clock is set back");
                default:
                    return T("体験版: 9 日間は、サンプル以外のファイルで最初に使ったときに始まります（インターネット接続が必要）",
                             "Trial: the 9 days start the first time it runs in a file other than the sample (needs an internet connection)");
            }
        }

        protected override void Changed() { }
        protected override void Reset() { }

        void Activate()
        {
            // A null text is treated as empty, and whitespace-only input is rejected before any
            // network call. The untrimmed text is what gets passed to Licence.Activate.
            string typed = key.Text ?? "";
            if (typed.Trim().Length == 0)
            {
                result.Text = T("キーを入力してください", "Type a key");
                return;
            }
            // The button stays disabled until the worker posts its result, so a second activation
            // cannot start in the meantime.
            activate.Enabled = false;
            result.Text = T("確認しています…", "Checking...");
            Task.Run(() =>
            {
                Licence.Result r; string detail = null;
                // An exception becomes Result.Error with its message as the detail. This way the
                // UI callback always runs and the button is always re-enabled.
                try { r = Licence.Activate(typed, out detail); }
                catch (Exception x) { r = Licence.Result.Error; detail = x.Message; }
                // Control changes must happen on the UI thread, so the result is posted back with
                // AsyncInvoke.
                Application.Instance.AsyncInvoke(() => Guard(() =>
                {
                    activate.Enabled = true;
                    result.Text = Say(r, detail);
                    // The key box is cleared only on Ok, so a rejected key stays in the box and
                    // can be corrected.
                    if (r == Licence.Result.Ok) key.Text = "";
                    Load();
                }));
            });
        }

        void Release()
        {
            if (string.IsNullOrEmpty(Licence.DisplayKey))
            {
                release.Enabled = false;
                result.Text = T("この PC にライセンスはありません", "there is no licence on this PC");
                return;
            }
            // This method never re-enables the button itself. Its state afterwards is whatever
            // Load leaves.
            release.Enabled = false;
            result.Text = T("外しています…", "Releasing...");
            Task.Run(() =>
            {
                string msg;
                try
                {
                    // Every result other than Ok shows the network message. An exception shows its
                    // own message instead.
                    msg = Licence.Release() == Licence.Result.Ok
                        ? T("この PC から外しました", "Released from this PC")
                        : T("外せませんでした（ネットワークを確認してください）",
                            "could not release (check the network)");
                }
                catch (Exception x) { msg = x.Message; }
                Application.Instance.AsyncInvoke(() => Guard(() =>
                {
                    result.Text = msg;
                    Load();
                }));
            });
        }

        /// <summary>
        /// For Ok, the text depends on Trial.IsFull, because a key can be valid without covering
        /// (Quick). For every other result, a non-empty detail is added in parentheses. For
        /// example, Offline with the detail "timeout" gives the offline message followed by "
        /// (timeout)".
        /// </summary>
        static string Say(Licence.Result r, string detail)
        {
            string msg;
            switch (r)
            {
                case Licence.Result.Ok:
                    msg = Trial.IsFull ? T("有効になりました。どのファイルでも使えます", "Activated: (Quick) runs in every file") : T("キーは有効ですが (Quick) が含まれていません", "the key is valid but does not include (Quick)"); break;
                case Licence.Result.BadKey:
                    msg = T("キーの形が違います（OBVITIX-XXXX-XXXX-XXXX-XXXX）", "not a key (OBVITIX-XXXX-XXXX-XXXX-XXXX)"); break;
                case Licence.Result.NotFound:
                    msg = T("このキーは見つかりません", "this key was not found"); break;
                case Licence.Result.Limit:
                    msg = T("このキーは使用台数の上限です。別の PC で「外す」をしてください", "this key is at its PC limit; release it on another PC"); break;
                case Licence.Result.Offline:
                    msg = T("つながりません。ネットワークを確認してください", "cannot reach the key server; check the network"); break;
                default:
                    msg = T("エラー", "error"); break;
            }
            if (!string.IsNullOrEmpty(detail) && r != Licence.Result.Ok)
                msg += " (" + detail + ")";
            return msg;
        }
    }
}
