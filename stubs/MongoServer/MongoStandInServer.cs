// Stand-in for a MongoDB server (mongod): listens on the loopback address, speaks the wire protocol
// (OP_MSG, and OP_QUERY for the handshake), authenticates one user through SCRAM and answers the
// commands MongoDB.Driver sends for the service, on an in-memory store.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    /// <summary>A small in-memory MongoDB server with one user, on 127.0.0.1.</summary>
    public sealed class MongoStandInServer : IDisposable
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;
        private static readonly BsonArray Mechanisms = new BsonArray { "SCRAM-SHA-1", "SCRAM-SHA-256" };
        private readonly string _user;
        private readonly string _password;
        private readonly DocumentStore _store;
        private readonly ConcurrentDictionary<TcpClient, bool> _clients = new ConcurrentDictionary<TcpClient, bool>();
        private TcpListener _listener;
        private int _lastId;

        /// <summary>Creates the server for one user and password; with a data folder, the collections are kept in a file there.</summary>
        public MongoStandInServer(string user, string password, string dbPath = null)
        {
            _user = user;
            _password = password;
            _store = new DocumentStore(dbPath == null ? null : Path.Combine(dbPath, "collections.bson"));
        }

        /// <summary>Listens on 127.0.0.1 at the port (0: a free one); returns the port bound.</summary>
        public int Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptAsync(_listener);
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        /// <summary>Stops listening and closes the connections; the data is kept.</summary>
        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            foreach (var client in _clients.Keys)
            {
                client.Dispose();
            }
        }

        /// <summary>Same as <see cref="Stop"/>.</summary>
        public void Dispose() => Stop();

        private async Task AcceptAsync(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _clients[client] = true;
                    _ = Task.Run(() => ServeAsync(client));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // stopped
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            var connection = new Connection { Id = Interlocked.Increment(ref _lastId) };
            try
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                var header = new byte[16];
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var body = new byte[BitConverter.ToInt32(header, 0) - 16];
                    await stream.ReadExactlyAsync(body);
                    int requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                    if (opCode == OpMsg)
                    {
                        // A reply is always sent, even when the request sets the moreToCome flag,
                        // for which mongod sends no reply.
                        var reply = Execute(connection, ReadMessage(body)).ToBson();
                        await stream.WriteAsync(Frame(requestId, OpMsg, new byte[5], reply));
                    }
                    else if (opCode == OpQuery)
                    {
                        // flags, "db.$cmd", skip, limit, query: answered with OP_REPLY (one document).
                        int nameEnd = Array.IndexOf(body, (byte)0, 4);
                        var command = ReadDocument(body, nameEnd + 9);
                        command = command.GetValue("$query", command).AsBsonDocument;
                        command["$db"] = Encoding.UTF8.GetString(body, 4, nameEnd - 4).Split('.')[0];
                        var prefix = new byte[20];
                        prefix[16] = 1;
                        await stream.WriteAsync(Frame(requestId, OpReply, prefix, Execute(connection, command).ToBson()));
                    }
                    else
                    {
                        // Any other opcode, OP_COMPRESSED included, closes the connection, whereas
                        // mongod accepts compressed messages once compression is negotiated.
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // closed, or not a message: drop the connection
            }
            finally
            {
                _clients.TryRemove(client, out _);
                client.Dispose();
            }
        }

        // OP_MSG: flag bits, a kind 0 body and kind 1 document sequences (added to the body as arrays).
        private static BsonDocument ReadMessage(byte[] body)
        {
            int end = body.Length - ((body[0] & 1) != 0 ? 4 : 0);
            var command = new BsonDocument();
            var sequences = new BsonDocument();
            for (int position = 4; position < end;)
            {
                byte kind = body[position++];
                int size = BitConverter.ToInt32(body, position);
                if (kind == 0)
                {
                    command = ReadDocument(body, position);
                }
                else
                {
                    int nameEnd = Array.IndexOf(body, (byte)0, position + 4);
                    var documents = new BsonArray();
                    for (int p = nameEnd + 1; p < position + size; p += BitConverter.ToInt32(body, p))
                    {
                        documents.Add(ReadDocument(body, p));
                    }
                    sequences[Encoding.UTF8.GetString(body, position + 4, nameEnd - position - 4)] = documents;
                }
                position += size;
            }
            return command.Merge(sequences);
        }

        private static BsonDocument ReadDocument(byte[] buffer, int position) =>
            BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(buffer, position, BitConverter.ToInt32(buffer, position)));

        private byte[] Frame(int responseTo, int opCode, byte[] prefix, byte[] document)
        {
            var message = new byte[16 + prefix.Length + document.Length];
            BitConverter.GetBytes(message.Length).CopyTo(message, 0);
            BitConverter.GetBytes(Interlocked.Increment(ref _lastId)).CopyTo(message, 4);
            BitConverter.GetBytes(responseTo).CopyTo(message, 8);
            BitConverter.GetBytes(opCode).CopyTo(message, 12);
            prefix.CopyTo(message, 16);
            document.CopyTo(message, 16 + prefix.Length);
            return message;
        }

        private BsonDocument Execute(Connection connection, BsonDocument command)
        {
            var name = command.ElementCount > 0 ? command.GetElement(0).Name : "";
            var db = command.GetValue("$db", "admin").AsString;
            try
            {
                switch (name)
                {
                    case "hello":
                    case "isMaster":
                    case "ismaster":
                        return Hello(connection, name, command);
                    case "saslStart":
                    case "saslContinue":
                        return Sasl(connection, name, command);
                    case "ping":
                    case "endSessions":
                        return new BsonDocument("ok", 1.0);
                }
                if (!connection.Authenticated)
                {
                    return Error(13, "Unauthorized", "Command " + name + " requires authentication");
                }
                if (name == "usersInfo")
                {
                    return UsersInfo(db, command[0]);
                }
                return _store.TryExecute(name, db, command, out var reply)
                    ? reply.Add("ok", 1.0)
                    : Error(59, "CommandNotFound", "no such command: '" + name + "'");
            }
            catch (Exception e)
            {
                // Every failure is reported as code 2 BadValue with the exception text, where
                // mongod gives a code specific to the error.
                return Error(2, "BadValue", e.Message);
            }
        }

        private BsonDocument Hello(Connection connection, string name, BsonDocument command)
        {
            // A speculativeAuthenticate field in the handshake gets no answer here, unlike mongod,
            // so the driver authenticates with a separate saslStart.
            var reply = new BsonDocument
            {
                { "helloOk", true }, { name == "hello" ? "isWritablePrimary" : "ismaster", true },
                { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connection.Id },
                { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false },
            };
            // saslSupportedMechs: "db.user", answered for the known user only.
            var asked = command.GetValue("saslSupportedMechs", "").ToString();
            // Only the part after the first dot is compared, so the known user gets mechanisms
            // whatever database is named, whereas mongod looks the user up in that database.
            if (asked.Substring(asked.IndexOf('.') + 1) == _user)
            {
                reply["saslSupportedMechs"] = Mechanisms;
            }
            return reply.Add("ok", 1.0);
        }

        private BsonDocument Sasl(Connection connection, string name, BsonDocument command)
        {
            var payload = Encoding.UTF8.GetString(command["payload"].AsByteArray);
            string answer;
            bool done = false;
            if (name == "saslStart")
            {
                var mechanism = command["mechanism"].AsString;
                if (!Mechanisms.Contains(mechanism))
                {
                    return Error(334, "MechanismUnavailable", "Received authentication for mechanism " + mechanism + " which is unknown or not enabled");
                }
                // The database the command was sent to is not checked, so the one user
                // authenticates against any database, unlike mongod, where a user belongs to one
                // authentication database.
                connection.Scram = new ScramConversation(mechanism, _user, _password);
                connection.SkipEmptyExchange = command.GetValue("options", new BsonDocument()).AsBsonDocument.GetValue("skipEmptyExchange", false).ToBoolean();
                answer = connection.Scram.First(payload);
            }
            else if (connection.Scram == null)
            {
                return Error(17, "ProtocolError", "No SASL session state found");
            }
            else if (connection.Scram.Verified)
            {
                // The empty last step, when the client did not ask to skip it.
                answer = "";
                done = true;
            }
            else
            {
                answer = connection.Scram.Final(payload);
                done = connection.SkipEmptyExchange;
            }
            if (answer == null || done)
            {
                connection.Authenticated = answer != null;
                connection.Scram = null;
            }
            return answer == null
                ? Error(18, "AuthenticationFailed", "Authentication failed.")
                : new BsonDocument { { "conversationId", 1 }, { "done", done }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(answer)) }, { "ok", 1.0 } };
        }

        // usersInfo: a user name, { user, db }, or 1 for all users of the database.
        private BsonDocument UsersInfo(string db, BsonValue asked)
        {
            var user = asked.IsString ? asked.AsString : asked.IsBsonDocument ? asked["user"].AsString : _user;
            var users = new BsonArray();
            // The one user is reported with readWrite on whichever database is asked, whereas in
            // MongoDB a user is defined in one database with the roles it was given.
            if (user == _user)
            {
                var roles = new BsonArray { new BsonDocument { { "role", "readWrite" }, { "db", db } } };
                users.Add(new BsonDocument { { "_id", db + "." + _user }, { "user", _user }, { "db", db }, { "roles", roles }, { "mechanisms", Mechanisms } });
            }
            return new BsonDocument { { "users", users }, { "ok", 1.0 } };
        }

        private static BsonDocument Error(int code, string codeName, string message) =>
            new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };

        private sealed class Connection
        {
            public int Id;
            public bool Authenticated;
            public bool SkipEmptyExchange;
            public ScramConversation Scram;
        }
    }
}
