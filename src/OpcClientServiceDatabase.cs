/*
 * Persists OPC client workers and their monitored items in MongoDB through synchronous calls that
 * return a MessageBus Error instead of throwing for database trouble. Initialize builds a
 * connection string from the configuration, stores the database handle in _database and then
 * probes the server. Every other method reads that handle, so Initialize must run first; otherwise
 * they hit a NullReferenceException that none of their catches handle. Workers are kept in the
 * "OpcCollection" collection and monitored items in "MonitoredItems". Each operation maps
 * MongoException and TimeoutException to DatabaseError and cancellation to OperationCanceled, and
 * returns null on success.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.OpcClient.Errors;
using NationalInstruments.Skyline.OpcClient.Http;
using NationalInstruments.Skyline.OpcClient.Model;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.OpcClient
{
    /// <summary>
    /// Handles the workers persistence in a MongoDB database
    /// Throws not yet handled <see cref="MongoException"/> or any of its children when any error occurs
    /// </summary>
    public class OpcClientServiceDatabase
    {
        /// <summary>
        /// Set by Initialize, even when its connection probe then fails, and read by every other
        /// method in the class.
        /// </summary>
        private IMongoDatabase _database;
        /// <summary>
        /// Fallbacks that Initialize passes to the configuration lookups for the Mongo.User,
        /// Mongo.Password and Mongo.Database keys.
        /// </summary>
        private const string DefaultMongoUser = "opcclient";
        private const string DefaultMongoPassword = "<mongo-password>";
        private const string DefaultMongoDatabase = "opcclient";

        /// <summary>
        /// Initializes and connects to the MongoDB database
        /// </summary>
        /// <param name="configSection">MongoDB configuration</param>
        public Error Initialize(Dictionary<string, string> configSection)
        {
            string mongoUser;
            string mongoPassword;
            string mongoDatabaseName;

            // A null section is rejected before any lookup. Each lookup below supplies its own
            // default, so a section that lacks individual keys still reaches the connection probe.
            if (configSection == null)
            {
                return new Error(OpcClientErrorCodes.InvalidConfiguration);
            }

            var host = ConfigurationManagerService.GetValue(configSection, "Mongo.Host", "localhost");

            var port = ConfigurationManagerService.GetValue(configSection, "Mongo.Port", "27018");
            // A configured port of "0" is replaced by the same default as an absent key, so
            // Mongo.Port = "0" yields "27018".
            port = port != "0" ? port : "27018";

            mongoUser = ConfigurationManagerService.GetValue(configSection, "Mongo.User", DefaultMongoUser);
            mongoPassword = ConfigurationManagerService.GetValue(configSection, "Mongo.Password", DefaultMongoPassword);
            mongoDatabaseName = ConfigurationManagerService.GetValue(configSection, "Mongo.Database", DefaultMongoDatabase);

            var url = "mongodb://" + mongoUser + ":" + System.Net.WebUtility.UrlEncode(mongoPassword) + "@" + host + ":" + port + "/" + mongoDatabaseName;

            var mongoClient = new MongoClient(url);
            // The handle is kept before the probe runs, so a failed Initialize still leaves
            // _database set.
            _database = mongoClient.GetDatabase(mongoDatabaseName);

            try
            {
                // Check connection asking authentication
                var command = new BsonDocument("usersInfo", mongoUser);
                // Creating the client and getting the database do not contact the server, so this
                // command is the first round trip. An unreachable host, rejected credentials or a
                // timeout surface here and become InvalidConfiguration.
                _database.RunCommand<BsonDocument>(command);
            }
            catch (Exception exception) when (exception is TimeoutException || exception is MongoException)
            {
                return new Error(OpcClientErrorCodes.InvalidConfiguration);
            }

            // Null means success, the convention every method in this class follows.
            return null;
        }

        /// <summary>
        /// Saves the client worker infos in the database
        /// </summary>
        /// <param name="workerInfos">Client worker infos</param>
        /// <param name="cancellationToken">To cancel the operation</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error SaveClientWorkers(List<ClientWorkerModel> workerInfos, CancellationToken cancellationToken)
        {
            try
            {
                var collection = _database.GetCollection<ClientWorkerModel>("OpcCollection");

                // Documents are inserted one at a time. A failure or cancellation part-way leaves
                // the earlier workers already stored, and an empty list inserts nothing and
                // returns null.
                foreach (var workerInfo in workerInfos)
                {
                    collection.InsertOne(workerInfo, options: null, cancellationToken: cancellationToken);
                }
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Gets all the client worker infos in the database
        /// </summary>
        /// <param name="info">out worker infos</param>
        /// <param name="cancellationToken">To cancel the operation</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error GetClientWorkerInfos(out IEnumerable<ClientWorkerModel> info, CancellationToken cancellationToken)
        {
            // info stays null whenever an error is returned.
            info = null;
            try
            {
                var collection = _database.GetCollection<ClientWorkerModel>("OpcCollection");
                // Documents whose Url equals the empty string are left out of the result.
                var filter = Builders<ClientWorkerModel>.Filter.Where(s => !s.Url.Equals(string.Empty));

                var result = collection.FindAsync(filter, null, cancellationToken);
                // Blocking on the awaiter rethrows the driver's own exception rather than an
                // AggregateException, so the catch filters below still match. Once it returns,
                // Result is already complete and ToList reads the whole cursor into memory.
                result.GetAwaiter().GetResult();
                info = result.Result.ToList();
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Adds some new client worker to the database
        /// </summary>
        /// <param name="workerInfo">Client worker info to add</param>
        /// <param name="cancellationToken">To cancel the operation</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error AddClientWorker(ClientWorkerModel workerInfo, CancellationToken cancellationToken)
        {

            try
            {
                // A single insert of the document as given, with no check against workers already
                // stored.
                _database.GetCollection<ClientWorkerModel>("OpcCollection").InsertOne(workerInfo, options: null, cancellationToken: cancellationToken);
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }

            return null;
        }
        /// <summary>
        /// Updates some client worker in the database
        /// </summary>
        /// <param name="worker">Client worker to update</param>
        /// <param name="cancellationToken">To cancel the operation</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error UpdateClientWorker(ClientWorkerModel worker, CancellationToken cancellationToken)
        {
            try
            {
                var collection = _database.GetCollection<ClientWorkerModel>("OpcCollection");
                // Workers are matched by Id. If none matches, the updates below change nothing and
                // the method still returns null.
                var filter = Builders<ClientWorkerModel>.Filter.Where(x => (x.Id == worker.Id));

                // Update can be done one property at time
                var update = Builders<ClientWorkerModel>.Update.Set(x => x.Name, worker.Name);
                // The three UpdateOne calls are separate and not atomic, so if a later one fails
                // or is cancelled, the earlier fields stay changed. Only Name, MonitoringInterval
                // and Endpoint are written; every other stored field keeps its value.
                collection.UpdateOne(filter, update, cancellationToken: cancellationToken);

                update = Builders<ClientWorkerModel>.Update.Set(x => x.MonitoringInterval, worker.MonitoringInterval);
                collection.UpdateOne(filter, update, cancellationToken: cancellationToken);

                update = Builders<ClientWorkerModel>.Update.Set(x => x.Endpoint, worker.Endpoint);
                collection.UpdateOne(filter, update, cancellationToken: cancellationToken);
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Remove some client worker from the database
        /// </summary>
        /// <param name="workerInfo">Client worker to be removed</param>
        /// <param name="cancellationToken">To cancel the operation</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error RemoveClientWorker(ClientWorkerModel workerInfo, CancellationToken cancellationToken)
        {
            try
            {
                var collection = _database.GetCollection<ClientWorkerModel>("OpcCollection");
                var filter = Builders<ClientWorkerModel>.Filter.Where(x => x.Id.Equals(workerInfo.Id));
                // DeleteOne removes at most one matching document, and finding no match is not an
                // error.
                collection.DeleteOne(filter, cancellationToken);
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Gets all MonitoredItems infos in the database
        /// </summary>
        /// <param name="info">Monitored items</param>
        /// <param name="cancellationToken">to cancel the operation</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error GetMonitoredItems(out IEnumerable<MonitoredItemModel> info, CancellationToken cancellationToken)
        {
            info = null;
            try
            {
                var collection = _database.GetCollection<MonitoredItemModel>("MonitoredItems");
                // Only items with both a non-empty SessionId and a non-empty OpcNodeId are
                // returned.
                var filter = Builders<MonitoredItemModel>.Filter.Where(s => !s.SessionId.Equals(string.Empty) && !s.OpcNodeId.Equals(string.Empty));

                var result = collection.FindAsync(filter, null, cancellationToken);
                // Uses the same blocking pattern as GetClientWorkerInfos, so driver exceptions
                // reach the filters unwrapped.
                result.GetAwaiter().GetResult();

                info = result.Result.ToList();
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }
            return null;
        }

        /// <summary>
        /// Adds some monitored item to the database
        /// </summary>
        /// <param name="monitoredItem">Monitored item to add</param>
        /// <param name="cancellationToken">to cancel the operation</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error AddMonitoredItem(MonitoredItemModel monitoredItem, CancellationToken cancellationToken)
        {
            try
            {
                // Inserted as given; the SessionId and OpcNodeId pair that later updates and
                // removals match on is not checked for duplicates here.
                _database.GetCollection<MonitoredItemModel>("MonitoredItems").InsertOne(monitoredItem, options: null, cancellationToken: cancellationToken);
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Updates some monitored item in the database
        /// </summary>
        /// <param name="worker">Client worker</param>
        /// <param name="monitoredItem">Monitored item to update</param>
        /// <param name="cancellationToken">to cancel the operation</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error UpdateMonitoredItem(ClientWorker worker, MonitoredItemModel monitoredItem, CancellationToken cancellationToken)
        {
            try
            {
                var sessionId = monitoredItem.SessionId;
                var monitoredItemNodeId = monitoredItem.OpcNodeId;
                var collection = _database.GetCollection<MonitoredItemModel>("MonitoredItems");
                // A monitored item is identified by its SessionId together with its OpcNodeId. The
                // first match receives the new State while its other fields stay as stored, and no
                // match changes nothing but still returns null.
                var filter = Builders<MonitoredItemModel>.Filter.Where(x => x.SessionId == sessionId && x.OpcNodeId == monitoredItemNodeId);
                var update = Builders<MonitoredItemModel>.Update.Set(x => x.State, monitoredItem.State);
                collection.UpdateOne(filter, update);
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Remove some monitored item from the database
        /// </summary>
        /// <param name="monitoredItem">Monitored item to be removed</param>
        /// <param name="cancellationToken">to cancel the operation</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error RemoveMonitoredItem(MonitoredItemModel monitoredItem, CancellationToken cancellationToken)
        {
            try
            {
                var sessionId = monitoredItem.SessionId;
                var monitoredItemNodeId = monitoredItem.OpcNodeId;
                var collection = _database.GetCollection<MonitoredItemModel>("MonitoredItems");
                // Uses the same SessionId and OpcNodeId key as UpdateMonitoredItem and removes at
                // most one document.
                var filter = Builders<MonitoredItemModel>.Filter.Where(x => x.SessionId == sessionId && x.OpcNodeId == monitoredItemNodeId);
                collection.DeleteOne(filter, cancellationToken);
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }

            return null;
        }

        /// <summary>
        /// Looks up the worker whose Id equals collectionId and returns its Url through the out
        /// parameter. When no worker matches, url is null while the returned Error is also null, so
        /// callers must check both.
        /// </summary>
        internal Error GetUrl(string collectionId, out string url, CancellationToken cancellationToken)
        {
            url = null;
            try
            {
                var collection = _database.GetCollection<ClientWorkerModel>("OpcCollection");
                var filter = Builders<ClientWorkerModel>.Filter.Where(s => s.Id.Equals(collectionId));
                var result = collection.FindAsync(filter, null, cancellationToken);
                result.GetAwaiter().GetResult();
                // FirstOrDefault yields null for an empty cursor, and the null-conditional turns
                // that into a null url instead of throwing.
                url = result.Result.FirstOrDefault(cancellationToken)?.Url;
            }
            catch (Exception exception) when (exception is MongoException || exception is TimeoutException)
            {
                return new Error(OpcClientErrorCodes.DatabaseError);
            }
            catch (OperationCanceledException)
            {
                return new Error(OpcClientErrorCodes.OperationCanceled);
            }
            return null;
        }
    }
}
