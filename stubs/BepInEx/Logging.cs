// Stand-in for BepInEx's logging (BepInEx.Logging): a named source that prints each line to the
// console the way BepInEx does and keeps it for a caller to read. Written from the plugin's calls;
// no code taken from BepInEx.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        /// <summary>Every line logged through this source, as printed.</summary>
        public List<string> Lines { get; } = new List<string>();

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            System.Console.WriteLine(line);
        }
    }
}
