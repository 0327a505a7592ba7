/*
 * Owns the server end of a single-instance named pipe and serves one client at a time. The
 * constructor starts Start, which creates the pipe and then loops: wait for a client, check it
 * with IsPeerAuthorized, listen until the read loop stops, and disconnect so the same pipe can
 * take the next client. StopServer clears KeepListening and disposes the pipe, and Start's loop
 * ends once Pipe is null.
 */
using WelroLia.NamedPipe.Messages;
using Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Tasks;

namespace WelroLia.NamedPipe
{
    public class Server : BaseStream
    {
        private string pipeName;

        public override NamedPipeRoleEnum Sender { get; set; } = NamedPipeRoleEnum.Server;

        public override NamedPipeRoleEnum Receiver { get; set; } = NamedPipeRoleEnum.Client;

        private NamedPipeServerStream Pipe { get; set; }

        public override bool IsConnected
        {
            get
            {
                return Pipe?.IsConnected ?? false;
            }
        }

        /// <summary>
        /// Service reads this to decide whether this process holds the server end.
        /// </summary>
        public bool Started { get; private set; } = false;

        public Server(string name)
        {
            pipeName = name;

            // Not awaited. Start runs synchronously up to its first await, so the pipe already
            // exists when the constructor returns, and the accept loop goes on in the background.
            Start();
        }
        
        
        /// <summary>
        /// Blocks in WaitForConnection until a client connects. An unauthorized client is
        /// disconnected without listening, and an authorized one is served until Listen's loop
        /// ends. Both paths disconnect, reset RemotePid and return true; only an already connected
        /// pipe gives false.
        /// </summary>
        public override Task<bool> TryGetPipeReady()
        {
            return Task.Factory.StartNew(() =>
            {
                if (Pipe.IsConnected)
                {
                    return RaiseError("Cannot accept more connections.");
                }

                TrafficUpdate(NamedPipeStateEnum.ServerWaiting, "");

                Pipe.WaitForConnection();

                PeerProcess = GetClientProcess(Pipe);

                if (IsPeerAuthorized())
                {
                    RemotePid = GetNamedPipeClientPid(Pipe);

                    KeepListening = true;

                    TrafficUpdate(NamedPipeStateEnum.Listen, "");

                    Listen().Wait();
                }

                TrafficUpdate(NamedPipeStateEnum.ServerEnd, "");

                // Null-conditional because StopServer may have disposed the pipe and set it to
                // null in the meantime.
                Pipe?.Disconnect();
                RemotePid = 0;

                return true;
            });
        }
        
        
        /// <summary>
        /// A failing Disconnect, such as when no client is connected, is ignored so that disposal
        /// still happens.
        /// </summary>
        public async Task StopServer()
        {
            await Task.Run(() =>
            {
                if (Pipe != null)
                {
                    KeepListening = false;
                
                    try
                    {
                        Pipe.Disconnect();
                    }
                    catch
                    {

                    }

                    Started = false;
                
                    Pipe.Dispose();
                
                    Pipe = null;
                }
            });
        }


        public async Task Start()
        {
            MakePipe();

            // Each pass serves one client, and the loop stops once StopServer has set Pipe to
            // null.
            while (Pipe != null)
            {
                Started = true;

                await TryGetPipeReady();
            }
        }


        /// <summary>
        /// maxNumberOfServerInstances is 1, so creating a second server on a name that already has
        /// one throws, and the catch leaves Started false.
        /// </summary>
        private void MakePipe()
        {
            Started = false;

            Sender = NamedPipeRoleEnum.Server;
            Receiver = NamedPipeRoleEnum.Client;

            PeerProcess = null;

            if (Pipe != null)
            {
                ioStream = null;

                Pipe.Dispose();
            }

            try
            {
                Pipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    STREAM_BUFFER_SIZE,
                    STREAM_BUFFER_SIZE);

                ioStream = Pipe;

                TrafficUpdate(NamedPipeStateEnum.Create, "NamedPipeServerStream created.");

                Started = true;
            }
            catch
            {
                Started = false;
            }
        }
    }
}
