/*
 * Pairs a Server and a Client on one pipe name behind INamedPipeService. The Server end receives
 * from other processes when this process holds the pipe, which IsServer reports. Outgoing traffic
 * goes through the Client, which connects on demand and is replaced by a new Client after each
 * CloseConnection. Monitor attaches notification observers to both ends and keeps local lists so
 * that each end gets a given observer only once.
 */
using Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelroLia.NamedPipe
{
    public class Service : Interfaces.INamedPipeService
    {
        string pipeName;

        protected Client Client { get; private set; }

        protected Server Server { get; private set; }

        /// <summary>
        /// False when the server pipe could not be created, and then this service works only as a
        /// client.
        /// </summary>
        public bool IsServer { get { return Server.Started; } }

        public Interfaces.IRestApi RestApi { get; private set; }

        protected List<IObserver<INamedPipeNotification>> serverMonitors = new List<IObserver<INamedPipeNotification>>();

        protected List<IObserver<INamedPipeNotification>> clientMonitors = new List<IObserver<INamedPipeNotification>>();


        /// <summary>
        /// async void, so the caller does not wait for it. It connects, sends, and then calls
        /// OnCompleted, which the tracker passes to its inner observer.
        /// </summary>
        private async void Send(object data, MessageTracker tracker)
        {
            await Client.TryGetPipeReady();

            await Client.Send(data, tracker);

            tracker.OnCompleted();
        }

        /// <summary>
        /// A new Client is created because the old pipe has been disposed and cannot reconnect.
        /// Subscriptions made on the old client are not carried over; Monitor can attach its
        /// observers to the new one.
        /// </summary>
        public async Task CloseConnection()
        {
            await Client.CloseConnection();

            Client = new Client(pipeName);

            // Clearing lets a later Monitor call with the same observer pass the Contains check
            // and subscribe to the new client; serverMonitors stays, since the Server is kept.
            clientMonitors.Clear();
        }

        /// <summary>
        /// The tracker is subscribed before sending, so the acknowledgement cannot arrive unseen.
        /// The send runs in the background, and disposing the returned subscription removes the
        /// tracker.
        /// </summary>
        public IDisposable Send(object data, IObserver<INamedPipePayload> observer)
        {
            MessageTracker tracker = new MessageTracker(observer);

            IDisposable obs = Client.Subscribe(tracker);

            Send(data, tracker);

            return obs;
        }


        /// <summary>
        /// The observer is subscribed before connecting so an early reply still reaches it. On a
        /// failed connect or send the subscription is removed and an Exception is thrown; on
        /// success the caller owns the returned subscription.
        /// </summary>
        public async Task<IDisposable> SendRequest(object data, IObserver<INamedPipePayload> observer)
        {
            IDisposable obs = Client.Subscribe(observer);

            bool ready = await Client.TryGetPipeReady();

            if (!ready)
            {
                obs.Dispose();

                throw new Exception("Pipe error: Failed to connect.");
            }

            bool sent = await Client.Send(data);

            if (!sent)
            {
                obs.Dispose();

                throw new Exception("Pipe error: Failed to send.");
            }
        
            return obs;
        }


        /// <summary>
        /// Sends to whichever client is connected to the server end; with none connected, Send
        /// returns false through RaiseError.
        /// </summary>
        public Task<bool> SendResponse(object data, string requestId)
        {
            return Server.Send(data);
        }


        /// <summary>
        /// Returns null when this process does not hold the server end.
        /// </summary>
        public IDisposable Listen(IObserver<INamedPipePayload> listener)
        {
            if (IsServer)
            {
                return Server.Subscribe(listener);
            }

            return null;
        }


        public Service(string name)
        {
            pipeName = name;

            Server = new Server(name);
            Client = new Client(name);

            // RestApi is given this service and calls its SendRequest and CloseConnection.
            RestApi = new RestApi(this);
        }


        /// <summary>
        /// Each observer is attached at most once per side. The returned Unsubscriber clears the
        /// local lists and ends the subscriptions on Server and Client.
        /// </summary>
        public IDisposable Monitor(IObserver<INamedPipeNotification> observer)
        {
            List<IDisposable> subscriptions = new List<IDisposable>();

            if (Server != null && !serverMonitors.Contains(observer))
            {
                subscriptions.Add(Server.Subscribe(observer));
                serverMonitors.Add(observer);
            }

            if (Client != null && !clientMonitors.Contains(observer))
            {
                subscriptions.Add(Client.Subscribe(observer));
                clientMonitors.Add(observer);
            }


            return new Unsubscriber(serverMonitors, clientMonitors, observer, subscriptions);
        }


        private class Unsubscriber : IDisposable
        {
            private List<IObserver<INamedPipeNotification>> _serverObservers;
            private List<IObserver<INamedPipeNotification>> _clientObservers;
            private IObserver<INamedPipeNotification> _observer;
            private List<IDisposable> _subscriptions;

            public Unsubscriber(List<IObserver<INamedPipeNotification>> serverObservers, List<IObserver<INamedPipeNotification>> clientObservers, IObserver<INamedPipeNotification> observer, List<IDisposable> subscriptions)
            {
                _serverObservers = serverObservers;
                _clientObservers = clientObservers;

                _observer = observer;
                _subscriptions = subscriptions;
            }

            /// <summary>
            /// Removes the observer from both lists even if only one held it, and ends every
            /// subscription made by the Monitor call that created this.
            /// </summary>
            public void Dispose()
            {
                if (_observer != null)
                {
                    _serverObservers.Remove(_observer);
                    _clientObservers.Remove(_observer);
                    _subscriptions.ForEach(s => s.Dispose());
                }
            }
        }
    }
}
