/*
 * Sends a request with an observer for its replies, and closes the connection.
 */
using System;
using System.Threading.Tasks;

namespace Interfaces
{
    public interface INamedPipeService
    {
        Task<IDisposable> SendRequest(object data, IObserver<INamedPipePayload> observer);

        Task CloseConnection();
    }
}
