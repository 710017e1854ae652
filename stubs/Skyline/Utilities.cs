// Stand-in for the platform's utilities and configuration messages: tracing to the console, errors, sections.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public class TracePoint
    {
        public TracePoint(string name) => Name = name;

        public string Name { get; }
    }

    public static class TraceLogger
    {
        public static TracePoint MakeTracePoint(string name) => new TracePoint(name);

        public static void Log(TracePoint point, string format, params object[] args) => Console.WriteLine($"[{point.Name}] " + string.Format(format, args));

        public static void Error(string message) => Console.Error.WriteLine("[Error] " + message);
    }

    public class Error
    {
        public Error(int code) => Code = code;

        public int Code { get; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public class SectionKeyValues
    {
        public SectionKeyValues(string name, Dictionary<string, string> keyValues)
        {
            Name = name;
            KeyValues = keyValues;
        }

        public string Name { get; }
        public Dictionary<string, string> KeyValues { get; }
    }

    public static class ConfigurationManagerService
    {
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name)
            => sections.FirstOrDefault(s => s.Name == name)?.KeyValues;

        public static string GetValue(Dictionary<string, string> section, string key, string defaultValue)
            => section != null && section.TryGetValue(key, out var value) ? value : defaultValue;

        public static bool GetValue(Dictionary<string, string> section, string key, bool defaultValue)
            => bool.TryParse(GetValue(section, key, null), out var value) ? value : defaultValue;

        public static int GetValue(Dictionary<string, string> section, string key, int defaultValue)
            => int.TryParse(GetValue(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

        public static double GetValue(Dictionary<string, string> section, string key, double defaultValue)
            => double.TryParse(GetValue(section, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
    }
}
