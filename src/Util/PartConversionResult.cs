/*
 * Holds the result of a part conversion: each Part mapped to its list of CurveObjects, plus a
 * separate list of Breps.
 */
using System.Collections.Generic;
using Telletra.Api;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;

namespace Telletra.Util
{
    public class PartConversionResult
    {
        public Dictionary<Part, List<CurveObject>> PartMapping;
        public List<Brep> GeometryBreps;

        /// <summary>
        /// Both collections start empty, so callers can add entries straight away without checking
        /// for null.
        /// </summary>
        public PartConversionResult() {
            PartMapping = new Dictionary<Part, List<CurveObject>>();
            GeometryBreps = new List<Brep>();
        }
    }
}
