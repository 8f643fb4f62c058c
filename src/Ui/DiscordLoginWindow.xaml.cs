using System.Windows;

namespace AionDPS.Ui;

/// <summary>
/// Shows the Discord authorisation page inside the program. Closing it before the sign-in is
/// complete raises <see cref="AuthorizationCanceled"/>.
/// </summary>
public partial class DiscordLoginWindow : Window
{
    private bool _completed;

    public event Action? AuthorizationCanceled;

    public DiscordLoginWindow()
    {
        InitializeComponent();
        Closed += (_, _) =>
        {
            if (!_completed) AuthorizationCanceled?.Invoke();
        };
    }

    public async Task NavigateAsync(string url)
    {
        await LoginView.EnsureCoreWebView2Async();
        LoginView.CoreWebView2.Navigate(url);
    }

    /// <summary>Closes the window after a finished sign-in, without raising the cancellation.</summary>
    public void CompleteAndClose()
    {
        _completed = true;
        Close();
    }
}
