/*
 * Works as a BepInEx preloader patcher that patches no game assemblies itself. Its Initialize hook
 * finds the helper DLL under the plugin folder, passes a single copy to WesleyRepair.Apply and
 * logs the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;

namespace Galnovo.WorldFixes
{
    public static class Patcher
    {
        /// <summary>
        /// With an empty target list, the preloader hands no assembly to Patch, so all the work
        /// happens in Initialize.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get { return new string[0]; } }
        public static void Patch(AssemblyDefinition assembly) { }
        public static void Initialize()
        {
            var log = BepInEx.Logging.Logger.CreateLogSource("World Fixes");
            try
            {
                // Every subfolder is searched, so a copy in any plugin directory is found.
                var files = Directory.GetFiles(Paths.PluginPath, "WesleysInteriorShenanigans.dll", SearchOption.AllDirectories);
                if (files.Length == 0) { log.LogInfo("Wesley helper not installed; nothing to repair."); return; }
                if (files.Length != 1) { log.LogWarning("Multiple Wesley helper DLLs found. Remove duplicate installations; no files changed."); return; }
                // Backups go under the BepInEx cache folder. Any exception from the repair is
                // logged below instead of stopping startup.
                var result = WesleyRepair.Apply(files[0], Paths.ManagedPath, Path.Combine(Paths.BepInExRootPath, "cache", "WorldFixes"));
                log.LogInfo(result);
            }
            catch (Exception ex) { log.LogError("Wesley repair could not be applied: " + ex); }
        }
    }
}
