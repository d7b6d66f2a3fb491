/*
 * Names the states playback can be in, from Idle to Error.
 */
namespace MpcNe.Playback;

public enum PlaybackState
{
    Idle,
    Loading,
    Ready,
    Playing,
    Paused,
    Stopped,
    Error,
}
