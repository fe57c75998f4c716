// Stand-in for RhinoCommon's document (Rhino is a CAD host that can't be had here): objects, layers,
// groups, views and undo records, with only the members the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        private uint undoRecords;

        private RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Groups = new GroupTable(this);
            Views = new ViewTable();
            NamedViews = new NamedViewTable();
        }

        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>A new empty document; the host names it after the drawing it opened.</summary>
        public static RhinoDoc Create(string modelTemplateFileName) => new RhinoDoc();

        public string Name { get; internal set; }
        public string Path { get; internal set; }
        /// <summary>
        /// Fixed at 0.001 and read-only here; in Rhino the absolute tolerance is a setting of each
        /// document and can be changed.
        /// </summary>
        public double ModelAbsoluteTolerance => 0.001;
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public ViewTable Views { get; }
        public NamedViewTable NamedViews { get; }

        public ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        /// <summary>
        /// Only counts records; nothing is recorded, so there is nothing to undo. Rhino records the
        /// changes made between this call and EndUndoRecord so that Undo can reverse them.
        /// </summary>
        public uint BeginUndoRecord(string description) => ++undoRecords;

        /// <summary>
        /// True for any serial number handed out so far, even one already ended; it closes nothing.
        /// </summary>
        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber <= undoRecords;
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint { None = 0, Curve = 4, Brep = 16, AnyObject = 0xFFFFFFFF }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public int WireDensity { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        internal List<int> Groups = new List<int>();

        internal ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.Groups = new List<int>(Groups);
            return copy;
        }
    }

    public class Layer
    {
        public int Index { get; internal set; }
        public string Name { get; internal set; }
        public Color Color { get; internal set; }
        public bool IsVisible { get; set; } = true;
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; }
        public GeometryBase Geometry { get; }
        public bool IsLocked { get; internal set; }
        public bool IsSelected { get; internal set; }
        internal bool IsDeleted;

        public int Select(bool on)
        {
            IsSelected = on;
            return on ? 1 : 0;
        }

        public int[] GetGroupList() => Attributes.Groups.Count == 0 ? null : Attributes.Groups.ToArray();
    }

    public class CurveObject : RhinoObject
    {
        internal CurveObject(Curve curve, ObjectAttributes attributes) : base(curve, attributes) { }
        public Curve CurveGeometry => (Curve)Geometry;
    }

    public class BrepObject : RhinoObject
    {
        internal BrepObject(Brep brep, ObjectAttributes attributes) : base(brep, attributes) { }
    }

    public class ObjRef
    {
        private readonly RhinoObject obj;
        public ObjRef(RhinoObject obj) { this.obj = obj; }
        public RhinoObject Object() => obj;
        public Curve Curve() => obj?.Geometry as Curve;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }

        private Guid Add(RhinoObject obj)
        {
            objects.Add(obj);
            return obj.Id;
        }

        public Guid AddCurve(Curve curve) => AddCurve(curve, doc.CreateDefaultAttributes());
        /// <summary>
        /// Whatever kind of curve comes in, the document keeps a PolylineCurve through its points.
        /// Rhino stores a copy of the curve as it is, so a NurbsCurve or PolyCurve stays one.
        /// </summary>
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) =>
            Add(new CurveObject(new PolylineCurve(curve.Pts), (attributes ?? doc.CreateDefaultAttributes()).Duplicate()));
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) =>
            Add(new BrepObject(brep.DuplicateBrep(), (attributes ?? doc.CreateDefaultAttributes()).Duplicate()));

        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);

        public RhinoObject FindByName(string name) =>
            objects.FirstOrDefault(o => string.Equals(o.Attributes.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Moves the object, or adds a transformed copy (same attributes and groups) when
        /// deleteOriginal is false; returns the id of the result.</summary>
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            var copy = obj is CurveObject c
                ? (RhinoObject)new CurveObject(new PolylineCurve(c.CurveGeometry.Pts), obj.Attributes.Duplicate())
                : new BrepObject(((Brep)obj.Geometry).DuplicateBrep(), obj.Attributes.Duplicate());
            copy.Geometry.Transform(xform);
            if (!deleteOriginal)
            {
                copy.Attributes.Name = null;
                return Add(copy);
            }
            copy.Id = obj.Id;
            objects[objects.IndexOf(FindId(obj.Id))] = copy;
            obj.IsDeleted = true;
            return copy.Id;
        }

        public bool Delete(RhinoObject obj)
        {
            if (obj == null || !objects.Remove(FindId(obj.Id))) return false;
            obj.IsDeleted = true;
            return true;
        }

        public bool Select(Guid id) => FindId(id)?.Select(true) == 1;

        public int UnselectAll()
        {
            int n = objects.Count(o => o.IsSelected);
            objects.ForEach(o => o.Select(false));
            return n;
        }

        /// <summary>
        /// ignoreLayerMode is ignored here; layers in this stub have no locked state for it to
        /// override.
        /// </summary>
        public bool Lock(RhinoObject obj, bool ignoreLayerMode) => SetLocked(obj, true);
        public bool Unlock(RhinoObject obj, bool ignoreLayerMode) => SetLocked(obj, false);

        private bool SetLocked(RhinoObject obj, bool locked)
        {
            var target = FindId(obj.Id);
            if (target == null) return false;
            target.IsLocked = locked;
            return true;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            objects.Where(o => o.IsSelected).ToList();

        internal void RemoveLayer(int layerIndex) => objects.RemoveAll(o => o.Attributes.LayerIndex == layerIndex);

        public IEnumerator<RhinoObject> GetEnumerator() => objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc doc;
        private readonly List<Layer> layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc) { this.doc = doc; }

        public int CurrentLayerIndex { get; set; }
        public Layer CurrentLayer => layers.Count == 0 ? null : layers[CurrentLayerIndex];

        public Layer FindName(string layerName) =>
            layers.FirstOrDefault(l => l != null && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        public int Add(string layerName, Color layerColor)
        {
            if (FindName(layerName) != null) return -1;
            layers.Add(new Layer { Index = layers.Count, Name = layerName, Color = layerColor });
            return layers.Count - 1;
        }

        /// <summary>Removes the layer together with its objects (the current layer can't go).</summary>
        public bool Purge(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= layers.Count || layers[layerIndex] == null || layerIndex == CurrentLayerIndex) return false;
            doc.Objects.RemoveLayer(layerIndex);
            layers[layerIndex] = null;
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => layers.Where(l => l != null).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupTable
    {
        private readonly RhinoDoc doc;
        private readonly HashSet<int> groups = new HashSet<int>();
        private int next;

        internal GroupTable(RhinoDoc doc) { this.doc = doc; }

        public int Add()
        {
            groups.Add(next);
            return next++;
        }

        public bool AddToGroup(int groupIndex, Guid objectId)
        {
            var obj = doc.Objects.FindId(objectId);
            if (obj == null || !groups.Contains(groupIndex)) return false;
            if (!obj.Attributes.Groups.Contains(groupIndex)) obj.Attributes.Groups.Add(groupIndex);
            return true;
        }

        public bool Delete(int groupIndex)
        {
            foreach (var o in doc.Objects) o.Attributes.Groups.Remove(groupIndex);
            return groups.Remove(groupIndex);
        }

        public RhinoObject[] GroupMembers(int groupIndex) =>
            doc.Objects.Where(o => o.Attributes.Groups.Contains(groupIndex)).ToArray();
    }

    public class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();
        /// <summary>
        /// Does nothing here; Rhino redraws the document's views.
        /// </summary>
        public void Redraw() { }
    }

    public class NamedViewTable
    {
        private readonly List<BoundingBox?> saved = new List<BoundingBox?>();

        /// <summary>
        /// Keeps only the viewport's zoomed bounds, or null when it was never zoomed or the id is
        /// unknown. The name is ignored, whereas Rhino saves the whole view under that name.
        /// </summary>
        public int Add(string name, Guid viewportId)
        {
            saved.Add(RhinoView.Find(viewportId)?.ActiveViewport.Bounds);
            return saved.Count - 1;
        }

        /// <summary>
        /// Restores only the zoomed bounds, at once. backgroundAnimation has no effect here, while
        /// Rhino restores the whole camera and can animate the change.
        /// </summary>
        public bool Restore(int index, RhinoView viewport, bool backgroundAnimation)
        {
            if (index < 0 || index >= saved.Count) return false;
            viewport.ActiveViewport.Bounds = saved[index];
            return true;
        }
    }
}
