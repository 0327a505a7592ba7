/*
 * The two roles an end can have, used for a payload's Sender and Receiver.
 */
namespace Interfaces
{
    public enum NamedPipeRoleEnum
    {
        Server,
        Client
    }
}
