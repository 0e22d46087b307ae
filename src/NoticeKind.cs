/*
 * Declares three notice kinds; Error is zero and therefore the default value.
 */
namespace Brivizo;

public enum NoticeKind
{
  Error,
  Info,
  Success
}
