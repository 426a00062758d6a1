/*
 * Raises the game's difficulty in steps through Harmony patches keyed to a configured level from 0
 * to 20, with an optional plus mode and a plus level from 0 to 5 on top. Awake binds the config
 * entries, pins the level to 20 when plus mode is on, and then applies every patch class in the
 * assembly through one shared Harmony instance. Many patches read advancedLevel each time they run
 * and hand control back to the game's own code below their threshold. The largest patch rewrites
 * the game-data JSON before the game parses it, stacking every tier at or below the chosen level
 * through a goto chain. The others replace enemy AI choices, buff stats, store prices, campfire
 * and cursed-battle rules, and rewrite game IL by instruction index, with static helpers for
 * shuffling, random picks and the cursed-battle reward table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GameDataEditor;
using I2.Loc;

namespace AdvancedMod
{
    /// <summary>
    /// BepInEx creates this MonoBehaviour once at load. The process attribute limits loading to the
    /// named executable, and the dependency attribute makes BepInEx load the listed plugin first
    /// and skip this one without it. The patch classes are nested here so they can read the static
    /// config entries directly.
    /// </summary>
    [BepInPlugin(GUID, "Advanced Mod", version)]
    [BepInProcess("ChronoArk.exe")]
    [BepInDependency("com.LanneVik.ChArkMod.ArkLib", "2.0.0")]
    public class AdvancedMod : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin id and the Harmony id, so UnpatchSelf in OnDestroy removes
        /// exactly the patches that PatchAll registered under it.
        /// </summary>
        public const string GUID = "com.LanneVik.ChArkMod.AdvancedMod";
        public const string version = "1.0.0";
        /// <summary>
        /// Build string that CheckADV copies into the info Version entry on each start and that
        /// Start writes to the log.
        /// </summary>
        public const string inVer = "Beta_0.8.0.22100601e1091h";

        /// <summary>
        /// Static, so one Harmony instance is shared by Awake and OnDestroy no matter which plugin
        /// object calls them.
        /// </summary>
        private static readonly Harmony harmony = new Harmony(GUID);

        /// <summary>
        /// Info-only entry. Its stored value is overwritten with inVer on each Awake, so edits made
        /// to it in the config file do not last.
        /// </summary>
        private static ConfigEntry<string> adInfo;
        /// <summary>
        /// The two transpilers read this only once, while PatchAll runs. Every other patch that
        /// checks it reads it each time it runs, so the value at call time decides their behaviour.
        /// </summary>
        private static ConfigEntry<int> advancedLevel;  // for advanced(normal)
        /// <summary>
        /// When true, Awake pins advancedLevel to 20 before patching, and the plus-level checks
        /// below become active.
        /// </summary>
        private static ConfigEntry<bool> exAdvanced;    // for advanced+
        /// <summary>
        /// Only consulted together with exAdvanced. Thresholds 1 to 5 switch on extra stat, curse
        /// and fog effects in the data prefix, in the cursed-mob buff and in the turn patches.
        /// </summary>
        private static ConfigEntry<int> exLevel;        // for advanced+ level

        /// <summary>
        /// Filled by the map-generation postfix with the battle tiles that were already cursed
        /// before this mod curses more. It is replaced with a new list on each freshly generated
        /// map.
        /// </summary>
        private static List<MapTile> ogCursedTiles = new List<MapTile>();
        /// <summary>
        /// Tier 0 for getTier. A cursed enemy with one of these keys drops an uncurse scroll
        /// instead of a rolled reward.
        /// </summary>
        private static List<string> mobTier0 = new List<string>{GameDataEditor.GDEItemKeys.Enemy_S1_Carpenterdoll, GameDataEditor.GDEItemKeys.Enemy_S2_Pierrot_Axe };
        /// <summary>
        /// Tier 1 keys. getTier checks tier 2 first, so a key present in both lists counts as tier
        /// 2. A cursed tier-1 enemy rolls the equipment-heavy table, with 100 gold as the gold
        /// prize.
        /// </summary>
        private static List<string> mobTier1 = new List<string>{GameDataEditor.GDEItemKeys.Enemy_S2_Horse, GameDataEditor.GDEItemKeys.Enemy_S2_Pharos_Mage, GameDataEditor.GDEItemKeys.Enemy_S2_PharosWitch, "S2_PharosWitch", GameDataEditor.GDEItemKeys.Enemy_S3_Pharos_Assassin, GameDataEditor.GDEItemKeys.Enemy_S3_Deathbringer, GameDataEditor.GDEItemKeys.Enemy_S3_Pharos_Tanker, GameDataEditor.GDEItemKeys.Enemy_S3_Pharos_HighPriest, GameDataEditor.GDEItemKeys.Enemy_S4_MagicDochi, GameDataEditor.GDEItemKeys.Enemy_S4_Guard_0, GameDataEditor.GDEItemKeys.Enemy_S4_Guard_1, GameDataEditor.GDEItemKeys.Enemy_S4_Guard_2, "S2_Horse_C", "S2_PharosWitch_C", "S1_Carpenterdoll_C", "SR_Gunner_C", "SR_Blade_C", "SR_Samurai_C" };
        /// <summary>
        /// Tier 2 keys, the first list getTier checks. Cursed ones roll the table with high-grade
        /// equipment brackets and a 240 gold prize.
        /// </summary>
        private static List<string> mobTier2 = new List<string>{GameDataEditor.GDEItemKeys.Enemy_S3_Fugitive, GameDataEditor.GDEItemKeys.Enemy_S3_SnowGiant_0, GameDataEditor.GDEItemKeys.Enemy_S4_Golem, GameDataEditor.GDEItemKeys.Enemy_S4_Golem2, "S1_Kitchenmaid_C", "SR_Outlaw_C", "SR_Shotgun_C", "S2_Pierrot_Bat_C", "S2_Pierrot_Ballon_C" };
        /// <summary>
        /// Checked last by getTier and mapped to tier 3, which pays a flat 500 gold when the enemy
        /// is cursed.
        /// </summary>
        private static List<string> mobCrimson = new List<string>{ "SR_Blade", "SR_Gunner", "SR_Outlaw", "SR_Samurai", "SR_Shotgun", "SR_GuitarList", "SR_Sniper" };
        /// <summary>
        /// Enemy keys exempted from the stage-5 buff in BuffPatch. Any other living enemy in that
        /// stage receives it.
        /// </summary>
        private static List<string> orStage4 = new List<string>{ "S4_4thDochi", "S4_MagicDochi", "S4_AngryDochi", "S4_King_minion_1", "S4_Guard_0", "S4_Guard_1", "S4_Guard_2", "S4_Golem", "S4_Golem2", "S4_Summoner", "S4_SleepDochi", "S4_King_0", "S4_King_minion_1", "S4_King_minion_0" };


        // Awake is called when your plugin is created. Use this to set up your mod.
        private void Awake()
        {
            //Initial Config file
            adInfo = Config.Bind("info", "Version", inVer, "版本信息");
            // The acceptable range makes BepInEx clamp stored values into 0–20, and the data
            // prefix's switch has a case for each of those values.
            advancedLevel = Config.Bind("config", "进阶等级\nAdvanced Level", 20,
                new ConfigDescription("进阶等级，输入0-20之间的数字\nAdvanced Level number, Enter a number between 0-20", new AcceptableValueRange<int>(0, 20)));
            // Bound with a plain string description, so this entry carries no value range; only
            // true or false matter.
            exAdvanced = Config.Bind("config", "进阶+模式\nAdvanced+ Mode", false, 
                "开启后以超越自我（十分困难！）, 开启后普通进阶等级默认为最高\nOpen it to surpass yourself (very difficult!), after opening, the normal advanced level is the highest by default");
            // Clamped to 0–5. The patches test it with >= thresholds, so each plus level keeps the
            // effects of the plus levels below it.
            exLevel = Config.Bind("config", "进阶+等级\nAdvance+ Level", 0, new ConfigDescription("进阶+等级，输入0-5之间的数字, 未开启进阶+时不生效\nAdvanced+ Level, not effective when Advanced+is not enabled ", new AcceptableValueRange<int>(0, 5)));

            // Runs after the entries are bound and before patching, so every patch sees level 20
            // whenever plus mode is on. The assignment also replaces whatever level the user had
            // stored.
            if(exAdvanced.Value) advancedLevel.Value = 20;

            // Refreshes the info entry before any patch is applied.
            CheckADV();
            // Must come after the config binds. The transpilers read advancedLevel during this
            // call, and the other patches dereference the static entries as soon as the game
            // invokes a patched method.
            harmony.PatchAll();
        }
        // Start is called before the first frame update
        void Start()
        {
            // Start runs after Awake, so by the time this line is logged the patches have already
            // been applied.
            Logger.LogInfo($"BepInex: Advanced Mod loading, version: {inVer}\n\t\t\t进阶mod已经加载，版本为：{inVer}");
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under GUID, leaving other plugins' patches on
            // the same methods in place.
            if (harmony != null) harmony.UnpatchSelf();
        }

        private static void CheckADV()
        {
            // Writes the constant build string into the info entry, so the config file shows the
            // build that last ran.
            adInfo.Value = inVer;
        }

        /// <summary>
        /// Shuffles in place with the Fisher–Yates scheme: each position i is swapped with a random
        /// index from i to the last element. An empty or one-element list comes back unchanged.
        /// </summary>
        private static void KnuthShuffle<T>(List<T> list)
        {
            for (var i = 0; i < list.Count; i++)
            {
                // Unity's integer Random.Range excludes its upper bound, so randIndex runs from i
                // to Count - 1. With 3 items and i = 1 it is 1 or 2; picking i itself leaves that
                // element in place.
                var randIndex = UnityEngine.Random.Range(i, list.Count);
                var tempVal = list[i];
                list[i] = list[randIndex];
                list[randIndex] = tempVal;
            }
        }

        /// <summary>
        /// Maps an enemy key to a reward tier. Tiers 2, 1, 0 and then 3 are tested in that order,
        /// and the first list containing the key wins. -1 means no list has it, which
        /// Curse_Reward_Patch handles with its default table.
        /// </summary>
        private static sbyte getTier(string key)
        {
            sbyte tier = -1;
            if (mobTier2.Contains(key)) tier = 2;
            else if (mobTier1.Contains(key)) tier = 1;
            else if (mobTier0.Contains(key)) tier = 0;
            else if (mobCrimson.Contains(key)) tier = 3;
            return tier;
        }

        /// <summary>
        /// Rolls one reward into items. The twelve thresholds form eleven consecutive half-open
        /// brackets [a0,a1), [a1,a2) … [a10,a11), tested against a roll from 1 to 200. A bracket
        /// with equal bounds can never hit, and a roll outside every bracket adds nothing. gold is
        /// used only by the last bracket.
        /// </summary>
        private static void getRewards(List<ItemBase> items, int a0, int a1, int a2, int a3, int a4, int a5, int a6, int a7, int a8, int a9, int a10, int a11, int gold)
        {
            // The upper bound 201 is exclusive, so r is 1 to 200. The tier-1 call
            // (0,0,1,6,16,26,36,76,86,96,106,201) traces as follows. The grade-4 and grade-3
            // brackets are empty. Grade 2 takes rolls 1–5. Grade 1, cursed grade 1 and grade 0
            // take ten rolls each. The scroll item takes 40, and herb, soda and barrier take ten
            // each. Gold takes rolls 106–200.
            int r = UnityEngine.Random.Range(1, 201);
            Debug.Log(string.Format("随机数是{0}", r));
            if (r >= a0 && r < a1)
            {
                // The brackets run from the highest equipment grade passed to GetEquipRandom down
                // to grade 0, then through fixed consumables to gold.
                items.Add(ItemBase.GetItem(PlayData.GetEquipRandom(4)));
            }
            else if (r >= a1 && r < a2)
            {
                items.Add(ItemBase.GetItem(PlayData.GetEquipRandom(3)));
            }
            else if (r >= a2 && r < a3)
            {
                items.Add(ItemBase.GetItem(PlayData.GetEquipRandom(2)));
            }
            else if (r >= a3 && r < a4)
            {
                items.Add(ItemBase.GetItem(PlayData.GetEquipRandom(1)));
            }
            else if (r >= a4 && r < a5)
            {
                // Same grade as the previous bracket, but a random curse is attached before the
                // item is added. The cast treats the GetEquipRandom result as equipment.
                ItemBase item = ItemBase.GetItem(PlayData.GetEquipRandom(1));
                (item as Item_Equip).Curse = EquipCurse.RandomCurse(item as Item_Equip);
                items.Add(item);
            }
            else if (r >= a5 && r < a6)
            {
                items.Add(ItemBase.GetItem(PlayData.GetEquipRandom(0)));
            }
            else if (r >= a6 && r < a7)
            {
                items.Add(ItemBase.GetItem(GDEItemKeys.Item_Scroll_Scroll_Item));
            }
            else if (r >= a7 && r < a8)
            {
                items.Add(ItemBase.GetItem(GDEItemKeys.Item_Consume_Herb));
            }
            else if (r >= a8 && r < a9)
            {
                items.Add(ItemBase.GetItem(GDEItemKeys.Item_Consume_SodaWater));
            }
            else if (r >= a9 && r < a10)
            {
                items.Add(ItemBase.GetItem(GDEItemKeys.Item_Consume_SmallBarrierMachine));
            }
            else if (r >= a10 && r < a11)
            {
                // The only bracket that uses the gold argument, here as the stack amount of the
                // gold item.
                items.Add(ItemBase.GetItem(GDEItemKeys.Item_Misc_Gold, gold));
            }
        }

        /// <summary>
        /// Returns two distinct indices from 0 to count - 1 in random order. With count 4 and both
        /// draws landing on index 2, the first pick is 2, the remaining list is 0,1,3, and the
        /// second pick is 3.
        /// </summary>
        private static System.Collections.ArrayList get2num(int count)
        {
            System.Collections.ArrayList numlist = new System.Collections.ArrayList();
            System.Collections.ArrayList range = new System.Collections.ArrayList();
            for(int i = 0; i < count; i++)
            {
                range.Add(i);
            }

            int num1 = UnityEngine.Random.Range(0, range.Count);
            // ArrayList boxes the ints. Callers test membership with Contains, which compares
            // boxed values by Equals, so a plain int argument still matches.
            numlist.Add(range[num1]);
            // Removing the first pick from the candidates is what keeps the second pick different
            // from it.
            range.RemoveAt(num1);
            int num2 = UnityEngine.Random.Range(0, range.Count);
            numlist.Add(range[num2]);

            return numlist;
        }

        /// <summary>
        /// True when the enemy carries any one of the six cursed-mob buff variants.
        /// </summary>
        private static bool isCursed(BattleChar enemy)
        {
            if (enemy.BuffFind(GDEItemKeys.Buff_B_CursedMob_0, false) || enemy.BuffFind(GDEItemKeys.Buff_B_CursedMob_1, false) || enemy.BuffFind(GDEItemKeys.Buff_B_CursedMob_2, false) || enemy.BuffFind(GDEItemKeys.Buff_B_CursedMob_3, false) || enemy.BuffFind(GDEItemKeys.Buff_B_CursedMob_4, false) || enemy.BuffFind(GDEItemKeys.Buff_B_CursedMob_5, false))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks distinct indices from 0 to length - 1 by shuffling the full index list and taking
        /// its head. With length 5 and targets 2, a shuffle of 3,0,4,1,2 yields 3,0. A targets
        /// value above length returns all length indices, and zero returns an empty list.
        /// </summary>
        public static List<int> Choices(int length, int targets)
        {
            List<int> indexes = new List<int>();
            List<int> choices = new List<int>();
            for (int i = 0; i < length; i++)
            {
                indexes.Add(i);
            }
            KnuthShuffle(indexes);
            choices.AddRange(indexes.Take(targets));
            return choices;
        }

        /// <summary>
        /// Runs before the game parses its data text. The whole JSON is turned into a dictionary of
        /// rows, edited, and written back into dataString. Because dataString is passed by ref, the
        /// original method parses the edited text.
        /// </summary>
        [HarmonyPatch(typeof(GDEDataManager), nameof(GDEDataManager.InitFromText))]
        private class AdGdataPatch
        {
            [HarmonyPrefix]
            private static void Prefix(ref string dataString)
            {
                // Top-level keys are row names, and each value is used as a row dictionary. Rows
                // that hold a _gdeSchema field are the ones most level blocks edit.
                var d = GameDataEditor.Json.Deserialize(dataString) as Dictionary<string, object>;
                // Each case block applies its own tier and then jumps with goto to the block
                // below, so a level runs every tier at or below it. Level 20 runs the 17–20 block,
                // then the 14, 11, 7, 6, 5, 3, 2 and 1 blocks. Level 0 changes nothing, but the
                // text is still re-serialized.
                switch (advancedLevel.Value)
                {
                    case 0:
                        break;
                    case 17:
                    case 18:
                    case 19:
                    case 20:
                        // Edits go into the inner row dictionaries through d[item.Key], while the
                        // outer dictionary d is only read, which keeps this foreach enumeration
                        // valid. The same holds for every loop below.
                        foreach (KeyValuePair<string, object> item in d)
                        {
                            if ((item.Value as Dictionary<string, object>).ContainsKey("_gdeSchema"))
                            {
                                if(item.Key == "S1_Dochi")
                                {
                                    // Passives is replaced by a new list rather than appended to,
                                    // so the row keeps only the passives set here.
                                    List<string> passives = new List<string>();
                                    passives.Add("B_Dochi");
                                    passives.Add("B_Armor_P_1");
                                    (d[item.Key] as Dictionary<string, object>)["Passives"] = passives;
                                }
                                if(item.Key == "S1_Maid" || item.Key == "S1_Maid_C")
                                {
                                    List<string> passives = new List<string>();
                                    passives.Add("B_Reaper_3");
                                    (d[item.Key] as Dictionary<string, object>)["Passives"] = passives;
                                }
                                if(item.Key == "S_Butler_0")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Effect_Self"] = "SE_Butler_S_1";
                                }
                                if(item.Key == "S1_LittleMaid")
                                {
                                    // PlusActCount is written as a one-entry list of ints. The
                                    // same row also gets a replacement passive list and a negative
                                    // RES_CC of -20, which lowers that resistance.
                                    List<int> plusAct = new List<int>();
                                    plusAct.Add(3);
                                    (d[item.Key] as Dictionary<string, object>)["PlusActCount"] = plusAct;
                                    List<string> passives = new List<string>();
                                    passives.Add("B_Control_6_T");
                                    (d[item.Key] as Dictionary<string, object>)["Passives"] = passives;
                                    (d[item.Key] as Dictionary<string, object>)["RES_CC"] = -20;
                                }
                                if(item.Key == "S3_Pharos_Tanker")
                                {
                                    List<string> passives = new List<string>();
                                    passives.Add("B_EnemyTaunt");
                                    passives.Add("B_Blade_2");
                                    (d[item.Key] as Dictionary<string, object>)["Passives"] = passives;
                                }
                                if(item.Key == "S_PharosMage_0")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Effect_Self"] = "SE_Gunner_0_S";
                                }
                                if(item.Key == "S2_Pharos_Healer")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["reg"] = 28;
                                }
                                if(item.Key == "S2_Pharos_Warrior")
                                {
                                    List<string> passives = new List<string>();
                                    passives.Add("B_Blade_0");
                                    (d[item.Key] as Dictionary<string, object>)["Passives"] = passives;
                                }
                                // In the effect rows this patch writes, BuffPlusTagPer holds one
                                // integer per entry of Buffs, paired by position; here -40 goes
                                // with the single buff set below.
                                if(item.Key == "SE_Horse_0_T")
                                {
                                    List<int> plus = new List<int>();
                                    plus.Add(-40);
                                    (d[item.Key] as Dictionary<string, object>)["BuffPlusTagPer"] = plus;
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_SnowGiant_2_T");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                }
                                // The skill's Target becomes ally, together with a new target-side
                                // effect key.
                                if(item.Key == "S_Pierrot_Bat_2")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Target"] = "ally";
                                    (d[item.Key] as Dictionary<string, object>)["Effect_Target"] = "SE_Pierrot_Bat_2_S";
                                }
                                if(item.Key == "SE_Animatronics_1_T")
                                {
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_Animatronics_1_T");
                                    buffs.Add("B_Pierrot_Bat_0_T");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                }
                                // Flags as a field buff the buff that the SE_Animatronics_1_T edit
                                // adds.
                                if(item.Key == "B_Pierrot_Bat_0_T")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["IsFieldBuff"] = true;
                                }
                                if(item.Key == "S3_Fugitive")
                                {
                                    List<string> passives = new List<string>();
                                    passives.Add("B_EnemyTaunt");
                                    passives.Add("B_LastResistance");
                                    (d[item.Key] as Dictionary<string, object>)["Passives"] = passives;
                                }
                                if(item.Key == "S_Wolf_0")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Effect_Self"] = "SE_Horse_0_S";
                                }
                                if(item.Key == "S_Angrydochi_0")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Effect_Self"] = "SE_Horse_0_S";
                                }
                            }
                        }
                        // Jumps into the 14–16 block. C# does not allow falling through between
                        // non-empty case sections, so each block chains to the next with an
                        // explicit goto.
                        goto case 14;
                    case 14:
                    case 15:
                    case 16:
                        foreach (KeyValuePair<string, object> item in d)
                        {
                            if ((item.Value as Dictionary<string, object>).ContainsKey("_gdeSchema"))
                            {
                                // Both of these queues get the same wave lists and turns:
                                // Wave2Turn 20, Wave3Turn 21 and CustomeFogTurn 14.
                                if(item.Key == "Queue_S2_Joker")
                                {
                                    List<string> wave2 = new List<string>() { "S2_PopcornGirlC" };
                                    (d[item.Key] as Dictionary<string, object>)["Wave2"] = wave2;
                                    List<string> wave3 = new List<string>() { "MBoss2_0" };
                                    (d[item.Key] as Dictionary<string, object>)["Wave3"] = wave3;
                                    (d[item.Key] as Dictionary<string, object>)["Wave2Turn"] = 20;
                                    (d[item.Key] as Dictionary<string, object>)["Wave3Turn"] = 21;
                                    (d[item.Key] as Dictionary<string, object>)["CustomeFogTurn"] = 14;
                                }
                                if(item.Key == "Queue_MBoss2_0")
                                {
                                    List<string> wave2 = new List<string>() { "S2_PopcornGirlC" };
                                    (d[item.Key] as Dictionary<string, object>)["Wave2"] = wave2;
                                    List<string> wave3 = new List<string>() { "S2_Joker" };
                                    (d[item.Key] as Dictionary<string, object>)["Wave3"] = wave3;
                                    (d[item.Key] as Dictionary<string, object>)["Wave2Turn"] = 20;
                                    (d[item.Key] as Dictionary<string, object>)["Wave3Turn"] = 21;
                                    (d[item.Key] as Dictionary<string, object>)["CustomeFogTurn"] = 14;
                                }
                                // The boss-pool edits apply only when the save holds no special
                                // rule at the moment the data is parsed. With a rule active,
                                // Stage2_2 and its boss queues are not touched by this block.
                                if (PlayData.TSavedata.SpRule == null)
                                {
                                    if(item.Key == "Stage2_2")
                                    {
                                        // Bosses names the queue rows edited just below, so each
                                        // listed queue gets its wave settings in this same pass.
                                        List<string> bosses = new List<string>() { "Queue_S2_MainBoss_Luby", "Queue_S2_TimeEater", "Queue_S2_BombClown" };
                                        (d[item.Key] as Dictionary<string, object>)["Bosses"] = bosses;
                                    }
                                    if(item.Key == "Queue_S2_MainBoss_Luby")
                                    {
                                        List<string> wave2 = new List<string>() { "S2_PopcornGirlC" };
                                        (d[item.Key] as Dictionary<string, object>)["Wave2"] = wave2;
                                        List<string> wave3 = new List<string>() { "S2_BoomBalloon", "S2_BombClownBoss", "S2_BoomBalloon" };
                                        (d[item.Key] as Dictionary<string, object>)["Wave3"] = wave3;
                                        (d[item.Key] as Dictionary<string, object>)["Wave2Turn"] = 20;
                                        (d[item.Key] as Dictionary<string, object>)["Wave3Turn"] = 21;
                                        (d[item.Key] as Dictionary<string, object>)["CustomeFogTurn"] = 16;
                                    }
                                    if(item.Key == "Queue_S2_TimeEater")
                                    {
                                        // Enemys replaces the queue's enemy list outright, and
                                        // Lock is turned off.
                                        List<string> monster = new List<string>() { "S2_MainBoss_1_0", "S2_MainBoss_1_1" };
                                        (d[item.Key] as Dictionary<string, object>)["Enemys"] = monster;
                                        (d[item.Key] as Dictionary<string, object>)["Lock"] = false;
                                        List<string> wave2 = new List<string>() { "S2_PopcornGirlC" };
                                        (d[item.Key] as Dictionary<string, object>)["Wave2"] = wave2;
                                        List<string> wave3 = new List<string>() { "MBoss2_1" };
                                        (d[item.Key] as Dictionary<string, object>)["Wave3"] = wave3;
                                        (d[item.Key] as Dictionary<string, object>)["Wave2Turn"] = 20;
                                        (d[item.Key] as Dictionary<string, object>)["Wave3Turn"] = 21;
                                        (d[item.Key] as Dictionary<string, object>)["CustomeFogTurn"] = 16;
                                    }
                                    if(item.Key == "Queue_S2_BombClown")
                                    {
                                        List<string> monster = new List<string>() { "S2_BoomBalloon", "S2_BombClownBoss", "S2_BoomBalloon" };
                                        (d[item.Key] as Dictionary<string, object>)["Enemys"] = monster;
                                        List<string> wave2 = new List<string>() { "S2_PopcornGirlC" };
                                        (d[item.Key] as Dictionary<string, object>)["Wave2"] = wave2;
                                        List<string> wave3 = new List<string>() { "MBoss2_1" };
                                        (d[item.Key] as Dictionary<string, object>)["Wave3"] = wave3;
                                        (d[item.Key] as Dictionary<string, object>)["Wave2Turn"] = 20;
                                        (d[item.Key] as Dictionary<string, object>)["Wave3Turn"] = 21;
                                        (d[item.Key] as Dictionary<string, object>)["CustomeFogTurn"] = 16;
                                    }
                                }
                                // Runs whether or not a special rule is set. At level 14 and up,
                                // Stage3 gets this boss list here and then new field and event
                                // lists in the level-1 block; each block leaves the other's fields
                                // alone.
                                if(item.Key == "Stage3")
                                {
                                    List<string> bosses = new List<string>() { "Queue_S3_PharosLeader_C", "Queue_S3_PharosLeader_B", "Queue_S3_Reaper_C", "Queue_S3_TheLight_C" };
                                    (d[item.Key] as Dictionary<string, object>)["Bosses"] = bosses;
                                }
                                if(item.Key == "SE_S4_King_P1_0_T")
                                {
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_S4_KingWait_C");
                                    // The same buff key is listed twice, so the effect applies it
                                    // two times.
                                    buffs.Add("B_S4_KingWait_C");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                }
                            }
                        }
                        goto case 11;
                    case 11:
                    case 12:
                    case 13:
                        foreach (KeyValuePair<string, object> item in d)
                        {
                            if ((item.Value as Dictionary<string, object>).ContainsKey("_gdeSchema"))
                            {
                                // The schema value is compared with Equals, so only rows whose
                                // schema is the string Enemy are scaled.
                                if ((item.Value as Dictionary<string, object>)["_gdeSchema"].Equals("Enemy"))
                                {
                                    // Drawn once per enemy row while the data is parsed, so each
                                    // enemy gets its own HP factor from 0.96 to 1.12. The product
                                    // written to maxhp is a float: a 200 HP row with 1.05 becomes
                                    // 210.
                                    float per = UnityEngine.Random.Range(0.96f, 1.12f);
                                    if (exAdvanced.Value && exLevel.Value >= 1) per = per + 0.1f;
                                    // Boss is read through ToString and compared to the text True,
                                    // so only rows whose Boss field prints as True skip the dodge
                                    // and extra-factor step. At plus level 1 every enemy adds 0.1
                                    // to its factor, and non-bosses at plus level 2 add another
                                    // 0.05, giving 1.11 to 1.27 for a regular enemy.
                                    if ((d[item.Key] as Dictionary<string, object>)["Boss"].ToString() != "True")
                                    {
                                        (d[item.Key] as Dictionary<string, object>)["dodge"] = (long)((d[item.Key] as Dictionary<string, object>)["dodge"]) + 2;
                                        // Dodge rises by 2 and is capped at 18: a row with 17
                                        // becomes 19 and is cut back to 18, while one with 5 ends
                                        // at 7. The code reads and writes dodge as long, which is
                                        // why the cap is written as 18L.
                                        if ((long)(d[item.Key] as Dictionary<string, object>)["dodge"] > 18)
                                        {
                                            (d[item.Key] as Dictionary<string, object>)["dodge"] = 18L;
                                        }
                                        if (exAdvanced.Value && exLevel.Value >= 2) per = per + 0.05f;
                                    }
                                    (d[item.Key] as Dictionary<string, object>)["maxhp"] = (long)((d[item.Key] as Dictionary<string, object>)["maxhp"]) * per;
                                }
                            }
                        }
                        goto case 7;
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                        foreach (KeyValuePair<string, object> item in d)
                        {
                            // Unlike the other blocks, this loop matches by key without checking
                            // for _gdeSchema. The Charge field of that one row is read as long and
                            // raised by 1.
                            if(item.Key.Equals("LucysNecklace4"))
                                (d[item.Key] as Dictionary<string, object>)["Charge"] = (long)((d[item.Key] as Dictionary<string, object>)["Charge"]) + 1;
                        }
                        goto case 6;
                    case 6:
                        foreach (KeyValuePair<string, object> item in d)
                        {
                            if ((item.Value as Dictionary<string, object>).ContainsKey("_gdeSchema"))
                            {
                                if(item.Key == "Stage4")
                                {
                                    // Stage4's FieldEnemy list is replaced wholesale by these
                                    // queue keys.
                                    List<string> enemys = new List<string>() { "FCQ_6_0", "EQ_6_1", "EQ_6_2", "EQ_6_3", "FCQ_6_4", "FCQ_6_5", "FSQ_6_0", "FSQ_6_1", "FSQ_6_2", "FSQ_6_3", "FSQ_6_4", "FSQ_6_5", "FSQ_6_6", "FSQ_6_7", "FSQ_6_8" };
                                    (d[item.Key] as Dictionary<string, object>)["FieldEnemy"] = enemys;
                                }
                                // Blocks run from the highest level downward, so this fixed 240
                                // overwrites the level-11 random scaling of this row's maxhp.
                                if(item.Key == "S4_SleepDochi")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["maxhp"] = 240;
                                }
                            }
                        }
                        goto case 5;
                    case 5:
                        foreach (KeyValuePair<string, object> item in d)
                        {
                            // Matched by key only. Each listed item's Price is set to a fixed
                            // integer; other keys fall through the switch untouched.
                            switch (item.Key)
                            {
                                case "Bread":
                                    (d[item.Key] as Dictionary<string, object>)["Price"] = 176;
                                    break;
                                case "SkillBookCharacter":
                                    (d[item.Key] as Dictionary<string, object>)["Price"] = 330;
                                    break;
                                case "Item_Key":
                                    (d[item.Key] as Dictionary<string, object>)["Price"] = 660;
                                    break;
                                case "Item_Skill":
                                    (d[item.Key] as Dictionary<string, object>)["Price"] = 110;
                                    break;
                                case "SkillBookSuport":
                                    (d[item.Key] as Dictionary<string, object>)["Price"] = 550;
                                    break;
                                case "GoldenBread":
                                    (d[item.Key] as Dictionary<string, object>)["Price"] = 1100;
                                    break;
                            }
                        }
                        goto case 3;
                    case 3:
                    case 4:
                        foreach (KeyValuePair<string, object> item in d)
                        {
                            if ((item.Value as Dictionary<string, object>).ContainsKey("_gdeSchema"))
                            {
                                //New Rival - Witch
                                if(item.Key == "S1_WitchBoss")
                                {
                                    // The witch boss row gets a one-entry PlusActCount list
                                    // holding 100.
                                    List<int> plusAct = new List<int>();
                                    plusAct.Add(100);
                                    (d[item.Key] as Dictionary<string, object>)["PlusActCount"] = plusAct;
                                }
                                if(item.Key == "B_Witch_1_S_T")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["MaxStack"] = 10;
                                }
                                //New Rival - Clown
                                if(item.Key == "S2_Joker")
                                {
                                    // The level-3 block runs after the level-11 HP scaling, so
                                    // these fixed values replace the scaled maxhp. 267.95 is
                                    // written as a double and 233 as an int.
                                    if (exAdvanced.Value && exLevel.Value >= 2) (d[item.Key] as Dictionary<string, object>)["maxhp"] = 267.95; 
                                    else (d[item.Key] as Dictionary<string, object>)["maxhp"] = 233;
                                }
                                if(item.Key == "SE_MBoss2_0_1_T")
                                {
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_Common_Rest");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                    List<int> buffsp = new List<int>();
                                    buffsp.Add(75);
                                    (d[item.Key] as Dictionary<string, object>)["BuffPlusTagPer"] = buffsp;
                                }
                                //new Rival - Dochi
                                if(item.Key == "Queue_DorchiX")
                                {
                                    // The queue's enemy list becomes these two rows, with Lock and
                                    // UseCustomPosition turned off and the fog turn set to 11.
                                    List<string> enemies = new List<string>();
                                    enemies.Add("S1_BossDorchiX");
                                    enemies.Add("S1_Dochi_LC");
                                    (d[item.Key] as Dictionary<string, object>)["Enemys"] = enemies;
                                    (d[item.Key] as Dictionary<string, object>)["Lock"] = false;
                                    (d[item.Key] as Dictionary<string, object>)["UseCustomPosition"] = false;
                                    (d[item.Key] as Dictionary<string, object>)["CustomeFogTurn"] = 11;
                                }
                                if(item.Key == "S1_BossDorchiX_Sword")
                                {
                                    List<string> skills = new List<string>();
                                    skills.Add("S_Public_15");
                                    (d[item.Key] as Dictionary<string, object>)["Skills"] = skills;
                                    (d[item.Key] as Dictionary<string, object>)["reg"] = 8;
                                }
                                //new Rival - Cristine
                                if(item.Key == "S_MBoss2_1_5")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Target"] = "ally";
                                    (d[item.Key] as Dictionary<string, object>)["Disposable"] = true;
                                    (d[item.Key] as Dictionary<string, object>)["Except"] = false;
                                    // SkillExtended gets two extension keys. The second one is the
                                    // type whose description CristineDesc_Patch rewrites above
                                    // level 3.
                                    List<string> skillEx = new List<string>(){ "Extended_Public_18", "SkillExtended_MBoss2_1_5" };
                                    (d[item.Key] as Dictionary<string, object>)["SkillExtended"] = skillEx;
                                }
                                if(item.Key == "SE_MBoss2_1_5_T")
                                {
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_Mboss2_1_P3");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                }
                                if(item.Key == "B_Mboss2_1_P3")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["LifeTime"] = 3;
                                    (d[item.Key] as Dictionary<string, object>)["MaxStack"] = 3;
                                }
                                // new Rival - Reaper
                                if (item.Key == "S3_Boss_Reaper")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["maxhp"] = 666;
                                    (d[item.Key] as Dictionary<string, object>)["dodge"] = 12;
                                }
                                // new Rival - The Light
                                if(item.Key == "SE_S_TheLight_P_1_T")
                                {
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_Wolf_0_T");
                                    buffs.Add("B_Priest_4_0_T");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                }
                                if(item.Key == "SE_TheLight_3_S")
                                {
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_TheLight_3_S");
                                    buffs.Add("B_TheLight_3_S");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                }
                                if(item.Key == "S_TheLight_3")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Target"] = "enemy_PlusRandom";
                                }
                                // Now make pope more strong. 
                                if (item.Key == "SE_S3_Pope_3_T")
                                {
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_S3_Pope_3_T");
                                    buffs.Add("B_S3_Pope_1_T");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                }
                                if(item.Key == "S_S3_Pope_3")
                                {
                                    List<string> skills = new List<string>();
                                    skills.Add("S_GuitarList_0");
                                    (d[item.Key] as Dictionary<string, object>)["SkillExtended"] = skills;
                                }
                                if(item.Key == "B_S3_Pope_3_T")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["LifeTime"] = 8;
                                }
                                if(item.Key == "SE_S3_Pope_2_T")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["DMG_Per"] = 15;
                                    (d[item.Key] as Dictionary<string, object>)["CRI"] = 70;
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_S3_Pope_2_T");
                                    buffs.Add("B_Common_Rest");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                    // The two entries pair with the two buffs above by position: 0
                                    // goes with B_S3_Pope_2_T and 70 with B_Common_Rest.
                                    List<int> plusbuff = new List<int>();
                                    plusbuff.Add(0);
                                    plusbuff.Add(70);
                                    (d[item.Key] as Dictionary<string, object>)["BuffPlusTagPer"] = plusbuff;
                                }
                                if(item.Key == "SE_S3_Pope_1_T")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["DMG_Per"] = 65;
                                    (d[item.Key] as Dictionary<string, object>)["CRI"] = 25;
                                }
                                if(item.Key == "B_S3_Pope_1_T")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["LifeTime"] = 4;
                                }
                                if(item.Key == "B_S3_Pope_2_T")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["LifeTime"] = 6;
                                }
                                if(item.Key == "S_S3_Pope_1")
                                {
                                    List<string> skillEx = new List<string>();
                                    skillEx.Add("Extended_Azar_2");
                                    (d[item.Key] as Dictionary<string, object>)["SkillExtended"] = skillEx;
                                }
                                if(item.Key == "S3_Boss_Pope")
                                {
                                    List<int> plusAct = new List<int>();
                                    plusAct.Add(3);
                                    (d[item.Key] as Dictionary<string, object>)["PlusActCount"] = plusAct;
                                }
                                // King: Time of madness
                                if(item.Key == "S4_King_0")
                                {
                                    // As with the clown, this fixed maxhp replaces the level-11
                                    // scaling. The plus value is written as a double and the
                                    // normal one as an int.
                                    if (exAdvanced.Value && exLevel.Value >= 2) (d[item.Key] as Dictionary<string, object>)["maxhp"] = 1380d;
                                    else (d[item.Key] as Dictionary<string, object>)["maxhp"] = 1200;
                                }
                                if(item.Key == "SE_S4_King_P2Start_T")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["DMG_Per"] = 50;
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_Common_Rest");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                    List<int> plusbuff = new List<int>();
                                    plusbuff.Add(90);
                                    (d[item.Key] as Dictionary<string, object>)["BuffPlusTagPer"] = plusbuff;
                                }
                                if(item.Key == "Queue_S4_King")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["CustomeFogTurn"] = 15;
                                }
                                if(item.Key == "SE_S4_King_P2Start_1_T")
                                {
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_S4_King_P2Start_1_T");
                                    buffs.Add("B_S4_Guard_0_0_T");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                }
                                if(item.Key == "SE_S4_King_P2_1_T")
                                {
                                    List<string> buffs = new List<string>();
                                    buffs.Add("B_S4_King_P1_2_T");
                                    (d[item.Key] as Dictionary<string, object>)["Buffs"] = buffs;
                                }
                            }
                        }
                        goto case 2;
                    case 2:
                        foreach (KeyValuePair<string, object> item in d)
                        {
                            if ((item.Value as Dictionary<string, object>).ContainsKey("_gdeSchema"))
                            {
                                // Every enemy row gains 5 hit and 1 atk, or 2 atk at plus level 1.
                                // Both fields are read as long.
                                if ((item.Value as Dictionary<string, object>)["_gdeSchema"].Equals("Enemy"))
                                {
                                    (d[item.Key] as Dictionary<string, object>)["hit"] = (long)((d[item.Key] as Dictionary<string, object>)["hit"]) + 5;
                                    if (exAdvanced.Value && exLevel.Value >= 1)
                                        (d[item.Key] as Dictionary<string, object>)["atk"] = (long)((d[item.Key] as Dictionary<string, object>)["atk"]) + 2;
                                    else
                                        (d[item.Key] as Dictionary<string, object>)["atk"] = (long)((d[item.Key] as Dictionary<string, object>)["atk"]) + 1;
                                }
                            }
                        }
                        goto case 1;
                    case 1:
                        foreach (KeyValuePair<string, object> item in d)
                        {
                            // The base tier, reached by every level from 1 up. Three item rows get
                            // Stack 2, and three stage rows get new field and event enemy lists.
                            if ((item.Value as Dictionary<string, object>).ContainsKey("_gdeSchema"))
                            {
                                //Red herb
                                if (item.Key == "RedHerb")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Stack"] = 2;
                                }
                                //Red wing
                                if (item.Key == "RedWing")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Stack"] = 2;
                                }
                                //Dinner
                                if (item.Key == "Dinner")
                                {
                                    (d[item.Key] as Dictionary<string, object>)["Stack"] = 2;
                                }
                                if(item.Key == "Stage1_2")
                                {
                                    List<string> enemys = new List<string>() { "FQ_2_0", "FQ_2_1", "FQ_2_2", "FQ_2_3", "FQ_2_4", "FQ_2_5", "FCQ_2_0", "FCQ_2_1" };
                                    (d[item.Key] as Dictionary<string, object>)["FieldEnemy"] = enemys;
                                    List<string> events = new List<string>() { "EQ_2_0", "EQ_2_1", "EQ_2_2", "EQ_2_3", "EQ_2_4", "EQ_2_5", "ECQ_2_0" };
                                    (d[item.Key] as Dictionary<string, object>)["EventEnemy"] = events;
                                }
                                if(item.Key == "Stage2_1")
                                {
                                    List<string> enemys = new List<string>() { "FQ_3_0", "FQ_3_1", "FQ_3_2", "FQ_3_3", "FQ_3_4" };
                                    (d[item.Key] as Dictionary<string, object>)["FieldEnemy"] = enemys;
                                }
                                // At level 14 and up this runs after the Stage3 boss-list edit,
                                // which set a different field of the same row.
                                if(item.Key == "Stage3")
                                {
                                    List<string> enemys = new List<string>() { "FQ_5_0", "FQ_5_1", "FQ_5_2", "FQ_5_3", "FQ_5_4", "FCQ_5_0" };
                                    (d[item.Key] as Dictionary<string, object>)["FieldEnemy"] = enemys;
                                    List<string> events = new List<string>() { "EQ_5_0", "EQ_5_1", "EQ_5_2", "ECQ_5_0" };
                                    (d[item.Key] as Dictionary<string, object>)["EventEnemy"] = events;
                                }

                            }
                        }
                        // The only break that ends a non-zero level; every higher level reaches it
                        // through the goto chain.
                        break;
                }
                // Serializes even when level 0 made no change, so dataString is replaced by the
                // round-tripped text in every case.
                dataString = GameDataEditor.Json.Serialize(d);
            }
        }


        /// <summary>
        /// From level 3, replaces the golem extension's single-use handler with a pick-one-of-three
        /// choice built from the party's own skills.
        /// </summary>
        [HarmonyPatch(typeof(Extended_Golem_P_1))]
        private class GolemPatch
        {
            [HarmonyPatch(nameof(Extended_Golem_P_1.SkillUseSingle))]
            [HarmonyPrefix]
            private static bool Prefix(Skill SkillD, List<BattleChar> Targets, Extended_Golem_P_1 __instance)
            {
                if (advancedLevel.Value < 3)
                {
                    return true;
                }
                // Candidates are the non-disposable entries of the full skill list whose User
                // matches a party member who is not incapacitated. The inner break stops at the
                // first matching ally, so each skill is added once.
                List<GameDataEditor.GDESkillData> allSkill = new List<GameDataEditor.GDESkillData>();
                foreach (GameDataEditor.GDESkillData s in PlayData.ALLSKILLLIST)
                {
                    if (!s.Disposable)
                    {
                        foreach (Character ally in PlayData.TSavedata.Party)
                        {
                            if (!ally.Incapacitated)
                            {
                                if (s.User == ally.KeyData)
                                {
                                    allSkill.Add(s);
                                    break;
                                }
                            }
                        }
                    }
                }
                List<Skill> skills = new List<Skill>();
                // Makes up to three picks. Each pick needs a living battle character whose key
                // matches the skill's user. If none is found, j is decremented and the loop draws
                // again without removing that skill. An empty candidate list leaves fewer than
                // three offers.
                for (int j = 0; j < 3; j++)
                {
                    if (allSkill.Count != 0)
                    {
                        GameDataEditor.GDESkillData ran = allSkill.Random<GameDataEditor.GDESkillData>();
                        Skill skill = null;
                        foreach (BattleChar cast in __instance.BChar.MyTeam.GetAliveChars())
                        {
                            if (ran.User == cast.Info.KeyData)
                            {
                                skill = Skill.TempSkill(ran.Key, cast, __instance.BChar.MyTeam);
                                // The offered copy costs one AP less than its data value and is
                                // flagged isExcept.
                                skill._AP--;
                                skill.isExcept = true;
                                break;
                            }
                        }
                        if (skill == null)
                        {
                            j--;
                            continue;
                        }
                        // Removing the drawn entry keeps the three offers distinct.
                        allSkill.Remove(ran);
                        skills.Add(skill);
                    }
                }
                // Only the first Boss_Golem met gets B_Golem_S_0_C. From level 3, BuffInitPatch
                // scales that buff by its stack count.
                bool firstGolem = true;
                foreach (BattleEnemy enemy in __instance.BChar.BattleInfo.EnemyList)
                {
                    if (enemy.Info.KeyData == "Boss_Golem" & firstGolem)
                    {
                        enemy.BuffAdd("B_Golem_S_0_C", BattleSystem.instance.DummyChar, false);
                        firstGolem = false;
                    }
                    // The break ends the scan at the first enemy carrying B_Golem_P, so Boss_Golem
                    // enemies after it in the list are not reached. golemSkillFlag makes the
                    // speech line show once per passive instance.
                    if (enemy.BuffFind("B_Golem_P", false))
                    {
                        if (!(enemy.BuffReturn("B_Golem_P", false) as P_Golem_0).golemSkillFlag)
                        {
                            BattleSystem.DelayInput(BattleText.InstBattleText_Co(enemy.MyUIObject.custom.Head.transform.position, ScriptLocalization.CharText_Enemy.Golem_0));
                            (enemy.BuffReturn("B_Golem_P", false) as P_Golem_0).golemSkillFlag = true;
                        }
                        break;
                    }
                }
                // Opens the skill-choice UI with the built list and the extension's own Del
                // callback. Returning false skips the original handler.
                BattleSystem.DelayInput(BattleSystem.I_OtherSkillSelect(skills, new SkillButton.SkillClickDel(__instance.Del), ScriptLocalization.System_SkillSelect.CreateSkill, false, true, true, false, true));
                return false;
            }
        }

        /// <summary>
        /// From level 3 the witch's choice is fixed. It uses skill 0 only on its first action when
        /// it is the sole enemy, and skill 1 in every other case.
        /// </summary>
        [HarmonyPatch(typeof(AI_Witch))]
        private class WitchPatch
        {
            [HarmonyPatch(nameof(AI_Witch.SkillSelect))]
            [HarmonyPrefix]
            private static bool Prefix(ref Skill __result, AI_Witch __instance, int ActionCount)
            {
                if (advancedLevel.Value < 3)
                {
                    return true;
                }
                if (ActionCount == 1)
                {
                    __result = __instance.BChar.Skills[1];
                }
                else if (ActionCount == 0 && BattleSystem.instance.EnemyList.Count == 1)
                {
                    __result = __instance.BChar.Skills[0];
                }
                else
                {
                    __result = __instance.BChar.Skills[1];
                }
                return false;
            }
        }

        /// <summary>
        /// A postfix on the buff's Init, so its values override the dodge and speed that Init set.
        /// It applies only on difficulty 2 from level 3.
        /// </summary>
        [HarmonyPatch(typeof(B_Witch_1_S_T))]
        private class BerserkPatch
        {
            [HarmonyPatch(nameof(B_Witch_1_S_T.Init))]
            [HarmonyPostfix]
            private static void Postfix(B_Witch_1_S_T __instance)
            {
                if (advancedLevel.Value < 3)
                {
                    return;
                }
                if (SaveManager.NowData.GameOptions.Difficulty == 2)
                {
                    // Dodge is 5 per stack, capped at 25: 3 stacks give 15, and 6 stacks would
                    // give 30 and are cut to 25. The data prefix raises this buff's MaxStack to
                    // 10.
                    float dodge = __instance.StackNum * 5;
                    if (dodge > 25) dodge = 25;
                    __instance.PlusStat.dod = dodge;
                    __instance.PlusStat.spd = (__instance.StackNum + 1) / 2;
                }
            }
        }

        /// <summary>
        /// From level 3 the clown uses a fresh S_Joker_2 skill on turns 1, 4, 7 and so on while
        /// three or fewer enemies are present. Otherwise it picks at random from its own skills, or
        /// returns null when it has none, and its original AI never runs.
        /// </summary>
        [HarmonyPatch(typeof(AI_Joker))]
        private class JokerAiPatch
        {
            [HarmonyPatch(nameof(AI_Joker.SkillSelect))]
            [HarmonyPrefix]
            private static bool Prefix(AI_Joker __instance, ref Skill __result)
            {
                if (advancedLevel.Value < 3)
                {
                    return true;
                }
                if (BattleSystem.instance.TurnNum % 3 == 1 && BattleSystem.instance.EnemyList.Count <= 3)
                {
                    __result = Skill.TempSkill(GDEItemKeys.Skill_S_Joker_2, __instance.BChar, __instance.BChar.MyTeam);
                    return false;
                }
                if (__instance.BChar.Skills.Count == 0)
                {
                    __result = null;
                    return false;
                }
                __result = __instance.SkillRandomSelect(__instance.BChar.Skills);
                return false;
            }
        }

        /// <summary>
        /// From level 3, the skill raises the AI's Ready counter and queues the summon group only
        /// while fewer than five enemies are present. The original handler is skipped.
        /// </summary>
        [HarmonyPatch(typeof(Extended_MBoss2_0_2))]
        private class TankPatch
        {
            [HarmonyPatch(nameof(Extended_MBoss2_0_2.SkillUseSingle))]
            [HarmonyPrefix]
            private static bool Prefix(Extended_MBoss2_0_2 __instance)
            {
                if (advancedLevel.Value < 3)
                {
                    return true;
                }
                ((__instance.BChar as BattleEnemy).Ai as AI_MBoss2_0_0).Ready++;
                if (BattleSystem.instance.EnemyList.Count < 5)
                {
                    BattleSystem.DelayInput(BattleSystem.instance.NewEnemy(GDEItemKeys.EnemyQueue_Queue_MBoss2_0_Summons));
                }
                return false;
            }
        }

        /// <summary>
        /// A postfix on the description method shared by all extensions. Only the
        /// SkillExtended_MBoss2_1_5 type is affected, and only above level 3, where its text is
        /// replaced by a bilingual description of the edited skill.
        /// </summary>
        [HarmonyPatch(typeof(Skill_Extended))]
        private class CristineDesc_Patch
        {
            [HarmonyPatch(nameof(Skill_Extended.DescExtended))]
            [HarmonyPostfix]
            private static void Postfix(ref string __result, Skill_Extended __instance)
            {
                if (__instance is SkillExtended_MBoss2_1_5 && advancedLevel.Value > 3)
                {
                    __result = "下一次释放的技能没有倒计时。需对一名队友使用，使其过载 +1，并叠加一层时间过载。\nThe next skill cast will not be under Countdown.Needs to be used for a ally, Target is Overloaded by 1.";
                }
            }
        }

        /// <summary>
        /// Scripted choices from level 3. The first action uses skill 1 on turns 1, 4, 7 … and
        /// skill 2 on other turns. The second and third actions use skill 0, and any further action
        /// falls back to the original AI.
        /// </summary>
        [HarmonyPatch(typeof(AI_BomeClown))]
        private class BombClownAIPatch
        {
            [HarmonyPatch(nameof(AI_BomeClown.SkillSelect))]
            [HarmonyPrefix]
            private static bool Prefix(AI_BomeClown __instance, int ActionCount, ref Skill __result)
            {
                if (advancedLevel.Value <= 2)
                {
                    return true;
                }
                if (ActionCount == 0)
                {
                    if (BattleSystem.instance.TurnNum % 3 == 1)
                    {
                        __result = __instance.BChar.Skills[1];
                    }
                    else
                    {
                        __result = __instance.BChar.Skills[2];
                    }
                }
                else
                {
                    if (ActionCount == 1 || ActionCount == 2)
                    {
                        __result = __instance.BChar.Skills[0];
                    }
                    else
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// From level 3, clears NowTurnZero before the original SkillSelect runs. The original
        /// method runs afterwards either way.
        /// </summary>
        [HarmonyPatch(typeof(Ai_TheLight))]
        private class LightPatch
        {
            [HarmonyPatch(nameof(Ai_TheLight.SkillSelect))]
            [HarmonyPrefix]
            private static bool Prefix(Ai_TheLight __instance)
            {
                if (advancedLevel.Value <= 2)
                {
                    return true;
                }
                if (__instance.NowTurnZero)
                {
                    __instance.NowTurnZero = false;
                }
                return true;
            }
        }

        /// <summary>
        /// From level 3, replaces the after-use effect with one summon chosen uniformly from three
        /// enemy keys, since Range(0, 3) yields 0, 1 or 2.
        /// </summary>
        [HarmonyPatch(typeof(Extended_Azar_2))]
        private class MageSummonPatch
        {
            [HarmonyPatch(nameof(Extended_Azar_2.SkillUseSingleAfter))]
            [HarmonyPrefix]
            private static bool Prefix(Extended_Azar_2 __instance)
            {
                if (advancedLevel.Value <= 2)
                {
                    return true;
                }
                switch (UnityEngine.Random.Range(0, 3))
                {
                    case 0:
                        {
                            BattleSystem.DelayInput(BattleSystem.instance.NewEnemyAutoPos(GDEItemKeys.Enemy_S2_PharosWitch));
                            break;
                        }
                    case 1:
                        {
                            BattleSystem.DelayInput(BattleSystem.instance.NewEnemyAutoPos(GDEItemKeys.Enemy_S2_Pharos_Warrior));
                            break;
                        }
                    case 2:
                        {
                            BattleSystem.DelayInput(BattleSystem.instance.NewEnemyAutoPos(GDEItemKeys.Enemy_S3_Wolf));
                            break;
                        }
                }
                // Refreshes the enemy team's list after the summon request. Returning false skips
                // the original effect.
                BattleSystem.instance.EnemyTeam.UpdateEnemyList();
                return false;
            }
        }

        /// <summary>
        /// Runs at every level. Once the NumToPer value is 70 or lower, the first action of
        /// alternate turns is skill 0. A turn with Turn at 0 sets it to 1 and casts skill 0. On the
        /// next turn Turn drops back to 0 and the rotation runs instead.
        /// </summary>
        [HarmonyPatch(typeof(Boss_Pope_AI))]
        private class PopeAiPatch
        {
            [HarmonyPatch(nameof(Boss_Pope_AI.SkillSelect))]
            [HarmonyPrefix]
            private static bool Prefix(Boss_Pope_AI __instance, int ActionCount, ref Skill __result)
            {
                // First action of a turn. Num rotates 0→1→2→0, casting skills 1, 2 and 3 in turn.
                if (ActionCount == 0)
                {
                    if (Misc.NumToPer(__instance.BChar.GetStat.maxhp, __instance.BChar.HP) <= 70f && __instance.Turn <= 0)
                    {
                        __instance.Turn = 1;
                        __result = __instance.BChar.Skills[0];
                        return false;
                    }
                    if (Misc.NumToPer(__instance.BChar.GetStat.maxhp, __instance.BChar.HP) <= 70f)
                    {
                        __instance.Turn--;
                    }
                    if (__instance.Num == 0)
                    {
                        __instance.Num++;
                        __result = __instance.BChar.Skills[1];
                        return false;
                    }
                    if (__instance.Num == 1)
                    {
                        __instance.Num++;
                        __result = __instance.BChar.Skills[2];
                        return false;
                    }
                    if (__instance.Num == 2)
                    {
                        __instance.Num = 0;
                        __result = __instance.BChar.Skills[3];
                        return false;
                    }
                }
                else if (__instance.Turn == 1)
                {
                    // Later actions in a turn use the same rotation only while Turn is 1, that is,
                    // on turns that opened with skill 0. On other turns they go to the original
                    // AI.
                    if (__instance.Num == 0)
                    {
                        __instance.Num++;
                        __result = __instance.BChar.Skills[1];
                        return false;
                    }
                    if (__instance.Num == 1)
                    {
                        __instance.Num++;
                        __result = __instance.BChar.Skills[2];
                        return false;
                    }
                    if (__instance.Num == 2)
                    {
                        __instance.Num = 0;
                        __result = __instance.BChar.Skills[3];
                        return false;
                    }
                }
                // Reached on a first action only when Num is outside 0–2, and on later actions
                // when Turn is not 1.
                return true;
            }
        }

        /// <summary>
        /// Runs at every level. While any living enemy has the S3_PopeBallon key, the passive's
        /// battle-start effect is skipped and a fixed text line is shown over the boss's head
        /// instead.
        /// </summary>
        [HarmonyPatch(typeof(B_S3_Boss_Pope_P_0))]
        private class BallonPatch
        {
            [HarmonyPatch(nameof(B_S3_Boss_Pope_P_0.BattleStart))]
            [HarmonyPrefix]
            private static bool Prefix(B_S3_Boss_Pope_P_0 __instance)
            {
                bool balloonAlive = false;
                foreach (BattleChar battleChar in BattleSystem.instance.EnemyTeam.AliveChars)
                {
                    if (battleChar.Info.KeyData == "S3_PopeBallon")
                    {
                        balloonAlive = true;
                        break;
                    }
                }
                if (balloonAlive)
                {
                    BattleSystem.DelayInput(BattleText.InstBattleText_Co((__instance.BChar as BattleEnemy).MyUIObject.custom.Head.transform.position, "*滋滋*\n每日防教主小贴士：\n今日你防教主了吗"));
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// From level 15, replaces the king passive's per-frame update. MainAI is cached from the
        /// owner's AI on first use. In phase 1, when no hand card carries S4_King_Ex_0, the
        /// extension is attached to the first hand card and the king gains B_S4_KingWait_C, so the
        /// card is supplied again on a later frame once none carries it.
        /// </summary>
        [HarmonyPatch(typeof(P_King))]
        private class PKingPatch
        {
            [HarmonyPatch(nameof(P_King.FixedUpdate))]
            [HarmonyPrefix]
            private static bool Prefix(P_King __instance)
            {
                if (advancedLevel.Value <= 14)
                {
                    return true;
                }
                new Buff().FixedUpdate();
                if (__instance.MainAI == null)
                {
                    __instance.MainAI = ((__instance.BChar as BattleEnemy).Ai as Ai_King);
                }
                // The Count check keeps Skills[0] from being read from an empty hand.
                if (__instance.MainAI != null && __instance.MainAI.Phase == 1 && BattleSystem.instance.AllyTeam.Skills.Count != 0)
                {
                    bool swordRainSpawned = false;
                    foreach (Skill skill in BattleSystem.instance.AllyTeam.Skills)
                    {
                        if (skill.ExtendedFind("S4_King_Ex_0", true) != null)
                        {
                            swordRainSpawned = true;
                        }
                    }
                    if (!swordRainSpawned)
                    {
                        BattleSystem.instance.AllyTeam.Skills[0].ExtendedAdd(Skill_Extended.DataToExtended(GDEItemKeys.SkillExtended_S4_King_Ex_0));
                        foreach (BattleChar battleChar in BattleSystem.instance.EnemyTeam.AliveChars)
                        {
                            if (battleChar.Info.KeyData == "S4_King_0")
                            {
                                battleChar.BuffAdd("B_S4_KingWait_C", BattleSystem.instance.DummyChar, false, 500, false, -1, false);
                                break;
                            }
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// From level 3, after the phase-two start skill's Del runs, the owner of the clicked skill
        /// gets a minion buff credited to the king.
        /// </summary>
        [HarmonyPatch(typeof(S_S4_King_P2Start))]
        private class TFKPatch2
        {
            [HarmonyPatch(nameof(S_S4_King_P2Start.Del))]
            [HarmonyPostfix]
            private static void Postfix(S_S4_King_P2Start __instance, SkillButton Mybutton)
            {
                if (advancedLevel.Value <= 2)
                {
                    return;
                }
                Mybutton.Myskill.Master.BuffAdd(GDEItemKeys.Buff_B_S4_King_minion_0_0_T, __instance.BChar, false, 0, false, -1, false);
                
            }
        }

        /// <summary>
        /// From level 3, before each HP change, a phase-1 king at 600 HP or below is held at 600
        /// and switched to its half-health state. That means adding the half buff, removing the
        /// wait buff, swapping the sprite, shaking, playing a sound and spawning a sword. The data
        /// prefix sets the king's maxhp to 1200 at normal levels, so 600 is half of it.
        /// </summary>
        [HarmonyPatch(typeof(P_King))]
        private class TFKPatch
        {
            [HarmonyPatch("HPChange")]
            [HarmonyPrefix]
            private static void Prefix(P_King __instance)
            {
                if (advancedLevel.Value <= 2)
                {
                    return;
                }
                if (__instance.MainAI.Phase == 1 && __instance.BChar.HP <= 600)
                {
                    __instance.BChar.Info.Hp = 600;
                    __instance.BChar.BuffAdd(GDEItemKeys.Buff_B_S4_King_P1_Half, __instance.BChar, false, 0, false, -1, false);
                    __instance.BChar.BuffRemove("B_S4_KingWait_C", true);
                    if (__instance.MainAI.Phase == 1)
                    {
                        (__instance.BChar as BattleEnemy).ChangeSprite(((__instance.BChar as BattleEnemy).MyComponent as C_King).Phase_1_2);
                        __instance.BChar.UI.CharShake.ShakeEndbled(50f, 20f, 60);
                        DarkTonic.MasterAudio.MasterAudio.PlaySound("Sword Hitting Metal", 1f, null, 0f, null, null, false, false);
                        // The sword is placed at a fixed world position, and its reference is kept
                        // in KingSwordImage.
                        __instance.KingSwordImage = UnityEngine.Object.Instantiate<UnityEngine.GameObject>(((__instance.BChar as BattleEnemy).MyComponent as C_King).KingSword, new Vector3(-7.19f, 0f, 20.88f), Quaternion.identity);
                    }
                }
            }
        }

        /// <summary>
        /// From level 3, at stage 0 the uncurse scroll is marked identified, with the Find check
        /// avoiding a duplicate key. One scroll is put in the inventory each time StageStart runs
        /// there.
        /// </summary>
        [HarmonyPatch(typeof(FieldSystem))]
        private class FieldSystem_Patch
        {
            [HarmonyPatch("StageStart")]
            [HarmonyPostfix]
            private static void StageStartPostfix()
            {
                if (advancedLevel.Value <= 2)
                {
                    return;
                }
                if (PlayData.TSavedata.StageNum == 0)
                {
                    if (PlayData.TSavedata.IdentifyItems.Find((string x) => x == GDEItemKeys.Item_Scroll_Scroll_Uncurse) == null)
                    {
                        PlayData.TSavedata.IdentifyItems.Add(GDEItemKeys.Item_Scroll_Scroll_Uncurse);
                    }
                    PartyInventory.InvenM.AddNewItem(ItemBase.GetItem(GDEItemKeys.Item_Scroll_Scroll_Uncurse, 1));
                }
            }
        }

        /// <summary>
        /// Replaces the uncurse skill at every level. First, every B_CursedMob buff on living or
        /// vanished enemies runs its Uncurse. Then, in a separate pass after the Buffs lists have
        /// been walked, the six cursed variants are removed, the battle's curse flag is cleared,
        /// one scroll leaves the inventory and the skill's particle is spawned.
        /// </summary>
        [HarmonyPatch(typeof(SkillExtended_UnCurse))]
        private class SniperCurse_Patch
        {
            [HarmonyPatch(nameof(SkillExtended_UnCurse.SkillUseSingle))]
            [HarmonyPrefix]
            private static bool Prefix(SkillExtended_UnCurse __instance)
            {
                Debug.Log("Vanished Char");
                foreach (BattleEnemy battleEnemy in BattleSystem.instance.EnemyTeam.AliveChars_Vanish)
                {
                    foreach (Buff buff in battleEnemy.Buffs)
                    {
                        if (buff is B_CursedMob)
                        {
                            (buff as B_CursedMob).Uncurse();
                        }
                    }
                }
                foreach (BattleEnemy battleEnemy in BattleSystem.instance.EnemyTeam.AliveChars_Vanish)
                {
                    battleEnemy.BuffRemove(GDEItemKeys.Buff_B_CursedMob_0, false);
                    battleEnemy.BuffRemove(GDEItemKeys.Buff_B_CursedMob_1, false);
                    battleEnemy.BuffRemove(GDEItemKeys.Buff_B_CursedMob_2, false);
                    battleEnemy.BuffRemove(GDEItemKeys.Buff_B_CursedMob_3, false);
                    battleEnemy.BuffRemove(GDEItemKeys.Buff_B_CursedMob_4, false);
                    battleEnemy.BuffRemove(GDEItemKeys.Buff_B_CursedMob_5, false);
                }
                BattleSystem.instance.CurseBattle = false;
                PartyInventory.InvenM.DelItem(GDEItemKeys.Item_Scroll_Scroll_Uncurse, 1);
                UnityEngine.Object.Instantiate<UnityEngine.GameObject>(__instance.MySkill.MySkill.Particle);
                return false;
            }
        }

        /// <summary>
        /// From level 4, after a freshly generated map is instantiated, extra battle tiles are
        /// cursed until the stage's target count is reached. Maps from a loaded save and Stage1_1
        /// are left alone.
        /// </summary>
        [HarmonyPatch(typeof(StageSystem))]
        private class Generate_Cursed_Battles_Patch
        {
            [HarmonyPatch("InstantiateIsometric")]
            [HarmonyPostfix]
            private static void InstantiateIsometric(HexMap ___Map)
            {
                if (advancedLevel.Value <= 3)
                {
                    return;
                }
                if (!PlayData.TSavedata.IsLoaded)
                {
                    if (___Map.StageData.Key == GDEItemKeys.Stage_Stage1_1) return;
                    // Battle tiles are Monster-type tiles plus event tiles whose event object has
                    // data and is flagged Monster.
                    List<MapTile> allBattleTiles = ___Map.EventTileList.FindAll((MapTile x) => x.Info.Type is TileTypes.Monster || (x.TileEventObject != null && x.TileEventObject.ObjectData != null && x.TileEventObject.Monster));
                    ogCursedTiles = allBattleTiles.FindAll((MapTile x) => x.Info.Cursed == true);
                    int newCursed = ogCursedTiles.Count;
                    // A target of 1 applies to any stage key not listed below.
                    int targetCursed = 1;
                    switch (___Map.StageData.Key)
                    {
                        case "Stage_Crimson":
                            targetCursed = 1;
                            break;
                        case "Stage1_2":
                        case "Stage2_1":
                            targetCursed = 2;
                            break;
                        case "Stage2_2":
                            targetCursed = 3;
                            break;
                        case "Stage3":
                        case "Stage4":
                            targetCursed = 4;
                            break;
                    }
                    // Shuffling first makes the newly cursed tiles random. For example, Stage3
                    // with one tile already cursed needs three more, so the first three uncursed
                    // tiles in shuffled order are cursed. If the map already has the target count
                    // or more, nothing changes.
                    KnuthShuffle(allBattleTiles);
                    foreach (MapTile tile in allBattleTiles)
                    {
                        if (newCursed >= targetCursed)
                        {
                            break;
                        }
                        if (tile.Info.Cursed == false)
                        {
                            tile.Info.Cursed = true;
                            newCursed++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// There is no HarmonyPostfix attribute; Harmony treats the method as a postfix by its
        /// name. From level 4, on turn 0, every enemy with the life-share passive has its maxhp
        /// bonus moved to the group average.
        /// </summary>
        [HarmonyPatch(typeof(BattleTeam), "MyTurn")]
        private class AverageLifeLinkMaxHpPatch
        {
            private static void Postfix()
            { 
                if (advancedLevel.Value <= 3)
                {
                    return;
                }
                if (BattleSystem.instance != null)
                {
                    if (BattleSystem.instance.TurnNum == 0)
                    {
                        List<float> maxHps = new List<float>();
                        foreach (BattleEnemy battleEnemy in BattleSystem.instance.EnemyList)
                        {
                            if (battleEnemy.BuffFind(GDEItemKeys.Buff_P_Guard_LifeShare, false))
                            {
                                maxHps.Add(battleEnemy.Info.get_stat.maxhp);
                            }
                        }
                        if (maxHps.Count > 0)
                        {
                            // The average is truncated to int. Max HPs of 100, 200 and 301 average
                            // 200.33, which becomes 200, so the bonuses change by +100, 0 and
                            // -101.
                            int hpLinkMax = (int)maxHps.Average();
                            foreach (BattleEnemy battleEnemy in BattleSystem.instance.EnemyList)
                            {
                                if (battleEnemy.BuffFind(GDEItemKeys.Buff_P_Guard_LifeShare, false))
                                {
                                    (battleEnemy.BuffReturn(GDEItemKeys.Buff_P_Guard_LifeShare, false) as PassiveBase).PlusStat.maxhp += hpLinkMax - battleEnemy.Info.get_stat.maxhp;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A second prefix on the uncurse skill, found by its Prefix name. From level 4 it zeroes
        /// the life-share maxhp bonus that the turn-0 averaging added.
        /// </summary>
        [HarmonyPatch(typeof(SkillExtended_UnCurse), nameof(SkillExtended_UnCurse.SkillUseSingle))]
        private class UncurseCardPatch
        {
            private static void Prefix()
            {
                if (advancedLevel.Value <= 3)
                {
                    return;
                }
                foreach (BattleEnemy battleEnemy in BattleSystem.instance.EnemyList)
                {
                    if (battleEnemy.BuffFind(GDEItemKeys.Buff_P_Guard_LifeShare, false))
                    {
                        (battleEnemy.BuffReturn(GDEItemKeys.Buff_P_Guard_LifeShare, false) as PassiveBase).PlusStat.maxhp = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the shared speed rule for both sanctuary golems. The class itself carries no patch
        /// attribute; its nested classes do.
        /// </summary>
        private class SanctuaryGolemAIPatch
        {
            /// <summary>
            /// Returns 99 for the last action, when actionCount equals the number of extra actions,
            /// and 4 + 2 × actionCount before that. With two extra actions, actions 0, 1 and 2 get
            /// 4, 6 and 99.
            /// </summary>
            private static int SanctuaryGolemSpeed(int actionCount, int totalActionNumber)
            {
                int result;
                if (actionCount == totalActionNumber)
                {
                    result = 99;
                }
                else
                {
                    result = 4 + actionCount * 2;
                }
                return result;
            }

            [HarmonyPatch(typeof(AI_S4_Golem))]
            private class GreenGolemPatch
            {
                /// <summary>
                /// From level 4 the golem always picks its first skill.
                /// </summary>
                [HarmonyPatch("SkillSelect")]
                [HarmonyPrefix]
                private static bool SkillSelectPrefix(ref Skill __result, AI_S4_Golem __instance)
                {
                    if(advancedLevel.Value <= 3)
                    {
                        return true;
                    }
                    __result = __instance.BChar.Skills[0];
                    return false;
                }

                [HarmonyPatch("SpeedChange")]
                [HarmonyPrefix]
                private static bool SpeedChangePrefix(ref int __result, Skill skill, int ActionCount, int OriginSpeed, AI_S4_Golem __instance)
                {
                    if (advancedLevel.Value <= 3)
                    {
                        return true;
                    }
                    // The total is the entry count of Info.PlusActCount. A cursed golem, which
                    // Curse_Reward_Patch gives one more entry, therefore reaches 99 one action
                    // later.
                    __result = SanctuaryGolemSpeed(ActionCount, __instance.BChar.Info.PlusActCount.Count);
                    return false;
                }
            }

            [HarmonyPatch(typeof(AI_S4_Golem2))]
            private class YellowGolemPatch
            {
                /// <summary>
                /// Same choice and speed rules as the first golem, applied to the second golem
                /// type.
                /// </summary>
                [HarmonyPatch("SkillSelect")]
                [HarmonyPrefix]
                private static bool SkillSelectPrefix(ref Skill __result, AI_S4_Golem2 __instance)
                {
                    if (advancedLevel.Value <= 3)
                    {
                        return true;
                    }
                    __result = __instance.BChar.Skills[0];
                    return false;
                }

                [HarmonyPatch("SpeedChange")]
                [HarmonyPrefix]
                private static bool SpeedChangePrefix(ref int __result, Skill skill, int ActionCount, int OriginSpeed, AI_S4_Golem2 __instance)
                {
                    if (advancedLevel.Value <= 3)
                    {
                        return true;
                    }
                    __result = SanctuaryGolemSpeed(ActionCount, __instance.BChar.Info.PlusActCount.Count);
                    return false;
                }
            }
        }

        /// <summary>
        /// From level 4 the summoner uses skill 0 on turns 1, 4, 7 … and skill 1 on all other
        /// turns.
        /// </summary>
        [HarmonyPatch(typeof(AI_S4_Summoner))]
        private class SanctuarySummonerAIPatch
        {
            [HarmonyPatch("SkillSelect")]
            [HarmonyPrefix]
            private static bool Prefix(AI_S4_Summoner __instance, ref Skill __result)
            {
                if (advancedLevel.Value < 4)
                {
                    return true;
                }
                if (BattleSystem.instance.TurnNum % 3 == 1)
                {
                    __result = __instance.BChar.Skills[0];
                }
                else
                {
                    __result = __instance.BChar.Skills[1];
                }
                return false;
            }
        }

        /// <summary>
        /// From level 4, replaces the cursed-mob buff's setup with stronger stats, one extra
        /// action, and a reward rolled into the buff's private Itemviews list, which Harmony
        /// injects through the triple-underscore parameter.
        /// </summary>
        [HarmonyPatch(typeof(B_CursedMob))]
        private class Curse_Reward_Patch
        {
            [HarmonyPatch("Init")]
            [HarmonyPrefix]
            private static bool Prefix(B_CursedMob __instance, List<ItemBase> ___Itemviews)
            {
                if (advancedLevel.Value <= 3)
                {
                    return true;
                }

                // BuffStat runs before the bonuses are set. ForceGetStat below then recomputes the
                // owner's stats with the changed values.
                __instance.BuffStat();
                // Max HP rises by 60, plus 10 in stage 5 and 10 more at plus level 2, for at most
                // 80.
                __instance.PlusPerStat.MaxHP += 60;
                if (PlayData.TSavedata.StageNum == 5) __instance.PlusPerStat.MaxHP += 10;
                if (exAdvanced.Value && exLevel.Value >= 2) __instance.PlusPerStat.MaxHP += 10;
                __instance.PlusStat.RES_CC += 10f; //10
                __instance.PlusStat.RES_DEBUFF += 10f; //10
                __instance.PlusStat.RES_DOT += 10f; //10
                // One more PlusActCount entry gives the enemy an extra action.
                __instance.BChar.Info.PlusActCount.Add(1);
                __instance.BChar.Info.ForceGetStat();
                // HP is raised only after ForceGetStat has recomputed the stats with the new
                // bonuses.
                __instance.BChar.Info.Hp += 999;

                // Tiers 1 and 2 roll the tables traced in getRewards, tier 0 gives an uncurse
                // scroll, and tier 3 gives 500 gold. An unlisted key, which getTier returns as -1,
                // rolls the default table.
                switch (getTier(__instance.BChar.Info.KeyData))
                {
                    case 1:
                        getRewards(___Itemviews, 0, 0, 1, 6, 16, 26, 36, 76, 86, 96, 106, 201, 100);
                        break;
                    case 2:
                        // Tier 2 traces as follows. Grade 4 takes rolls 1–19 and grade 3 takes
                        // 20–59. The grade-2 through scroll brackets are empty. Herb takes 60–99,
                        // soda 100–139, barrier 140–159, and 240 gold takes 160–200.
                        getRewards(___Itemviews, 0, 20, 60, 60, 60, 60, 60, 60, 100, 140, 160, 201, 240);
                        break;
                    case 0:
                        ___Itemviews.Add(ItemBase.GetItem(GDEItemKeys.Item_Scroll_Scroll_Uncurse));
                        break;
                    case 3:
                        ___Itemviews.Add(ItemBase.GetItem(GDEItemKeys.Item_Misc_Gold, 500));
                        break;
                    default:  //mod检测敌人
                        // The default table traces as follows. Grade 2 takes rolls 1–4. Grade 1,
                        // cursed grade 1 and grade 0 take five each. The scroll takes 15, and
                        // herb, soda and barrier take five each. 60 gold takes the remaining 151
                        // of 200.
                        getRewards(___Itemviews, 0, 0, 0, 5, 10, 15, 20, 35, 40, 45, 50, 201, 60);
                        break;
                }

                return false;
            }
        }

        /// <summary>
        /// A prefix that replaces the equipment price with a fixed value per ItemClassNum at every
        /// level. The level-5 set is the other set times 1.1, so 600 becomes 660 and 2100 becomes
        /// 2310.
        /// </summary>
        [HarmonyPatch(typeof(Item_Equip))]
        private class AdStorePatch_Equip
        {
            [HarmonyPatch(typeof(Item_Equip), "Price")]
            [HarmonyPrefix]
            private static bool Prefix(ref int __result, Item_Equip __instance)
            {
                if (advancedLevel.Value >= 5)   //10%
                {
                    switch (__instance.ItemClassNum)
                    {
                        case 0:
                            __result = 660;
                            break;
                        case 1:
                            __result = 880;
                            break;
                        case 2:
                            __result = 1320;
                            break;
                        case 3:
                            __result = 1870;
                            break;
                        case 4:
                            __result = 2310;
                            break;
                        default:
                            __result = 1100;
                            break;
                    }
                }
                else      //20%
                {
                    switch (__instance.ItemClassNum)
                    {
                        case 0:
                            __result = 600;
                            break;
                        case 1:
                            __result = 800;
                            break;
                        case 2:
                            __result = 1200;
                            break;
                        case 3:
                            __result = 1700;
                            break;
                        case 4:
                            __result = 2100;
                            break;
                        default:
                            __result = 1000;
                            break;
                    }
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Item_Potions))]
        private class AdStorePatch_Potion
        {
            [HarmonyPatch(nameof(Item_Potions.Price))]
            [HarmonyPostfix]
            private static void Postfix(ref int __result)
            {
                // A postfix, so the game's own price is computed first and then overwritten with
                // the fixed value.
                if (advancedLevel.Value >= 5) //10%
                    __result = 386;
                else //20%
                    __result = 350;
            }
        }

        [HarmonyPatch(typeof(Item_Scroll))]
        private class AdStorePatch_Scroll
        {
            [HarmonyPatch(nameof(Item_Scroll.Price))]
            [HarmonyPostfix]
            private static void Postfix(ref int __result)
            {
                if (advancedLevel.Value >= 5) //10%
                    __result = 165;
                else //20%
                    __result = 150;
            }
        }

        [HarmonyPatch(typeof(Item_Active))]
        private class AdStorePatch_Active
        {
            [HarmonyPatch(nameof(Item_Active.Price))]
            [HarmonyPostfix]
            private static void Postfix(ref int __result)
            {
                if (advancedLevel.Value >= 5) //10%
                    __result = 1100;
                else //20%
                    __result = 1000;
            }
        }

        /// <summary>
        /// From level 5, a store relic costs 990 plus 180 per relic already bought from the store,
        /// so a third purchase costs 1350. Relics outside the store are priced at 990.
        /// </summary>
        [HarmonyPatch(typeof(Item_Passive))]
        private class AdStorePatch_Relic
        {
            [HarmonyPatch(nameof(Item_Passive.Price))]
            [HarmonyPrefix]
            private static bool Prefix(ref int __result, Item_Passive __instance)
            {
                if (advancedLevel.Value <= 4)
                {
                    return true;
                }
                if (__instance.Store)
                {
                    __result = PlayData.TSavedata.StorePassiveBuyNum * 180 + 990;
                }
                else
                {
                    __result = 990;
                }
                return false;
            }
        }

        /// <summary>
        /// From level 5, replaces the Midas scroll use. The listed item keys and special actives
        /// are not converted into gold, but the scroll is still spent.
        /// </summary>
        [HarmonyPatch(typeof(UI_Midas))]
        private class MidasScrollPatch
        {
            [HarmonyPatch(nameof(UI_Midas.ItemUse))]
            [HarmonyPrefix]
            private static bool Prefix(ItemObject select, UI_Midas __instance)
            {
                if (advancedLevel.Value <= 4)
                {
                    return true;
                }
                if (select.Item.itemkey != GDEItemKeys.Item_Active_LucysNecklace && select.Item.itemkey != GDEItemKeys.Item_Active_LucysNecklace2 && select.Item.itemkey != GDEItemKeys.Item_Active_LucysNecklace3 && select.Item.itemkey != GDEItemKeys.Item_Active_LucysNecklace4 && select.Item.itemkey != GDEItemKeys.Item_Scroll_Scroll_Midas && select.Item.itemkey != GDEItemKeys.Item_Consume_Ilya_PassiveConsume && (!(select.Item is Item_Active) || !(select.Item as Item_Active).Data.Special))
                {
                    select.Item.MyManager.DelItem(select.Item, 1);
                    // Gold is the item's price × 0.8 / 1.1, truncated, plus 1. Prices at these
                    // levels carry the 1.1 markup from the store patches, so this comes to about
                    // 80 percent of the unmarked price, for example about 481 for a 660 item.
                    int gold = (int)(select.Item.Price() * 0.8 / 1.1) + 1;
                    InventoryManager.Reward(ItemBase.GetItem(GDEItemKeys.Item_Misc_Gold, gold));
                }
                // The sound, closing the UI, consuming and flagging the scroll, its use effect and
                // the equipment refresh all run whether or not an item was converted.
                DarkTonic.MasterAudio.MasterAudio.PlaySound("Midas", 1f, null, 0f, null, null, false, false);
                __instance.SelfDestroy();
                __instance.UseItem.MyManager.DelItem(__instance.UseItem, 1);
                (__instance.UseItem as Item_Scroll).Debug = true;
                Scrolls.Scroll_UseDefult.ScrollUseEffect(__instance.UseItem.GetName, __instance.UseItem.itemkey);
                if (FieldSystem.instance != null)
                {
                    foreach (AllyWindow allyWindow in FieldSystem.instance.PartyWindow)
                    {
                        allyWindow.EquipUpdate();
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// From level 6, runs after every BattleTeam.Update. In stage 5 each living enemy outside
        /// orStage4 gets B_S4_4th_C, and the BuffFind check keeps it to one application per enemy.
        /// </summary>
        [HarmonyPatch(typeof(BattleTeam))]
        private class BuffPatch
        {
            [HarmonyPatch("Update")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (advancedLevel.Value <= 5)
                {
                    return;
                }
                if (BattleSystem.instance != null)
                {
                    if (PlayData.TSavedata.StageNum == 5)
                    {
                        foreach (BattleChar battleChar in BattleSystem.instance.EnemyTeam.AliveChars)
                        {
                            if (!orStage4.Contains(battleChar.Info.KeyData) && !battleChar.BuffFind("B_S4_4th_C", false))
                            {
                                battleChar.BuffAdd("B_S4_4th_C", BattleSystem.instance.DummyChar, false, 500, false, -1, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the campfire UI setup at every level. Healing and camp hooks run once per camp
        /// through the Healed flag. Necklace charging and button setup run on every Init call.
        /// </summary>
        [HarmonyPatch(typeof(CampUI))]
        private class AdCampFirePatch
        {
            [HarmonyPatch("Init")]
            [HarmonyPrefix]
            private static bool Prefix(CampUI __instance, Camp Sc)
            {
                __instance.MainCampScript = Sc;
                bool enforcePending = true;
                if (!__instance.MainCampScript.Healed)
                {	
                    __instance.MainCampScript.Healed = true;
                    foreach (Character character in PlayData.TSavedata.Party)
                    {
                        bool revived = false;
                        if (character.Incapacitated)
                        {
                            // Revival happens only at levels 0 to 6. From level 7 a downed member
                            // stays incapacitated, and only the log line is written.
                            if (advancedLevel.Value <= 6 && advancedLevel.Value >= 0)
                            {
                                character.Incapacitated = false;
                                character.Hp = 1;
                                revived = true;
                                // A revived member starts at 1 HP plus 18 percent of max HP on
                                // difficulty 0, or plus 10 percent on difficulty 2. On difficulty
                                // 1 the member gets the 60 percent heal below instead. A downed
                                // member with 100 max HP on difficulty 0 comes back at 1 + 18 =
                                // 19.
                                if (SaveManager.NowData.GameOptions.Difficulty == 0)
                                {
                                    character.HealHP((int)Misc.PerToNum(character.get_stat.maxhp, 18f), true);
                                }
                                else if (SaveManager.NowData.GameOptions.Difficulty == 2)
                                {
                                    character.HealHP((int)Misc.PerToNum(character.get_stat.maxhp, 10f), true);
                                }
                            }
                            else
                            {
                                Debug.Log("Campfire still working.");
                            }
                        }
                        // The regular heal is 20 percent on difficulty 2 and 35 percent on other
                        // difficulties except 1, both skipped for a member revived this camp.
                        // Difficulty 1 heals 60 percent, even after a revival.
                        if (SaveManager.NowData.GameOptions.Difficulty == 2)
                        {
                                if (!revived)
                                {
                                    character.HealHP((int)Misc.PerToNum(character.get_stat.maxhp, 20f), true);
                                }
                        }
                        else if (SaveManager.NowData.GameOptions.Difficulty == 1)
                        {
                            character.HealHP((int)Misc.PerToNum(character.get_stat.maxhp, 60f), true);
                        }
                        else if (!revived)
                        {
                            character.HealHP((int)Misc.PerToNum(character.get_stat.maxhp, 35f), true);
                        }
                        // The enforce window opens once per camp, at the first party member, from
                        // level 12 in stages above 2. The & does not short-circuit, but it gives
                        // the same result here.
                        if(advancedLevel.Value >= 12 & enforcePending && PlayData.TSavedata.StageNum > 2)
                        {
                            UIManager.InstantiateActive(UIManager.inst.EnforceUI).GetComponent<UI_Enforce>().Init(true, null, 2);
                            enforcePending = false;
                        }
                        // Camp hooks run for the character's passive and for each equipped item
                        // whose script implements IP_CampFire. After all members, equipment in the
                        // shared inventory gets the same treatment.
                        if (character.Passive != null)
                        {
                            IP_CampFire ip_CampFire = character.Passive as IP_CampFire;
                            if (ip_CampFire != null)
                            {
                                ip_CampFire.Camp();
                            }
                        }
                        foreach (ItemBase itemBase in character.Equip)
                        {
                            if (itemBase != null)
                            {
                                IP_CampFire ip_CampFire = (itemBase as Item_Equip).ItemScript as IP_CampFire;
                                if (ip_CampFire != null)
                                {
                                    ip_CampFire.Camp();
                                }
                            }
                        }
                    }
                    foreach (ItemBase itemBase in PlayData.TSavedata.Inventory)
                    {
                        if (itemBase is Item_Equip)
                        {
                            IP_CampFire ip_CampFire = (itemBase as Item_Equip).ItemScript as IP_CampFire;
                            if (ip_CampFire != null)
                            {
                                ip_CampFire.Camp();
                            }
                        }
                    }
                }
                // Outside difficulty 2, each held necklace gains one charge on every Init call,
                // not only on the first.
                if (SaveManager.Difficalty != 2)
                {
                    foreach (ItemBase itemBase in PartyInventory.InvenM.InventoryItems)
                    {
                        if (itemBase != null && (itemBase.itemkey == GDEItemKeys.Item_Active_LucysNecklace || itemBase.itemkey == GDEItemKeys.Item_Active_LucysNecklace2 || itemBase.itemkey == GDEItemKeys.Item_Active_LucysNecklace3 || itemBase.itemkey == GDEItemKeys.Item_Active_LucysNecklace4))
                        {
                            (itemBase as Item_Active).ChargeNow++;
                        }
                    }
                }
                // Stages 1 and 3 show the add-member button unless the special rule forbids new
                // members. Casual mode allows a free add while the party has at most 2 or 3
                // members respectively, and Enforce is set there as well.
                if (PlayData.TSavedata.StageNum == 1 || PlayData.TSavedata.StageNum == 3)
                {
                    if (PlayData.TSavedata.SpRule == null || !PlayData.TSavedata.SpRule.RuleChange.CantNewPartymember)
                    {
                        if (SaveManager.NowData.GameOptions.CasualMode)
                        {
                            if (PlayData.TSavedata.StageNum == 1 && PlayData.TSavedata.Party.Count <= 2)
                            {
                                __instance.MainCampScript.CasualPartyAdd = true;
                            }
                            else if (PlayData.TSavedata.StageNum == 3 && PlayData.TSavedata.Party.Count <= 3)
                            {
                                __instance.MainCampScript.CasualPartyAdd = true;
                            }
                        }
                        __instance.Button_AddParty.gameObject.SetActive(true);
                    }
                    else
                    {
                        __instance.Button_AddParty.gameObject.SetActive(false);
                    }
                    //enforce advanced campfire usable
                    __instance.MainCampScript.Enforce = true;
                }
                else
                {
                    __instance.Button_AddParty.gameObject.SetActive(false);
                    __instance.Button_Enforce.gameObject.SetActive(true);
                }
                // Turning the layout off, back on and laying it out again forces the buttons to be
                // repositioned after their visibility changed.
                __instance.VerticalLayout.enabled = false;
                __instance.VerticalLayout.SetLayoutVertical();
                __instance.VerticalLayout.enabled = true;
                return false;
            }
        }

        /// <summary>
        /// From level 10, after the starting party is applied in stage 0, the cursed skill key is
        /// added to the save's LucySkills list.
        /// </summary>
        [HarmonyPatch(typeof(StartPartySelect))]
        private class StartPartyPatch
        {
            [HarmonyPatch(nameof(StartPartySelect.Apply))]
            [HarmonyPostfix]
            private static void Postfix(StartPartySelect __instance)
            {
                if(PlayData.TSavedata.StageNum == 0)
                {
                    if (advancedLevel.Value < 10)
                    {
                        return;
                    }                
                    PlayData.TSavedata.LucySkills.Add("S_LucyCurse_Late_C");
                }
            }
        }

        /// <summary>
        /// From level 13, after the hand-turn check on turn 0, allies receive B_RemialPaint_C,
        /// whose tick value B_RemialPaintPatch sets. At plus level 5 the fog turn is also lowered
        /// by one while it is above 4.
        /// </summary>
        [HarmonyPatch(typeof(BattleTeam))]
        private class BattleStartPatch
        {
            [HarmonyPatch("HandTurnCheck")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (advancedLevel.Value <= 12)
                {
                    return;
                }
                if (BattleSystem.instance != null)
                {
                    if (BattleSystem.instance.TurnNum == 0)
                    {
                        if(exAdvanced.Value && exLevel.Value >= 5 && BattleSystem.instance.FogTurn > 4) BattleSystem.instance.FogTurn--;
                        int allyCount = BattleSystem.instance.AllyTeam.AliveChars.Count;
                        // A lone ally gets the buff unless it is the Phoenix character, is already
                        // painted, carries B_Control_4_T, or is at 40 percent HP or less.
                        if (allyCount == 1)
                        {
                            foreach (BattleChar battleChar in BattleSystem.instance.AllyTeam.AliveChars)
                            {
                                if ((battleChar.Info.GetData as GDECharacterData).Key != "Phoenix" && !battleChar.BuffFind("B_RemialPaint_C", false) && !battleChar.BuffFind("B_RemialPaint", false) && !battleChar.BuffFind("B_Control_4_T", false) && battleChar.HP > battleChar.GetStat.maxhp * 0.4f)
                                {
                                    battleChar.BuffAdd("B_RemialPaint_C", BattleSystem.instance.DummyChar, false, 0, false, 1, false);
                                }
                            }
                            return;
                        }

                        // Range(0, 5) gives 0 to 4. A 4 (one in five) paints everyone above 45
                        // percent HP, a 3 (one in five) paints two random allies, and 0 to 2
                        // (three in five) paints all but one random ally. Every case still skips
                        // allies at or under the HP limit and allies already painted.
                        switch (UnityEngine.Random.Range(0, 5))
                        {
                            case 4: //all get Palette
                                foreach (BattleChar battleChar in BattleSystem.instance.AllyTeam.AliveChars)
                                {
                                    if (!battleChar.BuffFind("B_RemialPaint_C", false) && (battleChar.HP > battleChar.GetStat.maxhp * 0.45f))
                                    {
                                        battleChar.BuffAdd("B_RemialPaint_C", BattleSystem.instance.DummyChar, false, 0, false, 1, false);
                                    }
                                }
                                break;
                            case 3: //only two chars
                                // get2num draws from the same positions that i2 counts, so the
                                // chosen indices line up with the AliveChars order. With four
                                // allies and picks 1 and 3, only the second and fourth allies are
                                // eligible.
                                System.Collections.ArrayList chosen = get2num(allyCount);
                                int i2 = 0;
                                foreach (BattleChar battleChar in BattleSystem.instance.AllyTeam.AliveChars)
                                {
                                    if (chosen.Contains(i2) && !battleChar.BuffFind("B_RemialPaint_C", false) && (battleChar.HP > battleChar.GetStat.maxhp * 0.4f))
                                    {
                                        battleChar.BuffAdd("B_RemialPaint_C", BattleSystem.instance.DummyChar, false, 0, false, 1, false);
                                    }
                                    i2++;
                                }
                                break;
                            default://get some
                                // With three allies and randNum 0, the first ally is left out and
                                // the other two are checked.
                                int randNum = UnityEngine.Random.Range(0, BattleSystem.instance.AllyTeam.AliveChars.Count);
                                int i = 0;
                                foreach (BattleChar battleChar in BattleSystem.instance.AllyTeam.AliveChars)
                                {
                                    if (i != randNum && !battleChar.BuffFind("B_RemialPaint_C", false) && (battleChar.HP > battleChar.GetStat.maxhp * 0.4f))
                                    {
                                        battleChar.BuffAdd("B_RemialPaint_C", BattleSystem.instance.DummyChar, false, 0, false, 1, false);
                                    }
                                    i++;
                                }
                                break;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Runs every frame. While HP is above 20 percent of max, PlusDamageTick is set to about 16
        /// percent of max HP; at or below that it is zero. At 100 max HP, 21 HP gives about 16 and
        /// 20 HP gives none.
        /// </summary>
        [HarmonyPatch(typeof(B_RemialPaint))]
        private class B_RemialPaintPatch
        {
            [HarmonyPatch("FixedUpdate")]
            [HarmonyPostfix]
            private static void Postfix(B_RemialPaint __instance)
            {
                if (__instance.BChar.HP > __instance.BChar.GetStat.maxhp * 0.2f)
                {
                    __instance.PlusDamageTick = (int)(__instance.BChar.GetStat.maxhp * 0.16f);
                }
                else
                {
                    __instance.PlusDamageTick = 0;
                }
            }
        }

        /// <summary>
        /// From level 14, the time trial in the two listed queues uses 115 as its timer, overriding
        /// the game's result.
        /// </summary>
        [HarmonyPatch(typeof(EventBattle_TrialofTime), nameof(EventBattle_TrialofTime.SetTimer))]
        private class FixedTrialofTime
        {
            [HarmonyPostfix]
            private static void Postfix(ref float __result)
            {
                if (advancedLevel.Value <= 13)
                {
                    return;
                }
                if (BattleSystem.instance.MainQueueData.Key == "Queue_MBoss2_0" || BattleSystem.instance.MainQueueData.Key == "Queue_S2_Joker")
                {
                    __result = 115;
                }
            }
        }

        /// <summary>
        /// When the popcorn enemy uses this skill, each ally loses the two boss debuffs and the
        /// pope debuff. Any cast skill carrying the pope's extension is wasted and dropped.
        /// </summary>
        [HarmonyPatch(typeof(Extended_Prime_S_3))]
        private class DiscardTopPatch
        {
            [HarmonyPatch(nameof(Extended_Prime_S_3.SkillUseSingle))]
            [HarmonyPostfix]
            private static void Postfix(Extended_Prime_S_3 __instance) 
            {
                if (__instance.BChar.Info.KeyData == "S2_PopcornGirlC")
                {
                    foreach (BattleChar battleChar in BattleSystem.instance.AllyTeam.Chars)
                    {
                        if (battleChar.BuffFind("B_S2_Mainboss_1_LeftDebuff", false))
                        {
                            battleChar.BuffRemove("B_S2_Mainboss_1_LeftDebuff", true);
                        }
                        if (battleChar.BuffFind("B_S2_Mainboss_1_RightDebuf", false))
                        {
                            battleChar.BuffRemove("B_S2_Mainboss_1_RightDebuf", true);
                        }
                        if (battleChar.BuffFind("B_S3_Pope_P_2", false))
                        {
                            // Removal is called four times in a row for the same key.
                            battleChar.BuffRemove("B_S3_Pope_P_2", true);
                            battleChar.BuffRemove("B_S3_Pope_P_2", true);
                            battleChar.BuffRemove("B_S3_Pope_P_2", true);
                            battleChar.BuffRemove("B_S3_Pope_P_2", true);
                        }
                        if (BattleSystem.instance.CastSkills.Count > 0)
                        {
                            for (int i = 0; i < BattleSystem.instance.CastSkills.Count; i++)
                            {
                                if (BattleSystem.instance.CastSkills[i].skill.ExtendedFind("Skill_Extended_B_S3_Boss_Pope_P_0_2", true) != null)
                                {
                                    BattleSystem.instance.ActWindow.CastingWaste(BattleSystem.instance.CastSkills[i].skill);
                                    // The i-- after RemoveAt keeps the index on the element that
                                    // slid into the removed slot, so adjacent matches are not
                                    // skipped.
                                    BattleSystem.instance.CastSkills.RemoveAt(i--);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// From level 15, outside stage 0, a random-event object rebuilds its list and opens a
        /// selection: 3 options when the Sign passive item is owned, 1 otherwise. The object is
        /// then spent, and its tile's Eventend is reset to false.
        /// </summary>
        [HarmonyPatch(typeof(RandomEventObject))]
        private class EventPatch
        {
            [HarmonyPatch("Event")]
            [HarmonyPrefix]
            private static bool Prefix(RandomEventObject __instance)
            {
                if (advancedLevel.Value < 15 || PlayData.TSavedata.StageNum == 0)
                {
                    return true;
                }
                // The null check and Clear run before EventList is replaced by the list from
                // GetEventList.
                if (__instance.EventList == null)
                {
                    __instance.EventList = new List<string>();
                }
                __instance.EventList.Clear();
                __instance.EventList = FieldEventSelect.GetEventList(false, null);
                if (PlayData.TSavedata.Passive_Itembase.Find((ItemBase a) => a != null && a.itemkey == GDEItemKeys.Item_Passive_Sign) != null)
                {
                    FieldEventSelect.FieldEventSelectOpen(__instance.EventList.Random<string>(3), __instance.MyEventObj, __instance.gameObject, false);
                }
                else
                {
                    FieldEventSelect.FieldEventSelectOpen(__instance.EventList.Random<string>(1), __instance.MyEventObj, __instance.gameObject, false);
                }
                __instance.MyEventObj.Useless();
                __instance.MyEventObj.Tile.Info.Type.Eventend = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(FieldEventSelect))]
        private class EventPatch_Reroll 
        {
            [HarmonyPatch("Reroll")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins)
            {
                List<CodeInstruction> r = ins.ToList();
                // Read once, when PatchAll applies this transpiler in Awake. A later change to the
                // level does not affect this rewrite until the patch is applied again.
                if (advancedLevel.Value >= 15)
                {
                    // Overwrites the opcode of the instruction at index 78 with a load of the
                    // constant 1 and leaves its operand as it is. The index refers to the IL of
                    // the game's Reroll method.
                    r[78].opcode = OpCodes.Ldc_I4_1;
                }
                return r.AsEnumerable();
            }
        }

        [HarmonyPatch(typeof(PlayData))]
        private class InventoryPatch
        {
            [HarmonyPatch("init")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> ins)
            {
                List<CodeInstruction> r = ins.ToList();
                // The level is read once, when PatchAll applies this transpiler, as with the
                // reroll transpiler. At level 9 and up, the instruction at index 269 becomes a
                // load of the constant 3. At level 16 and up, the operand of the instruction at
                // index 139 becomes 15 while its opcode stays the same.
                if (advancedLevel.Value >= 9)
                {
                    r[269].opcode = OpCodes.Ldc_I4_3;
                }
                if (advancedLevel.Value >= 16) r[139].operand = 15;
                return r.AsEnumerable();
            }
        }

        /// <summary>
        /// A postfix on MyTurn, picked by its name since there is no HarmonyPostfix attribute. From
        /// level 8, each call gives one random living enemy that lacks B_Healhot that buff, except
        /// in boss battles of stages 0 and 1.
        /// </summary>
        [HarmonyPatch(typeof(BattleTeam))]
        private class BattleTeamPatch
        {
            [HarmonyPatch("MyTurn")]
            private static void Postfix()
            {
                if (advancedLevel.Value < 8)
                {
                    return;
                }
                if (BattleSystem.instance != null)
                {
                    var addHealhot = true;
                    if (BattleSystem.instance.BossBattle && PlayData.TSavedata.StageNum <= 1)
                    {
                        addHealhot = false;
                    }
                    if (addHealhot)
                    {
                        var withoutHealhot = new List<int>();
                        var i = 0;
                        // withoutHealhot stores positions in AliveChars, and the second loop walks
                        // the same list to reach the chosen position. If only positions 0 and 2
                        // lack the buff and the draw lands on 2, the third enemy gets it.
                        foreach (BattleChar battleChar in BattleSystem.instance.EnemyTeam.AliveChars)
                        {
                            if (!battleChar.BuffFind("B_Healhot", false))
                            {
                                withoutHealhot.Add(i);
                            }
                            i++;
                        }
                        if (withoutHealhot.Count != 0)
                        {
                            var j = 0; 
                            var target = withoutHealhot[UnityEngine.Random.Range(0, withoutHealhot.Count)];
                            foreach (BattleChar battleChar in BattleSystem.instance.EnemyTeam.AliveChars)
                            {
                                if (j == target)
                                {
                                    battleChar.BuffAdd("B_Healhot", BattleSystem.instance.DummyChar, false);
                                    break;
                                }
                                j++;
                            }
                        }
                    }
                    // On turn 0 below level 19 this return also ends the call before the fog-turn
                    // block below.
                    if (BattleSystem.instance.TurnNum == 0)
                    {
                        if(advancedLevel.Value < 19)
                        {
                            return;
                        }
                        foreach (BattleChar item in BattleSystem.instance.AllyTeam.AliveChars)
                        {
                            // Level 19 gives B_CurseToken_1, and level 20 gives B_CurseToken_2
                            // instead. The BuffFind checks stop repeats if the method runs again
                            // on turn 0.
                            if(advancedLevel.Value == 19)
                            {
                                if(!item.BuffFind("B_CurseToken_1", false))
                                {
                                    item.BuffAdd("B_CurseToken_1", BattleSystem.instance.DummyChar, false);
                                }
                            }
                            else
                            {
                                if (!item.BuffFind("B_CurseToken_2", false))
                                {
                                    item.BuffAdd("B_CurseToken_2", BattleSystem.instance.DummyChar, false);
                                }
                            }
                            if (exAdvanced.Value && exLevel.Value >= 3)
                            {
                                if (!item.BuffFind("B_exCursed_1", false))
                                    item.BuffAdd("B_exCursed_1", BattleSystem.instance.DummyChar, false);
                            }
                        }
                    }
                    // At plus level 4, once the turn number reaches FogTurn, every living ally
                    // gets B_S4_Guard_0_0_T on each call from then on.
                    if (exAdvanced.Value && exLevel.Value >= 4)
                    { 
                        if(BattleSystem.instance.TurnNum >= BattleSystem.instance.FogTurn)
                        {
                            foreach (BattleChar battleChar in BattleSystem.instance.AllyTeam.AliveChars)
                            {
                                battleChar.BuffAdd("B_S4_Guard_0_0_T", BattleSystem.instance.DummyChar, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// At every level, on turn 0 the uncurse skill is taken out of the ally hand and passed
        /// back through AllyTeam.Add with its second argument set to true.
        /// </summary>
        [HarmonyPatch(typeof(BattleTeam))]
        private class Move_Uncurse_Card_Patch
        {
            [HarmonyPatch("MyTurn")]
            [HarmonyPostfix]
            private static void MyTurnPostfix()
            {
                if (BattleSystem.instance != null)
                {
                    if (BattleSystem.instance.TurnNum == 0)
                    {
                        Skill skill = BattleSystem.instance.AllyTeam.Skills.Find((Skill x) => x.MySkill.KeyID == GDEItemKeys.Skill_S_UnCurse);
                        if (skill != null)
                        {
                            BattleSystem.instance.AllyTeam.Skills.Remove(skill);
                            BattleSystem.instance.AllyTeam.Add(skill, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After B_Reaper_3 initializes, its MaxHP per-stat is set to -5 and its damage to -10 plus
        /// 15 per stack beyond the first: 1 stack gives -10, 2 stacks give 5, and 3 stacks give 20.
        /// </summary>
        [HarmonyPatch(typeof(B_Reaper_3))]
        private class ReaperBuffPatch
        {
            [HarmonyPatch(typeof(B_Reaper_3), "Init")]
            [HarmonyPostfix]
            private static void Postfix(B_Reaper_3 __instance)
            {
                __instance.PlusPerStat.MaxHP = -5;
                __instance.PlusPerStat.Damage = (-10) + ((__instance.StackNum - 1) * 15);
            }
        }

        /// <summary>
        /// A postfix on the base Buff.Init, so it runs for every buff whose Init reaches the base
        /// method. The key filter returns early for all but three keys.
        /// </summary>
        [HarmonyPatch(typeof(Buff))]
        private class BuffInitPatch
        {
            [HarmonyPatch(typeof(Buff), "Init")]
            [HarmonyPostfix]
            private static void Postfix(Buff __instance)
            {
                if (__instance.BuffData.Key != "B_Golem_S_0_C" && __instance.BuffData.Key != "B_S4_KingWait_C" && __instance.BuffData.Key != "B_LucyTrick")
                {
                    return;
                }
                if (advancedLevel.Value >= 3 && __instance.BuffData.Key == "B_Golem_S_0_C")
                {
                    // The golem buff scales by stack count: at 3 stacks it gives 18 Damage, -9
                    // DMGTaken and -6 HIT_CC.
                    __instance.PlusPerStat.Damage = 6*__instance.StackNum;
                    __instance.PlusStat.DMGTaken = -3*__instance.StackNum;
                    __instance.PlusStat.HIT_CC = -2*__instance.StackNum;
                }
                if (advancedLevel.Value >= 3 && __instance.BuffData.Key == "B_S4_KingWait_C")
                {
                    // The king wait buff at 2 stacks gives -4 DMGTaken, -4 crihit and +4 hit.
                    __instance.PlusStat.DMGTaken = -2*__instance.StackNum;
                    __instance.PlusStat.crihit = -2*__instance.StackNum;
                    __instance.PlusStat.hit = 2*__instance.StackNum;
                }
            } 
        }

        /// <summary>
        /// Replaces Init at every level. The speed bonus of 1 is set before BuffStat, so the stat
        /// refresh includes it.
        /// </summary>
        [HarmonyPatch(typeof(Scrolls.Scroll_Quick_Buff))]
        private class ScrollQuickPatch
        {
            [HarmonyPatch("Init")]
            [HarmonyPrefix]
            private static bool Prefix(Scrolls.Scroll_Quick_Buff __instance)
            {
                __instance.PlusStat.spd = 1;
                __instance.BuffStat();
                return false;
            }
        }

        /// <summary>
        /// From level 6, while any living enemy has the MBoss2_1 key, both methods defer to the
        /// original. With none alive, FixedUpdate keeps adding Extended_Mboss2_Skill_P to every
        /// hand card except the debug skill, LucySkill-category skills and cards that already have
        /// it, and Turn is skipped.
        /// </summary>
        [HarmonyPatch(typeof(B_MBoss2_1_P))]
        private class TimeEffect
        {
            [HarmonyPatch(nameof(B_MBoss2_1_P.FixedUpdate))]
            [HarmonyPrefix]
            private static bool FixedUpdatePrefix(B_MBoss2_1_P __instance)
            {
                if (advancedLevel.Value < 6)
                {
                    return true;
                }
                foreach (BattleChar battleChar in BattleSystem.instance.EnemyTeam.AliveChars)
                {
                    if (battleChar.Info.KeyData == "MBoss2_1")
                    {
                        return true;
                    }
                }
                new Buff().FixedUpdate();
                foreach (Skill skill in __instance.BChar.BattleInfo.AllyTeam.Skills)
                {
                    if (skill.MySkill.KeyID != GDEItemKeys.Skill_S_DebugSkill && skill.MySkill.Category.Key != GDEItemKeys.SkillCategory_LucySkill && skill.ExtendedFind("Extended_Mboss2_Skill_P", true) == null)
                    {
                        skill.ExtendedAdd(new Extended_Mboss2_Skill_P());
                    }
                }
                return false;
            }

            [HarmonyPatch(nameof(B_MBoss2_1_P.Turn))]
            [HarmonyPrefix]
            private static bool TurnPrefix()
            {
                if (advancedLevel.Value < 6)
                {
                    return true;
                }
                foreach (BattleChar battleChar in BattleSystem.instance.EnemyTeam.AliveChars)
                {
                    if (battleChar.Info.KeyData == "MBoss2_1")
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
