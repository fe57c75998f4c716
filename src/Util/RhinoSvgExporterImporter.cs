/*
 * Moves geometry between Rhino and SVG. Export draws the given curves on a temporary layer and
 * locks every other unlocked object so the capture shows only those curves. It then zooms the
 * active view to the bounds and captures it as SVG at 300 dpi. Afterwards it purges the layer,
 * unlocks the objects and restores the view. Import reads the "sheet" path and the paths under
 * "fillerParts", mirrors them in Y if asked, moves them to the given origin and adds them to the
 * document as curves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Svg;

namespace Telletra.Util
{
    public class RhinoSvgExporterImporter
    {
        private readonly Color TEMP_LAYER_COLOR = Color.FromArgb(255,255,255);
        private const string TEMP_LAYER_NAME = "TELLETRA temporary";
        
        private const double SVG_EXPORT_DPI = 300.0;//API value
        /// <summary>
        /// 300 dpi divided by 25.4 mm per inch gives 11.811 pixels per millimetre, which sets the
        /// capture image size from the bounds.
        /// </summary>
        private const double SVG_EXPORT_DPMM = 11.811;

        public SvgDocument Export(CurveList toBeExported, BoundingBox bounds, RhinoDoc doc)
        {
            //create temp layer
            var attrs = doc.CreateDefaultAttributes();
            var tempLayer = RhinoUtilities.CreateLayer(TEMP_LAYER_NAME, TEMP_LAYER_COLOR, doc);
            attrs.LayerIndex = tempLayer;
            
            // remember objects that are not locked
            var unlockedObjects = new List<RhinoObject >();
            // Only objects that are unlocked now get locked and later unlocked, so objects that
            // were already locked stay locked after export.
            foreach(RhinoObject o in doc.Objects)
            {
                if (!o.IsLocked)
                {
                    unlockedObjects.Add(o);
                }
            }
            // Locking happens before the curves are added, so only the new temporary curves stay
            // unlocked and appear in the capture while DrawLockedObjects is off.
            RhinoUtilities.Lock(unlockedObjects, doc);
            // add sheet to temp layer
            foreach (var curve in toBeExported)
            {
                Console.WriteLine("add brep: {0}", doc.Objects.AddCurve(curve, attrs));
            }

            //The SVG capture takes care of the translation and transformation:
            //BoundingBox.Center will be the origin of the generated SVG
            var svgBounds = NestingUtilities.RectFromPlanarBoundingBox(bounds);
            
            // create temp view and zoom
            var origActiveView = doc.Views.ActiveView;
            var tmpViewIndex = doc.NamedViews.Add("nc_temp_view", origActiveView.ActiveViewportID);
            doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(bounds);
            doc.Views.ActiveView.Redraw();
            
            //capture sheet SVG
            var size = new Size((int)(svgBounds.Width*SVG_EXPORT_DPMM), (int)(svgBounds.Height*SVG_EXPORT_DPMM));
            var captureSettings = new Rhino.Display.ViewCaptureSettings(doc.Views.ActiveView, size, SVG_EXPORT_DPI)
            {
                DrawLockedObjects = false
            };
            captureSettings.SetModelScaleToValue(1);

            XmlDocument svg;
            try
            {
                svg = ViewCapture.CaptureToSvg(captureSettings);
            }
            catch (Exception e)
            {
                Console.WriteLine("\nException Caught!");
                Console.WriteLine("Message :{0} ", e.Message);
                RhinoApp.WriteLine("Error: {0} ", e.Message);
                // The exception is logged and rethrown, but the finally block still runs; purging
                // the temporary layer there also deletes the curves added to it.
                throw;
            }
            finally
            {
                //cleanup
                doc.Layers.Purge(tempLayer, true);
                RhinoUtilities.UnlockObjects(unlockedObjects, doc);
                doc.NamedViews.Restore(tmpViewIndex, origActiveView, false);
            }

            Console.WriteLine(svg.InnerXml);
            // Round-trips through the XML string to turn Rhino's XmlDocument into an Svg library
            // document.
            return Svg.SvgDocument.FromSvg<Svg.SvgDocument>(svg.InnerXml);
        }

        public bool Import(SvgDocument svgDoc, RhinoDoc rhinoDoc, Point3d svgOrigin, int layerIndex, bool includeSheet, string sheetLayerName, Color sheetLayerColor, bool mirrorYAxis)
        {
            
            // A missing "fillerParts" element yields no parts; its children are all cast to
            // SvgPath.
            var fillerParts = svgDoc.GetElementById("fillerParts")?.Children.Cast<SvgPath>() ?? new List<SvgPath>();
            
            var outerCurves = NestingUtilities.ConvertPathToPolyCurve((SvgPath)svgDoc.GetElementById("sheet"));
            // The sheet must convert to exactly one polycurve; zero or several abort the import
            // before anything is added.
            if (outerCurves.Count != 1)
            {
                throw new Exception("Could not parse sheet from nesting result.");
            }
            var sheet = outerCurves[0];
            
            // The API will always interpret SVG as 0mm at 180mm 
            // Creating a lower left corner origin means mirroring on the x-axis!
            var toOrigin = Transform.Translation(svgOrigin - Point3d.Origin);
            var mirrorYAxisTransform = mirrorYAxis ? Transform.Mirror(Plane.WorldZX) : Transform.Identity;
            // Transform products apply right to left, so points are mirrored first and moved
            // second; with mirroring and origin (100, 0, 0), SVG point (10, 20) becomes (10, −20)
            // and then (110, −20, 0).
            var transform = toOrigin * mirrorYAxisTransform;
            
            // draw sheet
            if (includeSheet)
            {
                var sheetAttributes = rhinoDoc.CreateDefaultAttributes();
                sheetAttributes.LayerIndex = RhinoUtilities.CreateLayer(sheetLayerName, sheetLayerColor, rhinoDoc);
                // The sheet curve is transformed in place only when it is drawn.
                sheet.Transform(transform);
                Console.WriteLine("add sheet curve: {0}", rhinoDoc.Objects.AddCurve(sheet, sheetAttributes));
                rhinoDoc.Views.Redraw();
            }

            // draw parts
            foreach (var path in fillerParts)
            {
                // One path can give several polycurves; each is added separately with the path's
                // ID as its object name, so they share that name.
                foreach (var polycurve in NestingUtilities.ConvertPathToPolyCurve(path))
                {
                    polycurve.Transform(transform);
                    var att = rhinoDoc.CreateDefaultAttributes();
                    att.LayerIndex = layerIndex;
                    att.Name = path.ID;
                    Console.WriteLine("add part curve: {0}", rhinoDoc.Objects.AddCurve(polycurve, att));
                }
            }
            rhinoDoc.Views.Redraw();
            return true;
        }
    }
}
