/*
 * Holds version constants; UserAgent is built from Value at compile time.
 */
namespace Brivizo;

public static class AppVersion
{
  public const string Value = "0.2";

  public const int Build = 5;
  public const string UserAgent = "BrivizoDesktop/" + Value;
}
