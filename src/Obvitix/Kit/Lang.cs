using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Obvitix.Kit
{
    /// <summary>
    /// The UI language of the products, and their translations.
    /// Lives only in memory. The two tables are the embedded list and an extra
    /// set read from lang/{code}.json in the data folder, which overrides it.
    ///
    /// The Japanese source string is kept as the key everywhere (the Japanese
    /// UI passes through untouched), so a missing translation falls back to
    /// English and then to the Japanese.
    /// </summary>
    public static class Lang
    {
        public static event System.Action Changed;

        public static readonly string[] Codes =
            { "en", "ja", "zh", "ko", "es", "fr", "de", "pt", "it", "ru", "hi", "ar" };

        public static readonly string[] Names =
            { "English", "日本語", "中文", "한국어", "Español", "Français", "Deutsch",
              "Português", "Italiano", "Русский", "हिन्दी", "العربية" };

        /// <summary>Selecting Auto means Rhino's own interface language, not the OS's.</summary>
        public const string AutoName = "Auto (Rhino)";

        public static string Choice
        {
            get => choice;
            set
            {
                // Any code outside Codes, including null, becomes "auto".
                var v = System.Array.IndexOf(Codes, value) >= 0 ? value : "auto";
                // Changed fires only on a real change; a handler's exception is swallowed so one
                // listener cannot block the setter.
                if (v == choice) return;
                choice = v;
                try { Changed?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Rhino's interface language as one of <see cref="Codes" />, from the
        /// primary language of its LCID. English for any language without a table.
        /// </summary>
        public static string RhinoCode()
        {
            try
            {
                var id = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
                // The low 10 bits of an LCID are the primary language, e.g. 0x0411 & 0x3FF = 0x11,
                // which maps to "ja"; 0x0809 gives 0x09, "en".
                return Lcid.TryGetValue(id & 0x3FF, out var code) ? code : "en";
            }
            catch { return "en"; }
        }

        public static string Current => choice == "auto" ? RhinoCode() : choice;
        public static bool IsJa => Current == "ja";
        /// <summary>Right-to-left layout (Arabic).</summary>
        public static bool Rtl => Current == "ar";

        public static string NameOf(string code)
        {
            var i = System.Array.IndexOf(Codes, code);
            // An unknown code, including "auto", shows as the Auto entry.
            return i < 0 ? AutoName : Names[i];
        }

        // Keyed by primary language, so every regional variant maps to its base language.

        static readonly Dictionary<int, string> Lcid = new Dictionary<int, string>
        {
            { 0x09, "en" }, { 0x11, "ja" }, { 0x04, "zh" }, { 0x12, "ko" }, { 0x0A, "es" },
            { 0x0C, "fr" }, { 0x07, "de" }, { 0x16, "pt" }, { 0x10, "it" }, { 0x19, "ru" },
            { 0x39, "hi" }, { 0x01, "ar" },
        };
        static string choice = "auto";

        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>A message given in Japanese and English; other languages look up the Japanese and fall back to the English.</summary>
        public static string T(string ja, string en)
        {
            var code = Current;
            if (code == "ja") return ja;
            // A null Japanese text cannot be looked up, so it falls straight to English.
            if (code == "en" || ja == null) return en;
            return Table(code).TryGetValue(ja, out var t) && !string.IsNullOrEmpty(t) ? t : en;
        }

        /// <summary>Translate a Japanese UI string.</summary>
        public static string Tr(string ja)
        {
            if (string.IsNullOrEmpty(ja)) return ja;
            var code = Current;
            if (code == "ja") return ja;
            if (Table(code).TryGetValue(ja, out var t) && !string.IsNullOrEmpty(t)) return t;
            // The English table is tried second; the last fallback returns the Japanese key
            // unchanged.
            if (code != "en" && Table("en").TryGetValue(ja, out t) && !string.IsNullOrEmpty(t)) return t;
            return ja;
        }

        /// <summary>Forget the translations, so the next call picks up an edited lang/*.json.</summary>
        public static void Reload()
        {
            lock (tables) tables.Clear();
        }

        static Dictionary<string, string> Table(string code)
        {
            lock (tables)
            {
                // Each language is built once and cached, including empty tables, so a missing
                // file is not looked for again until Reload.
                if (tables.TryGetValue(code, out var cached)) return cached;
                var d = new Dictionary<string, string>();
                // A broken embedded or user file is ignored and leaves whatever the other source
                // supplied.
                try { Merge(d, Embedded(code)); } catch { }
                // Merged after the embedded list, so entries in the user's lang folder win.
                try { Merge(d, ReadFile(Path.Combine(DataFolder.Root(false), "lang", code + ".json"))); } catch { }
                tables[code] = d;
                return d;
            }
        }

        /// <summary>The translations compiled into the assembly, or the lang/ files
        /// next to our assembly for a build that did not embed them.</summary>
        static string Embedded(string code)
        {
            var asm = typeof(Lang).Assembly;
            var holder = asm.GetType("Obvitix.Kit.LangData")
                ?.GetField("Files", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var files = holder?.GetValue(null) as string[][];
            if (files != null)
            {
                // When embedded data exists, a language missing from it gives no table at all; the
                // files beside the assembly are not consulted.
                foreach (var f in files) if (f.Length == 2 && f[0] == code) return f[1];
                return null;
            }
            var dir = Path.GetDirectoryName(asm.Location);
            return !string.IsNullOrEmpty(dir) ? ReadFile(Path.Combine(dir, "lang", code + ".json")) : null;
        }

        static string ReadFile(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path, System.Text.Encoding.UTF8) : null;
        }

        /// <summary>A flat {"Japanese source string": "translation"} JSON map.</summary>
        static void Merge(Dictionary<string, string> into, string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return;
            // A leading byte order mark is removed because JsonDocument rejects it in a string.
            using var doc = JsonDocument.Parse(json.TrimStart('\uFEFF'), new JsonDocumentOptions
            {
                AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip
            });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // Empty translations are skipped so they cannot hide an earlier entry or the
                // fallback.
                if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString().Length > 0)
                    into[p.Name] = p.Value.GetString();
            }
        }

    }
}
