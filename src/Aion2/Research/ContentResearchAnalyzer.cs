/*
 * Analyze reads a recorded session folder's frames.jsonl and markers.jsonl, sorts both by
 * timestamp, and pairs start/end markers into labelled intervals. Every frame is replayed through
 * a ContentCounterDecoder, and the resulting state is saved to decoded-state.json and
 * raw-counters.csv. Frames that fall inside each interval are grouped by label and opcode into
 * rows, which are written to analysis.csv and, together with the decoded fields, summarised in
 * analysis.md. The returned Result carries the output paths plus the interval and frame counts.
 */
using System.Text;
using System.Text.Json;

namespace AionDPS.Aion2.Research;

/// <summary>Analisa uma sessão já gravada; não depende da internet nem do jogo em execução.</summary>
public static class ContentResearchAnalyzer
{
    /// <summary>
    /// Intervals counts only completed start/end pairs, while Frames counts every parsed frame,
    /// including frames outside any interval.
    /// </summary>
    public sealed record Result(string CsvPath, string ReportPath, string RawCountersPath, int Intervals, int Frames);

    public static Result Analyze(string directory)
    {
        var root = Path.GetFullPath(directory);
        var framesPath = Path.Combine(root, "frames.jsonl");
        var markersPath = Path.Combine(root, "markers.jsonl");
        // Both inputs are required, and a missing one throws before any output file is created.
        if (!File.Exists(framesPath) || !File.Exists(markersPath))
            throw new FileNotFoundException("A sessao precisa conter frames.jsonl e markers.jsonl.");

        // Sorting lets the decoder see frames in time order whatever their order in the file, and
        // lets PairIntervals meet each start marker before its end.
        var frames = ReadLines<ContentResearchSession.FrameLine>(framesPath)
            .OrderBy(frame => frame.TimestampUtc).ToList();
        var markers = ReadLines<ContentResearchSession.MarkerLine>(markersPath)
            .OrderBy(marker => marker.TimestampUtc).ToList();
        var intervals = PairIntervals(markers);

        var decoder = new ContentCounterDecoder(null);
        // Convert.FromBase64String throws FormatException on malformed Data, which aborts the
        // whole analysis.
        foreach (var frame in frames)
            decoder.Accept(frame.Opcode, Convert.FromBase64String(frame.Data), frame.TimestampUtc);
        var statePath = Path.Combine(root, "decoded-state.json");
        File.WriteAllText(statePath, JsonSerializer.Serialize(decoder.State, new JsonSerializerOptions
        {
            WriteIndented = true
        }), Encoding.UTF8);
        var rawCountersPath = WriteRawCounters(root, decoder.State);

        // Labels are grouped case-insensitively, so runs marked "Boss" and "boss" merge. Slice
        // bounds are inclusive, so a frame exactly on a boundary shared by two runs is counted in
        // both.
        var rows = intervals.GroupBy(interval => interval.Label, StringComparer.OrdinalIgnoreCase)
            .SelectMany(group =>
            {
                var runs = group.ToList();
                var slices = runs.Select(run => frames.Where(frame => frame.TimestampUtc >= run.Start && frame.TimestampUtc <= run.End).ToList()).ToList();
                // A row identity is the distinct (Opcode, Family) pair, but the counts below
                // filter on opcode alone.
                return slices.SelectMany(run => run.Select(frame => (frame.Opcode, frame.Family))).Distinct()
                    .Select(identity =>
                    {
                        var matches = slices.SelectMany(run => run.Where(frame => frame.Opcode == identity.Opcode)).ToList();
                        // PresentRuns is the number of runs that contain the opcode at least once.
                        // For example, with 3 runs and the opcode seen only in runs 1 and 3, the
                        // row reports 2/3.
                        var present = slices.Count(run => run.Any(frame => frame.Opcode == identity.Opcode));
                        var minimum = matches.Count == 0 ? 0 : matches.Min(frame => frame.Length);
                        var maximum = matches.Count == 0 ? 0 : matches.Max(frame => frame.Length);
                        // The sample is the first matching frame's payload, cut to 48 bytes, which
                        // gives at most 96 hex characters.
                        var sample = matches.Count == 0 ? Array.Empty<byte>() : Convert.FromBase64String(matches[0].Data);
                        return new Row(group.Key, runs.Count, present, identity.Opcode, identity.Family,
                            matches.Count, minimum, maximum, Convert.ToHexString(sample.AsSpan(0, Math.Min(sample.Length, 48))));
                    });
            })
            .OrderBy(row => row.Label, StringComparer.OrdinalIgnoreCase).ThenByDescending(row => row.PresentRuns)
            .ThenBy(row => row.Family != "Unknown" ? 1 : 0).ThenBy(row => row.TotalFrames).ThenBy(row => row.Opcode)
            .ToList();

        var csvPath = Path.Combine(root, "analysis.csv");
        // UTF8Encoding(true) writes a byte order mark. Fields are separated by semicolons, and
        // only the label is quoted through Csv.
        using (var csv = new StreamWriter(csvPath, false, new UTF8Encoding(true)))
        {
            csv.WriteLine("label;runs;presentRuns;opcode;family;frames;minLength;maxLength;sampleHexPrefix");
            foreach (var row in rows)
                csv.WriteLine(string.Join(';', Csv(row.Label), row.Runs, row.PresentRuns, $"0x{row.Opcode:X4}", row.Family,
                    row.TotalFrames, row.MinLength, row.MaxLength, row.SampleHexPrefix));
        }

        var reportPath = Path.Combine(root, "analysis.md");
        // Display prints "-" for any state field the decoder left null. The "/ 14" totals are
        // fixed text, not decoded values.
        var report = new StringBuilder().AppendLine("# A2 Overlay — pesquisa de contadores").AppendLine()
            .AppendLine($"- Intervalos completos: {intervals.Count}")
            .AppendLine($"- Frames observados: {frames.Count}")
            .AppendLine($"- Assinaturas no relatório: {rows.Count}")
            .AppendLine($"- Estado comprovado: `{Path.GetFileName(statePath)}`").AppendLine()
            .AppendLine("## Campos decodificados com confirmação visual")
            .AppendLine($"- Odyle: {Display(decoder.State.OdyleTotal)} (base {Display(decoder.State.OdyleBase)}, adicional {Display(decoder.State.OdyleDynamic)}, entidade {Display(decoder.State.OdyleEntityId)})")
            .AppendLine($"- Kinah atual: {Display(decoder.State.Kinah)}")
            .AppendLine($"- Pontos do Abismo atuais: {Display(decoder.State.AbyssPoints)}")
            .AppendLine($"- Kinah ganho hoje: {Display(decoder.State.DailyKinahEarned)}")
            .AppendLine($"- Pontos do Abismo ganhos hoje: {Display(decoder.State.DailyAbyssPointsEarned)} / {Display(decoder.State.DailyAbyssPointsCap)}")
            .AppendLine($"- Entradas restantes da Masmorra Diária/Fresta: {Display(decoder.State.DailyDungeonEntriesRemaining)}")
            .AppendLine($"- Tentativas de Pesadelo restantes: {Display(decoder.State.NightmareAttemptsRemaining)} / 14")
            .AppendLine($"- Estoque de tickets de Pesadelo (diagnóstico): {Display(decoder.State.NightmareTickets)} / 14")
            .AppendLine($"- Tentativas restantes do Rito da Ascensão: {Display(decoder.State.AscensionAttemptsRemaining)}")
            .AppendLine($"- Tempo restante no Abismo (ms): {Display(decoder.State.AbyssTimeRemainingMilliseconds)}")
            .AppendLine($"- Suprimento urgente: {Display(decoder.State.SupplyUrgentCompleted)} / {Display(decoder.State.SupplyUrgentTotal)}")
            .AppendLine($"- Suprimento semanal: {Display(decoder.State.SupplyWeeklyCompleted)} / {Display(decoder.State.SupplyWeeklyTotal)}")
            .AppendLine($"- Arena 1x1 · vitórias: {Display(decoder.State.ArenaSoloWins)}")
            .AppendLine($"- Arena 5x5 · vitórias: {Display(decoder.State.ArenaTeamWins)}")
            .AppendLine($"- Contadores brutos preservados: {decoder.State.CharacterRawCounters.Count} do personagem, {decoder.State.ServerRawCounters.Count} do servidor")
            .AppendLine()
            .AppendLine("Os campos acima são derivados apenas dos pacotes do jogo; itens ainda sem evidência permanecem nulos.").AppendLine()
            .AppendLine("Abra `analysis.csv` e priorize opcodes `Unknown` presentes em todas as repetições da mesma ação. ")
            .AppendLine("Um opcode comum ainda não prova o campo: a confirmação exige repetir a ação com valores conhecidos e validar os bytes que mudaram.")
            .AppendLine();
        // GroupBy keeps the already sorted row order, so Take(12) lists the top twelve rows of
        // each label by that ordering.
        foreach (var group in rows.GroupBy(row => row.Label, StringComparer.OrdinalIgnoreCase))
        {
            report.AppendLine($"## {group.Key}");
            foreach (var row in group.Take(12))
                report.AppendLine($"- `0x{row.Opcode:X4}` · {row.Family} · {row.PresentRuns}/{row.Runs} execuções · {row.TotalFrames} frames · {row.MinLength}-{row.MaxLength} bytes");
            report.AppendLine();
        }
        File.WriteAllText(reportPath, report.ToString(), Encoding.UTF8);
        return new Result(csvPath, reportPath, rawCountersPath, intervals.Count, frames.Count);
    }

    /// <summary>
    /// Writes the header, then the character counters, then the server counters, each sorted by Id.
    /// Null values become empty cells, and timestamps use the round-trip "O" format.
    /// </summary>
    private static string WriteRawCounters(string root, ContentCounterState state)
    {
        var path = Path.Combine(root, "raw-counters.csv");
        using var csv = new StreamWriter(path, false, new UTF8Encoding(true));
        void Write(string scope, IReadOnlyDictionary<uint, ObservedContentCounter> counters)
        {
            foreach (var counter in counters.Values.OrderBy(counter => counter.Id))
                csv.WriteLine(string.Join(';', scope, counter.Id, counter.Flags, Nullable(counter.Count),
                    Nullable(counter.ChargedCount), Nullable(counter.TimeMilliseconds), Nullable(counter.ChargedTimeMilliseconds),
                    counter.ObservedAtUtc.ToString("O")));
        }

        csv.WriteLine("scope;id;flags;count;chargedCount;timeMs;chargedTimeMs;observedAtUtc");
        Write("character", state.CharacterRawCounters);
        Write("server", state.ServerRawCounters);
        return path;
    }

    /// <summary>
    /// Empty lines and lines that deserialize to null are skipped. Malformed JSON throws
    /// JsonException from Deserialize.
    /// </summary>
    private static List<T> ReadLines<T>(string path) =>
        File.ReadLines(path).Where(line => line.Length > 0).Select(line => JsonSerializer.Deserialize<T>(line))
            .Where(item => item is not null).Select(item => item!).ToList();

    private sealed record Interval(string Label, DateTime Start, DateTime End);

    /// <summary>
    /// Each label keeps a FIFO queue of pending start times, with labels matched case-insensitively
    /// and Kind matched exactly. For example, start A at t1, start A at t2, end A at t3 yields (t1,
    /// t3), and t2 stays pending and is never emitted unless a later end arrives. An end with no
    /// pending start is ignored. An end earlier than its dequeued start is dropped, but it still
    /// consumes that start.
    /// </summary>
    private static List<Interval> PairIntervals(IEnumerable<ContentResearchSession.MarkerLine> markers)
    {
        var starts = new Dictionary<string, Queue<DateTime>>(StringComparer.OrdinalIgnoreCase);
        var intervals = new List<Interval>();
        foreach (var marker in markers)
        {
            if (marker.Kind == "start")
            {
                if (!starts.TryGetValue(marker.Label, out var queue))
                    starts[marker.Label] = queue = new Queue<DateTime>();
                queue.Enqueue(marker.TimestampUtc);
            }
            else if (marker.Kind == "end" && starts.TryGetValue(marker.Label, out var queue) && queue.Count > 0)
            {
                var start = queue.Dequeue();
                // The interval takes its label casing from the end marker.
                if (marker.TimestampUtc >= start) intervals.Add(new Interval(marker.Label, start, marker.TimestampUtc));
            }
        }
        return intervals;
    }

    private sealed record Row(string Label, int Runs, int PresentRuns, int Opcode, string Family, int TotalFrames,
        int MinLength, int MaxLength, string SampleHexPrefix);

    /// <summary>
    /// Wraps the value in quotes and doubles any inner quote, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Used for the Markdown report, where "-" marks a missing value.
    /// </summary>
    private static string Display<T>(T? value) where T : struct => value?.ToString() ?? "-";

    /// <summary>
    /// Used for the raw-counter CSV, where a missing value becomes an empty cell rather than "-".
    /// </summary>
    internal static string Nullable<T>(T? value) where T : struct => value?.ToString() ?? "";
}
