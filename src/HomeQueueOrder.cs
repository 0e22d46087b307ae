namespace Brivizo;

/// <summary>
/// How the home queue is ordered. Stored as a number and picked by index, so the order of the
/// members is fixed.
/// </summary>
public enum HomeQueueOrder
{
  Imported,
  Pixels,
  FileSize
}
