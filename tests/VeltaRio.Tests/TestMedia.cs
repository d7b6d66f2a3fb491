using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace VeltaRio.Tests;

/// <summary>Media the tests make for themselves, in a scratch folder that the app data folder also points into.</summary>
internal static class TestMedia
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "veltario-tests-" + Environment.ProcessId);

    /// <summary>Every test writes under Root: the app data folder (ApplicationData on Linux) is redirected there.</summary>
    [ModuleInitializer]
    internal static void RedirectAppData()
    {
        // GetFolderPath gives "" for a folder that does not exist, so it is made first.
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public static string NewPath(string extension) => Path.Combine(Root, Guid.NewGuid().ToString("N") + extension);

    /// <summary>
    /// 16-bit PCM WAV; sample n of channel c is <paramref name="sample"/>(n, c) in [-1, 1].
    /// </summary>
    public static string WriteWav(int rate, int channels, int frames, Func<int, int, double> sample)
    {
        var path = NewPath(".wav");
        using var writer = new BinaryWriter(File.Create(path));
        int dataBytes = frames * channels * 2;
        writer.Write("RIFF"u8); writer.Write(36 + dataBytes); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)channels);
        writer.Write(rate); writer.Write(rate * channels * 2); writer.Write((short)(channels * 2)); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(dataBytes);
        for (int n = 0; n < frames; n++)
            for (int c = 0; c < channels; c++)
                writer.Write((short)Math.Round(Math.Clamp(sample(n, c), -1, 1) * 32767));
        return path;
    }

    /// <summary>A ramp whose value tells the frame it came from: frame n holds (n % 20000) / 20000.</summary>
    public static double Ramp(int n, int channel) => (n % 20000) / 20000.0;

    /// <summary>Runs the ffmpeg CLI (Debian's, installed by .ci/run) and returns the output path.</summary>
    public static string Ffmpeg(string extension, string arguments)
    {
        var output = NewPath(extension);
        Run("ffmpeg", $"-hide_banner -loglevel error -y {arguments} \"{output}\"");
        return output;
    }

    public static void Run(string program, string arguments, string? workingDirectory = null)
    {
        var psi = new ProcessStartInfo(program, arguments)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            WorkingDirectory = workingDirectory ?? Root,
        };
        using var process = Process.Start(psi)!;
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{program} {arguments} failed: {stderr.Result}");
    }

    /// <summary>Float32 samples of a byte block.</summary>
    public static float[] Floats(ReadOnlySpan<byte> bytes) => System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes).ToArray();
}
