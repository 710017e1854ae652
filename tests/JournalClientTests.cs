/*
 * Tests a TagJournalClient subclass against the ingestion service, the journal collection in
 * MongoDB and tags in Redis, all set up from Config/TagIngestion.json. Recorder keeps the ids of
 * the entries it processes. With hold set, it blocks its first entry on a gate so a test can act
 * while startup catch-up is still running. Each test empties the journal and routes console output
 * into its own log, so it can wait for the client's trace lines. Tests run one at a time because
 * they share that collection, the static service and the console. Each test gets a fresh GUID as
 * its tag path, so Redis keys of different tests never collide.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.JournalClient;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagIngestion;
using System.Text.Json;
using Xunit;
using Tag = NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects.Tag;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Recorder(string name = "JournalTest", bool hold = false) : TagJournalClient(name, new ManualResetEvent(false))
{
    public readonly List<ObjectId> Processed = new();
    public readonly ManualResetEventSlim Gate = new(!hold);
    public int Entered;

    protected override Task ProcessJournalEntryAsync(TagIngestionJournalEntry journal)
    {
        // Only the first entry waits on the gate, for up to 10 s; later entries call Wait with a
        // zero timeout, which returns at once, so a held client stalls just once.
        Gate.Wait(Interlocked.Increment(ref Entered) == 1 ? 10000 : 0);
        Processed.Add(journal.Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Exposes the protected TrySetConfiguration, giving just the error code, or null when the
    /// configuration is accepted.
    /// </summary>
    public int? Configure(List<SectionKeyValues> sections) => TrySetConfiguration(sections)?.Code;

    public void Broadcast(ObjectId id) => PublishBroadcast(new TagNewJournalsWrittenBroadcast([id]));

    /// <summary>
    /// Reads keys of four types through GetConfigurationValue; a suffix naming absent keys makes
    /// every default appear.
    /// </summary>
    public (string, bool, int, double) Settings(string suffix)
        => (GetConfigurationValue("Name" + suffix, "none"), GetConfigurationValue("Enabled" + suffix, false), GetConfigurationValue("Retries" + suffix, 1), GetConfigurationValue("Ratio" + suffix, 1.5));
}

public class JournalClientTests
{
    private static readonly Dictionary<string, string> Config = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText("Config/TagIngestion.json"));
    /// <summary>
    /// Opens the collection the service writes to, so tests can seed entries and read their SeenBy
    /// lists directly.
    /// </summary>
    private static readonly IMongoCollection<TagIngestionJournalEntry> Journal = new MongoClient($"mongodb://{Uri.EscapeDataString(Config["Mongo.User"])}:{Config["Mongo.Password"]}@{Config["Mongo.Host"]}:{Config["Mongo.Port"]}/{Config["Mongo.Database"]}")
        .GetDatabase(Config["Mongo.Database"]).GetCollection<TagIngestionJournalEntry>("tag_ingestion_journal");
    private static readonly TagIngestionService Service = new(new ManualResetEvent(false));
    private readonly string _path = Guid.NewGuid().ToString("N");
    private readonly StringWriter _log = new();

    /// <summary>
    /// Starts the shared service once for every test in the class.
    /// </summary>
    static JournalClientTests() => Service.Start();

    public JournalClientTests()
    {
        // Catch-up at startup should see only the entries a test seeds itself.
        Journal.DeleteMany(_ => true);
        // The log is synchronized because trace lines may be written while the test reads it.
        Console.SetOut(TextWriter.Synchronized(_log));
    }

    /// <summary>
    /// Fails the test if the condition does not hold within ten seconds.
    /// </summary>
    private static void WaitFor(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 10000));

    private static ObjectId Write(string path, string value, DateTime? time = null) => Service.WriteValues(new() { Updates = { new(path, value, time ?? DateTime.UtcNow) } });

    /// <summary>
    /// Start gives null on success; any error fails the test at once.
    /// </summary>
    private static Recorder Started(Recorder client) => client.Start() == null ? client : throw new Exception("not started");

    private static List<string> SeenBy(ObjectId id) => Journal.Find(j => j.Id == id).Single().SeenBy;

    [Fact]
    public void StartupProcessesUnseenEntriesOldestFirstAndMarksThem()
    {
        // Ages 2, 0 and 1 minutes: entries[0] is oldest but already seen by this client, so only
        // entries[2] (1 minute old) and then entries[1] (newest) should be processed, oldest
        // first.
        var entries = new[] { 2, 0, 1 }.Select(age => new TagIngestionJournalEntry { CreatedAt = DateTime.UtcNow.AddMinutes(-age), Update = new() }).ToList();
        entries[0].SeenBy.Add("JournalTest");
        Journal.InsertMany(entries);
        using var client = Started(new Recorder());
        WaitFor(() => _log.ToString().Contains("Processed 2 journals"));
        Assert.Equal(new[] { entries[2].Id, entries[1].Id }, client.Processed);
        // All three end with exactly one SeenBy name, so the entry seen earlier is not marked a
        // second time.
        WaitFor(() => entries.All(e => SeenBy(e.Id).SequenceEqual(new[] { "JournalTest" })));
    }

    [Fact]
    public void BroadcastsAreProcessedOnceAndUnknownIdsAreIgnored()
    {
        using var client = Started(new Recorder());
        var first = Write(_path, "1");
        WaitFor(() => client.Processed.Count == 1);
        // Rebroadcasting an id already processed, and broadcasting an id with no entry, must both
        // add nothing; the log check below expects a notification that yielded 0 journals.
        client.Broadcast(first);
        client.Broadcast(ObjectId.GenerateNewId());
        var second = Write(_path, "2");
        // Waiting on SeenBy too ensures the client has marked the second entry, not just processed
        // it.
        WaitFor(() => client.Processed.Count == 2 && SeenBy(second).Count == 1);
        Assert.Equal(new[] { first, second }, client.Processed);
        Assert.Contains("3: 0 journals, 0 total value updates", _log.ToString());
    }

    [Fact]
    public void BroadcastDuringStartupIsProcessedAfterTheCatchUp()
    {
        // The early entry exists before start, so catch-up takes it and blocks on the gate; late
        // is written meanwhile, and the expected order shows its broadcast is handled only after
        // catch-up ends.
        var early = Write(_path, "1");
        using var client = Started(new Recorder(hold: true));
        WaitFor(() => client.Entered == 1);
        var late = Write(_path, "2");
        client.Gate.Set();
        WaitFor(() => client.Processed.Count == 2);
        Assert.Equal(new[] { early, late }, client.Processed);
    }

    [Fact]
    public void SettingsComeFromTheServiceSectionOrTheDefault()
    {
        using var client = Started(new Recorder());
        using var unconfigured = Started(new Recorder("NoSection"));
        Assert.Equal(("probe", true, 3, 0.25), client.Settings(""));
        Assert.Equal(("none", false, 1, 1.5), client.Settings("Missing"));
        Assert.Equal(("none", false, 1, 1.5), unconfigured.Settings(""));
    }

    [Fact]
    public void InvalidConfigurationIsRefused()
    {
        using var client = new Recorder();
        // An empty section list is refused, and so is each copy of the valid configuration with
        // one key broken: a blank Mongo host or Redis port 1.
        Assert.Equal(TagErrorCodes.InvalidConfiguration, client.Configure([]));
        foreach (var (key, value) in new[] { ("Mongo.Host", ""), ("Redis.Port", "1") })
        {
            Assert.Equal(TagErrorCodes.InvalidConfiguration, client.Configure([new("TagIngestion", new(Config) { [key] = value })]));
        }
    }

    [Fact]
    public void TagsAreCreatedUpdatedAndQueried()
    {
        using var client = Started(new Recorder());
        foreach (var path in new[] { ".a.temp", ".a.flow", ".b.temp" })
        {
            client.CreateTag(new Tag { Path = _path + path, Keywords = { "k" }, Properties = { ["unit"] = "C" } });
        }
        client.CreateTag(new Tag { Path = _path + ".a.level" });
        // Replace is false, so k2 joins k and site joins unit, while the aggregates are
        // overwritten with Max.
        client.UpdateTag(_path + ".a.temp", ["k2"], new() { ["site"] = "x" }, Aggregation.Max, false);
        var tag = client.GetTag(_path + ".a.temp");
        Assert.Equal(("k k2", "C", "x", Aggregation.Max), (string.Join(" ", tag.Keywords), tag.Properties["unit"], tag.Properties["site"], tag.CollectAggregates));
        // .a.level has no keyword or unit, so the matches are .a.flow and .a.temp (total 2 before
        // paging); in path order .a.temp is second, so skip 1, take 1 returns it.
        var page = client.QueryTags(out int total, [_path + ".a.*"], new() { ["unit"] = "C" }, ["k"], 1, 1);
        Assert.Equal((2, _path + ".a.temp"), (total, page.Single().Path));
        // The wildcard matches .a.temp and .b.temp.
        Assert.Equal(2, client.QueryTags(out total, [_path + ".*.temp"]).Count());
        // Replace is true, so keywords and properties are swapped wholesale, leaving only k3 and
        // unit F.
        client.UpdateTag(_path + ".a.temp", ["k3"], new() { ["unit"] = "F" }, Aggregation.None, true);
        tag = client.GetTag(_path + ".a.temp");
        Assert.Equal(("k3", "F", 1), (string.Join(" ", tag.Keywords), tag.Properties["unit"], tag.Properties.Count));
    }

    [Fact]
    public void CurrentValuesCarryAggregatesWhereCollected()
    {
        using var client = Started(new Recorder());
        client.CreateTag(new Tag { Path = _path, CollectAggregates = Aggregation.Min | Aggregation.Max | Aggregation.Mean | Aggregation.Count });
        client.CreateTag(new Tag { Path = _path + ".plain" });
        var time = DateTime.UtcNow;
        Write(_path, "2");
        Write(_path, "4", time);
        Write(_path + ".plain", "on");
        // Values 2 then 4 give min 2, max 4, mean (2+4)/2 = 3 and count 2, with value and
        // timestamp from the last write.
        Assert.Equal(new CurrentValues("4", time, 2, 4, 3, 2), client.GetTagValues(_path));
        Assert.Null(client.GetTagValues(_path + ".plain").Mean);
        // An empty path, a wildcard path and a path never created all give null.
        Assert.All(new[] { "", _path + "*", _path + ".unknown" }, path => Assert.Null(client.GetTagValues(path)));
    }

    [Fact]
    public void DisposedClientNoLongerReceivesBroadcasts()
    {
        var client = Started(new Recorder());
        client.Dispose();
        // A second Dispose must not throw.
        client.Dispose();
        Write(_path, "1");
        Assert.Empty(client.Processed);
    }
}
