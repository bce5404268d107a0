using Xunit;

namespace CysaLix.Tests;

// Both tests point the user folder (%APPDATA%, on Linux XDG_CONFIG_HOME) at a temporary one.
public class SettingsTests
{
    [Fact]
    public void MissingFileGivesDefaultsAndSavedSettingsComeBack()
    {
        InUserFolder(folder =>
        {
            var settings = SettingsStore.Load();
            Assert.Equal(Environment.MachineName, settings.DeviceName);
            Assert.True(settings.AllowControl);
            // A 64-character token is generated when no file exists.
            Assert.Equal(64, settings.AgentToken.Length);

            settings.ServerURL = "https://relay.test:8443";
            settings.Password = "abc12345";
            settings.UnattendedEnabled = true;
            settings.DeviceID = "123456789";
            settings.TlsFingerprint = "AB:CD:EF";
            settings.Autostart = true;
            SettingsStore.Save(settings);

            var loaded = SettingsStore.Load();
            Assert.Equal("https://relay.test:8443", loaded.ServerURL);
            Assert.Equal("abc12345", loaded.Password);
            Assert.True(loaded.UnattendedEnabled);
            Assert.Equal("123456789", loaded.DeviceID);
            Assert.Equal("AB:CD:EF", loaded.TlsFingerprint);
            Assert.True(loaded.Autostart);
            // The token is stored, not generated again on load.
            Assert.Equal(settings.AgentToken, loaded.AgentToken);
            // The README names the keys in camelCase.
            Assert.Contains("\"serverURL\"", File.ReadAllText(Path.Combine(folder, "BRASATRO QuickSupport", "settings.json")));
        });
    }

    [Fact]
    public void BookmarksComeBackWithUtcTimeAndDuration()
    {
        InUserFolder(_ =>
        {
            Assert.Empty(SettingsStore.LoadPeers());
            var used = new DateTime(2024, 5, 1, 8, 30, 0, DateTimeKind.Utc);
            SettingsStore.SavePeers([new PeerBookmark { Id = "a", Code = "123456789", Favorite = true, LastUsed = used, Duration = 90 }]);

            var peer = Assert.Single(SettingsStore.LoadPeers());
            // With no name given, the title is the grouped code.
            Assert.Equal("123-456-789", peer.Title);
            Assert.True(peer.Favorite);
            Assert.Equal(used, peer.LastUsed);
            // The kind must stay UTC after the round trip, not only the ticks.
            Assert.Equal(DateTimeKind.Utc, peer.LastUsed.Kind);
            Assert.Equal(90, peer.Duration);
        });
    }

    static void InUserFolder(Action<string> body)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The variable is process-wide; xUnit runs the tests of one class one after another, so
        // these two do not overlap.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            body(folder);
        }
        finally
        {
            // The previous value is restored even when it was null, so later tests see the
            // original environment.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
            Directory.Delete(folder, true);
        }
    }
}
