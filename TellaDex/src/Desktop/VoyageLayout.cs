/*
 * Turns the window height, the top of the action area and the boat's travel fraction into the
 * scene's vertical bands, the boat's scale and its horizontal centre.
 */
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
        var tall = VoyageMotion.SmoothStep(540, 760, height);
        // At height 760 and above tall is 1, so waterline is height * 0.7 + 2 (534 at 760), and never
        // closer than 32 above actionTop.
        var waterline = Math.Min(height * 0.7 + 2 + (1 - tall) *
            (height * 0.3 - 62),
            actionTop - 32);
        var shoreline = waterline - 80 - 30 * tall;
        var scale = Math.Min(0.64 *
            Math.Clamp((height - 300) / 360, 0.78, 1.11), Math.Max(0.3, (waterline - 160) / 440));
        // Horizon sits 90 * tall above the shoreline. At height 760 (tall 1) and a distant
        // actionTop: shoreline 534 - 110 = 424, horizon 334, scale min(0.64 * 1.11, 374 / 440) ≈
        // 0.71, centre 430 moored and 364 at travel 1.
        return new(tall, waterline, shoreline, shoreline - 90 * tall,
            scale, 500 - 70 * tall -
                travel * (40 + 26 * tall));
    }
}
