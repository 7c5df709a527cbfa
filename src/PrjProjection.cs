/*
 * Wraps native datum converters that reproject coordinates between an internal and an external
 * projection. Each projection is given as a parameter string, such as the spherical Mercator text
 * below. All converter pointers start null and are freed through DeleteConverters when the
 * projection is closed or disposed. Changing either parameter string or BypassXYZ clears the
 * initialized flag that IsOpen reports. Datum shift settings, unit names and SI conversion factors
 * are kept alongside the converters.
 */
namespace LANNOLOR.MapSuite.Core {
  using System;
  using ThinkGeo.MapSuite.Core;
  using System.Runtime.InteropServices;

  public partial class PrjProjection : ThinkGeo.MapSuite.Core.Projection, IDisposable {
    /// <summary>
    /// Direct converters between the internal and external projection; both start null.
    /// </summary>
    private unsafe CMzDatumConverter* _pConverter_Int2Ext;
    private unsafe CMzDatumConverter* _pConverter_Ext2Int;

    /// <summary>
    /// Converters for routing through WGS84 in two steps, from internal or external to WGS84 and
    /// back out, paired with the _twoStepConversion flag.
    /// </summary>
    private unsafe CMzDatumConverter* _pConverter_Int2WGS84;
    private unsafe CMzDatumConverter* _pConverter_WGS842Ext;
    private unsafe CMzDatumConverter* _pConverter_Ext2WGS84;
    private unsafe CMzDatumConverter* _pConverter_WGS842Int;

    private string _strInternalPrj;
    private string _strExternalPrj;

    private bool _isInitialized;
    private bool _isReprojectionRequired;

    /// <summary>
    /// None by default; the SetDatumShift overloads switch it to the three- or seven-parameter
    /// kind.
    /// </summary>
    private CMzDatumConverter.ETypeOfDatumShift _nTypeOfDatumShift;
    private bool _twoStepConversion;
    /// <summary>
    /// Translations (sdx to sdz), rotations (sRx to sRz) and scale (ssc) of the datum shift; the
    /// constructors never set them, so they start at 0.
    /// </summary>
    private double _sdx;
    private double _sdy;
    private double _sdz;
    private double _sRx;
    private double _sRy;
    private double _sRz;
    private double _ssc;
    private bool _bypassXYZ;

    /// <summary>
    /// Factors to SI units for each side, starting at 1.0 and exposed read-only through the
    /// SIConversionFactor properties.
    /// </summary>
    private double _projConvFactor_Int;
    private double _projConvFactor_Ext;

    private bool _forceMeter_Int;
    private bool _forceMeter_Ext;

    private string _projUnit_Int;
    private string _projUnit_Ext;

    /// <summary>
    /// Stores both parameter strings without parsing them; every converter pointer starts null, the
    /// projection starts not initialized, and reprojection is marked required.
    /// </summary>
    public unsafe PrjProjection(string internalPrj, string externalPrj) 
      : base() {
      this._isInitialized = false;

      this._pConverter_Int2Ext = null;
      this._pConverter_Ext2Int = null;
      this._twoStepConversion = false;
      this._pConverter_Int2WGS84 = null;
      this._pConverter_WGS842Ext = null;
      this._pConverter_Ext2WGS84 = null;
      this._pConverter_WGS842Int = null;
      this._strInternalPrj = internalPrj;
      this._strExternalPrj = externalPrj;
      this._isReprojectionRequired = true;
      this._nTypeOfDatumShift = CMzDatumConverter.ETypeOfDatumShift.E_TYPE_OF_DATUM_SHIFT_None;
      this._bypassXYZ = false;

      this._projConvFactor_Int = 1.0;
      this._projConvFactor_Ext = 1.0;

      this._forceMeter_Int = false;
      this._forceMeter_Ext = false;

      this._projUnit_Int = string.Empty;
      this._projUnit_Ext = string.Empty;
    }

    /// <summary>
    /// Same defaults as the other constructor, but both parameter strings start empty, to be set
    /// later through the properties.
    /// </summary>
    public PrjProjection() {
      unsafe {
        this._isInitialized = false;

        this._pConverter_Int2Ext = null;
        this._pConverter_Ext2Int = null;
        this._twoStepConversion = false;
        this._pConverter_Int2WGS84 = null;
        this._pConverter_WGS842Ext = null;
        this._pConverter_Ext2WGS84 = null;
        this._pConverter_WGS842Int = null;
        this._strInternalPrj = string.Empty;
        this._strExternalPrj = string.Empty;
        this._isReprojectionRequired = true;
        this._nTypeOfDatumShift = CMzDatumConverter.ETypeOfDatumShift.E_TYPE_OF_DATUM_SHIFT_None;
        this._bypassXYZ = false;

        this._projConvFactor_Int = 1.0;
        this._projConvFactor_Ext = 1.0;

        this._forceMeter_Int = false;
        this._forceMeter_Ext = false;

        this._projUnit_Int = string.Empty;
        this._projUnit_Ext = string.Empty;

      }
    }

    private void ReleaseResources() {
      this.DeleteConverters();
    }

    public string InternalProjectionParametersString {
      get { return (this._strInternalPrj); }
      // Assigning a new string clears the initialized flag, so IsOpen reports false until the
      // projection is set up again.
      set {
        this._strInternalPrj = value;
        this._isInitialized = false;
      }
    }

    public string ExternalProjectionParametersString {
      get { return (this._strExternalPrj); }
      set {
        this._strExternalPrj = value;
        this._isInitialized = false;
      }
    }

    /// <summary>
    /// Seven-parameter shift: three translations, three rotations and a scale factor.
    /// </summary>
    public void SetDatumShift(double sdx, double sdy, double sdz, double sRx, double sRy, double sRz, double ssc) {
      this._sdx = sdx;
      this._sdy = sdy;
      this._sdz = sdz;
      this._sRx = sRx;
      this._sRy = sRy;
      this._sRz = sRz;
      this._ssc = ssc;
      this._nTypeOfDatumShift = CMzDatumConverter.ETypeOfDatumShift.E_TYPE_OF_DATUM_SHIFT_7Param;
    }

    /// <summary>
    /// Three-parameter shift: only the translations change; the rotation and scale fields keep
    /// whatever an earlier seven-parameter call stored.
    /// </summary>
    public void SetDatumShift(double sdx, double sdy, double sdz) {
      this._sdx = sdx;
      this._sdy = sdy;
      this._sdz = sdz;
      this._nTypeOfDatumShift = CMzDatumConverter.ETypeOfDatumShift.E_TYPE_OF_DATUM_SHIFT_3Param;
    }

    public bool BypassXYZ {
      // MarshalAs U1 makes the bool cross the native boundary as a single byte.
      [return: MarshalAs(UnmanagedType.U1)] get { return (this._bypassXYZ); }
      [param: MarshalAs(UnmanagedType.U1)]set {
        this._bypassXYZ = value;
        this._isInitialized = false;
      }
    }

    public static string GetGoogleMapParametersString() {
      // Spherical Mercator on a sphere of radius 6378137, with zero false easting, false northing
      // and central meridian, in meters; usable as either parameter string.
      return ("PROJCS[\"Sphere Mercator (Radius = 6378137)\",GEOGCS[\"GCS_Sphere WGS 1984\",DATUM[\"D_Sphere WGS 1984\",SPHEROID[\"Sphere (Radius = 6378137)\",6378137,0]],PRIMEM[\"Greenwich\",0],UNIT[\"Degree\",0.0174532925199433]],PROJECTION[\"Mercator\"],PARAMETER[\"False_Easting\",0],PARAMETER[\"False_Northing\",0],PARAMETER[\"Central_Meridian\",0],PARAMETER[\"Standard_Parallel_1\",0],UNIT[\"Meter\",1]]");
    }

    /// <summary>
    /// Clears the flag before freeing the native converters, so IsOpen reads false once they are
    /// gone.
    /// </summary>
    protected override void CloseCore() {
      this._isInitialized = false;
      this.DeleteConverters();
    }

    public bool IsOpen {
      [return: MarshalAs(UnmanagedType.U1)] get { return (this._isInitialized); }
    }

    public double SIConversionFactor_External { get { return (this._projConvFactor_Ext); } }
    public double SIConversionFactor_Internal { get { return (this._projConvFactor_Int); } }

    public string Unit_External { get { return (this._projUnit_Ext); } }
    public string Unit_Internal { get { return (this._projUnit_Int); } }

    public bool ForceMeter_Internal {
      [return: MarshalAs(UnmanagedType.U1)] get { return (this._forceMeter_Int); }
      [param: MarshalAs(UnmanagedType.U1)] set { this._forceMeter_Int = value; }
    }

    public bool ForceMeter_External {
      [return: MarshalAs(UnmanagedType.U1)] get { return (this._forceMeter_Ext); }
      [param: MarshalAs(UnmanagedType.U1)] set { this._forceMeter_Ext = value; }
    }

    /// <summary>   Releases the unmanaged resources used by an instance of the
    ///             <see cref="PrjProjection" /> class and optionally releases the managed resources.   </summary>
    /// <param name="disposing">    true to release managed resources; false to only release unmanaged
    ///                             resources.   </param>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
      // With false, nothing is released here; only the disposing path frees the converters.
      if (disposing) { // Dispose of managed resources too...
         this.ReleaseResources();
      }
    } // Dispose


    /// <summary>    Releases the unmanaged resources used by an instance of the
    ///              <see cref="PrjProjection"/> class. 
    /// </summary>
    public sealed override void Dispose() {
      // Frees the converters through ReleaseResources, then suppresses finalization since cleanup
      // has already run.
      this.Dispose(true); // Dispose of both managed and unmanaged resources
      // Since we've manually called Dispose, no need for Finalize to be called later...
      GC.SuppressFinalize(this);
    } // Dispose


  } // PrjProjection

} // Root/<namespace>
