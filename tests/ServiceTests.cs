using Interfaces;
using System;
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

            service.Monitor(monitor).Dispose();
            service.Send(new Request { Route = "status" }, observer);

            Assert.True(observer.Completed.Wait(10000));
            Assert.Empty(monitor.Items);
            Assert.Empty(monitor.Errors);
        }
    }
}
