using System;
using System.Linq;
using System.Drawing;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino;
using Rhino.Input.Custom;
using Rhino.Input;
using Telletra.Api;
using Svg;
using Svg.Pathing;
using Svg.Transforms;

namespace Telletra.Util
{
	/// <summary>
	/// Helpers that move part geometry between Rhino curves and SVG path text for the nesting
	/// service, and estimate sheet usage from bounding boxes.
	/// </summary>
	public static class NestingUtilities
	{
		public static ObjRef[] GetSelectedObjects(RhinoDoc doc)
		{
			GetObject go = new GetObject();
			go.SetCommandPrompt("Select your parts, including the sheet");
			go.GeometryFilter = Rhino.DocObjects.ObjectType.AnyObject;
			go.GroupSelect = true;
			go.SubObjectSelect = false;
			go.EnableClearObjectsOnEntry(false);
			go.EnableUnselectObjectsOnExit(false);
			go.DeselectAllBeforePostSelect = false;

			bool wasPreselected = false;

			while (true)
			{
				// Minimum one object, no maximum. An Option result turns pre-selection off and
				// asks again.
				GetResult res = go.GetMultiple(1, 0);
				if (res == GetResult.Option)
				{
					go.EnablePreSelect(false, true);
					continue;
				}
				if (res != GetResult.Object)
				{
					return new ObjRef[0];
				}
				// A pre-selected set is accepted, but pre-selection is then disabled so the loop
				// prompts once more with the objects kept selected (clear-on-entry is off).
				if (go.ObjectsWerePreselected)
				{
					wasPreselected = true;
					go.EnablePreSelect(false, true);
					continue;
				}
				break;
			}

			// if the objects were pre-selected, we need to unselect them
			if (wasPreselected)
			{
				// Only objects picked up through pre-selection are deselected here. Objects picked
				// interactively keep the selection state Rhino leaves them in.
				for (int i = 0; i < go.ObjectCount; i++)
				{
					RhinoObject rhObj = go.Object(i).Object();
					if (rhObj != null)
						rhObj.Select(false);
				}
				doc.Views.Redraw();
			}

			return go.Objects();
		}

		// We don't actually have to worry about rotation, because... bounding boxes!!! ( ゜- ゜)つロ
		public static int EstimateBoundingBoxEfficiency(BoundingBox sheet, BoundingBox used) {
			return EstimateEfficiency(sheet.Area, used.Area);
		}
		public static int EstimateEfficiency(double wholeArea, double usedArea) 
		{
			// Gives the unused share of the sheet as a whole percent, truncated toward zero.
			// Example: sheet 100, used 73 gives 27. A zero sheet area yields NaN or infinity
			// before the cast, so the integer result is undefined.
			return (int) ((wholeArea - usedArea) / wholeArea * 100);
		}

		public static RectangleF RectFromPlanarBoundingBox(BoundingBox bbox) 
		{
			// Flips the corner Y values so the rectangle starts at the maximum Y. Height stays
			// positive because it is negated back: max Y 10 and min Y 2 give Y 10 and height 8.
			PointF topLeft = new PointF((float)bbox.Corner(true, false, true).X, (float)bbox.Corner(true, false, true).Y);
			PointF bottomRight = new PointF((float)bbox.Corner(false, true, true).X, (float)bbox.Corner(false, true, true).Y);
			return new RectangleF(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, -(topLeft.Y - bottomRight.Y));
		}

		public static RectangleF EstimateBin(BoundingBox occupiedPart, BoundingBox sheet) {
			RectangleF occupied = RectFromPlanarBoundingBox(occupiedPart);
			RectangleF sheetRect = RectFromPlanarBoundingBox(sheet);
			// The axis with the smaller gap between part and sheet is treated as the well-fitting
			// one. The leftover bin spans the full sheet along that axis.
			double widthDiff = Math.Abs(sheetRect.Width - occupied.Width);
			double heightDiff = Math.Abs(sheetRect.Height - occupied.Height);

			RectangleF bin  = new RectangleF();

			if (heightDiff > widthDiff)
			{
				// The part fits well vertically, but horizontally there may be two smaller bins leftover
				bin.X = sheetRect.Left;
				bin.Width = sheetRect.Width;

				// Chooses the larger of the two gaps beside the part. RectangleF Top and Bottom
				// follow the flipped Y convention used above, which is why the heights are
				// negated.
				if (sheetRect.Top - occupied.Top < occupied.Bottom - sheetRect.Bottom)
				{
					// let's put this bin on the bottom
					bin.Y = occupied.Bottom;
					bin.Height = -(occupied.Bottom - sheetRect.Bottom);
				}
				else
				{
					bin.Y = sheetRect.Top;
					bin.Height = -(sheetRect.Top - occupied.Top);
				}
			}
			else
			{
				// Vice versa to above
				bin.Y = sheetRect.Top;
				bin.Height = sheetRect.Height;

				if (sheetRect.Right - occupied.Right < occupied.Left - sheetRect.Left)
				{
					bin.X = sheetRect.Left;
					bin.Width = occupied.Left - sheetRect.Left;
				}
				else
				{
					bin.X = occupied.Right;
					bin.Width = sheetRect.Right - occupied.Right;
				}
			}

			return bin;
		}

		public static Rectangle3d ConvertRectangle(SvgRectangle rect)
		{
			RectangleF bounds = rect.GetRectangle();
			PointF[] points = {
				new PointF(bounds.X, bounds.Y),
				new PointF(bounds.X + bounds.Width, bounds.Y + bounds.Height)
			};
			if (rect.Transforms != null && rect.Transforms.Count > 0)
			{
				// Only the two corners are transformed, so a rotation turns the result into a
				// different axis-aligned rectangle, not a rotated one.
				rect.Transforms.GetMatrix().TransformPoints(points);
			}
			return new Rectangle3d(Plane.WorldXY, new Point3d(points[0].X, points[0].Y, 0), new Point3d(points[1].X, points[1].Y, 0));
		}

		private static double SVG_CLOSED_CURVE_TOLERANCE = 0.1;
		public static List<PolyCurve> ConvertPathToPolyCurve(SvgPath path)
		{
			SvgPathSegmentList segments = path.PathData;
			List<PolyCurve> allCurves = new List<PolyCurve>();

			PolyCurve currCurve = new PolyCurve();
			Transform transform = Transform.Identity;

			// One transform is built for the whole path and applied to each subpath just before it
			// is stored. Segments are therefore collected in untransformed SVG coordinates.
			if (path.Transforms != null && path.Transforms.Any())
			{
				transform = ConvertSvgToRhinoTransform(path.Transforms);
			}

			PointF subPathStart = new PointF();
			PointF lastEnd = new PointF();

			foreach (SvgPathSegment segment in segments)
			{
				// Svg fills only End when parsing: a segment starts where the one before it ended.
				segment.Start = segment is SvgMoveToSegment ? segment.End : lastEnd;
				if (segment is SvgMoveToSegment)
				{
					// move to
					if (currCurve.SegmentCount != 0)
					{
						currCurve.Transform(transform);
						allCurves.Add(currCurve);
					}
					currCurve = new PolyCurve();
					subPathStart = segment.Start;
					lastEnd = segment.End;
				}
				else if (segment is SvgLineSegment)
				{
					// line
					TryAddLineToPolyCurve(ref currCurve, segment.Start, segment.End);
					lastEnd = segment.End;
				}
				else if (segment is SvgArcSegment arcSegment)
				{
					// arc - convert to bezier
					Curve bezierCurve = GetBezierCurveForPathSegment(arcSegment);
					currCurve.Append(bezierCurve);
					lastEnd = arcSegment.End;
				}
				else if (segment is SvgQuadraticCurveSegment quadraticSegment)
				{
					// convert to bezier curve cuz we don't have quad curves
					BezierCurve bezierCurve = GetBezierCurveForPathSegment(quadraticSegment);
					currCurve.Append(bezierCurve.ToNurbsCurve());
					lastEnd = quadraticSegment.End;
				}
				else if (segment is SvgCubicCurveSegment cubicSegment)
				{
					BezierCurve bezierCurve = GetBezierCurveForPathSegment(cubicSegment);
					currCurve.Append(bezierCurve.ToNurbsCurve());
					lastEnd = cubicSegment.End;
				}
				else if (segment is SvgClosePathSegment)
				{
					// MakeClosed only succeeds if the gap is within 0.1. Otherwise a line back to
					// the subpath start is appended, and it is skipped if the two points already
					// coincide.
					if (!currCurve.MakeClosed(SVG_CLOSED_CURVE_TOLERANCE))
					{
                        Console.WriteLine("[WRN] Curve can't be closed, adding manual LineCurve");

                        TryAddLineToPolyCurve(ref currCurve, lastEnd, subPathStart);
					}
				}
			}

			// The last subpath is always added, even when it has no segments, so an empty path
			// returns one empty PolyCurve.
			currCurve.Transform(transform);
			allCurves.Add(currCurve);
			return allCurves;
		}

		private static Transform ConvertSvgToRhinoTransform(IEnumerable<SvgTransform> svgTransformCollection)
		{
			Transform t = Transform.Identity;

			foreach (SvgTransform transform in svgTransformCollection)
			{
				if (transform is SvgRotate svgRotate)
				{
					Transform rotationTransform = Transform.Rotation(
						RhinoMath.ToRadians(svgRotate.Angle),
						new Vector3d(0, 0, 1),
						new Point3d(svgRotate.CenterX, svgRotate.CenterY, 0)
					);
					// Each transform is right-multiplied, so the composite equals the list applied
					// in SVG order, with the last transform acting on points first.
					t *= rotationTransform;
				}
				else if (transform is SvgTranslate svgTranslate)
				{
					t *= Transform.Translation(svgTranslate.X, svgTranslate.Y, 0);
				}
				else if (transform is SvgScale svgScale)
				{
					t *= Transform.Scale(Plane.WorldXY, svgScale.X, svgScale.Y, 0);
				}
				else if (transform is SvgMatrix svgMatrix)
				{
					Transform matrixTransform = Transform.Identity;
					// SVG matrix(a b c d e f) maps x' = a x + c y + e and y' = b x + d y + f.
					matrixTransform.M00 = svgMatrix.Points[0];
					matrixTransform.M10 = svgMatrix.Points[1];
					matrixTransform.M01 = svgMatrix.Points[2];
					matrixTransform.M11 = svgMatrix.Points[3];
					matrixTransform.M03 = svgMatrix.Points[4];
					matrixTransform.M13 = svgMatrix.Points[5];
					t *= matrixTransform;
				}
				else if (transform is SvgShear)
				{
					Console.WriteLine("[WRN] Shear transform not supported yet.");
				}
				else if (transform is SvgSkew)
				{
					Console.WriteLine("[WRN] Shear transform not supported yet.");
				}
			}

			return t;
		}

		private static void TryAddLineToPolyCurve(ref PolyCurve currentCurve, PointF start, PointF end)
		{
			// Uses an absolute tolerance of 0.0001 on both axes to decide that a segment is
			// degenerate.
			if (NearlyEqual(start.X, end.X) && NearlyEqual(start.Y, end.Y))
			{
				// lines with identical endpoints make rhino sad
				return;
			}
			// straight relative line
			currentCurve.Append(new Line(new Point3d(start.X, start.Y, 0), new Point3d(end.X, end.Y, 0)));
		}

		// Quadratic is an alias for Bezier
		private static BezierCurve GetBezierCurveForPathSegment(SvgQuadraticCurveSegment quadraticCurveSegment)
		{
			PointF start = quadraticCurveSegment.Start;
			PointF control = quadraticCurveSegment.ControlPoint;
			PointF end = quadraticCurveSegment.End;

			List<Point2d> points = new List<Point2d>();
			points.Add(new Point2d(start.X, start.Y));
			points.Add(new Point2d(control.X, control.Y));
			points.Add(new Point2d(end.X, end.Y));
			return new BezierCurve(points);
		}

    // See /docs folder for the adaptation of the given algorithm for converting arcs to bezier curves
    // This implementation will give results that are very close to the referenced HTML implementation, and I see no reason to prefer one over the other
    // Adapted from my own python implementation
    private static Curve GetBezierCurveForPathSegment(SvgArcSegment arcSegment)
		{
			// xs == x_start
			float xs = arcSegment.Start.X;
			float ys = arcSegment.Start.Y;
			float rx = arcSegment.RadiusX;
			float ry = arcSegment.RadiusY;
			float rotation = arcSegment.Angle;
			bool large = arcSegment.Size == SvgArcSize.Large;
			bool sweep = arcSegment.Sweep == SvgArcSweep.Positive;
			float xe = arcSegment.End.X;
			float ye = arcSegment.End.Y;

			// If the start and end points are the same, then there's no line to draw; and the center of the ellipse is not defined.
			if (xs == xe && ys == ye)
			{
				return new LineCurve();
			}

			// If either rx or ry is 0, then treat the arc as a straight line from point 1 to point 2.
			if (rx == 0 || ry == 0)
			{
				return new LineCurve(new Point2d(xs, ys), new Point2d(xe, ye));
			}

			// If rx or ry have negative signs, these are dropped; the absolute value is used instead.
			rx = Math.Abs(rx);
			ry = Math.Abs(ry);

			//* Sign of the radii is ignored (behave as though the value was absolute)

			// We compute a number of constants here to make the following steps simpler.

			// 1. Radii practice
			//  a. Correction of the radii:
			double phi = RhinoMath.ToRadians(rotation % 360);
			double cosphi = Math.Cos(phi);
			double sinphi = Math.Sin(phi);

			// (F.6.5.1) out new origin is the midpoint 
			double x1p = (xs - xe) / 2;
			double y1p = (ys - ye) / 2;

			// (F.6.5.2) the x and y values of the above points after rotating by phi degrees counter-clockwise
			double x1 = cosphi * x1p + sinphi * y1p;
			double y1 = -sinphi * x1p + cosphi * y1p;

			// (F.6.6.2) checking unique ellipse property (91%), if point lies outside of the ellipse move outward with scalar coefficient lambda
			float rx2 = rx * rx;
			float ry2 = ry * ry;
			double x1_2 = x1 * x1;
			double y1_2 = y1 * y1;

			// (F.6.6.2)
			double lambda = x1_2 / rx2 + y1_2 / ry2;

			// If the radii are too small to reach both endpoints, they are scaled up by
			// sqrt(lambda) with a small extra margin. Example: lambda 4 doubles both radii, plus
			// 0.001%, so the radicand below comes out close to zero.
			if (lambda > 0.99999)
			{

				// (F.6.6.3)
				double lScal = Math.Sqrt(lambda) * 1.00001;
				rx = (float)(lScal * rx);
				ry = (float)(lScal * ry);

				rx2 = rx * rx;
				ry2 = ry * ry;
			}

			// step2 : compute cx1 and cy1 of the cenetr of the ellipse 
			double sign = large == sweep ? -1 : 1;

			// step2, eq 15
			// (F.6.5.2)
			double radicand = (rx2 * ry2 - rx2 * y1_2 - ry2 * x1_2) / (rx2 * y1_2 + ry2 * x1_2);
			// Rounding can push the radicand slightly negative. Clamping it to zero keeps the
			// square root from returning NaN.
			radicand = radicand < 0 ? 0 : radicand;

			// (F.6.5.2)
			var factor = sign * Math.Sqrt(radicand);

			// (F.6.5.2)
			double cx1 = factor * (rx * y1 / ry);
			double cy1 = factor * -(ry * x1 / rx);

			// step 3, eq 13
			// (F.6.5.3)
			double cx = (xs + xe) / 2 + (cosphi * cx1 - sinphi * cy1);
			double cy = (ys + ye) / 2 + (sinphi * cx1 + cosphi * cy1);

			// General Look of the following:
			//        (v . u  )
			//      -------------
			//     (||v|| * ||u||)
			// note the subsequent use of clamp and acos, they ensure that the value is bounded

			// step4, eq 15
			double ux = (x1 - cx1) / rx, uy = (y1 - cy1) / ry, vx = (-x1 - cx1) / rx, vy = (-y1 - cy1) / ry;     

            // Unfortunately, because of how equations were transformed from mathemetical notation, there are variable type changes under the hood
            // Type cast to double (from float) is intended
            double n, p;
            double PI2 = 2 * Math.PI;

            // angleBetween symantics: start_angle => angleBetween(1, 0, ux, uy)
            n = Math.Sqrt(ux * ux + uy * uy);
            p = ux;
            // This is a signed angle from the +X axis to u in the unit-circle frame. The uy sign
            // picks the half-plane because acos alone only covers 0 to pi.
            double startAngle = (uy < 0 ? -1.0 : 1.0) * Math.Acos(p / n);

            // angleBetween symantics: delta_angle => angleBetween(ux, uy, vx, vy)
            n = Math.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy));
            p = (ux * vx + uy * vy);
            // checkedArcCos guards against ratios just outside [-1, 1]. The sign of the cross
            // product gives the turning direction.
            var sweepDelta = (ux * vy - uy * vx < 0 ? -1f : 1f) * checkedArcCos(p / n);

            if (sweepDelta == 0)
            {
                return new LineCurve(new Point2d(xs, ys), new Point2d(xe, ye));
            }


            // (F.6.5.6)
            if (!sweep && sweepDelta > 0)
            {
                sweepDelta -= PI2;
            }
            else if (sweep && sweepDelta < 0)
            {
                sweepDelta += PI2;
            }

            // fmod(angleIn, maxAngle)
            sweepDelta %= PI2;
            startAngle %= PI2;

            // 20, 22 in https://www.w3.org/TR/SVG11/implnote.html#ArcConversionEndpointToCenter
            // (with t = 2pi)

            var arcCoordinates = arcToBeziers(startAngle, sweepDelta);
            var ptsRaw = new List<Point3d>();
            for (int i = 0; i < arcCoordinates.Length; i+=2)
            {
                ptsRaw.Add(new Point3d(arcCoordinates[i], arcCoordinates[i + 1], 0));
            }

            // Slight reworking of the following method is to not round points to PDF precision
            // Translated from: https://drafts.fxtf.org/css-transforms/#mapping-functions
            // The params for each of the 6 coordinates of an arcs 3 control points.
            // All arcs are moved, scaled, and rotated from one encompassing bounding box (from -1 to 1)
            var arcScale = Transform.Scale(Plane.WorldXY, rx, ry, 0);
            var arcRot = Transform.Rotation(RhinoMath.ToRadians(rotation), default(Point3d));
            var arcPos = Transform.Translation(cx, cy, 0);
            // Here is our final transform we will apply to each point.
            var transform = arcPos * arcRot * arcScale;

            List<Point3d> preparedCoordList = new List<Point3d>();

            foreach(Point3d p3dRaw in ptsRaw)
            {
				var p3d = new Point3d(p3dRaw);
				p3d.Transform(transform);
				preparedCoordList.Add(p3d);
			}

			// The last computed end point is swapped for the exact SVG end, so float drift cannot
			// open a gap to the next segment.
			preparedCoordList.RemoveAt(ptsRaw.Count - 1);
			preparedCoordList.Add(new Point3d(xe, ye, 0));

			PolyCurve segmentCurvesConcat = new PolyCurve();
			Point3d prevPoint = new Point3d(xs, ys, 0);
			// Consumes the points in threes (two controls and an end). The start of each cubic is
			// the previous end, beginning at the arc start.
			for (int j = 0; j < preparedCoordList.Count; j+=3)
			{
				BezierCurve segBezier = new BezierCurve(new List<Point3d>{ prevPoint, preparedCoordList[j], preparedCoordList[j + 1], preparedCoordList[j + 2] });
				segmentCurvesConcat.Append(segBezier.ToNurbsCurve());
				prevPoint = preparedCoordList[j + 2];
			}

			return segmentCurvesConcat.ToNurbsCurve();
		}

		private static BezierCurve GetBezierCurveForPathSegment(SvgCubicCurveSegment cubicCurveSegment)
		{
			PointF start = cubicCurveSegment.Start;
			PointF firstControlPoint = cubicCurveSegment.FirstControlPoint;
			PointF secondControlPoint = cubicCurveSegment.SecondControlPoint;
			PointF end = cubicCurveSegment.End;

			List<Point2d> points = new List<Point2d>();
			points.Add(new Point2d(start.X, start.Y));
			points.Add(new Point2d(firstControlPoint.X, firstControlPoint.Y));
			points.Add(new Point2d(secondControlPoint.X, secondControlPoint.Y));
			points.Add(new Point2d(end.X, end.Y));

			return new BezierCurve(points);
		}

		// Sometimes arc computations can give invalid values for the ratio in the arccos slightly out of bounds, this is typically in conjunction with a check of (if ratio == 1) return 0
		// It doesn't really matter which func ratio > 1 or ratio = 1 returns, in theory they should be the same
		private static double checkedArcCos(double val)
		{
			if (val < -1)
			{
				return Math.PI;
			}
			else if (val > 1)
			{
				return 0;
			}
			else
			{
				return Math.Acos(val);
			}
		}

		// https://webplatform-patches.github.io/svgwg/implnote.html#ArcConversionEndpointToCenter
		// F.6.5
		// Structural adaption from https://opensource.apple.com/release/webkit-60512/WebCore/WebCore-514/svg/SVGPathParserFactory.cpp.auto.html
		// For R implementation, see docs
		private static float[] arcToBeziers(double angleStart, double angleExtent)
		{
			// Doesn't really matter which throw out of 2 is divided by angleExtent
			// Results should be equal, e.g. -3 * 3.14 / angleExtent == 3 * 3.14 / angleExtent
			var numSegments = (int)Math.Ceiling(Math.Abs(angleExtent) * 2.0 / Math.PI);

			var angleIncrement = (angleExtent / numSegments);
			// Standard cubic handle length for a circular arc. For a 90 degree step it is about
			// 0.5523.
			var controlLength = 4.0 / 3.0 * Math.Sin(angleIncrement / 2) / (1 + Math.Cos(angleIncrement / 2));

			// Six floats per segment: control 1, control 2 and end point. The start point is
			// implied by the previous end.
			var coords = new float[numSegments * 6];
			var pos = 0;

			// Segment 1: u
			for (var i = 0; i < numSegments; ++i)
			{
				var angle = angleStart + i * angleIncrement;
				// Calculate out the knots separately because C# evaluates from left to right.
				double dx = Math.Cos(angle), dy = Math.Sin(angle);
				coords[pos++] = (float)(dx - controlLength * dy);
				coords[pos++] = (float)(dy + controlLength * dx);

				angle += angleIncrement;
				dx = Math.Cos(angle); dy = Math.Sin(angle);
				coords[pos++] = (float)(dx + controlLength * dy);
				coords[pos++] = (float)(dy - controlLength * dx);

				coords[pos++] = (float)dx;
				coords[pos++] = (float)dy;
			}

			return coords;
		}

		// Compares two doubles and returns true if they are nearly equal (within relative precision of epsilon)
		// See /docs for more details and sources
		// NOTE: Cites Knuth's Art of Computer Programming Vol. 2, Section 4.2.4
		// Comparing floating point numbers isn't as easy as you would think
		public static bool NearlyEqualRelative(double a, double b, double epsilon = 0.001)
		{
			double absA = Math.Abs(a);
			double absB = Math.Abs(b);
			double diff = Math.Abs(a - b);

			if (a.Equals(b))
			{
				// shortcut, handles infinities
				return true;
			}
			else if (a == 0 || b == 0 || (absA + absB < 2.2250738585072014e-308))
			{
				// a or b is zero, or both are extremely close to it
				// relative error is less meaningful here
				return diff < (epsilon * 2.2250738585072014e-308);
			}
			else
			{
				// use relative error
				return (diff / (absA + absB)) < epsilon;
			}
		}

		/**
		* More simple version of NearlyEqualRelative, for when you want just some approximation of absolute error instead of relative
		*/
		public static bool NearlyEqual(double a, double b, double epsilon = 0.0001)
		{
			return Math.Abs(a - b) < epsilon;
		}

    public static SvgPath ConvertCurveToPath(Curve c)
    {
			// Flattens the curve to straight segments with 0.1 tolerances, so the arcs and curves
			// in the output path are all polylines.
			PolylineCurve pCurve = c.ToPolyline(0.1, 0.1, 0, 0);
			pCurve.Simplify(CurveSimplifyOptions.None, 0.1, 0.1);

			int count = pCurve.PointCount;
			Console.WriteLine(count);

			if (count == 0)
			{
				Console.Error.WriteLine("SVG path conversion failed.");
				return null;
			}

			Point3d firstPoint = pCurve.Point(0);

			SvgPathSegmentList segments = new SvgPathSegmentList();
			// Y is negated on output, so the points match SVG's downward Y axis. The path is
			// always closed explicitly.
			segments.Add(new SvgMoveToSegment(MirrorY(ToPointF(firstPoint))));
			Point3d lastPoint = firstPoint;
      for (int i = 1; i < pCurve.PointCount; i++)
      {
				Point3d point = pCurve.Point(i);
				segments.Add(new SvgLineSegment(MirrorY(ToPointF(lastPoint)), MirrorY(ToPointF(point))));
				lastPoint = point;
      }
			segments.Add(new SvgClosePathSegment());

			return new SvgPath
			{
				PathData = segments
			};
    }

		/**
		* Given a brep from Rhino, we must provide a svg path containing the entire outer and inner contours of the brep to send to the server
		*/
		public static PartGeometry ConvertBrepToPartGeometry(Brep c, double closedTolerance)
		{
			List<Curve> outerCurves = c.DuplicateNakedEdgeCurves(true, false).ToList();
			List<Curve> innerCurves = c.DuplicateNakedEdgeCurves(false, true).ToList();

			return CreatePartGeometryFromOuterAndInnerCurves(closedTolerance, outerCurves, innerCurves);
		}

		// BREPs may overlap when reassembling the outer region for a compound part – use a different function that can account for this
		public static PartGeometry ConvertOverlappingBrepsToPartGeometry(List<Brep> breps, double closedTolerance)
		{
			List<Curve> outerCurves = new List<Curve>();
			List<Curve> innerCurves = new List<Curve>();

			foreach(Brep brep in breps) { 
				outerCurves.AddRange(brep.DuplicateNakedEdgeCurves(true, false));
				innerCurves.AddRange(brep.DuplicateNakedEdgeCurves(false, true));
			}

			return CreatePartGeometryFromOuterAndInnerCurves(closedTolerance, outerCurves, innerCurves);
		}

		private static PartGeometry CreatePartGeometryFromOuterAndInnerCurves(double closedTolerance, List<Curve> outerCurves, List<Curve> innerCurves)
		{
			PartGeometry partGeometry = new PartGeometry();

			// Overlapping outer edges are merged by a boolean union. Anything other than exactly
			// one region makes the part fail with null.
			Curve[] outerCurvesJoined = Curve.CreateBooleanUnion(Curve.JoinCurves(outerCurves), closedTolerance);
			if (outerCurvesJoined.Length != 1)
			{
				Console.WriteLine("Error: Did not receive exactly one outer edge curve for brep.");
				return null;
			}
			Curve outerCurve = outerCurvesJoined[0];

			if (!outerCurve.IsClosed && !RhinoUtilities.CloseCurve(ref outerCurve, closedTolerance))
			{
				Console.WriteLine("Error: Outer edge curve for brep could not be closed.");
				return null;
			}

			// Convert the outer curve of the object into a svg polyline
			partGeometry.Outline = StringForSvgPath(ConvertCurveToPath(outerCurve));

			// Convert all inner curves (holes) of the object into svg polylines
			foreach (Curve c in Curve.JoinCurves(innerCurves))
			{
				// A single non-planar hole rejects the whole part.
				if (!c.IsPlanar())
				{
					Console.WriteLine("Only planar surfaces supported in svg conversion.");
					return null;
				}
				partGeometry.Holes.Add(StringForSvgPath(ConvertCurveToPath(c)));
			}

			return partGeometry;
		}

		public static Brep GetOuterBrep(Brep[] breps, double tolerance)
		{
			// join sides to make sure curves are closed
			List<Curve> edgeCurves = breps.Select(brep => {
				Curve[] edges = brep.DuplicateNakedEdgeCurves(true, false);
				if (edges.Length == 0)
				{
					throw new Exception("Brep has no outer edge curves.");
				}
				if (edges.Length == 1)
				{
					return edges[0];
				}
				Curve[] joinedCurves = Curve.JoinCurves(edges, tolerance, false);
				if (joinedCurves.Length != 1)
				{
					throw new Exception("Brep has no single outer curve.");
				}
				return joinedCurves[0];
			}).ToList();

			Curve outerBrepCurve;
			if (TryFindEnclosingCurve(edgeCurves, out outerBrepCurve, tolerance))
			{
				// Works because the projection keeps one curve per brep in the same order, so the
				// index maps back to the brep.
				return breps[edgeCurves.IndexOf(outerBrepCurve)];
			}
			return null;
		}

		public static bool TryFindEnclosingCurve(List<Curve> curves, out Curve enclosingCurve, double tolerance)
		{
			enclosingCurve = null;

			foreach (Curve supposedOuter in curves)
			{
				enclosingCurve = supposedOuter;
				foreach(Curve supposedInner in curves)
				{
					// A curve counts as enclosing only if every other curve lies strictly inside
					// it. The first such curve wins, and with one curve the result is trivially
					// true.
					if (!ReferenceEquals(supposedOuter, supposedInner) && 
						Curve.PlanarClosedCurveRelationship(supposedOuter, supposedInner, Plane.WorldXY, tolerance) != RegionContainment.BInsideA)
					{
						enclosingCurve = null;
						break;
					}
				}
				if (enclosingCurve != null)
				{
					return true;  
				}
			}
			return false;
		}

		public static Vector3d GetNormalFor2DBrep(Brep brep)
		{
			// BREP must have one face
			if (brep.Surfaces.Count != 1)
			{
				throw new ArgumentException("BREP does not have exactly one face.");
			}

			// BREP face must be planar
			Plane planeResult;
			if (brep.Surfaces[0].TryGetPlane(out planeResult))
			{
				return planeResult.Normal;
			}

			throw new ArgumentException("BREP is not planar.");
		}

		public static string StringForSvgPath(SvgPath path)
		{
			SvgDocument svgDocument = new SvgDocument();
			svgDocument.Children.Add(path);
			string svgAsXML;
			using (StringWriter sw = new StringWriter())
			{
				using (XmlTextWriter xw = new XmlTextWriter(sw))
				{
					svgDocument.Write(xw);
				}
				svgAsXML = sw.ToString();
			}

			return svgAsXML;
		}

		// SVG files have flipped y by default
		private static PointF MirrorY(PointF point)
		{
			return new PointF(point.X, -point.Y);
		}

		private static PointF ToPointF(Point3d point)
		{
			return new PointF((float)point.X, (float)point.Y);
		}
    }
}
