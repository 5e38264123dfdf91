// Job 24: which output a saved selection resolves to.
using System.Collections.Generic;
using Xunit;

public class AudioOutputSelectionTests
{
    /// <summary>
    /// Builds one entry; IsAvailable false marks an entry that Resolve and TryResolveDeviceId must
    /// not pick.
    /// </summary>
    private static AudioOutputDevice Device(int id, string endpoint, string name, bool available)
    {
        return new AudioOutputDevice { DeviceId = id, EndpointId = endpoint, Name = name, IsAvailable = available };
    }

    /// <summary>
    /// List index and DeviceId differ by one. Devices[0] is the default entry with DeviceId -1, so
    /// Devices[2] is the Headset with DeviceId 1. The two "USB Audio" entries share a name but not
    /// an endpoint, and "{hdmi}" is unavailable.
    /// </summary>
    private static readonly List<AudioOutputDevice> Devices = new List<AudioOutputDevice>
    {
        Device(-1, "", AudioOutputSelection.DefaultName, true),
        Device(0, "{speakers}", "Speakers", true),
        Device(1, "{headset}", "Headset", true),
        Device(2, "{hdmi}", "Monitor", false),
        Device(3, "{usb-a}", "USB Audio", true),
        Device(4, "{usb-b}", "USB Audio", true)
    };

    [Fact]
    public void DefaultSelectionUsesTheListedDefaultEntry()
    {
        // An empty endpoint selects the default entry even when a legacy name is saved too. A null
        // list still yields an entry with DeviceId -1 rather than null.
        Assert.Same(Devices[0], AudioOutputSelection.Resolve(Devices, "", "Headset"));
        Assert.Same(Devices[0], AudioOutputSelection.Resolve(Devices, null, null));
        Assert.Equal(-1, AudioOutputSelection.Resolve(null, "", null).DeviceId);
    }

    [Fact]
    public void EndpointIdWinsOverTheLegacyName()
    {
        // "{headset}" resolves to Devices[2] although the saved legacy name "Speakers" points at
        // another entry.
        Assert.Same(Devices[2], AudioOutputSelection.Resolve(Devices, "{headset}", "Speakers"));
    }

    [Fact]
    public void LegacyNameMatchesOneDeviceIgnoringCase()
    {
        // The lowercase "speakers" still finds the single "Speakers" entry.
        Assert.Same(Devices[1], AudioOutputSelection.Resolve(Devices, null, "speakers"));
    }

    [Fact]
    public void AmbiguousOrUnavailableChoicesStayUnresolved()
    {
        // Two entries share "USB Audio", so the name picks neither. The result is a placeholder
        // with DeviceId -2 that is unavailable and keeps the saved name.
        AudioOutputDevice ambiguous = AudioOutputSelection.Resolve(Devices, null, "USB Audio");
        Assert.Equal(-2, ambiguous.DeviceId);
        Assert.False(ambiguous.IsAvailable);
        Assert.Equal("USB Audio", ambiguous.Name);

        // A known but unavailable endpoint gives the same -2 placeholder. It keeps the endpoint
        // and uses the generic name "Audio output".
        AudioOutputDevice unavailable = AudioOutputSelection.Resolve(Devices, "{hdmi}", null);
        Assert.Equal(-2, unavailable.DeviceId);
        Assert.Equal("{hdmi}", unavailable.EndpointId);
        Assert.Equal("Audio output", unavailable.Name);
    }

    [Fact]
    public void TryResolveDeviceIdNeedsExactlyOneAvailableEndpoint()
    {
        int id;
        // The empty endpoint maps to the default's -1 and succeeds. "{usb-b}" yields DeviceId 4,
        // not its list index 5.
        Assert.True(AudioOutputSelection.TryResolveDeviceId(Devices, "", out id));
        Assert.Equal(-1, id);
        Assert.True(AudioOutputSelection.TryResolveDeviceId(Devices, "{usb-b}", out id));
        Assert.Equal(4, id);
        // Failure reports -2. The uppercase "{HEADSET}" fails, so endpoint matching is
        // case-sensitive, unlike the legacy name match.
        Assert.False(AudioOutputSelection.TryResolveDeviceId(Devices, "{hdmi}", out id));
        Assert.Equal(-2, id);
        Assert.False(AudioOutputSelection.TryResolveDeviceId(Devices, "{HEADSET}", out id));

        // A second available entry with the same endpoint makes "{headset}" ambiguous, so it fails
        // as well.
        List<AudioOutputDevice> duplicated = new List<AudioOutputDevice>(Devices);
        duplicated.Add(Device(5, "{headset}", "Headset copy", true));
        Assert.False(AudioOutputSelection.TryResolveDeviceId(duplicated, "{headset}", out id));
        Assert.Equal(-2, id);
    }
}
