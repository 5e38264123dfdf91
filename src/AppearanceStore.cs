/*
 * Loads and saves the alert tool's user preferences as JSON through JsonFileStorage, then repairs
 * the loaded object so every string, volume and dictionary has a usable value. AppearanceSettings
 * carries the values and its constructor supplies the defaults; AppearanceStore owns the file path
 * and the serializer. Load runs before Save and decides whether saving is allowed: after a failed
 * load, Save refuses to write until a later load succeeds.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

public class AppearanceSettings
{
    public string Theme { get; set; }
    public string Accent { get; set; }
    public bool AutoSaveProfiles { get; set; }
    public bool SaveBaselines { get; set; }
    public string AudioDeviceName { get; set; }
    public string AudioEndpointId { get; set; }
    public int AlertVolume { get; set; }
    public bool CaptureHealthEnabled { get; set; }
    public bool WindowsNotifications { get; set; }
    public bool NotifyOnlyFinalStage { get; set; }
    public string Language { get; set; }
    public bool GameLaunchWatcherEnabled { get; set; }
    public bool StartWatcherWithWindows { get; set; }
    public bool CloseNotifierWhenGameExits { get; set; }
    public bool QuickStartSeen { get; set; }
    public bool TranslateActivityLog { get; set; }
    public bool ExperimentalApplicationFilter { get; set; }
    public string LastSelectedProcessName { get; set; }
    public string LastSelectedExecutablePath { get; set; }
    public Dictionary<string, string> LegacyApplicationPaths { get; set; }
    public Dictionary<string, string> LegacyAutomationPaths { get; set; }
    public int AutomationIdentityVersion { get; set; }
    public Dictionary<string, string> ActiveManualPresets { get; set; }

    /// <summary>
    /// These assignments are the defaults for a fresh install. They are also what Load returns
    /// whenever the file cannot be read. AutomationIdentityVersion is not set here, so it starts at
    /// 0.
    /// </summary>
    public AppearanceSettings()
    {
        Theme = "Dark";
        Accent = "Blue";
        AutoSaveProfiles = true;
        SaveBaselines = true;
        AudioDeviceName = "Default Windows output";
        AudioEndpointId = null;
        AlertVolume = 100;
        CaptureHealthEnabled = true;
        WindowsNotifications = false;
        NotifyOnlyFinalStage = true;
        Language = "en";
        GameLaunchWatcherEnabled = false;
        StartWatcherWithWindows = true;
        CloseNotifierWhenGameExits = false;
        QuickStartSeen = false;
        TranslateActivityLog = false;
        ExperimentalApplicationFilter = false;
        LastSelectedProcessName = "";
        LastSelectedExecutablePath = "";
        LegacyApplicationPaths = new Dictionary<string, string>();
        LegacyAutomationPaths = new Dictionary<string, string>();
        ActiveManualPresets = new Dictionary<string, string>();
    }
}

public class AppearanceStore
{
    private string path;
    private JavaScriptSerializer serializer = new JavaScriptSerializer();
    /// <summary>
    /// Gate for Save. It is set by each Load and each Save, so one failure blocks all later writes
    /// until Load succeeds again.
    /// </summary>
    public bool StorageHealthy { get; private set; }
    /// <summary>
    /// Only ever set to true, so it stays true for the life of the store once any load reports
    /// recovery.
    /// </summary>
    public bool RecoveredFromBackup { get; private set; }
    public string LastError { get; private set; }

    public AppearanceStore(string filePath)
    {
        path = filePath;
        StorageHealthy = true;
        RecoveredFromBackup = false;
        LastError = "";
    }

    /// <summary>
    /// Returns the stored settings with defaults repaired, or a new default object when loading
    /// fails or yields null. It never returns null.
    /// </summary>
    public AppearanceSettings Load()
    {
        AppearanceSettings data;
        string rawJson;
        bool recoveredFromBackup;
        string error;
        bool loaded = JsonFileStorage.TryLoad<AppearanceSettings>(
            path,
            serializer,
            out data,
            out rawJson,
            out recoveredFromBackup,
            out error);
        StorageHealthy = loaded;
        // Not reset when a load does not recover, so an earlier recovery stays visible to callers.
        if (recoveredFromBackup) RecoveredFromBackup = true;
        LastError = loaded ? "" : error;
        if (!loaded || data == null) return new AppearanceSettings();
        // Looks for the quoted key name anywhere in the raw JSON text, ignoring case. This
        // separates a key that is absent from a key explicitly stored as false or true.
        bool hasCloseSetting = rawJson.IndexOf(
            "\"CloseNotifierWhenGameExits\"",
            StringComparison.OrdinalIgnoreCase) >= 0;
        bool hasFinalOnlySetting = rawJson.IndexOf(
            "\"NotifyOnlyFinalStage\"",
            StringComparison.OrdinalIgnoreCase) >= 0;
        // When a key is absent, the value is forced to its default, whatever deserialization left
        // in the object.
        if (!hasCloseSetting) data.CloseNotifierWhenGameExits = false;
        if (!hasFinalOnlySetting) data.NotifyOnlyFinalStage = true;
        if (string.IsNullOrWhiteSpace(data.Language)) data.Language = "en";
        if (string.IsNullOrWhiteSpace(data.Theme)) data.Theme = "Dark";
        if (string.IsNullOrWhiteSpace(data.Accent)) data.Accent = "Blue";
        if (string.IsNullOrWhiteSpace(data.AudioDeviceName))
            data.AudioDeviceName = "Default Windows output";
        // Out-of-range volumes reset to full rather than being clamped: 150 becomes 100, and so
        // does -5.
        if (data.AlertVolume < 0 || data.AlertVolume > 100) data.AlertVolume = 100;
        // A JSON null for a dictionary would otherwise reach callers, so each one is replaced with
        // an empty dictionary.
        if (data.ActiveManualPresets == null)
            data.ActiveManualPresets = new Dictionary<string, string>();
        if (data.LegacyApplicationPaths == null)
            data.LegacyApplicationPaths = new Dictionary<string, string>();
        if (data.LegacyAutomationPaths == null)
            data.LegacyAutomationPaths = new Dictionary<string, string>();
        return data;
    }

    /// <summary>
    /// Returns false without writing when data is null or an earlier load or save failed; otherwise
    /// the outcome of the atomic write decides both the result and StorageHealthy.
    /// </summary>
    public bool Save(AppearanceSettings data)
    {
        if (data == null) return false;
        if (!StorageHealthy) return false;
        string error;
        bool saved = JsonFileStorage.TryAtomicWriteText(
            path,
            serializer.Serialize(data),
            out error);
        StorageHealthy = saved;
        LastError = saved ? "" : error;
        return saved;
    }
}
