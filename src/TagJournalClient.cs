/*
 * Keeps a service's tag-value processing in step with a MongoDB journal of tag ingestion entries,
 * and gives derived services read access to tags held in Redis. Once configuration succeeds, a
 * startup thread first works through every journal entry not yet marked as seen by this service,
 * oldest first. It then drains the broadcasts that were queued while it ran. After that, the
 * message callback handles each new-journal broadcast directly. Each entry is passed to the
 * derived class's ProcessJournalEntryAsync and then marked with the service name so it is not
 * handled again. A lock on the startup queue and the _startingUp flag decide which thread handles
 * a broadcast.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TagIngestion;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Tag = NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects.Tag;

namespace NationalInstruments.Skyline.JournalClient
{

    public abstract class TagJournalClient : ManagedServiceBase
    {
        private readonly TracePoint _traceInfo;
        /// <summary>
        /// Defaults used when the TagIngestion section leaves a Mongo setting out; the password is
        /// URL-encoded when built into the default connection string.
        /// </summary>
        public static readonly string DefaultMongoUser = "nitag";
        public static readonly string DefaultMongoPassword = "<mongo-password>";
        public static readonly string DefaultMongoDatabase = "nitag";
        public static readonly string DefaultMongoConnectionString = "mongodb://" + DefaultMongoUser + ":" + WebUtility.UrlEncode(DefaultMongoPassword) + "@localhost:27018/" + DefaultMongoDatabase;

        // Mongo collection database connection state
        private MongoClient _client;
        private IMongoDatabase _database;
        private IMongoCollection<TagIngestionJournalEntry> _tagJournal;

        private int _messagesHandledCount;

        // All messages are first processed in the StartupProcessingThread
        // until we've finished that work, after which we process messages
        // on the message callback thread
        private bool _startingUp;
        // Collection messages that were received while the StartupProcessingThread was running
        private readonly BlockingCollection<TagNewJournalsWrittenBroadcast> _messagesReceivedDuringStartup;
        /// <summary>
        /// Created and started by TrySetConfiguration; Dispose joins it, so it is null until
        /// configuration succeeds.
        /// </summary>
        private Thread _startupProcessingThread;
        /// <summary>
        /// Set by Dispose to stop the startup thread's queue-draining loop before the queue is
        /// disposed.
        /// </summary>
        private volatile bool _abortStartupProcessing;

        // Connection to the redis tag current value cache
        private Dictionary<string, string> _serviceSection;
        private ConnectionMultiplexer _redis;

        /// <summary>
        /// Asks for both the shared TagIngestion section and a section named after the service;
        /// TrySetConfiguration reads both.
        /// </summary>
        private static ManagedServiceBuilder GetServiceBuilder(string serviceName)
        {
            return new ManagedServiceBuilder(serviceName)
            {
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> { "TagIngestion", serviceName }
            };
        }

        /// <summary>
        /// _startingUp begins true, so any broadcast that arrives before the startup thread
        /// finishes is queued rather than handled on the callback thread.
        /// </summary>
        protected TagJournalClient(string serviceName, ManualResetEvent shutdownEvent)
            :
            base(GetServiceBuilder(serviceName), shutdownEvent)
        {
            _traceInfo = TraceLogger.MakeTracePoint("Info");
            _messagesReceivedDuringStartup = new BlockingCollection<TagNewJournalsWrittenBroadcast>(new ConcurrentQueue<TagNewJournalsWrittenBroadcast>());
            _startingUp = true;
            RegisterWorkSubscriberCallback(typeof(TagNewJournalsWrittenBroadcast), HandleNewJournalBroadcasts);
        }

        /// <summary>
        /// Returns null on success or an InvalidConfiguration error. The startup thread is started
        /// only after Mongo and Redis are both set up, because it reads the journal collection
        /// straight away.
        /// </summary>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var tagSection = ConfigurationManagerService.GetSection(sections, "TagIngestion");
            if (tagSection == null)
            {
                TraceLogger.Error("Tag Configuration Missing. Please check TagIngestion.json in Config directory");
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            _serviceSection = ConfigurationManagerService.GetSection(sections, ServiceName);

            string host = ConfigurationManagerService.GetValue(tagSection, "Mongo.Host", "localhost");
            string port = ConfigurationManagerService.GetValue(tagSection, "Mongo.Port", "27018");
            // A configured port of "0" is treated as unset, so "0" becomes "27018"; any other
            // value is used as given.
            port = port != "0" ? port : "27018";
            string user = ConfigurationManagerService.GetValue(tagSection, "Mongo.User", DefaultMongoUser);
            string pw = ConfigurationManagerService.GetValue(tagSection, "Mongo.Password", DefaultMongoPassword);
            string db = ConfigurationManagerService.GetValue(tagSection, "Mongo.Database", DefaultMongoDatabase);

            // Any of these values that is empty or missing after defaults are applied fails
            // configuration before a client is created.
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(port) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pw) || string.IsNullOrEmpty(db))
            {
                TraceLogger.Error("Invalid database configuration. Please check TagIngestion.json in Config directory");
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            // The user name and password are URL-encoded so characters such as '@' or ':' cannot
            // break the connection string.
            string mongoConnectionString = "mongodb://" + WebUtility.UrlEncode(user) + ":" + WebUtility.UrlEncode(pw) + "@" + host + ":" + port + "/" + db;
            _client = new MongoClient(!string.IsNullOrEmpty(mongoConnectionString) ? mongoConnectionString : DefaultMongoConnectionString);
            _database = _client.GetDatabase(!string.IsNullOrEmpty(db) ? db : DefaultMongoDatabase);
            // Journal entries are read from and marked in this collection by both the startup and
            // the broadcast paths.
            _tagJournal = _database.GetCollection<TagIngestionJournalEntry>("tag_ingestion_journal");

            try
            {
                // A Redis connection failure fails configuration, and in that case the startup
                // thread is not started.
                _redis = TagUtility.GetRedisConnection(tagSection);
            }
            catch (RedisConnectionException ex)
            {
                TraceLogger.Error($"Unable to authenticate connection to Redis database. Please check KeyValueDatabase.json in Config directory: {ex.Message}");
                return new Error(TagErrorCodes.InvalidConfiguration);
            }

            _abortStartupProcessing = false;
            _startupProcessingThread = new Thread(StartupProcessingThread);
            _startupProcessingThread.Start();

            return null;
        }

        /// <summary>
        /// These overloads read service-specific settings from the section named after the service,
        /// falling back to the given default.
        /// </summary>
        protected string GetConfigurationValue(string setting, string defaultValue)
            => ConfigurationManagerService.GetValue(_serviceSection, setting, defaultValue);

        protected bool GetConfigurationValue(string setting, bool defaultValue)
            => ConfigurationManagerService.GetValue(_serviceSection, setting, defaultValue);

        protected int GetConfigurationValue(string setting, int defaultValue)
            => ConfigurationManagerService.GetValue(_serviceSection, setting, defaultValue);

        protected double GetConfigurationValue(string setting, double defaultValue)
            => ConfigurationManagerService.GetValue(_serviceSection, setting, defaultValue);

        /// <summary>
        /// Runs on the message callback thread. The check of _startingUp and the enqueue happen
        /// under the same lock the startup thread uses to dequeue. As a result, every broadcast is
        /// either queued before the startup thread's final empty check, and so handled by that
        /// thread, or handled here after the flag is cleared.
        /// </summary>
        private void HandleNewJournalBroadcasts(GenericMessage generic)
        {
            var message = generic.ToTagNewJournalsWrittenBroadcast();
            // when handling messages normally, we just wait for the processing to finish so that the return messages are in order
            lock (_messagesReceivedDuringStartup)
            {
                if (_startingUp)
                {
                    // During startup, add these to a queue to be processed by the startup work thread after we finish the existing work
                    _messagesReceivedDuringStartup.Add(message);
                    return;
                }
            }
            // Blocks until the broadcast is fully processed so that broadcasts are handled one at
            // a time, in arrival order.
            ProcessOneJournalBroadcast(message).Wait();
        }

        /// <summary>
        /// Runs once per successful configuration: first the backlog from Mongo, then the
        /// broadcasts queued in the meantime, in the order they arrived.
        /// </summary>
        private void StartupProcessingThread()
        {
            var startTime = Environment.TickCount;
            // retrieve journals via mongo that we haven't processed yet
            var counts = HandleUnprocessedRecordsAtStartup().Result;
            TraceLogger.Log(_traceInfo, "Processed {0} journals, {1} value updates at startup in {2:N3} second(s)", counts.Item1, counts.Item2, (Environment.TickCount - startTime) / 1000.0);

            while (!_abortStartupProcessing)
            {
                TagNewJournalsWrittenBroadcast broadcast;
                lock (_messagesReceivedDuringStartup)
                {
                    // Clearing _startingUp inside the same lock as the empty check means no
                    // broadcast can be queued after the queue is seen empty.
                    if (!_messagesReceivedDuringStartup.TryTake(out broadcast))
                    {
                        _startingUp = false;
                        break;
                    }
                }
                ProcessOneJournalBroadcast(broadcast).Wait();
            }
            // From here on the callback processes broadcasts itself.
            _startingUp = false;

            TraceLogger.Log(_traceInfo, "Startup processing complete");
        }

        /// <summary>
        /// Returns (entries processed, value updates applied). Entries already seen by this service
        /// return zero updates and are not counted as processed.
        /// </summary>
        private async Task<Tuple<int, int>> HandleUnprocessedRecordsAtStartup()
        {
            int documentCount = 0;
            int updateCount = 0;

            // On the array field SeenBy, MongoDB's $ne matches entries whose array holds no
            // element equal to the service name, along with entries that lack the field. Sorting
            // by CreatedAt applies the journal oldest first.
            var unprocessed = _tagJournal.Find(new BsonDocument("SeenBy", new BsonDocument("$ne", ServiceName))).Sort(Builders<TagIngestionJournalEntry>.Sort.Ascending(j => j.CreatedAt));

            await unprocessed.ForEachAsync(
                           async (document) =>
                           {
                               var count = await InternalProcessJournalEntry(document).ConfigureAwait(false);
                               var current = Interlocked.Increment(ref documentCount);
                               var total = Interlocked.Add(ref updateCount, count);
                               // Logs progress every 100th entry.
                               if (current % 100 == 0)
                               {
                                   TraceLogger.Log(_traceInfo, "Startup {0}: {1} value updates", current, total);
                               }
                           })
                      .ConfigureAwait(false);

            TraceLogger.Log(_traceInfo, "Startup Complete: {0} journals, {1} total value updates", documentCount, updateCount);
            return new Tuple<int, int>(documentCount, updateCount);
        }


        /// <summary>
        /// Handles a single broadcast by loading the entries it names by Id, oldest first, and
        /// passing each through the same per-entry path used at startup.
        /// </summary>
        private async Task ProcessOneJournalBroadcast(TagNewJournalsWrittenBroadcast message)
        {
            int updateCount = 0;
            int journalCount = 0;

            // Fetches only the entries named in the broadcast, oldest first. Ids not found in the
            // collection are simply absent from the results.
            var journals = _tagJournal.Find(Builders<TagIngestionJournalEntry>.Filter.In(j => j.Id, message.JournalIds))
                                      .SortBy(j => j.CreatedAt);

            await journals.ForEachAsync(
                           async (document) =>
                           {
                               var count = await InternalProcessJournalEntry(document).ConfigureAwait(false);
                               Interlocked.Add(ref updateCount, count);
                               Interlocked.Increment(ref journalCount);
                           })
                      .ConfigureAwait(false);

            // Numbers each handled broadcast with a running count; an empty journal list still
            // logs a line with zero counts.
            TraceLogger.Log(_traceInfo, "{0}: {1} journals, {2} total value updates", ++_messagesHandledCount, journalCount, updateCount);
        }

        /// <summary>
        /// Entries that already list this service in SeenBy return 0 without reprocessing, which
        /// prevents double handling when startup and a broadcast cover the same entry. The entry is
        /// marked only after the derived processing completes. If processing throws, the entry
        /// stays unmarked and the next startup picks it up again.
        /// </summary>
        private async Task<int> InternalProcessJournalEntry(TagIngestionJournalEntry journal)
        {
            if (journal.SeenBy.Contains(ServiceName))
            {
                return 0;
            }

            await ProcessJournalEntryAsync(journal).ConfigureAwait(false);

            var update = Builders<TagIngestionJournalEntry>.Update.Push("SeenBy", ServiceName);
            await _tagJournal.UpdateOneAsync(j => j.Id == journal.Id, update).ConfigureAwait(false);

            // The value returned is the number of value updates in the entry, which callers add to
            // their update totals.
            return journal.Update.Updates.Count;
        }

        /// <summary>
        /// Derived services apply one journal entry here. The call comes from the startup thread or
        /// the callback thread, never from both for the same entry under the locking above.
        /// </summary>
        protected abstract Task ProcessJournalEntryAsync(TagIngestionJournalEntry journal);

        /// <summary>
        /// Reads the tag straight from the Redis cache; _redis is only set after configuration
        /// succeeds.
        /// </summary>
        public Tag GetTag(string path)
        {
            return TagUtility.GetTag(_redis.GetDatabase(), path);
        }

        public IEnumerable<Tag> QueryTags(out int totalCount, List<string> searchPaths)
        {
            return TagUtility.QueryTags(_redis.GetDatabase(), out totalCount, searchPaths);
        }

        public IEnumerable<Tag> QueryTags(out int totalCount, List<string> searchPaths, Dictionary<string, string> properties, List<string> keywords, int skip, int take)
        {
            return TagUtility.QueryTags(_redis.GetDatabase(), out totalCount, searchPaths, properties, keywords, skip, take, true);
        }

        /// <summary>
        /// Tag creation is not written locally; it is published as a routed message.
        /// </summary>
        public void CreateTag(Tag tag)
        {
            var message = new TagInfoCreateTagRoutedMessage(tag);
            PublishRoutedMessage(message, true);
        }

        public void UpdateTag(string path, List<string> keywords, Dictionary<string, string> properties, Aggregation collectAggregates, bool replace)
        {
            var message = new TagInfoUpdateTagRoutedMessage(path, keywords, properties, collectAggregates, replace);
            PublishRoutedMessage(message, true);
        }

        /// <summary>
        /// Returns null for an empty path, for a path containing a wildcard such as "a.*", or for a
        /// tag not found in Redis. Otherwise it returns that tag's current values.
        /// </summary>
        public CurrentValues GetTagValues(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Contains("*"))
            {
                return null;
            }
            var tag = TagUtility.GetTag(_redis.GetDatabase(), path);
            if (tag == null)
            {
                return null;
            }
            return TagUtility.GetCurrentValues(_redis.GetDatabase(), tag, true);
        }

        /// <summary>
        /// Stops and joins the startup thread before disposing the queue it reads, then releases
        /// the Redis connection. The _disposed flag makes repeated calls do nothing beyond the base
        /// call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _abortStartupProcessing = true;
                _startupProcessingThread?.Join();
                _messagesReceivedDuringStartup.Dispose();
                _redis?.Dispose();
                _disposed = true;
            }
            base.Dispose(disposing);
        }

        private bool _disposed;
    }
}
