using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using WelvaLin.Serialize;
using WelvaLin.TMPEngine;
using Xunit;

// Every server test loads the same plug-ins and their database files, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelvaLin.Tests
{
    /// <summary>
    /// Starts CServer as the start program does, on a free port of this machine with the plug-in
    /// folder that the build fills, and sends it commands over the engine stand-in's HTTP front.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public static readonly string PluginFolder = Path.Combine(AppContext.BaseDirectory, "plugins");

        public CServer Server { get; } = new CServer();
        public int Port { get; }
        public HttpClient Http { get; } = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        public TestServer(string pluginFolder = null)
        {
            Port = FreePort();
            Assert.True(Server.Init(Port, Path.Combine(AppContext.BaseDirectory, "Project.db"), pluginFolder ?? PluginFolder));
            Assert.True(Server.Start());
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Sends a request; the answer's body is read as a VarStruct blob when it has one.</summary>
        public (HttpStatusCode Status, VarStruct Answer) Send(HttpMethod method, string pathAndQuery, byte[] body = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, "http://127.0.0.1:" + Port + pathAndQuery);
            if (body != null)
                request.Content = new ByteArrayContent(body);
            HttpResponseMessage response = Http.Send(request);
            byte[] bytes = response.Content.ReadAsByteArrayAsync().Result;
            VarStruct answer = null;
            if (bytes.Length > 0)
            {
                answer = new VarStruct();
                answer.FromBlob(bytes);
            }
            return (response.StatusCode, answer);
        }

        /// <summary>POST /DoCmd with the input as a VarStruct blob.</summary>
        public (HttpStatusCode Status, VarStruct Answer) Do(string cmd, VarStruct input, string sessionID = "test")
        {
            return Send(HttpMethod.Post, "/DoCmd?cmd=" + Uri.EscapeDataString(cmd) + "&sessionID=" + Uri.EscapeDataString(sessionID),
                        (input ?? new VarStruct()).ToBlob());
        }

        public void Dispose()
        {
            Server.Stop();
            Server.DeInit();
            Http.Dispose();
        }
    }
}
