using System;
using System.Collections.Generic;

namespace AionDPS.Schedule;

public sealed record EventWindow(IReadOnlyList<int> Days, TimeSpan Start, TimeSpan End);

public sealed record EventDate(DateTime At, int Minutes);

/// <summary>
/// Plain records; nothing here validates days, intervals or durations.
/// </summary>
public sealed record EventRepeat(IReadOnlyList<int> Days, TimeSpan First, int EveryMinutes, int DurationMinutes);
