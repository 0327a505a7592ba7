using System;

namespace Interfaces
{
    /// <summary>
    /// The envelope that goes over the pipe. Data holds the message as a JObject once it has been
    /// encoded, and DataObjectType tells the receiver what the message was.
    /// </summary>
    public class NamedPipePayload : INamedPipePayload
    {
        public string Id { get; set; }

        public int Pid { get; set; }

        public int RemotePid { get; set; }

        public string Version { get; set; }

        public Type DataObjectType { get; set; }

        public NamedPipeRoleEnum Sender { get; set; }

        public NamedPipeRoleEnum Receiver { get; set; }

        public object Data { get; set; }
    }
}
