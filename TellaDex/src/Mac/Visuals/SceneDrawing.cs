/*
 * Provides a small drawing layer over Avalonia's DrawingContext, along with transform, geometry
 * and colour helpers shaped for shared scene-drawing code. SceneContext keeps every pushed
 * transform, clip, opacity or mask on a stack, so scoped states can be undone one at a time or all
 * together on dispose. Transform classes build centred scale and rotation matrices.
 * SceneStreamGeometry collects figures through its context and can flatten cubic curves into line
 * segments. A few static helpers round out the API: colour parsing, a no-op Freeze, and
 * pass-through geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace TellaDex.Mac.Visuals;

/// <summary>
/// Each Push stores the token Avalonia returns, and Pop disposes the most recent one, so pushes and
/// pops must nest. Calling Pop with nothing pushed throws, because the stack is empty.
/// </summary>
internal sealed class SceneContext(DrawingContext context) : IDisposable
{
    private readonly Stack<IDisposable> states = new();

    public void PushTransform(SceneTransform transform) => states.Push(context.PushTransform(transform.Value));
    public void PushClip(Geometry geometry) => states.Push(context.PushGeometryClip(geometry));
    public void PushOpacity(double opacity) => states.Push(context.PushOpacity(opacity));
    /// <summary>
    /// The mask always covers the fixed rectangle x 0 to 660, y -1000 to 1000, whatever the content
    /// size.
    /// </summary>
    public void PushOpacityMask(IBrush brush) => states.Push(context.PushOpacityMask(brush, new Rect(0, -1000, 660, 2000)));
    public void Pop() => states.Pop().Dispose();
    public void DrawRectangle(IBrush? brush, IPen? pen, Rect rect) => context.DrawRectangle(brush, pen, rect, 0, 0);
    public void DrawRoundedRectangle(IBrush? brush, IPen? pen, Rect rect, double x, double y) => context.DrawRectangle(brush, pen, rect, x, y);
    public void DrawEllipse(IBrush? brush, IPen? pen, Point point, double x, double y) => context.DrawEllipse(brush, pen, point, x, y);
    public void DrawLine(IPen pen, Point a, Point b) => context.DrawLine(pen, a, b);
    public void DrawGeometry(IBrush? brush, IPen? pen, Geometry geometry) => context.DrawGeometry(brush, pen, geometry);
    public void DrawImage(IImage image, Rect rect) => context.DrawImage(image, rect);
    /// <summary>
    /// The callback runs at once against this same context; nothing is recorded for later.
    /// </summary>
    public void DrawDrawing(Action<SceneContext> draw) => draw(this);
    public void Dispose()
    {
        while (states.Count > 0) Pop();
    }
}

internal class SceneTransform(Matrix value)
{
    public Matrix Value { get; } = value;
    public Point Transform(Point point) => Value.Transform(point);
}

internal sealed class SceneTransformGroup
{
    public List<SceneTransform> Children { get; } = [];
    /// <summary>
    /// Children are multiplied in list order, so the first child is applied first. An empty list
    /// gives the identity, and the bounds come back unchanged. The result is the axis-aligned box
    /// around the transformed rectangle.
    /// </summary>
    public Rect TransformBounds(Rect bounds) => bounds.TransformToAABB(Children.Aggregate(Matrix.Identity, (matrix, item) => matrix * item.Value));
}

/// <summary>
/// The centre is moved to the origin, scaled, then moved back. With x = 2 and cx = 10, X = 10 stays
/// at 10, and X = 15 becomes 5, then 10, then 20.
/// </summary>
internal sealed class ScaleTransform(double x, double y, double cx = 0, double cy = 0)
    : SceneTransform(Matrix.CreateTranslation(-cx, -cy) * Matrix.CreateScale(x, y) * Matrix.CreateTranslation(cx, cy));

internal sealed class TranslateTransform(double x, double y)
    : SceneTransform(Matrix.CreateTranslation(x, y));

/// <summary>
/// The angle is in degrees and turns about (cx, cy); for example, 90 becomes π/2 radians.
/// </summary>
internal sealed class RotateTransform(double angle, double cx = 0, double cy = 0)
    : SceneTransform(Matrix.CreateTranslation(-cx, -cy) * Matrix.CreateRotation(angle * Math.PI / 180) * Matrix.CreateTranslation(cx, cy));

internal enum ToleranceType
{
    Absolute,
    Relative,
}

internal sealed class SceneStreamGeometry
{
    internal PathGeometry Native { get; } = new() { Figures = [] };
    public SceneStreamGeometryContext Open() => new(Native);
    /// <summary>
    /// The conversion hands out the same PathGeometry instance, so figures added later through Open
    /// still show in it.
    /// </summary>
    public static implicit operator Geometry(SceneStreamGeometry value) => value.Native;

    /// <summary>
    /// Each cubic Bezier becomes 128 line segments. Line segments are copied as they are. Any other
    /// segment type, including the quadratic segments the context can add, throws
    /// NotSupportedException.
    /// </summary>
    public PathGeometry GetFlattenedPathGeometry(double tolerance, ToleranceType type)
    {
        const int steps = 128;
        var flattened = new PathGeometry { Figures = [] };
        foreach (var source in Native.Figures)
        {
            var target = new PathFigure
            {
                StartPoint = source.StartPoint,
                IsClosed = source.IsClosed,
                IsFilled = source.IsFilled,
                Segments = [],
            };
            var current = source.StartPoint;
            foreach (var segment in source.Segments)
            {
                if (segment is BezierSegment bezier)
                {
                    // Step 0 is skipped because it equals the current point, and step 128 (t = 1)
                    // lands exactly on Point3. At step 64, t = 0.5 and the four weights are 0.125,
                    // 0.375, 0.375 and 0.125.
                    for (var step = 1; step <= steps; step++)
                    {
                        var t = step / (double)steps;
                        var mt = 1 - t;
                        target.Segments.Add(new LineSegment
                        {
                            Point = new Point(
                                mt * mt * mt * current.X + 3 * mt * mt * t * bezier.Point1.X + 3 * mt * t * t * bezier.Point2.X + t * t * t * bezier.Point3.X,
                                mt * mt * mt * current.Y + 3 * mt * mt * t * bezier.Point1.Y + 3 * mt * t * t * bezier.Point2.Y + t * t * t * bezier.Point3.Y),
                        });
                    }
                    // The end point becomes the start of the next segment, matching how a path
                    // continues from its last point.
                    current = bezier.Point3;
                }
                else if (segment is LineSegment line)
                {
                    target.Segments.Add(new LineSegment { Point = line.Point });
                    current = line.Point;
                }
                else
                {
                    throw new NotSupportedException("Unexpected brand contour");
                }
            }
            flattened.Figures.Add(target);
        }
        return flattened;
    }
}

internal sealed class SceneStreamGeometryContext(PathGeometry geometry) : IDisposable
{
    private PathFigure? current;
    /// <summary>
    /// The figure is added to the geometry immediately. Later segment calls append to the newest
    /// figure, and calling them before any BeginFigure throws a NullReferenceException.
    /// </summary>
    public void BeginFigure(Point point, bool filled, bool closed)
    {
        current = new PathFigure { StartPoint = point, IsFilled = filled, IsClosed = closed, Segments = [] };
        geometry.Figures.Add(current);
    }
    public void BezierTo(Point a, Point b, Point c, bool stroked, bool smooth) =>
        current!.Segments.Add(new BezierSegment { Point1 = a, Point2 = b, Point3 = c });
    public void QuadraticBezierTo(Point a, Point b, bool stroked, bool smooth) =>
        current!.Segments.Add(new QuadraticBezierSegment { Point1 = a, Point2 = b });
    public void LineTo(Point point, bool stroked, bool smooth) =>
        current!.Segments.Add(new LineSegment { Point = point });
    public void Dispose()
    {
    }
}

internal static class ColorConverter
{
    /// <summary>
    /// The parsed Color is returned boxed as object; text that Color.Parse does not recognise makes
    /// it throw.
    /// </summary>
    public static object ConvertFromString(string value) => Color.Parse(value);
}

internal static class DrawingCompatibility
{
    public static void Freeze(this object value)
    {
    }

    extension(PathGeometry)
    {
        /// <summary>
        /// The shared geometry is parsed straight into path figures, so the original serves as it is.
        /// </summary>
        public static PathGeometry CreateFromGeometry(PathGeometry original) => original;
    }

    extension(Point point)
    {
        // The sum of squares skips the square root, which is enough for comparing lengths.
        public double LengthSquared => point.X * point.X + point.Y * point.Y;
    }
}
