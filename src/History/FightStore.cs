using System.Text.Json;
using AionDPS.Combat;
using AionDPS.Combat.Sources;
using Microsoft.Data.Sqlite;

namespace AionDPS.History;

/// <summary>
/// The local fight history (SQLite): one row per stored fight, its summary in columns for the list and the
/// search, the rest of its detail as JSON. Times are stored as ticks.
/// </summary>
public sealed class FightStore : IDisposable
{
    private const string SummaryColumns = "game, server_name, started_at, ended_at, target_name, kind, total_damage, "
        + "participant_count, self_name, instance_name, content_type, outcome, pvp_kind, total_deaths, total_spiritstones, player_classes";

    private readonly SqliteConnection _connection;

    /// <summary>Participants, events, names and consumables of a fight, as the detail column holds them.</summary>
    private sealed record StoredDetail(
        IReadOnlyList<FightParticipant> Participants,
        IReadOnlyList<DamageEvent> Events,
        IReadOnlyDictionary<int, string?> Names,
        IReadOnlyList<ConsumableEvent> Consumables);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "A2 Overlay",
        "history.db");

    public FightStore(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        _connection.Open();
        Execute("""
            CREATE TABLE IF NOT EXISTS fights (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                game TEXT, server_name TEXT, started_at INTEGER NOT NULL, ended_at INTEGER NOT NULL,
                target_name TEXT, kind TEXT, total_damage INTEGER NOT NULL, participant_count INTEGER NOT NULL,
                self_name TEXT, instance_name TEXT, content_type TEXT, outcome TEXT, pvp_kind TEXT,
                total_deaths INTEGER NOT NULL, total_spiritstones INTEGER NOT NULL, player_classes TEXT NOT NULL,
                detail TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS fights_started_at ON fights (started_at);
            """);
    }

    public void Insert(FightDetail detail)
    {
        var s = detail.Summary;
        var classes = detail.Participants.Select(p => p.ClassName).Where(c => c is not null).Distinct().ToList();
        Execute($"""
            INSERT INTO fights ({SummaryColumns}, detail) VALUES ($game, $server, $started, $ended, $target, $kind, $damage,
                $participants, $self, $instance, $content, $outcome, $pvp, $deaths, $stones, $classes, $detail)
            """,
            ("$game", s.Game), ("$server", s.ServerName), ("$started", s.StartedAt.Ticks), ("$ended", s.EndedAt.Ticks),
            ("$target", s.TargetName), ("$kind", s.Kind), ("$damage", s.TotalDamage), ("$participants", s.ParticipantCount),
            ("$self", s.SelfName), ("$instance", s.InstanceName), ("$content", s.ContentType), ("$outcome", s.Outcome),
            ("$pvp", s.PvpKind), ("$deaths", s.TotalDeaths), ("$stones", s.TotalSpiritstones),
            ("$classes", JsonSerializer.Serialize(classes)),
            ("$detail", JsonSerializer.Serialize(new StoredDetail(detail.Participants, detail.Events, detail.Names, detail.Consumables))));
    }

    /// <summary>
    /// Stored fights, newest first, whose target, character or instance name holds <paramref name="search"/>
    /// (all of them for an empty search); a positive <paramref name="limit"/> caps the count.
    /// </summary>
    public List<FightSummary> Query(string? search = null, int limit = 0)
    {
        using var command = Command($"""
            SELECT id, {SummaryColumns} FROM fights
            WHERE $search IS NULL OR target_name LIKE $pattern OR self_name LIKE $pattern OR instance_name LIKE $pattern
            ORDER BY started_at DESC, id DESC LIMIT $limit
            """,
            ("$search", string.IsNullOrWhiteSpace(search) ? null : search), ("$pattern", $"%{search?.Trim()}%"),
            ("$limit", limit > 0 ? limit : -1));
        using var reader = command.ExecuteReader();
        var fights = new List<FightSummary>();
        while (reader.Read()) fights.Add(ReadSummary(reader));
        return fights;
    }

    /// <summary>The stored fight with this id, or null when there is none.</summary>
    public FightDetail? Load(long id)
    {
        using var command = Command($"SELECT id, {SummaryColumns}, detail FROM fights WHERE id = $id", ("$id", id));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        var stored = JsonSerializer.Deserialize<StoredDetail>(reader.GetString(17))!;
        return new FightDetail(ReadSummary(reader), stored.Participants, stored.Events, stored.Names, stored.Consumables);
    }

    public bool Delete(long id) => Execute("DELETE FROM fights WHERE id = $id", ("$id", id)) > 0;

    /// <summary>
    /// Drops the fights started more than <paramref name="retentionDays"/> ago, then all but the newest
    /// <paramref name="maxFights"/>; a limit of zero or less keeps everything.
    /// </summary>
    public void Prune(int retentionDays, int maxFights) =>
        Execute("""
            DELETE FROM fights WHERE $days > 0 AND started_at < $cutoff;
            DELETE FROM fights WHERE $max > 0
                AND id NOT IN (SELECT id FROM fights ORDER BY started_at DESC, id DESC LIMIT $max);
            """,
            ("$days", retentionDays), ("$cutoff", DateTime.Now.AddDays(-Math.Max(0, retentionDays)).Ticks), ("$max", maxFights));

    public void Dispose() => _connection.Dispose();

    private int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(sql, parameters);
        return command.ExecuteNonQuery();
    }

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] parameters)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private static FightSummary ReadSummary(SqliteDataReader r)
    {
        string? Text(int i) => r.IsDBNull(i) ? null : r.GetString(i);
        return new FightSummary(r.GetInt64(0), Text(1)!, Text(2)!, new DateTime(r.GetInt64(3)), new DateTime(r.GetInt64(4)),
            Text(5)!, Text(6)!, r.GetInt64(7), r.GetInt32(8), Text(9)!, Text(10), Text(11), Text(12), Text(13),
            r.GetInt32(14), r.GetInt32(15))
        {
            PlayerClasses = JsonSerializer.Deserialize<List<string>>(r.GetString(16))!,
        };
    }
}
