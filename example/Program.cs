// The example: a journal client that prints each value update it is handed, fed by the tag service stand-in.
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.TagIngestion;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.JournalClient.Example
{
    public class JournalPrinter : TagJournalClient
    {
        public int HandledCount;

        public JournalPrinter(ManualResetEvent shutdownEvent) : base("JournalPrinter", shutdownEvent)
        {
        }

        protected override Task ProcessJournalEntryAsync(TagIngestionJournalEntry journal)
        {
            foreach (var update in journal.Update.Updates)
            {
                Console.WriteLine($"Handled {update.Path} = {update.Value} at {update.Timestamp:O}");
            }
            Interlocked.Increment(ref HandledCount);
            return Task.CompletedTask;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var shutdownEvent = new ManualResetEvent(false);
            using var service = new TagIngestionService(shutdownEvent);
            using var printer = new JournalPrinter(shutdownEvent);
            if (service.Start() != null || printer.Start() != null)
            {
                return 1;
            }
            var values = args.Select(a => a.Split('=', 2)).ToList();
            var paths = values.Select(v => v[0]).Distinct().ToList();
            foreach (var path in paths.Where(p => printer.GetTag(p) == null))
            {
                printer.CreateTag(new Tag { Path = path, CollectAggregates = Aggregation.Min | Aggregation.Max | Aggregation.Mean | Aggregation.Count });
            }
            foreach (var value in values)
            {
                service.WriteValues(new TagValuesUpdate { Updates = { new TagValueUpdate { Path = value[0], Value = value[1], Timestamp = DateTime.UtcNow } } });
            }
            // Values written while the printer still catches up are queued; wait until it has handled them.
            SpinWait.SpinUntil(() => printer.HandledCount >= values.Count, 10000);
            foreach (var path in paths)
            {
                var current = printer.GetTagValues(path);
                Console.WriteLine($"{path}: {current.Value} at {current.Timestamp:O} (min {current.Min}, max {current.Max}, mean {current.Mean}, count {current.Count})");
            }
            return 0;
        }
    }
}
