/*
 * Tests messaging between two connected pipe ends that PipeEnd.ConnectPair makes fresh for each
 * test and that are disposed after it. A test subscribes observers to one end, starts that end's
 * Listen loop without awaiting it, sends from the other end, and reads what arrived through a
 * Recorder's Next, decoding messages with Codec. The nested observers cover leaving during
 * delivery, answering Requests, and giving RestApi a service over a raw end.
 */
using Interfaces;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelroLia.NamedPipe.Messages;
using Xunit;

namespace WelroLia.NamedPipe.Tests
{
    public class MessagingTests : IDisposable
    {
        private PipeEnd[] ends = PipeEnd.ConnectPair();

        public void Dispose()
        {
            ends[0].Dispose();
            ends[1].Dispose();
        }


        [Fact]
        public async Task RequestReachesTheOtherEndsListener()
        {
            Recorder<INamedPipePayload> listener = new Recorder<INamedPipePayload>();
            Leaver leaver = new Leaver();
            ends[1].Subscribe(listener);
            // The handle must be stored before any payload arrives, because the leaver disposes it
            // from OnNext.
            leaver.Subscription = ends[1].Subscribe(leaver);
            // The Listen task is dropped, and the loop keeps running while the test sends.
            _ = ends[1].Listen();

            Assert.True(await ends[0].Send(new Request { Route = "status" }));

            INamedPipePayload payload = listener.Next();
            Assert.Equal(typeof(Request), payload.DataObjectType);
            Assert.Equal("status", new Codec().Decode<Request>(payload).Route);

            // The leaver ended its subscription inside OnNext; listening goes on, also past the
            // end of the reader's first buffer.
            foreach (string route in new[] { "next", "last" })
            {
                await ends[0].Send(new Request { Route = route });
                // Each later route must still arrive, in order, after the leaver left.
                Assert.Equal(route, new Codec().Decode<Request>(listener.Next()).Route);
            }
        }


        [Fact]
        public async Task TrackerReturnsOnlyTheReplyThatCarriesItsId()
        {
            MessageTracker<Reply> tracker = new MessageTracker<Reply>();
            Recorder<INamedPipePayload> seen = new Recorder<INamedPipePayload>();
            ends[0].Subscribe(tracker);
            ends[0].Subscribe(seen);
            _ = ends[0].Listen();

            // This Reply is for another id. Waiting on seen.Next first proves it was delivered, so
            // the null below means the tracker ignored it and not that it arrived late.
            await ends[1].Send(new Reply { ReferenceId = "another", Text = "not ours" });
            seen.Next();
            Assert.Null(await tracker.WaitForResponse(1));

            // Only the Reply with the tracker's own Id as ReferenceId is returned.
            await ends[1].Send(new Reply { ReferenceId = tracker.Id, Text = "ours" });
            Assert.Equal("ours", (await tracker.WaitForResponse(5000)).Text);
        }


        [Fact]
        public async Task TrackedMessageIsAcknowledgedToTheTrackersObserver()
        {
            Recorder<INamedPipePayload> listener = new Recorder<INamedPipePayload>();
            Recorder<INamedPipePayload> observer = new Recorder<INamedPipePayload>();
            MessageTracker tracker = new MessageTracker(observer);
            ends[0].Subscribe(tracker);
            ends[1].Subscribe(listener);
            // Both ends listen: end 1 to take the Request, and end 0 to take the Acknowledgement
            // coming back.
            _ = ends[0].Listen();
            _ = ends[1].Listen();

            await ends[0].Send(new Request { Route = "status" }, tracker);

            // The sent payload's Id is the tracker's Id, and the Acknowledgement refers back to
            // it.
            Assert.Equal(tracker.Id, listener.Next().Id);
            Assert.Equal(tracker.Id, new Codec().Decode<Acknowledgement>(observer.Next()).ReferenceId);
        }


        [Fact]
        public async Task MessagesWrittenBackToBackAllReachTheListener()
        {
            Recorder<INamedPipePayload> listener = new Recorder<INamedPipePayload>();
            ends[1].Subscribe(listener);

            await ends[0].Send(new Request { Route = "first" });
            await ends[0].Send(new Request { Route = "second" });
            // Listening starts only after both writes, so the reader meets two messages already
            // waiting in the pipe.
            _ = ends[1].Listen();

            Assert.Equal("first", new Codec().Decode<Request>(listener.Next()).Route);
            Assert.Equal("second", new Codec().Decode<Request>(listener.Next()).Route);

            // Sends that run at once, on enough pool threads, each write a whole object.
            ThreadPool.SetMinThreads(16, 16);
            // These are eight routes of equal length, each the index followed by 100000 x's, such
            // as 3xxx…. Sorting them as strings puts them back in index order, whatever order they
            // arrive in.
            string[] routes = Enumerable.Range(0, 8).Select(i => i + new string('x', 100000)).ToArray();
            // ToArray starts all eight sends; their tasks are not awaited.
            routes.Select(route => ends[0].Send(new Request { Route = route })).ToArray();
            Assert.Equal(routes, routes.Select(_ => new Codec().Decode<Request>(listener.Next()).Route).OrderBy(r => r));
        }


        [Fact]
        public async Task StopListeningReachesTheListenerAndEndsListen()
        {
            Recorder<INamedPipePayload> listener = new Recorder<INamedPipePayload>();
            ends[1].Subscribe(listener);
            Task listening = ends[1].Listen();

            await ends[0].Send(new StopListening());

            // The StopListening payload still reaches subscribers before the loop ends.
            Assert.Equal(typeof(StopListening), listener.Next().DataObjectType);
            // WhenAny returns the Listen task only if it ended within the 5000 ms delay.
            Assert.Same(listening, await Task.WhenAny(listening, Task.Delay(5000)));
        }


        [Fact]
        public async Task GetAsyncReturnsTheTypedReplyAndClosesTheConnection()
        {
            Recorder<INamedPipePayload> received = new Recorder<INamedPipePayload>();
            ends[0].Subscribe(received);
            // The responder answers on end 1 with Text set to the requested route.
            ends[1].Subscribe(new Responder(ends[1]));
            _ = ends[0].Listen();
            _ = ends[1].Listen();
            ServiceOverPipe service = new ServiceOverPipe(ends[0]);

            Reply reply = await new RestApi(service).GetAsync<Reply>("status");

            Assert.Equal("status", reply.Text);
            // The test expects RestApi to close the connection once the reply has come.
            Assert.True(service.Closed);
            // The same service still serves a second RestApi, because CloseConnection here only
            // sets a flag.
            Assert.Equal("value", (await new RestApi(service).GetAsync<ReplyValue>("value")).Text);
            // Reads end 0's payloads until an Acknowledgement is among them.
            while (received.Next().DataObjectType != typeof(Acknowledgement))
            {
            }
        }


        /// <summary>
        /// Ends its own subscription when it is given a payload.
        /// </summary>
        private class Leaver : IObserver<INamedPipePayload>
        {
            public IDisposable Subscription { get; set; }

            public void OnNext(INamedPipePayload value)
            {
                // Leaving from inside OnNext, during delivery, must not stop the Listen loop.
                Subscription.Dispose();
            }

            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }


        /// <summary>
        /// Answers each Request as a server does, with a reply that carries its ReferenceId.
        /// </summary>
        private class Responder : IObserver<INamedPipePayload>
        {
            private PipeEnd end;

            public Responder(PipeEnd end)
            {
                this.end = end;
            }

            public void OnNext(INamedPipePayload value)
            {
                if (value.DataObjectType == typeof(Request))
                {
                    Request request = new Codec().Decode<Request>(value);
                    // Send's task is not awaited; OnNext returns without waiting for the write.
                    end.Send(new Reply { ReferenceId = request.ReferenceId, Text = request.Route });
                }
            }

            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }


        /// <summary>
        /// Sends requests from the test's client end, as Service.SendRequest does.
        /// </summary>
        private class ServiceOverPipe : INamedPipeService
        {
            private PipeEnd end;

            /// <summary>
            /// CloseConnection sets this and does nothing else, so a test can see that the call
            /// happened.
            /// </summary>
            public bool Closed { get; private set; }

            public ServiceOverPipe(PipeEnd end)
            {
                this.end = end;
            }

            public async Task<IDisposable> SendRequest(object data, IObserver<INamedPipePayload> observer)
            {
                // Subscribing before sending means a reply that comes quickly is not missed.
                IDisposable subscription = end.Subscribe(observer);
                await end.Send(data);
                // The caller owns the subscription and ends it by disposing it.
                return subscription;
            }

            public Task CloseConnection()
            {
                Closed = true;
                return Task.CompletedTask;
            }
        }
    }
}
