/*
 * Holds the localized Level messages and the command-line form of the Level settings. LevelMsg
 * maps a language code to a row index and reads that row from parallel string tables, falling back
 * to English. LevelSettingsCommand opens the settings window when run interactively. In any other
 * run mode it loops on a command-line prompt, writes each picked option into the shared
 * LevelSettings.Current object and saves after every pick until Enter or cancel.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// UX text for Level, in the user's chosen language. `Prompt` answers the
    /// command line; `Done` / `Live` / `Stopped` are the confirmations.
    public static class LevelMsg
    {
        /// <summary>
        /// These are positions within each On row and are passed as Live's `which`. Each row has
        /// seven entries, so valid values are 0 to 6, and only SHOWN and BAKED contain the {n}
        /// placeholder.
        /// </summary>
        public const int PROMPT = 0;
        public const int SHOWN = 1;
        public const int REMOVED = 2;
        public const int BAKED = 3;
        public const int CLEARED = 4;
        public const int STOPPED = 5;
        public const int NOTHING = 6;

        /// <summary>
        /// The order here fixes the row order of Pick, On and Off, and all four have twelve
        /// entries. A new language must be added at the same position in each of them, with English
        /// first because it is the fallback.
        /// </summary>
        private static readonly string[] Codes =
            { "en", "ja", "zh", "ko", "es", "fr", "de", "pt", "it", "ru", "hi", "ar" };

        private static readonly string[] Pick =
        {
            "Pick point",
            "点をピック",
            "拾取点",
            "점 선택",
            "Seleccionar punto",
            "Choisir le point",
            "Punkt wählen",
            "Selecionar ponto",
            "Seleziona punto",
            "Выбрать точку",
            "बिंदु चुनें",
            "اختر نقطة",
        };

        /// <summary>
        /// Array.IndexOf returns -1 when the code is not listed, so an unlisted code such as "sv",
        /// or null, resolves to row 0.
        /// </summary>
        private static int I(string code)
        {
            int i = Array.IndexOf(Codes, code);
            return i < 0 ? 0 : i; // anything unknown says English
        }

        public static string Prompt(string code) { return Pick[I(code)]; }

        /// <summary>
        /// Done does not use the tables. Only "ja" and "zh" get full-width parentheses, so
        /// Done("ja", 3) gives "OK!（3）", while "ko" or an unknown code gives "OK! (3)".
        /// </summary>
        public static string Done(string code, int n)
        {
            return code == "ja" || code == "zh" ? $"OK!（{n}）" : $"OK! ({n})";
        }

        /// <summary>
        /// `which` outside 0 to 6 throws, because the rows are plain arrays. n is formatted
        /// invariantly, and entries without {n} ignore it, so Live("de", SHOWN, 4) gives "4
        /// angezeigt".
        /// </summary>
        public static string Live(string code, int which, int n = 0)
        {
            return On[I(code)][which].Replace("{n}", n.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A true value picks the first entry, the turned-off confirmation. False picks the second,
        /// which reports that nothing was running.
        /// </summary>
        public static string Stopped(string code, bool stopped)
        {
            return Off[I(code)][stopped ? 0 : 1];
        }

        private static readonly string[][] On = new[]
        {
            new[] { "Click a point to add or remove", "{n} shown", "removed",
                "{n} turned into real dots", "cleared", "display off",
                "nothing under the click" },
            new[] { "クリックで追加・削除", "{n} 個表示中", "削除しました",
                "{n} 個を実体のドットに変換しました", "消去しました", "表示を終了",
                "クリック位置に何もありません" },
            new[] { "点击以添加或删除", "显示 {n} 个", "已删除",
                "已将 {n} 个转为实体标注点", "已清除", "显示已关闭",
                "点击处没有对象" },
            new[] { "클릭하여 추가 또는 삭제", "{n} 개 표시 중", "삭제했습니다",
                "{n} 개를 실제 점으로 변환했습니다", "지웠습니다", "표시 종료",
                "클릭 위치에 아무것도 없습니다" },
            new[] { "Haz clic para añadir o quitar", "{n} visibles", "quitado",
                "{n} convertidas en etiquetas reales", "borrado",
                "visualización desactivada", "no hay nada ahí" },
            new[] { "Cliquez pour ajouter ou retirer", "{n} affichés",
                "retiré", "{n} converties en étiquettes réelles", "effacé",
                "affichage désactivé", "rien à cet endroit" },
            new[] { "Klicken zum Hinzufügen oder Entfernen", "{n} angezeigt",
                "entfernt", "{n} in echte Beschriftungen umgewandelt", "gelöscht",
                "Anzeige aus", "dort ist nichts" },
            new[] { "Clique para adicionar ou remover", "{n} visíveis",
                "removido", "{n} convertidas em etiquetas reais", "limpo",
                "exibição desligada", "não há nada aí" },
            new[] { "Clicca per aggiungere o rimuovere", "{n} visibili",
                "rimosso", "{n} convertite in etichette reali", "cancellato",
                "visualizzazione disattivata", "lì non c’è nulla" },
            new[] { "Щёлкните, чтобы добавить или убрать", "показано {n}",
                "убрано", "{n} превращено в настоящие метки", "очищено",
                "показ выключен", "здесь ничего нет" },
            new[] { "जोड़ने या हटाने के लिए क्लिक कीजिए", "{n} दिख रहे हैं",
                "हटा दिया", "{n} को असली डॉट में बदला", "साफ़ कर दिया",
                "प्रदर्शन बंद", "वहाँ कुछ नहीं है" },
            new[] { "انقر للإضافة أو الإزالة", "{n} معروضة", "تمت الإزالة",
                "حُوِّل {n} إلى علامات حقيقية", "تم المسح", "تم إيقاف العرض",
                "لا شيء هنا" },
        };

        private static readonly string[][] Off = new[]
        {
            new[] { "live display off", "nothing was running" },
            new[] { "ライブ表示を終了しました", "表示中のものはありません" },
            new[] { "已关闭实时显示", "没有正在显示的内容" },
            new[] { "실시간 표시를 종료했습니다", "표시 중인 것이 없습니다" },
            new[] { "visualización en vivo desactivada", "no había nada activo" },
            new[] { "affichage en direct désactivé", "rien n’était actif" },
            new[] { "Live-Anzeige aus", "es lief nichts" },
            new[] { "exibição ao vivo desligada", "não havia nada ativo" },
            new[] { "visualizzazione dal vivo disattivata",
                "non c’era nulla di attivo" },
            new[] { "показ выключен", "ничего не было включено" },
            new[] { "लाइव प्रदर्शन बंद", "कुछ भी चल नहीं रहा था" },
            new[] { "تم إيقاف العرض الحي", "لم يكن هناك شيء يعمل" },
        };
    }

    /// The settings window's Level tab, on the command line.
    [Guid("8a3d6f21-c95e-4b17-9e2a-3f6b0d8c1e74")]
    public sealed class LevelSettingsCommand : Command
    {
        public override string EnglishName { get { return "LevelSettings"; } }

        /// <summary>
        /// Apart from "auto" at index 0, each key is the digit string itself, so a pick can be
        /// parsed straight back to a number.
        /// </summary>
        private static readonly string[] DecimalKeys =
            { "auto", "0", "1", "2", "3", "4", "5", "6" };

        private static readonly string[] UnitOpts =
            { "auto", "micron", "mm", "cm", "m", "km", "in", "ft", "yd", "mi" };

        private static readonly string[] Modes = { "structured", "active", "named" };

        /// <summary>
        /// Capitalizes only the display labels, for example "micron" becomes "Micron". The stored
        /// keys keep their lower-case form.
        /// </summary>
        private static string[] Caps(string[] keys)
        {
            return Array.ConvertAll(keys, k => char.ToUpperInvariant(k[0]) + k.Substring(1));
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Interactive runs hand everything to the window and return at once. Scripted runs
            // fall through to the command-line loop below.
            if (mode == RunMode.Interactive)
            {
                // This is where the window opens, on its Level tab.
                QuickSettingsWindow.Open("Level");
                return Result.Success;
            }

            LevelSettings s = Obvitix.Tools.Rhino.LevelSettings.Current;
            while (true)
            {
                // Rebuilt every loop so the options show the values just saved.
                var color = new OptionToggle(s.Bool("COLOR_SYNC"), "No", "Yes");
                var hover = new OptionToggle(s.Bool("HOVER_PREVIEW"), "No", "Yes");

                var go = new GetOption();
                go.SetCommandPrompt(Lang.T("Level 設定", "Level settings"));
                go.AcceptNothing(true);
                // "auto" maps to index 0. Otherwise the stored integer is turned into a string and
                // looked up, so 3 becomes "3" at index 4. A value outside 0 to 6 gives -1, which
                // Math.Max clamps to 0, so the prompt then shows Auto.
                int iDec = s.IsAuto("DECIMALS") ? 0
                    : Array.IndexOf(DecimalKeys, s.Int("DECIMALS", 2).ToString(CultureInfo.InvariantCulture));
                int dec = go.AddOptionList("Decimals", Caps(DecimalKeys), Math.Max(0, iDec));
                int unit = go.AddOptionList("Unit", Caps(UnitOpts),
                    Math.Max(0, Array.IndexOf(UnitOpts, s.Str("OUTPUT_UNIT"))));
                int layer = go.AddOptionList("Layer", Caps(Modes),
                    Math.Max(0, Array.IndexOf(Modes, s.Str("LAYER_OUTPUT_MODE"))));
                go.AddOptionToggle("ObjectColor", ref color);
                go.AddOptionToggle("Hover", ref hover);

                // Enter ends the command with Success and any other non-option result cancels.
                // Changes saved in earlier passes remain saved either way.
                GetResult gr = go.Get();
                if (gr != GetResult.Option)
                {
                    return gr == GetResult.Nothing ? Result.Success : Result.Cancel; // Enter = done
                }

                CommandLineOption opt = go.Option();
                // The returned option is matched by comparing its index against the indices
                // AddOptionList handed back for each list.
                if (opt.Index == dec)
                {
                    string d = DecimalKeys[opt.CurrentListOptionIndex];
                    // Digit choices are stored as a long and auto as the string "auto", so
                    // DECIMALS holds either type.
                    s.Set("DECIMALS", d == "auto" ? (object)"auto"
                        : long.Parse(d, CultureInfo.InvariantCulture));
                }
                if (opt.Index == unit)
                {
                    s.Set("OUTPUT_UNIT", UnitOpts[opt.CurrentListOptionIndex]);
                }
                if (opt.Index == layer)
                {
                    s.Set("LAYER_OUTPUT_MODE", Modes[opt.CurrentListOptionIndex]);
                }
                // Both toggles are written on every pass, even when a list option was picked,
                // because their ref-bound values already reflect any click on them.
                s.Set("COLOR_SYNC", color.CurrentValue);
                s.Set("HOVER_PREVIEW", hover.CurrentValue);
                // Saving once per pick keeps every change persisted before the prompt is rebuilt
                // from the same settings object.
                s.Save();
            }
        }
    }
}
