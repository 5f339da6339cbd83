// Stand-in for the game's account server, written from the calls FantasyAccountSync makes.
// It keeps everything in memory and listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AccountServer
{
    /// <summary>
    /// Routes: GET and PUT /v1/save (bearer token; PUT answers 409 unless baseRevision is the
    /// current revision), POST /v1/pair (owner token; a one-use code valid five minutes) and
    /// POST /v1/pair/claim (code and name; a new device token). The account server's own
    /// registration is not one of the game's calls: here POST /v1/accounts {"name"} or
    /// CreateAccount makes an account and returns its owner device.
    /// </summary>
    public sealed class StandInAccountServer
    {
        public sealed class Device
        {
            public string token, deviceId, accountId, accountName;
            public bool owner;
        }

        sealed class Account
        {
            public string id, name;
            public int revision;
            public string package;
        }

        sealed class PairCode
        {
            public string accountId;
            public DateTime expires;
        }

        static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
        readonly object gate = new object();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        readonly Dictionary<string, PairCode> codes = new Dictionary<string, PairCode>();
        readonly HttpListener listener = new HttpListener();
        Task loop;

        public int Port { get; }

        StandInAccountServer(int port) { Port = port; }

        /// <summary>Starts listening on http://127.0.0.1:port/.</summary>
        public static StandInAccountServer Start(int port)
        {
            var server = new StandInAccountServer(port);
            server.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.listener.Start();
            server.loop = Task.Run(server.Serve);
            return server;
        }

        public void Stop()
        {
            if (!listener.IsListening) return;
            listener.Stop();
            listener.Close();
            try { loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        }

        public Device CreateAccount(string name)
        {
            lock (gate)
            {
                var account = new Account { id = Guid.NewGuid().ToString(), name = string.IsNullOrWhiteSpace(name) ? "Player" : name.Trim() };
                accounts[account.id] = account;
                return NewDevice(account, true);
            }
        }

        Device NewDevice(Account account, bool owner)
        {
            var device = new Device
            {
                token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
                deviceId = Guid.NewGuid().ToString(),
                accountId = account.id,
                accountName = account.name,
                owner = owner
            };
            devices[device.token] = device;
            return device;
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                catch (HttpListenerException) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        void Handle(HttpListenerContext context)
        {
            int status;
            JsonObject reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                lock (gate) (status, reply) = Route(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], body);
            }
            catch (JsonException) { (status, reply) = (400, Error("Malformed JSON.")); }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static JsonObject Error(string message) => new JsonObject { ["error"] = message };

        static JsonObject DeviceReply(Device device) => new JsonObject
        {
            ["token"] = device.token,
            ["deviceId"] = device.deviceId,
            ["accountId"] = device.accountId,
            ["accountName"] = device.accountName
        };

        (int, JsonObject) Route(string method, string path, string authorization, string body)
        {
            if (method == "POST" && path == "/v1/accounts")
                return (201, DeviceReply(CreateAccount(Parse(body)?["name"]?.GetValue<string>())));
            if (method == "POST" && path == "/v1/pair/claim") return Claim(Parse(body));

            Device device = null;
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.Ordinal))
                devices.TryGetValue(authorization.Substring("Bearer ".Length), out device);
            bool known = path == "/v1/save" && (method == "GET" || method == "PUT") || path == "/v1/pair" && method == "POST";
            if (!known) return (404, Error("Not found."));
            if (device == null) return (401, Error("Unknown or missing device token."));
            Account account = accounts[device.accountId];

            if (path == "/v1/pair")
            {
                if (!device.owner) return (403, Error("Only the owner device issues codes."));
                string code;
                do code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(); while (codes.ContainsKey(code));
                codes[code] = new PairCode { accountId = account.id, expires = DateTime.UtcNow + CodeLifetime };
                return (201, new JsonObject { ["code"] = code });
            }
            if (method == "GET") return (200, SaveReply(account));

            JsonObject upload = Parse(body);
            JsonNode package = upload?["package"];
            if (upload?["baseRevision"] == null || package == null) return (400, Error("baseRevision and package are required."));
            if (upload["baseRevision"].GetValue<int>() != account.revision) return (409, SaveReply(account));
            account.revision++;
            account.package = package.ToJsonString();
            return (200, new JsonObject { ["accountId"] = account.id, ["revision"] = account.revision });
        }

        (int, JsonObject) Claim(JsonObject request)
        {
            string code = request?["code"]?.GetValue<string>()?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(code) || !codes.TryGetValue(code, out PairCode pair)) return (404, Error("Unknown code."));
            // One use: the code is gone whether it was still valid or had expired.
            codes.Remove(code);
            if (pair.expires < DateTime.UtcNow) return (410, Error("The code has expired."));
            return (201, DeviceReply(NewDevice(accounts[pair.accountId], false)));
        }

        static JsonObject SaveReply(Account account)
        {
            var reply = new JsonObject { ["accountId"] = account.id, ["revision"] = account.revision };
            if (account.package != null) reply["package"] = JsonNode.Parse(account.package);
            return reply;
        }

        static JsonObject Parse(string body) =>
            string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body) as JsonObject;
    }

    public static class Program
    {
        /// <summary>dotnet run --project stubs/AccountServer -- --port N [--account NAME]</summary>
        public static int Main(string[] args)
        {
            int port = 8787;
            string accountName = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out int value) && value > 0 && value < 65536) port = value;
                else if (args[i] == "--account" && i + 1 < args.Length) accountName = args[++i];
                else { Console.Error.WriteLine("usage: AccountServer --port N [--account NAME]"); return 2; }
            }
            StandInAccountServer server = StandInAccountServer.Start(port);
            Console.WriteLine("Stand-in account server on http://127.0.0.1:" + port + "/ (in memory). Ctrl+C stops it.");
            if (accountName != null)
            {
                StandInAccountServer.Device owner = server.CreateAccount(accountName);
                Console.WriteLine("Owner device for '" + owner.accountName + "': accountId=" + owner.accountId + " token=" + owner.token);
            }
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
            stop.Wait();
            server.Stop();
            return 0;
        }
    }
}
