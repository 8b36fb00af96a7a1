using System;
using System.IO;
using BepInEx;

namespace Galnovo.WorldFixes.Example
{
    /// <summary>
    /// Does the loader's part: sets BepInEx's paths for a game folder, then starts the patcher.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2) { Console.WriteLine("Usage: dotnet run --project example -- GAME_FOLDER MANAGED_FOLDER"); return; }
            Paths.BepInExRootPath = Path.Combine(args[0], "BepInEx");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Paths.ManagedPath = args[1];
            Patcher.Initialize();
        }
    }
}
