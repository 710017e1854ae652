// Stand-in for the platform's tag ingestion: tags and current values in Redis, and a plain tag service.
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Tag = NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects.Tag;

namespace NationalInstruments.Skyline.TagIngestion
{
    public static class TagErrorCodes
    {
        public const int InvalidConfiguration = 1;
    }

    public static class TagUtility
    {
        public static ConnectionMultiplexer GetRedisConnection(Dictionary<string, string> section)
        {
            var options = new ConfigurationOptions { Password = ConfigurationManagerService.GetValue(section, "Redis.Password", null) };
            options.EndPoints.Add(ConfigurationManagerService.GetValue(section, "Redis.Host", "localhost"), ConfigurationManagerService.GetValue(section, "Redis.Port", 6379));
            return ConnectionMultiplexer.Connect(options);
        }

        public static Tag GetTag(IDatabase db, string path)
        {
            var json = db.StringGet("tag:" + path);
            return json.IsNull ? null : JsonSerializer.Deserialize<Tag>(json.ToString());
        }

        public static void SetTag(IDatabase db, Tag tag) => db.StringSet("tag:" + tag.Path, JsonSerializer.Serialize(tag));

        public static IEnumerable<Tag> QueryTags(IDatabase db, out int totalCount, List<string> searchPaths)
            => QueryTags(db, out totalCount, searchPaths, null, null, 0, int.MaxValue, false);

        public static IEnumerable<Tag> QueryTags(IDatabase db, out int totalCount, List<string> searchPaths, Dictionary<string, string> properties, List<string> keywords, int skip, int take, bool orderByPath)
        {
            var patterns = searchPaths.Select(p => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*") + "$")).ToList();
            var keys = db.Multiplexer.GetServers()[0].Keys(db.Database, "tag:*").ToArray();
            var tags = db.StringGet(keys).Select(json => JsonSerializer.Deserialize<Tag>(json.ToString()))
                .Where(t => patterns.Any(p => p.IsMatch(t.Path))
                    && (properties ?? new()).All(p => t.Properties.TryGetValue(p.Key, out var value) && value == p.Value)
                    && (keywords ?? new()).All(t.Keywords.Contains))
                .ToList();
            totalCount = tags.Count;
            return (orderByPath ? tags.OrderBy(t => t.Path, StringComparer.Ordinal) : tags.AsEnumerable()).Skip(skip).Take(take).ToList();
        }

        public static void SetCurrentValue(IDatabase db, string path, string value, DateTime timestamp)
        {
            var key = "tagvalue:" + path;
            db.HashSet(key, new[] { new HashEntry("value", value), new HashEntry("timestamp", timestamp.ToString("o")) });
            var tag = GetTag(db, path);
            if (tag == null || tag.CollectAggregates == Aggregation.None || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return;
            }
            var min = db.HashGet(key, "min");
            var max = db.HashGet(key, "max");
            db.HashSet(key, new[] { new HashEntry("min", min.IsNull ? number : Math.Min((double)min, number)), new HashEntry("max", max.IsNull ? number : Math.Max((double)max, number)) });
            db.HashIncrement(key, "count");
            db.HashIncrement(key, "sum", number);
        }

        public static CurrentValues GetCurrentValues(IDatabase db, Tag tag, bool includeAggregates)
        {
            var hash = db.HashGetAll("tagvalue:" + tag.Path).ToDictionary(e => e.Name.ToString(), e => e.Value);
            if (hash.Count == 0)
            {
                return null;
            }
            var values = new CurrentValues { Value = hash["value"], Timestamp = DateTime.Parse(hash["timestamp"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) };
            var aggregates = includeAggregates && hash.ContainsKey("count") ? tag.CollectAggregates : Aggregation.None;
            values.Min = aggregates.HasFlag(Aggregation.Min) ? (double)hash["min"] : null;
            values.Max = aggregates.HasFlag(Aggregation.Max) ? (double)hash["max"] : null;
            values.Mean = aggregates.HasFlag(Aggregation.Mean) ? (double)hash["sum"] / (long)hash["count"] : null;
            values.Count = aggregates.HasFlag(Aggregation.Count) ? (long)hash["count"] : null;
            return values;
        }
    }

    public class TagIngestionService : ManagedServiceBase
    {
        private IMongoCollection<TagIngestionJournalEntry> _journal;
        private IDatabase _redis;

        public TagIngestionService(ManualResetEvent shutdownEvent)
            : base(new ManagedServiceBuilder("TagIngestion") { ConfigurationSections = new List<string> { "TagIngestion" } }, shutdownEvent)
        {
            RegisterWorkSubscriberCallback(typeof(TagInfoCreateTagRoutedMessage), m => TagUtility.SetTag(_redis, ((TagInfoCreateTagRoutedMessage)m.Message).Tag));
            RegisterWorkSubscriberCallback(typeof(TagInfoUpdateTagRoutedMessage), m => UpdateTag((TagInfoUpdateTagRoutedMessage)m.Message));
        }

        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var section = ConfigurationManagerService.GetSection(sections, "TagIngestion");
            if (section == null)
            {
                return new Error(TagErrorCodes.InvalidConfiguration);
            }
            string database = ConfigurationManagerService.GetValue(section, "Mongo.Database", "nitag");
            var client = new MongoClient(new MongoClientSettings
            {
                Server = new MongoServerAddress(ConfigurationManagerService.GetValue(section, "Mongo.Host", "localhost"), ConfigurationManagerService.GetValue(section, "Mongo.Port", 27018)),
                Credential = MongoCredential.CreateCredential(database, ConfigurationManagerService.GetValue(section, "Mongo.User", ""), ConfigurationManagerService.GetValue(section, "Mongo.Password", ""))
            });
            _journal = client.GetDatabase(database).GetCollection<TagIngestionJournalEntry>("tag_ingestion_journal");
            _redis = TagUtility.GetRedisConnection(section).GetDatabase();
            return null;
        }

        private void UpdateTag(TagInfoUpdateTagRoutedMessage message)
        {
            var tag = TagUtility.GetTag(_redis, message.Path);
            if (tag == null)
            {
                return;
            }
            if (message.Replace)
            {
                tag.Keywords.Clear();
                tag.Properties.Clear();
            }
            tag.Keywords = tag.Keywords.Union(message.Keywords ?? new()).ToList();
            foreach (var property in message.Properties ?? new())
            {
                tag.Properties[property.Key] = property.Value;
            }
            tag.CollectAggregates = message.CollectAggregates;
            TagUtility.SetTag(_redis, tag);
        }

        public ObjectId WriteValues(TagValuesUpdate update)
        {
            foreach (var value in update.Updates)
            {
                TagUtility.SetCurrentValue(_redis, value.Path, value.Value, value.Timestamp);
            }
            var entry = new TagIngestionJournalEntry { Id = ObjectId.GenerateNewId(), CreatedAt = DateTime.UtcNow, Update = update };
            _journal.InsertOne(entry);
            PublishBroadcast(new TagNewJournalsWrittenBroadcast { JournalIds = { entry.Id } });
            return entry.Id;
        }
    }
}
