using System;

namespace CysaLix;

/// <summary>
/// Picks the capture profile from how much data is still waiting to be sent.
/// </summary>
/// <remarks>
/// Samples are collected and judged at most every ten seconds: when more than
/// half of them were crowded the profile steps down, when more than half were
/// easy it steps up, one step at a time.
/// </remarks>
internal sealed class StreamPace
{
    // Width, quality and the wait between captures move together; the list runs
    // from the lightest to the heaviest profile.
public readonly record struct Profile(int Width, double Quality, int WaitMs);
    /// <summary>
    /// Index 0 is the lightest profile, and steps move one index at a time.
    /// </summary>
    private static readonly Profile[] Levels =
    {
        new(1600, 0.84, 50),
        new(1920, 0.90, 40),
        new(2560, 0.94, 33),
    };

    /// <summary>
    /// Starts at the heaviest profile, 2560 wide.
    /// </summary>
    private int _level = 2;
    private int _samples;
    private int _crowded;
    private int _easy;
    private DateTime _lastCheck = DateTime.UtcNow;

    public Profile Current => Levels[_level];

    public void Note(bool direct, ulong buffered, bool known, int bytes)
    {
        // Crowded: a direct link with more than twice the frame size (and at least
        // 180 000 bytes) still buffered. Easy: a relayed link, or less than one
        // frame buffered.
        var divisor = (ulong)Math.Max(bytes, 1);
        // With bytes 120 000 the threshold is 240 000 buffered; with bytes 50 000 it is the 180
        // 000 floor. Bytes 0 gives divisor 1.
        var crowded = direct && known && buffered > Math.Max(divisor * 2, 180_000);
        // Relayed links always count as easy. A direct link with an unknown buffer counts as
        // neither.
        var easy = !direct || (known && buffered < divisor);
        _samples++;
        if (crowded) _crowded++;
        if (easy) _easy++;

        if ((DateTime.UtcNow - _lastCheck).TotalSeconds < 10 || _samples == 0) return;
        _lastCheck = DateTime.UtcNow;
        // Crowding is judged first and needs a strict majority: 6 of 10 steps down, 5 of 10 does
        // not.
        if (_crowded * 2 > _samples && _level > 0) _level--;
        else if (_easy * 2 > _samples && _level + 1 < Levels.Length) _level++;
        // The counters restart after every judgement, whether or not a step was taken.
        _samples = 0;
        _crowded = 0;
        _easy = 0;
    }

    // True while a smaller profile is left to step down to.
    public bool CanShrink => _level > 0;

    /// <summary>Steps down one profile at once and starts a new sampling window.</summary>
    public void Shrink()
    {
        if (_level > 0) _level--;
        _samples = 0;
        _crowded = 0;
        _easy = 0;
        // The window restarts so that the new profile is not judged on samples from the old one.
        _lastCheck = DateTime.UtcNow;
    }
}
