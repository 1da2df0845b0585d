/*
 * Draws one of a fixed set of stroked outline icons chosen by name, scaled to fill the control's
 * bounds. Each render picks an SVG-style path string, moves and scales it from a 24-unit design
 * box to the control size, and strokes it with the supplied brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TellaDex.Mac;

internal sealed class BrandGlyph(string name, IBrush brush) : Control
{
    public override void Render(DrawingContext context)
    {
        // Names are matched exactly and are case-sensitive; any name not listed, including an
        // empty one, falls back to the last path.
        var path = name switch
        {
            "link" => "M10 14 L14 10 M8.8 16.5 L7.1 18.2 C5.4 19.9 2.6 19.9 1 18.2 C-.6 16.5 -.6 13.9 1 12.2 L5.3 7.9 C7 6.2 9.7 6.2 11.4 7.9 M11.2 3.5 L12.9 1.8 C14.6 .1 17.4 .1 19 1.8 C20.6 3.5 20.6 6.1 19 7.8 L14.7 12.1 C13 13.8 10.3 13.8 8.6 12.1",
            "compass" => "M10 1 A9 9 0 1 1 9.99 1 M13.6 6.4 L11.6 11.6 L6.4 13.6 L8.4 8.4 Z",
            "pin" => "M10 19 C7 15 3 11 3 7 A7 7 0 0 1 17 7 C17 11 13 15 10 19 Z M10 4 A3 3 0 1 1 9.99 4",
            "sparkle" => "M10 1 L12 7 L18 9 L12 11 L10 17 L8 11 L2 9 L8 7 Z M16 1 L16 5 M14 3 L18 3 M4 14 L4 18 M2 16 L6 16",
            "account" => "M10 1 A3.5 3.5 0 1 1 9.99 1 M2 19 L2 16 C2 10 18 10 18 16 L18 19 Z",
            "power" => "M10 0 L10 9 M4 4 A8.5 8.5 0 1 0 16 4",
            "stop" => "M10 0 A10 10 0 1 1 9.99 0 M6.5 6.5 L13.5 6.5 L13.5 13.5 L6.5 13.5 Z",
            "monitor" => "M1 2 L19 2 L19 14 L1 14 Z M10 14 L10 19 M5 19 L15 19",
            "tun" => "M2 2 L18 2 L18 18 L2 18 Z M6 7 L8 7 L8 13 L6 13 Z M12 7 L14 7 L14 13 L12 13 Z",
            "usage" => "M9 1 A9 9 0 1 0 19 11 L9 11 Z M12 0 L12 8 L20 8 A8 8 0 0 0 12 0",
            "settings" => "M7 1 L13 1 L14 5 L18 6 L20 10 L17 13 L17 17 L13 19 L10 17 L6 19 L3 16 L4 12 L1 9 L3 5 L7 5 Z M10 7 A3 3 0 1 1 9.99 7",
            "diagnostics" => "M0 11 L4 11 L7 2 L12 19 L15 8 L18 11 L21 11",
            "info" => "M10 1 A9 9 0 1 1 9.99 1 M10 9 L10 15 M10 5 L10 5.2",
            "globe" => "M10 1 A9 9 0 1 1 9.99 1 M1 10 L19 10 M3 5 Q10 9 17 5 M3 15 Q10 11 17 15 M10 1 C4 5 4 15 10 19 C16 15 16 5 10 1",
            "shield" => "M10 1 L18 4 L17 12 Q16 17 10 20 Q4 17 3 12 L2 4 Z M10 7 A3 3 0 1 1 9.99 7",
            "download" => "M10 0 L10 14 M4 8 L10 14 L16 8 M1 14 L1 20 L19 20 L19 14",
            "upload" => "M10 15 L10 1 M4 7 L10 1 L16 7 M1 14 L1 20 L19 20 L19 14",
            "clock" => "M10 1 A9 9 0 1 1 9.99 1 M10 5 L10 11 L14 11",
            _ => "M2 10 L18 10 M12 4 L18 10 L12 16",
        };
        // The translation is applied before the scale, so path coordinates near 0 to 20 land at 2
        // to 22 of a 24-unit box. For example, with a 48×48 bounds the scale is 2, and the point
        // (10,10) becomes (12,12) and then (24,24), the centre.
        using (context.PushTransform(Matrix.CreateTranslation(2, 2) * Matrix.CreateScale(Bounds.Width / 24, Bounds.Height / 24)))
        {
            // A null fill brush means the path is only stroked. The 1.65 width is in design units,
            // so it grows with the control through the pushed scale.
            context.DrawGeometry(null, new Pen(brush, 1.65, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round, miterLimit: 10), Geometry.Parse(path));
        }
    }
}
