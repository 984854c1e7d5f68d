using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// What every tool in this capsule shares, kept where they all look
/// rather than where each one does.
/// </summary>
/// <remarks>
/// The language of the message box, the log and the settings dialogue is
/// one thing for the capsule, so it is one file. Reading it costs
/// little each call — it is a few words — and a command re-reading it
/// matters less than the command still answering in the language the user
/// chose across the library.
/// </remarks>
internal static class CommonPrefs
{
    private static string FilePath(bool create)
    {
        return Path.Combine(DataFolder.Root(create), "common.json");
    }

    private static JsonObject Read()
    {
        try
        {
            string path = FilePath(false);
            if (!File.Exists(path)) return null;
            // Anything that is not a JSON object, or cannot be read, counts as no file.
            return JsonNode.Parse(File.ReadAllText(path, new UTF8Encoding(false))) as JsonObject;
        }
        catch (Exception) { return null; }
    }

    private static bool Valid(string c)
    {
        // "auto" is accepted as well as the known codes.
        return c == "auto" || Array.IndexOf(Obvitix.Kit.Lang.Codes, c) >= 0;
    }

    /// <summary>The language chosen across the library, or none.</summary>
    public static string SharedLang()
    {
        try
        {
            var j = Read();
            if (j == null || !j.TryGetPropertyValue("lang", out var n) || n == null) return null;
            // GetValue throws when "lang" is not a string; the catch below turns that into null.
            string c = n.GetValue<string>();
            return Valid(c) ? c : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Record a language where every tool in the capsule will read it.</summary>
    public static bool SetLang(string code)
    {
        try
        {
            // Other keys in the file are read back and kept; only "lang" is replaced.
            var j = Read() ?? new JsonObject();
            j["lang"] = code;
            string path = FilePath(true);
            // Writing to a temporary file and then replacing means readers never see a
            // half-written file.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, j.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
            // File.Replace needs the target to exist, so the first write uses Move instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Shared language first; otherwise this tool's own choice is copied into the shared file.
    /// </summary>
    public static string Lang()
    {
        var shared = SharedLang();
        if (shared != null) return shared;
        // Nothing shared yet: this tool's last language becomes the shared
        // one. Nothing stored, an unknown code or "auto" reads as English.
        string last = QuickSettingsState.Current.Lang;
        if (string.IsNullOrEmpty(last) || !Valid(last) || last == "auto") return "en";
        // If the write fails, the code is still returned for this call, and the next call tries
        // again.
        SetLang(last);
        return last;
    }
}
