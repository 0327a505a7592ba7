/*
 * A report that an end gives its monitors: sender, state, both process ids, text.
 */
namespace Interfaces
{
    public interface INamedPipeNotification
    {
        string Sender { get; }

        NamedPipeStateEnum State { get; }

        int Pid { get; }

        int RemotePid { get; }

        string Message { get; }
    }
}
