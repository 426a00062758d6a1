// Stand-in for Chrono Ark's game data (GameDataEditor): the data manager that holds the loaded
// JSON, its Json reader and writer (handed on to Newtonsoft.Json), the item keys, and the data
// classes that read their entry from the loaded data.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GameDataEditor
{
    public class GDEDataManager
    {
        public static Dictionary<string, object> DataDictionary = new Dictionary<string, object>();

        public static bool InitFromText(string dataString)
        {
            DataDictionary = Json.Deserialize(dataString) as Dictionary<string, object>;
            return DataDictionary != null;
        }

        internal static T Field<T>(string key, string field)
        {
            Dictionary<string, object> entry = key != null && DataDictionary.TryGetValue(key, out object found) ? found as Dictionary<string, object> : null;
            return entry != null && entry.TryGetValue(field, out object value) && value != null ? (T)System.Convert.ChangeType(value, typeof(T)) : default(T);
        }
    }

    public static class Json
    {
        public static object Deserialize(string json)
        {
            return ToObject(JToken.ReadFrom(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None }));
        }

        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        private static object ToObject(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToObject(p.Value));
                case JTokenType.Array:
                    return token.Select(ToObject).ToList();
                case JTokenType.Integer:
                    return token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Null:
                    return null;
                default:
                    return token.Value<string>();
            }
        }
    }

    public class GDESkillData
    {
        public string Key { get; }
        public string KeyID => Key;
        public bool Disposable { get; }
        public string User { get; }
        public int UseAp { get; }
        public GameObject Particle { get; }
        public GDESkillCategoryData Category { get; }

        public GDESkillData(string key)
        {
            Key = key;
            Disposable = GDEDataManager.Field<bool>(key, "Disposable");
            User = GDEDataManager.Field<string>(key, "User");
            UseAp = GDEDataManager.Field<int>(key, "UseAp");
            Particle = new GameObject(key + "_Particle");
            Category = new GDESkillCategoryData(GDEDataManager.Field<string>(key, "Category"));
        }
    }

    public class GDESkillCategoryData
    {
        public string Key { get; }

        public GDESkillCategoryData(string key)
        {
            Key = key;
        }
    }

    public class GDECharacterData
    {
        public string Key { get; }

        public GDECharacterData(string key)
        {
            Key = key;
        }
    }

    public class GDEBuffData
    {
        public string Key { get; }

        public GDEBuffData(string key)
        {
            Key = key;
        }
    }

    public class GDEStageData
    {
        public string Key { get; }

        public GDEStageData(string key)
        {
            Key = key;
        }
    }

    public class GDEEnemyQueueData
    {
        public string Key { get; }

        public GDEEnemyQueueData(string key)
        {
            Key = key;
        }
    }

    public class GDEItem_ActiveData
    {
        public string Key { get; }
        public bool Special { get; }

        public GDEItem_ActiveData(string key)
        {
            Key = key;
            Special = GDEDataManager.Field<bool>(key, "Special");
        }
    }

    public static class GDEItemKeys
    {
        public static string Buff_B_CursedMob_0 = "B_CursedMob_0";
        public static string Buff_B_CursedMob_1 = "B_CursedMob_1";
        public static string Buff_B_CursedMob_2 = "B_CursedMob_2";
        public static string Buff_B_CursedMob_3 = "B_CursedMob_3";
        public static string Buff_B_CursedMob_4 = "B_CursedMob_4";
        public static string Buff_B_CursedMob_5 = "B_CursedMob_5";
        public static string Buff_B_S4_King_P1_Half = "B_S4_King_P1_Half";
        public static string Buff_B_S4_King_minion_0_0_T = "B_S4_King_minion_0_0_T";
        public static string Buff_P_Guard_LifeShare = "P_Guard_LifeShare";
        public static string EnemyQueue_Queue_MBoss2_0_Summons = "Queue_MBoss2_0_Summons";
        public static string Enemy_S1_Carpenterdoll = "S1_Carpenterdoll";
        public static string Enemy_S2_Horse = "S2_Horse";
        public static string Enemy_S2_PharosWitch = "S2_PharosWitch";
        public static string Enemy_S2_Pharos_Mage = "S2_Pharos_Mage";
        public static string Enemy_S2_Pharos_Warrior = "S2_Pharos_Warrior";
        public static string Enemy_S2_Pierrot_Axe = "S2_Pierrot_Axe";
        public static string Enemy_S3_Deathbringer = "S3_Deathbringer";
        public static string Enemy_S3_Fugitive = "S3_Fugitive";
        public static string Enemy_S3_Pharos_Assassin = "S3_Pharos_Assassin";
        public static string Enemy_S3_Pharos_HighPriest = "S3_Pharos_HighPriest";
        public static string Enemy_S3_Pharos_Tanker = "S3_Pharos_Tanker";
        public static string Enemy_S3_SnowGiant_0 = "S3_SnowGiant_0";
        public static string Enemy_S3_Wolf = "S3_Wolf";
        public static string Enemy_S4_Golem = "S4_Golem";
        public static string Enemy_S4_Golem2 = "S4_Golem2";
        public static string Enemy_S4_Guard_0 = "S4_Guard_0";
        public static string Enemy_S4_Guard_1 = "S4_Guard_1";
        public static string Enemy_S4_Guard_2 = "S4_Guard_2";
        public static string Enemy_S4_MagicDochi = "S4_MagicDochi";
        public static string Item_Active_LucysNecklace = "LucysNecklace";
        public static string Item_Active_LucysNecklace2 = "LucysNecklace2";
        public static string Item_Active_LucysNecklace3 = "LucysNecklace3";
        public static string Item_Active_LucysNecklace4 = "LucysNecklace4";
        public static string Item_Consume_Herb = "Herb";
        public static string Item_Consume_Ilya_PassiveConsume = "Ilya_PassiveConsume";
        public static string Item_Consume_SmallBarrierMachine = "SmallBarrierMachine";
        public static string Item_Consume_SodaWater = "SodaWater";
        public static string Item_Misc_Gold = "Gold";
        public static string Item_Passive_Sign = "Sign";
        public static string Item_Scroll_Scroll_Item = "Scroll_Item";
        public static string Item_Scroll_Scroll_Midas = "Scroll_Midas";
        public static string Item_Scroll_Scroll_Uncurse = "Scroll_Uncurse";
        public static string SkillCategory_LucySkill = "LucySkill";
        public static string SkillExtended_S4_King_Ex_0 = "S4_King_Ex_0";
        public static string Skill_S_DebugSkill = "S_DebugSkill";
        public static string Skill_S_Joker_2 = "S_Joker_2";
        public static string Skill_S_UnCurse = "S_UnCurse";
        public static string Stage_Stage1_1 = "Stage1_1";
    }
}
