// Jobs 9-13: the rules of settings and profiles on disk (JsonFileStorage and its stores) and the
// program identity they are keyed by. Each test works in its own temporary folder.
using System;
using System.IO;
using Xunit;

/// <summary>
/// Each test gets a fresh folder under the temp path. xUnit builds a new instance for every test;
/// the constructor creates the folder and Dispose deletes it recursively.
/// </summary>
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
    public void DamagedFilesWithoutGoodBackupAreNeverOverwritten()
    {
        string path = FileIn("settings.json");
        File.WriteAllText(path, "not json");
        File.WriteAllText(path + ".bak", "[1,");
        AppearanceStore settings = new AppearanceStore(path);
        // With both the file and its backup unreadable, Load falls back to defaults (here the Dark
        // theme), reports storage as unhealthy and sets a non-empty error.
        Assert.Equal("Dark", settings.Load().Theme);
        Assert.False(settings.StorageHealthy);
        Assert.NotEqual("", settings.LastError);
        // Save then refuses, and the damaged file keeps its original text.
        Assert.False(settings.Save(new AppearanceSettings()));
        Assert.Equal("not json", File.ReadAllText(path));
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
        // Capturing a file that does not exist yet also succeeds; that snapshot records the file's
        // absence.
        Assert.True(JsonFileStorage.FileSnapshot.TryCapture(absent, out nothing, out error));
        Assert.True(JsonFileStorage.TryAtomicWriteText(existing, "{}", out error));
        Assert.True(new ProfileStore(absent).Save(new AppProfile { ProcessName = "game" }));

        // Restoring puts back the captured content with an empty error. Restoring the absent
        // file's snapshot deletes the file ProfileStore created, and neither file is left with a
        // .bak beside it.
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
        // A bare file name is not a full path, so it normalizes to empty, like blank input. Quotes
        // around a full path are removed.
        Assert.Equal("", ProgramIdentity.NormalizePath("game.exe"));
        Assert.Equal(exe, ProgramIdentity.NormalizePath("\"" + exe + "\""));
        // Without a full path on either side, the process names alone decide, ignoring case. A
        // full path on only one side makes them different programs, and two full paths are
        // compared ignoring case.
        Assert.True(ProgramIdentity.Same("Game", null, "game", "relative\\game.exe"));
        Assert.False(ProgramIdentity.Same("game", "", "game", exe));
        Assert.True(ProgramIdentity.Same("game", exe, "GAME", exe.ToUpperInvariant()));
        // Null and empty values never match a stored entry.
        Assert.False(ProgramIdentity.MatchesStored(null, null, "", ""));
        Assert.Equal("game", ProgramIdentity.SettingsKey("game", ""));
        // A full path makes the settings key differ from the bare name. The key ignores the path's
        // case, so the same exe written in either case shares its settings.
        Assert.NotEqual("game", ProgramIdentity.SettingsKey("game", exe));
        Assert.Equal(ProgramIdentity.SettingsKey("game", exe), ProgramIdentity.SettingsKey("game", exe.ToUpperInvariant()));
    }
}
