/*
 * Plain mutable fields describing one piece: source id, size, rotation and banding flags, half gap
 * and name.
 */
namespace PrivaTia.Core.Cutting;

public sealed class Instance
{
    public long SourceId;
    public double W;
    public double H;
    public bool CanRotate;
    public bool EdgeBanding;
    public double HalfGap;
    public string Name = string.Empty;
}
