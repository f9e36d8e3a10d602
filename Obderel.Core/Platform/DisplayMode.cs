using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;

namespace Obderel.Core.Platform;

/// <summary>
/// A display mode: resolution, refresh rate and colour depth, with its aspect-ratio label.
/// <see cref="ShapeName"/> is the common aspect ratio ("16:10") when the mode is within 3%
/// of one, otherwise the reduced fraction of width and height ("27:16").
/// </summary>
/// <param name="Width">Width in pixels (e.g. 1920)</param>
/// <param name="Height">Height in pixels (e.g. 1200)</param>
/// <param name="RefreshHz">Refresh rate in Hz (e.g. 60)</param>
/// <param name="BitsPerPixel">Colour depth (32 = 8 bits per channel)</param>
public sealed record DisplayMode(int Width, int Height, int RefreshHz, int BitsPerPixel = 32)
{
    // Common monitor shapes; a mode whose ratio lies within 3% of one gets its name.
    private static readonly (double Aspect, string Name)[] Shapes =
    {
        (4d / 3, "4:3"),
        (5d / 4, "5:4"),
        (8d / 5, "16:10"),
        (16d / 9, "16:9"),
        (7d / 3, "21:9"),
        (32d / 9, "32:9"),
    };

    /// <summary>
    /// A zero height yields aspect 0. That matches no shape, and SameShapeAs then returns false.
    /// </summary>
    private double Aspect => Height == 0 ? 0 : (double)Width / Height;

    /// <summary>True if the two modes' aspect ratios differ by less than 1%.</summary>
    public bool SameShapeAs(DisplayMode other)
        => Aspect > 0 && Math.Abs(Aspect - other.Aspect) / Aspect < 0.01;

    /// <summary>Aspect-ratio label — the common shape when recognized, otherwise the
    /// reduced fraction</summary>
    [JsonIgnore]
    public string ShapeName
    {
        get
        {
            (double Aspect, string Name) best =
                Shapes.MinBy(s => Math.Abs(s.Aspect - Aspect));

            // The error is relative to the named shape. For 2560×1080, 2.370 vs 21:9 at 2.333 is
            // 1.6% off, giving "21:9". For 1728×1024, 1.6875 vs 16:10 at 1.6 is 5.5% off, so the
            // result falls through to "27:16".
            if (Aspect > 0 && Math.Abs(best.Aspect - Aspect) / best.Aspect < 0.03)
                return best.Name;

            // Nothing recognized: reduce width and height by their common divisor.
            int gcd = (int)BigInteger.GreatestCommonDivisor(Width, Height);
            // The gcd is 0 only when width and height are both 0. A zero height with a non-zero
            // width yields "1:0".
            return gcd == 0 ? "?" : $"{Width / gcd}:{Height / gcd}";
        }
    }

    /// <summary>
    /// Resolution text, e.g. "1920×1200".
    /// </summary>
    [JsonIgnore]
    public string Resolution => $"{Width}×{Height}";
}
