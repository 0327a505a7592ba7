/*
 * Stand-in for Windows' kernel32.dll, built by stubs.targets as libkernel32.dll.so so that
 * DllImport("kernel32.dll") finds it on Linux. It holds only the calls that BaseStream makes.
 *
 * Here .NET makes a named pipe out of a Unix domain socket, and the pipe handle's value is the
 * socket's descriptor, so the socket's peer credentials give the process id of the other end.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/socket.h>

static int GetPeerProcessId(intptr_t pipe, uint32_t *processId)
{
    struct ucred credentials;
    socklen_t length = sizeof(credentials);

    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &credentials, &length) != 0)
    {
        return 0;
    }

    *processId = (uint32_t)credentials.pid;
    return 1;
}

int GetNamedPipeClientProcessId(intptr_t pipe, uint32_t *clientProcessId)
{
    return GetPeerProcessId(pipe, clientProcessId);
}

int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *serverProcessId)
{
    return GetPeerProcessId(pipe, serverProcessId);
}
