// Stand-in for the MongoDB server: loopback only, collections in memory, the commands the journal's driver sends.
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

byte[] salt = RandomNumberGenerator.GetBytes(16);
byte[] saltedPassword = Rfc2898DeriveBytes.Pbkdf2(args[2], salt, 4096, HashAlgorithmName.SHA256, 32);
var collections = new Dictionary<string, List<BsonDocument>>();
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    var reader = new BinaryReader(stream);
    var scram = new Dictionary<string, string>();
    try
    {
        while (true)
        {
            int length = reader.ReadInt32(), requestId = reader.ReadInt32(), responseTo = reader.ReadInt32(), opCode = reader.ReadInt32();
            var body = reader.ReadBytes(length - 16);
            if (opCode == 2004)
            {
                int at = Array.IndexOf(body, (byte)0, 4) + 9;
                var prefix = new byte[20];
                prefix[16] = 1;
                Send(stream, requestId, 1, prefix, Handle(ReadDocument(body, at), scram));
                continue;
            }
            BsonDocument command = null;
            var sequences = new List<(string, BsonArray)>();
            for (int at = 4, end = body.Length - ((body[0] & 1) != 0 ? 4 : 0); at < end;)
            {
                int size = BitConverter.ToInt32(body, at + 1);
                if (body[at] == 0)
                {
                    command = ReadDocument(body, at + 1);
                }
                else
                {
                    int nameEnd = Array.IndexOf(body, (byte)0, at + 5);
                    var documents = new BsonArray();
                    for (int p = nameEnd + 1; p < at + 1 + size; p += BitConverter.ToInt32(body, p))
                    {
                        documents.Add(ReadDocument(body, p));
                    }
                    sequences.Add((Encoding.UTF8.GetString(body, at + 5, nameEnd - at - 5), documents));
                }
                at += 1 + size;
            }
            foreach (var (name, documents) in sequences)
            {
                command[name] = documents;
            }
            Send(stream, requestId, 2013, new byte[5], Handle(command, scram));
        }
    }
    catch (IOException)
    {
    }
}

BsonDocument ReadDocument(byte[] body, int at) => BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(body, at, BitConverter.ToInt32(body, at)));

void Send(NetworkStream stream, int responseTo, int opCode, byte[] prefix, BsonDocument reply)
{
    var bson = reply.ToBson();
    var message = new MemoryStream();
    var writer = new BinaryWriter(message);
    writer.Write(16 + prefix.Length + bson.Length);
    writer.Write(0);
    writer.Write(responseTo);
    writer.Write(opCode);
    writer.Write(prefix);
    writer.Write(bson);
    stream.Write(message.ToArray());
}

BsonDocument Error(int code, string message) => new BsonDocument { { "ok", 0 }, { "errmsg", message }, { "code", code } };

BsonDocument Sasl(string payload, bool done)
    => new BsonDocument { { "conversationId", 1 }, { "done", done }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) }, { "ok", 1 } };

byte[] Hmac(byte[] key, string text) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));

BsonDocument Handle(BsonDocument command, Dictionary<string, string> scram)
{
    string name = command.GetElement(0).Name;
    string text = command.Contains("payload") ? Encoding.UTF8.GetString(command["payload"].AsByteArray) : null;
    switch (name)
    {
        case "hello":
        case "isMaster":
        case "ismaster":
            return new BsonDocument
            {
                { "ok", 1 }, { "isWritablePrimary", true }, { "helloOk", true }, { "maxWireVersion", 17 }, { "minWireVersion", 0 },
                { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                { "saslSupportedMechs", new BsonArray { "SCRAM-SHA-256" } }
            };
        case "saslStart":
            scram["bare"] = text.Substring(text.IndexOf(',', text.IndexOf(',') + 1) + 1);
            var fields = scram["bare"].Split(',').ToDictionary(f => f.Substring(0, 1), f => f.Substring(2));
            if (fields["n"].Replace("=2C", ",").Replace("=3D", "=") != args[1])
            {
                return Error(18, "Authentication failed.");
            }
            scram["nonce"] = fields["r"] + Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            scram["first"] = $"r={scram["nonce"]},s={Convert.ToBase64String(salt)},i=4096";
            return Sasl(scram["first"], false);
        case "saslContinue":
            if (scram.ContainsKey("done"))
            {
                return Sasl("", true);
            }
            string withoutProof = text.Substring(0, text.IndexOf(",p="));
            string authMessage = scram["bare"] + "," + scram["first"] + "," + withoutProof;
            byte[] storedKey = SHA256.HashData(Hmac(saltedPassword, "Client Key"));
            byte[] clientKey = Convert.FromBase64String(text.Substring(withoutProof.Length + 3));
            byte[] signature = Hmac(storedKey, authMessage);
            for (int i = 0; i < clientKey.Length && i < signature.Length; i++)
            {
                clientKey[i] ^= signature[i];
            }
            if (!withoutProof.EndsWith(",r=" + scram["nonce"]) || !SHA256.HashData(clientKey).SequenceEqual(storedKey))
            {
                return Error(18, "Authentication failed.");
            }
            scram["done"] = "";
            return Sasl("v=" + Convert.ToBase64String(Hmac(Hmac(saltedPassword, "Server Key"), authMessage)), true);
        case "endSessions":
            return new BsonDocument("ok", 1);
        case "insert":
        case "find":
        case "update":
        case "delete":
            break;
        default:
            return Error(59, $"no such command: '{name}'");
    }
    lock (collections)
    {
        string key = command["$db"].AsString + "." + command[0].AsString;
        if (!collections.TryGetValue(key, out var documents))
        {
            collections[key] = documents = new List<BsonDocument>();
        }
        int n = 0;
        switch (name)
        {
            case "insert":
                documents.AddRange(command["documents"].AsBsonArray.Select(d => d.AsBsonDocument));
                return new BsonDocument { { "n", command["documents"].AsBsonArray.Count }, { "ok", 1 } };
            case "find":
                var found = documents.Where(d => Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument));
                if (command.GetValue("sort", new BsonDocument()).AsBsonDocument.ElementCount > 0)
                {
                    var sort = command["sort"].AsBsonDocument.GetElement(0);
                    found = sort.Value.ToInt32() > 0 ? found.OrderBy(d => d.GetValue(sort.Name, BsonNull.Value)) : found.OrderByDescending(d => d.GetValue(sort.Name, BsonNull.Value));
                }
                var cursor = new BsonDocument { { "firstBatch", new BsonArray(found) }, { "id", 0L }, { "ns", key } };
                return new BsonDocument { { "cursor", cursor }, { "ok", 1 } };
            case "update":
                foreach (BsonDocument update in command["updates"].AsBsonArray)
                {
                    var targets = documents.Where(d => Matches(d, update["q"].AsBsonDocument)).Take(update.GetValue("multi", false).ToBoolean() ? int.MaxValue : 1).ToList();
                    foreach (var target in targets)
                    {
                        foreach (var change in update["u"].AsBsonDocument)
                        {
                            foreach (var field in change.Value.AsBsonDocument)
                            {
                                if (change.Name == "$push")
                                {
                                    target[field.Name] = new BsonArray(target.GetValue(field.Name, new BsonArray()).AsBsonArray) { field.Value };
                                }
                                else if (change.Name == "$set")
                                {
                                    target[field.Name] = field.Value;
                                }
                            }
                        }
                    }
                    n += targets.Count;
                }
                return new BsonDocument { { "n", n }, { "nModified", n }, { "ok", 1 } };
            default:
                foreach (BsonDocument delete in command["deletes"].AsBsonArray)
                {
                    var targets = documents.Where(d => Matches(d, delete["q"].AsBsonDocument)).Take(delete["limit"].ToInt32() == 1 ? 1 : int.MaxValue).ToList();
                    documents.RemoveAll(targets.Contains);
                    n += targets.Count;
                }
                return new BsonDocument { { "n", n }, { "ok", 1 } };
        }
    }
}

bool Matches(BsonDocument document, BsonDocument filter) => filter.All(condition =>
{
    var value = document.GetValue(condition.Name, BsonNull.Value);
    if (condition.Value is BsonDocument op && op.ElementCount == 1 && op.GetElement(0).Name.StartsWith("$"))
    {
        return op.GetElement(0).Name switch
        {
            "$in" => op[0].AsBsonArray.Any(v => Equal(value, v)),
            "$ne" => !Equal(value, op[0]),
            _ => false
        };
    }
    return Equal(value, condition.Value);
});

bool Equal(BsonValue value, BsonValue expected) => value == expected || (value is BsonArray array && array.Contains(expected));
