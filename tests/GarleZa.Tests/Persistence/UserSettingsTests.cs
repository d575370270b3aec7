using GarleZa.Persistence;

namespace GarleZa.Tests.Persistence;

/// <summary>The player's settings.json through UserSettingsStore, as Bootstrap and the settings screen load and
/// save it.</summary>
public sealed class UserSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garleza-settings-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void SettingsSavedAreReadBack()
    {
        var store = new UserSettingsStore(_root);
        var settings = store.Load();
        settings.UiScale = 1.2;
        settings.FpsCap = 120;
        settings.VolumeMusic = 0.25;
        settings.PlayerName = "Ada";
        settings.KeyBindingOverrides["thrust_up"] = 87;
        settings.BundledModsSeen.Add("stock.extras");
        settings.MapHiddenBodyCategories.Clear();
        store.Save(settings);

        var fresh = new UserSettingsStore(_root);
        var back = fresh.Load();
        Assert.Null(fresh.RecoveryWarning);
        Assert.Equal((1.2, 120, 0.25, "Ada"), (back.UiScale, back.FpsCap, back.VolumeMusic, back.PlayerName));
        Assert.Equal(87, back.KeyBindingOverrides["thrust_up"]);
        Assert.Contains("stock.extras", back.BundledModsSeen);
        Assert.Empty(back.MapHiddenBodyCategories);
    }

    /// <summary>A file that does not parse loads as defaults; one with a value of the wrong kind keeps its other
    /// values. Either way the player is warned and the original text is copied aside before the next save
    /// replaces it, once; an out-of-range value is clamped.</summary>
    [Theory]
    [InlineData("""{ "playerName": "Ada", """, null)]
    [InlineData("""{ "playerName": "Ada", "uiScale": "huge", "musicVolume": 3 }""", "Ada")]
    public void BrokenSettingsFileIsBackedUpBeforeItIsReplaced(string text, string? keptName)
    {
        File.WriteAllText(Path.Combine(_root, "settings.json"), text);
        var store = new UserSettingsStore(_root);

        var settings = store.Load();
        Assert.NotNull(store.RecoveryWarning);
        Assert.Equal(keptName, settings.PlayerName);
        Assert.Equal(UserSettings.DefaultUiScale, settings.UiScale);
        Assert.Equal(keptName is null ? 0.7 : 1.0, settings.VolumeMusic);
        store.Save(settings);
        store.Save(settings);

        var copy = Assert.Single(Directory.GetFiles(_root, "settings.recovery-*.json"));
        Assert.Equal(text, File.ReadAllText(copy));
        var fresh = new UserSettingsStore(_root);
        Assert.Equal(keptName, fresh.Load().PlayerName);
        Assert.Null(fresh.RecoveryWarning);
    }
}
