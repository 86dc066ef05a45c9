// Stand-in helper: the one state folder that every Windows stand-in (C# types and the *.exe scripts) shares.
namespace Ralvobex.Stubs;

internal static class StubState
{
    public static string Directory
    {
        get
        {
            var path = Environment.GetEnvironmentVariable("RALVOBEX_STUB_STATE") is { Length: > 0 } configured
                ? configured
                : Path.Combine(Path.GetTempPath(), "ralvobex-stubs");
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
    }
}
