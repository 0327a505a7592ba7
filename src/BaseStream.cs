/*
 * Provides the shared half of a JSON link over a named pipe, used by both ends. A subclass opens
 * the pipe, sets ioStream and calls Listen. Listen reads each JSON object from ioStream as a
 * payload, hands it to payload listeners, tells traffic monitors and sends back an
 * acknowledgement. Send encodes an object through Codec and writes it to the same stream. Before
 * listening, subclasses look up the peer process from the pipe handle and call IsPeerAuthorized,
 * which checks the peer's signature, that it runs the same executable file, and that both ends run
 * from an installation folder.
 */
using Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace WelroLia.NamedPipe
{
    public abstract class BaseStream : IObservable<INamedPipePayload>, IDisposable, IObservable<INamedPipeNotification>, IStreamInfo
    {
        /// <summary>
        /// Payload observers, fed by MessageReceived and RaiseError; Subscribe skips an observer
        /// that is already in the list.
        /// </summary>
        protected List<IObserver<INamedPipePayload>> listeners = new List<IObserver<INamedPipePayload>>();
        /// <summary>
        /// Notification observers, fed by TrafficUpdate and RaiseError.
        /// </summary>
        protected List<IObserver<INamedPipeNotification>> trafficMonitors = new List<IObserver<INamedPipeNotification>>();
        /// <summary>
        /// One lock object is shared by every instance and both Unsubscriber types. Payload
        /// listeners and traffic monitors are guarded by it, and both lists are run through as
        /// copies, so an observer may unsubscribe inside its own callback.
        /// </summary>
        private static object listenersLock = new object();

        /// <summary>
        /// Each instance has its own send lock, so sends on different pipes do not wait for each
        /// other.
        /// </summary>
        private object sendLock = new object();

        /// <summary>
        /// Buffer size for the reader and writer here and for both pipe buffers in Server.
        /// </summary>
        protected const int STREAM_BUFFER_SIZE = 1024;

        /// <summary>
        /// Set by the subclass to its pipe. Listen, Send and Dispose all use it, so it must be set
        /// before any of them runs.
        /// </summary>
        protected Stream ioStream;

        /// <summary>
        /// SetLastError lets the Win32 error be read through Marshal.GetLastWin32Error after a
        /// false result.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out uint ClientProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeServerProcessId(IntPtr Pipe, out uint ServerProcessId);


        public abstract Task<bool> TryGetPipeReady();


        /// <summary>
        /// Returns 0 when the call fails, and GetProcess treats 0 as no process. Convert.ToInt32
        /// throws OverflowException for a pid above Int32.MaxValue.
        /// </summary>
        protected int GetNamedPipeClientPid(System.IO.Pipes.NamedPipeServerStream stream)
        {
            if (GetNamedPipeClientProcessId(stream.SafePipeHandle.DangerousGetHandle(), out uint pid))
            {
                return Convert.ToInt32(pid);
            }

            return 0;
        }


        protected int GetNamedPipeServerPid(System.IO.Pipes.NamedPipeClientStream stream)
        {
            if (GetNamedPipeServerProcessId(stream.SafePipeHandle.DangerousGetHandle(), out uint pid))
            {
                return Convert.ToInt32(pid);
            }

            return 0;
        }


        /// <summary>
        /// Process.GetProcessById throws ArgumentException when no process has that id, for example
        /// when the peer has already exited.
        /// </summary>
        protected Process GetProcess(int id)
        {
            if (id == 0)
            {
                return null;
            }

            return Process.GetProcessById(id);
        }


        protected Process GetClientProcess(System.IO.Pipes.NamedPipeServerStream stream)
        {
            return GetProcess(GetNamedPipeClientPid(stream));
        }


        protected Process GetServerProcess (System.IO.Pipes.NamedPipeClientStream stream)
        {
            return GetProcess(GetNamedPipeServerPid(stream));
        }


        /// <summary>
        /// The returned Unsubscriber removes the observer under the same lock. Disposing it twice
        /// does no harm, because List.Remove just returns false when the item is absent.
        /// </summary>
        public IDisposable Subscribe(IObserver<INamedPipePayload> observer)
        {
            lock (listenersLock)
            {
                if (!listeners.Contains(observer))
                {
                    listeners.Add(observer);
                }
            }

            return new Unsubscriber<INamedPipePayload>(listeners, observer);
        }


        /// <summary>
        /// Like the payload overload, this one takes the shared lock when adding.
        /// </summary>
        public IDisposable Subscribe(IObserver<INamedPipeNotification> observer)
        {
            lock (listenersLock)
            {
                if (!trafficMonitors.Contains(observer))
                {
                    trafficMonitors.Add(observer);
                }
            }

            return new Unsubscriber<INamedPipeNotification>(trafficMonitors, observer);
        }


        /// <summary>
        /// Holds the live list, not a copy, so a removal takes effect for the next notification on
        /// that stream.
        /// </summary>
        private class Unsubscriber<T> : IDisposable
        {
            private List<IObserver<T>> _observers;
            private IObserver<T> _observer;

            public Unsubscriber(List<IObserver<T>> observers, IObserver<T> observer)
            {
                _observers = observers;
                _observer = observer;
            }

            public void Dispose()
            {
                if (_observer != null)
                {
                    lock (listenersLock)
                    {
                        _observers.Remove(_observer);
                    }
                }
            }
        }


        /// <summary>
        /// Prefixes the message with the role and own pid: role Client, pid 1234 and "Not
        /// connected." give "Client 1234 Not connected.". Payload listeners are called inside the
        /// lock, and monitors afterwards from a copy. Always returns false, so callers can return
        /// RaiseError(...) as their failed result.
        /// </summary>
        protected virtual bool RaiseError(string msg)
        {
            Exception e = new Exception($"{Sender} {Pid} {msg}");
            List<IObserver<INamedPipeNotification>> monitors;

            lock (listenersLock)
            {
                listeners?.ToList().ForEach(o => o.OnError(e));

                monitors = trafficMonitors?.ToList();
            }

            monitors?.ForEach(o => o.OnError(e));

            return false;
        }


        /// <summary>
        /// Builds one notification carrying both pids. The monitor list is copied under the lock,
        /// and the callbacks run outside it.
        /// </summary>
        protected void TrafficUpdate(NamedPipeStateEnum state, string msg)
        {
            INamedPipeNotification payload = new NamedPipeBasicNotification(Sender.ToString(), state, Pid, RemotePid, msg);
            List<IObserver<INamedPipeNotification>> monitors;

            lock (listenersLock)
            {
                monitors = trafficMonitors.ToList();
            }

            monitors.ForEach(o =>
            {
                o.OnNext(payload);
            });
        }


        /// <summary>
        /// Listeners are called while the lock is held. The lock is reentrant, so an observer that
        /// unsubscribes inside its callback on the same thread does not block. The Receive notice
        /// follows once every listener has run.
        /// </summary>
        protected void MessageReceived(INamedPipePayload payload)
        {
            lock (listenersLock)
            {
                listeners.ToList().ForEach(o =>
                {
                    o.OnNext(payload);
                });
            }

            TrafficUpdate(NamedPipeStateEnum.Receive, $"{payload.Id} {payload.DataObjectType} received from {payload.Pid}");
        }


        /// <summary>
        /// The signature check is delegated to WinTrust.IsTrusted, and either outcome posts a
        /// PeerAuthentication notice.
        /// </summary>
        private bool IsSigned(string executablePath)
        {
            bool signed = Security.WinTrust.IsTrusted(executablePath);

            if (signed)
            {
                TrafficUpdate(NamedPipeStateEnum.PeerAuthentication, $"{executablePath} is signed.");
                return signed;
            }

            TrafficUpdate(NamedPipeStateEnum.PeerAuthentication, $"{executablePath} is not signed.");
            return signed;
        }


        /// <summary>
        /// The path must start with either the CymeTor folder under Program Files (x86) or the
        /// WindowsApps folder under Program Files. The StartsWith comparison is case-sensitive and
        /// culture-sensitive.
        /// </summary>
        private bool IsLaunchedFromInstallationFolder(string executablePath)
        {
            string cymeTor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "IXVEVO\\CymeTor");

            if (executablePath.StartsWith(cymeTor))
            {
                return true;
            }

            string hpUwp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");

            if (executablePath.StartsWith(hpUwp))
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Checks its own path first and stops at the first failure, so the peer path is not
        /// checked when its own path fails.
        /// </summary>
        private bool IsLaunchedFromInstallationFolder(string ownPath, string peerPath)
        {
            if (!IsLaunchedFromInstallationFolder(ownPath))
            {
                TrafficUpdate(NamedPipeStateEnum.PeerAuthentication, "The application is not portable.");

                return false;
            }

            if (!IsLaunchedFromInstallationFolder(peerPath))
            {
                TrafficUpdate(NamedPipeStateEnum.PeerAuthentication, "Peer was started outside installation folder.");

                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns the MD5 of the file contents as 32 uppercase hex characters. Each of the 16
        /// bytes is formatted with "x2", so 0x0F becomes "0f", and the whole string is then
        /// uppercased to "0F". The file is opened read-only and closed before formatting; a missing
        /// file throws.
        /// </summary>
        private string CalculateChecksum(string filePath)
        {
            MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();

            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                provider.ComputeHash(stream);
            }

            StringBuilder formattedHash = new StringBuilder();

            for (int i = 0; i < provider.Hash.Length; i++)
            {
                formattedHash.Append(provider.Hash[i].ToString("x2"));
            }

            return formattedHash.ToString().ToUpperInvariant();
        }


        /// <summary>
        /// The paths must match by ordinal, case-sensitive comparison, so one file reached by a
        /// differently cased path counts as different. Only then are both files hashed and their
        /// checksums compared.
        /// </summary>
        private bool IsSameExecutable(string firstPath, string secondPath)
        {
            if (firstPath != secondPath)
            {
                TrafficUpdate(NamedPipeStateEnum.PeerAuthentication, "Client and server are running different executables.");

                return false;
            }

            string firstChecksum = CalculateChecksum(firstPath);
            string secondChecksum = CalculateChecksum(secondPath);

            if (!firstChecksum.Equals(secondChecksum))
            {
                TrafficUpdate(NamedPipeStateEnum.PeerAuthentication, "Client and server are different executables.");

                return false;
            }

            TrafficUpdate(NamedPipeStateEnum.PeerAuthentication, "Client and server are identical.");

            return true;
        }


        /// <summary>
        /// Uses &amp; rather than &amp;&amp;, so all three checks run and each posts its
        /// PeerAuthentication notices even after an earlier check fails. PeerProcess must be set by
        /// the subclass before this call.
        /// </summary>
        protected bool IsPeerAuthorized()
        {
            string peerPath = PeerProcess.MainModule.FileName;
            string ownPath = GetProcess(Pid).MainModule.FileName;

            return IsSigned(peerPath) & IsSameExecutable(ownPath, peerPath) & IsLaunchedFromInstallationFolder(ownPath, peerPath);
        }

        public virtual NamedPipeRoleEnum Sender { get; set; }

        /// <summary>
        /// Read anew from the current process on each get.
        /// </summary>
        public int Pid
        {
            get
            {
                return Process.GetCurrentProcess().Id;
            }
        }

        public virtual NamedPipeRoleEnum Receiver { get; set; }

        /// <summary>
        /// 0 while no peer is known; Server sets it back to 0 after each disconnect.
        /// </summary>
        public int RemotePid { get; set; }

        public virtual bool IsConnected { get; set; }

        /// <summary>
        /// Set to true by the subclass before Listen. It is cleared by a stop request, a read
        /// failure or an empty payload, and by StopServer.
        /// </summary>
        protected bool KeepListening { get; set; }

        protected virtual Process PeerProcess { get; set; }


        /// <summary>
        /// Reads one JSON object per loop. One reader serves the whole loop, so the bytes that it
        /// reads past the end of one object are the start of the next; leaveOpen is set to true so
        /// ioStream survives its Dispose. Any read or parse failure stops the loop without raising
        /// an error.
        /// </summary>
        public Task Listen()
        {
            return Task.Factory.StartNew(() =>
            {
                using (StreamReader reader = new StreamReader(ioStream, Encoding.UTF8, true, STREAM_BUFFER_SIZE, true))
                using (JsonReader jr = new JsonTextReader(reader) { SupportMultipleContent = true })
                {
                    // Both flags are checked again on every pass. Clearing KeepListening from
                    // outside stops the loop only after the read in progress returns.
                    while (IsConnected && KeepListening)
                    {
                        JToken incomingBuffer;

                        INamedPipePayload payload = null;

                        try
                        {
                            // Moves onto the next object. At the end of the stream Load fails. The
                            // reads are asynchronous ones, waited for here: those return what the pipe
                            // holds, where a synchronous read can wait for bytes past the object.
                            jr.ReadAsync().GetAwaiter().GetResult();

                            incomingBuffer = JObject.LoadAsync(jr).GetAwaiter().GetResult();

                            payload = incomingBuffer.ToObject<NamedPipePayload>();
                        }
                        catch (Exception)
                        {
                            KeepListening = false;

                            // Under normal circumstances, this exception is ''System.IO.IOException' in System.Core.dll: 'The pipe is being closed.' '.'
                            // So don't treat it as error.

                            continue;
                        }

                        TrafficUpdate(NamedPipeStateEnum.Wait, "...");

                        // Treated as a broken pipe. Unlike a read failure, this raises an error
                        // and leaves the loop at once.
                        if (payload == null)
                        {
                            RaiseError("Empty buffer was received. Assuming broken pipe.");

                            KeepListening = false;

                            return;
                        }

                        // The stop message is still passed to listeners and acknowledged; only
                        // then does the loop condition end the loop.
                        if (payload.DataObjectType == typeof(Messages.StopListening))
                        {
                            TrafficUpdate(NamedPipeStateEnum.Stop, "Request to stop received.");

                            KeepListening = false;
                        }

                        MessageReceived(payload);

                        // Not awaited, so the next read begins while the ack is being sent.
                        // sendLock keeps the ack from interleaving with other sends.
                        AcknowledgeReceipt(payload);
                    }
                }
            });
        }


        /// <summary>
        /// Acknowledgements get no ack of their own; without that check, each ack would draw
        /// another and the two ends would trade acks without end. The ack's ReferenceId is the
        /// received payload's Id, which the plain MessageTracker matches against its own Id.
        /// </summary>
        private Task AcknowledgeReceipt(INamedPipePayload payload)
        {
            return Task.Factory.StartNew(async () =>
            {
                if (payload.DataObjectType == typeof(Messages.Acknowledgement))
                {
                    return;
                }

                var ack = new Messages.Acknowledgement
                {
                    ReferenceId = payload.Id
                };

                TrafficUpdate(NamedPipeStateEnum.Acknowledge, $"{ack.ReferenceId}");

                await Send(ack);
            });
        }


        /// <summary>
        /// When a tracker is given, its Id becomes the payload Id, so the peer's acknowledgement
        /// carries it back as ReferenceId. Returns false through RaiseError when not connected or
        /// when the write throws.
        /// </summary>
        public Task<bool> Send(object data, MessageTracker tracker = null)
        {
            return Task.Run(() =>
            {
                if (!IsConnected)
                {
                    return RaiseError("Not connected.");
                }

                Codec codec = new Codec();
                INamedPipePayload payload = codec.Encode(data, this, tracker?.Id);

                TrafficUpdate(NamedPipeStateEnum.Send, $"{payload.Id} {payload.DataObjectType}");

                try
                {
                    // leaveOpen keeps the pipe usable after this writer is disposed. Disposing the
                    // JsonWriter flushes the object onto the pipe. No byte order mark is written,
                    // as it would stand between two objects for the reader in Listen. One send
                    // writes at a time, so that objects do not interleave on the pipe.
                    lock (sendLock)
                    {
                        using (StreamWriter sw = new StreamWriter(ioStream, new UTF8Encoding(false), STREAM_BUFFER_SIZE, true))
                        {
                            JsonSerializer s = new JsonSerializer();

                            using (JsonWriter jw = new JsonTextWriter(sw))
                            {
                                s.Serialize(jw, payload);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    RaiseError($"Send failed. {e.Message}");

                    return false;
                }

                return true;
            });
        }


        /// <summary>
        /// Any exception from disposing the stream is swallowed, so Dispose can run on a pipe that
        /// is already closed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                ioStream.Dispose();
            }
            catch
            {

            }
        }


    }


}
