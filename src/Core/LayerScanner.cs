/*
 * Walks the layer subtree below a named top-level layer and turns it into a ScanResult of
 * quantities and warnings. Scan finds that top-level layer, gathers its non-deleted descendants
 * depth-first, and splits them into layers that have child layers and layers that don't. Objects
 * sitting directly on layers with children only produce warnings. Objects on childless layers are
 * sorted into points, curves, single-face surfaces, closed polysurfaces and open polysurfaces, and
 * are measured in meters, square meters and cubic meters. Per-layer rows are summed into document
 * totals, and every output list is sorted by full path before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DrataNex.Core
{
    /// <summary>
    /// Scans a Rhino document for the DrataNex master layer subtree and produces:
    /// - Leaf-layer aggregates (child layer rows) with geometric units (points, curve m, surface m2, solid m3)
    /// - Open polysurface warnings (surfaces with multiple faces, not solid)
    /// - Parent-layer object warnings (objects directly on layers that have at least one child layer)
    /// </summary>
    public static class LayerScanner
    {
        /// <summary>
        /// Always returns a result object. A null document or an absent master layer both leave
        /// MasterLayerFound false with empty lists and zero totals.
        /// </summary>
        public static ScanResult Scan(RhinoDoc doc, string masterLayerName)
        {
            var result = new ScanResult
            {
                MasterLayerName = masterLayerName
            };

            if (doc == null) return result;

            // The lookup is case-insensitive and considers top-level layers only, so a nested
            // layer with the same name is never treated as the master.
            Layer masterLayer = FindTopLevelLayerByName(doc, masterLayerName);
            if (masterLayer == null)
            {
                result.MasterLayerFound = false;
                return result;
            }

            result.MasterLayerFound = true;

            // Collect all descendant layers BELOW master (excluding master itself)
            List<Layer> descendantLayers = GetAllDescendantLayers(doc, masterLayer.Id);

            // Categorize descendants: parent (has child layers) vs leaf (no child layers)
            var parentLayers = new List<Layer>();
            var leafLayers = new List<Layer>();

            // The master layer is not in descendantLayers, so objects placed directly on it are
            // neither measured nor warned about.
            foreach (var lyr in descendantLayers)
            {
                if (lyr == null || lyr.IsDeleted) continue;

                // A layer whose only children are deleted counts as a leaf, because
                // HasAnyChildLayer skips deleted layers.
                bool hasChild = HasAnyChildLayer(doc, lyr.Id);
                if (hasChild) parentLayers.Add(lyr);
                else leafLayers.Add(lyr);
            }

            // Parent-layer warnings: objects directly on parent layers
            foreach (var p in parentLayers)
            {
                // Objects on parent layers are reported only. They never enter any row or total.
                int count = CountObjectsOnExactLayer(doc, p);
                if (count > 0)
                {
                    result.ParentLayerWarnings.Add(new ParentLayerObjectsWarning
                    {
                        ParentLayerFullPath = p.FullPath,
                        ObjectsOnParentLayer = count
                    });
                }
            }

            // Convert model units to meters for quantities
            double unitScaleToMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            // The unit scale is squared for area and cubed for volume. For example, a model in
            // millimeters gives 0.001, so area uses 1e-6 and volume uses 1e-9, and 2,000,000 mm²
            // becomes 2 m².
            double areaUnitScaleToM2 = unitScaleToMeters * unitScaleToMeters;
            double volUnitScaleToM3 = areaUnitScaleToM2 * unitScaleToMeters;

            // Leaf layers → aggregate geometry
            foreach (var leaf in leafLayers)
            {
                var row = new LayerRow
                {
                    LayerFullPath = leaf.FullPath,
                    LayerDisplayName = ToChildDisplayName(leaf.FullPath, masterLayerName)
                };

                // A layer with no objects still gets an all-zero row, which is added below.
                var objs = doc.Objects.FindByLayer(leaf);
                if (objs != null)
                {
                    foreach (var ro in objs)
                    {
                        if (ro == null) continue;

                        GeometryBase geom = ro.Geometry;
                        if (geom == null) continue;

                        // Points: count only, do not include in curve length
                        if (geom is Point)
                        {
                            // For points, both counters rise together, so they stay equal.
                            row.PointObjects += 1;
                            row.PointsCount += 1;
                            continue;
                        }

                        // Curves: add length to total curve meters only
                        Curve curve = geom as Curve;
                        if (curve != null)
                        {
                            row.CurveObjects += 1;

                            double len = 0.0;
                            // If reading the length throws, the curve is still counted but adds
                            // zero length. For example, 2500 model units in millimeters adds 2.5
                            // m.
                            try { len = curve.GetLength(); } catch { }

                            row.CurveLengthMeters += len * unitScaleToMeters;
                            continue;
                        }

                        // Surfaces / Solids / Open polysurfaces:
                        Brep br = null;

                        if (geom is Brep b)
                        {
                            br = b;
                        }
                        else if (geom is Extrusion e)
                        {
                            // An extrusion is converted to a Brep so it goes through the same
                            // face-count rules as a Brep.
                            br = e.ToBrep();
                        }

                        // Geometry that is not a point, curve, Brep or extrusion, such as a mesh,
                        // leaves br null and adds nothing.
                        if (br != null)
                        {
                            int faceCount = (br.Faces == null) ? 0 : br.Faces.Count;

                            // Exactly one face means a surface, measured by area only. A failed or
                            // null area calculation adds zero but still counts the object.
                            if (faceCount == 1)
                            {
                                row.SurfaceObjects += 1;

                                double area = 0.0;
                                try
                                {
                                    var amp = AreaMassProperties.Compute(br);
                                    if (amp != null) area = amp.Area;
                                }
                                catch { }

                                row.SurfaceAreaSquareMeters += (area * areaUnitScaleToM2);
                                continue;
                            }

                            // A Brep with zero faces falls through both branches and is not
                            // counted at all.
                            if (faceCount > 1)
                            {
                                // A multi-face Brep that is closed gets a volume. An open one is
                                // only counted and adds no area to any total.
                                if (br.IsSolid)
                                {
                                    row.SolidObjects += 1;

                                    double volume = 0.0;
                                    try
                                    {
                                        var vmp = VolumeMassProperties.Compute(br);
                                        if (vmp != null) volume = vmp.Volume;
                                    }
                                    catch { }

                                    row.SolidVolumeCubicMeters += (volume * volUnitScaleToM3);
                                }
                                else
                                {
                                    row.OpenPolysurfaceObjects += 1;
                                }
                            }
                        }
                    }
                }

                // Totals are accumulated from the rows after each leaf is finished, so a row and
                // its share of the totals always agree.
                result.LeafLayerRows.Add(row);

                // Add to totals
                result.TotalPoints += row.PointsCount;
                result.TotalCurveMeters += row.CurveLengthMeters;
                result.TotalSurfaceSquareMeters += row.SurfaceAreaSquareMeters;
                result.TotalSolidCubicMeters += row.SolidVolumeCubicMeters;

                // Open polysurface warnings per leaf layer
                if (row.OpenPolysurfaceObjects > 0)
                {
                    // At most one warning is made per leaf layer, and it carries that layer's
                    // count of open polysurfaces.
                    result.OpenPolysurfaceWarnings.Add(new OpenPolysurfaceWarning
                    {
                        LayerFullPath = row.LayerFullPath,
                        OpenPolysurfaces = row.OpenPolysurfaceObjects
                    });
                }
            }

            // Sort outputs for stable UI
            result.LeafLayerRows.Sort((a, b) => string.Compare(a.LayerFullPath, b.LayerFullPath, StringComparison.OrdinalIgnoreCase));
            result.ParentLayerWarnings.Sort((a, b) => string.Compare(a.ParentLayerFullPath, b.ParentLayerFullPath, StringComparison.OrdinalIgnoreCase));
            result.OpenPolysurfaceWarnings.Sort((a, b) => string.Compare(a.LayerFullPath, b.LayerFullPath, StringComparison.OrdinalIgnoreCase));

            return result;
        }

        /// <summary>
        /// Strips the master prefix case-insensitively. For example, with master "DrataNex", the
        /// path "dratanex:Walls" becomes "Walls". A blank path gives an empty string, a blank
        /// master returns the path unchanged, and paths outside the master come back as they are.
        /// </summary>
        private static string ToChildDisplayName(string fullPath, string masterName)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) return "";
            if (string.IsNullOrWhiteSpace(masterName)) return fullPath;

            // Expected: "dratanex::SubLayer::Child" -> "SubLayer::Child"
            // If delimiter is "::" then master prefix is "dratanex::"
            string doubleColonPrefix = masterName + "::";
            string singleColonPrefix = masterName + ":";

            if (fullPath.StartsWith(doubleColonPrefix, StringComparison.OrdinalIgnoreCase))
                return fullPath.Substring(doubleColonPrefix.Length);

            if (fullPath.StartsWith(singleColonPrefix, StringComparison.OrdinalIgnoreCase))
                return fullPath.Substring(singleColonPrefix.Length).TrimStart(':');

            // Fallback: if full path equals master
            if (string.Equals(fullPath, masterName, StringComparison.OrdinalIgnoreCase))
                return masterName;

            return fullPath;
        }

        /// <summary>
        /// Returns the first matching top-level layer in layer-table order, comparing Name and then
        /// FullPath without regard to case. It returns null when nothing matches.
        /// </summary>
        private static Layer FindTopLevelLayerByName(RhinoDoc doc, string name)
        {
            foreach (var lyr in doc.Layers)
            {
                if (lyr == null || lyr.IsDeleted) continue;

                // Top-level: parent = Empty
                if (lyr.ParentLayerId != Guid.Empty) continue;

                if (string.Equals(lyr.Name, name, StringComparison.OrdinalIgnoreCase))
                    return lyr;

                // Sometimes Name is leaf-only; FullPath includes hierarchy too
                if (string.Equals(lyr.FullPath, name, StringComparison.OrdinalIgnoreCase))
                    return lyr;
            }

            return null;
        }

        /// <summary>
        /// Performs an iterative depth-first walk using an explicit stack, excluding the start
        /// layer itself. Every call to GetDirectChildLayers scans the whole layer table, so the
        /// cost grows with the layer count times the subtree size.
        /// </summary>
        private static List<Layer> GetAllDescendantLayers(RhinoDoc doc, Guid masterLayerId)
        {
            var all = new List<Layer>();
            var stack = new Stack<Guid>();

            // Start from direct children of master
            var directChildren = GetDirectChildLayers(doc, masterLayerId);
            foreach (var c in directChildren) stack.Push(c.Id);

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                var lyr = doc.Layers.FindId(current);
                // Ids that no longer resolve, or that point to deleted layers, are skipped along
                // with their subtrees.
                if (lyr == null || lyr.IsDeleted) continue;

                all.Add(lyr);

                var children = GetDirectChildLayers(doc, lyr.Id);
                foreach (var c in children) stack.Push(c.Id);
            }

            return all;
        }

        /// <summary>
        /// Finds children by scanning every layer for a matching ParentLayerId. Deleted layers are
        /// excluded.
        /// </summary>
        private static List<Layer> GetDirectChildLayers(RhinoDoc doc, Guid parentLayerId)
        {
            var children = new List<Layer>();
            foreach (var lyr in doc.Layers)
            {
                if (lyr == null || lyr.IsDeleted) continue;
                if (lyr.ParentLayerId == parentLayerId)
                    children.Add(lyr);
            }
            return children;
        }

        /// <summary>
        /// Stops at the first non-deleted layer whose parent id matches.
        /// </summary>
        private static bool HasAnyChildLayer(RhinoDoc doc, Guid parentLayerId)
        {
            foreach (var lyr in doc.Layers)
            {
                if (lyr == null || lyr.IsDeleted) continue;
                if (lyr.ParentLayerId == parentLayerId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A null result or an exception gives 0, and a count of 0 produces no parent-layer
        /// warning.
        /// </summary>
        private static int CountObjectsOnExactLayer(RhinoDoc doc, Layer layer)
        {
            try
            {
                var objs = doc.Objects.FindByLayer(layer);
                return (objs == null) ? 0 : objs.Length;
            }
            catch
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Holds one row per leaf layer: object counts by kind, plus quantities already converted to
    /// meters.
    /// </summary>
    public sealed class LayerRow
    {
        public string LayerFullPath { get; set; } = "";
        public string LayerDisplayName { get; set; } = "";

        public int PointObjects { get; set; }
        public int CurveObjects { get; set; }
        public int SurfaceObjects { get; set; }
        public int SolidObjects { get; set; }
        public int OpenPolysurfaceObjects { get; set; }

        public int PointsCount { get; set; }          // count of Point geometry objects
        public double CurveLengthMeters { get; set; } // sum of curve lengths in meters

        public double SurfaceAreaSquareMeters { get; set; }
        public double SolidVolumeCubicMeters { get; set; }

        /// <summary>
        /// Returns the same value as OpenPolysurfaceObjects.
        /// </summary>
        public int OpenPolysurfaceCount => OpenPolysurfaceObjects;
    }

    public sealed class ParentLayerObjectsWarning
    {
        public string ParentLayerFullPath { get; set; } = "";
        public int ObjectsOnParentLayer { get; set; }
    }

    public sealed class OpenPolysurfaceWarning
    {
        public string LayerFullPath { get; set; } = "";
        public int OpenPolysurfaces { get; set; }
    }

    /// <summary>
    /// Holds the scan output. The totals are sums over LeafLayerRows, and the two warning lists are
    /// kept sorted by path.
    /// </summary>
    public sealed class ScanResult
    {
        /// <summary>
        /// Scan always replaces this default with the name it was given.
        /// </summary>
        public string MasterLayerName { get; set; } = "dratanex";
        public bool MasterLayerFound { get; set; }

        public List<LayerRow> LeafLayerRows { get; set; } = new List<LayerRow>();

        public List<ParentLayerObjectsWarning> ParentLayerWarnings { get; set; } = new List<ParentLayerObjectsWarning>();
        public List<OpenPolysurfaceWarning> OpenPolysurfaceWarnings { get; set; } = new List<OpenPolysurfaceWarning>();

        public int TotalPoints { get; set; }
        public double TotalCurveMeters { get; set; }

        public double TotalSurfaceSquareMeters { get; set; }
        public double TotalSolidCubicMeters { get; set; }

        /// <summary>
        /// Both flags are derived from the warning lists, so they cannot disagree with them.
        /// </summary>
        public bool HasAnyOpenPolysurfaces => OpenPolysurfaceWarnings.Count > 0;
        public bool HasAnyParentLayerObjects => ParentLayerWarnings.Count > 0;
    }
}
