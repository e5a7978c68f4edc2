// Part of the stand-in host: the PDA side of the PDA print windows (README, Stand-ins).
// CommonUtil.HttpServer, the host's small HTTP server that a window opens on its port: it accepts
// the PDA's requests and hands each, on the window's thread, to a new connection object of the
// class the window named (its OnRecv(message, owner), message = {"path", "query"}); the
// connection's Response answers the PDA. The PDA itself is a device: the typed command
// `pda HOST:PORT /PATH?QUERY` connects and sends a request as the PDA did, runs the window's
// call-backs while it waits, and prints `PDA <answer>`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CommonUtil;

namespace Host
{
    public static class Pda
    {
        delegate void SelfFn(IntPtr self);
        delegate void CtorFn(IntPtr self, IntPtr connect);
        delegate void ResponseFn(IntPtr self, IntPtr content, IntPtr format);
        delegate void SelfStrFn(IntPtr self, IntPtr s);
        delegate void OpenFn(IntPtr self, int port, IntPtr host, IntPtr connection, IntPtr owner);
        delegate int SelfToIntFn(IntPtr self);

        class ServerState
        {
            public TcpListener Listener;
            public string Connection;
            public Htmlayout.Window Owner;
            public int Port;
            public int Connections;
        }

        static readonly Dictionary<HttpServer, ServerState> servers = new Dictionary<HttpServer, ServerState>();
        static readonly Dictionary<HttpConnection, TcpClient> clients = new Dictionary<HttpConnection, TcpClient>();
        static readonly object sync = new object();

        static object O(IntPtr p) { return Native.Obj(p); }

        public static void Register()
        {
            Native.Icall("CommonUtil.HttpServer::.ctor", new SelfFn(self => servers[(HttpServer)O(self)] = new ServerState()));
            Native.Icall("CommonUtil.HttpServer::Open", new OpenFn((self, port, host, connection, owner) =>
            {
                var st = servers[(HttpServer)O(self)];
                st.Connection = (string)O(connection);
                st.Owner = (Htmlayout.Window)O(owner);
                IPAddress address;
                if (!IPAddress.TryParse((string)O(host) ?? "", out address))
                    address = IPAddress.Any;
                st.Listener = new TcpListener(address, port);
                st.Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                st.Listener.Start();
                st.Port = ((IPEndPoint)st.Listener.LocalEndpoint).Port;
                Accept(st);
            }));
            Native.Icall("CommonUtil.HttpServer::Close", new SelfFn(self => Stop((HttpServer)O(self))));
            Native.Icall("CommonUtil.HttpServer::Destroy", new SelfFn(self => Stop((HttpServer)O(self))));
            Native.Icall("CommonUtil.HttpServer::GetPort", new SelfToIntFn(self => servers[(HttpServer)O(self)].Port));
            Native.Icall("CommonUtil.HttpServer::ConnSize", new SelfToIntFn(self => servers[(HttpServer)O(self)].Connections));

            Native.Icall("CommonUtil.HttpConnection::.ctor", new CtorFn((self, connect) =>
            {
                lock (sync)
                    clients[(HttpConnection)O(self)] = (TcpClient)O(connect);
            }));
            Native.Icall("CommonUtil.HttpConnection::Response", new ResponseFn((self, content, format) => Answer((HttpConnection)O(self), (string)O(content))));
            Native.Icall("CommonUtil.HttpConnection::Send", new SelfStrFn((self, message) => Answer((HttpConnection)O(self), (string)O(message))));
            Native.Icall("CommonUtil.HttpConnection::Close", new SelfFn(self => Answer((HttpConnection)O(self), null)));
            Native.Icall("CommonUtil.HttpConnection::Destroy", new SelfFn(self => { }));
        }

        static void Stop(HttpServer server)
        {
            ServerState st;
            if (server != null && servers.TryGetValue(server, out st) && st.Listener != null)
            {
                st.Listener.Stop();
                st.Listener = null;
            }
        }

        // Requests are taken on a thread of the server's own (not the thread pool, which the
        // print components' sockets may keep busy).
        static void Accept(ServerState st)
        {
            var listener = st.Listener;
            var thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;   // the server was closed
                    }
                    var request = ReadRequest(client);
                    st.Connections++;
                    Services.Later(() => Dispatch(st, client, request));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        static string ReadRequest(TcpClient client)
        {
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            var line = reader.ReadLine() ?? "";
            string header;
            while (!string.IsNullOrEmpty(header = reader.ReadLine()))
            {
            }
            return line;
        }

        // "GET /print?boxcode=B1&warehouse_id=2 HTTP/1.1" -> {"path": "/print", "query": {...}}
        static void Dispatch(ServerState st, TcpClient client, string requestLine)
        {
            var target = requestLine.Split(' ').Skip(1).FirstOrDefault() ?? "/";
            var q = target.IndexOf('?');
            var query = new Dictionary<string, object>();
            if (q >= 0)
                foreach (var pair in target.Substring(q + 1).Split('&').Where(p => p != ""))
                {
                    var eq = pair.IndexOf('=');
                    query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            var message = new Dictionary<string, object> { { "path", q < 0 ? target : target.Substring(0, q) }, { "query", query } };
            var type = typeof(Htmlayout.Window).Assembly.GetTypes().First(t => t.Name == st.Connection);
            var connection = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { client }, null);
            type.GetMethod("OnRecv", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(connection, new object[] { message, st.Owner });
        }

        static void Answer(HttpConnection connection, string content)
        {
            TcpClient client;
            lock (sync)
                if (!clients.TryGetValue(connection, out client))
                    return;
            lock (sync)
                clients.Remove(connection);
            if (content != null)
            {
                var body = Encoding.UTF8.GetBytes(content);
                var head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\n\r\n");
                var stream = client.GetStream();
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
                stream.Flush();
            }
            client.Close();
        }

        /// <summary>
        /// `pda HOST:PORT /PATH?QUERY`: the PDA's request; the window's call-backs run while it waits.
        /// </summary>
        public static void Request(string rest)
        {
            var parts = rest.Trim().Split(new[] { ' ' }, 2);
            var hostPort = parts[0].Split(':');
            var path = parts.Length > 1 ? parts[1].Trim() : "/";
            using (var client = new TcpClient())
            {
                client.Connect(hostPort[0], int.Parse(hostPort[1]));
                var stream = client.GetStream();
                var request = Encoding.UTF8.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + parts[0] + "\r\n\r\n");
                stream.Write(request, 0, request.Length);
                stream.Flush();
                var answer = new MemoryStream();
                var buffer = new byte[4096];
                var until = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < until)
                {
                    Services.RunPending();
                    if (stream.DataAvailable)
                    {
                        int n = stream.Read(buffer, 0, buffer.Length);
                        if (n <= 0)
                            break;
                        answer.Write(buffer, 0, n);
                        continue;
                    }
                    if (answer.Length > 0 && IsClosed(client))
                        break;
                    Thread.Sleep(20);
                }
                var text = Encoding.UTF8.GetString(answer.ToArray());
                var split = text.IndexOf("\r\n\r\n");
                Shell.Print("PDA " + (split < 0 ? text : text.Substring(split + 4)).Trim());
            }
        }

        static bool IsClosed(TcpClient client)
        {
            try
            {
                return client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0;
            }
            catch (SocketException)
            {
                return true;
            }
        }
    }
}
