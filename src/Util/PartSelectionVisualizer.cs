using System;
using Rhino;
using Rhino.DocObjects;
using Telletra.Api;
using System.Drawing;
using Rhino.Geometry;

namespace Telletra.Util
{
  /**
   * Represents a layer which temporarily turns results of the part conversion into visible geometry.
   */
  public class PartSelectionVisualizer : IDisposable
  {
    readonly string GEOMETRY_LAYER_NAME = "TELLETRA geometry";
    readonly Color GEOMETRY_LAYER_COLOR = Color.FromArgb(0, 150, 0);
    readonly int GEOMETRY_LAYER_WIRE_DENSITY = 10;

    private int geometryLayerIndex;
    private RhinoDoc doc;

    public PartSelectionVisualizer() {}

    /**
     * Adds a temporary layer to visualize intermediate nesting results.
     * The created layer needs to be disposed after use by calling Dispose() method on this object.
     */
    public void CreateGeometryLayer(PartConversionResult partConversionResult, RhinoDoc doc)
    {
      this.doc = doc;
      // If a layer with this name already exists it is reused.
      this.geometryLayerIndex = RhinoUtilities.CreateLayer(GEOMETRY_LAYER_NAME, GEOMETRY_LAYER_COLOR, this.doc);
      ObjectAttributes geometryLayerAttributes = this.doc.CreateDefaultAttributes();
      geometryLayerAttributes.LayerIndex = this.geometryLayerIndex;
      geometryLayerAttributes.WireDensity = this.GEOMETRY_LAYER_WIRE_DENSITY;
      geometryLayerAttributes.ColorSource = ObjectColorSource.ColorFromLayer;
      partConversionResult.GeometryBreps.ForEach((brep) => this.doc.Objects.AddBrep(brep, geometryLayerAttributes));
    }
    
    /// <summary>
    /// Purging the layer also deletes the breps added to it. This must only be called after
    /// CreateGeometryLayer has set the document.
    /// </summary>
    public void Dispose()
    {
      this.doc.Layers.Purge(this.geometryLayerIndex, true);
    }
  }
}
