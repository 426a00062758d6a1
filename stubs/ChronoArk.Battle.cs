// Stand-in for Chrono Ark's battle: the battle system, its teams, characters, buffs, skills,
// skill extendeds and enemy AIs, in the plain shape that Advanced Mod's patches read and write.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameDataEditor;
using UnityEngine;

public struct Stat
{
    public int maxhp;
    public int atk;
    public int spd;
    public float dod;
    public float hit;
    public float crihit;
    public float DMGTaken;
    public float HIT_CC;
    public float RES_CC;
    public float RES_DEBUFF;
    public float RES_DOT;

    public static Stat operator +(Stat a, Stat b)
    {
        return new Stat
        {
            maxhp = a.maxhp + b.maxhp,
            atk = a.atk + b.atk,
            spd = a.spd + b.spd,
            dod = a.dod + b.dod,
            hit = a.hit + b.hit,
            crihit = a.crihit + b.crihit,
            DMGTaken = a.DMGTaken + b.DMGTaken,
            HIT_CC = a.HIT_CC + b.HIT_CC,
            RES_CC = a.RES_CC + b.RES_CC,
            RES_DEBUFF = a.RES_DEBUFF + b.RES_DEBUFF,
            RES_DOT = a.RES_DOT + b.RES_DOT
        };
    }
}

public struct PerStat
{
    public int Damage;
    public int MaxHP;
}

public class PassiveBase
{
    public Stat PlusStat;
    public PerStat PlusPerStat;

    public virtual BattleChar BChar { get; set; }
}

public interface IP_CampFire
{
    void Camp();
}

public class Buff : PassiveBase
{
    public GDEBuffData BuffData;

    public int StackNum { get; internal set; }

    public virtual void Init()
    {
    }

    public virtual void FixedUpdate()
    {
    }

    public void BuffStat()
    {
        BChar?.Info.ForceGetStat();
    }
}

public class B_Witch_1_S_T : Buff
{
    public override void Init()
    {
        base.Init();
    }
}

public class B_Reaper_3 : Buff
{
    public override void Init()
    {
        base.Init();
    }
}

public class B_CursedMob : Buff
{
    private List<ItemBase> Itemviews = new List<ItemBase>();

    public override void Init()
    {
        base.Init();
    }

    public void Uncurse()
    {
        PlusStat = new Stat();
        PlusPerStat = new PerStat();
        Itemviews.Clear();
        BuffStat();
    }
}

public class P_Golem_0 : Buff
{
    public bool golemSkillFlag;
}

public class B_S3_Boss_Pope_P_0 : Buff
{
    public void BattleStart()
    {
        BattleSystem.DelayInput(BattleSystem.instance.NewEnemyAutoPos("S3_PopeBallon"));
    }
}

public class P_King : Buff
{
    public Ai_King MainAI;
    public GameObject KingSwordImage;

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (MainAI == null)
        {
            MainAI = (BChar as BattleEnemy).Ai as Ai_King;
        }
    }

    public void HPChange()
    {
    }
}

public class B_RemialPaint : Buff
{
    public int PlusDamageTick;

    public override void FixedUpdate()
    {
        base.FixedUpdate();
    }
}

public class B_MBoss2_1_P : Buff
{
    public override void FixedUpdate()
    {
        base.FixedUpdate();
    }

    public void Turn()
    {
    }
}

public class Skill_Extended : PassiveBase
{
    public string Key;
    public Skill MySkill;

    public virtual string DescExtended(string desc)
    {
        return desc;
    }

    public static Skill_Extended DataToExtended(string Key)
    {
        Type type = typeof(Skill_Extended).Assembly.GetTypes().FirstOrDefault(t => t.Name == Key && typeof(Skill_Extended).IsAssignableFrom(t));
        Skill_Extended extended = type != null ? (Skill_Extended)Activator.CreateInstance(type) : new Skill_Extended();
        extended.Key = Key;
        return extended;
    }
}

public class Extended_Golem_P_1 : Skill_Extended
{
    public void SkillUseSingle(Skill SkillD, List<BattleChar> Targets)
    {
    }

    public void Del(SkillButton Mybutton)
    {
    }
}

public class Extended_MBoss2_0_2 : Skill_Extended
{
    public void SkillUseSingle(Skill SkillD, List<BattleChar> Targets)
    {
    }
}

public class SkillExtended_MBoss2_1_5 : Skill_Extended
{
}

public class Extended_Azar_2 : Skill_Extended
{
    public void SkillUseSingleAfter(Skill SkillD, List<BattleChar> Targets)
    {
    }
}

public class S_S4_King_P2Start : Skill_Extended
{
    public void Del(SkillButton Mybutton)
    {
    }
}

public class SkillExtended_UnCurse : Skill_Extended
{
    public void SkillUseSingle(Skill SkillD, List<BattleChar> Targets)
    {
    }
}

public class Extended_Prime_S_3 : Skill_Extended
{
    public void SkillUseSingle(Skill SkillD, List<BattleChar> Targets)
    {
    }
}

public class Extended_Mboss2_Skill_P : Skill_Extended
{
}

public class AI
{
    public BattleChar BChar;

    public virtual Skill SkillSelect(int ActionCount)
    {
        return SkillRandomSelect(BChar.Skills);
    }

    public virtual int SpeedChange(Skill skill, int ActionCount, int OriginSpeed)
    {
        return OriginSpeed;
    }

    public Skill SkillRandomSelect(List<Skill> skills)
    {
        return skills[UnityEngine.Random.Range(0, skills.Count)];
    }
}

public class AI_Witch : AI
{
    public override Skill SkillSelect(int ActionCount)
    {
        return base.SkillSelect(ActionCount);
    }
}

public class AI_Joker : AI
{
    public override Skill SkillSelect(int ActionCount)
    {
        return base.SkillSelect(ActionCount);
    }
}

public class AI_BomeClown : AI
{
    public override Skill SkillSelect(int ActionCount)
    {
        return base.SkillSelect(ActionCount);
    }
}

public class Ai_TheLight : AI
{
    public bool NowTurnZero;

    public override Skill SkillSelect(int ActionCount)
    {
        return base.SkillSelect(ActionCount);
    }
}

public class Boss_Pope_AI : AI
{
    public int Turn;
    public int Num;

    public override Skill SkillSelect(int ActionCount)
    {
        return base.SkillSelect(ActionCount);
    }
}

public class AI_MBoss2_0_0 : AI
{
    public int Ready;
}

public class Ai_King : AI
{
    public int Phase;
}

public class AI_S4_Golem : AI
{
    public override Skill SkillSelect(int ActionCount)
    {
        return base.SkillSelect(ActionCount);
    }

    public override int SpeedChange(Skill skill, int ActionCount, int OriginSpeed)
    {
        return base.SpeedChange(skill, ActionCount, OriginSpeed);
    }
}

public class AI_S4_Golem2 : AI
{
    public override Skill SkillSelect(int ActionCount)
    {
        return base.SkillSelect(ActionCount);
    }

    public override int SpeedChange(Skill skill, int ActionCount, int OriginSpeed)
    {
        return base.SpeedChange(skill, ActionCount, OriginSpeed);
    }
}

public class AI_S4_Summoner : AI
{
    public override Skill SkillSelect(int ActionCount)
    {
        return base.SkillSelect(ActionCount);
    }
}

public class Character
{
    private int hp;
    internal BattleChar BChar;

    public string KeyData;
    public bool Incapacitated;
    public Stat BaseStat;
    public List<int> PlusActCount = new List<int>();
    public PassiveBase Passive;
    public List<ItemBase> Equip = new List<ItemBase>();

    public int Hp
    {
        get => Math.Min(hp, get_stat.maxhp);
        set => hp = Math.Min(value, get_stat.maxhp);
    }

    public Stat get_stat
    {
        get
        {
            Stat stat = BaseStat;
            PerStat per = new PerStat();
            foreach (Buff buff in BChar?.Buffs ?? new List<Buff>())
            {
                stat += buff.PlusStat;
                per.Damage += buff.PlusPerStat.Damage;
                per.MaxHP += buff.PlusPerStat.MaxHP;
            }
            stat.maxhp = stat.maxhp * (100 + per.MaxHP) / 100;
            stat.atk = stat.atk * (100 + per.Damage) / 100;
            return stat;
        }
    }

    public GDECharacterData GetData => new GDECharacterData(KeyData);

    public void HealHP(int num, bool b)
    {
        Hp += num;
    }

    public void ForceGetStat()
    {
        Hp = hp;
    }
}

public class CharUI
{
    public ShakeObject CharShake = new ShakeObject();
}

public class ShakeObject
{
    public int ShakeFrames;

    public void ShakeEndbled(float a, float b, int c)
    {
        ShakeFrames = c;
    }
}

public class BattleChar
{
    private Character info;

    public BattleTeam MyTeam;
    public List<Skill> Skills = new List<Skill>();
    public List<Buff> Buffs = new List<Buff>();
    public CharUI UI = new CharUI();

    public Character Info
    {
        get => info;
        set
        {
            info = value;
            info.BChar = this;
        }
    }

    public BattleSystem BattleInfo => BattleSystem.instance;
    public int HP => Info.Hp;
    public Stat GetStat => Info.get_stat;

    public bool BuffFind(string key, bool b)
    {
        return BuffReturn(key, b) != null;
    }

    public Buff BuffReturn(string key, bool b)
    {
        return Buffs.Find(x => x.BuffData.Key == key);
    }

    public Buff BuffAdd(string key, BattleChar UseChar, bool hide, int PlusTagPer = 0, bool debuffnonuser = false, int RemainTime = -1, bool StringHide = false)
    {
        Buff buff = BuffReturn(key, false);
        if (buff == null)
        {
            Type type = typeof(Buff).Assembly.GetTypes().FirstOrDefault(t => t.Name == key && typeof(Buff).IsAssignableFrom(t));
            buff = type != null ? (Buff)Activator.CreateInstance(type) : new Buff();
            buff.BuffData = new GDEBuffData(key);
            buff.BChar = this;
            Buffs.Add(buff);
        }
        buff.StackNum++;
        buff.Init();
        return buff;
    }

    public void BuffRemove(string key, bool b)
    {
        Buffs.RemoveAll(x => x.BuffData.Key == key);
    }
}

public class EnemyCharUI
{
    public CharCustom custom = new CharCustom();
}

public class CharCustom
{
    public GameObject Head = new GameObject("Head");
}

public class C_King : MonoBehaviour
{
    public Sprite Phase_1_2;
    public GameObject KingSword;
}

public class BattleEnemy : BattleChar
{
    public AI Ai;
    public EnemyCharUI MyUIObject = new EnemyCharUI();
    public MonoBehaviour MyComponent;
    public Sprite NowSprite;

    public void ChangeSprite(Sprite sprite)
    {
        NowSprite = sprite;
    }
}

public class BattleTeam
{
    public List<Skill> Skills = new List<Skill>();
    public List<BattleChar> Chars = new List<BattleChar>();

    public List<BattleChar> AliveChars => Chars.FindAll(x => !x.Info.Incapacitated);
    public List<BattleChar> AliveChars_Vanish => AliveChars;

    public List<BattleChar> GetAliveChars()
    {
        return AliveChars;
    }

    public void Add(Skill skill, bool b)
    {
        Skills.Add(skill);
    }

    public void UpdateEnemyList()
    {
        BattleSystem.instance.EnemyList = AliveChars.OfType<BattleEnemy>().ToList();
    }

    public void MyTurn()
    {
    }

    public void Update()
    {
    }

    public void HandTurnCheck()
    {
    }
}

public class BattleActWindow
{
    public List<Skill> Wasted = new List<Skill>();

    public void CastingWaste(Skill skill)
    {
        Wasted.Add(skill);
    }
}

public class CastingSkill
{
    public Skill skill;
}

public class BattleSystem
{
    public static BattleSystem instance;
    public static List<Skill> OtherSkillSelectSkills;

    public BattleTeam AllyTeam = new BattleTeam();
    public BattleTeam EnemyTeam = new BattleTeam();
    public List<BattleEnemy> EnemyList = new List<BattleEnemy>();
    public BattleChar DummyChar = new BattleChar { Info = new Character() };
    public int TurnNum;
    public int FogTurn;
    public bool BossBattle;
    public bool CurseBattle;
    public GDEEnemyQueueData MainQueueData;
    public List<CastingSkill> CastSkills = new List<CastingSkill>();
    public BattleActWindow ActWindow = new BattleActWindow();

    public static void DelayInput(IEnumerator E)
    {
        while (E.MoveNext())
        {
            if (E.Current is IEnumerator inner) DelayInput(inner);
        }
    }

    public static IEnumerator I_OtherSkillSelect(List<Skill> Skills, SkillButton.SkillClickDel Del, string Text, bool a, bool b, bool c, bool d, bool e)
    {
        OtherSkillSelectSkills = Skills;
        yield break;
    }

    public IEnumerator NewEnemy(string key)
    {
        BattleEnemy enemy = new BattleEnemy { Info = new Character { KeyData = key }, MyTeam = EnemyTeam };
        EnemyTeam.Chars.Add(enemy);
        EnemyList.Add(enemy);
        yield break;
    }

    public IEnumerator NewEnemyAutoPos(string key)
    {
        return NewEnemy(key);
    }
}

public class BattleText
{
    public static List<string> Texts = new List<string>();

    public static IEnumerator InstBattleText_Co(Vector3 pos, string text)
    {
        Texts.Add(text);
        yield break;
    }
}

public class Skill
{
    public int _AP;
    public bool isExcept;
    public BattleChar Master;
    public GDESkillData MySkill;
    public List<Skill_Extended> AllExtendeds = new List<Skill_Extended>();

    public static Skill TempSkill(string Key, BattleChar input, BattleTeam team)
    {
        GDESkillData data = PlayData.ALLSKILLLIST.Find(x => x.Key == Key);
        return new Skill { MySkill = data, Master = input, _AP = data.UseAp };
    }

    public Skill_Extended ExtendedFind(string key, bool b)
    {
        return AllExtendeds.Find(x => x.Key == key || x.GetType().Name == key);
    }

    public void ExtendedAdd(Skill_Extended ex)
    {
        ex.MySkill = this;
        ex.BChar = Master;
        AllExtendeds.Add(ex);
    }
}

public class SkillButton
{
    public delegate void SkillClickDel(SkillButton Mybutton);

    public Skill Myskill;
}

public class EventBattle_TrialofTime
{
    public float SetTimer()
    {
        return 90f;
    }
}
