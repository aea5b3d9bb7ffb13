// Stand-in for BepInEx's logging: Logger.CreateLogSource and ManualLogSource, writing to the console.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        // Every line written, in order, so the start and the tests can read what was logged.
        public static readonly List<string> Lines = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string line)
        {
            lock (Lines) Lines.Add(line);
            System.Console.WriteLine(line);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data) => Logger.Write($"[{level,-7}:{SourceName,10}] {data}");
    }
}
