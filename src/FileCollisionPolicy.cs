/*
 * Declares two collision policies, KeepBoth and Overwrite; KeepBoth is zero, the default.
 */
namespace Brivizo;

public enum FileCollisionPolicy
{
  KeepBoth,
  Overwrite
}
