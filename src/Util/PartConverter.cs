/*
 * Turns selected curve objects into nesting Part records, each linked to the curve objects it came
 * from, and collects the planar breps behind them for display. Curves that belong to exactly one
 * group are handled per group: all curve members of that group become planar regions, and a single
 * outer region becomes the part. The remaining curves are projected to world XY, deduplicated and
 * made into planar breps in one call, one part per brep; each source curve is then assigned to the
 * brep it intersects most. Both paths write into one PartConversionResult, and the tolerance field
 * is reset from the active document before any brep work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Telletra.Api;

namespace Telletra.Util
{
    public class PartConverter
    {
        /// <summary>
        /// Passed unchanged to NestingUtilities.ConvertBrepToPartGeometry for both grouped and
        /// single parts.
        /// </summary>
        private const float MERGE_THRESHOLD = 2.5f;
        /// <summary>
        /// Used for planar brep creation and every intersection test; the constructor value is
        /// overwritten at the start of each conversion.
        /// </summary>
        private double tolerance;

        public PartConverter(double tolerance)
        {
            this.tolerance = tolerance;
        }

        public PartConversionResult CreatePartsFromRhinoCurveObjects(List<CurveObject> rhinoCurveObjects, bool partsFromActiveLayerOnly, RhinoDoc doc)
        {
            // Reads RhinoDoc.ActiveDoc rather than the doc argument, so the tolerance follows
            // whichever document is active when this runs.
            tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
            // Curves in exactly one group contribute only their group index; curves in no group or
            // in several groups are converted one by one.
            var (groupIndices, singleCurveObjects) = GetGroupIndicesAndSingleObjects(rhinoCurveObjects);
            var conversionResult = new PartConversionResult();

            if (groupIndices != null && groupIndices.Count > 0)
            {
                CreatePartsFromGroupIds(groupIndices, partsFromActiveLayerOnly, doc, conversionResult);
            }

            if (singleCurveObjects != null && singleCurveObjects.Count > 0)
            {
                CreatePartsFromSingleObjects(singleCurveObjects, partsFromActiveLayerOnly, doc, conversionResult);
            }

            return conversionResult;
        }

        /// <summary>
        /// Builds planar breps from all ungrouped curves in a single call, makes one part per brep,
        /// and links each part to the curve objects that score highest against it.
        /// </summary>
        private void CreatePartsFromSingleObjects(
            List<CurveObject> allPartObjects, 
            bool partsFromActiveLayerOnly, 
            RhinoDoc doc,
            PartConversionResult conversionResult)
        {
            var allowedCurveObjects = partsFromActiveLayerOnly 
                ? allPartObjects.FindAll(o => o.Attributes.LayerIndex == doc.Layers.CurrentLayerIndex) 
                : allPartObjects;

            int numOpenCurves = CountOpenCurves(allowedCurveObjects);
            if (numOpenCurves > 0)
            {
                RhinoApp.WriteLine($"Found {numOpenCurves} open curves. This might lead to problems.");
            }

            var uniqueCurveObjects = GetUniqueCurveObjects(allowedCurveObjects);
            // The mapping keys are fresh projections, not the curves handed to CreatePlanarBreps,
            // so breps are matched to curve objects by intersection rather than by identity.
            var planarCurveDic = CreatePlanarCurveMapping(allPartObjects);
            // No face at all (only open curves, or none left by the layer filter) gives no part.
            var breps = Brep.CreatePlanarBreps(ToPlanarCurves(uniqueCurveObjects), tolerance) ?? new Brep[0];
            
            var breps2Curves = FindOriginalCurvesForBreps(breps, planarCurveDic);
            
            foreach (Brep brep in breps)
            {
                // A null geometry drops this brep entirely: it gets neither a part nor an entry in
                // GeometryBreps.
                var partGeometry = NestingUtilities.ConvertBrepToPartGeometry(brep, MERGE_THRESHOLD);
                if (partGeometry == null)
                {
                    Console.WriteLine("Error: Some PartGeometry could not be created. Ignoring it in nesting.");
                    continue;
                }

                var part = new Part { ScopeId = Guid.NewGuid().ToString(), Geometry = partGeometry };
                
                conversionResult.GeometryBreps.Add(brep);
                // Every brep is a key of breps2Curves, so this lookup cannot miss; the list is
                // empty when no curve scored best on this brep.
                conversionResult.PartMapping.Add(part, breps2Curves[brep]);
            }
        }

        /// <summary>
        /// For each projected curve this keeps the one brep with the highest intersection score,
        /// then inverts that into brep-to-curve-object lists, so each curve object lands under at
        /// most one brep.
        /// </summary>
        private Dictionary<Brep, List<CurveObject>> FindOriginalCurvesForBreps(Brep[] breps, Dictionary<Curve, CurveObject> planarCurvesToSelectedObjects)
        {
            List<Curve> planarPartCurves = new List<Curve>(planarCurvesToSelectedObjects.Keys);
            Dictionary<CurveObject, Tuple<Brep, int>> curveObjToBrepWithScore = new Dictionary<CurveObject, Tuple<Brep, int>>();
            foreach (Brep brep in breps)
            {
                // The hole-free copy is the outline used for open curves; 0.1 is passed as the
                // hole-removal tolerance whatever the model tolerance is.
                Brep outerPureBrep = brep.DuplicateBrep().RemoveHoles(0.1);
                

                foreach (Curve curve in planarPartCurves)
                {
                    Brep targetBrep = curve.IsClosed ? brep : outerPureBrep;
                    int score = GetIntersectionScore(curve, targetBrep);
                    CurveObject originalCurveObject = planarCurvesToSelectedObjects[curve];
                    // Example: a curve scoring 4 on the first brep and 6 on the second ends under
                    // the second; a third brep that also scores 6 does not replace it, because
                    // only a strictly higher score wins.
                    UpdateIntersectionScore(curveObjToBrepWithScore, originalCurveObject, score, brep);
                }
            }
            return breps.ToDictionary(brep => brep, 
                      brep => curveObjToBrepWithScore
                                  .Where(dic => dic.Value.Item1==brep)
                                  .Select(dic => dic.Key)
                                  .ToList());
        }

        /// <summary>
        /// The first score seen for a curve object is stored even when it is zero, so a curve that
        /// touches no brep stays assigned to the first brep examined.
        /// </summary>
        private void UpdateIntersectionScore(Dictionary<CurveObject, Tuple<Brep, int>> curveObjToBrepWithScore, CurveObject originalCurveObject, int score, Brep brep)
        {
            if (curveObjToBrepWithScore.TryGetValue(originalCurveObject, out var existingValue))
            {
                if (score > existingValue.Item2)
                {
                    curveObjToBrepWithScore[originalCurveObject] = new Tuple<Brep, int>(brep, score);
                }
            }
            else
            {
                curveObjToBrepWithScore.Add(originalCurveObject, new Tuple<Brep, int>(brep, score));
            }
        }

        /// <summary>
        /// The score is the number of overlap curves plus intersection points, and a failed
        /// intersection call counts as 0; for example, two crossing points and one overlap segment
        /// score 3.
        /// </summary>
        private int GetIntersectionScore(Curve curve, Brep brep)
        {
            int score = 0;
            if (Intersection.CurveBrep(curve, brep, tolerance, out var overlap, out var points))
            {
                if (overlap.Length != 0 || points.Length != 0)
                {
                    score = overlap.Length + points.Length;
                }
            }
            return score;
        }

        /// <summary>
        /// Each group yields at most one part, built from its outer region; the part maps to every
        /// curve member of the group, including unselected members and members on other layers.
        /// </summary>
        private void CreatePartsFromGroupIds(
            HashSet<int> groupIndices, 
            bool partsFromActiveLayerOnly, 
            RhinoDoc doc,
            PartConversionResult conversionResult)
        {
            foreach (int groupId in groupIndices)
            {
                var groupCurveObjects = doc
                    .Groups.GroupMembers(groupId)
                    .Where(o => o is CurveObject)                       // remove all objects that are not CurveObject
                    .Cast<CurveObject>()                                // cast to CurveObject
                    .ToList();
                
                var allowedCurveObjects = partsFromActiveLayerOnly 
                ? groupCurveObjects.FindAll(o => o.Attributes.LayerIndex == doc.Layers.CurrentLayerIndex) 
                : groupCurveObjects;

                // Unlike single curves, group curves are neither deduplicated nor checked for
                // openness before the breps are built.
                var breps = Brep.CreatePlanarBreps(ToPlanarCurves(allowedCurveObjects), tolerance) ?? new Brep[0];
                // With several regions (or none) the outer one has to be picked; a null result
                // skips the group with a message.
                Brep outerBrep = breps.Length == 1
                    ? breps[0]
                    : NestingUtilities.GetOuterBrep(breps, tolerance);
                if (outerBrep == null)
                {
                    RhinoApp.WriteLine("Could not parse part from group. Make sure your group has only one single outer curve.");
                    continue;
                }
                
                var curveObjectList = groupCurveObjects.ToList();
                var partGeometry = NestingUtilities.ConvertBrepToPartGeometry(outerBrep, MERGE_THRESHOLD);
                if (partGeometry == null)
                {
                    Console.WriteLine("Error: Some PartGeometry could not be created. Ignoring it in nesting.");
                    continue;
                }
                var part = new Part { ScopeId = Guid.NewGuid().ToString(), Geometry = partGeometry };
            
                // Only the chosen outer brep is stored; any other regions built from the group are
                // dropped.
                conversionResult.GeometryBreps.Add(outerBrep);
                conversionResult.PartMapping.Add(part, curveObjectList);
            }
        }
        
        /// <summary>
        /// A group index is collected once however many of its members were selected, so each group
        /// is converted once.
        /// </summary>
        private Tuple<HashSet<int>,List<CurveObject>> GetGroupIndicesAndSingleObjects(List<CurveObject> userSelectedParts)
        {
            var groupIndices = new HashSet<int>();
            var singleCurveObjects = new List<CurveObject>();
            foreach (var selectedCurve in userSelectedParts)
            {
                int[] groups = selectedCurve.GetGroupList();
                // This is true only for a non-null list with exactly one entry, so a curve in two
                // groups counts as single.
                bool inSingleGroup = !(groups == null || groups.Count() != 1);
                if (!inSingleGroup)
                {
                    singleCurveObjects.Add(selectedCurve);
                    continue;
                }
                
                foreach (var group in groups)
                {
                    groupIndices.Add(group);
                }
            }

            return Tuple.Create(groupIndices, singleCurveObjects);
        }
        
        /// <summary>
        /// Removes all identical curve objects from the list.
        /// Identical curve objects result in artifacts during conversion.
        /// </summary>
        /// <param name="curveObjects"></param>
        /// <returns>All unique curveObjects</returns>
        private static List<CurveObject> GetUniqueCurveObjects(List<CurveObject> curveObjects)
        {
            // Each item is compared with all earlier ones, dropped duplicates included; for [a, b,
            // a2] where a2 equals a, the result is [a, b] and the count is 1.
            var uniqueCurveObjects = new List<CurveObject>();
            var numDuplicatesFound = 0;

            for (var i = 0; i < curveObjects.Count; i++)
            {
                var isDuplicate = false;
                var curveObject = curveObjects[i];
                for (var j = 0; j < i; j++)
                {
                    var comparedCurveObject = curveObjects[j];
                    if (GeometryBase.GeometryEquals(curveObject.Geometry, comparedCurveObject.Geometry))
                    {
                        isDuplicate = true;
                    }
                }

                if (isDuplicate)
                {
                    numDuplicatesFound++;
                    continue;
                }
                uniqueCurveObjects.Add(curveObject);
            }

            Console.WriteLine($"{numDuplicatesFound} duplicates found.");
            return uniqueCurveObjects;
        }

        private List<List<Brep>> GroupOverlappingBreps(Brep[] breps)
        {
            var groupedBreps = new List<List<Brep>>();
            var singleBreps = new List<Brep>();
            foreach (Brep brep in breps)
            {
                if (singleBreps.Contains(brep)) continue;
                singleBreps.Add(brep);

                var singleBrepList = new List<Brep> { brep };
                foreach (Brep compareBrep in breps)
                {
                    if (brep != compareBrep)
                    {
                        if (Intersection.BrepBrep(brep, compareBrep, tolerance, out var overlap, out var points))
                        {
                            if (overlap.Length != 0 || points.Length != 0)
                            {
                                singleBreps.Add(compareBrep);
                                singleBrepList.Add(compareBrep);
                            }
                        }
                    }
                }
                groupedBreps.Add(singleBrepList);
            }

            return groupedBreps;
        }
        
        /// <summary>
        /// The count is taken on the projected curves, so closedness is judged after projection
        /// onto world XY.
        /// </summary>
        private int CountOpenCurves(List<CurveObject> curveObjects)
        {
            return ToPlanarCurves(curveObjects).Count(curve => !curve.IsClosed);
        }
        
        /// <summary>
        /// Each projected curve is keyed to the object at the same position in the input list,
        /// which relies on the projection keeping list order.
        /// </summary>
        private Dictionary<Curve, CurveObject> CreatePlanarCurveMapping(List<CurveObject> curveObjects)
        {
            var mapping = new Dictionary<Curve, CurveObject>();
            var planarCurves = ToPlanarCurves(curveObjects).ToList();
            
            foreach (var planarCurve in planarCurves)
            {
                mapping.Add(planarCurve, curveObjects[planarCurves.IndexOf(planarCurve)]);
            }
            
            return mapping;
        }
        
        /// <summary>
        /// The projection is lazy: each enumeration projects every curve again and yields new curve
        /// instances.
        /// </summary>
        private IEnumerable<Curve> ToPlanarCurves(IEnumerable<CurveObject> curveObjects)
        {
            return curveObjects.Select(o => Curve.ProjectToPlane(o.CurveGeometry, Plane.WorldXY));
        }
        
    }
}
