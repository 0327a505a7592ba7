/*
 * Builds a Service on a pipe name, prints whether this copy is the server, and prints every
 * notice. A server copy also listens and answers each Request from inside its printer's format
 * function. Every copy then sends one Request, waits for its observer's OnCompleted, drops that
 * subscription and asks the RestApi for route time.
 */
using Interfaces;
using System;
using System.Threading.Tasks;
using WelroLia.NamedPipe.Messages;

namespace WelroLia.NamedPipe.Example
{
    /// <summary>
    /// Does what a calling program does: the first copy on a pipe name becomes the server and
    /// answers requests; every copy sends one message and asks for one route.
    /// </summary>
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // The first argument names the pipe; with none, copies started without arguments all
            // meet on the default name.
            string name = args.Length > 0 ? args[0] : "WelroLia.NamedPipe.Example";

            Service service = new Service(name);

            Console.WriteLine(service.IsServer ? $"This copy is the server of pipe {name}." : $"Another copy is the server of pipe {name}.");

            service.Monitor(new Printer<INamedPipeNotification>("Notice", n => $"{n.Sender} {n.State} {n.Pid}->{n.RemotePid} {n.Message}"));

            if (service.IsServer)
            {
                // Answer runs for each payload the server receives, and the text it returns is
                // what the printer shows.
                service.Listen(new Printer<INamedPipePayload>("Listener", payload => Answer(service, payload)));
            }

            // Each payload this observer gets is decoded as an Acknowledgement and printed with
            // its ReferenceId.
            Printer<INamedPipePayload> observer = new Printer<INamedPipePayload>("Send", payload => $"{payload.DataObjectType.Name} {new Codec().Decode<Acknowledgement>(payload).ReferenceId}");

            IDisposable sending = service.Send(new Request { Route = "hello" }, observer);

            // Only OnCompleted sets Completed; OnError prints and leaves Main waiting.
            await observer.Completed.Task;

            sending.Dispose();

            Console.WriteLine("Asking for route time; this waits up to 25 s for the reply.");

            Reply reply = await service.RestApi.GetAsync<Reply>("time");

            // A null result is printed as no reply.
            Console.WriteLine(reply == null ? "No reply came." : $"Reply: {reply.Text}");
        }


        private static string Answer(Service service, INamedPipePayload payload)
        {
            if (payload.DataObjectType != typeof(Request))
            {
                return payload.DataObjectType.Name;
            }

            Request request = new Codec().Decode<Request>(payload);

            // The Reply carries the Request's ReferenceId, which is how the waiting tracker
            // recognises its answer.
            service.SendResponse(new Reply { ReferenceId = request.ReferenceId, Text = $"{request.Route} at {DateTime.Now:T}" }, request.ReferenceId);

            return $"Request {request.Route} answered.";
        }
    }


    public class Reply
    {
        public string ReferenceId { get; set; }

        public string Text { get; set; }
    }


    /// <summary>
    /// Prints what it is given, each line headed by its name.
    /// </summary>
    public class Printer<T> : IObserver<T>
    {
        private string heading;

        private Func<T, string> format;

        /// <summary>
        /// TrySetResult makes a repeated OnCompleted harmless.
        /// </summary>
        public TaskCompletionSource<bool> Completed { get; } = new TaskCompletionSource<bool>();

        public Printer(string heading, Func<T, string> format)
        {
            this.heading = heading;
            this.format = format;
        }

        public void OnNext(T value)
        {
            Console.WriteLine($"{heading}: {format(value)}");
        }

        public void OnError(Exception error)
        {
            Console.WriteLine($"{heading} error: {error.Message}");
        }

        public void OnCompleted()
        {
            Completed.TrySetResult(true);
        }
    }
}
