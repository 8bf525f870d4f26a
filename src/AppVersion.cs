/*
 * Holds the version string as a const, so callers compile it in.
 */
namespace EvvoDex;

public static class AppVersion
{
    public const string Current = "1.0.18";
}
