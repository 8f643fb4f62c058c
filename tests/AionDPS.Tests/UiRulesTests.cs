using AionDPS.Combat;
using AionDPS.Ui;

namespace AionDPS.Tests;

/// <summary>The WPF-free rules the meter window rests on: the completion gate, the copied table and the Abyss rules.</summary>
public sealed class UiRulesTests
{
    private const uint Instance = 600_100;

    [Fact]
    public void CompletedRoomStaysSuppressedUntilTheGroupLeavesAndComesBack()
    {
        var gate = new GroupContentCompletionGate();
        Assert.False(gate.Blocks(5, Instance, false, true));

        gate.Complete(5);
        // A room already formed and ready when completed stays blocked, and so does a tick without a map.
        Assert.True(gate.Blocks(5, Instance, false, true));
        Assert.True(gate.Blocks(5, null, true, false));
        // Leaving for the open world is not enough; entering an instance again is.
        Assert.True(gate.Blocks(5, 100, false, true));
        Assert.False(gate.Blocks(5, Instance, false, true));
        Assert.False(gate.Blocks(5, Instance, false, true));
    }

    [Fact]
    public void AnotherRoomOrAGroupFormingAgainLiftsTheGate()
    {
        var gate = new GroupContentCompletionGate();
        gate.Complete(5);
        Assert.False(gate.Blocks(6, Instance, false, true));
        Assert.False(gate.Blocks(5, Instance, false, true));

        gate.Complete(5);
        Assert.True(gate.Blocks(5, Instance, true, null));
        Assert.False(gate.Blocks(5, Instance, false, null));

        gate.Complete(5);
        Assert.True(gate.Blocks(5, Instance, null, false));
        Assert.False(gate.Blocks(5, Instance, null, true));

        // A null room id keeps the suppression.
        gate.Complete(5);
        Assert.True(gate.Blocks(null, Instance, false, true));
    }

    [Fact]
    public void RankingTableAlignsItsColumns()
    {
        var table = AsciiTable.Render(
            ["#", "Nome", "Dano"],
            [["1", "Ana", "1.234.567"], ["2", "Bartolomeu", "89"], ["3"]],
            [true, false, true]);

        Assert.Equal(string.Join(Environment.NewLine,
            "```",
            "#  Nome             Dano",
            "-  ----------  ---------",
            "1  Ana         1.234.567",
            "2  Bartolomeu         89",
            "3",
            "```",
            ""), table);
        Assert.Equal("", AsciiTable.Render(["#"], [], [true]));
    }

    [Fact]
    public void AbyssSelfCheckPasses()
    {
        Assert.True(SelfCheckAbyssPvp.Run());
    }

    [Fact]
    public void AbyssPointsAreSignedAndGroupedAndLongSessionsShowHours()
    {
        Assert.Equal("+ 1.250", MainWindow.FormatSignedAbyssPoints(1_250));
        Assert.Equal("\u2212 12.000", MainWindow.FormatSignedAbyssPoints(-12_000));
        Assert.Equal("0", MainWindow.FormatSignedAbyssPoints(0));
        Assert.Equal("1:02:05", MainWindow.FormatAbyssSessionDuration(new TimeSpan(1, 2, 5)));
    }
}
