/*
 * Serves HTTP on one port for every host name, taking requests one after another on a background
 * thread. Each request goes to the module by method, GET or POST, and any other method gets 405.
 * Start opens the listener and starts the loop, and Stop closes it, which ends the loop once
 * IsListening turns false. After the module returns or throws, each request is sent a 500, which
 * reaches the client only if nothing answered before, since a request takes one answer.
 */
using System;
using System.Net;
using System.Threading;
using HttpStatusCode = SSMono.Net.HttpStatusCode;

namespace CompactListener
{
    public class RequestListener
    {
        private readonly HttpListener listener;
        private readonly IHttpModule module;

        public RequestListener(int port, IHttpModule module)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(String.Format("http://+:{0}/", port));
            this.module = module;
        }

        public void Start()
        {
            // The listener is started before the thread, so IsListening is already true when the
            // loop first checks it.
            listener.Start();
            Thread thread = new Thread(Listen);
            // A background thread does not keep the process alive, so Program blocks its main
            // thread for that.
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        public static void AppendLog(string line)
        {
            Console.WriteLine(line);
        }

        /// <summary>
        /// Takes one request at a time, as the module keeps its per-request state in one shared
        /// instance.
        /// </summary>
        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closes the listener while it waits here.
                    continue;
                }

                try
                {
                    Process(context);
                }
                catch (Exception ex)
                {
                    AppendLog("Exception occured at RequestListener: " + ex.ToString());
                    // Process catches the module's exceptions, so this runs when reading the
                    // request or writing the final answer fails. Abort drops the connection
                    // without a reply.
                    context.Response.Abort();
                }
            }
        }

        private void Process(HttpListenerContext context)
        {
            HttpProcessorWebRequest request = new HttpProcessorWebRequest(context);
            try
            {
                switch (context.Request.HttpMethod)
                {
                    case "GET":
                        module.ActivateGET(request);
                        break;
                    case "POST":
                        module.ActivatePOST(request);
                        break;
                    default:
                        HttpErrors.Error(ref request, "Method Not Allowed", HttpStatusCode.MethodNotAllowed);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged. The 500 below answers the client, unless the
                // module answered before it threw.
                AppendLog("Exception occured at RequestListener: " + ex.ToString());
            }

            // A request the module left unanswered is answered here, so the client is not kept
            // waiting.
            HttpErrors.InternalServerError(ref request, "Internal Server Error");
        }
    }
}
