/*
 * Runs one in-process server that every test class in the Server collection shares, and gives
 * those classes blocking GET and POST helpers. The constructor copies the page and its DLL under
 * Svc and finds a free loopback port. It then points the static web root at the output folder and
 * starts a RequestListener with a SoapProcessor. Host then holds the address from which every URL
 * is built. Dispose stops the listener before it releases the HTTP client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using CompactListener;
using Configuration;
using SoapModule;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Starts the server as the start does, on a free port, over the output folder, which holds the
    /// example's page and DLL, at the root and in the folder Svc.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        private readonly RequestListener listener;
        private readonly HttpClient client = new HttpClient();

        public string Host { get; private set; }

        public ServerFixture()
        {
            string root = AppContext.BaseDirectory;
            // CreateDirectory does nothing if Svc already exists, and the copies overwrite, so a
            // second run over the same output folder does not fail.
            Directory.CreateDirectory(Path.Combine(root, "Svc"));
            File.Copy(Path.Combine(root, "Calc.asmx"), Path.Combine(root, "Svc", "Calc.asmx"), true);
            File.Copy(Path.Combine(root, "Calc.dll"), Path.Combine(root, "Svc", "Calc.dll"), true);

            // Port 0 lets the system pick a free port; the probe is stopped so that the listener
            // can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The static web root is set before the listener is built and started.
            WebServerConfiguration.WebRoot = root;
            listener = new RequestListener(port, new SoapProcessor());
            listener.Start();
            Host = "127.0.0.1:" + port;
        }

        /// <summary>
        /// Sends the path as written, ".." segments included.
        /// </summary>
        public HttpResponseMessage Get(string path)
        {
            // Without this option, Uri would collapse /Svc/../Calc.asmx to /Calc.asmx before
            // sending, and the parent-segment test would reach the page.
            Uri uri = new Uri("http://" + Host + path, new UriCreationOptions { DangerousDisablePathAndQueryCanonicalization = true });
            return client.GetAsync(uri).Result;
        }

        public HttpResponseMessage Post(string path, string contentType, string body)
        {
            StringContent content = new StringContent(body, Encoding.UTF8);
            // The header is parsed from the full string, so any charset parameter in it is sent as
            // written.
            content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
            return client.PostAsync("http://" + Host + path, content).Result;
        }

        public static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            listener.Stop();
            client.Dispose();
        }
    }

    /// <summary>
    /// Tests in every class marked Collection("Server") share one ServerFixture and, being in one
    /// collection, are not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    [Collection("Server")]
    public class ServerTests
    {
        private readonly ServerFixture server;

        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void MissingPageAndParentSegmentAnswerNotFound()
        {
            // Svc/../Calc.asmx names a page that exists: the ".." alone is refused.
            Assert.Equal(HttpStatusCode.NotFound, server.Get("/Nope.asmx?WSDL").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, server.Get("/Svc/../Calc.asmx/Add?a=1&b=2").StatusCode);
        }
    }
}
