/*
 * Compile-time constants for build time, version, commit, author, build type and remote version,
 * read by the about window.
 */
namespace BroadcastPlayout
{
  internal static class BuildInfo
  {
    public const string BuildTimeUtc = "2025-12-26 04:47:13 UTC";
    public const string AppVersion = "1.0.0.1";
    public const string GitSha = "6785bff";
    public const string Author = "Alex Example";
    public const string BuildType = "release";
    public const string RemoteVersion = "1.0.0.1";
  }
}
