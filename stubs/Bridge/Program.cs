// A replacement for the bridge service that the TradeLink window keeps in sync, not the service
// itself: a small HTTP listener with only the routes that the window calls. Close commands come
// from the bridge's other side; here they are typed on the console as "close" or
// "close RECORD_ID".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TradeLinkBridge
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5000/";
            var bridge = new Bridge();
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            listener.Start();
            Console.WriteLine("Bridge listening on " + prefix);

            var serving = new Thread(() => bridge.Serve(listener));
            serving.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
                bridge.ReadConsoleLine(line);
            // With no console left to read, the bridge goes on serving the windows.
            serving.Join();
        }
    }

    public class Bridge
    {
        private readonly object sync = new object();
        // The latest status that each client posted, by client id.
        private readonly Dictionary<string, JObject> statuses = new Dictionary<string, JObject>();
        // Commands stay here until their ack arrives, so a window that misses one poll sees the
        // command again on the next.
        private readonly List<JObject> pendingCommands = new List<JObject>();

        public void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    // One bad request must not stop the bridge for the other windows. It gets a
                    // 400 where its connection still stands.
                    Console.WriteLine("error: " + ex.Message);
                    try
                    {
                        Answer(context, 400, new JObject { ["ok"] = false, ["error"] = ex.Message });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string method = context.Request.HttpMethod;
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            if (method == "POST" && (path == "/api/nt/register" || path == "/api/nt/status"))
                Answer(context, 200, KeepStatus(path.Substring(path.LastIndexOf('/') + 1), JObject.Parse(body)));
            else if (method == "GET" && path == "/api/nt/commands")
                Answer(context, 200, PendingFor(context.Request.QueryString["client_id"]));
            else if (method == "POST" && path.StartsWith("/api/nt/commands/") && path.EndsWith("/ack"))
                Answer(context, 200, Acknowledge(Uri.UnescapeDataString(path.Split('/')[4]), JObject.Parse(body)));
            else if (method == "POST" && path == "/api/nt/events")
                Answer(context, 200, PrintEvent(JObject.Parse(body)));
            else
                Answer(context, 404, new JObject { ["ok"] = false, ["error"] = "No route " + method + " " + path });
        }

        private JObject KeepStatus(string route, JObject status)
        {
            string clientId = (string)status["client_id"] ?? string.Empty;
            lock (sync)
                statuses[clientId] = status;
            Console.WriteLine("{0} {1}: account {2}, {3}, bid {4}, ask {5}, last {6}", route, clientId, status["account"], status["instrument"], status["nt_bid"], status["nt_ask"], status["nt_last"]);
            return new JObject { ["ok"] = true, ["client_id"] = clientId };
        }

        private JObject PendingFor(string clientId)
        {
            lock (sync)
            {
                var commands = pendingCommands.Where(command => (string)command["client_id"] == clientId);
                return new JObject { ["ok"] = true, ["commands"] = new JArray(commands) };
            }
        }

        private JObject Acknowledge(string commandId, JObject ack)
        {
            lock (sync)
                pendingCommands.RemoveAll(command => (string)command["command_id"] == commandId);
            Console.WriteLine("ack {0}: ok {1}, {2}", commandId, ack["ok"], ack["message"]);
            return new JObject { ["ok"] = true };
        }

        private JObject PrintEvent(JObject orderEvent)
        {
            Console.WriteLine("event {0} for {1}: {2}", orderEvent["kind"], orderEvent["record_id"], orderEvent.ToString(Newtonsoft.Json.Formatting.None));
            return new JObject { ["ok"] = true };
        }

        public void ReadConsoleLine(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0] != "close" || words.Length > 2)
            {
                Console.WriteLine("Type close, or close RECORD_ID.");
                return;
            }

            // One close command goes to each window that has posted a status; without a record
            // id, the window closes whatever record it has active.
            lock (sync)
            {
                if (statuses.Count == 0)
                    Console.WriteLine("No window has posted a status yet.");
                foreach (string clientId in statuses.Keys)
                {
                    var command = new JObject
                    {
                        ["command_id"] = "cmd_" + Guid.NewGuid().ToString("N").Substring(0, 12),
                        ["command_type"] = "close_position",
                        ["client_id"] = clientId,
                        ["record_id"] = words.Length == 2 ? words[1] : null
                    };
                    pendingCommands.Add(command);
                    Console.WriteLine("queued {0} for {1}", command["command_id"], clientId);
                }
            }
        }

        private static void Answer(HttpListenerContext context, int statusCode, JObject body)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }
    }
}
