/*
 * Builds two already connected ends over a fresh named pipe for tests, and records observer
 * callbacks so a test can block until they arrive. ConnectPair makes the server and client streams
 * and wraps each in a PipeEnd; Recorder keeps items, errors and completion in thread-safe
 * collections.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WelroLia.NamedPipe.Tests
{
    /// <summary>
    /// One end of a pipe pair that the test connects itself, so it begins behind the peer check.
    /// Sending, listening and acknowledging are BaseStream's own.
    /// </summary>
    public class PipeEnd : BaseStream
    {
        public PipeEnd(PipeStream pipe)
        {
            ioStream = pipe;
            IsConnected = true;
            KeepListening = true;
        }

        public override Task<bool> TryGetPipeReady()
        {
            // The pipe is connected before the constructor runs, so readiness is always reported
            // as true.
            return Task.FromResult(true);
        }

        public static PipeEnd[] ConnectPair()
        {
            // A new GUID in "N" form gives each call its own pipe name, so pairs made by parallel
            // tests never meet.
            string name = Guid.NewGuid().ToString("N");
            NamedPipeServerStream server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            NamedPipeClientStream client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);

            // Waiting starts before the client connects; Connect then blocks up to 5000 ms.
            Task accepted = server.WaitForConnectionAsync();
            client.Connect(5000);
            accepted.Wait();

            // Index 0 is the server end, index 1 the client end.
            return new[] { new PipeEnd(server), new PipeEnd(client) };
        }
    }


    /// <summary>
    /// Keeps what an observer is given, so that a test can wait for it.
    /// </summary>
    public class Recorder<T> : IObserver<T>
    {
        public BlockingCollection<T> Items = new BlockingCollection<T>();

        public BlockingCollection<Exception> Errors = new BlockingCollection<Exception>();

        public ManualResetEventSlim Completed = new ManualResetEventSlim();

        public T Next()
        {
            // TryTake waits up to five seconds, then the assertion fails the test rather than
            // letting it hang.
            Assert.True(Items.TryTake(out T item, 5000), "Nothing arrived.");

            return item;
        }

        public void OnNext(T value)
        {
            Items.Add(value);
        }

        public void OnError(Exception error)
        {
            Errors.Add(error);
        }

        public void OnCompleted()
        {
            Completed.Set();
        }
    }


    public class Reply
    {
        public string ReferenceId { get; set; }

        public string Text { get; set; }
    }


    /// <summary>
    /// Same shape as Reply, but as a value type.
    /// </summary>
    public struct ReplyValue
    {
        public string ReferenceId { get; set; }

        public string Text { get; set; }
    }
}
