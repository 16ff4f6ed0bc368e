// Stand-in MongoDB server for this machine, where no MongoDB server can be had: it is not MongoDB.
// It listens on 127.0.0.1 (port from the first argument, default 27017), keeps databases and
// collections in memory, and answers over the wire protocol (legacy OP_QUERY and OP_MSG) the
// commands that MongoDB.Driver sends for the API's MongoDB jobs: hello/isMaster, ping,
// listDatabases, listCollections, find, insert and endSessions. find applies the filter for real:
// top-level field equality and $eq, $ne, $gt, $gte, $lt, $lte, $in (an array field matches when
// one of its elements does); any other operator is an error answer. Every matching document goes
// in the first batch, with cursor id 0. An unknown database or collection is empty.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
var databases = new ConcurrentDictionary<string, ConcurrentDictionary<string, List<BsonDocument>>>();
int nextRequestId = 0;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{port}");
while (true)
    _ = ServeAsync(await listener.AcceptTcpClientAsync());

async Task ServeAsync(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var header = new byte[16];
    try
    {
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            int requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
            var body = new byte[BitConverter.ToInt32(header, 0) - 16];
            await stream.ReadExactlyAsync(body);
            byte[]? reply = opCode switch
            {
                OpMsg => ReplyToMessage(body, requestId),
                OpQuery => ReplyToQuery(body, requestId),
                _ => throw new IOException($"unsupported opcode {opCode}")
            };
            if (reply != null) await stream.WriteAsync(reply);
        }
    }
    catch (Exception ex) when (ex is IOException or EndOfStreamException) { }
}

// OP_MSG: flag bits, then a body section (kind 0) and document sequences (kind 1) that belong to
// the command under their identifier, e.g. insert's "documents".
byte[]? ReplyToMessage(byte[] body, int requestId)
{
    uint flags = BitConverter.ToUInt32(body, 0);
    int end = body.Length - ((flags & 1) != 0 ? 4 : 0), pos = 4;
    BsonDocument command = new();
    var sequences = new List<(string Name, BsonArray Documents)>();
    while (pos < end)
    {
        byte kind = body[pos++];
        if (kind == 0)
        {
            command = ReadDocument(body, ref pos);
            continue;
        }
        int sectionEnd = pos + BitConverter.ToInt32(body, pos);
        pos += 4;
        string name = ReadCString(body, ref pos);
        var documents = new BsonArray();
        while (pos < sectionEnd) documents.Add(ReadDocument(body, ref pos));
        sequences.Add((name, documents));
    }
    foreach (var (name, documents) in sequences) command[name] = documents;
    BsonDocument result = Run(command, command.GetValue("$db", "admin").AsString);
    if ((flags & 2) != 0) return null; // moreToCome: the client wants no answer
    return Frame(requestId, OpMsg, w => { w.Write(0); w.Write((byte)0); w.Write(result.ToBson()); });
}

// Legacy OP_QUERY, used by the driver for its first hello: flags, "db.$cmd", skip, count, query.
byte[] ReplyToQuery(byte[] body, int requestId)
{
    int pos = 4;
    string collection = ReadCString(body, ref pos);
    pos += 8;
    BsonDocument query = ReadDocument(body, ref pos);
    if (query.TryGetValue("$query", out var inner)) query = inner.AsBsonDocument;
    BsonDocument result = Run(query, collection.Split('.')[0]);
    return Frame(requestId, OpReply, w => { w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(result.ToBson()); });
}

BsonDocument Run(BsonDocument command, string db)
{
    string name = command.GetElement(0).Name;
    try
    {
        return name switch
        {
            "hello" or "isMaster" or "ismaster" => new BsonDocument
            {
                { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48_000_000 }, { "maxWriteBatchSize", 100_000 },
                { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", 1 },
                { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 }
            },
            "ping" or "endSessions" => new BsonDocument("ok", 1.0),
            "listDatabases" => new BsonDocument
            {
                { "databases", new BsonArray(databases.Where(d => !d.Value.IsEmpty).Select(d => new BsonDocument("name", d.Key))) },
                { "totalSize", 0L }, { "ok", 1.0 }
            },
            "listCollections" => Cursor($"{db}.$cmd.listCollections", Collections(db).Keys.Select(c => new BsonDocument { { "name", c }, { "type", "collection" } })),
            "find" => Cursor($"{db}.{command[0]}", Find(db, command[0].AsString, command.GetValue("filter", new BsonDocument()).AsBsonDocument)),
            "insert" => new BsonDocument { { "n", Insert(db, command[0].AsString, command["documents"].AsBsonArray) }, { "ok", 1.0 } },
            _ => Error(59, "CommandNotFound", $"no such command: '{name}'")
        };
    }
    catch (FilterException ex)
    {
        return Error(2, "BadValue", ex.Message);
    }
}

ConcurrentDictionary<string, List<BsonDocument>> Collections(string db) =>
    databases.TryGetValue(db, out var collections) ? collections : new();

List<BsonDocument> Find(string db, string collection, BsonDocument filter)
{
    if (!Collections(db).TryGetValue(collection, out var documents)) return [];
    lock (documents) return documents.Where(d => Matches(d, filter)).ToList();
}

int Insert(string db, string collection, BsonArray documents)
{
    var stored = databases.GetOrAdd(db, _ => new()).GetOrAdd(collection, _ => []);
    lock (stored)
        foreach (BsonDocument document in documents.Cast<BsonDocument>())
        {
            if (!document.Contains("_id")) document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            stored.Add(document);
        }
    return documents.Count;
}

static bool Matches(BsonDocument document, BsonDocument filter) => filter.All(field =>
    field.Name.StartsWith('$') ? throw new FilterException($"unknown top level operator: {field.Name}")
    : field.Value is BsonDocument { ElementCount: > 0 } ops && ops.GetElement(0).Name.StartsWith('$')
        ? ops.All(op => Apply(op.Name, document.GetValue(field.Name, null), op.Value))
        : Apply("$eq", document.GetValue(field.Name, null), field.Value));

static bool Apply(string op, BsonValue? value, BsonValue operand) => op switch
{
    "$eq" => Equal(value, operand),
    "$ne" => !Equal(value, operand),
    "$gt" => Any(value, operand, c => c > 0),
    "$gte" => Any(value, operand, c => c >= 0),
    "$lt" => Any(value, operand, c => c < 0),
    "$lte" => Any(value, operand, c => c <= 0),
    "$in" => operand is BsonArray list ? list.Any(item => Equal(value, item)) : throw new FilterException("$in needs an array"),
    _ => throw new FilterException($"unknown operator: {op}")
};

// A missing field equals null; otherwise values of one kind (numbers count as one) are compared.
static bool Equal(BsonValue? value, BsonValue operand) =>
    operand.IsBsonNull ? value == null || value.IsBsonNull : Any(value, operand, c => c == 0);

static bool Any(BsonValue? value, BsonValue operand, Func<int, bool> test)
{
    if (value == null) return false;
    IEnumerable<BsonValue> candidates = value is BsonArray array && operand is not BsonArray ? array : [value];
    return candidates.Any(v => (v.BsonType == operand.BsonType || v.IsNumeric && operand.IsNumeric) && test(v.CompareTo(operand)));
}

static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> batch) => new()
{
    { "cursor", new BsonDocument { { "firstBatch", new BsonArray(batch) }, { "id", 0L }, { "ns", ns } } }, { "ok", 1.0 }
};

static BsonDocument Error(int code, string codeName, string message) => new()
{
    { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName }
};

byte[] Frame(int responseTo, int opCode, Action<BinaryWriter> writeBody)
{
    using var buffer = new MemoryStream();
    using var writer = new BinaryWriter(buffer);
    writer.Write(0);
    writer.Write(Interlocked.Increment(ref nextRequestId));
    writer.Write(responseTo);
    writer.Write(opCode);
    writeBody(writer);
    writer.Seek(0, SeekOrigin.Begin);
    writer.Write((int)buffer.Length);
    return buffer.ToArray();
}

static BsonDocument ReadDocument(byte[] data, ref int pos)
{
    int length = BitConverter.ToInt32(data, pos);
    var document = BsonSerializer.Deserialize<BsonDocument>(data.AsSpan(pos, length).ToArray());
    pos += length;
    return document;
}

static string ReadCString(byte[] data, ref int pos)
{
    int end = Array.IndexOf(data, (byte)0, pos);
    string text = Encoding.UTF8.GetString(data, pos, end - pos);
    pos = end + 1;
    return text;
}

class FilterException(string message) : Exception(message);
