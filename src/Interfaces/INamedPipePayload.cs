/*
 * The envelope a receiver gets: ids, both ends' roles, and the message with its type.
 */
using System;

namespace Interfaces
{
    public interface INamedPipePayload
    {
        string Id { get; }

        int Pid { get; }

        int RemotePid { get; }

        string Version { get; }

        Type DataObjectType { get; }

        NamedPipeRoleEnum Sender { get; }

        NamedPipeRoleEnum Receiver { get; }

        object Data { get; }
    }
}
