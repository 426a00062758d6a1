/*
 * Checks the mod's in-run changes end to end. Each test first calls NewRun, which loads the
 * plug-in at a level and rebuilds save and play data from the small Data table. It then drives
 * game objects such as FieldSystem, StageSystem, CampUI and RandomEventObject and asserts on the
 * state they leave. The Midas and Campfire helpers hold setup shared by several tests, and Hidden
 * and AwakeCounter let a test see whether the code switches objects on or brings a UI up. Statics
 * such as FieldSystem.instance and PartyInventory.InvenM are reassigned in each test, which relies
 * on tests running one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using GameDataEditor;
using TileTypes;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AdvancedMod.Tests
{
    // A run's start, cursed map tiles, shop prices, the Midas scroll, the campfire and field events.
    public class FieldTests
    {
        /// <summary>
        /// Minimal game data keyed by entry and its _gdeSchema, parsed by NewRun after the plug-in
        /// loads so the level's changes apply to it. The six RandomEvent keys leave the field-event
        /// test enough distinct events for a reroll that shares none with the first offer.
        /// </summary>
        private const string Data = """
            { "Sword": { "_gdeSchema": "Item_Equip", "Rare": 2, "Price": 500 }, "Herb": { "_gdeSchema": "Item_Consume", "Price": 100 },
              "Scroll_Midas": { "_gdeSchema": "Item_Scroll", "Price": 200 }, "Scroll_Uncurse": { "_gdeSchema": "Item_Scroll", "Price": 200 },
              "LucysNecklace": { "_gdeSchema": "Item_Active", "Price": 900 }, "Lamp": { "_gdeSchema": "Item_Active", "Special": true, "Price": 900 },
              "Ilya_PassiveConsume": { "_gdeSchema": "Item_Consume", "Price": 100 }, "Sign": { "_gdeSchema": "Item_Passive", "Price": 700 },
              "Gold": { "_gdeSchema": "Item_Misc" }, "E0": { "_gdeSchema": "RandomEvent" }, "E1": { "_gdeSchema": "RandomEvent" },
              "E2": { "_gdeSchema": "RandomEvent" }, "E3": { "_gdeSchema": "RandomEvent" }, "E4": { "_gdeSchema": "RandomEvent" },
              "E5": { "_gdeSchema": "RandomEvent" } }
            """;

        /// <summary>
        /// Keeps its count in a static, so the count outlives any object and must be zeroed just
        /// before the step being measured.
        /// </summary>
        private sealed class AwakeCounter : MonoBehaviour
        {
            public static int Awakes;

            private void Awake()
            {
                Awakes++;
            }
        }

        /// <summary>
        /// Records each IP_CampFire.Camp call, so one test can tell whether the campfire reached a
        /// character passive, a worn item and a carried item, and reached each only once.
        /// </summary>
        private sealed class CampScript : PassiveBase, IP_CampFire
        {
            public int Camps;

            public void Camp()
            {
                Camps++;
            }
        }

        // The plug-in at this level, the game's data and a new run at this stage.
        private static void NewRun(int level, int stage = 0)
        {
            // The plug-in loads before the data is parsed, since GameDataTests shows the parsed
            // values change with the loaded level.
            Plugin.Load(level);
            // Fresh save data keeps an earlier test's run from carrying over.
            SaveManager.NowData = new SaveData();
            GDEDataManager.InitFromText(Data);
            PlayData.init();
            // Several tests depend on this stage index; for example, field events take the patched
            // path only past stage 0.
            PlayData.TSavedata.StageNum = stage;
        }

        private static T Hidden<T>() where T : Component, new()
        {
            GameObject gameObject = new GameObject(typeof(T).Name);
            // The object is inactive before the component is added, so Unity defers its Awake and
            // the object starts hidden. A test can then read activeSelf to see whether the code
            // switched it on.
            gameObject.SetActive(false);
            return gameObject.AddComponent<T>();
        }

        private static Character Member(int hp, bool down = false)
        {
            // A maxhp of 100 lets each hp value read directly as a percentage of the maximum.
            return new Character { BaseStat = new Stat { maxhp = 100 }, Hp = hp, Incapacitated = down };
        }

        [Theory]
        [InlineData(8, 18, 4, false)]
        [InlineData(9, 18, 3, false)]
        [InlineData(15, 18, 3, true)]
        [InlineData(16, 15, 3, true)]
        public void NewRunSetsSlotsLucysCurseAndTheUncurseScroll(int level, int slots, int relicSlots, bool curse)
        {
            // Expected by level: at 8 the bag has 18 slots and 4 relic slots, and from 9 there are
            // 3 relic slots. From 15 Lucy gets the late curse skill, and at 16 the bag holds 15
            // slots.
            NewRun(level);
            Assert.Equal(slots, PlayData.TSavedata.Inventory.Count);
            Assert.Equal(relicSlots, PlayData.TSavedata.Passive_Itembase.Count);
            new StartPartySelect().Apply();
            Assert.Equal(curse, PlayData.TSavedata.LucySkills.Contains("S_LucyCurse_Late_C"));
            FieldSystem.instance = new FieldSystem();
            // StageStart runs twice: the uncurse scroll must be identified only once, yet each
            // call adds a scroll, which leaves two in the inventory.
            FieldSystem.instance.StageStart();
            FieldSystem.instance.StageStart();
            Assert.Single(PlayData.TSavedata.IdentifyItems, "Scroll_Uncurse");
            Assert.Equal(2, PartyInventory.InvenM.InventoryItems.Count(i => i is Item_Scroll && i.itemkey == "Scroll_Uncurse"));
        }

        [Theory]
        [InlineData(20, "Stage_Crimson", false, 1)]
        [InlineData(20, "Stage1_2", false, 2)]
        [InlineData(20, "Stage2_2", false, 3)]
        [InlineData(4, "Stage4", false, 4)]
        [InlineData(20, "Stage5", false, 1)]
        [InlineData(3, "Stage4", false, 0)]
        [InlineData(20, "Stage1_1", false, 0)]
        [InlineData(20, "Stage4", true, 0)]
        public void MapCursesBattleTilesUpToTheStagesTarget(int level, string stage, bool loaded, int cursed)
        {
            // Cases: at level 20, Stage_Crimson and Stage5 curse one battle, Stage1_2 two and
            // Stage2_2 three. Stage4 curses four at level 4 but none at level 3, and Stage1_1 or a
            // loaded save curses none.
            NewRun(level);
            PlayData.TSavedata.IsLoaded = loaded;
            // Battles are two tiles of Monster type plus two monster event objects that carry
            // object data.
            List<MapTile> battles = new List<MapTile>
            {
                new MapTile { Info = { Type = new Monster() } },
                new MapTile { Info = { Type = new Monster() } },
                new MapTile { TileEventObject = new EventObject { Monster = true, ObjectData = "EQ_5_0" } },
                new MapTile { TileEventObject = new EventObject { Monster = true, ObjectData = "EQ_5_1" } }
            };
            // These must stay uncursed: an empty tile, a monster event object with no object data,
            // and a chest.
            List<MapTile> others = new List<MapTile>
            {
                new MapTile(),
                new MapTile { TileEventObject = new EventObject { Monster = true } },
                new MapTile { TileEventObject = new EventObject { ObjectData = "Chest" } }
            };
            HexMap map = new HexMap { StageData = new GDEStageData(stage), EventTileList = others.Concat(battles).ToList() };
            new StageSystem(map).InstantiateIsometric();
            Assert.Equal(cursed, battles.Count(t => t.Info.Cursed));
            Assert.DoesNotContain(others, t => t.Info.Cursed);
        }

        /// <summary>
        /// Item order: six swords, Herb, Midas scroll, Lucy's necklace, the shop Sign, then a
        /// carried Sign. The first nine level-five prices are the level-four ones scaled by about
        /// 1.1, e.g. 600 to 660 and Herb 350 to 386.
        /// </summary>
        [Theory]
        [InlineData(4, new[] { 600, 800, 1200, 1700, 2100, 1000, 350, 150, 1000, 700, 700 })]
        [InlineData(5, new[] { 660, 880, 1320, 1870, 2310, 1100, 386, 165, 1100, 1350, 990 })]
        public void ShopPricesFollowTheLevel(int level, int[] prices)
        {
            NewRun(level);
            // At level 5, the Sign with Store set costs 1350 at this buy count while the carried
            // one costs 990; at level 4 both cost 700.
            PlayData.TSavedata.StorePassiveBuyNum = 2;
            // The six swords differ only by ItemClassNum 0 to 5, and each class has its own
            // expected price.
            List<ItemBase> items = Enumerable.Range(0, 6).Select(c => (ItemBase)new Item_Equip { itemkey = "Sword", ItemClassNum = c }).ToList();
            items.AddRange(new[] { "Herb", "Scroll_Midas", "LucysNecklace", "Sign", "Sign" }.Select(k => ItemBase.GetItem(k)));
            ((Item_Passive)items[9]).Store = true;
            Assert.Equal(prices, items.Select(i => i.Price()));
        }

        // Uses a Midas scroll from the party inventory on the item of this key there; returns the scroll.
        private static ItemBase Midas(string key, AllyWindow window, out ItemBase item)
        {
            // Level 5 sets the Herb's price to 386, as in the shop test, and the gold amount below
            // is derived from that price.
            NewRun(5);
            item = ItemBase.GetItem(key);
            ItemBase scroll = ItemBase.GetItem("Scroll_Midas");
            PartyInventory.InvenM.AddNewItem(item);
            PartyInventory.InvenM.AddNewItem(scroll);
            // The collection initializer adds this window to PartyWindow, so the test can later
            // read its EquipUpdates count.
            FieldSystem.instance = new FieldSystem { PartyWindow = { window } };
            // The scroll acts on an ItemObject wrapping the target item, just as an item picked
            // from the inventory would.
            new UI_Midas { UseItem = scroll }.ItemUse(new ItemObject { Item = item });
            return scroll;
        }

        [Fact]
        public void MidasScrollSellsTheItemForGold()
        {
            AllyWindow window = new AllyWindow();
            ItemBase scroll = Midas("Herb", window, out _);
            // The herb and the scroll are both gone, which leaves gold as the only non-null slot.
            ItemBase gold = Assert.Single(PartyInventory.InvenM.InventoryItems, i => i != null);
            // 386 × 0.8 = 308.8, and / 1.1 ≈ 280.7, which the cast cuts to 280; plus 1 gives 281
            // gold in one stack.
            Assert.Equal(("Gold", (int)(386 * 0.8 / 1.1) + 1), (gold.itemkey, gold.StackCount));
            Assert.True(((Item_Scroll)scroll).Debug);
            Assert.Equal(1, window.EquipUpdates);
        }

        /// <summary>
        /// Excluded: Lucy's necklace, another Midas scroll, Ilya's passive consumable and the Lamp,
        /// which Data marks Special. The target stays as the only item, yet the used scroll's stack
        /// still drops to 0.
        /// </summary>
        [Theory]
        [InlineData("LucysNecklace")]
        [InlineData("Scroll_Midas")]
        [InlineData("Ilya_PassiveConsume")]
        [InlineData("Lamp")]
        public void MidasScrollDoesNotSellExcludedItemsButIsUsed(string key)
        {
            ItemBase scroll = Midas(key, new AllyWindow(), out ItemBase item);
            Assert.Equal(new[] { item }, PartyInventory.InvenM.InventoryItems.Where(i => i != null));
            Assert.Equal(0, scroll.StackCount);
        }

        private static CampUI Campfire(int level, int stage, int difficulty, params Character[] party)
        {
            NewRun(level, stage);
            SaveManager.NowData.GameOptions.Difficulty = difficulty;
            PlayData.TSavedata.Party.AddRange(party);
            // The revive test reads this necklace's charge from the first inventory slot.
            PartyInventory.InvenM.AddNewItem(ItemBase.GetItem("LucysNecklace"));
            // The add-party button, the enforce button and the layout all start hidden, so the
            // tests can see which ones Init turns on.
            return new CampUI { Button_AddParty = Hidden<Button>(), Button_Enforce = Hidden<Button>(), VerticalLayout = Hidden<VerticalLayoutGroup>() };
        }

        [Fact]
        public void CampfireHealsOnceCallsCampScriptsAndOpensTheEnforceUIOnce()
        {
            CampScript passive = new CampScript(), worn = new CampScript(), carried = new CampScript();
            Character first = Member(10), second = Member(50);
            first.Passive = passive;
            first.Equip.Add(new Item_Equip { itemkey = "Sword", ItemScript = worn });
            // Level 20, stage 3, difficulty 1, with the first member at 10 hp and the second at
            // 50.
            CampUI campUI = Campfire(20, 3, 1, first, second);
            PartyInventory.InvenM.AddNewItem(new Item_Equip { itemkey = "Sword", ItemScript = carried });
            GameObject enforceUI = new GameObject("EnforceUI");
            enforceUI.AddComponent<UI_Enforce>();
            enforceUI.AddComponent<AwakeCounter>();
            UIManager.inst = new UIManager { EnforceUI = enforceUI };
            // Zeroed after AddComponent so the template's own Awake is not counted; the one Awake
            // expected below must therefore come from Init.
            AwakeCounter.Awakes = 0;
            Camp camp = new Camp();
            // Init runs twice on the same Camp, but the heal, the camp calls and the enforce UI
            // must each happen once: the first member ends at 70 and the second at a full 100.
            campUI.Init(camp);
            campUI.Init(camp);
            Assert.Equal((70, 100), (first.Hp, second.Hp));
            Assert.Equal(1, AwakeCounter.Awakes);
            Assert.Equal((1, 1, 1), (passive.Camps, worn.Camps, carried.Camps));
            Assert.True(campUI.Button_AddParty.gameObject.activeSelf);
            Assert.True(camp.Enforce && camp.Healed);
        }

        [Theory]
        [InlineData(6, 0, 19, 45, 1)]
        [InlineData(6, 2, 11, 30, 0)]
        [InlineData(7, 0, 0, 45, 1)]
        public void CampfireRevivesOnlyUpToLevelSix(int level, int difficulty, int revivedHp, int otherHp, int charge)
        {
            // At level 6 the downed member is revived at 19 hp on difficulty 0 or at 11 on
            // difficulty 2. The other goes from 10 to 45 or 30, and the necklace gains 1 charge or
            // none; level 7 revives no one.
            Character down = Member(0, true), other = Member(10);
            CampUI campUI = Campfire(level, 2, difficulty, down, other);
            campUI.Init(new Camp());
            Assert.Equal(revivedHp == 0, down.Incapacitated);
            if (revivedHp != 0) Assert.Equal(revivedHp, down.Hp);
            Assert.Equal(otherHp, other.Hp);
            Assert.Equal(charge, ((Item_Active)PlayData.TSavedata.Inventory[0]).ChargeNow);
            // At stage 2 the add-party button stays hidden and the enforce button is shown, unlike
            // the stage 3 run above.
            Assert.Equal((false, true), (campUI.Button_AddParty.gameObject.activeSelf, campUI.Button_Enforce.gameObject.activeSelf));
        }

        [Theory]
        [InlineData(14, 1, false, 2, 3)]
        [InlineData(15, 0, false, 2, 1)]
        [InlineData(15, 1, false, 1, 1)]
        [InlineData(15, 1, true, 3, 1)]
        public void FieldEventsOfferOneFromLevelFifteenAndRerollOffersOne(int level, int stage, bool sign, int offered, int rerolled)
        {
            NewRun(level, stage);
            // With the Sign in the first relic slot, the offer at level 15, stage 1 rises from one
            // event to three.
            if (sign) PlayData.TSavedata.Passive_Itembase[0] = ItemBase.GetItem("Sign");
            RandomEventObject randomEvent = new GameObject("Event").AddComponent<RandomEventObject>();
            randomEvent.EventList = new List<string> { "E0", "E1" };
            // Eventend starts true, so the test can see whether the patched path clears it and
            // marks the object used instead.
            randomEvent.MyEventObj = new EventObject { Tile = new MapTile { Info = { Type = { Eventend = true } } } };
            randomEvent.Event();
            List<string> first = FieldEventSelect.instance.EventList;
            bool patched = level >= 15 && stage > 0;
            // Keys are counted as distinct and by their E prefix, since the list may repeat keys
            // or hold other entries.
            Assert.Equal(offered, first.Distinct().Count(k => k.StartsWith("E")));
            Assert.Equal((patched, !patched), (randomEvent.MyEventObj.Used, randomEvent.MyEventObj.Tile.Info.Type.Eventend));
            Assert.Same(randomEvent.gameObject, FieldEventSelect.instance.EventGameObject);
            FieldEventSelect.instance.Reroll();
            List<string> second = FieldEventSelect.instance.EventList;
            // The reroll must offer the expected number of events, none of them already offered.
            Assert.Equal((rerolled, 0), (second.Count, second.Intersect(first).Count()));
        }
    }
}
