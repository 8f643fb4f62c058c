using System.IO;
using System.Text.Json;

namespace AionDPS.Aion2.Protocol;

/// <summary>A board's name, how many of its nodes are active and the stat totals they grant.</summary>
public sealed record Aion2DaevanionSummary(string Name, int ActiveNodes, IReadOnlyDictionary<string, int> Stats);

/// <summary>
/// Daevanion boards and nodes from assets/aion2/daevanion/boards.json, read once; a missing or
/// broken file leaves the catalog empty, so boards show by number and grant no known stats.
/// </summary>
public static class Aion2DaevanionCatalog
{
    private static readonly Lazy<BoardDocument> Document = new(Read);

    public static string BoardName(int boardId) =>
        Board(boardId)?.Name is { Length: > 0 } name ? name : $"Tabuleiro {boardId}";

    public static string? ActiveNodeIcon(int boardId) => Board(boardId)?.ActiveNodeIcon;

    /// <summary>
    /// Every distinct node id counts as active; stats add up the values of the catalogued nodes of
    /// this board among them, by stat key.
    /// </summary>
    public static Aion2DaevanionSummary Summarize(int boardId, IReadOnlyList<int> nodeIds)
    {
        var active = nodeIds.ToHashSet();
        var stats = Document.Value.Nodes
            .Where(node => node.Board == boardId && active.Contains(node.Id) && node.Key.Length > 0)
            .GroupBy(node => node.Key)
            .ToDictionary(group => group.Key, group => group.Sum(node => node.Value));
        return new Aion2DaevanionSummary(BoardName(boardId), active.Count, stats);
    }

    private static BoardEntry? Board(int boardId) => Document.Value.Boards.FirstOrDefault(board => board.Id == boardId);

    private static BoardDocument Read()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "assets", "aion2", "daevanion", "boards.json");
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<BoardDocument>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new BoardDocument()
                : new BoardDocument();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new BoardDocument();
        }
    }

    private sealed class BoardEntry
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? ActiveNodeIcon { get; set; }
    }

    private sealed class BoardDocument
    {
        public List<BoardEntry> Boards { get; set; } = [];
        public List<Aion2DaevanionNode> Nodes { get; set; } = [];
    }
}
