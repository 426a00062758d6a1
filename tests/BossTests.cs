/*
 * Tests enemy AI skill choices and boss buffs and skill extendeds. Each test starts from Battle,
 * which loads a level, replaces the skill data and makes a fresh run and BattleSystem. Enemy, Ally
 * and Buff then put characters and buffs straight into the teams' lists, and each AI under test is
 * linked to its enemy through BChar. Many tests call Plugin.Load again with a lower level partway
 * through, so the later asserts show what the same call gives below the level where the mod's rule
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameDataEditor;
using UnityEngine;
using Xunit;

namespace AdvancedMod.Tests
{
    public class BossTests
    {
        private static BattleSystem B => BattleSystem.instance;

        // Plug-in, skill data "Key,User,UseAp,Disposable(1),Category", new run and battle.
        private static void Battle(int level, params string[] skills)
        {
            Plugin.Load(level);
            // Each spec is split on commas and written as a JSON object keyed by skill key. For
            // example, "A1,A,2,0," gives User A, UseAp "2" and Disposable false, and the string
            // UseAp later becomes the int 2 through Convert.ChangeType in Field. A repeated key
            // would throw in ToDictionary.
            GDEDataManager.InitFromText(Json.Serialize(skills.Select(s => s.Split(',')).ToDictionary(f => f[0],
                f => new { _gdeSchema = "Skill", User = f[1], UseAp = f[2], Disposable = f[3] == "1", Category = f[4] })));
            PlayData.init();
            BattleSystem.instance = new BattleSystem();
        }

        /// <summary>
        /// Each enemy has 1000 base max HP and the given number of empty Skill objects, which the
        /// tests compare by reference. Setting ai.BChar lets the AI reach its owner.
        /// </summary>
        private static BattleEnemy Enemy(string key, AI ai = null, int skills = 0)
        {
            BattleEnemy e = new() { Info = new Character { KeyData = key, BaseStat = new Stat { maxhp = 1000 } }, Ai = ai };
            e.Skills.AddRange(Enumerable.Range(0, skills).Select(i => new Skill()));
            if (ai != null) ai.BChar = e;
            B.EnemyTeam.Chars.Add(e);
            B.EnemyList.Add(e);
            return e;
        }

        private static BattleChar Ally(string key)
        {
            BattleChar c = new() { Info = new Character { KeyData = key }, MyTeam = B.AllyTeam };
            PlayData.TSavedata.Party.Add(c.Info);
            B.AllyTeam.Chars.Add(c);
            return c;
        }

        /// <summary>
        /// Builds a typed buff and adds it to the list directly, not through BuffAdd, so a test can
        /// call that buff's own methods such as FixedUpdate, BattleStart or HPChange.
        /// </summary>
        private static T Buff<T>(BattleChar c, string key) where T : Buff, new()
        {
            T b = new() { BuffData = new GDEBuffData(key), BChar = c };
            c.Buffs.Add(b);
            return b;
        }

        // Below the patch's level only the own select gives the one skill left.
        [Fact]
        public void WitchPlaysSkill1UnlessAloneOnAction0()
        {
            // At level 3 a lone witch gives skill 0 for action 0 and skill 1 for action 1; once a
            // horse joins, action 0 gives skill 1.
            Battle(3);
            AI_Witch ai = new();
            List<Skill> s = Enemy("S2_PharosWitch", ai, 2).Skills;
            Assert.Equal(new[] { s[0], s[1] }, new[] { 0, 1 }.Select(ai.SkillSelect).ToArray());
            Enemy("S2_Horse");
            Assert.Same(s[1], ai.SkillSelect(0));
            Plugin.Load(2);
            s.RemoveAt(1);
            Assert.Same(s[0], ai.SkillSelect(0));
        }

        /// <summary>
        /// At level 3, with the joker and two other enemies on turn 4, the choice is a new
        /// S_Joker_2 skill owned by the joker. Level 2, turn 5 or a fourth enemy gives skill 0
        /// instead, and with no skills left the choice is null.
        /// </summary>
        [Fact]
        public void JokerPlaysJoker2EveryThirdTurnUpToThreeEnemies()
        {
            Battle(2, "S_Joker_2,,1,0,");
            AI_Joker ai = new();
            List<Skill> s = Enemy("S2_Joker", ai, 1).Skills;
            Enemy("a");
            Enemy("b");
            B.TurnNum = 4;
            Assert.Same(s[0], ai.SkillSelect(0));
            Plugin.Load(3);
            Skill j = ai.SkillSelect(0);
            Assert.True(j.MySkill.Key == "S_Joker_2" && j.Master == ai.BChar);
            B.TurnNum = 5;
            Assert.Same(s[0], ai.SkillSelect(0));
            B.TurnNum = 4;
            Enemy("c");
            Assert.Same(s[0], ai.SkillSelect(0));
            s.Clear();
            Assert.Null(ai.SkillSelect(0));
        }

        /// <summary>
        /// On turn 1, action 0 gives skill 1 and actions 1 and 2 give skill 0. On turn 2, action 0
        /// gives skill 2, and action 3 gives one of the clown's own skills.
        /// </summary>
        [Fact]
        public void BombClownPicksByTurnThenItsFirstSkill()
        {
            Battle(3);
            AI_BomeClown ai = new();
            List<Skill> s = Enemy("S2_BombClown", ai, 3).Skills;
            B.TurnNum = 1;
            Assert.Equal(new[] { s[1], s[0], s[0] }, new[] { 0, 1, 2 }.Select(ai.SkillSelect).ToArray());
            B.TurnNum = 2;
            Assert.Same(s[2], ai.SkillSelect(0));
            Assert.Contains(ai.SkillSelect(3), s);
            Plugin.Load(2);
            s.RemoveRange(1, 2);
            Assert.Same(s[0], ai.SkillSelect(0));
        }

        /// <summary>
        /// At level 3 the select returns skill 0 and resets NowTurnZero to false; after
        /// Plugin.Load(2) a set flag stays true through the call.
        /// </summary>
        [Fact]
        public void LightClearsNowTurnZeroBeforeItsOwnSelect()
        {
            Battle(3);
            Ai_TheLight ai = new() { NowTurnZero = true };
            List<Skill> s = Enemy("S3_TheLight", ai, 1).Skills;
            Assert.Same(s[0], ai.SkillSelect(0));
            Assert.False(ai.NowTurnZero);
            Plugin.Load(2);
            ai.NowTurnZero = true;
            ai.SkillSelect(0);
            Assert.True(ai.NowTurnZero);
        }

        /// <summary>
        /// Applies from level 0. Above 70% HP (71 of 100), four selects give skills 1, 2, 3, 1. At
        /// exactly 70 HP the same kind of run gives skill 0 in place of skill 1.
        /// </summary>
        [Fact]
        public void PopeCyclesAndPlaysSkill0At70PercentHpByTurn()
        {
            Battle(0);
            Boss_Pope_AI ai = new();
            List<Skill> s = Enemy("S3_Boss_Pope", ai, 4).Skills;
            ai.BChar.Info.BaseStat.maxhp = 100;
            ai.BChar.Info.Hp = 71;
            Assert.Equal(new[] { s[1], s[2], s[3], s[1] }, new[] { 0, 0, 0, 0 }.Select(ai.SkillSelect).ToArray());
            ai.BChar.Info.Hp = 70;
            Assert.Equal(new[] { s[0], s[2], s[3], s[0] }, new[] { 0, 1, 0, 0 }.Select(ai.SkillSelect).ToArray());
            ai.Turn = 0;
            Assert.Contains(ai.SkillSelect(1), s);
        }

        /// <summary>
        /// With two extra actions queued, both golem AIs pick skill 0 at level 4, and SpeedChange
        /// turns actions 0, 1 and 2 into speeds 4, 6 and 99 instead of the given 7. At level 3 the
        /// 7 is kept, and skill 1 must turn up within 64 selects.
        /// </summary>
        [Theory]
        [InlineData(typeof(AI_S4_Golem))]
        [InlineData(typeof(AI_S4_Golem2))]
        public void GolemsUseSkill0AtTheSpeedTable(Type type)
        {
            Battle(4);
            AI ai = (AI)Activator.CreateInstance(type);
            List<Skill> s = Enemy("S4_Golem", ai, 2).Skills;
            ai.BChar.Info.PlusActCount.AddRange(new[] { 1, 1 });
            Assert.Same(s[0], ai.SkillSelect(0));
            Assert.Equal(new[] { 4, 6, 99 }, new[] { 0, 1, 2 }.Select(a => ai.SpeedChange(s[0], a, 7)));
            Plugin.Load(3);
            Assert.Equal(7, ai.SpeedChange(s[0], 2, 7));
            Assert.Contains(s[1], Enumerable.Range(0, 64).Select(i => ai.SkillSelect(0)));
        }

        /// <summary>
        /// At level 4, turn 1 gives skill 0 and turn 2 gives skill 1; at level 3 the single
        /// remaining skill is returned.
        /// </summary>
        [Fact]
        public void SummonerPlaysSkill0EveryThirdTurnElseSkill1()
        {
            Battle(4);
            AI_S4_Summoner ai = new();
            List<Skill> s = Enemy("S4_Summoner", ai, 2).Skills;
            B.TurnNum = 1;
            Assert.Same(s[0], ai.SkillSelect(0));
            B.TurnNum = 2;
            Assert.Same(s[1], ai.SkillSelect(0));
            Plugin.Load(3);
            s.RemoveAt(1);
            Assert.Same(s[0], ai.SkillSelect(0));
        }

        /// <summary>
        /// The offer must be A1, A2 and B1. B2 is left out as Disposable, and C1 is left out
        /// because its user C is down. Each offered card costs one AP less than its data (B1 goes
        /// from 3 to 2), is marked isExcept and is mastered by the ally whose key is its User. The
        /// golem gains one B_Golem_S_0_C stack, and after two uses the Golem_0 line has been spoken
        /// once.
        /// </summary>
        [Fact]
        public void GolemCardOffersThreeCheaperAllySkillsAndSpeaksOnce()
        {
            Battle(3, "A1,A,2,0,", "A2,A,1,0,", "B1,B,3,0,", "B2,B,1,1,", "C1,C,1,0,");
            Extended_Golem_P_1 ex = new() { BChar = Ally("A") };
            Ally("B");
            Ally("C").Info.Incapacitated = true;
            BattleEnemy golem = Enemy("Boss_Golem");
            Buff<P_Golem_0>(golem, "B_Golem_P");
            ex.SkillUseSingle(null, null);
            List<Skill> offered = BattleSystem.OtherSkillSelectSkills;
            Assert.Equal(new[] { "A1", "A2", "B1" }, offered.Select(x => x.MySkill.Key).OrderBy(k => k));
            Assert.All(offered, x => Assert.True(x._AP == x.MySkill.UseAp - 1 && x.isExcept && x.Master.Info.KeyData == x.MySkill.User));
            Assert.Equal(1, golem.BuffReturn("B_Golem_S_0_C", false).StackNum);
            ex.SkillUseSingle(null, null);
            Assert.Equal(new[] { I2.Loc.ScriptLocalization.CharText_Enemy.Golem_0 }, BattleText.Texts);
        }

        /// <summary>
        /// With four enemies, the first use summons the Queue_MBoss2_0_Summons enemy as the fifth.
        /// The second use, now at five enemies, summons nothing, and the AI's Ready ends at 2.
        /// </summary>
        [Fact]
        public void TankReadiesAndSummonsItsQueueUnderFiveEnemies()
        {
            Battle(3);
            AI_MBoss2_0_0 ai = new();
            Extended_MBoss2_0_2 ex = new() { BChar = Enemy("MBoss2_0", ai) };
            Enemy("a");
            Enemy("b");
            Enemy("c");
            ex.SkillUseSingle(null, null);
            Assert.Equal("Queue_MBoss2_0_Summons", B.EnemyTeam.Chars[4].Info.KeyData);
            ex.SkillUseSingle(null, null);
            Assert.True(ai.Ready == 2 && B.EnemyList.Count == 5);
        }

        /// <summary>
        /// At level 4 the MBoss2_1_5 skill text is replaced by one containing Countdown, while
        /// Extended_Azar_2 passes the text through unchanged.
        /// </summary>
        [Fact]
        public void JokerTimeSkillTextIsReplaced()
        {
            Battle(4);
            Assert.Contains("Countdown", new SkillExtended_MBoss2_1_5().DescExtended("d"));
            Assert.Equal("d", new Extended_Azar_2().DescExtended("d"));
        }

        /// <summary>
        /// Using Extended_Azar_2 from a Pharos mage adds exactly one enemy, which is a witch, a
        /// warrior or a wolf.
        /// </summary>
        [Fact]
        public void MageSummonsAWitchAWarriorOrAWolf()
        {
            Battle(3);
            new Extended_Azar_2 { BChar = Enemy("S2_Pharos_Mage") }.SkillUseSingleAfter(null, null);
            Assert.Contains(Assert.Single(B.EnemyList.Skip(1)).Info.KeyData, new[] { "S2_PharosWitch", "S2_Pharos_Warrior", "S3_Wolf" });
        }

        /// <summary>
        /// While the balloon lives, BattleStart adds only the expected line of text. Once the
        /// balloon is down, BattleStart adds a new balloon and no text, so the team ends with the
        /// pope and two balloons.
        /// </summary>
        [Fact]
        public void PopeSpeaksInsteadOfSummoningWhileBalloonStands()
        {
            Battle(0);
            B_S3_Boss_Pope_P_0 p = Buff<B_S3_Boss_Pope_P_0>(Enemy("S3_Boss_Pope"), "B_S3_Boss_Pope_P_0");
            BattleEnemy balloon = Enemy("S3_PopeBallon");
            p.BattleStart();
            Assert.Contains("防教主", Assert.Single(BattleText.Texts));
            balloon.Info.Incapacitated = true;
            p.BattleStart();
            Assert.Single(BattleText.Texts);
            Assert.Equal(new[] { "S3_Boss_Pope", "S3_PopeBallon", "S3_PopeBallon" }, B.EnemyTeam.Chars.Select(x => x.Info.KeyData));
        }

        /// <summary>
        /// Two FixedUpdate calls must add one S4_King_Ex_0 to the first hand card only and give one
        /// B_S4_KingWait_C stack to the living phase 1 king. The down king placed first in the team
        /// is skipped.
        /// </summary>
        [Fact]
        public void KingMarksTheFirstCardAndFirstLivingKingOnce()
        {
            Battle(15);
            Enemy("S4_King_0").Info.Incapacitated = true;
            BattleEnemy king = Enemy("S4_King_0", new Ai_King { Phase = 1 });
            P_King p = Buff<P_King>(king, "P_King");
            Skill[] hand = { new(), new() };
            B.AllyTeam.Skills.AddRange(hand);
            p.FixedUpdate();
            p.FixedUpdate();
            Assert.Equal("S4_King_Ex_0", Assert.Single(hand[0].AllExtendeds).Key);
            Assert.Empty(hand[1].AllExtendeds);
            Assert.Equal(1, king.BuffReturn("B_S4_KingWait_C", false).StackNum);
            Assert.Empty(B.EnemyTeam.Chars[0].Buffs);
        }

        /// <summary>
        /// Choosing a card through Del marks that card's Master, here a minion, with
        /// B_S4_King_minion_0_0_T.
        /// </summary>
        [Fact]
        public void KingP2StartMarksTheChosenSkillsMaster()
        {
            Battle(3);
            BattleEnemy minion = Enemy("S4_King_minion_0");
            new S_S4_King_P2Start { BChar = Enemy("S4_King_0") }.Del(new SkillButton { Myskill = new Skill { Master = minion } });
            Assert.True(minion.BuffFind("B_S4_King_minion_0_0_T", false));
        }

        /// <summary>
        /// At 601 HP the king is left alone. After HPChange at 600 and again at 550, the HP is put
        /// back to 600 and KingWait is gone, and B_S4_King_P1_Half has two stacks. The half-form
        /// sprite, a 60-frame shake, the sword sound and the sword image at x -7.19 follow.
        /// </summary>
        [Fact]
        public void KingIsHeldAt600HpAndTurnsToItsHalfForm()
        {
            Battle(3);
            C_King c = new() { Phase_1_2 = new Sprite(), KingSword = new GameObject("KingSword") };
            BattleEnemy king = Enemy("S4_King_0", new Ai_King { Phase = 1 });
            king.MyComponent = c;
            king.Info.Hp = 601;
            king.BuffAdd("B_S4_KingWait_C", king, false);
            P_King p = Buff<P_King>(king, "P_King");
            p.FixedUpdate();
            p.HPChange();
            Assert.Equal(601, king.HP);
            king.Info.Hp = 600;
            p.HPChange();
            king.Info.Hp = 550;
            p.HPChange();
            Assert.True(king.HP == 600 && !king.BuffFind("B_S4_KingWait_C", false));
            Assert.Equal(2, king.BuffReturn("B_S4_King_P1_Half", false).StackNum);
            Assert.Same(c.Phase_1_2, king.NowSprite);
            Assert.Equal(60, king.UI.CharShake.ShakeFrames);
            Assert.Equal("Sword Hitting Metal", DarkTonic.MasterAudio.MasterAudio.LastSound);
            Assert.Equal(-7.19f, p.KingSwordImage.transform.position.x);
        }

        /// <summary>
        /// While MBoss2_1 is absent, two FixedUpdate calls plus Turn give S1 one
        /// Extended_Mboss2_Skill_P, not two, and skip the 0 AP debug card and the LucySkill card.
        /// Once MBoss2_1 is present, a new S1 card gets nothing.
        /// </summary>
        [Fact]
        public void TimePassiveMarksHandOnceWhileMBoss21IsDown()
        {
            Battle(6, "S1,A,1,0,", "S_DebugSkill,,0,0,", "L1,,1,0,LucySkill");
            B_MBoss2_1_P p = Buff<B_MBoss2_1_P>(Enemy("MBoss2_0"), "B_MBoss2_1_P");
            List<Skill> hand = B.AllyTeam.Skills;
            hand.AddRange(new[] { "S1", "S_DebugSkill", "L1" }.Select(k => Skill.TempSkill(k, null, B.AllyTeam)));
            p.FixedUpdate();
            p.FixedUpdate();
            p.Turn();
            Assert.Equal(new[] { 1, 0, 0 }, hand.Select(x => x.AllExtendeds.OfType<Extended_Mboss2_Skill_P>().Count()));
            Enemy("MBoss2_1");
            hand.Add(Skill.TempSkill("S1", null, B.AllyTeam));
            p.FixedUpdate();
            Assert.Empty(hand[3].AllExtendeds);
        }

        /// <summary>
        /// Extended_Prime_S_3 must clear the girl's four debuffs, including both B_S3_Pope_P_2
        /// additions. It must also move the two casts carrying the pope's extended out of
        /// CastSkills and into the action window's Wasted list in order, while the third cast
        /// stays.
        /// </summary>
        [Fact]
        public void PopcornGirlClearsDebuffsAndWastesEveryPopeCast()
        {
            Battle(0);
            BattleChar girl = Ally("S2_PopcornGirlC");
            Array.ForEach(new[] { "B_S2_Mainboss_1_LeftDebuff", "B_S2_Mainboss_1_RightDebuf", "B_S3_Pope_P_2", "B_S3_Pope_P_2" }, k => girl.BuffAdd(k, girl, false));
            Skill[] cast = { new(), new(), new() };
            Array.ForEach(cast[..2], x => x.ExtendedAdd(Skill_Extended.DataToExtended("Skill_Extended_B_S3_Boss_Pope_P_0_2")));
            B.CastSkills.AddRange(cast.Select(x => new CastingSkill { skill = x }));
            new Extended_Prime_S_3 { BChar = girl }.SkillUseSingle(null, null);
            Assert.Empty(girl.Buffs);
            Assert.Same(cast[2], Assert.Single(B.CastSkills).skill);
            Assert.Equal(cast[..2], B.ActWindow.Wasted);
        }

        /// <summary>
        /// At level 14 the timer is 115 for the Joker and MBoss2_0 queues and 90 for any other
        /// queue. After the loop the queue is still Queue_MBoss2_0, so the result of 90 at level 13
        /// shows the level limit.
        /// </summary>
        [Fact]
        public void TrialOfTimeIs115InTankAndJokerBattlesAboveLevel13()
        {
            Battle(14);
            foreach ((string q, float timer) in new[] { ("Queue_S1_Other", 90f), ("Queue_S2_Joker", 115f), ("Queue_MBoss2_0", 115f) })
            {
                B.MainQueueData = new GDEEnemyQueueData(q);
                Assert.Equal(timer, new EventBattle_TrialofTime().SetTimer());
            }
            Plugin.Load(13);
            Assert.Equal(90f, new EventBattle_TrialofTime().SetTimer());
        }
    }
}
