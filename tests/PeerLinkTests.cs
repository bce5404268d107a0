using Xunit;

namespace CysaLix.Tests;

public class PeerLinkTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task DirectLinkOpensAndCarriesFramesControlAndFiles()
    {
        var offerer = new PeerLink();
        var answerer = new PeerLink();
        // The lock stands in for LiveSession's UI thread; candidates that come before the answerer
        // exists are held and replayed after it starts, as LiveSession.FlushPending does.
        var gate = new object();
        // Candidates the offerer emits before the answerer exists.
        var held = new List<(string Candidate, string Mid)>();
        var answering = false;
        var offer = Signal<string>();
        var opened = new[] { Signal<bool>(), Signal<bool>(), Signal<bool>(), Signal<bool>() };
        var media = Signal<byte[]>();
        var control = Signal<string>();
        var file = Signal<string>();

        offerer.OnLocalOffer = sdp => offer.TrySetResult(sdp);
        answerer.OnLocalAnswer = sdp => { lock (gate) offerer.ApplyAnswer(sdp); };
        offerer.OnCandidate = (candidate, mid) =>
        {
            lock (gate)
            {
                if (answering) answerer.AddCandidate(candidate, mid);
                else held.Add((candidate, mid));
            }
        };
        // The offerer already runs when the answerer emits anything, so nothing needs holding
        // here.
        answerer.OnCandidate = (candidate, mid) => { lock (gate) offerer.AddCandidate(candidate, mid); };
        offerer.OnOpen = () => opened[0].TrySetResult(true);
        offerer.OnFilesOpen = () => opened[1].TrySetResult(true);
        answerer.OnOpen = () => opened[2].TrySetResult(true);
        answerer.OnFilesOpen = () => opened[3].TrySetResult(true);
        answerer.OnMedia = data => media.TrySetResult(data);
        offerer.OnControl = text => control.TrySetResult(text);
        answerer.OnFile = text => file.TrySetResult(text);

        lock (gate) offerer.StartOfferer(IceSettings.Fallback);
        var sdp = await offer.Task.WaitAsync(Wait);
        lock (gate)
        {
            // Starting, setting the flag and replaying under one lock keeps any candidate from
            // slipping past both the list and the answerer.
            answerer.StartAnswerer(IceSettings.Fallback, sdp);
            answering = true;
            foreach (var (candidate, mid) in held) answerer.AddCandidate(candidate, mid);
        }
        // Both channels on both sides must be open before anything is sent.
        await Task.WhenAll(opened.Select(signal => signal.Task)).WaitAsync(Wait);

        // 40 000 bytes go out as three pieces and come back as one frame.
        var frame = new byte[40_000];
        new Random(3).NextBytes(frame);
        Assert.True(offerer.SendMedia(frame));
        Assert.True(answerer.SendControl("steuerung"));
        Assert.True(offerer.SendFiles("datei"));
        Assert.Equal(frame, await media.Task.WaitAsync(Wait));
        Assert.Equal("steuerung", await control.Task.WaitAsync(Wait));
        Assert.Equal("datei", await file.Task.WaitAsync(Wait));

        offerer.Close();
        answerer.Close();
    }

    /// <summary>
    /// Continuations run asynchronously, so awaiting code never runs inside a PeerLink callback or
    /// while the gate is held.
    /// </summary>
    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
