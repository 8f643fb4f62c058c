/*
 * Shows the terms of use and the privacy policy in one window, switching between them with two tab
 * buttons, and can require the user to tick a checkbox before accepting. The constructor renders
 * the terms first. When acceptance is not required, the window becomes a read-only viewer whose
 * main button only closes it. Accepted is raised only when acceptance is required and the box is
 * checked, and it is raised before the window closes.
 */
namespace AionDPS.Ui;

public partial class LegalConsentWindow : System.Windows.Window
{
    private static readonly System.Windows.Media.Brush Ink = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 239, 235));
    private static readonly System.Windows.Media.Brush Muted = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(168, 159, 153));
    private static readonly System.Windows.Media.Brush Accent = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 106, 80));

    /// <summary>
    /// Set once in the constructor; decides whether the main button raises Accepted or just closes.
    /// </summary>
    private readonly bool _requiresAcceptance;

    /// <summary>
    /// Raised only from OnAcceptClicked, so closing through the exit button or by other means never
    /// raises it.
    /// </summary>
    public event System.Action Accepted;

    public LegalConsentWindow(bool requiresAcceptance = true)
    {
        InitializeComponent();
        _requiresAcceptance = requiresAcceptance;
        ShowDocument("Termos de Uso", AionDPS.Legal.LegalDocuments.Terms);
        SelectDocument(TermsButton, PrivacyButton);

        // Viewer mode hides the checkbox and exit button, relabels the main button, and enables it
        // directly, because the hidden checkbox can no longer enable it through
        // OnAcceptanceChanged.
        if (!requiresAcceptance)
        {
            IntroTitle.Text = "Documentos legais";
            AcceptanceCheckBox.Visibility = System.Windows.Visibility.Collapsed;
            ExitButton.Visibility = System.Windows.Visibility.Collapsed;
            AcceptButton.Content = "Fechar";
            AcceptButton.IsEnabled = true;
        }
    }

    private void OnTitleBarMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so other buttons are ignored.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void OnTermsClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowDocument("Termos de Uso", AionDPS.Legal.LegalDocuments.Terms);
        SelectDocument(TermsButton, PrivacyButton);
    }

    private void OnPrivacyClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowDocument("Política de Privacidade", AionDPS.Legal.LegalDocuments.Privacy);
        SelectDocument(PrivacyButton, TermsButton);
    }

    /// <summary>
    /// The first argument is the one highlighted, so callers pass the shown document's button
    /// first; new background brushes are created on every call.
    /// </summary>
    private void SelectDocument(System.Windows.Controls.Button active, System.Windows.Controls.Button inactive)
    {
        active.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 37, 32));
        active.BorderBrush = Accent;
        inactive.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 39, 36));
        inactive.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 59, 54));
    }

    /// <summary>
    /// Builds a new FlowDocument on each call and replaces the viewer's document. It holds the
    /// title, the version line, then a heading and a body paragraph per section; an empty list
    /// leaves only the first two.
    /// </summary>
    private void ShowDocument(string title, System.Collections.Generic.IReadOnlyList<AionDPS.Legal.LegalSection> sections)
    {
        var document = new System.Windows.Documents.FlowDocument
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = Ink,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text"),
            FontSize = 13,
            PagePadding = new System.Windows.Thickness(22, 18, 18, 22),
            LineHeight = 20,
        };

        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(title))
        {
            Foreground = Ink,
            FontSize = 25,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, 0, 5),
        });

        document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("Versão 2026-10-14"))
        {
            Foreground = Accent,
            FontSize = 10,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 0, 0, 20),
        });

        foreach (var section in sections)
        {
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(section.Title))
            {
                Foreground = Ink,
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new System.Windows.Thickness(0, 0, 0, 5),
            });

            // Each section body is one Run, so it renders as a single paragraph in the muted
            // colour.
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(section.Body))
            {
                Foreground = Muted,
                Margin = new System.Windows.Thickness(0, 0, 0, 17),
                TextAlignment = System.Windows.TextAlignment.Left,
            });
        }

        DocumentViewer.Document = document;
    }

    private void OnAcceptanceChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // IsChecked is a nullable bool; comparing it to true treats the indeterminate state as
        // unchecked.
        AcceptButton.IsEnabled = AcceptanceCheckBox.IsChecked == true;
    }

    private void OnAcceptClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_requiresAcceptance)
        {
            Close();
            return;
        }

        // Rechecks the box so that Accepted cannot fire while it is unchecked, even if the button
        // was enabled.
        if (AcceptanceCheckBox.IsChecked != true)
            return;

        // Handlers run before Close, while the window is still open.
        Accepted?.Invoke();
        Close();
    }

    private void OnCloseClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Closes without raising Accepted, which leaves consent unrecorded by this window.
        Close();
    }
}
