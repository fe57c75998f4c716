// Stand-in for RhinoCommon's geometry (Rhino is a CAD host that can't be had here): plain 2-D/3-D math
// on polylines, with only the types and members the plug-in uses. Every curve is a list of points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino
{
    public static class RhinoMath
    {
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    }
}

namespace Rhino.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public double DistanceTo(Point3d other) => (this - other).Length;

        public void Transform(Transform xform)
        {
            double x = X, y = Y, z = Z;
            double w = xform.M30 * x + xform.M31 * y + xform.M32 * z + xform.M33;
            if (w == 0) w = 1;
            X = (xform.M00 * x + xform.M01 * y + xform.M02 * z + xform.M03) / w;
            Y = (xform.M10 * x + xform.M11 * y + xform.M12 * z + xform.M13) / w;
            Z = (xform.M20 * x + xform.M21 * y + xform.M22 * z + xform.M23) / w;
        }

        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin; XAxis = xAxis; YAxis = yAxis;
        }
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d Normal => Vector3d.CrossProduct(XAxis, YAxis);
        public static Plane WorldXY => new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        public static Plane WorldZX => new Plane(Point3d.Origin, new Vector3d(0, 0, 1), new Vector3d(1, 0, 0));
        internal Point3d ClosestPoint(Point3d p)
        {
            var n = Normal;
            return p + n * -((p - Origin) * n / (n * n));
        }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[] { From, To });
    }

    public struct Rectangle3d
    {
        private readonly Point3d a, b;
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            a = plane.ClosestPoint(cornerA);
            b = plane.ClosestPoint(cornerB);
        }
        /// <summary>
        /// The corners are laid out along world X and Y from the two projected points, whatever the
        /// plane's axes are. Rhino lays the rectangle out along the plane's own axes, so the two
        /// agree only for planes whose axes are world X and Y.
        /// </summary>
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(new[]
        {
            new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, b.Z),
            new Point3d(a.X, b.Y, b.Z), new Point3d(a.X, a.Y, a.Z)
        });
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        public BoundingBox(IEnumerable<Point3d> points)
            : this(double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue)
        {
            foreach (var p in points)
            {
                Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
                Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
            }
        }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        /// <summary>Surface area of the box, as Rhino gives it.</summary>
        public double Area
        {
            get
            {
                double dx = Max.X - Min.X, dy = Max.Y - Min.Y, dz = Max.Z - Min.Z;
                return 2 * (dx * dy + dy * dz + dz * dx);
            }
        }

        public Point3d Corner(bool minX, bool minY, bool minZ) =>
            new Point3d(minX ? Min.X : Max.X, minY ? Min.Y : Max.Y, minZ ? Min.Z : Max.Z);

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            this = new BoundingBox(new[] { Min, Max, other.Min, other.Max });
        }

        public void Inflate(double amount)
        {
            Min = new Point3d(Min.X - amount, Min.Y - amount, Min.Z - amount);
            Max = new Point3d(Max.X + amount, Max.Y + amount, Max.Z + amount);
        }
    }

    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Rotation(double angleRadians, Point3d rotationCenter) =>
            Rotation(angleRadians, new Vector3d(0, 0, 1), rotationCenter);

        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var u = rotationAxis * (1 / rotationAxis.Length);
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var r = Identity;
            r.M00 = t * u.X * u.X + c; r.M01 = t * u.X * u.Y - s * u.Z; r.M02 = t * u.X * u.Z + s * u.Y;
            r.M10 = t * u.X * u.Y + s * u.Z; r.M11 = t * u.Y * u.Y + c; r.M12 = t * u.Y * u.Z - s * u.X;
            r.M20 = t * u.X * u.Z - s * u.Y; r.M21 = t * u.Y * u.Z + s * u.X; r.M22 = t * u.Z * u.Z + c;
            var center = rotationCenter - Point3d.Origin;
            return Translation(center) * r * Translation(center * -1);
        }

        /// <summary>Reflection across the plane.</summary>
        public static Transform Mirror(Plane mirrorPlane)
        {
            var n = mirrorPlane.Normal;
            n = n * (1 / n.Length);
            var m = Identity;
            m.M00 = 1 - 2 * n.X * n.X; m.M01 = -2 * n.X * n.Y; m.M02 = -2 * n.X * n.Z;
            m.M10 = -2 * n.Y * n.X; m.M11 = 1 - 2 * n.Y * n.Y; m.M12 = -2 * n.Y * n.Z;
            m.M20 = -2 * n.Z * n.X; m.M21 = -2 * n.Z * n.Y; m.M22 = 1 - 2 * n.Z * n.Z;
            var o = mirrorPlane.Origin - Point3d.Origin;
            return Translation(o) * m * Translation(o * -1);
        }

        /// <summary>Scales along the plane's axes (world axes for the world planes used here).</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var s = Identity;
            s.M00 = xScaleFactor; s.M11 = yScaleFactor; s.M22 = zScaleFactor;
            var o = plane.Origin - Point3d.Origin;
            return Translation(o) * s * Translation(o * -1);
        }

        private double this[int row, int col]
        {
            get
            {
                switch (row * 4 + col)
                {
                    case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
                    case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
                    case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
                    case 12: return M30; case 13: return M31; case 14: return M32; default: return M33;
                }
            }
            set
            {
                switch (row * 4 + col)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }

        /// <summary>Matrix product: (a * b) applies b first, then a.</summary>
        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i, j] = sum;
                }
            return r;
        }
    }

    public enum CurveSimplifyOptions { None = 0 }

    public enum RegionContainment { Disjoint = 0, MutualIntersection = 1, AInsideB = 2, BInsideA = 3 }

    public abstract class GeometryBase
    {
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);

        /// <summary>Same kind of geometry with the same points.</summary>
        public static bool GeometryEquals(GeometryBase first, GeometryBase second)
        {
            if (first is Curve a && second is Curve b && a.GetType() == b.GetType())
                return a.Pts.SequenceEqual(b.Pts);
            // Any other geometry, such as two copies of one Brep, counts as equal only when both
            // arguments are the same object; Rhino compares the shapes.
            return ReferenceEquals(first, second);
        }
    }

    public class Curve : GeometryBase
    {
        internal const double Epsilon = 1e-9;
        internal List<Point3d> Pts = new List<Point3d>();

        internal Curve() { }
        internal Curve(IEnumerable<Point3d> points) { Pts.AddRange(points); }

        public bool IsClosed => Pts.Count > 2 && Pts[0].DistanceTo(Pts[Pts.Count - 1]) < Epsilon;
        public bool IsPeriodic => false;
        public Point3d PointAtStart => Pts[0];
        public Point3d PointAtEnd => Pts[Pts.Count - 1];

        /// <summary>Closes the curve with a segment to its start when the gap is within tolerance
        /// (any gap when the tolerance is 0).</summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (Pts.Count < 3 || (tolerance > 0 && PointAtStart.DistanceTo(PointAtEnd) > tolerance)) return false;
            Pts.Add(PointAtStart);
            return true;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Pts.Count; i++)
            {
                var p = Pts[i];
                p.Transform(xform);
                Pts[i] = p;
            }
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Pts);

        /// <summary>
        /// Every tolerance and length argument is ignored and the points come back as they are;
        /// Rhino divides the curve into segments by these values.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) =>
            new PolylineCurve(Pts);

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Pts);

        public bool IsPlanar() => IsPlanar(0.001);

        public bool IsPlanar(double tolerance)
        {
            // Newell's normal of the point loop; every point must lie on the plane it spans.
            var n = new Vector3d();
            for (int i = 0; i < Pts.Count; i++)
            {
                Point3d p = Pts[i], q = Pts[(i + 1) % Pts.Count];
                n = new Vector3d(n.X + (p.Y - q.Y) * (p.Z + q.Z), n.Y + (p.Z - q.Z) * (p.X + q.X), n.Z + (p.X - q.X) * (p.Y + q.Y));
            }
            if (n.Length < Epsilon) return true;
            n = n * (1 / n.Length);
            return Pts.All(p => Math.Abs((p - Pts[0]) * n) <= tolerance);
        }

        public static Curve ProjectToPlane(Curve curve, Plane plane) =>
            new PolylineCurve(curve.Pts.Select(plane.ClosestPoint));

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 0, false);

        /// <summary>Chains curves whose end points meet within the tolerance (0: 0.001), reversing
        /// them where needed unless the direction is kept.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            double tol = joinTolerance > 0 ? joinTolerance : 0.001;
            var rest = inputCurves.Where(c => c != null && c.Pts.Count > 0).Select(c => new List<Point3d>(c.Pts)).ToList();
            var result = new List<Curve>();
            while (rest.Count > 0)
            {
                var chain = rest[0];
                rest.RemoveAt(0);
                bool grown = true;
                while (grown && !(chain.Count > 2 && chain[0].DistanceTo(chain[chain.Count - 1]) < Epsilon))
                {
                    grown = false;
                    for (int i = 0; i < rest.Count && !grown; i++)
                    {
                        var next = rest[i];
                        if (!preserveDirection && chain[chain.Count - 1].DistanceTo(next[next.Count - 1]) <= tol) next.Reverse();
                        else if (!preserveDirection && chain[0].DistanceTo(next[0]) <= tol) chain.Reverse();
                        if (chain[chain.Count - 1].DistanceTo(next[0]) <= tol)
                        {
                            chain.AddRange(next.Skip(1));
                            grown = true;
                        }
                        else if (chain[0].DistanceTo(next[next.Count - 1]) <= tol)
                        {
                            chain.InsertRange(0, next.Take(next.Count - 1));
                            grown = true;
                        }
                        if (grown) rest.RemoveAt(i);
                    }
                }
                if (chain.Count > 3 && chain[0].DistanceTo(chain[chain.Count - 1]) <= tol) chain[chain.Count - 1] = chain[0];
                result.Add(new PolyCurve(chain));
            }
            return result.ToArray();
        }

        /// <summary>The closed outlines that no other of the curves contains.</summary>
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            var list = curves.ToList();
            return list.Where(c => c.IsClosed && !list.Any(o => o != c && o.IsClosed && o.Contains(c))).ToArray();
        }

        /// <summary>
        /// The test plane and tolerance are ignored and only world X and Y are used; Rhino tests in
        /// the given plane within the given tolerance.
        /// </summary>
        public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
        {
            if (curveA.Crossings(curveB).Any()) return RegionContainment.MutualIntersection;
            if (curveA.Contains(curveB)) return RegionContainment.BInsideA;
            if (curveB.Contains(curveA)) return RegionContainment.AInsideB;
            return RegionContainment.Disjoint;
        }

        /// <summary>Whether every point of the other curve lies inside this closed curve (in XY).</summary>
        internal bool Contains(Curve other) => other.Pts.Count > 0 && other.Pts.All(Contains);

        internal bool Contains(Point3d p)
        {
            bool inside = false;
            for (int i = 0, j = Pts.Count - 1; i < Pts.Count; j = i++)
            {
                Point3d a = Pts[i], b = Pts[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        internal double DistanceTo(Point3d p)
        {
            double best = double.MaxValue;
            for (int i = 0; i + 1 < Pts.Count; i++)
            {
                Point3d a = Pts[i], b = Pts[i + 1];
                var ab = b - a;
                double len2 = ab * ab;
                double t = len2 < Epsilon ? 0 : Math.Max(0, Math.Min(1, ((p - a) * ab) / len2));
                best = Math.Min(best, p.DistanceTo(a + ab * t));
            }
            return Pts.Count == 1 ? p.DistanceTo(Pts[0]) : best;
        }

        /// <summary>Pts where the segments of the two curves cross properly (in XY).</summary>
        internal IEnumerable<Point3d> Crossings(Curve other)
        {
            for (int i = 0; i + 1 < Pts.Count; i++)
                for (int j = 0; j + 1 < other.Pts.Count; j++)
                {
                    Point3d p = Pts[i], p2 = Pts[i + 1], q = other.Pts[j], q2 = other.Pts[j + 1];
                    double rx = p2.X - p.X, ry = p2.Y - p.Y, sx = q2.X - q.X, sy = q2.Y - q.Y;
                    double den = rx * sy - ry * sx;
                    if (Math.Abs(den) < Epsilon) continue;
                    double t = ((q.X - p.X) * sy - (q.Y - p.Y) * sx) / den;
                    double u = ((q.X - p.X) * ry - (q.Y - p.Y) * rx) / den;
                    if (t > Epsilon && t < 1 - Epsilon && u > Epsilon && u < 1 - Epsilon)
                        yield return new Point3d(p.X + t * rx, p.Y + t * ry, p.Z);
                }
        }
    }

    public class PolyCurve : Curve
    {
        public PolyCurve() { }
        internal PolyCurve(IEnumerable<Point3d> points) : base(points) { SegmentCount = 1; }

        public int SegmentCount { get; private set; }

        /// <summary>
        /// Appends even across a gap or onto a closed curve, so the jump becomes a straight step.
        /// Rhino's Append matches the new segment's start to the end and fails when the polycurve
        /// is closed.
        /// </summary>
        public bool Append(Curve curve)
        {
            if (curve.Pts.Count == 0) return false;
            bool joins = Pts.Count > 0 && PointAtEnd.DistanceTo(curve.PointAtStart) < Epsilon;
            Pts.AddRange(joins ? curve.Pts.Skip(1) : curve.Pts);
            SegmentCount++;
            return true;
        }

        public bool Append(Line line) => Append(line.ToNurbsCurve());
    }

    public class PolylineCurve : Curve
    {
        internal PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
        public int PointCount => Pts.Count;
        public Point3d Point(int index) => Pts[index];

        /// <summary>A copy without points that lie on the line through their neighbours.</summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            var kept = new List<Point3d>();
            for (int i = 0; i < Pts.Count; i++)
            {
                // Only the distance test is applied; the options and the angle tolerance are
                // ignored.
                if (i > 0 && i < Pts.Count - 1 && new PolylineCurve(new[] { kept[kept.Count - 1], Pts[i + 1] }).DistanceTo(Pts[i]) < distanceTolerance)
                    continue;
                kept.Add(Pts[i]);
            }
            return new PolylineCurve(kept);
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve() { }
        public LineCurve(Point2d from, Point2d to) : base(new[] { new Point3d(from.X, from.Y, 0), new Point3d(to.X, to.Y, 0) }) { }
    }

    /// <summary>A degree-1 curve through its control points.</summary>
    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
        public int Order => 2;
        /// <summary>
        /// A new list of copies on each call, so changing it leaves the curve as it was; Rhino's
        /// Points edits the curve's own control points.
        /// </summary>
        public List<ControlPoint> Points => Pts.Select(p => new ControlPoint(p)).ToList();
        public List<double> Knots => Enumerable.Range(0, Pts.Count).Select(i => (double)i).ToList();
    }

    public struct ControlPoint
    {
        public ControlPoint(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        /// <summary>
        /// Compares the locations by distance and has no weight; Rhino's compares each coordinate
        /// and the weight within epsilon.
        /// </summary>
        public bool EpsilonEquals(ControlPoint other, double epsilon) => Location.DistanceTo(other.Location) <= epsilon;
    }

    public class BezierCurve
    {
        /// <summary>
        /// Rhino converts a Bezier exactly, to a NURBS curve of the same degree on the same control
        /// points. Here it becomes a polyline of Samples + 1 = 33 points taken at even parameter
        /// steps, so it only approximates the curve.
        /// </summary>
        private const int Samples = 32;
        private readonly List<Point3d> controlPoints;

        public BezierCurve(IEnumerable<Point2d> controlPoints) : this(controlPoints.Select(p => new Point3d(p.X, p.Y, 0))) { }
        public BezierCurve(IEnumerable<Point3d> controlPoints) { this.controlPoints = controlPoints.ToList(); }

        /// <summary>The curve sampled finely, by de Casteljau's construction.</summary>
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(Enumerable.Range(0, Samples + 1).Select(i => PointAt((double)i / Samples)));

        private Point3d PointAt(double t)
        {
            var pts = new List<Point3d>(controlPoints);
            for (int n = pts.Count - 1; n > 0; n--)
                for (int i = 0; i < n; i++)
                    pts[i] = pts[i] + (pts[i + 1] - pts[i]) * t;
            return pts[0];
        }
    }

    public class Surface
    {
        private readonly Plane plane;
        internal Surface(Plane plane) { this.plane = plane; }
        public bool TryGetPlane(out Plane plane)
        {
            plane = this.plane;
            return true;
        }
    }

    /// <summary>A planar face: one outer loop and its holes.</summary>
    public class Brep : GeometryBase
    {
        internal Curve Outer;
        internal List<Curve> Holes = new List<Curve>();

        /// <summary>
        /// Always one world XY surface, even after the face was rotated or mirrored out of that
        /// plane; Rhino's surfaces follow the face.
        /// </summary>
        public List<Surface> Surfaces => new List<Surface> { new Surface(Plane.WorldXY) };

        /// <summary>Groups closed curves by containment: a curve inside an even number of others is
        /// an outer loop, one inside an odd number a hole of the loop that holds it. Null when no
        /// face can be made, as in Rhino.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = new List<Curve>();
            foreach (var c in inputLoops)
            {
                if (c == null) continue;
                var copy = new PolylineCurve(c.Pts);
                if (copy.MakeClosed(tolerance)) loops.Add(copy);
            }
            // Containment is tested on X and Y only, so loops are grouped as if projected onto
            // world XY; Rhino builds faces in the curves' own plane.
            var depth = loops.ToDictionary(l => l, l => loops.Count(o => o != l && o.Contains(l)));
            var breps = loops.Where(l => depth[l] % 2 == 0).ToDictionary(l => l, l => new Brep { Outer = l });
            foreach (var hole in loops.Where(l => depth[l] % 2 == 1))
            {
                var owner = breps.Keys.FirstOrDefault(o => depth[o] == depth[hole] - 1 && o.Contains(hole));
                if (owner != null) breps[owner].Holes.Add(hole);
            }
            return breps.Count == 0 ? null : breps.Values.ToArray();
        }

        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner)
        {
            var edges = new List<Curve>();
            if (outer) edges.Add(new PolylineCurve(Outer.Pts));
            if (inner) edges.AddRange(Holes.Select(h => new PolylineCurve(h.Pts)));
            return edges.ToArray();
        }

        public Curve[] DuplicateEdgeCurves(bool nakedOnly) => DuplicateNakedEdgeCurves(true, true);

        public Brep DuplicateBrep() => new Brep { Outer = new PolylineCurve(Outer.Pts), Holes = Holes.Select(h => (Curve)new PolylineCurve(h.Pts)).ToList() };

        public Brep RemoveHoles(double tolerance) => new Brep { Outer = new PolylineCurve(Outer.Pts) };

        internal IEnumerable<Curve> Loops => new[] { Outer }.Concat(Holes);

        internal bool FaceContains(Point3d p) => Outer.Contains(p) && !Holes.Any(h => h.Contains(p));

        public override BoundingBox GetBoundingBox(bool accurate) => Outer.GetBoundingBox(accurate);

        public override bool Transform(Transform xform)
        {
            foreach (var loop in Loops) loop.Transform(xform);
            return true;
        }
    }

    /// <summary>A text block (only its plain and rich text).</summary>
    public class TextEntity
    {
        private bool bold;
        public string PlainText { get; set; }
        public void SetBold(bool on) { bold = on; }
        public string RichText
        {
            get => richText ?? "{\\rtf1 " + (bold ? "\\b " : "") + PlainText?.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}") + "}";
            set => richText = value;
        }
        private string richText;
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>A curve on a loop of the face or inside it is an overlap; its crossings of the
        /// loops are intersection points.</summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            bool onLoop = brep.Loops.Any(loop => curve.Pts.All(p => loop.DistanceTo(p) <= tolerance));
            intersectionPoints = onLoop ? new Point3d[0] : brep.Loops.SelectMany(curve.Crossings).ToArray();
            // Overlap is judged from the midpoint of the curve's first segment alone, and then the
            // whole curve is returned as the overlap; Rhino returns just the parts of the curve
            // that lie on the face.
            var probe = curve.Pts.Count > 1 ? curve.Pts[0] + (curve.Pts[1] - curve.Pts[0]) * 0.5 : curve.PointAtStart;
            overlapCurves = onLoop || (curve.Pts.Count > 0 && brep.FaceContains(probe)) ? new[] { curve } : new Curve[0];
            return true;
        }

        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            intersectionCurves = new Curve[0];
            intersectionPoints = brepA.Loops.SelectMany(a => brepB.Loops.SelectMany(a.Crossings)).ToArray();
            return true;
        }
    }
}

namespace Rhino.Collections
{
    public class CurveList : List<Geometry.Curve> { }
}
