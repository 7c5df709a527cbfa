/*
 * xUnit checks of PrjProjection against hand-derived values: a UTM zone 33N round trip, the
 * two-step route to the web map, where the datum shift lands, BypassXYZ, unit reading with
 * ForceMeter, and the open, rebuild and close states. Definitions are assembled from shared string
 * pieces, and Near compares both coordinates to a chosen number of decimals.
 */
namespace LANNOLOR.MapSuite.Core.Tests {
  using System;
  using ThinkGeo.MapSuite.Core;
  using Xunit;

  public class PrjProjectionTests {
    private const string Degree = "PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.0174532925199433]]";
    private const string Wgs84 = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137,298.257223563]]," + Degree;
    private const string Clarke1866 = "GEOGCS[\"GCS_North_American_1927\",DATUM[\"D_North_American_1927\",SPHEROID[\"Clarke_1866\",6378206.4,294.9786982]]," + Degree;
    private const double R = 6378137;

    /// <summary>
    /// The false easting is divided by the factor so that it stays 500000 m in any unit, and the
    /// unit goes last so that it is the one ReadUnit finds.
    /// </summary>
    private static string Utm33(string unit, double factor) {
      return ("PROJCS[\"UTM_Zone_33N\"," + Wgs84 + ",PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\"," + (500000 / factor)
        + "],PARAMETER[\"False_Northing\",0],PARAMETER[\"Central_Meridian\",15],PARAMETER[\"Scale_Factor\",0.9996],PARAMETER[\"Latitude_Of_Origin\",0],UNIT[\"" + unit + "\"," + factor + "]]");
    }

    private static void Near(double x, double y, Vertex v, int digits) {
      Assert.Equal(x, v.X, digits);
      Assert.Equal(y, v.Y, digits);
    }

    [Fact]
    public void ConvertsInternalToExternalAndBack() {
      PrjProjection projection = new PrjProjection(Utm33("Meter", 1), Wgs84);
      projection.Open();
      // Easting 500000 on the equator lies on the central meridian, so the result is longitude 15
      // and latitude 0.
      Near(15, 0, projection.ConvertToExternalProjection(500000, 0), 9);
      Vertex lonLat = projection.ConvertToExternalProjection(400000, 5000000);
      Near(400000, 5000000, projection.ConvertToInternalProjection(lonLat.X, lonLat.Y), 4);
    }

    [Fact]
    public void ConvertsToWebMapViaWgs84() {
      PrjProjection projection = new PrjProjection(Wgs84, PrjProjection.GetGoogleMapParametersString());
      projection.Open();
      Vertex meters = projection.ConvertToExternalProjection(10, 55);
      // Spherical Mercator uses x = R·λ and y = R·ln tan(π/4 + φ/2), and 55·π/360 is half of 55°
      // in radians.
      Near(R * 10 * Math.PI / 180, R * Math.Log(Math.Tan(Math.PI / 4 + 55 * Math.PI / 360)), meters, 4);
      Near(10, 55, projection.ConvertToInternalProjection(meters.X, meters.Y), 9);
    }

    [Fact]
    public void AppliesDatumShiftOfInternalDefinition() {
      // Moving the point (a, 0, 0) by 1000 m along Y gives (a, 1000, 0), whose longitude is
      // atan2(1000, a) ≈ 0.00898°.
      double shifted = Math.Atan2(1000, 6378206.4) * 180 / Math.PI;
      PrjProjection projection = new PrjProjection(Clarke1866, Wgs84);
      projection.SetDatumShift(0, 1000, 0);
      projection.Open();
      Near(shifted, 0, projection.ConvertToExternalProjection(0, 0), 9);
      // Going back, WGS84 (0, 0) is (R, 0, 0) and removing the shift makes Y −1000.
      Near(Math.Atan2(-1000, R) * 180 / Math.PI, 0, projection.ConvertToInternalProjection(0, 0), 9);
      projection.SetDatumShift(0, 0, 0, 0, 0, 1, 0);
      projection.Open();
      // A rotation of one arc-second about Z moves the equator point by 1/3600 of a degree in
      // longitude.
      Near(1.0 / 3600, 0, projection.ConvertToExternalProjection(0, 0), 9);
      projection.SetDatumShift(0, 1000, 0);
      projection.Open();
      // Reopening with three parameters leaves no rotation behind from the seven-parameter shift.
      Near(shifted, 0, projection.ConvertToExternalProjection(0, 0), 9);
    }

    [Fact]
    public void BypassXYZKeepsGeographicCoordinates() {
      PrjProjection projection = new PrjProjection(Clarke1866, Wgs84);
      projection.Open();
      // The Clarke 1866 and WGS84 ellipsoids differ, so latitude 45 changes even with no shift.
      Assert.NotEqual(45, projection.ConvertToExternalProjection(10, 45).Y, 4);
      projection.BypassXYZ = true;
      // Setting BypassXYZ after Open takes effect on the next conversion without another Open.
      Vertex v = projection.ConvertToExternalProjection(10, 45);
      Assert.Equal((10.0, 45.0), (v.X, v.Y));
    }

    [Fact]
    public void ReadsUnitAndForcesMeters() {
      PrjProjection projection = new PrjProjection(Utm33("Foot_US", 0.3048006096012192), Wgs84);
      projection.Open();
      Assert.Equal(("Foot_US", 0.3048006096012192), (projection.Unit_Internal, projection.SIConversionFactor_Internal));
      projection.ForceMeter_Internal = true;
      // 500000 m divided by 0.3048006096012192 is 1640416.67 ft, which is the false easting, so
      // the longitude is 15.
      Near(15, 0, projection.ConvertToExternalProjection(500000, 0), 9);
    }

    [Fact]
    public void OpensRebuildsAndCloses() {
      PrjProjection projection = new PrjProjection(Utm33("Meter", 1), Wgs84);
      projection.Open();
      Assert.True(projection.IsOpen);
      // Changing a definition closes the projection, and the next conversion reopens it.
      projection.ExternalProjectionParametersString = PrjProjection.GetGoogleMapParametersString();
      Assert.False(projection.IsOpen);
      // The reopened projection takes the web map route, so longitude 15 on the equator gives x =
      // R·15·π/180 and y = 0.
      Near(R * 15 * Math.PI / 180, 0, projection.ConvertToExternalProjection(500000, 0), 4);
      Assert.True(projection.IsOpen);
      projection.Close();
      Assert.False(projection.IsOpen);
      // Identical definitions need no reprojection, so the datum shift is ignored and the point
      // comes back unchanged, even without Open.
      PrjProjection same = new PrjProjection(Clarke1866, Clarke1866);
      same.SetDatumShift(0, 1000, 0);
      Vertex passed = same.ConvertToExternalProjection(123.4, 5.6);
      Assert.Equal((123.4, 5.6), (passed.X, passed.Y));
      // A projection built with no definitions fails on Open.
      Assert.ThrowsAny<Exception>(() => new PrjProjection().Open());
    }
  }
}
