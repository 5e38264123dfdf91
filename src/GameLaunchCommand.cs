/*
 * The request to target a game: its process identity (name, id, start time, executable path) and
 * the startup options that come with it. ActivateOnly only brings the running copy to the front.
 * Travels inside a LocalCommandEnvelope between copies of the program.
 */
public sealed class GameLaunchCommand
{
    public string ProcessName { get; set; }
    public int ProcessId { get; set; }
    public long StartUtcTicks { get; set; }
    public string ExecutablePath { get; set; }
    public bool AutoMonitor { get; set; }
    public bool StartMinimized { get; set; }
    public bool MuteGameOnLaunch { get; set; }
    public bool ActivateOnly { get; set; }
}
