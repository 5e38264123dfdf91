/// <summary>
/// Carries one GameLaunchCommand with a request id; Protocol starts at 2.
/// </summary>
public sealed class LocalCommandEnvelope
{
    public LocalCommandEnvelope()
    {
        Protocol = 2;
    }

    public int Protocol { get; set; }
    public string RequestId { get; set; }
    public GameLaunchCommand Command { get; set; }
}
