/*
 * Two observers that pick replies out of the payload stream. The generic tracker waits for a
 * response whose data carries its Id as ReferenceId, and hands the decoded value to
 * WaitForResponse by cancelling a delay. The plain tracker forwards to its inner observer only the
 * acknowledgement whose ReferenceId equals its Id; Send arranges this by using the tracker's Id as
 * the payload Id.
 */
using WelroLia.NamedPipe.Messages;
using Interfaces;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace WelroLia.NamedPipe
{
    public class MessageTracker<T> : IObserver<INamedPipePayload>
    {
        /// <summary>
        /// RestApi sends this as the request's ReferenceId, and OnNext compares replies against it.
        /// </summary>
        public string Id { get; set; }

        private T response;

        /// <summary>
        /// Cancelled by OnNext to end the wait early.
        /// </summary>
        private CancellationTokenSource tokenSource = new CancellationTokenSource();

        public object data { get; private set; }


        public MessageTracker()
        {
            Id = Guid.NewGuid().ToString();
        }


        /// <summary>
        /// Returns the response when OnNext cancels the token during the delay or has already
        /// cancelled it, since Task.Delay on a cancelled token ends at once. With no reply within
        /// Delay ms it returns default(T). For example, Delay 5000 with a reply at 1200 ms returns
        /// after about 1200 ms. The token source is replaced after a cancel so that a later call
        /// waits again.
        /// </summary>
        public async Task<T> WaitForResponse(int Delay)
        {
            try
            {
                await Task.Delay(Delay, tokenSource.Token);
            }
            catch (TaskCanceledException)
            {
                tokenSource = new CancellationTokenSource();

                return response;
            }
            catch (Exception e)
            {
                Trace.Write($"WaitForResponse received exception: {e.Message} {e.StackTrace}.{Environment.NewLine}");
            }

            return default(T);
        }


        /// <summary>
        /// Keeps the reply whose data carries this tracker's Id as ReferenceId and cancels the
        /// token, so that WaitForResponse returns it. Acknowledgements and every other payload
        /// are passed over.
        /// </summary>
        public void OnNext(INamedPipePayload value)
        {
            if (value.DataObjectType == typeof(Acknowledgement))
            {
                return;
            }

            string json = AsJson(value.Data);

            if (JObject.Parse(json).Value<string>("ReferenceId") != Id)
            {
                return;
            }

            // Keeps the raw data, while response holds the same JSON deserialized to T.
            data = value.Data;
            response = FromJson<T>(json);

            tokenSource.Cancel();
        }


        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }


        private static string AsJson(object o)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(o);
        }


        private static T2 FromJson<T2>(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T2>(json);
        }
    }


    /// <summary>
    /// Passes only matching acknowledgements to the inner observer and drops every other payload.
    /// </summary>
    public class MessageTracker : IObserver<INamedPipePayload>
    {
        public string Id { get; set; }

        public object data { get; private set; }

        private IObserver<INamedPipePayload> _observer;

        
        public MessageTracker(IObserver<INamedPipePayload> observer)
        {
            _observer = observer;

            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Built with a given id and no inner observer, so its callbacks have nowhere to forward
        /// to.
        /// </summary>
        public MessageTracker(string id)
        {
            _observer = null;

            Id = id;
        }


        public void OnCompleted()
        {
            _observer?.OnCompleted();
        }


        public void OnError(Exception error)
        {
            _observer?.OnError(error);
        }


        public void OnNext(INamedPipePayload value)
        {
            // This is an observer for responses for request we sent.
            // So it must watch for an Ack that refers to the payload it sent.

            if (value.DataObjectType == typeof(Acknowledgement))
            {
                Codec c = new Codec();
                Acknowledgement ack = c.Decode<Acknowledgement>(value);

                if (ack.ReferenceId.Equals(Id))
                {
                    _observer?.OnNext(value);
                }
            }
        }
    }
}
