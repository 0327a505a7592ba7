/*
 * Runs a request and reply over the pipe service. GetAsync builds a Request whose ReferenceId is a
 * new MessageTracker's Id, and sends it with that tracker as observer. It then polls the tracker
 * until a reply other than the default arrives or the attempts run out. It closes the client
 * connection in every case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace WelroLia.NamedPipe
{
    public class RestApi : Interfaces.IRestApi
    {
        private Interfaces.INamedPipeService service;

        /// <summary>
        /// Makes up to 5 attempts of 5000 ms each, about 25 s in all. It stops early only on a
        /// result other than default(T), so that value types wait for their reply too.
        /// </summary>
        public async Task<T> GetAsync<T>(string route)
        {
            MessageTracker<T> observer = new MessageTracker<T>();


            Messages.Request request = new Messages.Request();
            request.Body = null;
            // This link lets MessageTracker<T>.OnNext recognise the reply, which must carry the
            // same ReferenceId.
            request.ReferenceId = observer.Id;
            request.Route = route;

            try
            {
                var obs = service.SendRequest(request, observer);

                T payload = default(T);
                int attempts = 0;

                while (EqualityComparer<T>.Default.Equals(payload, default(T)) &&  attempts < 5)
                {
                    attempts++;

                    payload = await observer.WaitForResponse(5000);

                    if (EqualityComparer<T>.Default.Equals(payload, default(T)))
                    {
                        Trace.Write($"Attempt {attempts} failed.");
                    }
                    else
                    {
                        Trace.Write($"Attempt {attempts} succeeded.");
                    }
                }

                obs.Dispose();

                await service.CloseConnection();

                return payload;
            }
            catch
            {
                await service.CloseConnection();

                return default(T);
            }
        }

        public RestApi(Interfaces.INamedPipeService service)
        {
            this.service = service;
        }
    }
}
