/*
 * Loads and saves the per-program profiles ({"Profiles":[...]}) through JsonFileStorage. The
 * program keeps two of these stores: profiles.json for the settings and automation-profiles.json
 * for the game-start automation. A profile is found by its exact identity (process name plus
 * executable path); Load(name) finds only the older name-only record, and CopyLegacyToPath copies
 * that record to an exact path while keeping it. As in AppearanceStore, every load sets
 * StorageHealthy, and nothing is written over a file that could not be loaded.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

public class ProfileContainer
{
    public List<AppProfile> Profiles { get; set; }

    public ProfileContainer()
    {
        Profiles = new List<AppProfile>();
    }
}

public class ProfileStore
{
    private string path;
    private JavaScriptSerializer serializer = new JavaScriptSerializer();
    public bool StorageHealthy { get; private set; }
    /// <summary>
    /// Only ever set to true, like AppearanceStore.RecoveredFromBackup.
    /// </summary>
    public bool RecoveredFromBackup { get; private set; }

    public ProfileStore(string filePath)
    {
        path = filePath;
        StorageHealthy = true;
    }

    /// <summary>
    /// Never returns null, and Profiles is never null; an unreadable file gives an empty container
    /// with StorageHealthy false.
    /// </summary>
    public ProfileContainer LoadAll()
    {
        ProfileContainer data;
        string rawJson;
        bool recoveredFromBackup;
        string error;
        bool loaded = JsonFileStorage.TryLoad<ProfileContainer>(path, serializer, out data, out rawJson, out recoveredFromBackup, out error);
        StorageHealthy = loaded;
        if (recoveredFromBackup) RecoveredFromBackup = true;
        if (!loaded || data == null) data = new ProfileContainer();
        if (data.Profiles == null) data.Profiles = new List<AppProfile>();
        return data;
    }

    public bool ValidateStorage()
    {
        LoadAll();
        return StorageHealthy;
    }

    public AppProfile Load(string processName, string executablePath)
    {
        ProfileContainer container = LoadAll();
        int index = IndexOf(container, processName, executablePath);
        return index < 0 ? null : container.Profiles[index];
    }

    public AppProfile Load(string processName)
    {
        return Load(processName, null);
    }

    public bool Save(AppProfile profile)
    {
        ProfileContainer container = LoadAll();
        if (!StorageHealthy) return false;
        Put(container, profile);
        return Write(container);
    }

    public bool ReplaceAll(List<AppProfile> profiles)
    {
        LoadAll();
        if (!StorageHealthy) return false;
        ProfileContainer container = new ProfileContainer();
        if (profiles != null) container.Profiles.AddRange(profiles);
        return Write(container);
    }

    public bool CopyLegacyToPath(string processName, string executablePath)
    {
        ProfileContainer container = LoadAll();
        if (!StorageHealthy) return false;
        int index = IndexOf(container, processName, null);
        if (index < 0) return true;
        AppProfile copy = serializer.Deserialize<AppProfile>(serializer.Serialize(container.Profiles[index]));
        copy.ExecutablePath = ProgramIdentity.NormalizePath(executablePath);
        Put(container, copy);
        return Write(container);
    }

    private static int IndexOf(ProfileContainer container, string processName, string executablePath)
    {
        return container.Profiles.FindIndex(delegate(AppProfile p) {
            return p != null && ProgramIdentity.MatchesStored(p.ProcessName, p.ExecutablePath, processName, executablePath);
        });
    }

    /// <summary>
    /// Replaces the profile of the same identity in place, or adds it at the end.
    /// </summary>
    private static void Put(ProfileContainer container, AppProfile profile)
    {
        int index = IndexOf(container, profile.ProcessName, profile.ExecutablePath);
        if (index >= 0) container.Profiles[index] = profile;
        else container.Profiles.Add(profile);
    }

    private bool Write(ProfileContainer container)
    {
        string error;
        bool saved = JsonFileStorage.TryAtomicWriteText(path, serializer.Serialize(container), out error);
        StorageHealthy = saved;
        return saved;
    }
}
