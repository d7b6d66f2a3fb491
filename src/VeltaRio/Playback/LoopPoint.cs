namespace VeltaRio.Playback;

/// <summary>The A (start) or B (end) point of an A-B loop.</summary>
public enum LoopPoint
{
    Start,
    End,
}
