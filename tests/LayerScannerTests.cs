/*
 * Checks LayerScanner.Scan on a millimetre model written by Models.Write. The first test covers
 * which layers under the master layer become rows, their quantities in metres, the totals and the
 * warnings. The second covers the empty result when the master layer or the document is missing.
 */
using System.Linq;
using DrataNex.Core;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace DrataNex.Tests
{
  public class LayerScannerTests
  {
    [Fact]
    public void ScanListsLeafLayersInMetresWithWarnings()
    {
      var model = Models.Write((file, on) =>
      {
        // A point placed directly on a parent layer only raises the parent-layer warning.
        file.Objects.AddPoint(new Point3d(0, 0, 0), on("DrataNex::Structure"));
        file.Objects.AddPoint(new Point3d(1, 0, 0), on("DrataNex::Structure::Points"));
        file.Objects.AddPoint(new Point3d(2, 0, 0), on("DrataNex::Structure::Points"));
        // A 3000 by 4000 mm line is 5 m long, as in a 3-4-5 triangle.
        file.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(3000, 4000, 0), on("DrataNex::Structure::Lines"));
        // 1000 mm plus 3000 mm gives 4 m across the kink.
        file.Objects.AddPolyline(new[] { new Point3d(0, 0, 0), new Point3d(1000, 0, 0), new Point3d(1000, 3000, 0) }, on("DrataNex::Structure::Kinked"));
        file.Objects.AddBrep(Brep.CreateFromSurface(new PlaneSurface(Plane.WorldXY, new Interval(0, 2000), new Interval(0, 3000))), on("DrataNex::Envelope::Slab"));
        // The box and the extrusion are both 1 by 2 by 3 m, so 6 m³ each.
        file.Objects.AddBrep(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 2000, 3000)), on("DrataNex::Envelope::Box"));
        file.Objects.AddExtrusion(Extrusion.Create(new Rectangle3d(Plane.WorldXY, 1000, 2000).ToNurbsCurve(), 3000, true), on("DrataNex::Envelope::Extrusion"));
        var open = Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000));
        open.Faces.RemoveAt(5);
        file.Objects.AddBrep(open, on("DrataNex::Envelope::Open"));
        // Creates the layer with no objects; it still gets a row.
        on("DrataNex::Envelope::Empty");
        // This point is outside the master layer, so it appears in no row or total.
        file.Objects.AddPoint(new Point3d(0, 0, 0), on("Other::Points"));
      });

      // The layers are named "DrataNex" but "dratanex" is asked for, so the name matches
      // regardless of case.
      var scan = LayerScanner.Scan(RhinoDoc.OpenHeadless(model), "dratanex");

      Assert.True(scan.MasterLayerFound);
      // Rows are the leaf layers' paths below the master layer, in sorted order; parent layers get
      // no row.
      Assert.Equal(
        new[] { "Envelope::Box", "Envelope::Empty", "Envelope::Extrusion", "Envelope::Open", "Envelope::Slab", "Structure::Kinked", "Structure::Lines", "Structure::Points" },
        scan.LeafLayerRows.Select(r => r.LayerDisplayName));
      var rows = scan.LeafLayerRows.ToDictionary(r => r.LayerDisplayName);

      Assert.Equal(1, rows["Envelope::Box"].SolidObjects);
      Assert.Equal(6.0, rows["Envelope::Box"].SolidVolumeCubicMeters, 6);
      Assert.Equal(1, rows["Envelope::Extrusion"].SolidObjects);
      Assert.Equal(6.0, rows["Envelope::Extrusion"].SolidVolumeCubicMeters, 6);
      Assert.Equal(1, rows["Envelope::Slab"].SurfaceObjects);
      Assert.Equal(6.0, rows["Envelope::Slab"].SurfaceAreaSquareMeters, 6);
      Assert.Equal(1, rows["Structure::Lines"].CurveObjects);
      Assert.Equal(5.0, rows["Structure::Lines"].CurveLengthMeters, 6);
      Assert.Equal(4.0, rows["Structure::Kinked"].CurveLengthMeters, 6);
      Assert.Equal(2, rows["Structure::Points"].PointsCount);
      Assert.Equal(1, rows["Envelope::Open"].OpenPolysurfaceObjects);
      Assert.Equal(0.0, rows["Envelope::Open"].SolidVolumeCubicMeters);
      Assert.Equal(0, rows["Envelope::Empty"].PointObjects + rows["Envelope::Empty"].SolidObjects);

      Assert.Equal(2, scan.TotalPoints);
      // Totals are 5 + 4 = 9 m of curves and 6 + 6 = 12 m³ of solids; the open box adds no volume.
      Assert.Equal(9.0, scan.TotalCurveMeters, 6);
      Assert.Equal(6.0, scan.TotalSurfaceSquareMeters, 6);
      Assert.Equal(12.0, scan.TotalSolidCubicMeters, 6);

      var parent = Assert.Single(scan.ParentLayerWarnings);
      Assert.Equal(("DrataNex::Structure", 1), (parent.ParentLayerFullPath, parent.ObjectsOnParentLayer));
      var open = Assert.Single(scan.OpenPolysurfaceWarnings);
      Assert.Equal(("DrataNex::Envelope::Open", 1), (open.LayerFullPath, open.OpenPolysurfaces));
    }

    [Fact]
    public void MissingMasterLayerOrDocumentGivesEmptyResult()
    {
      // "dratanex" exists only as a child of Structure, and this counts as not found.
      var model = Models.Write((file, on) => file.Objects.AddPoint(new Point3d(0, 0, 0), on("Structure::dratanex")));

      var missing = LayerScanner.Scan(RhinoDoc.OpenHeadless(model), "dratanex");
      var none = LayerScanner.Scan(null, "dratanex");

      foreach (var scan in new[] { missing, none })
      {
        Assert.False(scan.MasterLayerFound);
        Assert.Empty(scan.LeafLayerRows);
        Assert.Empty(scan.ParentLayerWarnings);
        Assert.Equal(0, scan.TotalPoints);
      }
    }
  }
}
