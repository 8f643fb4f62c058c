/*
 * Drives the dashboard's timer and alert page and switches between the window's other pages. Alert
 * settings (rift, Shugo, dimensional invasion, shared volume, disabled field bosses) are read from
 * MeterSettings into fields, mirrored into the controls and written back whenever the user changes
 * them. The refresh methods work out how long remains before scheduled events and field boss
 * spawns, and call the ShouldNotify predicates, which keep each occurrence from alerting more than
 * once. Alerts that pass go into a FIFO queue, and TimerNotificationWindow shows them one at a
 * time.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using AionDPS.Aion2.Protocol;
using AionDPS.Aion2.Research;
using AionDPS.Diagnostics;
using AionDPS.Schedule;
using Microsoft.Win32;

namespace AionDPS.Ui;

public partial class DashboardWindow
{
    /// <summary>
    /// Shows a fixed, newest-first list of release notes in a themed information dialog with a
    /// single OK button; nothing in it is computed or read from disk.
    /// </summary>
    private void OnShowHomeUpdatesClicked(object sender, RoutedEventArgs e)
    {
        ThemedMessageBox.Show(this, """
            0.5.101 · Adiciona a overlay de alvo PvP com CP, GS e vida em tempo real; aproxima o comportamento do DPS ao Shugo no Abismo e no mapa aberto; mostra habilidades durante a formação de grupo e calcula o DPS médio pelo tempo ativo, sem diluir o resultado durante deslocamentos.

            0.5.100 · Corrige o checklist após relog e troca de personagem: a captura reconhece a nova conexão do AION 2 antes do snapshot inicial e deixa de alternar com conexões auxiliares. Inclui também a nova tela premium de vitória e os ajustes finais das overlays.

            0.5.99 · A overlay do Abismo agora alterna pelo combate mais recente entre PvP e monstros, mantém o ranking da tropa, acompanha bosses dentro de Todos os monstros e exibe o ícone oficial antes dos Pontos do Abismo.

            0.5.98 · No Abismo, a overlay permanece expandida tanto contra monstros quanto no PvP e apenas reduz a opacidade para 27% durante a inatividade.

            0.5.97 · A soma de Pontos do Abismo da sessão agora permanece visível também no modo PvP, junto ao K/D/A.

            0.5.96 · O Abismo agora separa automaticamente combate contra monstros e PvP: mobs mostram a PT, DPS e Pontos do Abismo; PvP mostra dano, habilidades e K/D/A. Corrige também o novo contador de AP do jogo e preserva a posição exata da barra de Timer após Alt+Tab.

            0.5.95 · No modo PvP do Abismo, a overlay permanece expandida e fica transparente durante a inatividade, voltando ao normal ao detectar dano contra jogadores ou monstros. Os Pontos do Abismo agora acompanham também o contador incremental ao vivo.

            0.5.94 · A entrada no Abismo agora seleciona automaticamente o modo PvP e remove o detalhamento PvE anterior. A overlay de Timer exibe somente os eventos observados no Shugo, e a transparência de inatividade foi ajustada para 23%.

            0.5.93 · A overlay de DPS agora possui um modo PvP separado para o Abismo, com pontos ganhos ou perdidos em tempo real, duração da sessão, K/D/A e detalhamento das habilidades contra jogadores. O combate PvE não interfere nesses dados.

            0.5.89 · OBS Live adiciona fontes de navegador locais e independentes para DPS, checklist, mascotes, mapa e barra de status. Os links usam somente 127.0.0.1, reutilizam a captura atual e não enviam dados para a internet.

            0.5.85 · O mapa de pets agora acompanha automaticamente a região detectada ao entrar ou sair do Abismo e cancela carregamentos antigos para impedir que o mapa normal sobrescreva Reshanta. Seleções manuais continuam disponíveis ao desligar o acompanhamento.

            0.5.84 · Leitura de combate sincronizada com o protocolo atual: corrige dano inicial, campos variáveis, golpes encadeados, pacotes encapsulados e identificação dos nomes dos jogadores.

            0.5.74 · Mantém o botão de fechar visível no perfil oficial e permite fechar o popup com Esc ou clicando fora.

            0.5.71 · Launcher e overlays mais leves: páginas ocultas não são reconstruídas, imagens e controles iguais são reutilizados e o ciclo ao vivo evita leituras e renderizações repetidas. Protocolos, captura e regras permanecem inalterados. Inclui os alertas de chefes 10 minutos antes e os ajustes recentes da página inicial.

            0.5.70 · A barra de cada jogador agora acompanha sua porcentagem real do dano total. O launcher mantém cards proporcionais em telas largas, e o canal automático continua consultando versões mais novas mesmo quando outra atualização já está pronta.

            0.5.67 · A barra hudbar.example ficou menor e mais legível: marca ampliada e métricas em grade, com CPU sobre FPS e GPU sobre latência.

            0.5.66 · A barra hudbar.example foi compactada: CPU e GPU ficam ao lado da marca, enquanto FPS e latência aparecem na linha inferior.

            0.5.65 · Timers de chefes corrigidos para o novo formato enviado pelo jogo. A overlay de DPS agora reconhece o retorno após HP zero e mostra a Pedra Espiritual de Ressurreição ao lado das mortes.

            0.5.64 · A raid da Gruta do Chifre Feroz agora encerra 15 segundos após a morte confirmada de Nuakum. A barra hudbar.example mostra CPU e GPU do jogo, e a Pedra Espiritual atualiza imediatamente na overlay de DPS sem contagem duplicada.

            0.5.63 · Checklist corrigido nas duas formas de troca de personagem: os contadores aguardam a identidade autoritativa e não reutilizam mais dados ou OD do personagem anterior. A recarga de OD volta a mostrar +15 e o tempo restante.

            0.5.46 · Masmorra diária e tickets de Pesadelo agora usam contadores separados; o DPS ganhou transparência no lugar do cadeado e a barra deixou de medir FPS; o mapa ganhou controles visíveis de escala; alertas individuais de chefes agora são desativados e preservados corretamente.

            0.5.45 · Checklist e mapa redimensionam todo o conteúdo entre 50% e 200%; o FPS agora acompanha o processo que realmente renderiza o AION 2.

            0.5.44 · A overlay de DPS agora redimensiona fontes, ícones, barras e espaçamentos juntos, com escala mínima de 50%.

            0.5.43 · O zoom da barra hudbar.example preserva o botão de recolher e expandir mesmo no menor tamanho.

            0.5.42 · A barra hudbar.example agora mostra o FPS real do AION 2 e o ping dos pacotes em tempo real.

            0.5.41 · A aba Personagens agora usa o ícone oficial de perfil do AION 2, com destaque laranja quando selecionada.

            0.5.40 · O aviso Atualizar agora agora é um banner nativo fixo acima do launcher, independente de mensagens, recargas ou navegação da interface WebView.

            0.5.39 · O banner de atualização ganhou uma rota direta para a interface local, além do canal normal de estado, evitando perda do aviso durante recargas do WebView.

            0.5.38 · O estado de atualização pronta agora é persistido e validado junto ao pacote, fazendo o banner chegar imediatamente à interface e sobreviver a navegações.

            0.5.37 · Atualizações baixadas permanecem prontas no topo e só são instaladas quando o usuário clica em Atualizar agora, inclusive após fechar e abrir o launcher.

            0.5.36 · Download de atualizações reconstruído com arquivo temporário, validação de tamanho, SHA-1/SHA-256 e três tentativas antes de liberar o botão Atualizar agora.

            0.5.35 · Timers de chefes corrigidos: cada login ou teleporte substitui integralmente a leitura anterior, sem acumular mapas ou horários antigos.

            0.5.34 · Atualizador reconstruído: verifica ao abrir e a cada 5 minutos, baixa em segundo plano, recupera pacotes incompletos e mantém no topo o botão Atualizar agora até a instalação.

            0.5.33 · Checklist corrigido na troca de personagem: os contadores enviados antes da confirmação do novo nome ficam em espera e são vinculados somente ao personagem selecionado.

            0.5.32 · O aviso Atualizar agora permanece fixo no topo e é restaurado automaticamente enquanto uma atualização baixada ainda estiver pendente.

            0.5.31 · Energia de Odyle corrigida pela leitura dos pacotes: os cards de Início e Personagens separam a reserva adicional, projetam a recarga natural de +15 a cada 3 horas e avisam quando chegará ao limite de 840.

            0.5.30 · O launcher agora verifica atualizações automaticamente a cada 5 minutos, baixa a nova versão em segundo plano e mostra a faixa Atualizar agora quando estiver pronta.

            0.5.29 · Checklist corrigido na troca de personagem: os contadores aguardam a confirmação de nome e servidor, os tickets de Pesadelo ficam separados por personagem e os suprimentos acompanham os IDs enviados pelo jogo.

            0.5.28 · Hotfix do layout do launcher: as páginas permanecem visíveis quando não existe uma atualização pendente.

            0.5.27 · Chefes de campo sincronizados entre processos e atualização imediata da página de Timers. Novo aviso compacto no topo do launcher com o botão Atualizar agora.

            0.5.26 · Timer renovado com agenda completa, chefes de campo em tempo real, imagens oficiais, alertas individuais e nova notificação animada com retrato do chefe. Todas as notificações iniciam ativas a 30% nesta atualização e respeitam as escolhas seguintes do usuário.

            0.5.25 · Medidor de DPS aprimorado com mortes e cristais de ressurreição, histórico PvP, destaque do jogador e dos chefes, tema escuro como padrão e nomes oficiais de mascotes em português.

            0.5.24 · Análise completa dos combates no launcher, volume independente para cada alerta, Pets e Mapa sinalizados como Beta e menor uso de recursos na página inicial.

            0.5.23 · Tarefas concluídas destacadas em vermelho e riscadas nos cards, com novo aviso visível quando uma atualização estiver pronta.

            0.5.22 · Leitura de CP corrigida, troca de personagem isolada por checklist e nova página Personagens com todos os registros locais.

            0.5.21 · A leitura de grupo agora funciona silenciosamente em segundo plano, mantendo nomes e CP disponíveis para o medidor sem exibir a janela de lobby.

            0.5.20 · Novo A2 Builder integrado com itens e habilidades do jogo, tradução das descrições e horários da Fenda corrigidos para 02:00 e depois a cada 3 horas.

            0.5.19 · Novo Timer com alertas de Fenda e Festival Shugo, notificação sonora tripla e launcher mais leve.

            0.5.18 · Overlay mais compacta, novo ciclo limpo após o conteúdo e encerramento somente no chefe final identificado.

            0.5.17 · Compatibilidade com ExitLag, VPN e redutores de ping por detecção automática do adaptador e da porta.

            0.5.16 · Tema claro e escuro, contraste corrigido nas telas e histórico de chefes mais preciso.

            0.5.15 · Tickets de suporte em beta, sincronização manual pelo site e correção visual do banner.

            0.5.14 · A análise compacta dos combates agora é sincronizada com o painel web.

            0.5.13 · Rich Presence completo com personagem, servidor e encontro atual.

            0.5.12 · Nova animação de entrada no carregamento e no launcher.

            0.5.11 · Histórico automático agora registra somente chefes e identifica a instância.

            0.5.10 · Faixa de captura separada do conteúdo do banner.

            0.5.9 · Nova página inicial com último combate, desempenho pessoal, status do medidor e ações rápidas.

            0.5.8 · Novo banner, contas redesenhadas e histórico agrupado por instância.

            0.5.7 · Identificação de expedições e raids, análise de combates salvos e launcher independente do foco do jogo.
            """, "Novidades do A2 Overlay", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Brings up the live combat page and highlights its navigation button.
    /// </summary>
    public void ShowLiveCombatPage()
    {
        SelectPage(LiveCombatContent, LiveNavButton);
        // The status is refreshed as soon as the page is shown, without adding a DPS sample.
        RefreshLiveMetrics(false);
    }

    /// <summary>
    /// Passes null as the navigation button because this page has no entry in the nav bar.
    /// </summary>
    public void ShowOverviewPage()
    {
        SelectPage(OverviewContent, null);
    }

    public void ShowSettingsPage()
    {
        // Selects the page before the form is filled, so the form loads fresh values each time the
        // page opens rather than only once.
        SelectPage(SettingsContent, null);
        LoadSettingsForm();
    }

    private void OnShowBuildsClicked(object sender, RoutedEventArgs e)
    {
        ShowBuildsPage();
    }

    public void ShowBuildsPage()
    {
        // Shows the remote builds page and highlights the Builds navigation button.
        SelectPage(RemoteBuildsContent, BuildsNavButton);
    }

    private void OnShowAccountClicked(object sender, RoutedEventArgs e) => ShowAccountPage();

    public void ShowAccountPage()
    {
        // Like the overview and settings pages, the account module has no nav button to highlight.
        SelectPage(AccountModule, null);
    }

    private void OnShowTimerClicked(object sender, RoutedEventArgs e)
    {
        ShowTimerPage();
    }

    public void ShowTimerPage()
    {
        // Refreshes with checkAlert false, so opening the page updates what is shown without ever
        // firing a notification.
        SelectPage(TimerContent, TimerNavButton);
        RefreshTimerAlerts(false);
    }

    /// <summary>
    /// Reads the persisted timer settings into fields and controls. It must run before the handlers
    /// below are relied on, because they use these fields as their current state.
    /// </summary>
    void LoadTimerAlerts()
    {
        // Setting IsChecked and slider values below raises the Changed handlers. The flag makes
        // those handlers return at once, so loading does not write the settings back or reset
        // alert state.
        _loadingTimerSettings = true;
        var settings = MeterSettings.Load();
        _riftTimerEnabled = settings.RiftTimerEnabled;
        _shugoTimerEnabled = settings.ShugoTimerEnabled;
        _dimensionalInvasionTimerEnabled = settings.DimensionalInvasionTimerEnabled;
        _notificationVolume = settings.NotificationVolume;
        // Copies the disabled field-boss ids into a set for fast lookups. Later toggles change
        // this copy, not the loaded settings object.
        _disabledFieldBossNotifications = settings.DisabledFieldBossNotificationIds.ToHashSet();
        RiftTimerEnabledBox.IsChecked = _riftTimerEnabled;
        ShugoTimerEnabledBox.IsChecked = _shugoTimerEnabled;
        // The rift and Shugo sliders both show the one shared volume. It is stored as 0–1 and
        // shown as a percentage, so 0.3 displays as 30 on the slider and "30%" in the text.
        RiftVolumeSlider.Value = _notificationVolume * 100;
        ShugoVolumeSlider.Value = _notificationVolume * 100;
        RiftVolumeText.Text = $"{Math.Round(_notificationVolume * 100):0}%";
        ShugoVolumeText.Text = $"{Math.Round(_notificationVolume * 100):0}%";
        // The rift alert lead is always pinned at 10 minutes. The file is saved only when the
        // stored value differs, which avoids a write on every load.
        if (settings.RiftAlertMinutes != 10)
        {
            settings.RiftAlertMinutes = 10;
            settings.Save();
        }
        // The guard is cleared before the refresh. The refresh passes false, so the first paint
        // after loading cannot pop up an alert.
        _loadingTimerSettings = false;
        RefreshTimerAlerts(false);
    }

    void OnRiftTimerEnabledChanged(object sender, RoutedEventArgs e)
    {
        // Changes made while LoadTimerAlerts is still filling the controls are ignored.
        if (_loadingTimerSettings) return;
        var settings = MeterSettings.Load();
        // IsChecked is a nullable bool, so an indeterminate (null) state counts as disabled.
        _riftTimerEnabled = RiftTimerEnabledBox.IsChecked == true;
        settings.RiftTimerEnabled = _riftTimerEnabled;
        settings.RiftAlertMinutes = 10;
        settings.Save();
        // Clearing the last alerted start means that turning the timer off and on again can alert
        // the same upcoming occurrence once more.
        _lastRiftAlertStart = null;
        RefreshRiftTimer(false);
    }

    void OnShugoTimerEnabledChanged(object sender, RoutedEventArgs e)
    {
        // Follows the same pattern as the rift toggle: ignore changes during loading, persist the
        // new state, then forget which occurrence was last alerted.
        if (_loadingTimerSettings) return;
        var settings = MeterSettings.Load();
        _shugoTimerEnabled = ShugoTimerEnabledBox.IsChecked == true;
        settings.ShugoTimerEnabled = _shugoTimerEnabled;
        settings.Save();
        _lastShugoAlertStart = null;
        RefreshShugoTimer(false);
    }

    /// <summary>
    /// Both volume sliders feed one shared volume, so moving either one moves the other.
    /// </summary>
    void OnRiftVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        SetSharedNotificationVolume(e.NewValue);
    }

    void OnShugoVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        SetSharedNotificationVolume(e.NewValue);
    }

    /// <summary>
    /// Turns a slider percentage into the shared 0–1 volume, syncs both sliders and labels, and
    /// saves it. For example, 42.7 becomes 0.427, both sliders are set to 42.7 and both labels read
    /// "43%".
    /// </summary>
    void SetSharedNotificationVolume(double percent)
    {
        // Returns when the call came from this method's own slider updates, which stops the two
        // sliders from calling each other endlessly.
        if (_loadingTimerSettings) return;
        // Values outside 0–100 are clamped, so 150 is stored as 1.0 and -5 as 0.0.
        _notificationVolume = Math.Clamp(percent / 100d, 0d, 1d);
        // Setting the other slider's Value raises its ValueChanged event again. The guard is
        // raised only around the control updates, and the save runs after it is cleared.
        _loadingTimerSettings = true;
        RiftVolumeSlider.Value = _notificationVolume * 100;
        ShugoVolumeSlider.Value = _notificationVolume * 100;
        RiftVolumeText.Text = $"{Math.Round(_notificationVolume * 100):0}%";
        ShugoVolumeText.Text = $"{Math.Round(_notificationVolume * 100):0}%";
        _loadingTimerSettings = false;
        // Reloads the settings before saving so that only the volume field changes and other
        // persisted values stay as they are.
        var settings = MeterSettings.Load();
        settings.NotificationVolume = _notificationVolume;
        settings.Save();
    }

    void OnTestRiftNotificationClicked(object sender, RoutedEventArgs e)
    {
        // Test previews go through the same queue as real alerts, so they wait behind any
        // notification already on screen.
        ShowRiftNotification(true);
    }

    void OnTestShugoNotificationClicked(object sender, RoutedEventArgs e)
    {
        ShowShugoNotification(true);
    }

    /// <summary>
    /// Builds the rift alert card. The test flag changes only the subtitle text and is passed to
    /// the window as isTest.
    /// </summary>
    void ShowRiftNotification(bool test)
    {
        EnqueueTimerNotification("ABERTURA DE FENDA", "A Fenda abre em 5 minutos",
            test ? "Prévia do alerta · som e movimento ativos" : "Prepare-se e reúna seu grupo",
            test, _notificationVolume, TimerEventImagePath("rift_portals"));
    }

    void ShowShugoNotification(bool test)
    {
        EnqueueTimerNotification("FESTIVAL SHUGO", "Festival Shugo em 5 minutos",
            test ? "Prévia do alerta · som e movimento ativos" : "Prepare-se para entrar no minijogo",
            test, _notificationVolume, TimerEventImagePath("shugo_festa"));
    }

    void ShowDimensionalInvasionNotification(bool test)
    {
        EnqueueTimerNotification("INVASÃO DIMENSIONAL", "Invasão Dimensional em 5 minutos",
            test ? "Prévia do alerta · som e movimento ativos" : "Prepare-se para entrar no evento de campo",
            test, _notificationVolume, TimerEventImagePath("dimensional_invasions"));
    }

    /// <summary>
    /// Looks up a scheduled event's image and returns its full path only if the file exists inside
    /// the application's assets folder. Otherwise it returns null and the notification is shown
    /// without an image.
    /// </summary>
    static string? TimerEventImagePath(string eventId)
    {
        var scheduledEvent = EventSchedule.Events.FirstOrDefault(item => item.Id == eventId);
        if (scheduledEvent is null || string.IsNullOrWhiteSpace(scheduledEvent.ImagePath)) return null;
        try
        {
            // Adds a trailing separator to the assets root so the prefix check matches only paths
            // inside that folder, not a sibling folder whose name starts with "assets".
            var assetsRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "assets")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Forward slashes in the configured relative path are turned into platform separators
            // before combining. GetFullPath then resolves any ".." segments so the prefix check
            // sees the real target.
            var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, scheduledEvent.ImagePath.Replace('/', Path.DirectorySeparatorChar)));
            return path.StartsWith(assetsRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? path : null;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Announces a field boss that has spawned. In test mode every line becomes generic test text,
    /// but the boss image still comes from the catalog entry that is passed in.
    /// </summary>
    void ShowFieldBossNotification(FieldBossCatalogEntry boss, bool test)
    {
        EnqueueTimerNotification(test ? "TESTE DE NOTIFICAÇÃO" : "CHEFE DE CAMPO ATIVO", test ? "Os alertas estão funcionando" : $"{boss.Name} apareceu",
            test ? "Volume único aplicado a eventos e chefes" : $"{boss.Map} · presença confirmada pelo jogo", test, _notificationVolume, boss.ImageUrl);
    }

    /// <summary>
    /// Warns that a boss will spawn soon. The abyss tag only changes the small heading above the
    /// title.
    /// </summary>
    void ShowUpcomingFieldBossNotification(FieldBossCatalogEntry boss, TimeSpan remaining)
    {
        // Rounds the remaining time up to whole minutes and clamps it to 1–5. For example, 4m10s
        // gives 4.17, shown as 5; 20s gives 1, shown as "1 minuto"; 7m would be capped at 5.
        var minutes = Math.Clamp((int)Math.Ceiling(remaining.TotalMinutes), 1, 5);
        var eyebrow = boss.Tag == "Abismo" ? "CHEFE DO ABISMO EM BREVE" : "CHEFE DE CAMPO EM BREVE";
        EnqueueTimerNotification(eyebrow, $"{boss.Name} aparece em {minutes} {(minutes == 1 ? "minuto" : "minutos")}",
            $"{boss.Map} · prepare-se para o nascimento", false, _notificationVolume, boss.ImageUrl);
    }

    /// <summary>
    /// Every alert passes through this queue, and a show attempt is made right away. The attempt
    /// does nothing if another notification window is still open.
    /// </summary>
    void EnqueueTimerNotification(string eyebrow, string title, string subtitle, bool isTest, double volume, string? imageUrl)
    {
        _timerNotificationQueue.Enqueue((eyebrow, title, subtitle, isTest, volume, imageUrl));
        ShowNextTimerNotification();
    }

    /// <summary>
    /// Shows at most one notification window at a time. It returns when a window is already open or
    /// nothing is queued.
    /// </summary>
    void ShowNextTimerNotification()
    {
        if (_timerNotification is not null || _timerNotificationQueue.Count == 0) return;
        var item = _timerNotificationQueue.Dequeue();
        _timerNotification = new TimerNotificationWindow();
        // When a window closes, the slot is freed and the next queued item is posted through the
        // dispatcher. The next window therefore opens after the Closed event has finished, not
        // inside it.
        _timerNotification.Closed += (_, _) =>
        {
            _timerNotification = null;
            Dispatcher.BeginInvoke(new Action(ShowNextTimerNotification));
        };
        _timerNotification.ShowAlert(item.eyebrow, item.title, item.subtitle, item.isTest, item.volume, item.imageUrl);
    }

    /// <summary>
    /// Runs all four alert sources in a fixed order. With checkAlert false they may update state
    /// but do not raise notifications.
    /// </summary>
    void RefreshTimerAlerts(bool checkAlert = true)
    {
        RefreshRiftTimer(checkAlert);
        RefreshShugoTimer(checkAlert);
        RefreshDimensionalInvasionTimer(checkAlert);
        RefreshFieldBossAlerts(checkAlert);
    }

    /// <summary>
    /// An alert fires only when enabled, the start is still in the future, it falls within
    /// ScheduleEntry.AlertLead, and this occurrence has not already alerted. For example, with a
    /// 5-minute lead, 3 minutes remaining and an unseen start, it returns true; a second tick for
    /// the same start returns false.
    /// </summary>
    internal static bool ShouldNotifyScheduledEvent(bool enabled, TimeSpan remaining, DateTime? lastAlertStart, DateTime occurrenceStart)
        => enabled && remaining > TimeSpan.Zero && remaining <= ScheduleEntry.AlertLead && lastAlertStart != occurrenceStart;

    void RefreshDimensionalInvasionTimer(bool checkAlert)
    {
        // The page refresh passes false here, so invasion alerts come only from refreshes that
        // check for alerts.
        if (!checkAlert || !_dimensionalInvasionTimerEnabled) return;
        var eventDefinition = EventSchedule.Events.FirstOrDefault(item => item.Id == "dimensional_invasions");
        if (eventDefinition is null) return;
        // The schedule is worked out in the time zone of the "brazil" display region. Both "now"
        // and the next occurrence use that zone, so subtracting them gives a correct time
        // remaining.
        var displayTimeZone = EventSchedule.ResolveTimeZone(EventSchedule.DisplayRegion("brazil").TimeZoneId);
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, displayTimeZone);
        var occurrence = EventSchedule.NextAfter(eventDefinition, now, displayTimeZone, displayTimeZone);
        if (occurrence is null) return;
        var remaining = occurrence.Start - now;
        if (!ShouldNotifyScheduledEvent(_dimensionalInvasionTimerEnabled, remaining, _lastDimensionalInvasionAlertStart, occurrence.Start)) return;
        // Records the occurrence before showing the alert, so later refreshes within the same lead
        // window do not queue it again.
        _lastDimensionalInvasionAlertStart = occurrence.Start;
        ShowDimensionalInvasionNotification(false);
    }

    /// <summary>
    /// Fires only when a known boss goes from not alive to alive, with its notifications enabled. A
    /// boss already alive when first seen does not alert.
    /// </summary>
    internal static bool ShouldNotifyFieldBoss(bool known, bool wasAlive, bool isAlive, bool enabled)
        => known && !wasAlive && isAlive && enabled;

    /// <summary>
    /// Upcoming-spawn alerts use a fixed 5-minute window. They are deduplicated by the exact return
    /// timestamp in milliseconds, so a changed return time can alert again.
    /// </summary>
    internal static bool ShouldNotifyUpcomingFieldBoss(
        bool enabled,
        bool isAlive,
        TimeSpan remaining,
        long? lastAlertReturnMilliseconds,
        long returnMilliseconds)
        => enabled
            && !isAlive
            && remaining > TimeSpan.Zero
            && remaining <= TimeSpan.FromMinutes(5)
            && lastAlertReturnMilliseconds != returnMilliseconds;

    /// <summary>
    /// Works out when a dead field boss returns, in UTC. A live boss gives null. A positive game
    /// timestamp is used directly. Otherwise only abyss maps fall back to the event schedule
    /// shifted by a per-boss offset.
    /// </summary>
    internal static DateTimeOffset? ResolveFieldBossReturnAt(uint mapId, FieldBossReading reading, DateTimeOffset nowUtc)
    {
        if (reading.Alive) return null;
        if (reading.TimeMilliseconds > 0)
        {
            // TimeMilliseconds is read as Unix epoch milliseconds. A value too large for
            // DateTimeOffset gives null instead of throwing.
            try { return DateTimeOffset.FromUnixTimeMilliseconds(reading.TimeMilliseconds); }
            catch (ArgumentOutOfRangeException) { return null; }
        }
        if (!FieldBossIsAbyss(mapId)) return null;
        var eventId = AbyssScheduleEventId(reading.Id);
        // Boss ids with no schedule mapping, or whose event id is not in the schedule, have no
        // return time.
        var scheduledEvent = eventId is null ? null : EventSchedule.Events.FirstOrDefault(item => item.Id == eventId);
        if (scheduledEvent is null) return null;
        var displayTimeZone = EventSchedule.ResolveTimeZone(EventSchedule.DisplayRegion("brazil").TimeZoneId);
        var now = TimeZoneInfo.ConvertTimeFromUtc(nowUtc.UtcDateTime, displayTimeZone);
        var occurrence = EventSchedule.NextAfter(scheduledEvent, now, displayTimeZone, displayTimeZone);
        if (occurrence is null) return null;
        // The kind is set to Unspecified so ConvertTimeToUtc reads the wall-clock value as
        // display-zone time. For example, a 21:00 occurrence with an offset of 30 minutes becomes
        // 21:30 in that zone before being converted to UTC.
        var start = DateTime.SpecifyKind(
            occurrence.Start.AddMinutes(AbyssScheduleOffsetMinutes(reading.Id)), DateTimeKind.Unspecified);
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(start, displayTimeZone), TimeSpan.Zero);
    }
}
