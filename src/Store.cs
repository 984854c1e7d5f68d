/*
 * Persists settings objects as indented JSON files, keeps the previous copy as a .bak file, and
 * falls back to that copy when the main file can't be read.
 */
using System;
using System.IO;
using System.Text.Json;
using Obvitix.Kit;
using Rhino;

namespace Obvitix.Tools.Rhino
{
    /// <summary>設定を JSON で保存し、読めなければ .bak から戻す。</summary>
    internal static class Store
    {
        private static string PathOf(string name) =>
            Path.Combine(DataFolder.Product("Quick", true, null), name + ".json");

        public static T Load<T>(string name) where T : class, new()
        {
            string path = PathOf(name);
            // The main file is tried first, then the backup; a read or parse error moves on to the
            // next file. A file holding JSON null, or the absence of both files, yields the
            // defaults of new T().
            foreach (string file in new[] { path, path + ".bak" })
            {
                try
                {
                    if (File.Exists(file))
                    {
                        var value = JsonSerializer.Deserialize<T>(File.ReadAllText(file));
                        if (value == null) value = new T();
                        return value;
                    }
                }
                catch (Exception)
                {
                }
            }
            return new T();
        }

        public static bool Has(string name)
        {
            try
            {
                string path = PathOf(name);
                return File.Exists(path) || File.Exists(path + ".bak");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Save<T>(string name, T value)
        {
            try
            {
                string path = PathOf(name);
                string tmp = path + ".tmp";
                // Writing to .tmp first and then swapping it in with File.Replace turns the old
                // file into .bak and leaves path untouched if the write fails; the first save has
                // nothing to replace, so the temp file is moved. Errors are printed, not thrown.
                File.WriteAllText(tmp, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
                else File.Move(tmp, path);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine(string.Format(Lang.T("{0}: 設定を保存できない ({1})", "{0}: settings not saved ({1})"), name, e.Message));
            }
        }

        /// <summary>
        /// Returns key when it appears in keys, otherwise the first entry: OneOf("X", {"A","B"})
        /// gives "A".
        /// </summary>
        public static string OneOf(string key, string[] keys) =>
            Array.IndexOf(keys, key) < 0 ? keys[0] : key;

        public static double Finite(double v) =>
            double.IsNaN(v) || double.IsInfinity(v) ? 0.0 : v;
    }
}
