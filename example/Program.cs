// Does a map's part: opens a PrjProjection on two PRJ files ("google" for the web map) and
// converts each "x y" line of standard input to the external system and back.
using System;
using System.Globalization;
using System.IO;
using LANNOLOR.MapSuite.Core;
using ThinkGeo.MapSuite.Core;

string externalPrj = args[1] == "google" ? PrjProjection.GetGoogleMapParametersString() : File.ReadAllText(args[1]);
using (PrjProjection projection = new PrjProjection(File.ReadAllText(args[0]), externalPrj)) {
  projection.Open();
  string line;
  while ((line = Console.ReadLine()) != null) {
    string[] xy = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    Vertex external = projection.ConvertToExternalProjection(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture));
    Vertex back = projection.ConvertToInternalProjection(external.X, external.Y);
    Console.WriteLine(FormattableString.Invariant($"external {external.X} {external.Y}, back {back.X} {back.Y}"));
  }
}
