using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ArgonLauncher.Nucleo;
using Microsoft.Win32;

namespace ArgonLauncher;

/// <summary>
/// Janela principal do lançador do jogo. Automatiza a verificação dos arquivos e o patch incremental
/// antes de abrir o cliente.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly SolidColorBrush CorStatusPronto = CriarPincel("#72DE6B");
    private static readonly SolidColorBrush CorStatusOcupado = CriarPincel("#E9C36B");
    private static readonly SolidColorBrush CorStatusErro = CriarPincel("#EE7268");

    private readonly string pastaDoLauncher = AppContext.BaseDirectory;
    private readonly AtualizadorIncremental atualizador = new AtualizadorIncremental();
    private ConfiguracaoDoLauncher configuracao = new ConfiguracaoDoLauncher();
    private LocalDeInstalacao localDeInstalacao = new LocalDeInstalacao("Jogo sem nome");
    private ManifestoRemoto? manifestoAtual;
    private CancellationTokenSource? cancelamentoAtual;
    private bool ocupado;
    private bool precisaAtualizar;
    private bool escolhendoPasta;
    private string pastaEmEscolha = string.Empty;

    /// <summary>
    /// Inicializa a janela e dispara, após carregar, a escolha da pasta (primeira vez) ou a
    /// verificação da versão.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await IniciarAsync();
    }

    private async Task IniciarAsync()
    {
        this.configuracao = AtualizadorIncremental.CarregarConfiguracao(this.pastaDoLauncher, LerConfiguracaoEmbutida());
        this.Title = this.configuracao.NomeJogo;
        // The field is recreated with the configured name because the initial value uses a
        // placeholder name.
        this.localDeInstalacao = new LocalDeInstalacao(this.configuracao.NomeJogo);

        if (this.localDeInstalacao.JaEscolheu)
        {
            await this.VerificarVersaoAsync(forcarVerificacao: false);
            return;
        }

        // Primeira execução: o jogador escolhe onde instalar em vez de ver um erro.
        this.MostrarEscolhaDaPasta(this.localDeInstalacao.PastaSugerida);
    }

    /// <summary>
    /// Lê o JSON de configuração embutido no próprio executável como recurso; devolve null se ele
    /// não existir.
    /// </summary>
    [SuppressMessage(
        "Reliability",
        "CA2000:Descartar objetos antes de perder o escopo",
        Justification = "O que esta leitura devolve é uma string, já na memória, lida do próprio recurso")]
    private static string? LerConfiguracaoEmbutida()
    {
        using Stream? recurso = typeof(MainWindow).Assembly.GetManifestResourceStream("launcher.json");
        // A missing resource yields null, which CarregarConfiguracao receives as its embedded
        // configuration.
        if (recurso is null)
        {
            return null;
        }

        using StreamReader leitor = new StreamReader(recurso);
        return leitor.ReadToEnd();
    }

    /// <summary>
    /// Pede para o jogador escolher a pasta de instalação, mostrando a sugerida como padrão.
    /// </summary>
    /// <param name="pastaDoJogo">A pasta padrão de instalação.</param>
    private void MostrarEscolhaDaPasta(string pastaDoJogo)
    {
        this.escolhendoPasta = true;
        this.pastaEmEscolha = pastaDoJogo;
        this.TxtVersoes.Text = "Versão instalada: --";
        this.TxtPastaJogo.Text = "Instalar em: " + pastaDoJogo;
        this.TxtNotas.Text =
            "Bem-vindo! Escolha onde o jogo vai ser instalado.\n\n" +
            "Clique em INSTALAR para usar a pasta sugerida, ou em \"Mudar pasta\" para escolher outra. Você pode mudar depois.";
        this.TxtStatusDetalhe.Text = "Aguardando a escolha da pasta";
        this.TxtPorcentagem.Text = string.Empty;
        this.BarraProgresso.Value = 0;
        this.BtnAcao.Content = "INSTALAR";
        this.AtualizarBadge("Não instalado", CorStatusOcupado);
    }

    /// <summary>
    /// Carrega a versão instalada, busca o manifesto remoto e decide se precisa atualizar.
    /// </summary>
    /// <param name="forcarVerificacao">true para conferir todos os arquivos; false confia no manifesto local.</param>
    private async Task VerificarVersaoAsync(bool forcarVerificacao)
    {
        // This guard stops a second check from starting while one is running. PastaDoJogo is null
        // until a folder has been chosen.
        if (this.ocupado || this.localDeInstalacao.PastaDoJogo is null)
        {
            return;
        }

        // A pasta é capturada antes de qualquer await.
        string pastaJogo = this.localDeInstalacao.PastaDoJogo;
        this.DefinirOcupado(true, "VERIFICANDO...", "Verificando...");
        // AoClicarFechar cancels this source, which aborts the manifest download and the patch.
        this.cancelamentoAtual = new CancellationTokenSource();
        bool teveErro = false;

        try
        {
            this.TxtPastaJogo.Text = "Pasta do jogo: " + pastaJogo;

            string versaoLocal = AtualizadorIncremental.LerVersaoLocal(pastaJogo);
            this.TxtVersoes.Text = "Versão instalada: " + versaoLocal;

            this.manifestoAtual = await this.atualizador.BuscarManifestoAsync(this.configuracao.UrlBase, this.cancelamentoAtual.Token);
            // Blank notes are replaced by a summary of the version and file count.
            this.TxtNotas.Text = string.IsNullOrWhiteSpace(this.manifestoAtual.Notas)
                ? $"Versão {this.manifestoAtual.Versao} pronta ({this.manifestoAtual.TotalArquivos} arquivos)."
                : this.manifestoAtual.Notas;

            bool arquivoExiste = File.Exists(AtualizadorIncremental.CaminhoDoExecutavel(pastaJogo, this.manifestoAtual));
            // The comparison is ordinal, so "1.0" and "1.00", or versions that differ only in
            // case, count as different and trigger an update.
            this.precisaAtualizar = forcarVerificacao || !arquivoExiste
                || !string.Equals(versaoLocal, this.manifestoAtual.Versao, StringComparison.Ordinal);

            if (this.precisaAtualizar)
            {
                // Equal versions here mean the check was forced or the executable is missing, so
                // only one version is shown.
                this.TxtVersoes.Text = versaoLocal == this.manifestoAtual.Versao
                    ? "Versão instalada: " + versaoLocal
                    : "Versão instalada: " + versaoLocal + " → " + this.manifestoAtual.Versao;
                await this.ExecutarPatchAsync(pastaJogo, this.manifestoAtual, this.cancelamentoAtual.Token);
            }
            else
            {
                this.MarcarProntoParaJogar("Pronto para jogar");
            }
        }
        catch (Exception erro)
        {
            teveErro = true;
            this.TratarErro(erro);
        }
        finally
        {
            // Reabilita os botões e ajusta o texto do botão de ação conforme o resultado.
            string status = teveErro ? "Erro" : (this.precisaAtualizar ? "Pendente" : "Atualizado");
            this.DefinirOcupado(false, this.precisaAtualizar ? "TENTAR DE NOVO" : "JOGAR", status);
        }
    }

    /// <summary>
    /// Baixa e substitui os arquivos alterados, relatando o progresso na barra e no rótulo.
    /// </summary>
    /// <param name="pastaJogo">A pasta instalada do jogo.</param>
    /// <param name="manifesto">O manifesto atualizado contra o qual o patch é montado.</param>
    /// <param name="token">Cancelamento da operação.</param>
    private async Task ExecutarPatchAsync(string pastaJogo, ManifestoRemoto manifesto, CancellationToken token)
    {
        this.AtualizarBadge("Atualizando...", CorStatusOcupado);
        this.BtnAcao.Content = "ATUALIZANDO...";

        // The Progress is created on the UI thread, so AtualizarBarra runs on that thread and can
        // touch controls directly.
        Progress<ProgressoDaAtualizacao> progresso = new Progress<ProgressoDaAtualizacao>(this.AtualizarBarra);
        PlanoDeAtualizacao plano = await this.atualizador.AplicarAtualizacaoAsync(
            pastaJogo, this.configuracao.UrlBase, manifesto, this.configuracao.ConexoesParalelas, progresso, token);

        this.precisaAtualizar = false;
        // A count of zero occurs when a forced check finds every file already up to date.
        string textoFinal = plano.ArquivosParaBaixar.Count == 0
            ? "Pronto para jogar"
            : $"Pronto para jogar ({plano.ArquivosParaBaixar.Count} arquivo(s) atualizado(s))";
        this.MarcarProntoParaJogar(textoFinal);
    }

    /// <summary>
    /// Atualiza a barra e o rótulo com o percentual e os arquivos já baixados.
    /// </summary>
    /// <param name="relatorio">O progresso mais recente da atualização.</param>
    private void AtualizarBarra(ProgressoDaAtualizacao relatorio)
    {
        if (relatorio.TotalBytes > 0)
        {
            // The clamp keeps the bar within 0..100 even if more bytes arrive than announced. For
            // example, 52,428,800 of 104,857,600 bytes gives 50% and "50.0/100.0 MB".
            double percentual = Math.Clamp(relatorio.BytesBaixados * 100.0 / relatorio.TotalBytes, 0, 100);
            this.BarraProgresso.Value = percentual;
            this.TxtPorcentagem.Text = $"{percentual:0}%";

            double mbBaixados = relatorio.BytesBaixados / 1_048_576.0;
            double mbTotal = relatorio.TotalBytes / 1_048_576.0;
            this.TxtStatusDetalhe.Text = $"{relatorio.Etapa}: {relatorio.ArquivosConcluidos}/{relatorio.TotalArquivos} ({mbBaixados:0.0}/{mbTotal:0.0} MB)";
            return;
        }

        // When no byte total is known, file counts are used instead, so 3 of 12 files gives 25%.
        // With both totals at zero the display is left unchanged.
        if (relatorio.TotalArquivos > 0)
        {
            double percentual = Math.Clamp(relatorio.ArquivosConcluidos * 100.0 / relatorio.TotalArquivos, 0, 100);
            this.BarraProgresso.Value = percentual;
            this.TxtPorcentagem.Text = $"{percentual:0}%";
            this.TxtStatusDetalhe.Text = $"{relatorio.Etapa}: {relatorio.ArquivosConcluidos}/{relatorio.TotalArquivos}";
        }
    }

    /// <summary>
    /// Deixa a interface no estado final de sucesso ("Pronto para jogar").
    /// </summary>
    /// <param name="detalhe">O texto a exibir no rodapé.</param>
    private void MarcarProntoParaJogar(string detalhe)
    {
        this.BarraProgresso.Value = 100;
        this.TxtPorcentagem.Text = "100%";
        this.TxtStatusDetalhe.Text = detalhe;
        this.AtualizarBadge("Atualizado", CorStatusPronto);
        if (this.manifestoAtual is not null)
        {
            this.TxtVersoes.Text = "Versão instalada: " + this.manifestoAtual.Versao;
        }
    }

    /// <summary>Botão de ação principal: instala, atualiza ou inicia o jogo conforme o estado.</summary>
    private async void AoClicarAcaoPrincipal(object sender, RoutedEventArgs evento)
    {
        if (this.ocupado)
        {
            return;
        }

        // Primeira execução: o botão de ação diz "INSTALAR" e instala na pasta escolhida.
        if (this.escolhendoPasta)
        {
            if (!this.TentarGuardarPasta(this.pastaEmEscolha))
            {
                return;
            }

            // The install screen is left only after the folder has been stored. A rejected folder
            // keeps the "INSTALAR" state.
            this.escolhendoPasta = false;
            await this.VerificarVersaoAsync(forcarVerificacao: true);
            return;
        }

        // A null manifest means no check has succeeded in this session, so a forced check runs
        // instead of launching.
        if (this.precisaAtualizar || this.manifestoAtual is null)
        {
            await this.VerificarVersaoAsync(forcarVerificacao: true);
            return;
        }

        // A versão da sessão pode estar velha se o launcher ficou aberto por horas: antes de abrir o
        // cliente confere de novo e, se saiu versão nova, atualiza em vez de deixar o jogador preso no
        // login antigo.
        await this.ConferirVersaoEIniciarJogoAsync();
    }

    /// <summary>
    /// Antes do cliente abrir, confere se a versão do manifesto mudou desde o último patch. Se sim,
    /// avisa o jogador e entra no fluxo de atualização em vez de abrir um cliente desatualizado; se o
    /// servidor não responder, recua para o botão de tentar de novo.
    /// </summary>
    private async Task ConferirVersaoEIniciarJogoAsync()
    {
        if (this.localDeInstalacao.PastaDoJogo is null)
        {
            return;
        }

        this.DefinirOcupado(true, "VERIFICANDO...", "Verificando...");
        ManifestoRemoto manifestoServidor;
        try
        {
            using CancellationTokenSource cancelamento = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            manifestoServidor = await this.atualizador.BuscarManifestoAsync(this.configuracao.UrlBase, cancelamento.Token);
        }
        catch (Exception erro)
        {
            this.DefinirOcupado(false, "TENTAR DE NOVO", "Erro");
            // Setting this sends the next click through the forced check instead of trying to
            // launch again.
            this.precisaAtualizar = true;
            this.TxtStatusDetalhe.Text = "Não foi possível conferir a versão do jogo: " + erro.Message;
            return;
        }

        if (!string.Equals(AtualizadorIncremental.LerVersaoLocal(this.localDeInstalacao.PastaDoJogo), manifestoServidor.Versao, StringComparison.Ordinal))
        {
            // VerificarVersaoAsync returns at once while ocupado is true, so the busy state has to
            // be cleared here before it is called.
            this.DefinirOcupado(false, "ATUALIZAR", "Pendente");
            this.TxtStatusDetalhe.Text = "Saiu a versão " + manifestoServidor.Versao + ". Atualizando...";
            // The version differs, so an update happens without forcing a full file check.
            await this.VerificarVersaoAsync(forcarVerificacao: false);
            return;
        }

        this.manifestoAtual = manifestoServidor;
        // Buttons are re-enabled before launching, so if the executable is missing the window
        // stays usable.
        this.DefinirOcupado(false, "JOGAR", "Atualizado");
        this.IniciarJogo();
    }

    /// <summary>Rechama VerificarVersaoAsync em modo forçado para conferir todos os arquivos de novo.</summary>
    private async void AoClicarVerificar(object sender, RoutedEventArgs evento)
    {
        if (this.ocupado || this.escolhendoPasta)
        {
            return;
        }
        await this.VerificarVersaoAsync(forcarVerificacao: true);
    }

    /// <summary>Troca de pasta. O jogo é baixado de novo na pasta escolhida.</summary>
    private async void AoClicarMudarPasta(object sender, RoutedEventArgs evento)
    {
        if (this.ocupado)
        {
            return;
        }

        // The dialog opens on the parent of the current folder because the game folder is derived
        // inside whatever folder is picked (see below). With no parent, such as a drive root, no
        // initial directory is set.
        string pastaAtual = this.escolhendoPasta
            ? this.pastaEmEscolha
            : (this.localDeInstalacao.PastaDoJogo ?? this.localDeInstalacao.PastaSugerida);
        OpenFolderDialog seletor = new OpenFolderDialog
        {
            Title = "Onde instalar o " + this.configuracao.NomeJogo + "?",
            InitialDirectory = Directory.GetParent(pastaAtual)?.FullName ?? string.Empty,
        };
        if (seletor.ShowDialog(this) != true)
        {
            return;
        }

        string novaPasta = this.localDeInstalacao.PastaDoJogoDentroDe(seletor.FolderName);

        // Ainda na escolha da primeira execução não há nada instalado: troca a pasta e deixa o botão
        // de ação dizendo "INSTALAR".
        if (this.escolhendoPasta)
        {
            this.MostrarEscolhaDaPasta(novaPasta);
            return;
        }

        // A folder that differs only in letter case is treated as the current one and triggers no
        // new download.
        if (string.Equals(novaPasta, this.localDeInstalacao.PastaDoJogo, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        MessageBoxResult concordou = MessageBox.Show(
            $"O jogo vai ser baixado de novo em:\n{novaPasta}\n\n" +
            $"A instalação antiga continua em:\n{this.localDeInstalacao.PastaDoJogo}\n" +
            "Depois você pode apagar essa pasta antiga.\n\nContinuar?",
            this.configuracao.NomeJogo, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (concordou != MessageBoxResult.Yes)
        {
            return;
        }

        if (!this.TentarGuardarPasta(novaPasta))
        {
            return;
        }

        // The check is forced so every file is checked in the new folder.
        await this.VerificarVersaoAsync(forcarVerificacao: true);
    }

    /// <summary>Grava a escolha do jogador; avisa na caixa de mensagem e devolve false se a pasta não prestar.</summary>
    /// <param name="pastaDoJogo">A pasta escolhida.</param>
    private bool TentarGuardarPasta(string pastaDoJogo)
    {
        try
        {
            this.localDeInstalacao.Escolher(pastaDoJogo);
            return true;
        }
        catch (Exception erro)
        {
            MessageBox.Show(erro.Message, this.configuracao.NomeJogo, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>Apaga só os arquivos do jogo, depois do jogador concordar na caixa de mensagem.</summary>
    private void AoClicarDesinstalar(object sender, RoutedEventArgs evento)
    {
        if (this.ocupado)
        {
            return;
        }

        // escolhendoPasta is also true right after an uninstall, when nothing is installed.
        if (!this.localDeInstalacao.JaEscolheu || this.escolhendoPasta)
        {
            MessageBox.Show("O jogo ainda não foi instalado.", this.configuracao.NomeJogo);
            return;
        }

        MessageBoxResult concordou = MessageBox.Show(
            $"Desinstalar o {this.configuracao.NomeJogo}?\n\n" +
            $"Serão apagados só os arquivos do jogo em:\n{this.localDeInstalacao.PastaDoJogo}\n\n" +
            "Sua conta e seus personagens ficam no servidor e não são apagados.",
            this.configuracao.NomeJogo, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (concordou != MessageBoxResult.Yes)
        {
            return;
        }

        // Without a manifest from this session, the default executable name is used.
        string executavel = this.manifestoAtual?.Executavel ?? "Jogo sem nome.exe";
        ResultadoDaDesinstalacao resultado;
        try
        {
            resultado = Desinstalador.Desinstalar(this.localDeInstalacao, executavel);
        }
        catch (Exception erro)
        {
            MessageBox.Show("Não foi possível desinstalar: " + erro.Message, this.configuracao.NomeJogo, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show(resultado.Mensagem, this.configuracao.NomeJogo, MessageBoxButton.OK,
            resultado.Concluida ? MessageBoxImage.Information : MessageBoxImage.Warning);

        // On a partial uninstall the state is kept, so the player still sees the current install.
        if (resultado.Concluida)
        {
            // Como se o lançador tivesse acabado de abrir: pasta nova sugerida e a tela de escolha.
            this.manifestoAtual = null;
            this.precisaAtualizar = false;
            this.MostrarEscolhaDaPasta(this.localDeInstalacao.PastaSugerida);
        }
    }

    /// <summary>Abre a pasta do jogo no explorador de arquivos.</summary>
    private void AoClicarAbrirPasta(object sender, RoutedEventArgs evento)
    {
        string? pastaAberta = this.localDeInstalacao.PastaDoJogo;
        if (pastaAberta is null || !Directory.Exists(pastaAberta))
        {
            MessageBox.Show("O jogo ainda não foi instalado.", this.configuracao.NomeJogo);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = pastaAberta,
            UseShellExecute = true,
        });
    }

    /// <summary>Permite arrastar a janela pela barra superior (a janela não tem borda nativa).</summary>
    /// <param name="sender">A origem do evento.</param>
    /// <param name="evento">Dados do clique do mouse.</param>
    private void AoArrastarJanela(object sender, MouseButtonEventArgs evento)
    {
        // DragMove must only be called while the left button is down, otherwise WPF throws.
        if (evento.ButtonState == MouseButtonState.Pressed)
        {
            this.DragMove();
        }
    }

    /// <summary>Minimiza a janela.</summary>
    /// <param name="sender">A origem do evento.</param>
    /// <param name="evento">Dados do clique.</param>
    private void AoClicarMinimizar(object sender, RoutedEventArgs evento)
    {
        this.WindowState = WindowState.Minimized;
    }

    /// <summary>Cancela operações pendentes e fecha a janela.</summary>
    /// <param name="sender">A origem do evento.</param>
    /// <param name="evento">Dados do clique.</param>
    private void AoClicarFechar(object sender, RoutedEventArgs evento)
    {
        this.cancelamentoAtual?.Cancel();
        this.Close();
    }

    /// <summary>
    /// Inicia o cliente do jogo e fecha o launcher.
    /// </summary>
    private void IniciarJogo()
    {
        if (this.manifestoAtual is null || this.localDeInstalacao.PastaDoJogo is null)
        {
            return;
        }
        string pastaJogo = this.localDeInstalacao.PastaDoJogo;
        string caminhoExecutavel = AtualizadorIncremental.CaminhoDoExecutavel(pastaJogo, this.manifestoAtual);
        if (!File.Exists(caminhoExecutavel))
        {
            MessageBox.Show("Executável do jogo não encontrado. Clique em 'Verificar arquivos'.", this.configuracao.NomeJogo);
            return;
        }

        // A server set in the launcher configuration takes precedence over the one in the
        // manifest.
        string ws = !string.IsNullOrWhiteSpace(this.configuracao.ServidorWs) ? this.configuracao.ServidorWs : this.manifestoAtual.ServidorWs;
        // Quotes are removed and trailing backslashes trimmed because the value is wrapped in
        // quotes below, where a backslash just before the closing quote would escape it and break
        // the argument.
        string wsSeguro = string.IsNullOrWhiteSpace(ws)
            ? string.Empty
            : ws.Replace("\"", string.Empty, StringComparison.Ordinal).TrimEnd('\\');
        Process.Start(new ProcessStartInfo
        {
            FileName = caminhoExecutavel,
            WorkingDirectory = pastaJogo,
            Arguments = (string.IsNullOrWhiteSpace(ws) ? string.Empty : $"--servidor=\"{wsSeguro}\" ")
                + PasseDoLauncher.ArgumentoParaAgora(),
            UseShellExecute = true,
        });
        this.Close();
    }

    private void DefinirOcupado(bool estado, string textoBotao, string statusBadge)
    {
        this.ocupado = estado;
        this.BtnAcao.IsEnabled = !estado;
        this.BtnVerificar.IsEnabled = !estado;
        this.BtnMudarPasta.IsEnabled = !estado;
        this.BtnDesinstalar.IsEnabled = !estado;
        this.BtnAcao.Content = textoBotao;
        // The color is chosen by matching the exact status text. "Atualizado" is green, "Erro" and
        // "Pendente" are red, and anything else is the busy color.
        SolidColorBrush cor = statusBadge == "Atualizado"
            ? CorStatusPronto
            : (statusBadge == "Erro" || statusBadge == "Pendente" ? CorStatusErro : CorStatusOcupado);
        this.AtualizarBadge(statusBadge, cor);
    }

    private void TratarErro(Exception erro)
    {
        this.precisaAtualizar = true;
        this.AtualizarBadge("Erro", CorStatusErro);
        this.TxtStatusDetalhe.Text = "Erro: " + erro.Message;
        this.TxtPorcentagem.Text = "--";
        this.BarraProgresso.Value = 0;
    }

    private void AtualizarBadge(string texto, SolidColorBrush cor)
    {
        this.TxtBadgeStatus.Text = texto;
        this.TxtBadgeStatus.Foreground = cor;
    }

    private static SolidColorBrush CriarPincel(string hex)
    {
        SolidColorBrush brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // Frozen brushes are immutable and can be shared from these static fields across threads.
        brush.Freeze();
        return brush;
    }
}
