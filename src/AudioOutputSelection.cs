/*
 * Chooses the output device for a saved selection: Resolve filters the devices by endpoint id, or
 * by name when only a legacy name is saved, and then has TryResolveDeviceId confirm that the
 * chosen endpoint id is unique. DeviceId -1 marks the system default and -2 marks an unresolved
 * choice in both methods.
 */
using System;
using System.Collections.Generic;

public static class AudioOutputSelection
{
    public const string DefaultName = "Default Windows output";

    private static AudioOutputDevice DefaultDevice()
    {
        return new AudioOutputDevice { DeviceId = -1, EndpointId = "", Name = DefaultName, IsAvailable = true };
    }

    public static AudioOutputDevice Resolve(IList<AudioOutputDevice> devices, string endpointId, string legacyName)
    {
        // Because && binds tighter than ||, an empty id always selects the default, but a null id
        // does so only when the legacy name is blank or equals DefaultName.
        if (endpointId == "" || endpointId == null && (string.IsNullOrWhiteSpace(legacyName) || string.Equals(legacyName, DefaultName, StringComparison.OrdinalIgnoreCase)))
        {
            if (devices != null)
                foreach (AudioOutputDevice device in devices)
                    if (device != null && device.IsAvailable && device.DeviceId == -1 && device.EndpointId == "") return device;
            return DefaultDevice();
        }

        AudioOutputDevice matchedDevice = null;
        int matchCount = 0;
        if (devices != null)
        {
            foreach (AudioOutputDevice device in devices)
            {
                // Only real endpoints qualify: unavailable entries, negative ids and blank
                // endpoint ids are skipped.
                if (device == null || !device.IsAvailable || device.DeviceId < 0 || string.IsNullOrWhiteSpace(device.EndpointId)) continue;
                bool matches = endpointId != null
                    ? string.Equals(device.EndpointId, endpointId, StringComparison.Ordinal)
                    : string.Equals(device.Name, legacyName, StringComparison.OrdinalIgnoreCase);
                if (matches)
                {
                    matchedDevice = device;
                    matchCount++;
                }
            }
        }

        int resolvedDeviceId;
        // Two devices sharing a legacy name count 2 and fall through, and a name match whose
        // endpoint id also appears on another available device fails the second check.
        if (matchCount == 1 && TryResolveDeviceId(devices, matchedDevice.EndpointId, out resolvedDeviceId)) return matchedDevice;

        // Keeps the saved endpoint id and name, flagged unavailable.
        return new AudioOutputDevice { DeviceId = -2, EndpointId = endpointId, Name = string.IsNullOrWhiteSpace(legacyName) ? "Audio output" : legacyName, IsAvailable = false };
    }

    public static bool TryResolveDeviceId(IList<AudioOutputDevice> devices, string endpointId, out int deviceId)
    {
        deviceId = -2;
        // An empty id resolves to -1 without consulting the list.
        if (endpointId == "") { deviceId = -1; return true; }
        if (endpointId == null || devices == null) return false;
        int matches = 0;
        foreach (AudioOutputDevice device in devices)
        {
            if (device == null || !device.IsAvailable || device.DeviceId < 0 || string.IsNullOrWhiteSpace(device.EndpointId) || !string.Equals(device.EndpointId, endpointId, StringComparison.Ordinal)) continue;
            deviceId = device.DeviceId;
            matches++;
        }
        if (matches == 1) return true;
        // Zero or several matches leave -2.
        deviceId = -2;
        return false;
    }
}
