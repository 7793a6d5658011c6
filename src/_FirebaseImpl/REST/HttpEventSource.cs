// Server-sent events (text/event-stream) over HttpClient: lines are read on a background task and
// the events handed to OnMessage / OnError on the main thread, from a coroutine, once a frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace _FirebaseImpl.REST
{
    /// <summary>
    /// Each instance opens the stream at most once. Connect starts the reader, and Dispose stops
    /// both reading and delivery.
    /// </summary>
    public class HttpEventSource : IDisposable
    {
        public struct Message
        {
            public string Event;
            public string Data;
        }

        /// <summary>
        /// The empty default handlers let Deliver invoke these without any null check, even when no
        /// one has subscribed.
        /// </summary>
        public event Action<Message> OnMessage = delegate { };
        public event Action<string> OnError = delegate { };

        /// <summary>
        /// The infinite timeout keeps the long-lived stream open. With the client's default timeout
        /// it would be cut off.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string url;
        private readonly IDictionary<string, string> headers;
        /// <summary>
        /// This queue is the only hand-off between the background reader and the main-thread
        /// coroutine. Items are dequeued in the order they arrived.
        /// </summary>
        private readonly ConcurrentQueue<object> received = new ConcurrentQueue<object>(); // Message or error text
        private CancellationTokenSource cancel;

        /// <summary>headers may be null.</summary>
        public HttpEventSource(string url, IDictionary<string, string> headers)
        {
            this.url = url;
            this.headers = headers;
        }

        public void Connect()
        {
            // cancel is never reset, so any later call is ignored, including a call after Dispose.
            // A disposed instance cannot reconnect.
            if (cancel != null)
                return;
            cancel = new CancellationTokenSource();
            var token = cancel.Token;
            var reading = Task.Run(() => Read(token));
            CoroutineRunner.Run(Deliver(reading, token));
        }

        /// <summary>Closes the stream; nothing is delivered afterwards.</summary>
        public void Dispose()
        {
            // Calling this before Connect does nothing.
            if (cancel != null)
                cancel.Cancel();
        }

        private async Task Read(CancellationToken token)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Accept.ParseAdd("text/event-stream");
                    if (headers != null)
                        foreach (var kv in headers)
                            request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    // ResponseHeadersRead makes this return once the headers arrive, instead of
                    // waiting to buffer a body that does not end.
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        // A failing status queues one error, with the status and the body, and no
                        // messages.
                        if (!response.IsSuccessStatusCode)
                        {
                            received.Enqueue((int)response.StatusCode + " " + response.ReasonPhrase + ": "
                                + await response.Content.ReadAsStringAsync(token));
                            return;
                        }
                        using (var reader = new StreamReader(await response.Content.ReadAsStreamAsync(token)))
                        {
                            // These fields build up across lines until a blank line. Lines other
                            // than "event:" and "data:" are ignored.
                            string eventName = null, data = null, line;
                            while ((line = await reader.ReadLineAsync(token)) != null)
                            {
                                // For example, "data: a", "data: b" and then "" deliver an event
                                // named "message" with Data "a\nb".
                                if (line.Length == 0)
                                {
                                    // A blank line ends the event.
                                    if (eventName != null || data != null)
                                        received.Enqueue(new Message { Event = eventName ?? "message", Data = data });
                                    eventName = data = null;
                                }
                                else if (line.StartsWith("event:"))
                                    eventName = FieldValue(line);
                                else if (line.StartsWith("data:"))
                                    data = data == null ? FieldValue(line) : data + "\n" + FieldValue(line);
                            }
                        }
                        // A normal end of the stream is also reported through OnError.
                        received.Enqueue("event stream closed by the server");
                    }
                }
            }
            catch (Exception e)
            {
                // Errors caused by Dispose cancelling the token are not reported.
                if (!token.IsCancellationRequested)
                    received.Enqueue(e.Message);
            }
        }

        private IEnumerator Deliver(Task reading, CancellationToken token)
        {
            // The loop ends on cancellation, or once the reader has finished and the queue is
            // empty. Items queued just before the reader ends are still delivered.
            while (!token.IsCancellationRequested && !(reading.IsCompleted && received.IsEmpty))
            {
                object item;
                // The token is checked before each item, so a handler that calls Dispose stops
                // delivery within the same frame.
                while (!token.IsCancellationRequested && received.TryDequeue(out item))
                {
                    if (item is Message)
                        OnMessage((Message)item);
                    else
                        OnError((string)item);
                }
                yield return null;
            }
        }

        private static string FieldValue(string line)
        {
            // Everything after the first colon is kept, minus one leading space. "event: put"
            // gives "put", and "data:  x" gives " x".
            string value = line.Substring(line.IndexOf(':') + 1);
            return value.StartsWith(" ") ? value.Substring(1) : value;
        }
    }
}
