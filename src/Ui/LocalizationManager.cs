using System.ComponentModel;

namespace AionDPS.Ui;

/// <summary>
/// The UI string tables. XAML binds to the indexer through LocExtension ("[key]"), so a change
/// of language raises PropertyChanged for "Item[]" and every bound text refreshes.
/// </summary>
public sealed class LocalizationManager : INotifyPropertyChanged
{
    public static LocalizationManager Instance { get; } = new();

    // Portuguese (pt-BR) is the program's language and the fallback for any other.
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pt"] = new Dictionary<string, string>
        {
            ["Main.FilterAllTargets"] = "Todos os alvos",
            // {0} counted ÷ HP lost as a percentage, {1} HP lost.
            ["Main.HpCheck.Match"] = "HP confere: {0} de {1} de HP perdido",
            ["Main.HpCheck.Missing"] = "Dano faltando: {0} de {1} de HP perdido",
            ["Main.HpCheck.Excess"] = "Dano a mais: {0} de {1} de HP perdido",
            // {0} the run's damage total, {1} the highest HP bar.
            ["Main.HpCheck.OverFull"] = "Dano total {0} acima do HP máximo do alvo ({1})",
            ["Main.MenuApp.CheckForUpdates"] = "Verificar atualizações",
            // {0} when the session was saved.
            ["Main.SessionBanner"] = "Sessão salva em {0}",
            ["Main.Tray.Show"] = "Mostrar",
            ["Main.Tray.ToggleUi"] = "Alternar modo overlay",
            ["Main.Tray.Exit"] = "Sair",
            // {0} the downloaded version, {1} the running one.
            ["Main.UpdateReady.Message"] = "A versão {0} foi baixada (atual: {1}). Reinicie para instalar.",
        },
    };

    private IReadOnlyDictionary<string, string> _table = Tables["pt"];
    private string? _language = "pt";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The text for <paramref name="key"/>; a key with no text shows as itself.</summary>
    public string this[string key] => _table.TryGetValue(key, out var text) ? text : key;

    public string? Language
    {
        get => _language;
        set
        {
            if (string.Equals(_language, value, StringComparison.OrdinalIgnoreCase)) return;
            _language = value;
            _table = value is not null && Tables.TryGetValue(value, out var table) ? table : Tables["pt"];
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
