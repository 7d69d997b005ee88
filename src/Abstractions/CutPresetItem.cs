namespace PrivaTia.Core.Abstractions
{
    /// <summary>
    /// A saved cutting preset of the host application; the library reads none of its members.
    /// </summary>
    public sealed class CutPresetItem
    {
    }
}
