// Stand-in for the remote signing service for cash registers that src/Program.cs calls; that
// service can't be reached here. Written only from what the program sends and reads: it signs in
// one key/secret pair, keeps TSSs and transactions in memory, and signs finished transactions
// with each TSS's own ECDSA P-256 key. Start: SigningService <prefix> <api_key> <api_secret>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace SigningService
{
    public class Service
    {
        class Tss
        {
            public ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            public int Numbers, Counter;
            public Dictionary<string, Tx> Txs = new Dictionary<string, Tx>();
        }

        class Tx
        {
            public int Number, Revision;
            public long TimeStart;
            public string State, ClientId;
        }

        readonly HttpListener listener = new HttpListener();
        readonly string prefixPath, apiKey, apiSecret;
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly Dictionary<string, Tss> tsses = new Dictionary<string, Tss>();

        public static void Main(string[] args)
        {
            new Service(args[0], args[1], args[2]);
            Console.WriteLine("listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public Service(string prefix, string apiKey, string apiSecret)
        {
            prefixPath = new Uri(prefix).AbsolutePath;
            this.apiKey = apiKey;
            this.apiSecret = apiSecret;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
                (int status, JsonObject answer) result;
                try { result = Handle(context.Request); }
                catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException || e is ArgumentNullException)
                {
                    result = (400, Error("bad request: " + e.Message));
                }
                byte[] bytes = Encoding.UTF8.GetBytes(result.answer.ToJsonString());
                context.Response.StatusCode = result.status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        (int, JsonObject) Handle(HttpListenerRequest request)
        {
            string[] route = request.Url.AbsolutePath.Substring(prefixPath.Length).Split('/');
            string body = new System.IO.StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (request.HttpMethod == "POST" && route.SequenceEqual(new[] { "api", "v2", "auth" }))
            {
                JsonNode json = JsonNode.Parse(body);
                if (Field(json, "api_key") != apiKey || Field(json, "api_secret") != apiSecret)
                    return (401, Error("invalid api_key or api_secret"));
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                tokens.Add(token);
                return (200, new JsonObject { ["access_token"] = token });
            }
            if (request.HttpMethod != "PUT" || route.Length != 6 || route[0] != "api" || route[1] != "v2" || route[2] != "tss" || route[4] != "tx")
                return (404, Error("no such route"));
            string auth = request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7)))
                return (401, Error("invalid access token"));
            int revision = int.Parse(request.QueryString["tx_revision"]);
            JsonNode tx = JsonNode.Parse(body);
            string clientId = Field(tx, "client_id");
            return revision == 1 ? Start(route[3], route[5], Field(tx, "state"), clientId) : Finish(route[3], route[5], revision, tx, clientId);
        }

        (int, JsonObject) Start(string tssId, string txId, string state, string clientId)
        {
            if (state != "ACTIVE")
                return (400, Error("a new transaction must be ACTIVE"));
            if (!tsses.TryGetValue(tssId, out Tss tss))
                tsses[tssId] = tss = new Tss();
            if (tss.Txs.ContainsKey(txId))
                return (409, Error("transaction exists"));
            Tx tx = tss.Txs[txId] = new Tx { Number = ++tss.Numbers, Revision = 1, TimeStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), State = state, ClientId = clientId };
            return (200, new JsonObject { ["number"] = tx.Number, ["time_start"] = tx.TimeStart, ["state"] = tx.State, ["client_id"] = tx.ClientId });
        }

        (int, JsonObject) Finish(string tssId, string txId, int revision, JsonNode body, string clientId)
        {
            if (Field(body, "state") != "FINISHED")
                return (400, Error("state must be FINISHED"));
            JsonNode receipt = body["schema"]?["standard_v1"]?["receipt"] ?? throw new FormatException("schema.standard_v1.receipt missing");
            string processData = Field(receipt, "receipt_type") + "^" +
                string.Join("_", Items(receipt, "amounts_per_vat_rate").Select(a => Field(a, "vat_rate") + ":" + Field(a, "amount"))) + "^" +
                string.Join("_", Items(receipt, "amounts_per_payment_type").Select(a => Field(a, "amount") + ":" + Field(a, "payment_type")));
            if (!tsses.TryGetValue(tssId, out Tss tss) || !tss.Txs.TryGetValue(txId, out Tx tx))
                return (404, Error("no such transaction"));
            if (tx.Revision != revision - 1 || tx.State != "ACTIVE")
                return (409, Error("transaction is not ACTIVE at revision " + (revision - 1)));
            if (tx.ClientId != clientId)
                return (400, Error("transaction belongs to another client"));
            long timeEnd = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            int counter = ++tss.Counter;
            tx.Revision = revision;
            tx.State = "FINISHED";
            byte[] publicKey = tss.Key.ExportSubjectPublicKeyInfo();
            string serial = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
            string signed = string.Join(";", processData, tx.Number, counter, tx.TimeStart, timeEnd);
            string value = Convert.ToBase64String(tss.Key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256));
            const string algorithm = "ecdsa-plain-SHA256";
            return (200, new JsonObject
            {
                ["number"] = tx.Number, ["time_start"] = tx.TimeStart, ["time_end"] = timeEnd, ["state"] = tx.State,
                ["client_id"] = clientId, ["tss_serial_number"] = serial,
                ["signature"] = new JsonObject { ["value"] = value, ["algorithm"] = algorithm, ["counter"] = counter, ["public_key"] = Convert.ToBase64String(publicKey) },
                ["qr_code_data"] = string.Join(";", serial, clientId, signed, algorithm, value, Convert.ToBase64String(publicKey)),
            });
        }

        static string Field(JsonNode node, string name) =>
            node?[name]?.GetValue<string>() ?? throw new FormatException(name + " missing");

        static IEnumerable<JsonNode> Items(JsonNode node, string name) =>
            node[name] as JsonArray ?? throw new FormatException(name + " missing");

        static JsonObject Error(string message) => new JsonObject { ["error"] = message };
    }
}
