using System.Diagnostics;

namespace PririFen.Core.Tests;

/// <summary>
/// A temporary directory where tests make tiny media files with the ffmpeg found on PATH.
/// </summary>
public sealed class MediaTestFiles : IDisposable
{
    /// <summary>
    /// Each instance gets its own new directory under the system temp path, so test classes never
    /// share files.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("pririfen-tests-").FullName;

    public string Path(string relativePath)
    {
        var path = System.IO.Path.Combine(Root, relativePath);
        // Creates the missing parent folders, so callers can pass nested relative paths.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        return path;
    }

    /// <summary>Writes a text file and returns its full path.</summary>
    public string Text(string relativePath, string content)
    {
        var path = Path(relativePath);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Runs ffmpeg with the given arguments, the last one being the output inside Root.</summary>
    public string Ffmpeg(params string[] arguments)
    {
        var output = Path(arguments[^1]);
        var startInfo = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // "-y" overwrites an existing output instead of prompting for input; "-v error" keeps
        // stderr to errors, which becomes the assertion message.
        foreach (var argument in new[] { "-v", "error", "-y" }.Concat(arguments[..^1]).Append(output))
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        // Stderr is read to the end before waiting, so a full pipe cannot block ffmpeg.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return output;
    }

    /// <summary>Makes a small H.264 video of the given lavfi source.</summary>
    public string Video(string relativePath, string source = "testsrc=size=160x90:rate=10:duration=2")
    {
        // ultrafast keeps encoding quick; yuv420p stops libx264 from picking a 4:4:4 format for
        // the RGB test source.
        return Ffmpeg("-f", "lavfi", "-i", source, "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", relativePath);
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }
}
