using System;

namespace TellaDex.Desktop;

internal readonly record struct VoyageLayout(
    double Tall,
    double Waterline,
    double Shoreline,
    double Horizon,
    double BoatScale,
    double Center)
{
    internal static VoyageLayout Create(double height, double actionTop, double travel)
    {
        var wide = VoyageMotion.SmoothStep(540, 760, height);
        // At height 760 and above wide is 1, so shore is height * 0.7 + 2 (534 at 760), and never
        // closer than 32 above actionTop.
        var shore = Math.Min(height * 0.7 + 2 + (1 - wide) *
            (height * 0.3 - 62),
            actionTop - 32);
        var waterline = shore - 80 - 30 * wide;
        var scale = Math.Min(0.64 *
            Math.Clamp((height - 300) / 360, 0.78, 1.11), Math.Max(0.3, (shore - 160) / 440));
        return new(wide, shore, waterline, waterline - 90 * wide,
            scale, 500 - 70 * wide -
                travel * (40 + 26 * wide));
    }
}
