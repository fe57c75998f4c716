/*
 * Stateless helpers that work on the Rhino document. GetSheets runs the interactive sheet pick and
 * writes the chosen toggles back into RegularNestingOptions. The rest cover curve closing and
 * comparison, layer lookup, locking, bounding boxes and file paths. Nothing is kept between calls;
 * each helper works only on its arguments.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
// ReSharper disable All

namespace Telletra.Util
{
    public class RhinoUtilities
    {
		public enum Axis
		{
			XAxis,
			YAxis,
			ZAxis
		}
		
	    /// <summary>
	    /// Adds a straight segment from the end to the start, then joins and closes within the
	    /// tolerance. The curve is replaced only when this gives one closed curve; a closed curve is
	    /// kept as it is.
	    /// </summary>
	    public static bool CloseCurve(ref Curve curve, double closedTolerance)
	    {
		    
		    if (!curve.IsClosed)
		    {
			    Line l = new Line(curve.PointAtStart, curve.PointAtEnd);

			    // build list of curves to be joined
			    NurbsCurve closingCurve = l.ToNurbsCurve();
			    Curve[] curves = new Curve[2] { curve, closingCurve };
			    Curve[] joinedCurves = Curve.JoinCurves(curves);

			    if (joinedCurves.Length == 1 && joinedCurves[0].MakeClosed(closedTolerance))
			    {
				    curve = joinedCurves[0];
				    return true;
			    }
		    }
		    return curve.IsClosed;
	    }
		

		
		/// <summary>
		/// Prompts the user to select one or multiple sheets for work area.
		/// Allows user to select options for add-ons like exporting part lists.
		/// </summary>
		public static ObjRef[] GetSheets(RhinoDoc doc, ref RegularNestingOptions options)
		{
			// The toggles start from the current options and are written back only after a
			// successful pick; cancelling returns null and leaves options unchanged.
			var exportPartsListCsvToggle = new OptionToggle(options.CreatePartsListFile, "Off", "On");
			var fillerPartsOnNewLayerToggle = new OptionToggle(options.FillerPartsOnNewLayer, "Off", "On");

			var go = new GetObject();
			go.SetCommandPrompt("Select your sheet");
			go.GeometryFilter = ObjectType.Curve;
			go.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
			// Picking one member of a group selects the whole group.
			go.GroupSelect = true;
			go.SubObjectSelect = false;
			go.EnableClearObjectsOnEntry(false);
			go.EnableUnselectObjectsOnExit(false);
			go.DeselectAllBeforePostSelect = false;
			go.AddOptionToggle("ExportPartsListCsv", ref exportPartsListCsvToggle);
			go.AddOptionToggle("FillerPartsOnNewLayer", ref fillerPartsOnNewLayerToggle);

			bool preSelected = false;
			while (true)
			{
				// At least one object is required, with no upper limit.
				GetResult res = go.GetMultiple(1, 0);

				// Clicking an option prompts again, with preselection turned off so the next round
				// waits for an explicit pick.
				if (res == GetResult.Option)
				{
					go.EnablePreSelect(false, true);
					continue;
				}
				else if (res != GetResult.Object)
				{
					return null;
				}
				else if (go.ObjectsWerePreselected)
				{
					// Preselected objects are not accepted at once: the loop asks again so options
					// can still be changed, and they are marked to be deselected afterwards.
					preSelected = true;
					go.EnablePreSelect(false, true);
					continue;
				}
				break;
			}

			if (preSelected)
			{
				for (int i = 0; i < go.ObjectCount; i++)
				{
					var obj = go.Object(i).Object();
					obj?.Select(false);
				}
			}
			// Everything is unselected afterwards, so callers get the sheets only through the
			// returned ObjRef array.
			doc.Objects.UnselectAll();
			doc.Views.Redraw();


			options.CreatePartsListFile = exportPartsListCsvToggle.CurrentValue;
			options.FillerPartsOnNewLayer = fillerPartsOnNewLayerToggle.CurrentValue;

			return go.Objects();
		}
		
		
		/// <summary>
		/// Points and knots are compared index by index.
		/// </summary>
		public static bool NurbsCurvesEqual(NurbsCurve c1, NurbsCurve c2, double epsilon = 0.1)
		{
			//sanity check of degree
			if (c1.Order != c2.Order) return false;
			//sanity check of control points
			if (c1.Points.Count != c2.Points.Count) return false;
			// Control points are compared with the absolute epsilon and knots with
			// NestingUtilities.NearlyEqualRelative; a reversed copy of the same shape compares
			// unequal because its points come in the opposite order.
			for (int i = 0; i < c1.Points.Count; i++)
			{
				if (!c1.Points[i].EpsilonEquals(c2.Points[i], epsilon)) return false;
			}
			//sanity check knot vector
			if(c1.Knots.Count!=c2.Knots.Count) return false;
			for (int i = 0; i < c1.Knots.Count; i++)
			{
				if (!NestingUtilities.NearlyEqualRelative(c1.Knots[i], c2.Knots[i])) return false;
			}


			return true;
		}
		
		public static int CreateLayer(string name, Color color, RhinoDoc doc)
		{
			Layer l = doc.Layers.FindName(name);
			// An existing layer with the same name is reused with its own color; the color
			// argument applies only to a newly added layer.
			return (l != null) ? l.Index : doc.Layers.Add(name, color);
		}
		
		public static void Lock(List<RhinoObject> objects, RhinoDoc doc)
		{
			foreach(var o in objects)
			{
				doc.Objects.Lock(o, false);
			}
		}

		public static void UnlockObjects(List<RhinoObject> objects, RhinoDoc doc)
		{
			foreach (var o in objects)
			{
				doc.Objects.Unlock(o, false);
			}
		}

		public static BoundingBox GetObjectsBoundingBox(ObjRef[] objects)
		{
			// The box is seeded from the first entry, which the loop then unions in again; an
			// empty array throws.
			var bbox = objects[0].Curve().GetBoundingBox(false);
			foreach (var o in objects)
			{
				var nextBbox = o.Curve().GetBoundingBox(false);
				bbox.Union(nextBbox);
			}
			return bbox;
		}

		public static BoundingBox GetObjectsBoundingBox(List<RhinoObject> objects)
		{
			// Empty input returns default(BoundingBox), whose corners both lie at the origin.
			if (objects.Count == 0)
			{
				return default(BoundingBox);
			}
			// The first object must be a CurveObject; later non-curve objects are skipped.
			var bbox = (objects[0] as CurveObject).Geometry.GetBoundingBox(false);
			foreach (var o in objects)
			{
				var curveObject = o as CurveObject;
				if (curveObject != null)
				{
					var nextBbox = curveObject.Geometry.GetBoundingBox(false);
					bbox.Union(nextBbox);
				}
			}
			return bbox;
		}

		public static BoundingBox GetObjectsBoundingBox(IEnumerable<Curve> curves, bool accurate = false)
		{
			// First() throws on an empty sequence; the accurate flag is passed through to every
			// box.
			var bbox = curves.First().GetBoundingBox(accurate);
			foreach (var c in curves)
			{
				var nextBbox = c.GetBoundingBox(accurate);
				bbox.Union(nextBbox);
			}
			return bbox;
		}
		public static Curve GetCurveFor2DBoundingBox(BoundingBox box)
		{
			// Only boxes whose Z extent is zero under the relative comparison are accepted.
			if (!NestingUtilities.NearlyEqualRelative(box.Max.Z, box.Min.Z)) throw new ArgumentException("Bounding box is not 2D and parallel to XY plane.");
			Rectangle3d r = new Rectangle3d(Plane.WorldXY, box.Min, box.Max);
			return r.ToNurbsCurve();
		}

		public static string GetPath(RhinoDoc doc, string suffix)
		{
			// Example: a saved file shelf.final.3dm with suffix parts.csv gives shelf_parts.csv in
			// the file's folder; an unsaved document uses the working folder instead.
			if (doc.Name == null)
			{
				return Path.Combine(ApplicationSettings.FileSettings.WorkingFolder, suffix);
			}
			else
			{
				return Path.Combine(Path.GetDirectoryName(doc.Path), doc.Name.Split('.')[0] + "_" + suffix);
			}
			
		}

		public static string GetPlatformVersion()
		{
			return Config.ClientPlatformName + "_" + RhinoPluginPlugin.Instance.Version;
		}
    }
}
