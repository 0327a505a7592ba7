using Interfaces;
using System.Threading.Tasks;
using WelroLia.NamedPipe.Messages;
using Xunit;

namespace WelroLia.NamedPipe.Tests
{
    public class MessagingTests
    {
        [Fact]
        public async Task RequestReachesTheOtherEndsListener()
        {
            PipeEnd[] ends = PipeEnd.ConnectPair();
            Recorder<INamedPipePayload> listener = new Recorder<INamedPipePayload>();
            ends[1].Subscribe(listener);
            _ = ends[1].Listen();

            Assert.True(await ends[0].Send(new Request { Route = "status" }));

            INamedPipePayload payload = listener.Next();
            Assert.Equal(typeof(Request), payload.DataObjectType);
            Assert.Equal("status", new Codec().Decode<Request>(payload).Route);
        }


        [Fact]
        public async Task TrackerReturnsOnlyTheReplyThatCarriesItsId()
        {
            PipeEnd[] ends = PipeEnd.ConnectPair();
            MessageTracker<Reply> tracker = new MessageTracker<Reply>();
            Recorder<INamedPipePayload> seen = new Recorder<INamedPipePayload>();
            ends[0].Subscribe(tracker);
            ends[0].Subscribe(seen);
            _ = ends[0].Listen();

            await ends[1].Send(new Reply { ReferenceId = "another", Text = "not ours" });
            seen.Next();
            Assert.Null(await tracker.WaitForResponse(1));

            await ends[1].Send(new Reply { ReferenceId = tracker.Id, Text = "ours" });
            Assert.Equal("ours", (await tracker.WaitForResponse(5000)).Text);
        }
    }
}
