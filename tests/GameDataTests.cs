/*
 * Loads the bundled gdata.json through the plug-in at chosen levels and checks single fields of
 * the parsed data. This pins how each level and the Advanced+ settings change enemy stats, prices,
 * charges, stacks and stage lists. Field and Count index the nested dictionaries by entry key and
 * field name. Numbers come back boxed as long or double, so each expected value carries the
 * matching type.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameDataEditor;
using Xunit;

namespace AdvancedMod.Tests
{
    public class GameDataTests
    {
        private static Dictionary<string, object> LoadExample(int level, bool exAdvanced = false, int exLevel = 0)
        {
            // The plug-in loads first so its changes apply as the file is parsed, and InitFromText
            // must report success.
            Plugin.Load(level, exAdvanced, exLevel);
            Assert.True(GDEDataManager.InitFromText(File.ReadAllText("gdata.json")));
            return GDEDataManager.DataDictionary;
        }

        private static object Field(Dictionary<string, object> data, string key, string field)
        {
            // A missing key or field throws here, which fails the test.
            return ((Dictionary<string, object>)data[key])[field];
        }

        private static int Count(Dictionary<string, object> data, string key, string field)
        {
            return ((List<object>)Field(data, key, field)).Count;
        }

        [Fact]
        public void LevelTwentyRunsEveryCaseDownToOne()
        {
            Dictionary<string, object> data = LoadExample(20);
            // A boxed long is compared with a boxed long, so a value that had become a double
            // would not be equal.
            Assert.Equal(12L, Field(data, "S1_Carpenterdoll", "dodge"));
            Assert.Equal(95L, Field(data, "S1_Carpenterdoll", "hit"));
            Assert.Equal(6L, Field(data, "S1_Carpenterdoll", "atk"));
            // maxhp is checked within a range rather than against a single value.
            Assert.InRange((double)Field(data, "S1_Carpenterdoll", "maxhp"), 96.0, 112.0);
            Assert.Equal(18L, Field(data, "S3_Fugitive", "dodge"));
            Assert.Equal(2, Count(data, "S3_Fugitive", "Passives"));
            Assert.Equal(5L, Field(data, "S2_Joker", "dodge"));
            Assert.Equal(233L, Field(data, "S2_Joker", "maxhp"));
            Assert.Equal(100L, Field(data, "S2_Joker", "hit"));
            Assert.Equal(176L, Field(data, "Bread", "Price"));
            Assert.Equal(3L, Field(data, "LucysNecklace4", "Charge"));
            Assert.Equal(2L, Field(data, "RedHerb", "Stack"));
            Assert.Equal(4, Count(data, "Stage3", "Bosses"));
            Assert.Equal(6, Count(data, "Stage3", "FieldEnemy"));
            Assert.Equal(3L, Field(data, "Herb", "Stack"));
        }

        [Fact]
        public void LevelFiveRunsFiveThreeTwoAndOne()
        {
            Dictionary<string, object> data = LoadExample(5);
            Assert.Equal(176L, Field(data, "Bread", "Price"));
            Assert.Equal(233L, Field(data, "S2_Joker", "maxhp"));
            Assert.Equal(95L, Field(data, "S1_Carpenterdoll", "hit"));
            Assert.Equal(10L, Field(data, "S1_Carpenterdoll", "dodge"));
            Assert.Equal(100L, Field(data, "S1_Carpenterdoll", "maxhp"));
            Assert.Equal(2L, Field(data, "LucysNecklace4", "Charge"));
            Assert.Equal(1, Count(data, "Stage3", "Bosses"));
            Assert.Equal(6, Count(data, "Stage3", "FieldEnemy"));
            Assert.Equal(0, Count(data, "S3_Fugitive", "Passives"));
        }

        [Fact]
        public void LevelZeroLeavesEveryValueAsItWas()
        {
            string text = File.ReadAllText("gdata.json");
            Dictionary<string, object> data = LoadExample(0);
            // Both sides pass through the same Json serializer, so only differences in values can
            // fail this, not the file's formatting.
            Assert.Equal(Json.Serialize(Json.Deserialize(text)), Json.Serialize(data));
        }

        [Fact]
        public void AdvancedPlusAddsItsOwnChanges()
        {
            Dictionary<string, object> data = LoadExample(20, true, 2);
            // Advanced+ at level 2 on top of level 20 makes Joker's maxhp fractional and moves the
            // doll's maxhp range up from 96–112.
            Assert.Equal(267.95, Field(data, "S2_Joker", "maxhp"));
            Assert.Equal(7L, Field(data, "S1_Carpenterdoll", "atk"));
            Assert.InRange((double)Field(data, "S1_Carpenterdoll", "maxhp"), 110.9, 127.1);
        }

        [Theory]
        [InlineData(10, 10L, 3L)]
        [InlineData(11, 12L, 3L)]
        [InlineData(6, 10L, 2L)]
        [InlineData(7, 10L, 3L)]
        public void EachCaseStartsAtItsLevel(int level, long dodge, long charge)
        {
            // Dodge stays at 10 through level 10 and is 12 from level 11; the necklace charge is 2
            // at level 6 and 3 from level 7.
            Dictionary<string, object> data = LoadExample(level);
            Assert.Equal(dodge, Field(data, "S1_Carpenterdoll", "dodge"));
            Assert.Equal(charge, Field(data, "LucysNecklace4", "Charge"));
        }

        [Theory]
        [InlineData(10, 4)]
        [InlineData(5, 5)]
        public void ChoicesReturnsDistinctIndexesBelowTheLength(int length, int targets)
        {
            // When targets equals length, as in the second case, every index from 0 to length − 1
            // must appear exactly once.
            List<int> choices = AdvancedMod.Choices(length, targets);
            Assert.Equal(targets, choices.Distinct().Count());
            Assert.All(choices, c => Assert.InRange(c, 0, length - 1));
        }
    }
}
