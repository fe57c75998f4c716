/*
 * Checks the geometry side of the plug-in against a real Rhino document. SVG path data is parsed
 * into PolyCurves, and Rhino curves are written back as SVG paths. Curve objects are grouped into
 * nestable parts with their holes, and sheet picking is driven by scripted command-line input.
 * Test parallelization is switched off for the whole assembly. TestDrawing assigns the static
 * RhinoDoc.ActiveDoc, and other tests set shared static state too, so tests running at once would
 * overwrite each other's documents and inputs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Svg;
using Telletra.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telletra.Tests
{
    public class NestingUtilitiesTests
    {
        /// <summary>
        /// Wraps the path data in a minimal SVG document under a fixed id, so the element can be
        /// looked up and cast to SvgPath. The optional transform text is spliced in as a raw
        /// attribute, for example transform="matrix(...)". The empty default leaves the path
        /// untransformed.
        /// </summary>
        private static List<PolyCurve> Convert(string d, string transform = "") =>
            NestingUtilities.ConvertPathToPolyCurve((SvgPath)SvgDocument.FromSvg<SvgDocument>(
                $"<svg xmlns=\"http://www.w3.org/2000/svg\"><path id=\"p\" {transform} d=\"{d}\"/></svg>").GetElementById("p"));

        private static List<Point3d> Points(Curve c)
        {
            // The four-double overload returns a PolylineCurve whose vertices are read back by
            // index. The tests assert only end points and extremes, with rounding tolerances, so
            // the exact sampling density does not matter.
            var polyline = c.ToPolyline(0, 0, 0, 0);
            // Point is passed as a method group, so each index from 0 to PointCount-1 maps to its
            // vertex.
            return Enumerable.Range(0, polyline.PointCount).Select(polyline.Point).ToList();
        }

        [Fact]
        public void LinesJoinEachOtherAndCloseBackToTheSubpathStart()
        {
            // Each M starts a new subpath, so two subpaths give two curves. Z adds a segment back
            // to the M point, so the first triangle reads 10,10 to 20,10 to 20,15 to 10,10: four
            // points with the first repeated.
            var curves = Convert("M 10 10 L 20 10 L 20 15 Z M 30 30 L 40 30 L 40 40 Z");

            Assert.Equal(2, curves.Count);
            Assert.All(curves, c => Assert.True(c.IsClosed));
            Assert.Equal(new[] { (10.0, 10.0), (20.0, 10.0), (20.0, 15.0), (10.0, 10.0) },
                Points(curves[0]).Select(p => (p.X, p.Y)));
        }

        [Fact]
        public void BezierSegmentsStartWhereThePreviousSegmentEnded()
        {
            // The quadratic runs from 10,10 via control point 15,20 to 20,10. At t=0.5 its Y is
            // 0.25·10 + 0.5·20 + 0.25·10 = 15, the maximum asserted below.
            var quadratic = Points(Convert("M 10 10 Q 15 20 20 10")[0]);
            // The cubic follows a line to 20,10, so it must start there, with controls at 20,20
            // and 30,20 and its end at 30,10. At t=0.5 its Y is (10 + 3·20 + 3·20 + 10)/8 = 17.5.
            var cubic = Points(Convert("M 10 10 L 20 10 C 20 20 30 20 30 10")[0]);

            Assert.Equal((10.0, 10.0), (quadratic[0].X, quadratic[0].Y));
            Assert.Equal(15.0, quadratic.Max(p => p.Y), 3);
            Assert.Equal((30.0, 10.0), (cubic.Last().X, cubic.Last().Y));
            Assert.Equal(17.5, cubic.Max(p => p.Y), 3);
            // No sampled point lies left of x=10, the subpath start, so no segment reaches back
            // before the path's first point.
            Assert.DoesNotContain(cubic, p => p.X < 10);
        }

        [Fact]
        public void ArcKeepsItsRadiusAndCentre()
        {
            // The arc has radius 5 and joins 10,10 to 20,10, so the centre must be the midpoint
            // 15,10 and every sample lies 5 from it. With sweep flag 1 the half circle bulges
            // toward smaller Y, down to 10 - 5 = 5.
            var arc = Points(Convert("M 10 10 A 5 5 0 0 1 20 10")[0]);

            Assert.Equal((20.0, 10.0), (arc.Last().X, arc.Last().Y));
            Assert.All(arc, p => Assert.Equal(5.0, new Point3d(15, 10, 0).DistanceTo(p), 1));
            Assert.Equal(5.0, arc.Min(p => p.Y), 1);
        }

        [Fact]
        public void MatrixTransformTurnsAndMovesThePath()
        {
            // matrix(a b c d e f) maps x,y to a·x + c·y + e and b·x + d·y + f. With 0 1 -1 0 5 7,
            // the point 0,0 goes to 5,7 and 10,0 goes to 0 + 0 + 5, 10 + 0 + 7 = 5,17: a quarter
            // turn, then a move.
            var line = Points(Convert("M 0 0 L 10 0", "transform=\"matrix(0 1 -1 0 5 7)\"")[0]);

            Assert.Equal(new[] { (5.0, 7.0, 0.0), (5.0, 17.0, 0.0) }, line.Select(p => (p.X, p.Y, p.Z)));
        }

        [Fact]
        public void CurveToPathMirrorsYAndClosesThePath()
        {
            // The rectangle spans 0,0 to 10,5 in the world XY plane.
            var rectangle = new Rectangle3d(Plane.WorldXY, new Point3d(0, 0, 0), new Point3d(10, 5, 0)).ToNurbsCurve();

            var path = NestingUtilities.ConvertCurveToPath(rectangle);

            // The expected end points negate Y, so the Rhino corner 10,5 appears as 10,-5 in SVG.
            // The first five segments cover the four corners plus the return to the start, and the
            // final segment must be a close-path.
            Assert.Equal(new[] { (0f, 0f), (10f, 0f), (10f, -5f), (0f, -5f), (0f, 0f) },
                path.PathData.Take(5).Select(s => (s.End.X, s.End.Y)));
            Assert.IsType<Svg.Pathing.SvgClosePathSegment>(path.PathData.Last());
        }
    }

    /// <summary>A document with curves on one layer, set as the active document.</summary>
    internal class TestDrawing
    {
        /// <summary>
        /// A null template creates the document without loading a template file.
        /// </summary>
        public readonly RhinoDoc Doc = RhinoDoc.Create(null);

        public TestDrawing()
        {
            Doc.Layers.Add("Default", System.Drawing.Color.Black);
            // Making this the active document lets code that reads RhinoDoc.ActiveDoc, such as
            // RhinoDocOf in the nesting tests, see this drawing. Each new TestDrawing replaces the
            // previous one.
            RhinoDoc.ActiveDoc = Doc;
        }

        /// <summary>
        /// Corners are given as opposite points. The default group of -1 means no group, and a
        /// value of 0 or more is an index returned by Groups.Add.
        /// </summary>
        public CurveObject Rectangle(string name, double x0, double y0, double x1, double y1, int group = -1) =>
            Add(name, new Rectangle3d(Plane.WorldXY, new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)).ToNurbsCurve(), group);

        public CurveObject Line(string name, double x0, double y0, double x1, double y1, int group = -1) =>
            Add(name, new Line(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)).ToNurbsCurve(), group);

        private CurveObject Add(string name, Curve curve, int group)
        {
            // The object name is what scripted input types to pick the object, as the sheet tests
            // do.
            var id = Doc.Objects.AddCurve(curve, new ObjectAttributes { Name = name });
            if (group >= 0) Doc.Groups.AddToGroup(group, id);
            // Tests compare PartMapping values against these returned objects.
            return (CurveObject)Doc.Objects.FindId(id);
        }
    }

    public class PartConverterTests
    {
        [Fact]
        public void OutlineWithAHoleBecomesOnePartWithThatHole()
        {
            // The hole lies inside outer, so it is folded into outer's part. Other lies apart and
            // becomes a second part with no holes.
            var drawing = new TestDrawing();
            var outer = drawing.Rectangle("outer", 0, 0, 100, 50);
            var hole = drawing.Rectangle("hole", 10, 10, 20, 20);
            var other = drawing.Rectangle("other", 200, 0, 230, 30);

            var result = new PartConverter(0.001).CreatePartsFromRhinoCurveObjects(new List<CurveObject> { outer, hole, other }, false, drawing.Doc);

            Assert.Equal(2, result.PartMapping.Count);
            var withHole = result.PartMapping.Single(p => p.Value.Contains(outer));
            Assert.Single(withHole.Key.Geometry.Holes);
            // Source objects are listed outline first, then hole.
            Assert.Equal(new[] { outer, hole }, withHole.Value);
            Assert.Empty(result.PartMapping.Single(p => p.Value.Contains(other)).Key.Geometry.Holes);
        }

        [Fact]
        public void GroupBecomesOnePartFromItsOuterCurve()
        {
            var drawing = new TestDrawing();
            int group = drawing.Doc.Groups.Add();
            var outer = drawing.Rectangle("outer", 0, 0, 100, 50, group);
            var inner = drawing.Rectangle("inner", 10, 10, 20, 20, group);

            // Only the outer curve is passed in, yet both group members end up in the part, so the
            // converter pulls the rest of the group from the document.
            var result = new PartConverter(0.001).CreatePartsFromRhinoCurveObjects(new List<CurveObject> { outer }, false, drawing.Doc);

            var part = Assert.Single(result.PartMapping);
            Assert.Equal(new[] { outer, inner }, part.Value);
            // Commas become spaces so the check holds for either coordinate separator. The outer
            // rectangle starts at 0,0.
            Assert.Contains("M0 0", part.Key.Geometry.Outline.Replace(",", " "));
        }

        [Fact]
        public void GroupWithTwoOuterCurvesMakesNoPart()
        {
            var drawing = new TestDrawing();
            int group = drawing.Doc.Groups.Add();
            var first = drawing.Rectangle("first", 0, 0, 10, 10, group);
            // Two disjoint closed rectangles in one group give two outer curves, and the expected
            // result drops the group instead of splitting it.
            drawing.Rectangle("second", 20, 0, 30, 10, group);

            var result = new PartConverter(0.001).CreatePartsFromRhinoCurveObjects(new List<CurveObject> { first }, false, drawing.Doc);

            Assert.Empty(result.PartMapping);
        }

        [Fact]
        public void CurvesThatMakeNoFaceMakeNoPart()
        {
            var drawing = new TestDrawing();
            int group = drawing.Doc.Groups.Add();
            // A straight open line encloses no area, so neither the lone line nor the grouped one
            // yields a part.
            var single = drawing.Line("single", 0, 0, 10, 0);
            var grouped = drawing.Line("grouped", 0, 20, 10, 20, group);

            var result = new PartConverter(0.001).CreatePartsFromRhinoCurveObjects(new List<CurveObject> { single, grouped }, false, drawing.Doc);

            Assert.Empty(result.PartMapping);
        }
    }

    public class GeometryInputCollectorTests
    {
        private static GeometryInputCollector.InputCollectorResult PickSheet(TestDrawing drawing, string input)
        {
            // Each input line answers one prompt. Here it is the name of the object to pick,
            // followed by Enter.
            UiThread.Start(new StringReader(input));
            var options = new RegularNestingOptions();
            // The out value is discarded; only the status and message are checked.
            return new GeometryInputCollector().TryGetSheet(drawing.Doc, ref options, out _);
        }

        [Fact]
        public void RefusesAnEmptyPartSelection()
        {
            var drawing = new TestDrawing();
            // A lone newline answers the part prompt with no selection.
            UiThread.Start(new StringReader("\n"));
            var options = new RegularNestingOptions();

            var result = new GeometryInputCollector().TryGetParts(drawing.Doc, ref options, out var curves);

            Assert.Equal(Result.Nothing, result.Status);
            Assert.Equal("Part selection: No curves selected.", result.StatusMessage);
        }

        [Fact]
        public void RefusesASheetUnder50mmAndSeveralSheets()
        {
            var drawing = new TestDrawing();
            // This 60 by 40 rectangle is refused, while 100 by 100 passes, so its 40 side falls
            // under the 50mm limit.
            drawing.Rectangle("small", 0, 0, 60, 40);
            int group = drawing.Doc.Groups.Add();
            drawing.Rectangle("a", 0, 100, 100, 200, group);
            drawing.Rectangle("b", 200, 100, 300, 200, group);
            drawing.Rectangle("big", 0, 300, 100, 400);

            Assert.Equal("Error: Selected sheet is smaller than the minimum sheet size of 50mm.", PickSheet(drawing, "small\n").StatusMessage);
            // Picking a grouped member brings in the whole group, two separate outlines, which
            // counts as more than one sheet.
            Assert.Equal("Sheet selection: Only a single sheet is supported right now.", PickSheet(drawing, "a\n").StatusMessage);
            Assert.Equal(Result.Success, PickSheet(drawing, "big\n").Status);
        }
    }
}
