namespace Brivizo;

/// <summary>
/// Declares ten task states; Ready is zero and therefore the default value.
/// </summary>
public enum TaskState
{
  Ready,
  Waiting,
  Uploading,
  Submitting,
  Uncertain,
  Processing,
  Complete,
  Failed,
  Interrupted,
  Cancelled
}
