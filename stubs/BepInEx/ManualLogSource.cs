// Stand-in for BepInEx's log source: each line goes to the stand-in log with a BepInEx-like level and source prefix.
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            World.Log("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
