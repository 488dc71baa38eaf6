/*
 * Test fixture that starts a server on a free local port, hands out API clients pointed at it, and
 * stops the server when disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TelnoRex.Stubs;

namespace TelnoRex.Tests
{
    // Starts the stand-in Lantadex server, with a fresh copy of its data, on a free 127.0.0.1 port.
    public class ServerFixture : IDisposable
    {
        private LantadexServer _server;

        public string URL { get; private set; }

        public ServerFixture()
        {
            // Binding to port 0 makes the OS pick a free port; the listener is stopped right away
            // so the server can bind that port.
            TcpListener lListener = new TcpListener(IPAddress.Loopback, 0);
            lListener.Start();
            int lPort = ((IPEndPoint)lListener.LocalEndpoint).Port;
            lListener.Stop();

            URL = "http://127.0.0.1:" + lPort;
            _server = new LantadexServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lantadex.json"));
            // The server gets the URL with a trailing slash, while clients get it without one.
            _server.Start(URL + "/");
        }

        /// <summary>
        /// Each call returns a new client for this server's URL.
        /// </summary>
        public LantadexAPI Api(string aUsername = "admin", string aPassword = "secret")
        {
            return new LantadexAPI(URL, aUsername, aPassword);
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }
}
