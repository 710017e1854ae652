// The example: a journal client that prints each value update it is handed.
using NationalInstruments.Skyline.JournalClient;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagIngestion;

// Starts an ingestion service and a printing journal client that share one shutdown event, and
// exits with 1 if either start reports an error. It then creates a tag collecting all four
// aggregates for each argument path that does not exist yet, and writes every value. It waits up
// to ten seconds for the client to handle them, then prints each distinct path's current values.
var shutdownEvent = new ManualResetEvent(false);
using var service = new TagIngestionService(shutdownEvent);
using var printer = new JournalPrinter(shutdownEvent);
if (service.Start() != null || printer.Start() != null)
{
    return 1;
}
// Split stops at two parts, so the value itself may contain '=': "t=a=b" gives path "t" and value
// "a=b".
var values = args.Select(a => a.Split('=', 2)).ToList();
foreach (var path in values.Select(v => v[0]).Distinct().Where(p => printer.GetTag(p) == null))
{
    printer.CreateTag(new Tag { Path = path, CollectAggregates = Aggregation.Min | Aggregation.Max | Aggregation.Mean | Aggregation.Count });
}
// Each argument is written in its own TagValuesUpdate, so each becomes its own journal entry,
// matching the count the wait below expects.
values.ForEach(v => service.WriteValues(new TagValuesUpdate { Updates = { new TagValueUpdate(v[0], v[1], DateTime.UtcNow) } }));
// Values written while the printer still catches up are queued: wait until it has handled them.
SpinWait.SpinUntil(() => printer.HandledCount >= values.Count, 10000);
values.Select(v => v[0]).Distinct().ToList().ForEach(path => Console.WriteLine($"{path}: {printer.GetTagValues(path)}"));
return 0;

public class JournalPrinter(ManualResetEvent shutdownEvent) : TagJournalClient("JournalPrinter", shutdownEvent)
{
    public int HandledCount;

    protected override Task ProcessJournalEntryAsync(TagIngestionJournalEntry journal)
    {
        journal.Update.Updates.ForEach(update => Console.WriteLine($"Handled {update}"));
        // The main thread polls this count during SpinUntil, so it is raised atomically.
        Interlocked.Increment(ref HandledCount);
        return Task.CompletedTask;
    }
}
