// Stand-in for Chrono Ark outside battle: the run's save data, items and inventories, the shop's
// prices, the map and its tiles, field events, the campfire and the UI pieces the plug-in calls,
// plus the game's Misc helpers, scrolls, localization and audio, in their plain shape.
using System.Collections.Generic;
using System.Linq;
using GameDataEditor;
using UnityEngine;
using UnityEngine.UI;

public static class PlayData
{
    public static TempSaveData TSavedata = new TempSaveData();
    public static List<GDESkillData> ALLSKILLLIST = new List<GDESkillData>();

    public static string GetEquipRandom(int rare)
    {
        List<string> keys = GDEDataManager.DataDictionary.Keys.Where(k => GDEDataManager.Field<string>(k, "_gdeSchema") == "Item_Equip" && GDEDataManager.Field<int>(k, "Rare") == rare).ToList();
        return keys.Count != 0 ? keys.Random() : null;
    }

    // The plug-in's InventoryPatch rewrites this method's instructions 139 (the inventory's slots)
    // and 269 (the relic slots) by index, as it does the game's own long init: the steps before
    // them keep those two constants at those places.
    public static void init()
    {
        TSavedata = new TempSaveData
        {
            SpRule = null,
            Party = new List<Character>(),
            StageNum = 0,
            IdentifyItems = new List<string>(),
            IsLoaded = false,
            StorePassiveBuyNum = 0,
            Inventory = new List<ItemBase>(),
            LucySkills = new List<string>(),
            Passive_Itembase = new List<ItemBase>()
        };
        BattleSystem.instance = null;
        BattleSystem.OtherSkillSelectSkills = null;
        BattleText.Texts = new List<string>();
        FieldSystem.instance = null;
        FieldEventSelect.instance = null;
        DarkTonic.MasterAudio.MasterAudio.LastSound = null;
        ALLSKILLLIST = new List<GDESkillData>(GDEDataManager.DataDictionary.Count);
        foreach (KeyValuePair<string, object> entry in GDEDataManager.DataDictionary)
        {
            Dictionary<string, object> fields = entry.Value as Dictionary<string, object>;
            if (fields == null || !fields.TryGetValue("_gdeSchema", out object schema))
            {
                continue;
            }
            switch (schema as string)
            {
                case "Skill":
                    ALLSKILLLIST.Add(new GDESkillData(entry.Key));
                    break;
            }
        }
        Debug.Log($"New run: stage {TSavedata.StageNum}, difficulty {SaveManager.NowData.GameOptions.Difficulty}, casual: {SaveManager.NowData.GameOptions.CasualMode}, {TSavedata.Party.Count} in the party, {GDEDataManager.DataDictionary.Count} data entries, {ALLSKILLLIST.Count} skills");
        for (int i = 0; i < 18; i++)
        {
            TSavedata.Inventory.Add(null);
        }
        PartyInventory.InvenM = new InventoryManager { InventoryItems = TSavedata.Inventory };
        foreach (string key in GDEDataManager.DataDictionary.Keys)
        {
            string schema = GDEDataManager.Field<string>(key, "_gdeSchema");
            if (schema != null && schema.StartsWith("Item_") && schema != "Item_Scroll")
            {
                TSavedata.IdentifyItems.Add(key);
            }
        }
        foreach (GDESkillData skill in ALLSKILLLIST)
        {
            if (skill.Category.Key == GDEItemKeys.SkillCategory_LucySkill && !skill.Disposable)
            {
                TSavedata.LucySkills.Add(skill.Key);
            }
        }
        Debug.Log($"New run: {TSavedata.LucySkills.Count} Lucy skills, {TSavedata.IdentifyItems.Count} items known, {TSavedata.Inventory.Count} inventory slots, {PartyInventory.InvenM.InventoryItems.Count} in the party inventory, loaded: {TSavedata.IsLoaded}, special rule: {TSavedata.SpRule != null}");
        for (int i = 0; i < 4; i++)
        {
            TSavedata.Passive_Itembase.Add(null);
        }
    }
}

public class TempSaveData
{
    public SpecialRule SpRule;
    public List<Character> Party = new List<Character>();
    public int StageNum;
    public List<string> IdentifyItems = new List<string>();
    public bool IsLoaded;
    public int StorePassiveBuyNum;
    public List<ItemBase> Inventory = new List<ItemBase>();
    public List<string> LucySkills = new List<string>();
    public List<ItemBase> Passive_Itembase = new List<ItemBase>();
}

public class SpecialRule
{
    public RuleChangeData RuleChange = new RuleChangeData();
}

public class RuleChangeData
{
    public bool CantNewPartymember;
}

public class SaveManager
{
    public static SaveData NowData = new SaveData();

    public static int Difficalty => NowData.GameOptions.Difficulty;
}

public class SaveData
{
    public GameOption GameOptions = new GameOption();
}

public class GameOption
{
    public int Difficulty;
    public bool CasualMode;
}

public class ItemBase
{
    public string itemkey;
    public int StackCount;
    public InventoryManager MyManager;

    public string GetName => GDEDataManager.Field<string>(itemkey, "Name") ?? itemkey;

    public static ItemBase GetItem(string key, int count = 1)
    {
        ItemBase item;
        switch (GDEDataManager.Field<string>(key, "_gdeSchema"))
        {
            case "Item_Equip":
                item = new Item_Equip { ItemClassNum = GDEDataManager.Field<int>(key, "Rare") };
                break;
            case "Item_Consume":
                item = new Item_Potions();
                break;
            case "Item_Scroll":
                item = new Item_Scroll();
                break;
            case "Item_Active":
                item = new Item_Active { Data = new GDEItem_ActiveData(key) };
                break;
            case "Item_Passive":
                item = new Item_Passive();
                break;
            default:
                item = new ItemBase();
                break;
        }
        item.itemkey = key;
        item.StackCount = count;
        return item;
    }

    public virtual int Price()
    {
        return GDEDataManager.Field<int>(itemkey, "Price");
    }
}

public class Item_Equip : ItemBase
{
    public int ItemClassNum;
    public EquipCurse Curse;
    public PassiveBase ItemScript;

    public override int Price()
    {
        return base.Price();
    }
}

public class Item_Potions : ItemBase
{
    public override int Price()
    {
        return base.Price();
    }
}

public class Item_Scroll : ItemBase
{
    public bool Debug;

    public override int Price()
    {
        return base.Price();
    }
}

public class Item_Active : ItemBase
{
    public GDEItem_ActiveData Data;
    public int ChargeNow;

    public override int Price()
    {
        return base.Price();
    }
}

public class Item_Passive : ItemBase
{
    public bool Store;

    public override int Price()
    {
        return base.Price();
    }
}

public class EquipCurse
{
    public static EquipCurse RandomCurse(Item_Equip item)
    {
        return new EquipCurse();
    }
}

public class ItemObject
{
    public ItemBase Item;
}

public class InventoryManager
{
    public List<ItemBase> InventoryItems = new List<ItemBase>();

    public static void Reward(ItemBase item)
    {
        PartyInventory.InvenM.AddNewItem(item);
    }

    public void AddNewItem(ItemBase item)
    {
        item.MyManager = this;
        int slot = InventoryItems.IndexOf(null);
        if (slot >= 0) InventoryItems[slot] = item;
        else InventoryItems.Add(item);
    }

    public void DelItem(string key, int num)
    {
        DelItem(InventoryItems.Find(x => x != null && x.itemkey == key), num);
    }

    public void DelItem(ItemBase item, int num)
    {
        if (item == null) return;
        item.StackCount -= num;
        int slot = InventoryItems.IndexOf(item);
        if (item.StackCount <= 0 && slot >= 0) InventoryItems[slot] = null;
    }
}

public class PartyInventory
{
    public static InventoryManager InvenM = new InventoryManager();
}

public class UI_Midas
{
    public ItemBase UseItem;

    public void ItemUse(ItemObject select)
    {
    }

    public void SelfDestroy()
    {
    }
}

public class FieldSystem
{
    public static FieldSystem instance;

    public List<AllyWindow> PartyWindow = new List<AllyWindow>();

    public void StageStart()
    {
    }
}

public class AllyWindow
{
    public int EquipUpdates;

    public void EquipUpdate()
    {
        EquipUpdates++;
    }
}

public class CampUI
{
    public Camp MainCampScript;
    public Button Button_AddParty;
    public Button Button_Enforce;
    public VerticalLayoutGroup VerticalLayout;

    public void Init(Camp Sc)
    {
        MainCampScript = Sc;
    }
}

public class Camp
{
    public bool Healed;
    public bool CasualPartyAdd;
    public bool Enforce;
}

public class UIManager
{
    public static UIManager inst;

    public GameObject EnforceUI;

    public static GameObject InstantiateActive(GameObject obj)
    {
        GameObject gameObject = UnityEngine.Object.Instantiate(obj);
        gameObject.SetActive(true);
        return gameObject;
    }
}

public class UI_Enforce : MonoBehaviour
{
    public void Init(bool a, object b, int c)
    {
    }
}

public class StartPartySelect
{
    public void Apply()
    {
    }
}

public class RandomEventObject : MonoBehaviour
{
    public List<string> EventList;
    public EventObject MyEventObj;

    public void Event()
    {
        FieldEventSelect.FieldEventSelectOpen(EventList, MyEventObj, gameObject, false);
    }
}

public class FieldEventSelect
{
    public static FieldEventSelect instance;

    public List<string> EventList;
    public EventObject MyEventObj;
    public GameObject EventGameObject;

    public static List<string> GetEventList(bool a, object b)
    {
        return GDEDataManager.DataDictionary.Keys.Where(k => GDEDataManager.Field<string>(k, "_gdeSchema") == "RandomEvent").ToList();
    }

    public static void FieldEventSelectOpen(List<string> list, EventObject obj, GameObject go, bool b)
    {
        instance = new FieldEventSelect { EventList = list, MyEventObj = obj, EventGameObject = go };
    }

    // The plug-in's EventPatch_Reroll rewrites instruction 78, the number of events offered, by
    // index: the steps before it keep that constant at that place.
    public void Reroll()
    {
        List<string> pool = new List<string>();
        foreach (string key in GetEventList(false, null))
        {
            if (!EventList.Contains(key) && !pool.Contains(key))
            {
                pool.Add(key);
            }
        }
        if (pool.Count == 0)
        {
            foreach (string key in EventList)
            {
                pool.Add(key);
            }
        }
        Debug.Log("Reroll: " + pool.Count + " events to draw from");
        EventObject eventObject = MyEventObj;
        GameObject gameObject = EventGameObject;
        EventList = null;
        MyEventObj = null;
        EventGameObject = null;
        List<string> offered = pool.Random(3);
        FieldEventSelectOpen(offered, eventObject, gameObject, false);
    }
}

public class EventObject
{
    public MapTile Tile;
    public object ObjectData;
    public bool Monster;
    public bool Used;

    public void Useless()
    {
        Used = true;
    }
}

public class MapTile
{
    public TileInfo Info = new TileInfo();
    public EventObject TileEventObject;
}

public class TileInfo
{
    public TileType Type = new TileType();
    public bool Cursed;
}

public class TileType
{
    public bool Eventend;
}

public class HexMap
{
    public GDEStageData StageData;
    public List<MapTile> EventTileList = new List<MapTile>();
}

public class StageSystem
{
    private HexMap Map;

    public StageSystem(HexMap map)
    {
        Map = map;
    }

    public void InstantiateIsometric()
    {
    }
}

public static class Misc
{
    public static float NumToPer(float a, float b)
    {
        return b / a * 100f;
    }

    public static float PerToNum(float a, float b)
    {
        return a * b / 100f;
    }

    public static T Random<T>(this List<T> list)
    {
        return list[UnityEngine.Random.Range(0, list.Count)];
    }

    public static List<T> Random<T>(this List<T> list, int count)
    {
        List<T> pool = new List<T>(list);
        List<T> drawn = new List<T>();
        while (drawn.Count < count && pool.Count != 0)
        {
            int index = UnityEngine.Random.Range(0, pool.Count);
            drawn.Add(pool[index]);
            pool.RemoveAt(index);
        }
        return drawn;
    }
}

namespace TileTypes
{
    public class Monster : TileType
    {
    }
}

namespace Scrolls
{
    public class Scroll_UseDefult
    {
        public static void ScrollUseEffect(string name, string key)
        {
        }
    }

    public class Scroll_Quick_Buff : Buff
    {
        public override void Init()
        {
            base.Init();
        }
    }
}

namespace I2.Loc
{
    public static class ScriptLocalization
    {
        public static class CharText_Enemy
        {
            public static string Golem_0 => "CharText/Enemy/Golem_0";
        }

        public static class System_SkillSelect
        {
            public static string CreateSkill => "System/SkillSelect/CreateSkill";
        }
    }
}

namespace DarkTonic.MasterAudio
{
    public class MasterAudio
    {
        public static string LastSound;

        public static void PlaySound(string sType, float volumePercentage = 1, float? pitch = null, float delaySoundTime = 0, string variationName = null, double? timeToSchedulePlay = null, bool isChaining = false, bool isSingleSubscribedPlay = false)
        {
            LastSound = sType;
        }
    }
}
