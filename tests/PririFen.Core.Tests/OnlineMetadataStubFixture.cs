using System.Diagnostics;

namespace PririFen.Core.Tests;

/// <summary>
/// Starts the online metadata stand-in (stubs/online-metadata) on a free loopback port and points the services at it.
/// </summary>
public sealed class OnlineMetadataStubFixture : IDisposable
{
    public const string TmdbApiKey = "tmdb-test-key";
    public const string OmdbApiKey = "omdb-test-key";

    private readonly Process _stub;

    public OnlineMetadataStubFixture()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output to the first folder that holds stubs/; running out of
        // parents throws.
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above the test output.");
        }

        var startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        startInfo.ArgumentList.Add(Path.Combine(directory.FullName, "stubs", "online-metadata", "online_metadata_stub.py"));
        _stub = Process.Start(startInfo)!;

        // The stand-in prints its four base-address settings once it listens.
        for (var index = 0; index < 4; index++)
        {
            // Each line is NAME=value; splitting into at most two parts keeps a value that
            // contains '='. A null line means the process ended before printing.
            var setting = (_stub.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The online metadata stand-in did not start.")).Split('=', 2);
            // Environment variables are process-wide, so every service built after this reads
            // these addresses.
            Environment.SetEnvironmentVariable(setting[0], setting[1]);
        }
    }

    public string TmdbImageUrl => Environment.GetEnvironmentVariable("PRIRIFEN_TMDB_IMAGE_URL")!;

    public void Dispose()
    {
        // Dispose alone would leave the server process running, so it is killed first.
        _stub.Kill();
        _stub.Dispose();
    }
}
