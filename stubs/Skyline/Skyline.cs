// Stand-in for the platform: message bus, configuration, tracing, tag messages, tags in Redis, tag service.
using MongoDB.Bson;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using StackExchange.Redis;
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using static NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages.ConfigurationManagerService;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface IRoutedMessage { }

    public interface IBroadcastMessage { }
}

namespace NationalInstruments.Skyline.MessageBus
{
    public record GenericMessage(object Message);

    public class ManagedServiceBuilder(string serviceName)
    {
        public string ServiceName { get; } = serviceName;
        public bool NoConfigurationRequest { get; set; }
        public List<string> ConfigurationSections { get; set; } = new();
    }

    public abstract class ManagedServiceBase : IDisposable
    {
        private static ImmutableList<(ManagedServiceBase Owner, Type Type, Action<GenericMessage> Callback)> _subscriptions = [];
        private readonly ManagedServiceBuilder _builder;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent) => _builder = builder;

        public string ServiceName => _builder.ServiceName;

        public Error Start()
        {
            var files = _builder.ConfigurationSections.Where(_ => !_builder.NoConfigurationRequest).Select(name => (name, file: $"{AppContext.BaseDirectory}/Config/{name}.json"));
            var error = TrySetConfiguration(files.Where(s => File.Exists(s.file)).Select(s => new SectionKeyValues(s.name, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(s.file)))).ToList());
            if (error != null)
            {
                TraceLogger.Error($"{ServiceName} did not start: error {error.Code}");
            }
            return error;
        }

        protected abstract Error TrySetConfiguration(List<SectionKeyValues> sections);

        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
            => ImmutableInterlocked.Update(ref _subscriptions, list => list.Add((this, messageType, callback)));

        // A real broker honours persistent; the in-process bus delivers at once either way.
        protected void PublishRoutedMessage(IRoutedMessage message, bool persistent) => Publish(message);

        protected void PublishBroadcast(IBroadcastMessage message) => Publish(message);

        private static void Publish(object message)
        {
            foreach (var subscription in _subscriptions.Where(s => s.Type == message.GetType()))
            {
                subscription.Callback(new GenericMessage(message));
            }
        }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing) => ImmutableInterlocked.Update(ref _subscriptions, list => list.RemoveAll(s => s.Owner == this));
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public record TracePoint(string Name);

    public record Error(int Code);

    public static class TraceLogger
    {
        public static TracePoint MakeTracePoint(string name) => new(name);

        public static void Log(TracePoint point, string format, params object[] args) => Console.WriteLine($"[{point.Name}] " + string.Format(format, args));

        public static void Error(string message) => Console.Error.WriteLine("[Error] " + message);
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public record SectionKeyValues(string Name, Dictionary<string, string> KeyValues);

    public static class ConfigurationManagerService
    {
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name) => sections.FirstOrDefault(s => s.Name == name)?.KeyValues;

        public static string GetValue(Dictionary<string, string> section, string key, string defaultValue)
            => section != null && section.TryGetValue(key, out var value) ? value : defaultValue;

        public static T GetValue<T>(Dictionary<string, string> section, string key, T defaultValue) where T : IParsable<T>
            => T.TryParse(GetValue(section, key, null), CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects
{
    [Flags]
    public enum Aggregation { None = 0, Min = 1, Max = 2, Mean = 4, Count = 8 }

    public class Tag
    {
        public string Path { get; set; }
        public List<string> Keywords { get; set; } = new();
        public Dictionary<string, string> Properties { get; set; } = new();
        public Aggregation CollectAggregates { get; set; }
    }

    public record CurrentValues(string Value, DateTime Timestamp, double? Min, double? Max, double? Mean, long? Count);
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages
{
    public record TagNewJournalsWrittenBroadcast(List<ObjectId> JournalIds) : IBroadcastMessage;

    public static class TagIngestionMessageExtensions
    {
        public static TagNewJournalsWrittenBroadcast ToTagNewJournalsWrittenBroadcast(this GenericMessage message) => (TagNewJournalsWrittenBroadcast)message.Message;
    }

    public record TagValueUpdate(string Path, string Value, DateTime Timestamp);

    public class TagValuesUpdate
    {
        public List<TagValueUpdate> Updates { get; set; } = new();
    }

    public class TagIngestionJournalEntry
    {
        public ObjectId Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<string> SeenBy { get; set; } = new();
        public TagValuesUpdate Update { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages
{
    public record TagInfoCreateTagRoutedMessage(Tag Tag) : IRoutedMessage;

    public record TagInfoUpdateTagRoutedMessage(string Path, List<string> Keywords, Dictionary<string, string> Properties, Aggregation CollectAggregates, bool Replace) : IRoutedMessage;
}

namespace NationalInstruments.Skyline.TagIngestion
{
    public static class TagErrorCodes
    {
        public const int InvalidConfiguration = 1;
    }

    public static class TagUtility
    {
        public static ConnectionMultiplexer GetRedisConnection(Dictionary<string, string> section) => ConnectionMultiplexer.Connect(new ConfigurationOptions
        {
            EndPoints = { { GetValue(section, "Redis.Host", "localhost"), GetValue(section, "Redis.Port", 6379) } },
            Password = GetValue(section, "Redis.Password", null)
        });

        public static Tag GetTag(IDatabase db, string path) => Parse(db.StringGet("tag:" + path));

        private static Tag Parse(RedisValue json) => json.IsNull ? null : JsonSerializer.Deserialize<Tag>(json.ToString());

        public static void SetTag(IDatabase db, Tag tag) => db.StringSet("tag:" + tag.Path, JsonSerializer.Serialize(tag));

        public static IEnumerable<Tag> QueryTags(IDatabase db, out int totalCount, List<string> searchPaths)
            => QueryTags(db, out totalCount, searchPaths, null, null, 0, int.MaxValue, false);

        public static IEnumerable<Tag> QueryTags(IDatabase db, out int totalCount, List<string> searchPaths, Dictionary<string, string> properties, List<string> keywords, int skip, int take, bool orderByPath)
        {
            var keys = searchPaths.SelectMany(p => db.Multiplexer.GetServers()[0].Keys(db.Database, "tag:" + p)).Distinct().ToArray();
            var tags = db.StringGet(keys).Select(Parse)
                .Where(t => (keywords ?? new()).All(t.Keywords.Contains) && (properties ?? new()).All(p => t.Properties.TryGetValue(p.Key, out var value) && value == p.Value)).ToList();
            totalCount = tags.Count;
            return (orderByPath ? tags.OrderBy(t => t.Path, StringComparer.Ordinal) : tags.AsEnumerable()).Skip(skip).Take(take).ToList();
        }

        public static void SetCurrentValue(IDatabase db, string path, string value, DateTime timestamp)
        {
            var key = "tagvalue:" + path;
            db.HashSet(key, [new("value", value), new("timestamp", timestamp.ToString("o"))]);
            if (GetTag(db, path)?.CollectAggregates > Aggregation.None && double.TryParse(value, CultureInfo.InvariantCulture, out var number))
            {
                var old = db.HashGet(key, ["min", "max"]);
                db.HashSet(key, [new("min", Math.Min((double?)old[0] ?? number, number)), new("max", Math.Max((double?)old[1] ?? number, number))]);
                db.HashIncrement(key, "count");
                db.HashIncrement(key, "sum", number);
            }
        }

        public static CurrentValues GetCurrentValues(IDatabase db, Tag tag, bool includeAggregates)
        {
            var hash = db.HashGetAll("tagvalue:" + tag.Path).ToDictionary(e => e.Name.ToString(), e => e.Value);
            double? Aggregate(string name) => includeAggregates ? (double?)hash.GetValueOrDefault(name) : null;
            return hash.Count == 0 ? null : new CurrentValues(hash["value"], DateTime.Parse(hash["timestamp"], null, DateTimeStyles.RoundtripKind),
                Aggregate("min"), Aggregate("max"), Aggregate("sum") / Aggregate("count"), (long?)Aggregate("count"));
        }
    }

    public class TagIngestionService : ManagedServiceBase
    {
        private MongoDB.Driver.IMongoCollection<TagIngestionJournalEntry> _journal;
        private IDatabase _redis;

        public TagIngestionService(ManualResetEvent shutdownEvent)
            : base(new ManagedServiceBuilder("TagIngestion") { ConfigurationSections = { "TagIngestion" } }, shutdownEvent)
        {
            RegisterWorkSubscriberCallback(typeof(TagInfoCreateTagRoutedMessage), m => TagUtility.SetTag(_redis, ((TagInfoCreateTagRoutedMessage)m.Message).Tag));
            RegisterWorkSubscriberCallback(typeof(TagInfoUpdateTagRoutedMessage), m => UpdateTag((TagInfoUpdateTagRoutedMessage)m.Message));
        }

        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var section = GetSection(sections, "TagIngestion");
            string Mongo(string key) => Uri.EscapeDataString(GetValue(section, "Mongo." + key, ""));
            var url = new MongoDB.Driver.MongoUrl($"mongodb://{Mongo("User")}:{Mongo("Password")}@{Mongo("Host")}:{Mongo("Port")}/{Mongo("Database")}");
            _journal = new MongoDB.Driver.MongoClient(url).GetDatabase(url.DatabaseName).GetCollection<TagIngestionJournalEntry>("tag_ingestion_journal");
            _redis = TagUtility.GetRedisConnection(section).GetDatabase();
            return null;
        }

        private void UpdateTag(TagInfoUpdateTagRoutedMessage message)
        {
            var tag = TagUtility.GetTag(_redis, message.Path);
            if (tag != null)
            {
                tag.Keywords = (message.Replace ? message.Keywords : tag.Keywords.Union(message.Keywords)).ToList();
                tag.Properties = (message.Replace ? message.Properties : message.Properties.Concat(tag.Properties)).DistinctBy(p => p.Key).ToDictionary();
                tag.CollectAggregates = message.CollectAggregates;
                TagUtility.SetTag(_redis, tag);
            }
        }

        public ObjectId WriteValues(TagValuesUpdate update)
        {
            foreach (var value in update.Updates)
            {
                TagUtility.SetCurrentValue(_redis, value.Path, value.Value, value.Timestamp);
            }
            var entry = new TagIngestionJournalEntry { CreatedAt = DateTime.UtcNow, Update = update };
            _journal.InsertOne(entry);
            PublishBroadcast(new TagNewJournalsWrittenBroadcast([entry.Id]));
            return entry.Id;
        }
    }
}
