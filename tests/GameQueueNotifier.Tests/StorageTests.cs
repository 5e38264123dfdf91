// Jobs 9-13: settings, profiles and presets on disk (JsonFileStorage and its stores) and the
// program identity they are keyed by. Each test works in its own temporary folder.
using System;
using System.Drawing;
using System.IO;
using Xunit;

public class StorageTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "gqn-storage-" + Guid.NewGuid().ToString("N"));

    public StorageTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private string FileIn(string name)
    {
        return Path.Combine(dir, name);
    }

    [Fact]
    public void SettingsSaveOnFirstRunAndRecoverFromBackup()
    {
        string path = FileIn("settings.json");
        AppearanceStore first = new AppearanceStore(path);
        AppearanceSettings settings = first.Load();
        Assert.True(first.StorageHealthy);
        Assert.Equal("Dark", settings.Theme);
        settings.Theme = "Light";
        Assert.True(first.Save(settings));

        File.WriteAllText(path, "{\"Theme\": Light}");
        AppearanceStore second = new AppearanceStore(path);
        Assert.Equal("Light", second.Load().Theme);
        Assert.True(second.StorageHealthy);
        Assert.True(second.RecoveredFromBackup);
        Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
    }

    [Fact]
    public void DamagedFilesWithoutGoodBackupAreNeverOverwritten()
    {
        string path = FileIn("settings.json");
        File.WriteAllText(path, "not json");
        File.WriteAllText(path + ".bak", "[1,");
        AppearanceStore settings = new AppearanceStore(path);
        Assert.Equal("Dark", settings.Load().Theme);
        Assert.False(settings.StorageHealthy);
        Assert.NotEqual("", settings.LastError);
        Assert.False(settings.Save(new AppearanceSettings()));
        Assert.Equal("not json", File.ReadAllText(path));

        string profilesPath = FileIn("profiles.json");
        File.WriteAllText(profilesPath, "[1,");
        ProfileStore profiles = new ProfileStore(profilesPath);
        Assert.False(profiles.Save(new AppProfile { ProcessName = "game" }));
        Assert.False(profiles.StorageHealthy);
        Assert.Empty(profiles.LoadAll().Profiles);
        Assert.Equal("[1,", File.ReadAllText(profilesPath));
    }

    [Fact]
    public void ProfileAndPresetSaveReloadAndDelete()
    {
        string exe = FileIn("game.exe");
        ProfileStore profiles = new ProfileStore(FileIn("profiles.json"));
        AppProfile profile = new AppProfile { ProcessName = "game", ExecutablePath = exe, ScreenThreshold = 8.5m, ScreenRegion = RectData.FromRectangle(new Rectangle(1, 2, 30, 40)) };
        Assert.True(profiles.Save(profile));
        profile.ScreenIntervalMs = 700;
        Assert.True(profiles.Save(profile));
        AppProfile loaded = new ProfileStore(FileIn("profiles.json")).Load("GAME", exe);
        Assert.Equal(700, loaded.ScreenIntervalMs);
        Assert.Equal(8.5m, loaded.ScreenThreshold);
        Assert.Equal(new Rectangle(1, 2, 30, 40), loaded.ScreenRegion.ToRectangle());
        Assert.False(loaded.CloseNotifierWhenGameExits.HasValue);
        Assert.Single(profiles.LoadAll().Profiles);

        ManualPresetStore presets = new ManualPresetStore(FileIn("manual-presets.json"));
        Assert.True(presets.Save("game", "Ranked", profile));
        Assert.True(presets.Save("game", "Casual", profile));
        Assert.Equal(new[] { "Ranked", "Casual" }, presets.GetNames("game", exe).ToArray());
        Assert.Equal(700, presets.Load("game", exe, "ranked").ScreenIntervalMs);
        Assert.True(presets.Delete("game", exe, "ranked"));
        Assert.Null(presets.Load("game", exe, "Ranked"));
        Assert.Equal(new[] { "Casual" }, new ManualPresetStore(FileIn("manual-presets.json")).GetNames("game", exe).ToArray());
    }

    [Fact]
    public void ExactIdentityIsNeverAnsweredByNameOnlyRecordsUntilCopied()
    {
        string exe = FileIn("game.exe");
        ProfileStore profiles = new ProfileStore(FileIn("profiles.json"));
        Assert.True(profiles.CopyLegacyToPath("game", exe));
        Assert.True(profiles.Save(new AppProfile { ProcessName = "game", ScreenIntervalMs = 900 }));
        Assert.True(profiles.Save(new AppProfile { ProcessName = "game", ExecutablePath = FileIn("other.exe"), ScreenIntervalMs = 100 }));
        Assert.Null(profiles.Load("game", exe));
        Assert.Equal(900, profiles.Load("game").ScreenIntervalMs);

        Assert.True(profiles.CopyLegacyToPath("game", exe));
        Assert.Equal(900, profiles.Load("game", exe).ScreenIntervalMs);
        Assert.Equal(exe, profiles.Load("game", exe).ExecutablePath);
        Assert.NotNull(profiles.Load("game"));
        Assert.Equal(100, profiles.Load("game", FileIn("other.exe")).ScreenIntervalMs);

        ManualPresetStore presets = new ManualPresetStore(FileIn("manual-presets.json"));
        Assert.True(presets.Save("game", "Old", new AppProfile { ProcessName = "game" }));
        Assert.Empty(presets.GetNames("game", exe));
        Assert.True(presets.CopyLegacyToPath("game", exe));
        Assert.Equal(exe, presets.Load("game", exe, "Old").ExecutablePath);
        Assert.Equal(new[] { "Old" }, presets.GetNames("game").ToArray());
    }

    [Fact]
    public void SnapshotRestoresChangedFileAndRemovesNewOne()
    {
        string existing = FileIn("settings.json");
        string absent = FileIn("automation-profiles.json");
        File.WriteAllText(existing, "{\"Theme\":\"Light\"}");
        JsonFileStorage.FileSnapshot before, nothing;
        string error;
        Assert.True(JsonFileStorage.FileSnapshot.TryCapture(existing, out before, out error));
        Assert.True(JsonFileStorage.FileSnapshot.TryCapture(absent, out nothing, out error));
        Assert.True(JsonFileStorage.TryAtomicWriteText(existing, "{}", out error));
        Assert.True(new ProfileStore(absent).Save(new AppProfile { ProcessName = "game" }));

        Assert.True(before.TryRestore(out error));
        Assert.Equal("", error);
        Assert.True(nothing.TryRestore(out error));
        Assert.Equal("{\"Theme\":\"Light\"}", File.ReadAllText(existing));
        Assert.False(File.Exists(existing + ".bak"));
        Assert.False(File.Exists(absent));
        Assert.False(File.Exists(absent + ".bak"));
    }

    [Fact]
    public void ProgramIdentityRules()
    {
        string exe = FileIn("game.exe");
        Assert.Equal("", ProgramIdentity.NormalizePath("  "));
        Assert.Equal("", ProgramIdentity.NormalizePath("game.exe"));
        Assert.Equal(exe, ProgramIdentity.NormalizePath("\"" + exe + "\""));
        Assert.True(ProgramIdentity.Same("Game", null, "game", "relative\\game.exe"));
        Assert.False(ProgramIdentity.Same("game", "", "game", exe));
        Assert.True(ProgramIdentity.Same("game", exe, "GAME", exe.ToUpperInvariant()));
        Assert.False(ProgramIdentity.MatchesStored(null, null, "", ""));
        Assert.Equal("game", ProgramIdentity.SettingsKey("game", ""));
        Assert.NotEqual("game", ProgramIdentity.SettingsKey("game", exe));
        Assert.Equal(ProgramIdentity.SettingsKey("game", exe), ProgramIdentity.SettingsKey("game", exe.ToUpperInvariant()));
    }
}
