using PrivaTia.Core.Geometry;
namespace PrivaTia.Core.Cutting;

internal sealed class Genome
{
  /// <summary>
  /// Decode sequence: a permutation of instance indices.
  /// </summary>
  public required int[] Order;   // перестановка индексов посадки
  /// <summary>
  /// Rotation flag per instance, indexed like the instance list.
  /// </summary>
  public required bool[] Rot;    // поворот каждого прямоугольника
}
