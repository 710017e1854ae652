// Stand-in for the MongoDB server: loopback only, collections in memory.
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

// Serves the MongoDB wire protocol to one thread per connection, on the port in the first
// argument, for a single user and password given as the next two arguments, checked by
// SCRAM-SHA-256. Unlike a MongoDB server, it knows only hello, authentication, endSessions,
// insert, find, update and delete, and answers any other command with error 59. Filters test only
// equality, $in and $ne, sort uses only its first key, and updates apply only $set and $push. Find
// returns every match in the first batch with cursor id 0.
byte[] salt = RandomNumberGenerator.GetBytes(16), saltedPassword = Rfc2898DeriveBytes.Pbkdf2(args[2], salt, 4096, HashAlgorithmName.SHA256, 32);
var collections = new Dictionary<string, List<BsonDocument>>();
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client.GetStream())).Start();
}

void Serve(NetworkStream stream)
{
    var reader = new BinaryReader(stream);
    var scram = new Dictionary<string, string>();
    try
    {
        while (true)
        {
            int length = reader.ReadInt32(), requestId = reader.ReadInt32(), responseTo = reader.ReadInt32(), opCode = reader.ReadInt32();
            var body = reader.ReadBytes(length - 16);
            // OP_QUERY (2004) carries only the first hello, answered by OP_REPLY (1); the rest is OP_MSG (2013).
            var command = Read(body, opCode == 2004 ? Array.IndexOf(body, (byte)0, 4) + 9 : 5);
            for (int at = 5 + BitConverter.ToInt32(body, 5), end; opCode == 2013 && at < body.Length; at = end)
            {
                end = at + 1 + BitConverter.ToInt32(body, at + 1);
                int p = Array.IndexOf(body, (byte)0, at + 5) + 1;
                var documents = command[Encoding.UTF8.GetString(body, at + 5, p - at - 6)] = new BsonArray();
                for (; p < end; p += BitConverter.ToInt32(body, p))
                {
                    documents.AsBsonArray.Add(Read(body, p));
                }
            }
            byte[] reply = Handle(command, scram).ToBson(), prefix = opCode == 2004 ? [.. new byte[16], 1, 0, 0, 0] : new byte[5];
            stream.Write([.. BitConverter.GetBytes(16 + prefix.Length + reply.Length), 0, 0, 0, 0, .. BitConverter.GetBytes(requestId), .. BitConverter.GetBytes(opCode == 2004 ? 1 : 2013), .. prefix, .. reply]);
        }
    }
    catch (IOException)
    {
    }
}

BsonDocument Read(byte[] body, int at) => BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(body, at, BitConverter.ToInt32(body, at)));

BsonDocument Ok(BsonDocument reply) => reply.Add("ok", 1);

BsonDocument Error(int code, string message) => new() { { "ok", 0 }, { "errmsg", message }, { "code", code } };

BsonDocument Sasl(string payload) => Ok(new() { { "conversationId", 1 }, { "done", payload.StartsWith("v=") }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) } });

byte[] Hmac(byte[] key, string text) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));

IEnumerable<BsonDocument> Matching(List<BsonDocument> documents, BsonValue filter) => documents.Where(document => filter.AsBsonDocument.All(condition =>
{
    var value = document.GetValue(condition.Name, BsonNull.Value);
    bool Equal(BsonValue expected) => value == expected || (value is BsonArray array && array.Contains(expected));
    var op = condition.Value as BsonDocument;
    return op?.GetElement(0).Name switch { "$in" => op[0].AsBsonArray.Any(Equal), "$ne" => !Equal(op[0]), _ => Equal(condition.Value) };
}));

BsonDocument Handle(BsonDocument command, Dictionary<string, string> scram)
{
    string name = command.GetElement(0).Name, text = command.Contains("payload") ? Encoding.UTF8.GetString(command["payload"].AsByteArray) : "";
    switch (name)
    {
        case "hello" or "isMaster":
            return Ok(new()
            {
                { "isWritablePrimary", true }, { "maxWireVersion", 17 }, { "minWireVersion", 0 }, { "maxBsonObjectSize", 16 << 20 },
                { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 }, { "saslSupportedMechs", new BsonArray { "SCRAM-SHA-256" } }
            });
        case "saslStart":
            var fields = (scram["bare"] = text.Substring(text.IndexOf(",,") + 2)).Split(',').ToDictionary(f => f[0], f => f.Substring(2));
            scram["first"] = $"r={fields['r']}{Convert.ToBase64String(RandomNumberGenerator.GetBytes(18))},s={Convert.ToBase64String(salt)},i=4096";
            return fields['n'].Replace("=2C", ",").Replace("=3D", "=") == args[1] ? Sasl(scram["first"]) : Error(18, "Authentication failed.");
        case "saslContinue":
            string withoutProof = text.Substring(0, text.IndexOf(",p=")), authMessage = $"{scram["bare"]},{scram["first"]},{withoutProof}";
            byte[] storedKey = SHA256.HashData(Hmac(saltedPassword, "Client Key")), signature = Hmac(storedKey, authMessage);
            var clientKey = Convert.FromBase64String(text.Substring(withoutProof.Length + 3)).Select((b, i) => (byte)(b ^ signature[i % 32])).ToArray();
            if (!scram["first"].StartsWith(withoutProof.Substring(withoutProof.IndexOf("r=")) + ",") || !SHA256.HashData(clientKey).SequenceEqual(storedKey))
            {
                return Error(18, "Authentication failed.");
            }
            return Sasl("v=" + Convert.ToBase64String(Hmac(Hmac(saltedPassword, "Server Key"), authMessage)));
        case "endSessions":
            return Ok(new());
        case not ("insert" or "find" or "update" or "delete"):
            return Error(59, "no such command: " + name);
    }
    lock (collections)
    {
        string key = command["$db"] + "." + command[0];
        var documents = collections.TryGetValue(key, out var found) ? found : collections[key] = new();
        if (name == "find")
        {
            var sort = command.GetValue("sort", new BsonDocument()).AsBsonDocument.FirstOrDefault();
            int Compare(BsonDocument a, BsonDocument b) => sort.Name == null ? 0 : a.GetValue(sort.Name, BsonNull.Value).CompareTo(b.GetValue(sort.Name, BsonNull.Value)) * sort.Value.ToInt32();
            var results = Matching(documents, command.GetValue("filter", new BsonDocument())).Order(Comparer<BsonDocument>.Create(Compare));
            var cursor = new BsonDocument { { "firstBatch", new BsonArray(results) }, { "id", 0L }, { "ns", key } };
            return Ok(new("cursor", cursor));
        }
        int n = 0;
        foreach (BsonDocument item in command[name == "insert" ? "documents" : name + "s"].AsBsonArray)
        {
            var targets = name == "insert" ? [item] : Matching(documents, item["q"]).Take(item.GetValue("multi", false).ToBoolean() || item.GetValue("limit", 1).ToInt32() == 0 ? int.MaxValue : 1).ToList();
            n += name == "insert" ? 1 : name == "delete" ? documents.RemoveAll(targets.Contains) : targets.Count;
            foreach (var target in name == "update" ? targets : [])
            {
                target.Merge(item["u"].AsBsonDocument.GetValue("$set", new BsonDocument()).AsBsonDocument, true);
                foreach (var field in item["u"].AsBsonDocument.GetValue("$push", new BsonDocument()).AsBsonDocument)
                {
                    target[field.Name] = new BsonArray(target.GetValue(field.Name, new BsonArray()).AsBsonArray) { field.Value };
                }
            }
            documents.AddRange(name == "insert" ? targets : []);
        }
        // nModified repeats n here, whereas MongoDB counts only documents an update actually
        // changed.
        return Ok(new() { { "n", n }, { "nModified", n } });
    }
}
