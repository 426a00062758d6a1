/*
 * Writes the three levels into the mod's config file, then destroys any earlier host and runs a
 * fresh AdvancedMod on a new GameObject, calling its Start directly. Tests share this host, the
 * config file and the Harmony patches, so parallel runs are disabled.
 */
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdvancedMod.Tests
{
    // Loads Advanced Mod as the example does, after writing the levels into its BepInEx config file.
    public static class Plugin
    {
        public const string ConfigPath = "BepInEx/config/" + AdvancedMod.GUID + ".cfg";

        private static GameObject host;

        public static AdvancedMod Load(int level = 20, bool exAdvanced = false, int exLevel = 0)
        {
            Unload();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[config]\n进阶等级\\nAdvanced Level = " + level + "\n进阶+模式\\nAdvanced+ Mode = " + exAdvanced
                + "\n进阶+等级\\nAdvance+ Level = " + exLevel + "\n");
            host = new GameObject("BepInEx_Manager");
            AdvancedMod plugin = host.AddComponent<AdvancedMod>();
            // SendMessage calls Start by name instead of waiting for Unity to run it.
            host.SendMessage("Start");
            return plugin;
        }

        public static void Unload()
        {
            if (host != null) Object.Destroy(host);
            host = null;
        }
    }
}
