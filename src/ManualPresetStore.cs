/*
 * Loads and saves the named manual presets ({"Presets":[...]}) in manual-presets.json through
 * JsonFileStorage. A preset belongs to one program identity (process name plus executable path)
 * and is found by that identity and its name, ignoring case; presets saved before paths were
 * known have a blank path and are reached only through GetNames(name) and CopyLegacyToPath. As in
 * AppearanceStore, every load sets StorageHealthy, and nothing is written over a file that could
 * not be loaded.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

public class NamedAppPreset
{
    public string ProcessName { get; set; }
    public string ExecutablePath { get; set; }
    public string PresetName { get; set; }
    public AppProfile Profile { get; set; }
}

public class ManualPresetContainer
{
    public List<NamedAppPreset> Presets { get; set; }

    public ManualPresetContainer()
    {
        Presets = new List<NamedAppPreset>();
    }
}

public class ManualPresetStore
{
    private string path;
    private JavaScriptSerializer serializer = new JavaScriptSerializer();
    public bool StorageHealthy { get; private set; }
    /// <summary>
    /// Only ever set to true, like AppearanceStore.RecoveredFromBackup.
    /// </summary>
    public bool RecoveredFromBackup { get; private set; }

    public ManualPresetStore(string filePath)
    {
        path = filePath;
        StorageHealthy = true;
    }

    /// <summary>
    /// Never returns null, and Presets is never null; an unreadable file gives an empty container
    /// with StorageHealthy false.
    /// </summary>
    public ManualPresetContainer LoadAll()
    {
        ManualPresetContainer data;
        string rawJson;
        bool recoveredFromBackup;
        string error;
        bool loaded = JsonFileStorage.TryLoad<ManualPresetContainer>(path, serializer, out data, out rawJson, out recoveredFromBackup, out error);
        StorageHealthy = loaded;
        if (recoveredFromBackup) RecoveredFromBackup = true;
        if (!loaded || data == null) data = new ManualPresetContainer();
        if (data.Presets == null) data.Presets = new List<NamedAppPreset>();
        return data;
    }

    public bool ValidateStorage()
    {
        LoadAll();
        return StorageHealthy;
    }

    public AppProfile Load(string processName, string executablePath, string presetName)
    {
        ManualPresetContainer container = LoadAll();
        int index = IndexOf(container, processName, executablePath, presetName);
        return index < 0 ? null : container.Presets[index].Profile;
    }

    public List<string> GetNames(string processName, string executablePath)
    {
        List<string> names = new List<string>();
        foreach (NamedAppPreset preset in LoadAll().Presets)
        {
            if (Matches(preset, processName, executablePath)) names.Add(preset.PresetName);
        }
        return names;
    }

    public List<string> GetNames(string processName)
    {
        return GetNames(processName, null);
    }

    public bool Save(string processName, string presetName, AppProfile profile)
    {
        ManualPresetContainer container = LoadAll();
        if (!StorageHealthy) return false;
        Put(container, new NamedAppPreset { ProcessName = processName, ExecutablePath = profile.ExecutablePath, PresetName = presetName, Profile = profile });
        return Write(container);
    }

    /// <summary>
    /// True when the preset is gone afterwards, including when there was none to delete.
    /// </summary>
    public bool Delete(string processName, string executablePath, string presetName)
    {
        ManualPresetContainer container = LoadAll();
        if (!StorageHealthy) return false;
        int index = IndexOf(container, processName, executablePath, presetName);
        if (index < 0) return true;
        container.Presets.RemoveAt(index);
        return Write(container);
    }

    /// <summary>
    /// Copies every name-only preset of the process to the exact path, replacing presets of the
    /// same name there; the originals stay.
    /// </summary>
    public bool CopyLegacyToPath(string processName, string executablePath)
    {
        ManualPresetContainer container = LoadAll();
        if (!StorageHealthy) return false;
        string normalizedPath = ProgramIdentity.NormalizePath(executablePath);
        List<NamedAppPreset> copies = new List<NamedAppPreset>();
        foreach (NamedAppPreset preset in container.Presets)
        {
            if (!Matches(preset, processName, null) || preset.Profile == null) continue;
            NamedAppPreset copy = serializer.Deserialize<NamedAppPreset>(serializer.Serialize(preset));
            copy.ExecutablePath = normalizedPath;
            copy.Profile.ExecutablePath = normalizedPath;
            copies.Add(copy);
        }
        if (copies.Count == 0) return true;
        foreach (NamedAppPreset copy in copies) Put(container, copy);
        return Write(container);
    }

    private static bool Matches(NamedAppPreset preset, string processName, string executablePath)
    {
        return preset != null && ProgramIdentity.MatchesStored(preset.ProcessName, preset.ExecutablePath, processName, executablePath);
    }

    private static int IndexOf(ManualPresetContainer container, string processName, string executablePath, string presetName)
    {
        return container.Presets.FindIndex(delegate(NamedAppPreset p) {
            return Matches(p, processName, executablePath) && string.Equals(p.PresetName, presetName, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Replaces the preset of the same identity and name in place, or adds it at the end.
    /// </summary>
    private static void Put(ManualPresetContainer container, NamedAppPreset preset)
    {
        int index = IndexOf(container, preset.ProcessName, preset.ExecutablePath, preset.PresetName);
        if (index >= 0) container.Presets[index] = preset;
        else container.Presets.Add(preset);
    }

    private bool Write(ManualPresetContainer container)
    {
        string error;
        bool saved = JsonFileStorage.TryAtomicWriteText(path, serializer.Serialize(container), out error);
        StorageHealthy = saved;
        return saved;
    }
}
