/*
 * Holds the scale bar options, loaded once through `Current`, clamped by `Clean` and written back
 * by `Save`. Style and unit are stored both by name and by a legacy number. A valid name always
 * wins: if it is read after the number, it overwrites the index; if before, its flag makes the
 * legacy setter do nothing.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    // Options of the scale bar, saved between sessions.
    public sealed class ScaleBarSettings
    {
        public double Size { get; set; }
        public int Labels { get; set; }                      // Index into the label modes
        public int Every { get; set; } = 2;                      // every 2nd ticks
        public int Divisions { get; set; } = 5;
        public int Minor { get; set; } = 1;                                   // 0..20
        public bool Nice { get; set; } = true;
        public bool Ratio { get; set; }

        public double Float { get; set; } = 1.0;
        public bool ByLayer { get; set; } = true;
        public int Color { get; set; } = System.Drawing.Color.FromArgb(40, 40, 40).ToArgb();
        
        // "Layer", plus the colours from MarkSettings.
        public static readonly string[] ColorNames =
            new[] { "Layer" }.Concat(MarkSettings.ColorNames).ToArray();
        
        [System.Text.Json.Serialization.JsonIgnore]
        public int ColorIndex
        {
            get
            {
                // Index 0 of `ColorNames` is "Layer", so a colour found at position i of
                // `MarkSettings.ColorValues` maps to i + 1. For example, a match at 2 gives 3. A
                // colour not in the list maps to the last name.
                if (ByLayer) return 0;
                int i = Array.IndexOf(MarkSettings.ColorValues, Color);        
                return i < 0 ? ColorNames.Length - 1 : i + 1;       // ColorNames[i+1]
            }
        }

        [System.Text.Json.Serialization.JsonIgnore] public int StyleIndex { get; set; }
        public string StyleName
        {
            get => ScaleBarCore.Styles[Math.Max(0, Math.Min(ScaleBarCore.Styles.Length - 1, StyleIndex))];
            // An unknown name leaves the index and the flag untouched, so a legacy number can
            // still set the style.
            set { int i = Array.IndexOf(ScaleBarCore.Styles, value); if (i >= 0) { StyleIndex = i; styleNamed = true; } }
        }
        public int Style                    // Kept for saved bars
        {
            // Gives -1 when the current style has no legacy number.
            get => Array.IndexOf(ScaleBarCore.LegacyStyle, StyleIndex);
            set { if (!styleNamed && value >=0 && value < ScaleBarCore.LegacyStyle.Length ) StyleIndex = ScaleBarCore.LegacyStyle[value]; }                                                                            
        }
        
        [System.Text.Json.Serialization.JsonIgnore] public int UnitIndex { get; set; }
        public string UnitName
        {
            get => ScaleBarCore.Units[Math.Max(0, Math.Min(ScaleBarCore.Units.Length - 1, UnitIndex))];
            set { int i = ScaleBarCore.UnitIndex(value); if (i >= 0) { UnitIndex = i; named = true; } }
        }
        public int Unit                 // Kept for saved bars
        {
            // Gives -1 when the current unit has no legacy number.
            get => Array.IndexOf(ScaleBarCore.LegacyUnit, UnitIndex);
            set { if (!named && value >=0 && value < ScaleBarCore.LegacyUnit.Length ) UnitIndex = ScaleBarCore.LegacyUnit[value]; }                                                                            
        }
        /// <summary>
        /// Set only by a valid name, never cleared, so a later legacy `Style` or `Unit` cannot
        /// override it.
        /// </summary>
        private bool styleNamed;
        private bool named;

        const string File = "scalebar";
        static ScaleBarSettings current;
        public static ScaleBarSettings Current
        {
            get
            {
                // The first read loads and cleans the settings; later reads return that same
                // instance, so changes made through it are shared until saved.
                if (current != null) return current;
                var settings = Store.Load<ScaleBarSettings>(File);
                settings.Clean();
                return current = settings;
            }
        }

        public void Clean()
        {
            StyleIndex = Math.Max(0, Math.Min(ScaleBarCore.Styles.Length - 1, StyleIndex));
            UnitIndex = Math.Max(0, Math.Min(ScaleBarCore.Units.Length - 1, UnitIndex));
            Labels = Math.Max(0, Math.Min(ScaleBarCore.LabelModes.Length - 1, Labels));
            // Every and Divisions are kept at 1 or more, and Minor at 0 or more. Size is made
            // non-negative.
            Every = Math.Max(1, Math.Min(100, Every));
            Divisions = Math.Max(1, Math.Min(100, Divisions));
            Minor = Math.Max(0, Math.Min(20, Minor));
            Size = Math.Abs(Store.Finite(Size));
            Float = MarkKit.CleanFloat(Float);
        }

        public void Save() => Store.Save(File, this);

        public void Reset()
        {
            // The defaults are taken from a new instance, so the initialisers above are the only
            // source of factory values; the new values are saved at once.
            var factory = new ScaleBarSettings();
            StyleIndex = factory.StyleIndex;
            Divisions = factory.Divisions;
            Minor = factory.Minor;
            Size = factory.Size;
            UnitIndex = factory.UnitIndex;
            Nice = factory.Nice;
            Labels = factory.Labels;
            Every = factory.Every;
            Ratio = factory.Ratio;
            Float = factory.Float;
            ByLayer = factory.ByLayer;
            Color = factory.Color;
            Save();
        }
    }
}
