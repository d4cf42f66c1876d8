// Stand-in for a MongoDB server's storage and query engine: collections kept in memory for as long as
// the process runs (and, with a data file, loaded from it and written back after each change), with the
// filters (equality, $eq, $ne, $in, $and) and updates ($set) that MongoDB.Driver renders for the service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    /// <summary>Collections by "db.collection", thread-safe behind one lock.</summary>
    internal sealed class DocumentStore
    {
        private readonly Dictionary<string, List<BsonDocument>> _collections = new Dictionary<string, List<BsonDocument>>();
        private readonly string _file;

        /// <summary>In memory only, or, with a file, loaded from it when it exists and written to it after each insert, update or delete.</summary>
        public DocumentStore(string file = null)
        {
            _file = file;
            if (file != null && File.Exists(file))
            {
                foreach (var element in BsonSerializer.Deserialize<BsonDocument>(File.ReadAllBytes(file)))
                {
                    _collections[element.Name] = element.Value.AsBsonArray.Select(d => d.AsBsonDocument).ToList();
                }
            }
        }

        /// <summary>Runs insert, find, update or delete; false if the command is none of them. Throws on a bad command.</summary>
        public bool TryExecute(string name, string db, BsonDocument command, out BsonDocument reply)
        {
            reply = new BsonDocument();
            // Only these four commands are handled, and anything else returns false, whereas a
            // real MongoDB server also runs commands such as aggregate, count and getMore.
            if (name is not ("insert" or "find" or "update" or "delete"))
            {
                return false;
            }
            lock (_collections)
            {
                var ns = db + "." + command[0].AsString;
                // A missing collection is created even for a find, unlike MongoDB, where reading a
                // collection that does not exist leaves it uncreated.
                if (!_collections.TryGetValue(ns, out var collection))
                {
                    _collections[ns] = collection = new List<BsonDocument>();
                }
                int n = 0, modified = 0;
                switch (name)
                {
                    case "insert":
                        foreach (BsonDocument document in command["documents"].AsBsonArray)
                        {
                            if (!document.Contains("_id"))
                            {
                                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                            }
                            // An _id that is already in the collection is added again, unlike
                            // MongoDB, which rejects it with a duplicate key error.
                            collection.Add(document);
                            n++;
                        }
                        break;
                    case "find":
                        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                        int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                        // Sort, skip, projection and batchSize are ignored, and every match comes
                        // back in the first batch with cursor id 0, unlike MongoDB, which applies
                        // those options and by default sends at most 101 documents in the first
                        // batch.
                        var batch = new BsonArray(collection.Where(d => Matches(d, filter)).Take(limit == 0 ? int.MaxValue : limit).Select(d => d.DeepClone()));
                        reply["cursor"] = new BsonDocument { { "firstBatch", batch }, { "id", 0L }, { "ns", ns } };
                        return true;
                    case "update":
                        foreach (BsonDocument statement in command["updates"].AsBsonArray)
                        {
                            // An upsert flag is ignored, so a statement that matches nothing
                            // inserts nothing, unlike MongoDB.
                            foreach (var document in Select(collection, statement, !statement.GetValue("multi", false).ToBoolean()))
                            {
                                n++;
                                modified += Set(document, statement["u"].AsBsonDocument) ? 1 : 0;
                            }
                        }
                        reply["nModified"] = modified;
                        break;
                    default: // delete
                        foreach (BsonDocument statement in command["deletes"].AsBsonArray)
                        {
                            var matches = Select(collection, statement, statement["limit"].ToInt32() == 1);
                            n += collection.RemoveAll(d => matches.Any(m => ReferenceEquals(m, d)));
                        }
                        break;
                }
                reply.InsertAt(0, new BsonElement("n", n));
                if (_file != null)
                {
                    File.WriteAllBytes(_file, new BsonDocument(_collections.Select(c => new BsonElement(c.Key, new BsonArray(c.Value)))).ToBson());
                }
                return true;
            }
        }

        private static List<BsonDocument> Select(List<BsonDocument> collection, BsonDocument statement, bool one) =>
            collection.Where(d => Matches(d, statement["q"].AsBsonDocument)).Take(one ? 1 : int.MaxValue).ToList();

        // $set of top-level fields; true if a value changed.
        private static bool Set(BsonDocument document, BsonDocument update)
        {
            bool changed = false;
            foreach (var op in update)
            {
                // Only $set is understood; other update operators such as $inc or $unset, and
                // replacement documents, throw here although MongoDB accepts them.
                if (op.Name != "$set")
                {
                    throw new ArgumentException("Unknown modifier: " + op.Name);
                }
                foreach (var field in op.Value.AsBsonDocument)
                {
                    if (!document.TryGetValue(field.Name, out var old) || !old.Equals(field.Value))
                    {
                        document[field.Name] = field.Value;
                        changed = true;
                    }
                }
            }
            return changed;
        }

        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (var element in filter)
            {
                if (element.Name == "$and")
                {
                    if (!element.Value.AsBsonArray.All(f => Matches(document, f.AsBsonDocument)))
                    {
                        return false;
                    }
                    continue;
                }
                // Top-level operators other than $and, such as $or and $nor, throw here although
                // MongoDB supports them.
                if (element.Name.StartsWith('$'))
                {
                    throw new ArgumentException("unknown top level operator: " + element.Name);
                }
                // A dotted name such as "a.b" is looked up as one literal field name, unlike
                // MongoDB, which follows it into embedded documents.
                var value = document.GetValue(element.Name, null);
                bool operators = element.Value is BsonDocument ops && ops.ElementCount > 0 && ops.GetElement(0).Name.StartsWith('$');
                if (operators ? !element.Value.AsBsonDocument.All(op => Test(value, op)) : !Equal(value, element.Value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only $eq, $ne and $in are understood; comparison operators such as $gt or $lt throw here
        /// although MongoDB supports them.
        /// </summary>
        private static bool Test(BsonValue value, BsonElement op) => op.Name switch
        {
            "$eq" => Equal(value, op.Value),
            "$ne" => !Equal(value, op.Value),
            "$in" => op.Value.AsBsonArray.Any(v => Equal(value, v)),
            _ => throw new ArgumentException("unknown operator: " + op.Name),
        };

        // Equality as queries see it: missing equals null, numbers compare across types, an array matches by an element.
        private static bool Equal(BsonValue value, BsonValue target)
        {
            if (value is null || value.IsBsonNull)
            {
                return target.IsBsonNull;
            }
            if (value.IsNumeric && target.IsNumeric)
            {
                return value.ToDouble() == target.ToDouble();
            }
            return value.Equals(target) || (value is BsonArray array && array.Any(e => Equal(e, target)));
        }
    }
}
