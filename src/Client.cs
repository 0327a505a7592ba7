/*
 * Connects as the client end of a named pipe on the local machine, checks the server process with
 * BaseStream's peer checks, and starts a background read loop. TryGetPipeReady connects once,
 * records the server pid and process, and then lets Listen deliver incoming payloads.
 * CloseConnection disposes the pipe and clears it, so a new Client is needed to connect again.
 */
using Interfaces;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Tasks;

namespace WelroLia.NamedPipe
{
    public class Client : BaseStream
    {
        public override NamedPipeRoleEnum Sender { get; set; } = NamedPipeRoleEnum.Client;

        public override NamedPipeRoleEnum Receiver { get; set; } = NamedPipeRoleEnum.Server;

        private NamedPipeClientStream Pipe { get; set; }

        /// <summary>
        /// False once CloseConnection has set Pipe to null.
        /// </summary>
        public override bool IsConnected
        {
            get
            {
                return Pipe?.IsConnected ?? false;
            }
        }

        public Client(string name)
        {
            // The client allows identification only, so the server cannot act under this client's
            // token.
            Pipe = new NamedPipeClientStream(
                ".",
                name,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                TokenImpersonationLevel.Identification);

            ioStream = Pipe;

            Sender = NamedPipeRoleEnum.Client;
            Receiver = NamedPipeRoleEnum.Server;
        }


        /// <summary>
        /// Does nothing when the pipe is not connected, so the pipe is disposed only while it is
        /// connected.
        /// </summary>
        public async Task CloseConnection()
        {
            await Task.Run(() =>
            {
                if (!Pipe.IsConnected)
                {
                    return;
                }

                Pipe.Dispose();

                Pipe = null;
            });
        }


        /// <summary>
        /// Returns true at once when already connected. Connect waits up to 1000 ms, and a timeout
        /// or any other failure comes back as false through RaiseError. An unauthorized server also
        /// gives false.
        /// </summary>
        public override Task<bool> TryGetPipeReady()
        {
            return Task.Factory.StartNew(() =>
            {
                if (Pipe.IsConnected)
                {
                    return true;
                }

                try
                {
                    TrafficUpdate(NamedPipeStateEnum.ClientWaiting, "");

                    Pipe.Connect(1000);

                    // The server pid is recorded before the peer checks, whereas Server records
                    // the client pid only after they pass.
                    RemotePid = GetNamedPipeServerPid(Pipe);

                    PeerProcess = GetServerProcess(Pipe);

                    if (!IsPeerAuthorized())
                    {
                        return RaiseError($"{Sender} refused connection.");
                    }

                    KeepListening = true;

                    TrafficUpdate(NamedPipeStateEnum.Listen, "");

                    // Runs in the background. Listen returns when KeepListening drops, and this
                    // loop then ends too, as a new Listen would return at once.
                    Task.Run(async () => 
                    { 
                        while (Pipe.IsConnected && KeepListening) 
                        { 
                            await Listen(); 
                        } 
                    });

                    return true;
                }
                catch (Exception e)
                {
                    return RaiseError($"Failed to connect: {e.Message}");
                }
            });
        }
    }
}
