// Stand-in for the two online services the plug-in calls (they can't be had here): the sign-in
// service's token endpoint and the nesting API, on 127.0.0.1. Users, invite codes, user messages and
// the filler part catalogue come from a data file; nesting places bounding boxes in rows.
//   mono Services.exe [--port 5080] [--data FILE]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Svg;
using Svg.Pathing;

namespace Services
{
    internal class User
    {
        public string Email, Password, GivenName, FamilyName;
        public Guid Id = Guid.NewGuid(), CutterId = Guid.NewGuid();
        public bool MessageShown;
    }

    /// <summary>A cutting plan's geometry in SVG coordinates (y down): the sheet, the parts (outline
    /// first, then holes) and the filler parts placed with their catalogue id.</summary>
    internal class Geometry
    {
        public List<PointF> Sheet = new List<PointF>();
        public List<List<List<PointF>>> Parts = new List<List<List<PointF>>>();
        public List<Tuple<string, RectangleF>> Fillers = new List<Tuple<string, RectangleF>>();
    }

    internal static class Program
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly List<User> users = new List<User>();
        private static readonly Dictionary<string, string> invites = new Dictionary<string, string>();
        private static readonly List<string[]> messages = new List<string[]>();
        private static readonly List<Tuple<string, SizeF>> catalogue = new List<Tuple<string, SizeF>>();
        private static readonly Dictionary<string, User> accessTokens = new Dictionary<string, User>(), refreshTokens = new Dictionary<string, User>();
        private static readonly Dictionary<Guid, JObject> records = new Dictionary<Guid, JObject>();
        private static readonly Dictionary<Guid, Geometry> geometries = new Dictionary<Guid, Geometry>();
        private static string host, tokensFile;

        private static List<string> Tokens(string line) =>
            Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToList();

        private static int Main(string[] args)
        {
            int port = 5080;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.txt");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
            }
            foreach (var t in File.ReadAllLines(data).Where(l => !l.StartsWith("#")).Select(Tokens))
            {
                if (t.Count >= 5 && t[0] == "user") users.Add(new User { Email = t[1], Password = t[2], GivenName = t[3], FamilyName = t[4] });
                else if (t.Count >= 3 && t[0] == "invite") invites[t[1]] = t[2];
                else if (t.Count >= 4 && t[0] == "message") messages.Add(new[] { t[1], t[2], t[3] });
                else if (t.Count >= 4 && t[0] == "filler") catalogue.Add(Tuple.Create(t[1], new SizeF(float.Parse(t[2], Invariant), float.Parse(t[3], Invariant))));
            }
            // The tokens it issues are kept beside the data file, so they outlive a restart.
            tokensFile = Path.ChangeExtension(data, ".tokens.txt");
            foreach (var t in File.Exists(tokensFile) ? File.ReadAllLines(tokensFile).Select(Tokens) : Enumerable.Empty<List<string>>())
            {
                var user = users.FirstOrDefault(u => u.Email == t[2]);
                if (user != null) (t[0] == "access" ? accessTokens : refreshTokens)[t[1]] = user;
            }
            host = $"http://127.0.0.1:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(host);
            listener.Start();
            Console.WriteLine("Services listening on " + host);
            while (true)
            {
                var context = listener.GetContext();
                int status = 200;
                string body;
                try
                {
                    body = Handle(context.Request, ref status);
                }
                catch (Exception e)
                {
                    status = 500;
                    body = JsonConvert.SerializeObject(new { error = "serverError", description = e.Message });
                }
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} -> {status}");
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.StatusCode = status;
                context.Response.ContentType = body != null && body.StartsWith("<") ? "image/svg+xml" : "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Json(object value) => JsonConvert.SerializeObject(value);

        private static string Error(ref int status, int code, string error, string description)
        {
            status = code;
            return Json(new { error, description });
        }

        private static string Handle(HttpListenerRequest request, ref int status)
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            var method = request.HttpMethod;
            if (path[0] == "token" && method == "POST") return Token(System.Web.HttpUtility.ParseQueryString(text), ref status);

            var auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !accessTokens.TryGetValue(auth.Substring(7).Trim(), out var user))
                return Error(ref status, 401, "unauthorized", "A valid access token is needed.");
            Guid.TryParse(path.Length > 1 ? path[1] : "", out var id);
            string sub = path.Length > 2 ? string.Join("/", path.Skip(2)) : "";
            switch (path[0])
            {
                case "Cutter" when method == "GET":
                    return Json(new[] { user.CutterId.ToString() });
                case "Cutter" when method == "POST" && sub == "requestUserMessage":
                    if (user.MessageShown || messages.Count == 0) return "";
                    user.MessageShown = true;
                    return Json(Add(new JObject { ["title"] = messages[0][0], ["body"] = messages[0][1], ["learnMoreUrl"] = messages[0][2] }).ToString());
                case "UserMessage" when records.ContainsKey(id):
                    return records[id].ToString();
                case "CutterBuyerConnection" when method == "POST":
                    var code = query["inviteCode"] ?? "";
                    if (!invites.ContainsKey(code)) return Error(ref status, 404, "inviteCodeNotFound", "The invite code is not known.");
                    return Json(Add(new JObject { ["buyerIdentifier"] = invites[code] }).ToString());
                case "CutterBuyerConnection" when records.ContainsKey(id):
                    return records[id].ToString();
                case "NestingOrder" when method == "POST":
                    return Json(Nest(JObject.Parse(text)).ToString());
                case "NestingOrder" when records.ContainsKey(id) && sub == "":
                    return records[id].ToString();
                case "NestingOrder" when records.ContainsKey(id) && sub == "result/positioning":
                    return new JObject { ["partPositioning"] = records[id]["positioning"] }.ToString();
                case "NestingOrder" when records.ContainsKey(id) && sub == "result/cuttingplan":
                    return Json(CuttingPlanOfOrder(records[id], int.Parse(query["tightenSheet"] ?? "0")).ToString());
                case "CuttingPlanGeometry" when method == "POST":
                    var geometryId = Guid.NewGuid();
                    geometries[geometryId] = ReadUpload(Multipart(request.ContentType, text, "data"));
                    return Json(geometryId.ToString());
                case "CuttingPlanGeometry" when geometries.ContainsKey(id) && sub == "data":
                    return ToSvg(geometries[id]);
                case "CuttingPlan" when method == "POST":
                    var plan = JObject.Parse(text);
                    if (!geometries.ContainsKey((Guid)plan["geometryId"])) return Error(ref status, 404, "notFound", "No such geometry.");
                    return Json(Add(plan).ToString());
                case "CuttingPlan" when records.ContainsKey(id) && sub == "stats":
                    return Json(Stats(geometries[(Guid)records[id]["geometryId"]], (int?)records[id]["cutSpeed"] ?? 3200));
                case "CuttingPlanOptimization" when method == "POST":
                    return Json(Optimize(JObject.Parse(text)).ToString());
                case "CuttingPlanOptimization" when method == "PATCH" && records.ContainsKey(id):
                    records[id]["manufacturingState"] = JObject.Parse(text)["manufacturingState"];
                    return "";
                case "CuttingPlanOptimization" when records.ContainsKey(id) && sub == "":
                    return records[id].ToString();
                case "CuttingPlanOptimization" when records.ContainsKey(id) && sub == "stats":
                    return Json(Stats(geometries[(Guid)records[id]["optimizedGeometryId"]], (int?)records[(Guid)records[id]["cuttingPlanId"]]["cutSpeed"] ?? 3200));
                case "CuttingPlanOptimization" when records.ContainsKey(id) && sub == "MarketplaceURL":
                    return Json(host + "marketplace/" + id);
                case "FillerPartInstance" when Guid.TryParse(query["optimizationId"], out var optimizationId) && records.ContainsKey(optimizationId):
                    return Json(geometries[(Guid)records[optimizationId]["optimizedGeometryId"]].Fillers.Select(f => f.Item1));
            }
            return Error(ref status, 404, "notFound", "No such resource.");
        }

        /// <summary>Stores a record under a fresh id, which it also carries.</summary>
        private static Guid Add(JObject record)
        {
            var id = Guid.NewGuid();
            record["id"] = id;
            record["created"] = DateTime.UtcNow;
            records[id] = record;
            return id;
        }

        private static string Token(System.Collections.Specialized.NameValueCollection form, ref int status)
        {
            User user = null;
            if (form["grant_type"] == "password")
                user = users.FirstOrDefault(u => u.Email == form["username"] && u.Password == form["password"]);
            else if (form["grant_type"] == "refresh_token" && form["refresh_token"] != null)
                refreshTokens.TryGetValue(form["refresh_token"], out user);
            if (user == null) return Error(ref status, 400, "invalid_grant", "The user name, password or refresh token is not valid.");
            string Encode(object o) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Json(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var access = Encode(new { alg = "none", typ = "JWT" }) + "." + Encode(new
            {
                name = user.GivenName + " " + user.FamilyName, oid = user.Id, email = user.Email, given_name = user.GivenName,
                family_name = user.FamilyName, jti = Guid.NewGuid()
            }) + ".";
            var refresh = Guid.NewGuid().ToString("N");
            accessTokens[access] = user;
            refreshTokens[refresh] = user;
            File.AppendAllLines(tokensFile, new[] { $"access {access} {user.Email}", $"refresh {refresh} {user.Email}" });
            // expires_in states one hour, but this stub never expires or drops an access token and
            // reloads every issued token after a restart. Under OAuth 2.0 an access token stops
            // being accepted once that many seconds have passed.
            return Json(new { access_token = access, token_type = "Bearer", expires_in = 3600, refresh_token = refresh });
        }

        // ---- geometry -------------------------------------------------------------------------

        private static List<List<PointF>> PathsOf(string svg)
        {
            var doc = SvgDocument.FromSvg<SvgDocument>(svg);
            return Descendants(doc).OfType<SvgPath>().SelectMany(p => SubPaths(p.PathData)).Where(p => p.Count > 1).ToList();
        }

        private static IEnumerable<SvgElement> Descendants(SvgElement e) => e.Children.SelectMany(c => new[] { c }.Concat(Descendants(c)));

        /// <summary>The end points of the segments, one list per subpath (curves by their end points).</summary>
        private static IEnumerable<List<PointF>> SubPaths(SvgPathSegmentList segments)
        {
            var current = new List<PointF>();
            foreach (var segment in segments)
            {
                if (segment is SvgMoveToSegment && current.Count > 0)
                {
                    yield return current;
                    current = new List<PointF>();
                }
                if (!(segment is SvgClosePathSegment)) current.Add(segment.End);
            }
            yield return current;
        }

        private static RectangleF Bounds(IEnumerable<PointF> points)
        {
            var list = points.ToList();
            if (list.Count == 0) return RectangleF.Empty;
            float x0 = list.Min(p => p.X), y0 = list.Min(p => p.Y);
            return new RectangleF(x0, y0, list.Max(p => p.X) - x0, list.Max(p => p.Y) - y0);
        }

        private static double Area(List<PointF> polygon)
        {
            double a = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                PointF p = polygon[i], q = polygon[(i + 1) % polygon.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return Math.Abs(a / 2);
        }

        private static double Length(List<PointF> polygon)
        {
            double l = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                PointF p = polygon[i], q = polygon[(i + 1) % polygon.Count];
                l += Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y));
            }
            return l;
        }

        private static List<PointF> Rectangle(RectangleF r) => new List<PointF>
            { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };

        private static List<PointF> Moved(List<PointF> polygon, float dx, float dy) => polygon.Select(p => new PointF(p.X + dx, p.Y + dy)).ToList();

        /// <summary>An uploaded drawing: its largest closed path is the sheet, a path inside a part is a
        /// hole of it, the others are parts.</summary>
        private static Geometry ReadUpload(string svg)
        {
            var paths = PathsOf(svg).OrderByDescending(p => Bounds(p).Width * Bounds(p).Height).ToList();
            var geometry = new Geometry { Sheet = paths.FirstOrDefault() ?? new List<PointF>() };
            foreach (var p in paths.Skip(1))
            {
                var owner = geometry.Parts.FirstOrDefault(part => Bounds(part[0]).Contains(Bounds(p)));
                if (owner != null) owner.Add(p);
                else geometry.Parts.Add(new List<List<PointF>> { p });
            }
            return geometry;
        }

        private static float Param(JToken parameters, string name) => (parameters as JObject)?[name]?.Value<float?>() ?? 20f;

        /// <summary>Places each part's bounding box in rows inside the sheet's bounding box, with the
        /// sheet padding at its edge and the part spacing between parts; a part that does not fit keeps
        /// its entry with no transformation.</summary>
        private static Guid Nest(JObject order)
        {
            float padding = Param(order["params"], "minimumSheetPadding"), spacing = Param(order["params"], "minimumPartSpacing");
            var sheet = PathsOf((string)order["sheet"]["outline"]).FirstOrDefault() ?? new List<PointF>();
            var box = Bounds(sheet);
            var geometry = new Geometry { Sheet = sheet };
            var positioning = new JArray();
            float x = box.Left + padding, y = box.Top + padding, rowHeight = 0;
            foreach (var part in order["parts"])
            {
                var outline = PathsOf((string)part["geometry"]["outline"]).FirstOrDefault() ?? new List<PointF>();
                var holes = part["geometry"]["holes"].SelectMany(h => PathsOf((string)h)).ToList();
                var b = Bounds(outline);
                if (x + b.Width > box.Right - padding && x > box.Left + padding)
                {
                    x = box.Left + padding;
                    y += rowHeight + spacing;
                    rowHeight = 0;
                }
                JToken transformation = null;
                if (x + b.Width <= box.Right - padding && y + b.Height <= box.Bottom - padding)
                {
                    float dx = x - b.Left, dy = y - b.Top;
                    transformation = new JObject { ["translation"] = new JObject { ["x"] = dx, ["y"] = dy }, ["rotation"] = 0 };
                    geometry.Parts.Add(new[] { outline }.Concat(holes).Select(p => Moved(p, dx, dy)).ToList());
                    x += b.Width + spacing;
                    rowHeight = Math.Max(rowHeight, b.Height);
                }
                positioning.Add(new JObject { ["id"] = part["scopeId"], ["transformation"] = transformation });
            }
            var geometryId = Guid.NewGuid();
            geometries[geometryId] = geometry;
            return Add(new JObject
            {
                ["state"] = sheet.Count > 2 ? "success" : "failed", ["positioning"] = positioning, ["geometryId"] = geometryId,
                ["padding"] = padding
            });
        }

        /// <summary>The order's sheet (shrunk to the parts plus the padding in x, y or both as
        /// tightenSheet 1, 2, 3 asks) and its placed parts, as a new geometry.</summary>
        private static Guid CuttingPlanOfOrder(JObject order, int tightenSheet)
        {
            var nested = geometries[(Guid)order["geometryId"]];
            var geometry = new Geometry { Sheet = nested.Sheet, Parts = nested.Parts };
            if (tightenSheet > 0 && nested.Parts.Count > 0)
            {
                var box = Bounds(nested.Sheet);
                var parts = Bounds(nested.Parts.SelectMany(p => p[0]));
                float padding = (float)order["padding"];
                float right = (tightenSheet & 1) != 0 ? parts.Right + padding : box.Right;
                float bottom = (tightenSheet & 2) != 0 ? parts.Bottom + padding : box.Bottom;
                geometry.Sheet = Rectangle(RectangleF.FromLTRB(box.Left, box.Top, right, bottom));
            }
            var id = Guid.NewGuid();
            geometries[id] = geometry;
            return id;
        }

        /// <summary>Fills the free rectangles of the plan's sheet beside and below the parts with
        /// catalogue filler parts in rows, largest first, keeping the part spacing.</summary>
        private static Guid Optimize(JObject request)
        {
            var plan = records[(Guid)request["cuttingPlanId"]];
            var source = geometries[(Guid)plan["geometryId"]];
            float padding = Param(request["params"], "minimumSheetPadding"), spacing = Param(request["params"], "minimumPartSpacing");
            var sheet = Bounds(source.Sheet);
            var inner = RectangleF.FromLTRB(sheet.Left + padding, sheet.Top + padding, sheet.Right - padding, sheet.Bottom - padding);
            var free = new List<RectangleF> { inner };
            if (source.Parts.Count > 0)
            {
                var parts = Bounds(source.Parts.SelectMany(p => p[0]));
                free = new List<RectangleF>
                {
                    RectangleF.FromLTRB(parts.Right + spacing, inner.Top, inner.Right, parts.Bottom),
                    RectangleF.FromLTRB(inner.Left, parts.Bottom + spacing, inner.Right, inner.Bottom)
                };
            }
            var geometry = new Geometry { Sheet = source.Sheet, Parts = source.Parts };
            foreach (var area in free.Where(r => r.Width > 0 && r.Height > 0))
            {
                float y = area.Top;
                foreach (var item in catalogue.OrderByDescending(c => c.Item2.Width * c.Item2.Height))
                {
                    while (y + item.Item2.Height <= area.Bottom && item.Item2.Width <= area.Width)
                    {
                        for (float x = area.Left; x + item.Item2.Width <= area.Right; x += item.Item2.Width + spacing)
                            geometry.Fillers.Add(Tuple.Create(item.Item1, new RectangleF(x, y, item.Item2.Width, item.Item2.Height)));
                        y += item.Item2.Height + spacing;
                    }
                }
            }
            var geometryId = Guid.NewGuid();
            geometries[geometryId] = geometry;
            return Add(new JObject
            {
                ["cuttingPlanId"] = request["cuttingPlanId"], ["optimizedGeometryId"] = geometryId, ["state"] = "success",
                ["manufacturingState"] = "Draft"
            });
        }

        private static object Stats(Geometry geometry, int cutSpeed)
        {
            double sheetArea = Area(geometry.Sheet);
            double covered = geometry.Parts.Sum(p => Area(p[0]) - p.Skip(1).Sum(Area)) + geometry.Fillers.Sum(f => f.Item2.Width * f.Item2.Height);
            double contour = geometry.Parts.Sum(p => p.Sum(Length)) + geometry.Fillers.Sum(f => 2 * (f.Item2.Width + f.Item2.Height));
            double weight = covered * 1e-6 * 7.5;
            return new
            {
                overallArea = Math.Round(sheetArea, 2), share = sheetArea > 0 ? Math.Round((sheetArea - covered) / sheetArea, 4) : 0,
                weight = Math.Round(weight, 3), storedCo2 = Math.Round(weight * 1.8, 3), contourLength = Math.Round(contour, 2),
                cutDuration = Math.Round(contour / cutSpeed, 2)
            };
        }

        private static string D(List<PointF> polygon) =>
            string.Join(" ", polygon.Concat(polygon.Take(1)).Select((p, i) => (i == 0 ? "M" : "L") + p.X.ToString("0.###", Invariant) + " " + p.Y.ToString("0.###", Invariant))) + " Z";

        /// <summary>The geometry as the plug-in reads it: a path id="sheet" and a group id="fillerParts"
        /// of paths; the parts in a group of their own.</summary>
        private static string ToSvg(Geometry geometry)
        {
            var svg = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\">");
            svg.Append($"<path id=\"sheet\" d=\"{D(geometry.Sheet)}\" />");
            svg.Append("<g id=\"parts\">" + string.Concat(geometry.Parts.Select(p => $"<path d=\"{string.Join(" ", p.Select(D))}\" />")) + "</g>");
            svg.Append("<g id=\"fillerParts\">" + string.Concat(geometry.Fillers.Select((f, i) => $"<path id=\"filler{i + 1}_{f.Item1}\" d=\"{D(Rectangle(f.Item2))}\" />")) + "</g>");
            return svg.Append("</svg>").ToString();
        }

        /// <summary>The content of the named part of a multipart form.</summary>
        private static string Multipart(string contentType, string body, string name)
        {
            var boundary = "--" + contentType.Split(';').Select(p => p.Trim()).First(p => p.StartsWith("boundary=")).Substring(9).Trim('"');
            foreach (var section in body.Split(new[] { boundary }, StringSplitOptions.None))
            {
                var split = section.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0 || !Regex.IsMatch(section.Substring(0, split), "name=\"?" + name + "\"?(;|\\s|$)")) continue;
                return section.Substring(split + 4).TrimEnd('\r', '\n');
            }
            return "";
        }
    }
}
