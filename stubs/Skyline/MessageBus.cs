// Stand-in for the platform's message bus: an in-process bus that delivers on the publisher's thread.
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface IRoutedMessage { }

    public interface IBroadcastMessage { }
}

namespace NationalInstruments.Skyline.MessageBus
{
    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string serviceName) => ServiceName = serviceName;

        public string ServiceName { get; }
        public bool NoConfigurationRequest { get; set; }
        public List<string> ConfigurationSections { get; set; } = new List<string>();
    }

    public class GenericMessage
    {
        public GenericMessage(object message) => Message = message;

        public object Message { get; }
    }

    public abstract class ManagedServiceBase : IDisposable
    {
        private static readonly List<(ManagedServiceBase Owner, Type Type, Action<GenericMessage> Callback)> Subscriptions = new();
        private readonly ManagedServiceBuilder _builder;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent) => _builder = builder;

        public string ServiceName => _builder.ServiceName;

        public Error Start()
        {
            var sections = new List<SectionKeyValues>();
            foreach (var name in _builder.NoConfigurationRequest ? new List<string>() : _builder.ConfigurationSections)
            {
                var file = Path.Combine(AppContext.BaseDirectory, "Config", name + ".json");
                if (File.Exists(file))
                {
                    sections.Add(new SectionKeyValues(name, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))));
                }
            }
            var error = TrySetConfiguration(sections);
            if (error != null)
            {
                TraceLogger.Error($"{ServiceName} failed to start: error {error.Code}");
            }
            return error;
        }

        protected abstract Error TrySetConfiguration(List<SectionKeyValues> sections);

        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            lock (Subscriptions)
            {
                Subscriptions.Add((this, messageType, callback));
            }
        }

        // A real broker honours persistent; the in-process bus delivers at once either way.
        protected void PublishRoutedMessage(IRoutedMessage message, bool persistent) => Publish(message);

        protected void PublishBroadcast(IBroadcastMessage message) => Publish(message);

        private static void Publish(object message)
        {
            List<Action<GenericMessage>> callbacks;
            lock (Subscriptions)
            {
                callbacks = Subscriptions.Where(s => s.Type == message.GetType()).Select(s => s.Callback).ToList();
            }
            foreach (var callback in callbacks)
            {
                callback(new GenericMessage(message));
            }
        }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
            lock (Subscriptions)
            {
                Subscriptions.RemoveAll(s => s.Owner == this);
            }
        }
    }
}
