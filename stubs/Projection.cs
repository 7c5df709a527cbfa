// Stand-in for the Map Suite host's Projection, which no registry serves: only what PrjProjection
// overrides and what a map calls on a projection.
namespace ThinkGeo.MapSuite.Core {
  using System;

  public struct Vertex {
    public Vertex(double x, double y) {
      this.X = x;
      this.Y = y;
    }

    public double X { get; }
    public double Y { get; }
  }

  public abstract class Projection : IDisposable {
    public void Open() { this.OpenCore(); }

    public void Close() { this.CloseCore(); }

    public Vertex ConvertToExternalProjection(double x, double y) {
      return (this.ConvertToExternalProjectionCore(new[] { x }, new[] { y })[0]);
    }

    public Vertex ConvertToInternalProjection(double x, double y) {
      return (this.ConvertToInternalProjectionCore(new[] { x }, new[] { y })[0]);
    }

    public virtual void Dispose() { }

    protected abstract void OpenCore();
    protected abstract void CloseCore();
    protected abstract Vertex[] ConvertToExternalProjectionCore(double[] x, double[] y);
    protected abstract Vertex[] ConvertToInternalProjectionCore(double[] x, double[] y);
  }
}
