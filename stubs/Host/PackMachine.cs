// Part of the stand-in host: the packaging machine, a device that the examine screens reach over
// WebSocket at ws://127.0.0.1:PORT/PATH (README, Stand-ins). It listens there and
// prints each message it is sent; it sends nothing back, as the screens wait for no answer.
using System.Collections.Generic;
using System.Net;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Host
{
    public static class PackMachine
    {
        static WebSocketServer server;
        static readonly List<string> received = new List<string>();

        /// <summary>
        /// The typed command `machine PORT [PATH]` (a run), or a test, starts it.
        /// </summary>
        public static void Start(int port, string path = "/SmartPack/Examine")
        {
            Stop();
            server = new WebSocketServer(IPAddress.Loopback, port);
            server.AddWebSocketService<Listener>(path);
            server.Start();
        }

        public static void Stop()
        {
            if (server != null)
                server.Stop();
            server = null;
        }

        /// <summary>
        /// The messages received so far, oldest first.
        /// </summary>
        public static string[] Received
        {
            get { lock (received) return received.ToArray(); }
        }

        class Listener : WebSocketBehavior
        {
            protected override void OnMessage(MessageEventArgs e)
            {
                lock (received)
                    received.Add(e.Data);
                lock (Shell.Out)
                    Shell.Print("DEVICE packaging machine " + e.Data);
            }
        }
    }
}
