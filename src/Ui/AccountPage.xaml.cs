/*
 * Header account panel that switches its texts between a signed-out and a signed-in state and
 * passes button clicks to its host as events. The host subscribes to AuthenticationRequested and
 * DiscordRequested and calls SetAccount whenever the session changes, because the page keeps no
 * user of its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AionDPS.Ui;

/// <summary>Ação principal da conta no cabeçalho do aplicativo.</summary>
public partial class AccountPage : UserControl
{
    public AccountPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised by the login and create buttons. The argument is true for creating an account and
    /// false for signing in.
    /// </summary>
    public event Action<bool>? AuthenticationRequested;
    public event Action? DiscordRequested;

    public void SetAccount(Account.AccountUser? user)
    {
        // A null user means signed out. Every label below is chosen from this one flag, and the
        // sign-in buttons are collapsed once connected.
        var connected = user is not null;
        AccountInitial.Text = connected ? user!.DisplayName[..1].ToUpperInvariant() : "♙";
        AccountTitle.Text = connected ? "Olá, " + user!.DisplayName : "Seu painel começa aqui";
        AccountDescription.Text = connected
            ? "Sua conta " + user!.Email + " está conectada. Os dados enviados ao serviço ficam associados somente ao seu usuário."
            : "Entre em sua conta ou faça um cadastro rápido para sincronizar seus dados.";
        AccountActions.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        AccountStatusTitle.Text = connected
            ? "Conta conectada"
            : "Conta opcional";
        AccountStatusText.Text = connected
            ? "Personagens, combates, builds e preferências possuem áreas separadas no banco da sua conta."
            : "Crie uma conta para manter personagens, combates, builds e preferências separados no seu painel.";
    }

    private void OnLoginClicked(object sender, RoutedEventArgs e) => AuthenticationRequested?.Invoke(false);
    private void OnCreateClicked(object sender, RoutedEventArgs e) => AuthenticationRequested?.Invoke(true);
    private void OnDiscordClicked(object sender, RoutedEventArgs e) => DiscordRequested?.Invoke();
}
