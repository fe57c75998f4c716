// Stand-in for RhinoCommon's views and view capture (Rhino is a CAD host that can't be had here): a
// viewport keeps the bounds it was zoomed to, and the SVG capture draws the curves it shows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        private static readonly List<RhinoView> views = new List<RhinoView>();

        internal RhinoView() { views.Add(this); }

        internal static RhinoView Find(Guid viewportId) => views.FirstOrDefault(v => v.ActiveViewportID == viewportId);

        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        public Guid ActiveViewportID => ActiveViewport.Id;
        public void Redraw() { }
    }

    public class RhinoViewport
    {
        public Guid Id { get; } = Guid.NewGuid();
        internal BoundingBox? Bounds;

        public bool ZoomBoundingBox(BoundingBox box)
        {
            Bounds = box;
            return true;
        }
    }

    public class ViewCaptureSettings
    {
        public ViewCaptureSettings(RhinoView sourceView, Size mediaSize, double dpi)
        {
            View = sourceView;
            MediaSize = mediaSize;
        }

        internal RhinoView View { get; }
        internal Size MediaSize { get; }
        internal double ModelScale = 1;
        public bool DrawLockedObjects { get; set; } = true;
        public void SetModelScaleToValue(double scale) { ModelScale = scale; }
    }

    public static class ViewCapture
    {
        /// <summary>The curves the view shows (visible layers; locked ones only when asked) as SVG
        /// paths in model units, origin at the top left of the zoomed bounds, y pointing down.</summary>
        public static XmlDocument CaptureToSvg(ViewCaptureSettings settings)
        {
            var doc = RhinoDoc.ActiveDoc;
            var bounds = settings.View.ActiveViewport.Bounds ?? new BoundingBox(doc.Objects.OfType<CurveObject>().SelectMany(o => o.CurveGeometry.Pts));
            double left = bounds.Min.X, top = bounds.Max.Y, scale = settings.ModelScale;
            string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
            var visible = new HashSet<int>(doc.Layers.Where(l => l.IsVisible).Select(l => l.Index));
            var svg = new StringBuilder();
            svg.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{F((bounds.Max.X - left) * scale)}\" height=\"{F((top - bounds.Min.Y) * scale)}\">");
            foreach (var obj in doc.Objects.OfType<CurveObject>())
            {
                if (!visible.Contains(obj.Attributes.LayerIndex) || (obj.IsLocked && !settings.DrawLockedObjects)) continue;
                var curve = obj.CurveGeometry;
                var d = string.Join(" ", curve.Pts.Select((p, i) => (i == 0 ? "M" : "L") + F((p.X - left) * scale) + " " + F((top - p.Y) * scale)));
                svg.Append($"<path d=\"{d}{(curve.IsClosed ? " Z" : "")}\" fill=\"none\" stroke=\"black\" stroke-width=\"0.1\" />");
            }
            svg.Append("</svg>");
            var xml = new XmlDocument();
            xml.LoadXml(svg.ToString());
            return xml;
        }
    }
}
