// Part of the stand-in host: the HTTP server that the native program ran for the handheld
// scanners (CommonUtil.HttpServer / HttpConnection). Open listens for real on the address and
// port the window chose; each request makes a connection object of the class the window named
// and hands it to that object's OnRecv(message, window), as the native server did; Response
// answers the scanner. The typed command `pda PATH?QUERY` is the scanner: it sends the request
// to the port that was opened last and prints `PDA <answer>` (or `PDA -` when none came).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Htmlayout;

namespace Host
{
    public static class Pda
    {
        delegate void SelfFn(IntPtr self);
        delegate void SelfObjFn(IntPtr self, IntPtr o);
        delegate void OpenFn(IntPtr self, int port, IntPtr host, IntPtr connection, IntPtr owner);
        delegate int SelfIntFn(IntPtr self);
        delegate void ResponseFn(IntPtr self, IntPtr content, IntPtr format);

        class Server
        {
            public TcpListener Listener;
            public string Host, Connection;
            public int Port;
            public Window Owner;
        }

        /// <summary>One scanner request being served: what the connection object answers through.</summary>
        public class Request
        {
            public NetworkStream Stream;
            public bool Answered;
        }

        static readonly Dictionary<object, Server> servers = new Dictionary<object, Server>();
        static readonly Dictionary<object, Request> connections = new Dictionary<object, Request>();
        static Server last;

        static object O(IntPtr p) { return Native.Obj(p); }

        public static void Register()
        {
            Native.Icall("CommonUtil.HttpServer::.ctor", new SelfFn(self => { }));
            Native.Icall("CommonUtil.HttpServer::Open", new OpenFn((self, port, host, connection, owner) =>
            {
                var server = new Server { Host = (string)O(host), Port = port, Connection = (string)O(connection), Owner = (Window)O(owner) };
                server.Listener = new TcpListener(IPAddress.Parse(server.Host), port);
                server.Listener.Start();
                servers[O(self)] = last = server;
                Shell.Print("HOST CommonUtil.HttpServer::Open " + server.Connection);
            }));
            Native.Icall("CommonUtil.HttpServer::Close", new SelfFn(self => Stop(O(self))));
            Native.Icall("CommonUtil.HttpServer::Destroy", new SelfFn(self => Stop(O(self))));
            Native.Icall("CommonUtil.HttpServer::GetPort", new SelfIntFn(self => { Server s; return servers.TryGetValue(O(self), out s) ? s.Port : 0; }));
            Native.Icall("CommonUtil.HttpServer::ConnSize", new SelfIntFn(self => 0));
            Native.Icall("CommonUtil.HttpConnection::.ctor", new SelfObjFn((self, connect) => connections[O(self)] = (Request)O(connect)));
            Native.Icall("CommonUtil.HttpConnection::Response", new ResponseFn((self, content, format) =>
            {
                Request r;
                if (!connections.TryGetValue(O(self), out r) || r.Answered)
                    return;
                var type = CommonUtil.JSON.Decode((string)O(format)) as Dictionary<string, object>;
                var body = Encoding.UTF8.GetBytes((string)O(content) ?? "");
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: " + (type != null && type.ContainsKey("type") ? type["type"] : "text/plain")
                    + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                r.Stream.Write(head, 0, head.Length);
                r.Stream.Write(body, 0, body.Length);
                r.Answered = true;
            }));
            Native.Icall("CommonUtil.HttpConnection::Close", new SelfFn(self => connections.Remove(O(self))));
            Native.Icall("CommonUtil.HttpConnection::Destroy", new SelfFn(self => connections.Remove(O(self))));
        }

        static void Stop(object self)
        {
            Server s;
            if (self == null || !servers.TryGetValue(self, out s))
                return;
            s.Listener.Stop();
            servers.Remove(self);
            if (last == s)
                last = null;
            Shell.Print("HOST CommonUtil.HttpServer::Close");
        }

        /// <summary>
        /// The scanner's request (`pda PATH?QUERY`), served here while the scanner waits for its answer.
        /// </summary>
        public static void Scan(string pathAndQuery)
        {
            var server = last;
            if (server == null)
            {
                Shell.Print("PDA - (no port open)");
                return;
            }
            var target = "/" + pathAndQuery.TrimStart('/');
            var scanner = Task.Run(() =>
            {
                using (var client = new TcpClient(server.Host, server.Port))
                using (var stream = client.GetStream())
                {
                    var request = Encoding.ASCII.GetBytes("GET " + target + " HTTP/1.1\r\nHost: " + server.Host + "\r\nConnection: close\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    var answer = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    int i = answer.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    return i < 0 ? null : answer.Substring(i + 4);
                }
            });
            for (int waited = 0; !server.Listener.Pending() && waited < 5000; waited += 10)
                System.Threading.Thread.Sleep(10);
            if (server.Listener.Pending())
            {
                using (var socket = server.Listener.AcceptTcpClient())
                {
                    var stream = socket.GetStream();
                    var line = ReadLine(stream);
                    while (ReadLine(stream).Length > 0) { }
                    var url = line.Split(' ').Skip(1).FirstOrDefault() ?? "/";
                    var query = new Dictionary<string, object>();
                    int q = url.IndexOf('?');
                    if (q >= 0)
                        foreach (var pair in url.Substring(q + 1).Split('&').Where(p => p.Length > 0))
                        {
                            var kv = pair.Split(new[] { '=' }, 2);
                            query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
                        }
                    var message = new Dictionary<string, object> { { "path", q >= 0 ? url.Substring(0, q) : url }, { "query", query } };
                    var type = typeof(Window).Assembly.GetTypes().FirstOrDefault(t => t.Name == server.Connection);
                    var request = new Request { Stream = stream };
                    Shell.Guard(() =>
                    {
                        var connection = Activator.CreateInstance(type, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { request }, null);
                        type.GetMethod("OnRecv", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(connection, new object[] { message, server.Owner });
                    });
                    stream.Flush();
                }
            }
            string body = null;
            try
            {
                if (scanner.Wait(5000))
                    body = scanner.Result;
            }
            catch (AggregateException)
            {
            }
            Shell.Print("PDA " + (string.IsNullOrEmpty(body) ? "-" : body));
        }

        static string ReadLine(NetworkStream stream)
        {
            var sb = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) >= 0 && c != '\n')
                if (c != '\r')
                    sb.Append((char)c);
            return sb.ToString();
        }
    }
}
