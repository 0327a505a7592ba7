namespace Interfaces
{
    /// <summary>
    /// What an end of the pipe tells about itself when a payload is encoded.
    /// </summary>
    public interface IStreamInfo
    {
        int Pid { get; }

        int RemotePid { get; }

        NamedPipeRoleEnum Sender { get; }

        NamedPipeRoleEnum Receiver { get; }
    }
}
