// The host stand-in's drawing file: one item a line, `layer NAME` (the first layer is the current one)
// and `curve NAME LAYER open|closed [group G1,G2] [selected] x,y x,y ...`; names with spaces are quoted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoHost
{
    internal static class Drawing
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private static List<string> Tokens(string line) =>
            Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToList();

        private static string Quote(string name) => name.Contains(" ") ? "\"" + name + "\"" : name;

        public static RhinoDoc Load(string path)
        {
            var doc = RhinoDoc.Create(null);
            doc.Name = Path.GetFileName(path);
            doc.Path = path;
            var groups = new Dictionary<string, int>();
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var tokens = Tokens(line);
                if (tokens.Count >= 2 && tokens[0] == "layer") doc.Layers.Add(tokens[1], System.Drawing.Color.Black);
                if (tokens.Count < 5 || tokens[0] != "curve") continue;
                if (doc.Layers.FindName(tokens[2]) == null) doc.Layers.Add(tokens[2], System.Drawing.Color.Black);
                var points = new List<Point3d>();
                string[] groupNames = new string[0];
                bool selected = false;
                for (int i = 4; i < tokens.Count; i++)
                {
                    if (tokens[i] == "group" && i + 1 < tokens.Count) groupNames = tokens[++i].Split(',');
                    else if (tokens[i] == "selected") selected = true;
                    else
                    {
                        var xy = tokens[i].Split(',');
                        points.Add(new Point3d(double.Parse(xy[0], Invariant), double.Parse(xy[1], Invariant), 0));
                    }
                }
                if (tokens[3] == "closed" && points[0].DistanceTo(points[points.Count - 1]) > 0) points.Add(points[0]);
                var id = doc.Objects.AddCurve(new PolylineCurve(points), new ObjectAttributes { Name = tokens[1], LayerIndex = doc.Layers.FindName(tokens[2]).Index });
                foreach (var g in groupNames)
                {
                    if (!groups.ContainsKey(g)) groups[g] = doc.Groups.Add();
                    doc.Groups.AddToGroup(groups[g], id);
                }
                if (selected) doc.Objects.Select(id);
            }
            if (!doc.Layers.Any()) doc.Layers.Add("Default", System.Drawing.Color.Black);
            return doc;
        }

        public static void Save(RhinoDoc doc, string path)
        {
            var lines = doc.Layers.Select(l => "layer " + Quote(l.Name)).ToList();
            var names = new HashSet<string>(doc.Objects.Select(o => o.Attributes.Name).Where(n => n != null), StringComparer.OrdinalIgnoreCase);
            int next = 1;
            foreach (var obj in doc.Objects.OfType<CurveObject>())
            {
                var name = obj.Attributes.Name;
                if (name == null)
                {
                    while (names.Contains("curve" + next)) next++;
                    names.Add(name = "curve" + next);
                }
                // Coordinates are saved to four decimals and every curve as a polyline, whereas
                // Rhino's own files keep full precision and the curve type.
                var curve = obj.CurveGeometry.ToPolyline(0, 0, 0, 0);
                var points = Enumerable.Range(0, curve.PointCount - (curve.IsClosed ? 1 : 0)).Select(curve.Point)
                    .Select(p => p.X.ToString("0.####", Invariant) + "," + p.Y.ToString("0.####", Invariant));
                var groups = obj.GetGroupList();
                lines.Add(string.Join(" ", new[] { "curve", Quote(name), Quote(doc.Layers.First(l => l.Index == obj.Attributes.LayerIndex).Name), curve.IsClosed ? "closed" : "open" }
                    .Concat(groups == null ? new string[0] : new[] { "group", string.Join(",", groups.Select(g => "g" + g)) })
                    .Concat(obj.IsSelected ? new[] { "selected" } : new string[0])
                    .Concat(points)));
            }
            File.WriteAllLines(path, lines);
        }
    }
}
