/*
 * A snapshot of the process whose audio is muted or restored: its id, start time, name and
 * executable path. It never holds the Process itself.
 */
public sealed class AudioMuteTarget
{
    public int ProcessId { get; set; }
    public long StartUtcTicks { get; set; }
    public string ProcessName { get; set; }
    public string ExecutablePath { get; set; }
}
