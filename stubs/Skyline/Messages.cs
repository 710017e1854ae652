// Stand-in for the platform's tag message library: the journal, tag info messages and tag objects.
using MongoDB.Bson;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects
{
    [Flags]
    public enum Aggregation
    {
        None = 0,
        Min = 1,
        Max = 2,
        Mean = 4,
        Count = 8
    }

    public class Tag
    {
        public string Path { get; set; }
        public List<string> Keywords { get; set; } = new List<string>();
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        public Aggregation CollectAggregates { get; set; }
    }

    public class CurrentValues
    {
        public string Value { get; set; }
        public DateTime Timestamp { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Mean { get; set; }
        public long? Count { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages
{
    public class TagNewJournalsWrittenBroadcast : IBroadcastMessage
    {
        public List<ObjectId> JournalIds { get; set; } = new List<ObjectId>();
    }

    public static class TagIngestionMessageExtensions
    {
        public static TagNewJournalsWrittenBroadcast ToTagNewJournalsWrittenBroadcast(this GenericMessage message)
            => (TagNewJournalsWrittenBroadcast)message.Message;
    }

    public class TagValueUpdate
    {
        public string Path { get; set; }
        public string Value { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class TagValuesUpdate
    {
        public List<TagValueUpdate> Updates { get; set; } = new List<TagValueUpdate>();
    }

    public class TagIngestionJournalEntry
    {
        public ObjectId Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public List<string> SeenBy { get; set; } = new List<string>();
        public TagValuesUpdate Update { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages
{
    public class TagInfoCreateTagRoutedMessage : IRoutedMessage
    {
        public TagInfoCreateTagRoutedMessage(Tag tag) => Tag = tag;

        public Tag Tag { get; }
    }

    public class TagInfoUpdateTagRoutedMessage : IRoutedMessage
    {
        public TagInfoUpdateTagRoutedMessage(string path, List<string> keywords, Dictionary<string, string> properties, Aggregation collectAggregates, bool replace)
        {
            Path = path;
            Keywords = keywords;
            Properties = properties;
            CollectAggregates = collectAggregates;
            Replace = replace;
        }

        public string Path { get; }
        public List<string> Keywords { get; }
        public Dictionary<string, string> Properties { get; }
        public Aggregation CollectAggregates { get; }
        public bool Replace { get; }
    }
}
