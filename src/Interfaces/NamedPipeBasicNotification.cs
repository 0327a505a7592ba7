/*
 * A notification that cannot change after construction, because every property has a private
 * setter and is set only in the constructor.
 */
namespace Interfaces
{
    public class NamedPipeBasicNotification : INamedPipeNotification
    {
        public string Sender { get; private set; }

        public NamedPipeStateEnum State { get; private set; }

        public int Pid { get; private set; }

        public int RemotePid { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// No argument is checked; each is stored as given.
        /// </summary>
        public NamedPipeBasicNotification(string sender, NamedPipeStateEnum state, int pid, int remotePid, string message)
        {
            Sender = sender;
            State = state;
            Pid = pid;
            RemotePid = remotePid;
            Message = message;
        }
    }
}
