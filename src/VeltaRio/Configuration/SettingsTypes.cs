/*
 * Window position and size, plus the choices for startup placement and ASIO playback mode.
 */
namespace VeltaRio.Configuration;

public sealed record WindowGeometry(double Left, double Top, double Width, double Height);

public enum WindowStartupMode
{
    LastPosition,
    Fixed,
}

public enum AsioPlaybackMode
{
    Native,
    Resample,
}
