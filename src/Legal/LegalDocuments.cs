/*
 * Holds the Portuguese text of the terms of use and the privacy policy as ordered lists of titled
 * sections. It also holds the version label that marks which text a user accepted.
 * RecordAcceptance copies that label and a UTC timestamp into the meter settings, so the version
 * the settings carry identifies the exact text that was shown. Both lists are built once during
 * static initialization and exposed as read-only lists. Any edit that changes their meaning should
 * come with a new CurrentVersion.
 */
namespace AionDPS.Legal;

/// <summary>
/// One section. Title already contains its number prefix, such as "3. ...", and Body is a single
/// paragraph of plain text, so reordering sections means renumbering the titles by hand. Because it
/// is a record, two sections with equal strings compare equal.
/// </summary>
public sealed record LegalSection(string Title, string Body);

/// <summary>Documentos legais e versão aceita pelo usuário.</summary>
public static class LegalDocuments
{
    /// <summary>
    /// Identifies the text of Terms and Privacy together. RecordAcceptance stores exactly this
    /// string, so a stored value that no longer matches it refers to earlier wording. It is treated
    /// as an opaque string and nothing here parses it.
    /// </summary>
    public const string CurrentVersion = "2026-10-14";

    /// <summary>
    /// Only assigns two properties on the settings object passed in, and nothing in this method
    /// persists them. A null settings argument throws NullReferenceException on the first
    /// assignment.
    /// </summary>
    public static void RecordAcceptance(Ui.MeterSettings settings, DateTimeOffset acceptedAtUtc)
    {
        // Stamps the constant as it is at the time of the call, never a version supplied by the
        // caller.
        settings.AcceptedLegalVersion = CurrentVersion;
        // ToUniversalTime keeps the same instant and sets the offset to zero. For example, 10:00
        // at -03:00 is stored as 13:00 at +00:00, so stored acceptance times compare without any
        // offset handling.
        settings.LegalAcceptedAtUtc = acceptedAtUtc.ToUniversalTime();
    }

    /// <summary>
    /// Eight sections in display order. Section 2 describes capture as passive reading of incoming
    /// traffic, and section 4 says shared reports replace other players' names with generic
    /// identifiers. A change to either behaviour makes these statements inaccurate, so the text and
    /// CurrentVersion must change together. Section 8 states that the accepted version is kept
    /// locally, which is what RecordAcceptance records.
    /// </summary>
    public static readonly IReadOnlyList<LegalSection> Terms =
    [
        new("1. Natureza da ferramenta e aceitação",
            "A A2 Overlay é uma ferramenta independente e não oficial. Ela não é produzida, patrocinada, aprovada nem mantida pela NCSOFT ou pela equipe do Aion 2. Ao continuar, você confirma que leu estes Termos de Uso e que utilizará o aplicativo por sua conta e risco."),
        new("2. Risco relacionado ao jogo",
            "A ferramenta interpreta passivamente o tráfego de rede recebido pelo jogo neste computador. Ela não modifica arquivos ou memória do jogo, não injeta código e não envia comandos aos servidores do Aion 2. Mesmo assim, as regras da NCSOFT podem restringir programas externos. A NCSOFT pode alterar suas políticas ou aplicar medidas à conta do jogo. A A2 Overlay não garante que o uso será aceito pela NCSOFT."),
        new("3. Uso permitido",
            "Você pode usar a A2 Overlay para acompanhar seus próprios combates, personagens, grupos, checklists e informações públicas do jogo. Você é responsável por ter autorização para usar o computador, a rede e a conta envolvidos. É proibido usar o aplicativo para fraude, assédio, exploração comercial não autorizada, violação de direitos de terceiros, ataque ao serviço ou tentativa de burlar controles de segurança."),
        new("4. Conta e compartilhamento",
            "O medidor pode ser utilizado localmente, mas alguns recursos exigem uma conta A2 Overlay. Você é responsável por proteger suas credenciais. Relatórios só são compartilhados quando o recurso correspondente é acionado ou quando uma opção de envio automático previamente escolhida estiver ativa. Nos compartilhamentos comuns, nomes de outros jogadores são substituídos por identificadores genéricos."),
        new("5. Serviços e conteúdo de terceiros",
            "O aplicativo pode consultar páginas, APIs, imagens e catálogos mantidos pela PLAYNC/NCSOFT, Discord, provedores de pagamento e bases públicas da comunidade. Marcas, imagens e dados do Aion 2 pertencem aos respectivos titulares. A disponibilidade e as regras desses serviços não são controladas pela A2 Overlay."),
        new("6. Disponibilidade, atualizações e ausência de garantia",
            "A A2 Overlay é fornecida no estado em que se encontra e pode conter falhas, leituras incompletas ou incompatibilidades após atualizações do jogo. O serviço pode ser corrigido, atualizado, suspenso ou descontinuado. Não há garantia de disponibilidade contínua, precisão absoluta ou adequação para uma finalidade específica."),
        new("7. Responsabilidade",
            "Na extensão permitida pela legislação aplicável, a equipe A2 Overlay não se responsabiliza por punições aplicadas por terceiros, perda de progresso, indisponibilidade do jogo, decisões tomadas com base em leituras incorretas ou danos indiretos decorrentes do uso. Esta cláusula não exclui direitos que não possam ser afastados por lei."),
        new("8. Alterações e contato",
            "A versão aceita destes termos fica registrada localmente. Mudanças relevantes serão apresentadas no launcher ou no site. Dúvidas, solicitações ou relatos podem ser enviados pelo canal de suporte da A2 Overlay disponível no launcher.")
    ];

    /// <summary>
    /// Ten sections in display order. Section 6 names the fields sent to the local Discord client
    /// (character, class, level, server, current content), matching what SendActivityAsync puts
    /// into details and state, so adding a field there means updating this text. Section 4 quotes
    /// the placeholder names used for other players in shared reports.
    /// </summary>
    public static readonly IReadOnlyList<LegalSection> Privacy =
    [
        new("1. Quem trata os dados",
            "A A2 Overlay é responsável pelos tratamentos descritos nesta política. O canal para dúvidas e solicitações de privacidade é o suporte disponível no launcher e no site da A2 Overlay."),
        new("2. Dados mantidos neste computador",
            "O aplicativo pode armazenar localmente tráfego capturado, nomes e danos de jogadores, histórico de combates, dados do personagem, equipamentos, habilidades, Daevanion, checklists, posições das overlays, preferências e registros técnicos. Registros de diagnóstico podem conter nomes de personagens e trechos do tráfego do jogo."),
        new("3. Dados enviados automaticamente à A2 Overlay",
            "Periodicamente são enviados um identificador aleatório desta instalação, a versão do aplicativo e a versão do Windows para verificar o serviço e sua compatibilidade. Quando uma conta está conectada, o token de sessão é usado para autenticação. Se o serviço solicitar sincronização, personagem, combates reconhecidos e preferências são vinculados à conta."),
        new("4. Dados enviados por escolha do usuário",
            "Cadastro e login enviam os dados informados para autenticação. Doações enviam os dados necessários ao processamento do pagamento. Compartilhamentos enviam o relatório escolhido; os nomes dos demais jogadores são substituídos por “Jogador 1”, “Jogador 2” e equivalentes. Pacotes de diagnóstico só são enviados quando você aciona o envio."),
        new("5. PLAYNC/NCSOFT e catálogos públicos",
            "Nome do personagem, servidor e região podem ser consultados na busca pública da PLAYNC para obter perfil, equipamento, Daevanion e ícones oficiais. A página de builds também consulta catálogos públicos de itens. Esses serviços recebem os dados normais de uma conexão de internet, como endereço IP e agente do aplicativo. A A2 Overlay nunca solicita a senha da sua conta do jogo."),
        new("6. Discord e pagamentos",
            "O login com Discord só começa quando você escolhe essa opção. Quando a presença de atividade estiver ativa, personagem, classe, nível, servidor e conteúdo atual são enviados ao aplicativo local do Discord, sem o relatório completo do combate. Pagamentos e doações são processados pelo provedor indicado no checkout, segundo a política dele."),
        new("7. Finalidades e conservação",
            "Os dados são usados para operar a captura, apresentar histórico e estatísticas, autenticar a conta, sincronizar recursos solicitados, distribuir atualizações, prestar suporte, prevenir abuso e cumprir obrigações legais. Arquivos locais permanecem até serem excluídos pelo usuário ou pelas regras de retenção configuradas. Dados vinculados à conta são conservados enquanto necessários ao serviço, à segurança e às obrigações aplicáveis."),
        new("8. Segurança e escolhas",
            "A sessão da conta é protegida pelo mecanismo de criptografia do Windows e as comunicações externas previstas usam HTTPS. Nenhum método é infalível. Você pode sair da conta, desativar recursos opcionais disponíveis, apagar históricos locais e deixar de usar o aplicativo. Desinstalar o programa não exclui automaticamente dados que já estejam vinculados à conta."),
        new("9. Direitos de privacidade",
            "Você pode solicitar informações, acesso, correção ou exclusão de dados pessoais vinculados à conta e exercer outros direitos previstos na legislação aplicável pelo canal de suporte. Algumas informações poderão ser mantidas quando houver obrigação legal, necessidade de segurança ou outra base permitida."),
        new("10. Crianças e alterações desta política",
            "O serviço não é destinado a crianças. Responsáveis devem observar a classificação e as regras do jogo. Esta política pode ser atualizada para refletir mudanças no aplicativo, nos fornecedores ou na legislação; a data da versão será atualizada junto ao documento.")
    ];
}
