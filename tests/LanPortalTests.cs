using Xunit;

namespace CysaLix.Tests;

public class LanPortalTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task ViewerFindsThePortalByCodeAndJoinsWithThePassword()
    {
        var portal = new LanPortal();
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        portal.OnReady = () => ready.TrySetResult(true);
        // A random nine-digit code keeps other portals on the network from answering this lookup.
        var code = Random.Shared.Next(100_000_000, 999_999_999).ToString();
        portal.Start(code, "geheim42");
        try
        {
            var found = await LanLookup.Find(code, TimeSpan.FromSeconds(3));
            Assert.NotNull(found);

            // The viewer side as LiveSession joins it: answer the challenge, then wait for joined.
            var joined = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var viewer = new RelaySocket();
            // A close before joined ends the wait as a failure instead of running into the
            // timeout.
            viewer.OnClose = _ => joined.TrySetResult(false);
            viewer.OnText = text =>
            {
                switch (WireMessage.Parse(text))
                {
                    case WireMessage.AuthChallenge challenge:
                        // Answer gives null only for a broken challenge, which the portal does not
                        // send.
                        viewer.Send(new WireMessage.Auth(PasswordVerifier.Answer("geheim42", challenge.Rounds, challenge.Salt)!).JsonString());
                        break;
                    case WireMessage.Joined:
                        joined.TrySetResult(true);
                        break;
                }
            };
            await viewer.Connect(found, null);
            Assert.True(await joined.Task.WaitAsync(Wait));
            // The portal reports ready only after the viewer has passed auth.
            Assert.True(await ready.Task.WaitAsync(Wait));
            viewer.Close();
        }
        finally { portal.Stop(); }
    }
}
