/*
 * Checks the failure paths of the launcher core against a fake server and a temporary folder. It
 * covers a bad download hash, cancelling with downloads still queued, paths that escape the game
 * folder, rejected install folders, uninstalling without this installation's marker, and a
 * manifest the server lacks. Each test asserts the thrown exception and also what is left on disk
 * afterwards.
 */
namespace ArgonLauncher.Nucleo.Testes;

/// <summary>As regras e os caminhos de erro em que as tarefas do launcher se apoiam.</summary>
public sealed class RegrasDoNucleoTestes : ComPastaTemporaria
{
    [Fact]
    public async Task BlobComHashErrado_FalhaDepoisDasTentativasSemTmpEMantemAVersaoAntiga()
    {
        await PublicarEAplicarAsync("1.0.0", Arquivos(("a.txt", "a")));
        Servidor.Publicar("2.0.0", Arquivos(("a.txt", "a2")));
        var manifesto = await Atualizador.BuscarManifestoAsync(ServidorFalso.UrlBase, CancellationToken.None);
        // Replaces the expected SHA-256 with a different 64-character value, so the downloaded
        // content of a.txt can never pass the check.
        manifesto.Arquivos[0].Sha256 = new string('0', 64);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Atualizador.AplicarAtualizacaoAsync(PastaDoJogo, ServidorFalso.UrlBase, manifesto, 4, null, CancellationToken.None));

        // Exactly three requests for the same blob means the failed file is retried until the
        // third attempt and then given up.
        Assert.Equal(3, Servidor.BlobsPedidos.Count(blob => blob == manifesto.Arquivos[0].Blob));
        // After the failure, no temporary download file may remain anywhere under the game folder,
        // and the installed version must still be 1.0.0.
        Assert.Empty(Directory.EnumerateFiles(PastaDoJogo, "*.tmp", SearchOption.AllDirectories));
        Assert.Equal("a", File.ReadAllText(Path.Combine(PastaDoJogo, "a.txt")));
        Assert.Equal("1.0.0", AtualizadorIncremental.LerVersaoLocal(PastaDoJogo));
    }

    [Fact]
    public async Task CancelarComItensNaFila_SoVoltaDepoisQueOsDownloadsIniciadosTerminam()
    {
        Local.Escolher(Local.PastaSugerida);
        Servidor.Publicar("1.0.0", Arquivos(("a.txt", "a"), ("b.txt", "b")));
        var manifesto = await Atualizador.BuscarManifestoAsync(ServidorFalso.UrlBase, CancellationToken.None);
        using var cancelamento = new CancellationTokenSource();
        var downloadIniciadoTerminou = false;
        Servidor.AntesDoBlob = async () =>
        {
            // O segundo item ainda espera a vaga da única conexão quando o jogador cancela.
            cancelamento.Cancel();
            await Task.Delay(200);
            downloadIniciadoTerminou = true;
        };

        // With a limit of 1 connection, the cancel fired inside the first blob request finds the
        // second item still waiting for the slot. ThrowsAny also accepts derived exceptions such
        // as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Atualizador.AplicarAtualizacaoAsync(PastaDoJogo, ServidorFalso.UrlBase, manifesto, 1, null, cancelamento.Token));

        // The flag is only set after the 200 ms delay, so the apply call returns only after the
        // download already in progress has finished.
        Assert.True(downloadIniciadoTerminou);
        Assert.Single(Servidor.BlobsPedidos);
    }

    [Fact]
    public void ResolverCaminhoSeguro_RecusaOQueSaiDaPastaDoJogo()
    {
        var jogo = Path.Combine(Raiz, "Jogo");

        // A manifest path with forward slashes resolves inside the game folder with the platform's
        // separator.
        Assert.Equal(Path.Combine(jogo, "dados", "a.pak"), VerificadorDeArquivos.ResolverCaminhoSeguro(jogo, "dados/a.pak"));
        Assert.Throws<InvalidOperationException>(() => VerificadorDeArquivos.ResolverCaminhoSeguro(jogo, "dados/../../fora.txt"));
        Assert.Throws<InvalidOperationException>(() => VerificadorDeArquivos.ResolverCaminhoSeguro(jogo, Path.Combine(Raiz, "fora.txt")));
        // The sibling folder "Jogo2" starts with the same characters as "Jogo", so containment
        // must be judged by whole folder names.
        Assert.Throws<InvalidOperationException>(() => VerificadorDeArquivos.ResolverCaminhoSeguro(jogo, "../Jogo2/a.pak"));
    }

    [Fact]
    public void EscolherPasta_RecusaPastaNaoVaziaArquivoEPastaProtegida()
    {
        var naoVazia = Directory.CreateDirectory(Path.Combine(Raiz, "naoVazia")).FullName;
        File.WriteAllText(Path.Combine(naoVazia, "x.txt"), "x");
        var arquivo = Path.Combine(Raiz, "arquivo");
        File.WriteAllText(arquivo, "x");
        var perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        foreach (var (pasta, motivo) in new[] { (naoVazia, "não está vazia"), (arquivo, "arquivo com esse nome"), (perfil, "do seu usuário") })
        {
            var problema = LocalDeInstalacao.ProblemaDaPasta(pasta);
            Assert.Contains(motivo, problema);
            // The text ProblemaDaPasta reports is exactly the message Escolher throws for the same
            // folder.
            Assert.Equal(problema, Assert.Throws<InvalidOperationException>(() => Local.Escolher(pasta)).Message);
        }

        Assert.False(Local.JaEscolheu);
    }

    [Fact]
    public async Task Desinstalar_SemAMarcaDestaInstalacao_NaoApagaNada()
    {
        await PublicarEAplicarAsync("1.0.0", Arquivos(("a.txt", "a")));
        var marca = Path.Combine(PastaDoJogo, LocalDeInstalacao.ArquivoDeMarca);

        // The marker is present but holds a different code, so it belongs to another installation.
        File.WriteAllText(marca, "outra-instalacao");
        Assert.False(Desinstalador.Desinstalar(Local, "Jogo sem nome.exe").Concluida);
        File.Delete(marca);
        Assert.False(Desinstalador.Desinstalar(Local, "Jogo sem nome.exe").Concluida);

        Assert.True(File.Exists(Path.Combine(PastaDoJogo, "a.txt")));
        Assert.Equal("1.0.0", AtualizadorIncremental.LerVersaoLocal(PastaDoJogo));
        // A freshly loaded location still sees the folder choice, so the refused uninstall also
        // kept the saved choice.
        Assert.True(NovoLocal().JaEscolheu);
    }

    [Fact]
    public async Task ManifestoQueOServidorNaoTem_FazABuscaFalhar()
    {
        // Nothing was published, so fetching the manifest fails with an HTTP error.
        await Assert.ThrowsAsync<HttpRequestException>(() => Atualizador.BuscarManifestoAsync(ServidorFalso.UrlBase, CancellationToken.None));
    }
}
