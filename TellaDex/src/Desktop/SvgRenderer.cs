using System.IO;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
#if MAC
using DrawingImage = Avalonia.Media.IImage;
#else
using System.Windows;
using System.Windows.Media;
#endif

namespace TellaDex.Desktop;

internal static partial class SvgRenderer
{
    /// <summary>
    /// Keys compare case-insensitively, so "Icons/A.svg" and "icons/a.svg" share one entry.
    /// </summary>
    private static readonly Dictionary<string, DrawingImage> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static DrawingImage Load(string relativePath)
    {
        if (Cache.TryGetValue(relativePath, out var cached))
            return cached;
        var path = Path.Combine(AppContext.BaseDirectory, "assets", relativePath.Replace('/', Path.DirectorySeparatorChar));
        // DTDs are refused and nothing external is resolved. A document over 200,000 characters
        // makes the reader throw.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 200_000 };
        using var reader = XmlReader.Create(path, settings);
        var image = Parse(reader);
        // Only parsed images are cached, so a failing file is read again on the next call.
        Cache[relativePath] = image;
        return image;
    }
#if !MAC

    internal static DrawingImage Parse(XmlReader reader)
    {
        var root = XDocument.Load(reader).Root ?? throw new InvalidDataException("SVG root missing");
        // A missing viewBox falls back to 0 0 900 330. The result must hold four numbers with a
        // positive width and height.
        var view = Numbers(root.Attribute("viewBox")?.Value ?? "0 0 900 330");
        if (view.Length != 4 || view[2] <= 0 || view[3] <= 0) throw new InvalidDataException("SVG viewBox invalid");
        var all = new DrawingGroup();
        // The transparent rectangle makes the drawing's bounds span the whole viewBox, even when
        // the shapes do not reach its edges.
        all.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(view[0], view[1], view[2], view[3]))));
        // The defaults follow SVG: black fill, no stroke, width 1 and the nonzero rule.
        Add(root, all, new(Brushes.Black, null, 1, FillRule.Nonzero));
        // Moves the viewBox origin to 0,0. For "10 20 100 50" the image covers 0..100 by 0..50.
        all.Transform = new TranslateTransform(-view[0], -view[1]);
        all.ClipGeometry = new RectangleGeometry(new Rect(view[0], view[1], view[2], view[3]));
        // Frozen because every caller gets this same cached instance.
        var image = new DrawingImage(all); image.Freeze(); return image;
    }

    private static void Add(XElement node, DrawingGroup parent, Paint inherited)
    {
        // An absent fill or stroke inherits the parent's. "none" gives null, which clears it for
        // descendants.
        var fillAttribute = node.Attribute("fill");
        var fill = fillAttribute is null ? inherited.Fill : BrushOf(fillAttribute.Value);
        var strokeAttribute = node.Attribute("stroke");
        var stroke = strokeAttribute is null ? inherited.Stroke : BrushOf(strokeAttribute.Value);
        // "evenodd" and "nonzero" set the rule. Any other value keeps the inherited one.
        var paint = new Paint(fill, stroke, Value(node, "stroke-width", inherited.Width),
            (string?)node.Attribute("fill-rule") switch { "evenodd" => FillRule.EvenOdd, "nonzero" => FillRule.Nonzero, _ => inherited.FillRule });
        var group = new DrawingGroup();
        if (node.Attribute("transform") is { } transform) group.Transform = ParseTransform(transform.Value);
        // Each element gets its own group, so its transform also applies to its children.
        if (node.Name.LocalName is "g" or "svg") { foreach (var child in node.Elements()) Add(child, group, paint); }
        else
        {
            Geometry? geometry = node.Name.LocalName switch
            {
                "path" => Geometry.Parse(node.Attribute("d")?.Value ?? string.Empty).Clone(),
                "rect" => new RectangleGeometry(new Rect(Value(node, "x"), Value(node, "y"), Value(node, "width"), Value(node, "height")), Value(node, "rx", Value(node, "ry")), Value(node, "ry", Value(node, "rx"))),
                "circle" => new EllipseGeometry(new Point(Value(node, "cx"), Value(node, "cy")), Value(node, "r"), Value(node, "r")),
                "ellipse" => new EllipseGeometry(new Point(Value(node, "cx"), Value(node, "cy")), Value(node, "rx"), Value(node, "ry")),
                "line" => new LineGeometry(new Point(Value(node, "x1"), Value(node, "y1")), new Point(Value(node, "x2"), Value(node, "y2"))),
                "polygon" => Polygon(node.Attribute("points")?.Value ?? string.Empty, true),
                "polyline" => Polygon(node.Attribute("points")?.Value ?? string.Empty, false),
                _ => null
            };
            if (geometry is not null)
            {
                // Only path and stream geometries carry a fill rule. The Clone above gives a copy
                // whose rule can be set.
                if (geometry is PathGeometry path) path.FillRule = paint.FillRule;
                if (geometry is StreamGeometry stream) stream.FillRule = paint.FillRule;
                // Caps and joins come from the nearest element that declares them, starting with
                // the element itself. Only "round" is recognised; anything else gives flat caps
                // and miter joins.
                var pen = paint.Stroke is null ? null : new Pen(paint.Stroke, paint.Width)
                {
                    StartLineCap = node.AncestorsAndSelf().Select(n => (string?)n.Attribute("stroke-linecap")).FirstOrDefault(v => v is not null) == "round" ? PenLineCap.Round : PenLineCap.Flat,
                    EndLineCap = node.AncestorsAndSelf().Select(n => (string?)n.Attribute("stroke-linecap")).FirstOrDefault(v => v is not null) == "round" ? PenLineCap.Round : PenLineCap.Flat,
                    LineJoin = node.AncestorsAndSelf().Select(n => (string?)n.Attribute("stroke-linejoin")).FirstOrDefault(v => v is not null) == "round" ? PenLineJoin.Round : PenLineJoin.Miter
                };
                // Lines and polylines are open shapes and are never filled.
                group.Children.Add(new GeometryDrawing(node.Name.LocalName is "line" or "polyline" ? null : paint.Fill, pen, geometry));
            }
        }
        // Empty groups are dropped, such as those for unknown elements or groups with nothing
        // drawable.
        if (group.Children.Count > 0) parent.Children.Add(group);
    }

    private static Geometry Polygon(string points, bool close)
    {
        var values = Numbers(points);
        var geometry = new StreamGeometry();
        // Fewer than two points, or an odd count of numbers, gives an empty geometry that draws
        // nothing.
        if (values.Length < 4 || values.Length % 2 != 0) return geometry;
        using var context = geometry.Open();
        context.BeginFigure(new Point(values[0], values[1]), close, close);
        for (var index = 2; index < values.Length; index += 2) context.LineTo(new Point(values[index], values[index + 1]), true, false);
        return geometry;
    }

    private static Transform ParseTransform(string value)
    {
        var group = new TransformGroup();
        // Functions missing from this list, such as skewX, do not match and are ignored. A listed
        // function with the wrong argument count throws.
        foreach (Match match in Regex.Matches(value, @"(translate|scale|rotate|matrix)\s*\(([^)]+)\)"))
        {
            var numbers = Numbers(match.Groups[2].Value);
            // rotate uses a centre only when both cx and cy are given.
            Transform transform = match.Groups[1].Value switch
            {
                "translate" when numbers.Length >= 1 => new TranslateTransform(numbers[0], numbers.Length > 1 ? numbers[1] : 0),
                "scale" when numbers.Length >= 1 => new ScaleTransform(numbers[0], numbers.Length > 1 ? numbers[1] : numbers[0]),
                "rotate" when numbers.Length >= 1 => new RotateTransform(numbers[0], numbers.Length > 2 ? numbers[1] : 0, numbers.Length > 2 ? numbers[2] : 0),
                "matrix" when numbers.Length == 6 => new MatrixTransform(numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5]),
                _ => throw new InvalidDataException("SVG transform invalid")
            };
            // SVG applies the rightmost function first, but TransformGroup applies its children in
            // order, so each one is inserted at the front. For "translate(10) scale(2)" the point
            // (1,0) becomes (2,0), then (12,0).
            group.Children.Insert(0, transform);
        }
        return group;
    }

    private static Brush? BrushOf(string value)
    {
        if (value == "none") return null;
        if (value.StartsWith("rgb(", StringComparison.Ordinal)) { var n = Numbers(value); return new SolidColorBrush(Color.FromRgb((byte)n[0], (byte)n[1], (byte)n[2])); }
        // Named and hex colours are accepted; unrecognised strings throw.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    }

    /// <summary>
    /// Invariant culture makes "1.5" read the same in every locale. A unit suffix such as "px"
    /// throws.
    /// </summary>
    private static double Value(XElement node, string key, double fallback = 0)
        => node.Attribute(key) is { } value ? double.Parse(value.Value, CultureInfo.InvariantCulture) : fallback;

    /// <summary>
    /// Picks out every number, so commas and spaces both work as separators, and "10-5" gives 10
    /// and -5.
    /// </summary>
    private static double[] Numbers(string value)
        => Regex.Matches(value, @"[-+]?(?:\d*\.\d+|\d+\.?\d*)(?:[eE][-+]?\d+)?").Select(match => double.Parse(match.Value, CultureInfo.InvariantCulture)).ToArray();

    private sealed record Paint(Brush? Fill, Brush? Stroke, double Width, FillRule FillRule);
#endif
}
