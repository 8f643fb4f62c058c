/*
 * Checks the static lookup tables that turn game ids into display data: servers, skills, class
 * codes, Daevanion boards, items, bosses, field bosses and class names, plus the update service's
 * configured flag. Most tests pair a known id with an unknown one. That pins both the stored value
 * and the fallback, which is either null or a Portuguese label built from the number.
 */
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;
using AionDPS.Data;
using AionDPS.Update;

namespace AionDPS.Tests;

public class CatalogTests
{
    [Fact]
    public void ServersResolveNamesRegionsAndTiers()
    {
        // An unknown server id gets a generated "Servidor N" name rather than null, yet its region
        // code is null, so a name alone does not show that a server is listed.
        Assert.Equal("Asmodae", Aion2Servers.NameOf(1003));
        Assert.Equal("Servidor 9", Aion2Servers.NameOf(9));
        Assert.Null(Aion2Servers.RegionCodeOf(9));
        Assert.Equal(2, Aion2Servers.Of(1003)?.Tier);
        // The region lookup returns exactly 1001, 1002 and 1003 in that order; an unlisted code
        // gives an empty list rather than null.
        Assert.Equal([1001, 1002, 1003], Aion2Servers.ServerIdsForRegion("NA"));
        Assert.Empty(Aion2Servers.ServerIdsForRegion("kr"));
    }

    [Theory]
    [InlineData(11010000, "Sample Slash")]
    [InlineData(11010007, "Sample Slash")] // a level of the skill falls back to its base
    [InlineData(99990001, "99990001")]
    public void SkillNamesFallBackToTheBaseSkill(int skillId, string expected) =>
        Assert.Equal(expected, Aion2SkillNames.NameOf(skillId, Aion2SkillNames.Load()));

    [Theory]
    [InlineData(4, "Gladiator")]
    [InlineData(5, "Gladiator")]
    [InlineData(33, "Chanter")]
    [InlineData(3, null)]
    [InlineData(36, null)]
    public void ClassCodesComeFourPerClass(int classCode, string? expected) =>
        Assert.Equal(expected, Aion2SkillNames.ClassFromCode(classCode));

    [Fact]
    public void BuffsAndDisplayNames()
    {
        Assert.True(Aion2SkillNames.IsBuffEffect(11020003));
        Assert.False(Aion2SkillNames.IsBuffEffect(11010000));
        // Display only swaps the auto-attack marker for its Portuguese label; other skill names
        // pass through as they are.
        Assert.Equal("Ataque automático", Aion2SkillNames.Display("(auto attack)"));
        Assert.Equal("Sample Slash", Aion2SkillNames.Display("Sample Slash"));
        Assert.Null(Aion2SkillIcons.PathFor(11010000));
    }

    [Fact]
    public void DaevanionSummaryAddsTheBoardsOwnNodes()
    {
        // The node list repeats 101 and adds 201; the asserted count of 4 and the two-entry Stats
        // pin how repeats and nodes beyond board 1's own are handled, so a change there shows up
        // here.
        var summary = Aion2DaevanionCatalog.Summarize(1, [101, 102, 103, 201, 101]);

        Assert.Equal("Sample Board of Strength", summary.Name);
        Assert.Equal(4, summary.ActiveNodes);
        Assert.Equal(new Dictionary<string, int> { ["Ataque"] = 10, ["Acerto Crítico"] = 20 }, summary.Stats);
        // An unknown board gets a numbered Portuguese name but no icon.
        Assert.Equal("Tabuleiro 9", Aion2DaevanionCatalog.BoardName(9));
        Assert.Null(Aion2DaevanionCatalog.ActiveNodeIcon(9));
    }

    [Fact]
    public void ItemsCarryCategoryAndIcon()
    {
        var sword = Aion2ItemCatalog.Find(100000101);
        var cape = Aion2ItemCatalog.Find(130000401);

        // Null-conditional access turns a missing item into a tuple of nulls, so the assertion
        // reports a mismatch instead of throwing.
        Assert.Equal((1, "sample_greatsword.png", 500), (sword?.Category, sword?.Icon, sword?.ItemLevel));
        Assert.Null(sword?.IconLocalPath); // the icon file is not shipped
        // A catalogued item may lack an icon; Find still returns it, with Icon null.
        Assert.Equal((4, (string?)null), (cape?.Category, cape?.Icon));
        Assert.Null(Aion2ItemCatalog.Find(1));
    }

    [Theory]
    [InlineData(1, "Arma", "Comum", "Arma")]
    [InlineData(13, "Anel", "Grau 13", "Categoria 13")]
    [InlineData(99, "Espaço 99", "Grau 99", "Categoria 99")]
    public void ItemLabelsFallBackToTheNumber(int value, string slot, string grade, string category)
    {
        Assert.Equal(slot, Aion2ItemCatalog.SlotName(value));
        Assert.Equal(grade, Aion2ItemCatalog.GradeName(value));
        Assert.Equal(category, Aion2ItemCatalog.CategoryName(value));
    }

    [Fact]
    public void BossCatalogKnowsWhichBossEndsAnInstance()
    {
        var berk = Aion2BossCatalog.Find(2400101)!;
        var guardian = Aion2BossCatalog.Find(2400100)!;
        var warden = Aion2BossCatalog.Find(2400401)!;

        Assert.True(Aion2BossCatalog.IsFinalBoss(berk));
        Assert.Equal(600, berk.EnrageSeconds);
        // Completion depends on the dungeon as well as the boss: the warden completes dungeon 340
        // but not 341, and the guardian does not complete 310.
        Assert.False(Aion2BossCatalog.IsCompletionBoss(guardian, 310));
        Assert.True(Aion2BossCatalog.IsCompletionBoss(warden, 340));
        Assert.False(Aion2BossCatalog.IsCompletionBoss(warden, 341));
        Assert.Equal(("Ferocious Horn Den", "Raid"), Aion2BossCatalog.FindInstanceByDungeonId(330));
        // The boss name is given in lowercase and still resolves to an instance.
        Assert.Equal("Krao Cave", Aion2BossCatalog.InstanceForBossName("ultimate berk"));
        Assert.Null(Aion2BossCatalog.Find(1));
    }

    [Fact]
    public void FieldBossesClassesAndUpdateFeedShip()
    {
        Assert.Equal(20u, FieldBossCatalog.All[2002].MapId);
        Assert.False(FieldBossCatalog.All.ContainsKey(9));
        // A language with a translation gets it; one without, here "de", returns the English key
        // unchanged.
        Assert.Equal("Clérigo", ClassCatalog.DisplayName("Cleric", "pt"));
        Assert.Equal("Cleric", ClassCatalog.DisplayName("Cleric", "de"));
        Assert.True(UpdateService.IsConfigured);
    }
}
