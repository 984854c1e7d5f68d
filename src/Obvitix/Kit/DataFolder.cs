using System;
using System.IO;
using System.Text;

namespace Obvitix.Kit
{
    /// <summary>The one folder the products keep all their data in.</summary>
    public static class DataFolder
    {
        const string Readme =
@"Vendor (https://vendor.example)

このフォルダは Vendor の Rhinoceros 用コマンドの設定とライセンスを保存しています。
削除しても害はありません。次に使うときにライセンスキーをもう一度入力するだけです。
お問い合わせ: support@vendor.example

This folder holds the settings and licence of Vendor's commands for Rhinoceros.
Deleting it is harmless: you will only be asked to enter your licence key again.
Contact: support@vendor.example
";

        public static string Obvitix
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obvitix"); }
        }

        public static string Root(bool create)
        {
            var dir = Path.Combine(Obvitix, "Rhinoceros");
            // The README files are written only on the run that creates the folder, so a deleted
            // README stays deleted.
            if (create && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                // Explain the folder once it has been created.
                foreach (var d in new[] { Obvitix, dir })
                {
                    var f = Path.Combine(d, "README.txt");
                    // Written with a byte order mark so plain editors detect UTF-8 and show the
                    // Japanese text.
                    try { if (!File.Exists(f)) File.WriteAllText(f, Readme, new UTF8Encoding(true)); }
                    catch (Exception) { /* read-only profile */ }
                }
            }
            return dir;
        }

        /// <summary>
        /// <paramref name="name"/>'s folder, creating it if <paramref name="create"/>.
        /// When created, the files the user had before are brought across (only the
        /// old folder's, and only once).
        /// </summary>
        public static string Product(string name, bool create,
            string legacy = null, params string[] carry)
        {
            var dir = Path.Combine(Root(create), name);
            // Files are carried over only when the product folder is new, so later edits in the
            // old folder never overwrite it.
            if (create && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                if (legacy != null && Directory.Exists(legacy))
                    foreach (var f in carry)
                        try
                        {
                            var src = Path.Combine(legacy, f);
                            // Copy without overwrite; a name in carry that is missing from the old
                            // folder is skipped.
                            if (File.Exists(src)) File.Copy(src, Path.Combine(dir, f));
                        }
                        catch (Exception) { }
            }
            return dir;
        }
    }
}
