/*
 * One audio output as the sound list shows it. DeviceId is the waveOut device number, -1 for the
 * default output and -2 for a saved choice that could not be resolved; EndpointId is the Core
 * Audio endpoint id. Equality stays by reference.
 */
public sealed class AudioOutputDevice
{
    public int DeviceId { get; set; }
    public string EndpointId { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public bool IsAvailable { get; set; }

    public override string ToString()
    {
        return string.IsNullOrEmpty(DisplayName) ? Name : DisplayName;
    }
}
