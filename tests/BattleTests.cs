/*
 * Checks the mod's battle rules on a bare BattleSystem. Each test picks a level with Plugin.Load,
 * builds a battle, adds characters through Add, calls team hooks such as MyTurn, HandTurnCheck or
 * Update, and reads back buffs, stats and curse rewards. Battle must run before Add, because Add
 * reads the static BattleSystem.instance to tell the enemy team from the ally team. Several hooks
 * are called twice on purpose, so the asserts also show that an effect lands once rather than once
 * per call.
 */
using System.Collections.Generic;
using System.Linq;
using GameDataEditor;
using HarmonyLib;
using Xunit;

namespace AdvancedMod.Tests
{
    public class BattleTests
    {
        /// <summary>
        /// Counts Awake calls in one static field. UncurseSkill reads Count after adding this
        /// component to the skill's particle, so a rise of one after the use means one new object
        /// carrying it woke up.
        /// </summary>
        public class Made : UnityEngine.MonoBehaviour
        {
            public static int Count;

            private void Awake() => Count++;
        }

        private static BattleSystem Battle(int stage = 2)
        {
            PlayData.TSavedata = new TempSaveData { StageNum = stage };
            return BattleSystem.instance = new BattleSystem();
        }

        /// <summary>
        /// Characters get 100 attack and the given HP. Only a team that is the current instance's
        /// EnemyTeam yields a BattleEnemy, which is also put in EnemyList.
        /// </summary>
        private static BattleChar Add(BattleTeam team, string key, int hp = 100, int maxhp = 100, bool dead = false)
        {
            BattleChar c = team == BattleSystem.instance.EnemyTeam ? new BattleEnemy() : new BattleChar();
            c.Info = new Character { KeyData = key, BaseStat = new Stat { maxhp = maxhp, atk = 100 }, Incapacitated = dead };
            c.Info.Hp = hp;
            team.Chars.Add(c);
            if (c is BattleEnemy e) BattleSystem.instance.EnemyList.Add(e);
            return c;
        }

        private static IEnumerable<string> Keys(BattleChar c) => c.Buffs.Select(b => b.BuffData.Key);

        /// <summary>
        /// The curse buff keeps its reward items in a private Itemviews list, which is read here
        /// through Harmony's Traverse.
        /// </summary>
        private static List<ItemBase> Views(Buff curse) => Traverse.Create(curse).Field<List<ItemBase>>("Itemviews").Value;

        private static void LoadEquips()
        {
            // Replaces the whole data dictionary with five equipment entries, E0 to E4, whose Rare
            // is the digit; for example, r = 2 gives "E2":{"_gdeSchema":"Item_Equip","Rare":2}.
            GDEDataManager.InitFromText("{" + string.Join(",", Enumerable.Range(0, 5).Select(r => $"\"E{r}\":{{\"_gdeSchema\":\"Item_Equip\",\"Rare\":{r}}}")) + "}");
        }

        /// <summary>
        /// After two MyTurn calls, a living enemy holds one B_Healhot at one stack from level 8 on,
        /// but none at level 7 or in the level 18 boss battle. From level 19 the living ally also
        /// gets B_CurseToken_1, and B_CurseToken_2 at level 20. The enemy that already had
        /// B_Healhot keeps just that buff, and dead characters get nothing.
        /// </summary>
        [Theory]
        [InlineData(7, false, 0, null)]
        [InlineData(8, false, 1, null)]
        [InlineData(18, true, 0, null)]
        [InlineData(19, false, 1, "B_CurseToken_1")]
        [InlineData(20, false, 1, "B_CurseToken_2")]
        public void MyTurnHealhotFrom8CurseTokenAt19And20(int level, bool boss, int healhot, string token)
        {
            Plugin.Load(level);
            BattleSystem bs = Battle(1);
            bs.BossBattle = boss;
            BattleChar ally = Add(bs.AllyTeam, "Lucy");
            BattleChar deadAlly = Add(bs.AllyTeam, "Azar", dead: true);
            BattleChar healed = Add(bs.EnemyTeam, "S1_Dochi");
            healed.BuffAdd("B_Healhot", bs.DummyChar, false);
            BattleChar enemy = Add(bs.EnemyTeam, "S1_Dochi");
            BattleChar deadEnemy = Add(bs.EnemyTeam, "S1_Dochi", dead: true);
            bs.AllyTeam.MyTurn();
            bs.AllyTeam.MyTurn();
            Assert.Equal(healhot, enemy.Buffs.Count(b => b.BuffData.Key == "B_Healhot" && b.StackNum == 1));
            Assert.Equal(1, healed.Buffs.Single().StackNum);
            Assert.Equal(token == null ? new string[0] : new[] { token }, Keys(ally));
            Assert.Empty(deadAlly.Buffs.Concat(deadEnemy.Buffs));
        }

        /// <summary>
        /// Level 20 with the extra mode at level 5. One MyTurn and two HandTurnCheck calls lower
        /// FogTurn from 5 to 4 only once, and they give the lone ally these three buffs in this
        /// order. A later MyTurn on turn 4 then appends B_S4_Guard_0_0_T.
        /// </summary>
        [Fact]
        public void AdvancedPlusCurseFogTurnAndGuard()
        {
            Plugin.Load(20, true, 5);
            BattleSystem bs = Battle();
            bs.FogTurn = 5;
            BattleChar ally = Add(bs.AllyTeam, "Lucy");
            bs.AllyTeam.MyTurn();
            bs.AllyTeam.HandTurnCheck();
            bs.AllyTeam.HandTurnCheck();
            Assert.Equal(4, bs.FogTurn);
            Assert.Equal(new[] { "B_CurseToken_2", "B_exCursed_1", "B_RemialPaint_C" }, Keys(ally));
            bs.TurnNum = 4;
            bs.AllyTeam.MyTurn();
            Assert.Equal("B_S4_Guard_0_0_T", Keys(ally).Last());
        }

        /// <summary>
        /// MyTurn must move S_UnCurse from the front of the hand to the end and keep the other
        /// cards in order; the cards are compared by reference.
        /// </summary>
        [Fact]
        public void MyTurnReaddsTheUncurseSkill()
        {
            Plugin.Load(0);
            BattleSystem bs = Battle();
            List<Skill> hand = new[] { "S_UnCurse", "S_A", "S_B" }.Select(k => new Skill { MySkill = new GDESkillData(k) }).ToList();
            bs.AllyTeam.Skills.AddRange(hand);
            bs.AllyTeam.MyTurn();
            Assert.Equal(new[] { hand[1], hand[2], hand[0] }, bs.AllyTeam.Skills);
        }

        /// <summary>
        /// Only the two guards with P_Guard_LifeShare share max HP. (100 + 151) / 2 = 125.5, which
        /// is expected as 125, so the 151 guard's buff holds 125 - 151 = -26, while the third guard
        /// keeps 300.
        /// </summary>
        [Fact]
        public void LifeShareEnemiesGetTheAverageMaxHp()
        {
            Plugin.Load(4);
            BattleSystem bs = Battle();
            BattleChar a = Add(bs.EnemyTeam, "S4_Guard_0");
            BattleChar b = Add(bs.EnemyTeam, "S4_Guard_1", 151, 151);
            BattleChar c = Add(bs.EnemyTeam, "S4_Guard_2", 300, 300);
            a.BuffAdd("P_Guard_LifeShare", a, false);
            b.BuffAdd("P_Guard_LifeShare", b, false);
            bs.AllyTeam.MyTurn();
            Assert.Equal(new[] { 125, 125, 300 }, new[] { a, b, c }.Select(x => x.GetStat.maxhp));
            Assert.Equal(-26, b.BuffReturn("P_Guard_LifeShare", false).PlusStat.maxhp);
        }

        /// <summary>
        /// At stage 5, two Update calls give the living S3 wolf one B_S4_4th_C stack, not two. The
        /// S4 golem and the dead wolf get none.
        /// </summary>
        [Fact]
        public void UpdateAtStage5BuffsOtherStagesEnemiesOnce()
        {
            Plugin.Load(6);
            BattleSystem bs = Battle(5);
            BattleChar other = Add(bs.EnemyTeam, "S3_Wolf");
            BattleChar own = Add(bs.EnemyTeam, "S4_Golem");
            BattleChar dead = Add(bs.EnemyTeam, "S3_Wolf", dead: true);
            bs.EnemyTeam.Update();
            bs.EnemyTeam.Update();
            Assert.Equal(1, other.BuffReturn("B_S4_4th_C", false).StackNum);
            Assert.Empty(own.Buffs.Concat(dead.Buffs));
        }

        /// <summary>
        /// Three allies at 100 of 100 HP and one at 40. HandTurnCheck paints one to three of the
        /// full allies, a count the test leaves open, and never the low one.
        /// </summary>
        [Fact]
        public void HandTurnCheckPaintsAlliesAboveTheHpShare()
        {
            Plugin.Load(13);
            BattleSystem bs = Battle();
            List<BattleChar> high = Enumerable.Range(0, 3).Select(i => Add(bs.AllyTeam, "Lucy")).ToList();
            BattleChar low = Add(bs.AllyTeam, "Azar", 40);
            bs.AllyTeam.HandTurnCheck();
            Assert.InRange(high.Count(c => c.BuffFind("B_RemialPaint_C", false)), 1, 3);
            Assert.Empty(low.Buffs);
        }

        /// <summary>
        /// With the other ally dead, Lucy is painted at 41 of 100 HP but not at 40. A Phoenix ally
        /// is not painted, and neither is a Lucy who already holds B_RemialPaint.
        /// </summary>
        [Theory]
        [InlineData("Phoenix", 100, null, false)]
        [InlineData("Lucy", 100, "B_RemialPaint", false)]
        [InlineData("Lucy", 40, null, false)]
        [InlineData("Lucy", 41, null, true)]
        public void LoneAllyPaintRule(string key, int hp, string buff, bool painted)
        {
            Plugin.Load(13);
            BattleSystem bs = Battle();
            BattleChar ally = Add(bs.AllyTeam, key, hp);
            if (buff != null) ally.BuffAdd(buff, ally, false);
            Add(bs.AllyTeam, "Azar", dead: true);
            bs.AllyTeam.HandTurnCheck();
            Assert.Equal(painted, ally.BuffFind("B_RemialPaint_C", false));
        }

        /// <summary>
        /// With 150 max HP, FixedUpdate sets PlusDamageTick to 24 at 31 HP and to 0 at 30 HP.
        /// Starting the value at -1 shows that the call wrote both results.
        /// </summary>
        [Theory]
        [InlineData(31, 24)]
        [InlineData(30, 0)]
        public void RemialPaintTickHpRule(int hp, int tick)
        {
            Plugin.Load(0);
            BattleSystem bs = Battle();
            B_RemialPaint paint = (B_RemialPaint)Add(bs.AllyTeam, "Lucy", hp, 150).BuffAdd("B_RemialPaint", bs.DummyChar, false);
            paint.PlusDamageTick = -1;
            paint.FixedUpdate();
            Assert.Equal(tick, paint.PlusDamageTick);
        }

        /// <summary>
        /// One B_Reaper_3 on a 200 HP ally gives 190 max HP and 90 attack, and three stacks keep
        /// 190 but give 120 attack. Scroll_Quick_Buff must add 1 speed and change no other Stat
        /// field, as the whole-Stat equality shows.
        /// </summary>
        [Fact]
        public void BuffsShowInTheStats()
        {
            Plugin.Load(3);
            BattleSystem bs = Battle();
            BattleChar reaper = Add(bs.AllyTeam, "Lucy", 200, 200);
            BattleChar golem = Add(bs.AllyTeam, "Lucy");
            BattleChar quick = Add(bs.AllyTeam, "Lucy");
            reaper.BuffAdd("B_Reaper_3", reaper, false);
            Assert.Equal((190, 90), (reaper.GetStat.maxhp, reaper.GetStat.atk));
            reaper.BuffAdd("B_Reaper_3", reaper, false);
            reaper.BuffAdd("B_Reaper_3", reaper, false);
            Assert.Equal((190, 120), (reaper.GetStat.maxhp, reaper.GetStat.atk));
            golem.BuffAdd("B_Golem_S_0_C", golem, false);
            golem.BuffAdd("B_Golem_S_0_C", golem, false);
            golem.BuffAdd("B_S4_KingWait_C", golem, false);
            Stat s = golem.GetStat;
            Assert.Equal(new[] { 112, -8, -4, -2, 2 }, new[] { s.atk, s.DMGTaken, s.HIT_CC, s.crihit, s.hit }.Select(x => (int)x));
            quick.BuffAdd("Scroll_Quick_Buff", quick, false);
            Assert.Equal(new Stat { maxhp = 100, atk = 100, spd = 1 }, quick.GetStat);
        }

        /// <summary>
        /// B_Witch_1_S_T counts only at difficulty 2. One stack gives 5 dodge and 1 speed, six
        /// stacks give 25 and 3, and six stacks at difficulty 1 give nothing.
        /// </summary>
        [Theory]
        [InlineData(1, 2, 5, 1)]
        [InlineData(6, 2, 25, 3)]
        [InlineData(6, 1, 0, 0)]
        public void WitchBuffDodgeAndSpeedAtDifficulty2(int stacks, int difficulty, int dod, int spd)
        {
            Plugin.Load(3);
            SaveManager.NowData.GameOptions.Difficulty = difficulty;
            BattleChar c = Add(Battle().AllyTeam, "Lucy");
            for (int i = 0; i < stacks; i++) c.BuffAdd("B_Witch_1_S_T", c, false);
            Assert.Equal((dod, spd), ((int)c.GetStat.dod, c.GetStat.spd));
        }

        /// <summary>
        /// The cursed doll at 50 of 100 HP ends at 160 max HP and is filled to 160 HP. It also
        /// gains 10 in each resistance checked and one extra action, and it offers one
        /// Scroll_Uncurse.
        /// </summary>
        [Fact]
        public void CursedEnemyStatsAndReward()
        {
            Plugin.Load(20);
            BattleChar e = Add(Battle().EnemyTeam, "S1_Carpenterdoll", 50);
            Buff curse = e.BuffAdd("B_CursedMob", e, false);
            Stat s = e.GetStat;
            Assert.Equal(new[] { 160, 160, 10, 10, 10 }, new[] { s.maxhp, e.HP, s.RES_CC, s.RES_DEBUFF, s.RES_DOT }.Select(x => (int)x));
            Assert.Equal(new[] { 1 }, e.Info.PlusActCount);
            Assert.Equal("Scroll_Uncurse", Views(curse).Single().itemkey);
        }

        /// <summary>
        /// The cursed sniper keeps 100 max HP at level 3 but has 170 at level 20, both at stage 5
        /// and at stage 0 with the extra mode at level 2. Its joined reward string is Gold500 above
        /// level 3 and empty otherwise.
        /// </summary>
        [Theory]
        [InlineData(3, 5, false, 0, 100)]
        [InlineData(20, 5, false, 0, 170)]
        [InlineData(20, 0, true, 2, 170)]
        public void CursedMaxHpBonuses(int level, int stage, bool ex, int exLevel, int maxhp)
        {
            Plugin.Load(level, ex, exLevel);
            BattleChar e = Add(Battle(stage).EnemyTeam, "SR_Sniper", 50);
            Buff curse = e.BuffAdd("B_CursedMob", e, false);
            Assert.Equal(maxhp, e.GetStat.maxhp);
            Assert.Equal(level > 3 ? "Gold500" : "", string.Concat(Views(curse).Select(v => v.itemkey + v.StackCount)));
        }

        /// <summary>
        /// Each of 200 cursed enemies gives exactly one reward. A reward is coded as its key, then
        /// ! for a cursed equip, then the stack count when it is above one, for example Gold240 or
        /// E1!. The code must be one of that enemy's tier items, a consumable, or the gold stack
        /// appended below.
        /// </summary>
        [Theory]
        [InlineData("S2_Horse", 100, "E2 E1 E1! E0 Scroll_Item")]
        [InlineData("S4_Golem", 240, "E4 E3")]
        [InlineData("S1_Dochi", 60, "E2 E1 E1! E0 Scroll_Item")]
        public void TierRewards(string enemy, int gold, string rewards)
        {
            Plugin.Load(20);
            LoadEquips();
            BattleSystem bs = Battle();
            List<ItemBase> views = new List<ItemBase>();
            for (int i = 0; i < 200; i++) views.AddRange(Views(Add(bs.EnemyTeam, enemy).BuffAdd("B_CursedMob", bs.DummyChar, false)));
            Assert.Equal(200, views.Count);
            string[] allowed = (rewards + " Herb SodaWater SmallBarrierMachine Gold" + gold).Split(' ');
            Assert.All(views, v => Assert.Contains(v.itemkey + ((v as Item_Equip)?.Curse != null ? "!" : "") + (v.StackCount > 1 ? v.StackCount : ""), allowed));
            // An item is an Item_Equip exactly when its key starts with E, and its ItemClassNum
            // must equal the key's digit, for example 'E3'[1] - '0' = 3. For any other item, the
            // null ItemClassNum makes the right side false.
            Assert.All(views, v => Assert.Equal(v.itemkey[0] == 'E', (v as Item_Equip)?.ItemClassNum == v.itemkey[1] - '0'));
        }

        /// <summary>
        /// The uncurse skill must strip B_CursedMob_2 but keep B_CursedMob and P_Guard_LifeShare.
        /// It must also restore the base 100 max HP and 100 attack even though LifeShare was given
        /// 50 extra, empty the curse's rewards, end the curse battle, use one of the two scrolls
        /// and wake one object carrying Made.
        /// </summary>
        [Fact]
        public void UncurseSkill()
        {
            Plugin.Load(20);
            BattleSystem bs = Battle();
            bs.CurseBattle = true;
            BattleChar e = Add(bs.EnemyTeam, "SR_Sniper");
            Buff curse = e.BuffAdd("B_CursedMob", e, false);
            e.BuffAdd("B_CursedMob_2", e, false);
            e.BuffAdd("P_Guard_LifeShare", e, false).PlusStat.maxhp = 50;
            PartyInventory.InvenM = new InventoryManager();
            PartyInventory.InvenM.AddNewItem(ItemBase.GetItem("Scroll_Uncurse", 2));
            Skill skill = new Skill { MySkill = new GDESkillData("S_UnCurse") };
            SkillExtended_UnCurse uncurse = new SkillExtended_UnCurse();
            skill.ExtendedAdd(uncurse);
            skill.MySkill.Particle.AddComponent<Made>();
            int made = Made.Count;
            uncurse.SkillUseSingle(skill, new List<BattleChar>());
            Assert.Equal(new[] { "B_CursedMob", "P_Guard_LifeShare" }, Keys(e));
            Assert.Equal(new Stat { maxhp = 100, atk = 100 }, e.GetStat);
            Assert.Empty(Views(curse));
            Assert.False(bs.CurseBattle);
            Assert.Equal(1, PartyInventory.InvenM.InventoryItems.Single().StackCount);
            Assert.Equal(made + 1, Made.Count);
        }
    }
}
