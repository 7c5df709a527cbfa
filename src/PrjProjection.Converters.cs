/*
 * Builds datum converters between an internal and an external PRJ definition and runs coordinate
 * arrays through them. OpenCore frees the previous converters, reads each side's unit, and picks
 * one of three routes: no conversion when the two strings are identical, a direct pair, or a pair
 * through WGS84 geographic when the external side is the web map definition. Both conversion
 * overrides open lazily and share ConvertPoints, which picks converters by the flags OpenCore set,
 * so the flags and the pointers must come from the same Open.
 */
namespace LANNOLOR.MapSuite.Core {
  using System;
  using System.Globalization;
  using ThinkGeo.MapSuite.Core;

  public partial class PrjProjection {
    /// <summary>
    /// WGS84 geographic, the middle of the two-step conversion.
    /// </summary>
    private const string WGS84Prj = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.0174532925199433]]";

    /// <summary>
    /// Rebuilds the converters from both definitions, with the current datum shift and BypassXYZ,
    /// and reads each side's unit.
    /// </summary>
    protected override unsafe void OpenCore() {
      // Freeing first lets Open run again after a setting changes without keeping the earlier
      // converters, and it leaves every pointer null, so a branch that builds fewer converters
      // leaves no stale one behind.
      this.DeleteConverters();
      this._projUnit_Int = ReadUnit(this._strInternalPrj, out this._projConvFactor_Int);
      this._projUnit_Ext = ReadUnit(this._strExternalPrj, out this._projConvFactor_Ext);
      this._isReprojectionRequired = this._strInternalPrj != this._strExternalPrj;
      this._twoStepConversion = this._strExternalPrj == GetGoogleMapParametersString();
      // The datum shift always belongs to the internal definition: it applies on the source when
      // leaving internal and on the target when coming back. The legs between WGS84 and the web
      // map get no shift and always bypass XYZ.
      if (this._isReprojectionRequired && this._twoStepConversion) {
        CMzDatumConverter.ETypeOfDatumShift none = CMzDatumConverter.ETypeOfDatumShift.E_TYPE_OF_DATUM_SHIFT_None;
        this._pConverter_Int2WGS84 = this.CreateConverter(this._strInternalPrj, WGS84Prj, this._nTypeOfDatumShift, true, this._bypassXYZ);
        this._pConverter_WGS842Ext = this.CreateConverter(WGS84Prj, this._strExternalPrj, none, true, true);
        this._pConverter_Ext2WGS84 = this.CreateConverter(this._strExternalPrj, WGS84Prj, none, true, true);
        this._pConverter_WGS842Int = this.CreateConverter(WGS84Prj, this._strInternalPrj, this._nTypeOfDatumShift, false, this._bypassXYZ);
      } else if (this._isReprojectionRequired) {
        this._pConverter_Int2Ext = this.CreateConverter(this._strInternalPrj, this._strExternalPrj, this._nTypeOfDatumShift, true, this._bypassXYZ);
        this._pConverter_Ext2Int = this.CreateConverter(this._strExternalPrj, this._strInternalPrj, this._nTypeOfDatumShift, false, this._bypassXYZ);
      }
      // Set only after every converter is built, so if ReadUnit or Create throws, the object stays
      // unopened and the next conversion tries again.
      this._isInitialized = true;
    }

    protected override unsafe Vertex[] ConvertToExternalProjectionCore(double[] x, double[] y) {
      if (!this._isInitialized) {
        this.OpenCore();
      }
      // ForceMeter means the caller works in meters, and dividing by the factor gives native units
      // before conversion. For example, 500000 m with Foot_US 0.3048006096012192 becomes
      // 1640416.67 ft.
      return (this.ConvertPoints(x, y, this._pConverter_Int2Ext, this._pConverter_Int2WGS84, this._pConverter_WGS842Ext,
        this._forceMeter_Int ? this._projConvFactor_Int : 1.0, this._forceMeter_Ext ? this._projConvFactor_Ext : 1.0));
    }

    protected override unsafe Vertex[] ConvertToInternalProjectionCore(double[] x, double[] y) {
      if (!this._isInitialized) {
        this.OpenCore();
      }
      return (this.ConvertPoints(x, y, this._pConverter_Ext2Int, this._pConverter_Ext2WGS84, this._pConverter_WGS842Int,
        this._forceMeter_Ext ? this._projConvFactor_Ext : 1.0, this._forceMeter_Int ? this._projConvFactor_Int : 1.0));
    }

    /// <summary>
    /// Divides by the source factor, converts through the direct converter or the two via WGS84,
    /// and multiplies by the target factor.
    /// </summary>
    private unsafe Vertex[] ConvertPoints(double[] x, double[] y, CMzDatumConverter* pDirect, CMzDatumConverter* pFirst,
        CMzDatumConverter* pSecond, double sourceFactor, double targetFactor) {
      Vertex[] result = new Vertex[x.Length];
      for (int i = 0; i < x.Length; i++) {
        double px = x[i] / sourceFactor;
        double py = y[i] / sourceFactor;
        // Pointers that the matching OpenCore branch did not build are null, so these flags must
        // be the ones that choose which pointers are dereferenced. With no reprojection, only the
        // two factors are applied.
        if (this._isReprojectionRequired && this._twoStepConversion) {
          pFirst->Convert(ref px, ref py);
          pSecond->Convert(ref px, ref py);
        } else if (this._isReprojectionRequired) {
          pDirect->Convert(ref px, ref py);
        }
        result[i] = new Vertex(px * targetFactor, py * targetFactor);
      }
      return (result);
    }

    private unsafe CMzDatumConverter* CreateConverter(string sourcePrj, string targetPrj, CMzDatumConverter.ETypeOfDatumShift type,
        bool shiftOnSource, bool bypassXYZ) {
      return (CMzDatumConverter.Create(sourcePrj, targetPrj, type, shiftOnSource,
        this._sdx, this._sdy, this._sdz, this._sRx, this._sRy, this._sRz, this._ssc, bypassXYZ));
    }

    /// <summary>
    /// Name and factor of the last UNIT[...] of a definition, its own unit.
    /// </summary>
    private static string ReadUnit(string prj, out double factor) {
      // LastIndexOf finds the definition's own unit because in a PROJCS the nested GEOGCS unit
      // comes first. For example, UNIT["Degree",0.0174532925199433]] without its first five
      // characters splits on commas and brackets into the name "Degree" and the factor
      // 0.0174532925199433.
      int start = prj.LastIndexOf("UNIT[", StringComparison.OrdinalIgnoreCase);
      if (start < 0) {
        throw new ArgumentException("The projection definition holds no UNIT.");
      }
      string[] parts = prj.Substring(start + 5).Split(',', ']');
      factor = double.Parse(parts[1], CultureInfo.InvariantCulture);
      return (parts[0].Trim().Trim('"'));
    }

    private unsafe void DeleteConverters() {
      Delete(ref this._pConverter_Int2Ext);
      Delete(ref this._pConverter_Ext2Int);
      Delete(ref this._pConverter_Int2WGS84);
      Delete(ref this._pConverter_WGS842Ext);
      Delete(ref this._pConverter_Ext2WGS84);
      Delete(ref this._pConverter_WGS842Int);
    }

    /// <summary>
    /// Nulling the field through ref makes a second delete of the same field do nothing.
    /// </summary>
    private static unsafe void Delete(ref CMzDatumConverter* pConverter) {
      if (pConverter != null) {
        CMzDatumConverter.Delete(pConverter);
        pConverter = null;
      }
    }
  } // PrjProjection

} // Root/<namespace>
