/*
 * Checks the plug-in's loading through the Plugin helper. It covers the version log, the written
 * config, the fixed set of methods patched under the mod's Harmony GUID and their removal on
 * unload. It also checks the defaults for a new config and the clamping of out-of-range levels.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace AdvancedMod.Tests
{
    public class LoadTests
    {
        private static int PatchedMethods()
        {
            // Only methods whose patch owners include the mod's GUID are counted, so patches from
            // anything else are ignored.
            return Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(AdvancedMod.GUID));
        }

        private static int Level(AdvancedMod plugin, string key)
        {
            // Binding an already bound key returns that entry, so the -1 default here shows up
            // only if the plugin never bound the key.
            return plugin.Config.Bind("config", key, -1, "").Value;
        }

        [Fact]
        public void LoadBindsTheConfigLogsAndPatchesEveryTargetAndDestroyRemovesThem()
        {
            StringWriter console = new StringWriter();
            TextWriter stdout = Console.Out;
            // The loading message goes to Console; it is captured here and restored in finally
            // even if Load throws.
            Console.SetOut(console);
            try
            {
                Plugin.Load(0);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("Advanced Mod loading, version: " + AdvancedMod.inVer, console.ToString());
            Assert.Equal(46, PatchedMethods());

            string config = File.ReadAllText(Plugin.ConfigPath);
            Assert.Contains("Version = " + AdvancedMod.inVer, config);
            // The written keys hold a literal backslash-n where the bound keys hold a newline.
            Assert.Contains("进阶等级\\nAdvanced Level = 0", config);
            Assert.Contains("进阶+模式\\nAdvanced+ Mode = False", config);
            Assert.Contains("进阶+等级\\nAdvance+ Level = 0", config);

            Plugin.Load(20);
            // Reloading at another level keeps the count at 46, so patches are not applied twice.
            Assert.Equal(46, PatchedMethods());
            Plugin.Unload();
            Assert.Equal(0, PatchedMethods());
        }

        [Fact]
        public void DefaultsApplyWhenTheConfigFileIsNew()
        {
            Plugin.Unload();
            // Unloading and deleting the file leave nothing from earlier tests, so only the
            // plugin's defaults apply.
            if (File.Exists(Plugin.ConfigPath)) File.Delete(Plugin.ConfigPath);
            UnityEngine.GameObject host = new UnityEngine.GameObject("BepInEx_Manager");
            AdvancedMod plugin = host.AddComponent<AdvancedMod>();
            Assert.Equal(20, Level(plugin, "进阶等级\nAdvanced Level"));
            Assert.Equal(0, Level(plugin, "进阶+等级\nAdvance+ Level"));
            Assert.False(plugin.Config.Bind("config", "进阶+模式\nAdvanced+ Mode", true, "").Value);
            UnityEngine.Object.Destroy(host);
        }

        /// <summary>
        /// The level is clamped to 0–20 and the plus level to 0–5, e.g. 99 becomes 20 and 9 becomes
        /// 5. Advanced+ forces level 20 whatever was written, so 7 becomes 20.
        /// </summary>
        [Theory]
        [InlineData(99, 3, false, 20, 3)]
        [InlineData(-4, 9, false, 0, 5)]
        [InlineData(7, -1, true, 20, 0)]
        public void LevelsAreClampedToTheirRangeAndAdvancedPlusForcesTwenty(int level, int exLevel, bool exAdvanced, int expectedLevel, int expectedExLevel)
        {
            AdvancedMod plugin = Plugin.Load(level, exAdvanced, exLevel);
            Assert.Equal(expectedLevel, Level(plugin, "进阶等级\nAdvanced Level"));
            Assert.Equal(expectedExLevel, Level(plugin, "进阶+等级\nAdvance+ Level"));
            Assert.Contains("进阶等级\\nAdvanced Level = " + expectedLevel, File.ReadAllText(Plugin.ConfigPath));
        }
    }
}
