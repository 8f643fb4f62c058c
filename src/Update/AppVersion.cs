namespace AionDPS.Update;

/// <summary>The program's version as shown to the user, from the assembly's version.</summary>
public static class AppVersion
{
    public static string Text { get; } = typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
