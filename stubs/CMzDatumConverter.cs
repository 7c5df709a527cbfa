// Stand-in for the native datum converter CMzDatumConverter, which no registry serves: an
// unmanaged struct made and freed as by native new and delete, handing the work to ProjNET.
using System;
using System.Runtime.InteropServices;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

public struct CMzDatumConverter {
  public enum ETypeOfDatumShift {
    E_TYPE_OF_DATUM_SHIFT_None,
    E_TYPE_OF_DATUM_SHIFT_3Param,
    E_TYPE_OF_DATUM_SHIFT_7Param
  }

  /// <summary>
  /// GCHandle of the ProjNET transforms that a point runs through in turn.
  /// </summary>
  private IntPtr _transforms;

  /// <summary>
  /// Native new: a converter from the source to the target PRJ. The shift is the source's or the
  /// target's datum shift to WGS84 (position vector: meters, arc-seconds, ppm); 3Param takes only
  /// dx, dy, dz. Bypassing XYZ takes the source's geographic coordinates as the target's.
  /// </summary>
  public static unsafe CMzDatumConverter* Create(string sourcePrj, string targetPrj, ETypeOfDatumShift type, bool shiftOnSource,
      double dx, double dy, double dz, double rx, double ry, double rz, double ppm, bool bypassXYZ) {
    CoordinateSystemFactory systems = new CoordinateSystemFactory();
    HorizontalCoordinateSystem source = (HorizontalCoordinateSystem)systems.CreateFromWkt(sourcePrj);
    HorizontalCoordinateSystem target = (HorizontalCoordinateSystem)systems.CreateFromWkt(targetPrj);
    if (type == ETypeOfDatumShift.E_TYPE_OF_DATUM_SHIFT_3Param) {
      rx = ry = rz = ppm = 0;
    }
    if (type != ETypeOfDatumShift.E_TYPE_OF_DATUM_SHIFT_None) {
      Geographic(shiftOnSource ? source : target).HorizontalDatum.Wgs84Parameters = new Wgs84ConversionInfo(dx, dy, dz, rx, ry, rz, ppm);
    }
    CoordinateTransformationFactory transforms = new CoordinateTransformationFactory();
    MathTransform[] steps = bypassXYZ
      ? new[] { transforms.CreateFromCoordinateSystems(source, Geographic(source)).MathTransform,
                transforms.CreateFromCoordinateSystems(Geographic(target), target).MathTransform }
      : new[] { transforms.CreateFromCoordinateSystems(source, target).MathTransform };
    CMzDatumConverter* converter = (CMzDatumConverter*)Marshal.AllocHGlobal(sizeof(CMzDatumConverter));
    converter->_transforms = GCHandle.ToIntPtr(GCHandle.Alloc(steps));
    return (converter);
  }

  /// <summary>
  /// Native delete.
  /// </summary>
  public static unsafe void Delete(CMzDatumConverter* converter) {
    GCHandle.FromIntPtr(converter->_transforms).Free();
    Marshal.FreeHGlobal((IntPtr)converter);
  }

  public void Convert(ref double x, ref double y) {
    foreach (MathTransform step in (MathTransform[])GCHandle.FromIntPtr(this._transforms).Target) {
      step.Transform(ref x, ref y);
    }
  }

  private static GeographicCoordinateSystem Geographic(HorizontalCoordinateSystem system) {
    return (system as GeographicCoordinateSystem ?? ((ProjectedCoordinateSystem)system).GeographicCoordinateSystem);
  }
}
