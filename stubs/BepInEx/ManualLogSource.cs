// Stand-in for the BepInEx mod loader's logging: a small working replacement written from its
// callers. Each message is one line on Console.Out.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) =>
            Console.Out.WriteLine($"[{level}: {_sourceName}] {data}");
    }
}
