/*
 * Checks SettingsStore. After Save, Load must give settings that serialise to the same JSON, and
 * the TLS transport makes UseTls true. A missing file, or one that is not valid JSON, loads the
 * defaults: port 5060, RtpEvent DTMF and settings not yet complete.
 */
using TelephoneSip.Configuration;
using TelephoneSip.Logging;

namespace TelephoneSip.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void Saved_settings_load_back_the_same()
    {
        using var folder = new TempFolder();
        using var log = new FileLog(folder.Combine("logs"));
        var store = new SettingsStore(folder.Combine("parametres.json"), log);
        var settings = new AppSettings
        {
            SipUser = "100", SipServer = "sip.example", SipPort = 5070, Transport = "TLS", ProtectedPassword = "AQAA",
            DtmfMode = "SipInfo", OutputVolume = 42, MissedSeenAt = new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.FromHours(1)),
            LastRunVersion = "1.0.0", DeclineOnReject = false,
        };

        store.Save(settings);
        var loaded = store.Load();

        // Comparing the JSON of both objects checks every serialised property at once, without
        // needing an Equals on AppSettings.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(settings), System.Text.Json.JsonSerializer.Serialize(loaded));
        Assert.True(loaded.UseTls);
        Assert.True(loaded.IsComplete);
    }

    [Fact]
    public void Unreadable_or_missing_file_loads_defaults()
    {
        using var folder = new TempFolder();
        using var log = new FileLog(folder.Combine("logs"));
        var path = folder.Combine("parametres.json");
        // No file has been written yet, so this load covers the missing-file case.
        Assert.False(new SettingsStore(path, log).Load().IsComplete);

        File.WriteAllText(path, "{ not json");
        var loaded = new SettingsStore(path, log).Load();
        Assert.Equal(5060, loaded.SipPort);
        Assert.Equal("RtpEvent", loaded.DtmfMode);
        Assert.False(loaded.IsComplete);
    }
}
