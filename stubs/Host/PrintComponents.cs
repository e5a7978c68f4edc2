// Part of the stand-in host: the logistics platforms' print components, outside programs that the
// code reaches over WebSocket at ws://127.0.0.1:PORT (README, Stand-ins). One plain
// listener serves the ports that src/ names; it prints each request it receives as a
// `PRINT component <platform> <request>` line and answers in the form that the callers read:
// a print task is taken ("success"). It renders nothing, so a preview gets no image. A run starts
// it with the typed command `components on` (and stops it with `components off`); a test likewise.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Host
{
    public static class PrintComponents
    {
        // The ports of src/ (CloudPrint.GetPrintMethodBySocketUrl) and the platform at each.
        static readonly Dictionary<int, string> platforms = new Dictionary<int, string>
        {
            { 13528, "cainiao" }, { 5000, "pdd" }, { 56322, "yunji" }, { 9113, "jd" }, { 13888, "tiktok" },
        };

        static readonly List<WebSocketServer> servers = new List<WebSocketServer>();

        class Component : WebSocketBehavior
        {
            public string Platform;

            protected override void OnMessage(MessageEventArgs e)
            {
                Shell.Print("PRINT component " + Platform + " " + e.Data);
                var reply = Answer(Platform, e.Data);
                if (reply != null)
                    Send(reply);
            }
        }

        /// <summary>
        /// The component's answer to a request, in the form that platform's caller reads.
        /// </summary>
        static string Answer(string platform, string request)
        {
            JObject req;
            try
            {
                req = JObject.Parse(request);
            }
            catch (JsonException)
            {
                return JsonConvert.SerializeObject(new { msg = "bad request" });
            }
            var id = (string)req["requestID"] ?? (string)req["taskID"] ?? "";
            switch (platform)
            {
                case "jd":
                    // code 1: printed (2 would be a preview).
                    return JsonConvert.SerializeObject(new { code = 1, success = true });
                case "yunji":
                    return JsonConvert.SerializeObject(new { cmd = "PRINT_TASK_CALLBACK", code = 0, taskID = id });
                default:
                    return JsonConvert.SerializeObject(new { cmd = (string)req["cmd"] ?? "print", requestID = id, status = "success" });
            }
        }

        public static void Start()
        {
            if (servers.Count > 0)
                return;
            foreach (var p in platforms)
            {
                var server = new WebSocketServer(System.Net.IPAddress.Loopback, p.Key);
                var platform = p.Value;
                server.AddWebSocketService<Component>("/", () => new Component { Platform = platform });
                server.Start();
                servers.Add(server);
            }
        }

        public static void Stop()
        {
            foreach (var server in servers)
                server.Stop();
            servers.Clear();
        }
    }
}
