using System;
using System.Collections.Generic;
#if MAC
using Avalonia;
using Avalonia.Media;
using TellaDex.Mac.Visuals;
using Geometry = Avalonia.Media.PathGeometry;
using StreamGeometry = TellaDex.Mac.Visuals.SceneStreamGeometry;
#else
using System.Windows;
using System.Windows.Media;
#endif

namespace TellaDex.Desktop
{
	internal static class VoyageBoat
	{
		/// <summary>
		/// Frozen geometries are immutable and can be shared by every render.
		/// </summary>
		private static Geometry Freeze(string data) { Geometry g = Geometry.Parse(data); g.Freeze(); return g; }
		public static readonly Geometry HullAndMast = Freeze("M889.005,581.958 C851.949,551.04 802.101,553.573 762.043,579.105 C762.043,579.105 737.066,595.025 737.066,595.025 C711.992,611.007 686.819,604.472 660.881,595.262 C643.723,589.17 626.39,584.517 608.043,583.75 C603.594,583.565 600.102,583.645 596.715,580.099 C582.83,565.566 572.217,547.863 568.177,528.078 C566.891,521.785 567.591,515.62 571.92,510.646 C574.897,507.225 580.877,503.898 587.192,504.388 C638.816,508.395 690.093,509.481 741.929,506.054 C741.929,506.054 732.643,320.34 732.643,320.34 C732.643,320.34 724.779,148.834 724.779,148.834 C717.841,142.334 717.232,132.337 722.834,125.29 C728.657,117.966 739.184,116.991 746.05,122.61 C753.643,128.825 754.902,139.702 747.937,147.395 C747.937,147.395 761.056,380.93 761.056,380.93 C761.056,380.93 767.855,503.922 767.855,503.922 C837.647,496.358 903.437,481.77 969.938,463.216 C976.341,462.099 982.309,463.341 986.586,467.815 C990.179,471.573 992.733,477.912 991.573,484.111 C988.729,499.312 982.987,513.07 976.117,527.093 C964.021,551.781 947.358,573.544 926.191,590.892 C918.261,597.391 908.744,598.429 900.981,591.951 C900.981,591.951 889.005,581.958 889.005,581.958 Z");
		public static readonly Geometry RightSail = Freeze("M933.691,446.47 C888.635,461.286 843.196,469.962 796.153,474.006 C790.841,474.462 786.626,472.618 783.948,469.452 C780.214,465.037 780.186,460.554 781.352,455.22 C799.577,371.862 789.644,283.275 760.077,204.055 C758.181,198.974 759.551,193.815 762.682,190.25 C765.599,186.928 771.281,185.205 776.076,186.886 C786.298,190.469 795.376,194.895 804.904,200.203 C869.721,236.313 924.223,290.71 949.71,360.963 C956.125,378.646 959.455,396.456 958.728,414.715 C958.09,430.714 949.022,441.428 933.691,446.47 Z");
		public static readonly Geometry LeftSail = Freeze("M573.87,477.72 C569.348,476.473 566.267,472.859 565.042,470.128 C563.299,466.243 562.956,460.436 565.948,456.836 C565.948,456.836 604.043,410.995 604.043,410.995 C621.703,389.745 636,367.345 649.219,343.191 C649.219,343.191 682.785,281.858 682.785,281.858 C688.44,271.526 694.187,261.875 702.043,253.127 C705.179,249.636 710.507,248.47 714.504,249.873 C718.249,251.186 721.718,254.949 721.983,260.224 C721.983,260.224 732.226,464.81 732.226,464.81 C732.671,473.69 726.194,479.126 717.911,480.319 C682.094,485.475 646.375,486.856 610.424,483.514 C598.005,482.359 586.142,481.106 573.87,477.72 Z");
		public static readonly Geometry BrandWave = Freeze("M791.978,644.004 C763.925,667.609 732.065,680.571 695.095,673.579 C683.269,671.342 672.126,667.772 661.394,662.545 C661.394,662.545 631.973,648.216 631.973,648.216 C608.693,636.877 582.667,639.011 560.699,652.833 C555.085,656.366 548.71,658.464 542.318,655.597 C538.102,653.707 535.103,649.616 534.444,645.853 C533.651,641.332 534.312,636.081 537.639,632.639 C560.77,608.706 594.405,598.992 626.925,606.846 C640.182,610.048 651.377,615.522 663.906,620.249 C663.906,620.249 686.976,628.955 686.976,628.955 C705.991,634.751 725.004,632.044 742.058,622.022 C742.058,622.022 769.948,602.906 769.948,602.906 C784.166,593.159 799.097,585.861 816.088,583.494 C840.436,580.102 864.166,587.233 881.971,603.987 C881.971,603.987 897.929,619.003 897.929,619.003 C912.797,631.121 931.761,634.231 949.957,628.94 C962.044,625.425 971.815,619.211 981.953,612.06 C987.961,607.822 995.975,609.047 1000.58,613.829 C1005.34,618.778 1006.02,627.207 1001.01,633.137 C966.968,673.429 905.427,683.068 868.328,647.666 C868.328,647.666 854.02,634.013 854.02,634.013 C843.731,624.194 829.202,622.84 816,628.083 C806.828,631.725 799.578,637.609 791.978,644.004 Z");
		public static readonly Geometry Flag = Freeze("M625.703,214.36 C613.088,208.823 602.092,200.081 595.295,187.999 C593.602,184.99 595.411,180.582 597.174,178.661 C599.324,176.318 603.339,174.782 607.068,175.913 C621.524,180.296 636.52,179.584 649.038,170.977 C649.038,170.977 664.999,160.003 664.999,160.003 C677.013,151.742 691.702,148.914 706.004,151.747 C710.457,152.804 714.853,153.942 717.657,157.026 C717.657,157.026 720.431,211.947 720.431,211.947 C704.616,204.547 688.987,204.725 673.976,211.977 C658.52,219.444 641.64,220.508 625.703,214.36 Z");
		public static readonly Geometry AnimatedHull = Freeze("M596.715,580.099 C582.83,565.566 572.217,547.863 568.177,528.078 C566.891,521.785 567.591,515.62 571.92,510.646 C574.897,507.225 580.877,503.898 587.192,504.388 C638.816,508.395 690.093,509.481 741.929,506.054 C741.929,506.054 732.643,320.34 732.643,320.34 C732.643,320.34 724.779,148.834 724.779,148.834 C717.841,142.334 717.232,132.337 722.834,125.29 C728.657,117.966 739.184,116.991 746.05,122.61 C753.643,128.825 754.902,139.702 747.937,147.395 C747.937,147.395 761.056,380.93 761.056,380.93 C761.056,380.93 767.855,503.922 767.855,503.922 C837.647,496.358 903.437,481.77 969.938,463.216 C976.341,462.099 982.309,463.341 986.586,467.815 C990.179,471.573 992.733,477.912 991.573,484.111 C988.729,499.312 982.987,513.07 976.117,527.093 C964.021,551.781 947.358,573.544 926.191,590.892 C866,640 677,643 596.715,580.099 Z");
	}

	internal static class VoyageDynamics
	{
		const int HalfLoopSeconds = 12;
		internal const int FoamCount = 12;
		private static readonly PathGeometry MainCloth = OriginalCurves(VoyageBoat.RightSail);
		private static readonly PathGeometry JibCloth = OriginalCurves(VoyageBoat.LeftSail);
		private static readonly PathGeometry FlagCloth = OriginalCurves(VoyageBoat.Flag);
		/// <summary>
		/// Must stay after MainCloth, because static fields initialize in textual order and
		/// CreateBindingBands calls Bundle, which reads MainCloth.
		/// </summary>
		private static readonly (double Y,double Min,double Max)[] BindingBands = CreateBindingBands();

		internal static double Wind(double seconds, double response = 0)
		{
			double angle = (seconds - response) * Math.PI / HalfLoopSeconds;
			// The term sizes sum to .35, so Wind stays within .65..1.35. The slowest term repeats
			// every 24 s.
			return 1 + .19 * Math.Sin(angle * 3 + .35) + .09 * Math.Sin(angle * 7 - 1.1) + .07 * Math.Sin(angle + .3);
		}

		internal static double Water(double x, double phase, double loop, double amplitude = 12, double wavelength = 480, double response = 0, double seaRate = 1)
		{
			double wavenumber = Math.PI * 2 / wavelength;
			double Harmonic(double size, double angle, double omega)
			{
				double coupling = omega * response;
				// First-order lag. Amplitude is divided by sqrt(1 + (ω·response)²) and phase is
				// delayed by atan(ω·response). For example, ω·response = 1 gives amplitude / √2
				// and a π/4 lag. With response 0 it is a plain sine.
				return size / Math.Sqrt(1 + coupling * coupling) * Math.Sin(angle - Math.Atan(coupling));
			}
			double buoyancy = Harmonic(.72, x * wavenumber + phase, seaRate);
			double chop = Harmonic(.20, x * wavenumber * 1.77 + phase * 2 + .7, seaRate * 2);
			double swell = Harmonic(.08, x * wavenumber * 3.25 + phase * 3 + loop * 2 + 1.2, seaRate * 3 + Math.PI / 3);
			// The harmonic sizes sum to 1, so |Water| never exceeds amplitude.
			return amplitude * (buoyancy + chop + swell);
		}

		internal readonly record struct HullPose(double Heave, double Roll);

		internal static HullPose Pose(double center, double scale, double phase, double loop, double speed)
		{
			// Half the bow-to-stern sampling span. At scale .64 it is 106 units.
			double stations = 106 * scale / .64;
			double seaRate = (.75 + speed * .5) * Math.PI / 3;
			double bow = Water(center - stations, phase, loop, 12, 480, .24, seaRate);
			double stern = Water(center + stations, phase, loop, 12, 480, .24, seaRate);
			double heave = (bow + stern) * .6;
			// Slope between the two sample points converted to degrees, then damped by .62.
			double pitch = Math.Atan2(stern - bow, stations * 2) * 180 / Math.PI * .62;
			// tanh soft-limits roll to ±2.25° while staying near linear for small pitch.
			return new(heave, 2.25 * Math.Tanh(pitch / 2.25));
		}

		private static PathGeometry OriginalCurves(Geometry original)
		{ var result = PathGeometry.CreateFromGeometry(original); result.Freeze(); return result; }
		/// <summary>
		/// Both points are vertices of the sail paths, so ClothPoint leaves them unmoved.
		/// </summary>
		private static Point Head(bool main) => main ? new(760.077,204.055) : new(714.504,249.873);
		private static Point Tack(bool main) => main ? new(781.352,455.22) : new(732.226,464.81);

		internal static Point ClothPoint(bool main, double opening, double seconds, Point point)
		{
			var head = Head(main); var tack = Tack(main);
			// Head and tack are pinned so the sail stays attached to the mast under any gust.
			if ((point - head).LengthSquared < .000000001 || (point - tack).LengthSquared < .000000001)
				return point;
			double height = Math.Clamp((point.Y - head.Y) / (tack.Y - head.Y), 0, 1);
			double luff = head.X + (tack.X - head.X) * height;
			double chord = Math.Clamp(Math.Abs(point.X - luff) / (main ? 170 : 145), 0, 1);
			double shapeOpening = VoyageMotion.SmoothStep(main ? .02 : .16, main ? .94 : 1.0, opening);
			// At shapeOpening 0 every point collapses onto the luff. The head is fully open at
			// shapeOpening .78 and the foot at 1, so the sail opens top first.
			double unfurl = VoyageMotion.SmoothStep(0, 1, shapeOpening * 1.28 - height * .28);
			double response = main ? .17 : .31;
			double gust = Wind(seconds, response) - 1;
			// Zero at head, foot and luff, and largest at mid-height on the far edge.
			double billow = Math.Sin(height * Math.PI) * chord;
			// Ripple period is .8 s with at most 2.7 units of lift, travelling down the sail.
			double flutter = Math.Sin(Math.PI * 2.5 * (seconds - response) - height * 4) * 2.7 * billow;
			// A gust pushes the main toward +x and the jib toward -x, away from the mast on each
			// side.
			double width = point.X - luff + (main ? 35 : -29) * gust * billow;
			return new(
				luff + width * unfurl,
				point.Y + (gust * 3 * billow + flutter) * unfurl);
		}

		internal readonly record struct SailContour(
			Point Head, Point Tack, Point Shoulder, Point Belly, Point Clew);

		internal static SailContour Sail(bool main, double opening, double seconds)
		{
			Point Map(double x, double y) => ClothPoint(main, opening, seconds, new(x, y));
			// Each named point is a vertex of the matching sail path, moved exactly as the drawn
			// cloth is.
			return main
				? new(Head(true), Tack(true), Map(804.904,200.203), Map(949.71,360.963), Map(933.691,446.47))
				: new(Head(false), Tack(false), Map(682.785,281.858), Map(649.219,343.191), Map(573.87,477.72));
		}

		internal static StreamGeometry SailGeometry(bool main, double opening, double seconds)
			=> Deform(main ? MainCloth : JibCloth, p => ClothPoint(main, opening, seconds, p));

		internal static StreamGeometry Bundle(double opening)
		{ double width = 1 - VoyageMotion.SmoothStep(.03,.7,opening);
			// Rolls the main cloth onto a leaning axis: y 186..492 maps to 212..484, and the
			// centre x is 740 + (y - 212) * .055. The luff x runs from Head(true).X to
			// Tack(true).X, so 21.275 and 251.165 are the head-to-tack X and Y spans. Width
			// reaches 0 at opening .7.
			return Deform(MainCloth, p => { double axis = Math.Clamp((p.Y-186)/306,0,1); double target=212+axis*272; double head=760.077+21.274999999999977*Math.Clamp((p.Y-204.055)/251.16500000000002,0,1); return new Point(740+(target-212)*.055 + ((p.X-head)*.36 - 20 + 6*Math.Sin(axis*Math.PI*6))*width,target); }); }
		/// <summary>
		/// Slices the fully rolled bundle at three heights and keeps the outermost crossings of the
		/// outline. The half-open Y test counts a vertex shared by two edges only once.
		/// Edge(f.StartPoint) closes each figure. A height with no crossing is dropped.
		/// </summary>
		private static (double Y,double Min,double Max)[] CreateBindingBands()
		{ var flat=Bundle(0).GetFlattenedPathGeometry(.25,ToleranceType.Absolute); var r=new List<(double,double,double)>(); foreach(double y in new[]{270.0,350,427}){double a=double.PositiveInfinity,b=double.NegativeInfinity; foreach(PathFigure f in flat.Figures){Point p=f.StartPoint; void Edge(Point q){if(p.Y<y&&q.Y>=y||q.Y<y&&p.Y>=y){double x=p.X+(q.X-p.X)*(y-p.Y)/(q.Y-p.Y);a=Math.Min(a,x);b=Math.Max(b,x);}p=q;} foreach(PathSegment s in f.Segments){if(s is PolyLineSegment l)foreach(Point q in l.Points)Edge(q);else if(s is LineSegment ls)Edge(ls.Point);} Edge(f.StartPoint);} if(double.IsFinite(a)&&b>a)r.Add((y,a,b));} return r.ToArray(); }
		internal static StreamGeometry BundleBindings(double opening)
		{ double width=1-VoyageMotion.SmoothStep(.03,.7,opening); var result=new StreamGeometry(); using(var c=result.Open()) foreach(var b in BindingBands){double target=740+(b.Y-212)*.055;double l=target+(b.Min-target+2)*width;double r=target+(b.Max-target-2)*width;
					c.BeginFigure(new(l,b.Y+2*width),false,false);
					c.QuadraticBezierTo(new((l+r)*.5,b.Y-6*width),new(r,b.Y-width),true,false);} result.Freeze(); return result; }
		/// <summary>
		/// Only Y moves. end is 0 at x = 715 by the mast and 1 at the flag tip, x = 595.295. Wind
		/// lag grows toward the tip, and the whole-flag swing reaches about ±13 units there.
		/// </summary>
		internal static Point FlagPoint(Point p, double seconds) { double end=Math.Clamp((715-p.X)/119.70500000000004,0,1); double whole=(Wind(seconds,.05+end*.38)-1)*38*end; double flex=Math.Sin(Math.PI*2.5*seconds-end*2.8)*7*end; return new(p.X,p.Y+whole+flex); }
		internal static StreamGeometry Flag(double seconds) => Deform(FlagCloth, p => FlagPoint(p, seconds));
		/// <summary>
		/// Every control point is mapped, not just endpoints, so curves bend with the cloth. The
		/// Poly* loops read points in groups of 3 or 2.
		/// </summary>
		private static StreamGeometry Deform(PathGeometry source, Func<Point,Point> map)
		{
			var result = new StreamGeometry();
			using (var c = result.Open()) foreach (PathFigure f in source.Figures) {
				c.BeginFigure(map(f.StartPoint), f.IsFilled, f.IsClosed);
				foreach (PathSegment s in f.Segments) switch (s) {
					case BezierSegment b: c.BezierTo(map(b.Point1), map(b.Point2), map(b.Point3), true, false); break;
					case PolyBezierSegment p: for (int i = 0; i < p.Points.Count; i += 3) c.BezierTo(map(p.Points[i]), map(p.Points[i+1]), map(p.Points[i+2]), true, false); break;
					case LineSegment l: c.LineTo(map(l.Point), true, false); break;
					case PolyLineSegment l: foreach (Point p in l.Points) c.LineTo(map(p), true, false); break;
					case QuadraticBezierSegment q: c.QuadraticBezierTo(map(q.Point1), map(q.Point2), true, false); break;
#if !MAC
					case PolyQuadraticBezierSegment q: for (int i = 0; i < q.Points.Count; i += 2) c.QuadraticBezierTo(map(q.Points[i]), map(q.Points[i+1]), true, false); break;
#endif
					// Any other segment type, such as arcs, cannot be mapped point by point.
					default: throw new NotSupportedException("The brand SVG contains an unsupported segment");
				}
			}
			result.Freeze();
			return result;
		}

		internal readonly record struct FoamParcel(double Age, double Distance, double Opacity);

		internal static FoamParcel Foam(double phase, int index)
		{
			// index / FoamCount spreads the parcels evenly over one cycle. A cycle is π of phase.
			double loop = phase / Math.PI + (double)index / FoamCount;
			double age = loop - Math.Floor(loop);
			double fade = Math.Sin(Math.PI * age);
			// Opacity is 0 at birth and at age 1. At age .5 it is e^-1.1, about .33. Distance
			// grows linearly to 215.
			return new(age, age * 215, fade * fade * Math.Exp(-age * 2.2));
		}
	}
}
