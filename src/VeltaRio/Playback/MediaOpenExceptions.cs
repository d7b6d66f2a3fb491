namespace VeltaRio.Playback;

/// <summary>Opening <see cref="Path"/> failed; the cause is the inner exception.</summary>
public sealed class MediaSourceOpenException : Exception
{
    public MediaSourceOpenException(string path, Exception inner)
        : base($"Could not open {path}: {inner.Message}", inner)
    {
        Path = path;
    }

    public string Path { get; }
}

/// <summary>A newer open or a close overtook this open before it finished.</summary>
public sealed class MediaOpenSupersededException : Exception
{
    public MediaOpenSupersededException()
        : base("The open was superseded by a newer open or close.")
    {
    }
}
