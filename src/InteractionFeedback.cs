/*
 * Declares six feedback kinds; None is zero and therefore the default value.
 */
namespace Brivizo;

public enum InteractionFeedback
{
  None,
  Button,
  Field,
  Choice,
  Item,
  Row
}
