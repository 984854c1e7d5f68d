/*
 * Settings for walk and fly navigation, held as one instance that loads from the store under
 * "walk" on first access. Clean keeps numeric values within their constant ranges and Mode within
 * the Modes list; Save writes the current values back. Reset copies defaults from a fresh instance
 * without saving.
 */
using System;
using System.IO;
using System.Text.Json;
using Rhino;

namespace Obvitix.Tools.Rhino;

/// <summary>散策の設定。</summary>
public sealed class WalkSettings
{
    public const double MinEye = 500, MaxEye = 3000;       // 目の高さ mm
    public const double MinLens = 12, MaxLens = 200;       // レンズ mm
    public const double MinSpeed = 0.2, MaxSpeed = 20;     // 移動速度

    private const string File = "walk";
    private static WalkSettings? current;

    public double EyeHeight { get; set; } = 1750;
    public double Lens { get; set; } = 50;
    public double Speed { get; set; } = 1.4;
    public bool Body { get; set; } = true;
    public int Mode { get; set; }                // 0 = Walk, 1 = Fly

    public static readonly string[] Modes = { "Walk", "Fly" };

    public static WalkSettings Current
    {
        get
        {
            // The first read loads and cleans the settings, and later reads return the cached
            // instance.
            if (current != null) return current;
            var s = Store.Load<WalkSettings>(File);
            s.Clean();
            return current = s;
        }
    }

    /// <summary>
    /// NaN or an infinite value falls back to def; any other value is clamped, so 5000 for
    /// EyeHeight becomes 3000.
    /// </summary>
    private static double Clamp(double v, double lo, double hi, double def)
        => double.IsNaN(v) || double.IsInfinity(v) ? def : Math.Max(lo, Math.Min(hi, v));

    public void Clean()
    {
        EyeHeight = Clamp(EyeHeight, MinEye, MaxEye, 1750);
        Lens = Clamp(Lens, MinLens, MaxLens, 50);
        Speed = Clamp(Speed, MinSpeed, MaxSpeed, 1.4);
        // Mode is held to 0 or 1, the indices of Modes.
        Mode = Math.Max(0, Math.Min(Modes.Length - 1, Mode));
    }

    public void Save() => Store.Save(File, this);

    public void Reset()
    {
        // A fresh instance supplies the property initialiser values: 1750, 50, 1.4, true and 0.
        var d = new WalkSettings();
        EyeHeight = d.EyeHeight;
        Lens = d.Lens;
        Speed = d.Speed;
        Body = d.Body;
        Mode = d.Mode;
    }
}
