/*
 * Holds packing results. PackedPart keeps a placed part's rotation, its allowance slot and its
 * physical rectangle in sheet coordinates. PackedSheet gathers one sheet's parts together with the
 * sheet size and cut count.
 */
using System.Collections.Generic;
using PrivaTia.Core.Geometry;

namespace PrivaTia.Core.Cutting;

internal sealed class PackedPart
{
    public required Instance Inst;
    public bool Rot; // true: 旋转放置
    public double Sx, Sy, Sw, Sh; // 允差裁切单元（板材坐标）
    public double X, Y, W, H;     // 实际部件位置与尺寸
    public double AllowArea => Sw * Sh;
    public Rect Slot => new Rect(Sx, Sy, Sw, Sh);
    public Rect Phys => new Rect(X, Y, W, H);
}

/// <summary>一张板材上的全部部件。</summary>
internal class PackedSheet
{
    public double Uw, Uh;
    public List<PackedPart> Parts { get; } = new();
    public int CutCount { get; set; }
}
