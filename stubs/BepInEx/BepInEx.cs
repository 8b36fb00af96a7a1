// Stand-in for BepInEx 5, the mod loader that hosts this patcher in the game. It holds only what
// src/ uses: the paths, which whoever starts the patcher sets, and log sources that write to the
// console.
using System;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string PluginPath { get; set; }
        public static string ManagedPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static LogSource CreateLogSource(string name) { return new LogSource(name); }
    }

    public class LogSource
    {
        private readonly string name;

        public LogSource(string name) { this.name = name; }

        public void LogInfo(object message) { Write("Info", message); }
        public void LogWarning(object message) { Write("Warning", message); }
        public void LogError(object message) { Write("Error", message); }

        private void Write(string level, object message) { Console.WriteLine("[" + level + ": " + name + "] " + message); }
    }
}
