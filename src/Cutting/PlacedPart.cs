/*
 * Plain mutable fields describing a positioned piece: source id, physical size, rotation flag, X
 * and Y coordinates, banding, area value and name.
 */
namespace PrivaTia.Core.Cutting;

public sealed class PlacedPart
{
    public long SourceId;
    public double PhysW;
    public double PhysH;
    public bool Rotated;
    public double X;
    public double Y;
    public bool EdgeBanding;
    public double AllowAreaMm2;
    public string Name = string.Empty;
}
