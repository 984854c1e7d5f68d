using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Obvitix.Tools
{
    // Reads a level's height out of an element id or label. mm is the default so legacy ids keep working.
    public static class LevelText
    {
        public enum Bare
        {
            Auto, // bare decimals are metres, bare whole numbers are mm
            Mm,   // every bare number is mm
            M,    // every bare number is m
            Model // every bare number is already in the active model's units
        }

        /// <summary>
        /// The unit is optional. A number with no unit is handled through Bare.
        /// </summary>
        static readonly Regex Number = new Regex(
            @"([-+]?\d*\.?\d+(?:[eE][-+]?\d+)?)(?:\s*)(?:(mm|cm|m)(?![A-Za-z]))?",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // mm, the model's native unit; keeps existing callers unchanged
        public static double? ParseMm(string text) => Parse(text, Bare.Auto, 1);

        // height of the first number in `text`, in model units, or null when there is no number
        public static double? Parse(string text, Bare bare, double mmToModel)
        {
            if (string.IsNullOrEmpty(text)) return null;

            // Full-width digits and signs are read as their ASCII forms.
            var m = Number.Match(HalfWidth(text));
            if (!m.Success) return null;

            var num = m.Groups[1].Value;
            // char.IsDigit also accepts digits from other scripts. AsciiDigits maps each one to
            // its value before double.Parse runs in the invariant culture.
            var v = double.Parse(AsciiDigits(num), NumberStyles.Float, CultureInfo.InvariantCulture);
            // Units are matched without case, so "M" and "MM" are read the same as "m" and "mm".
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "m": return v * 1000 * mmToModel;
                case "cm": return v * 10 * mmToModel;
                case "mm": return v * mmToModel;
            }
            switch (bare)
            {
                // Only Model skips mmToModel. Every other path goes through mm.
                case Bare.Model: return v;
                case Bare.M: return v * 1000 * mmToModel;
                case Bare.Mm: return v * mmToModel;
            }
            // Auto: a decimal bare number is metres, a whole one is mm
            return (IsBareDecimal(num) ? v * 1000 : v) * mmToModel;
        }

        static bool IsBareDecimal(string num)
            => num.Contains('.') && !num.ToLowerInvariant().Contains('e');

        static string HalfWidth(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                // The full-width block lines up with ASCII digits, so subtracting '０' gives each
                // digit's value.
                if (c >= '０' && c <= '９') sb.Append((char)('0' + (c - '０')));
                else if (c == '＋') sb.Append('+');
                else if (c == '－') sb.Append('-');
                else if (c == '．') sb.Append('.');
                else if (c == '，') sb.Append(',');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static string AsciiDigits(string num)
        {
            var sb = new StringBuilder(num.Length);
            foreach (var c in num)
                sb.Append(char.IsDigit(c) ? (char)('0' + (int)char.GetNumericValue(c)) : c);
            return sb.ToString();
        }
    }
}
