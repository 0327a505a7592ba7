namespace Interfaces
{
    /// <summary>
    /// The states that an end reports to its traffic monitors.
    /// </summary>
    public enum NamedPipeStateEnum
    {
        Create,
        ServerWaiting,
        ClientWaiting,
        PeerAuthentication,
        Listen,
        Wait,
        Send,
        Receive,
        Acknowledge,
        Stop,
        ServerEnd
    }
}
