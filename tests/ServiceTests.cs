/*
 * Tests Service and Server on pipe names made unique with a new Guid, so no two tests share a
 * pipe. They cover a monitor disposed before sending, a service that connects to its own server
 * and is refused by the peer check, a second service on a taken name, and a stopped server freeing
 * its name.
 */
using Interfaces;
using System;
using System.Linq;
using System.Threading.Tasks;
using WelroLia.NamedPipe.Messages;
using Xunit;

namespace WelroLia.NamedPipe.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void DisposedMonitorHearsNothingOfTheNextSend()
        {
            Service service = new Service(Guid.NewGuid().ToString("N"));
            Recorder<INamedPipeNotification> monitor = new Recorder<INamedPipeNotification>();
            Recorder<INamedPipePayload> observer = new Recorder<INamedPipePayload>();

            // The monitor is disposed at once, so any notices the recorder holds must be
            // ServerWaiting ones and none may come from the send.
            service.Monitor(monitor).Dispose();
            service.Send(new Request { Route = "status" }, observer);

            Assert.True(observer.Completed.Wait(10000));
            Assert.All(monitor.Items, n => Assert.Equal(NamedPipeStateEnum.ServerWaiting, n.State));
            Assert.Empty(monitor.Errors);
        }


        [Fact]
        public async Task ConnectingToItsOwnServerEndsInThePeerChecksRefusal()
        {
            string name = Guid.NewGuid().ToString("N");
            Service service = new Service(name);
            Recorder<INamedPipeNotification> monitor = new Recorder<INamedPipeNotification>();
            Recorder<INamedPipePayload> observer = new Recorder<INamedPipePayload>();
            service.Monitor(monitor);

            Assert.True(service.IsServer);
            // This service is itself the server, so its send connects to its own server.
            service.Send(new Request { Route = "status" }, observer);

            // The refusal arrives as an error on the observer within 10000 ms, and the observer is
            // still completed afterwards.
            Assert.True(observer.Errors.TryTake(out Exception refused, 10000));
            Assert.EndsWith("refused connection.", refused.Message);
            Assert.True(observer.Completed.Wait(10000));
            // These are the peer check's notices: unsigned, identical ends, not portable.
            string[] notices = monitor.Items.Where(n => n.State == NamedPipeStateEnum.PeerAuthentication).Select(n => n.Message).ToArray();
            Assert.Contains(notices, n => n.EndsWith(" is not signed."));
            Assert.Contains("Client and server are identical.", notices);
            Assert.Contains("The application is not portable.", notices);

            // A name with no server makes SendRequest throw instead.
            Exception failed = await Assert.ThrowsAsync<Exception>(() => new Service(name + "b").SendRequest(new Request(), observer));
            Assert.Equal("Pipe error: Failed to connect.", failed.Message);
        }


        [Fact]
        public void SecondServiceWithTheSameNameIsNoServer()
        {
            string name = Guid.NewGuid().ToString("N");
            Service first = new Service(name);

            Service second = new Service(name);

            Assert.True(first.IsServer);
            Assert.False(second.IsServer);
            // Listen on a service that is not the server gives null.
            Assert.Null(second.Listen(new Recorder<INamedPipePayload>()));
        }


        [Fact]
        public async Task StoppedServerGivesUpItsName()
        {
            string name = Guid.NewGuid().ToString("N");
            Server server = new Server(name);

            await server.StopServer();

            Assert.False(server.Started);
            // After StopServer, a new Server can take the same name.
            Assert.True(new Server(name).Started);
        }
    }
}
