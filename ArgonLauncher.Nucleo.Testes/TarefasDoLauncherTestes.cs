/*
 * Follows each launcher task through the core classes in the order the window calls them. The
 * tasks run from loading the configuration and choosing the install folder to installing, updating
 * incrementally, verifying files, uninstalling and creating the launch pass. Most tests publish a
 * version on the fake server, apply it to the game folder, then inspect the files, the version,
 * the installed list, the server's blob requests and the progress reports.
 */
namespace ArgonLauncher.Nucleo.Testes;

/// <summary>Um teste por tarefa do launcher, pelas classes do núcleo na ordem em que a janela as chama.</summary>
public sealed class TarefasDoLauncherTestes : ComPastaTemporaria
{
    [Fact]
    public void Configuracao_LauncherJsonAoLadoVenceOEmbutido_SemNenhumValemOsPadroes()
    {
        const string embutido = """{ "nomeJogo": "Embutido", "urlBase": "http://embutido" }""";

        // With no launcher.json in the folder and no embedded text, every field takes its default,
        // including 4 parallel connections.
        var padrao = AtualizadorIncremental.CarregarConfiguracao(Raiz, null);
        Assert.Equal(("Jogo sem nome", "https://seu-dominio.com/atualizacoes", 4), (padrao.NomeJogo, padrao.UrlBase, padrao.ConexoesParalelas));
        Assert.Equal("Embutido", AtualizadorIncremental.CarregarConfiguracao(Raiz, embutido).NomeJogo);

        // A launcher.json placed in the same folder wins over the embedded text for every field it
        // sets.
        File.WriteAllText(Path.Combine(Raiz, "launcher.json"), """{ "nomeJogo": "Local", "urlBase": "http://127.0.0.1:8080", "conexoesParalelas": 2 }""");
        var local = AtualizadorIncremental.CarregarConfiguracao(Raiz, embutido);
        Assert.Equal(("Local", "http://127.0.0.1:8080", 2), (local.NomeJogo, local.UrlBase, local.ConexoesParalelas));
    }

    [Fact]
    public void PrimeiraExecucao_EscolhaDaPastaFicaGuardadaComAMarca()
    {
        Assert.False(Local.JaEscolheu);
        // Passing the suggested folder itself, even with a trailing separator, returns it
        // unchanged. Any other parent folder gets the "Jogo Teste" subfolder appended.
        Assert.Equal(Local.PastaSugerida, Local.PastaDoJogoDentroDe(Local.PastaSugerida + Path.DirectorySeparatorChar));
        var outra = Path.Combine(Raiz, "Jogos");
        var pasta = Local.PastaDoJogoDentroDe(outra);
        Assert.Equal(Path.Combine(outra, "Jogo Teste"), pasta);

        Local.Escolher(pasta);

        // The marker file stores this installation's code, and a new instance reads both the
        // folder and the code back.
        Assert.Equal(Local.CodigoDaInstalacao, File.ReadAllText(Path.Combine(pasta, LocalDeInstalacao.ArquivoDeMarca)));
        var relido = NovoLocal();
        Assert.Equal((pasta, Local.CodigoDaInstalacao), (relido.PastaDoJogo, relido.CodigoDaInstalacao));
    }

    [Fact]
    public async Task Instalar_BaixaCadaArquivoGravaVersaoEListaERelataProgresso()
    {
        var arquivos = Arquivos(("Jogo sem nome.exe", "executável"), ("dados/mapa.pak", "mapa"));

        var plano = await PublicarEAplicarAsync("1.0.0", arquivos);

        foreach (var (caminho, conteudo) in arquivos)
        {
            Assert.Equal(conteudo, File.ReadAllBytes(Path.Combine(PastaDoJogo, caminho)));
        }

        Assert.Equal("1.0.0", AtualizadorIncremental.LerVersaoLocal(PastaDoJogo));
        Assert.Equal(arquivos.Keys, AtualizadorIncremental.LerListaDeArquivosInstalados(PastaDoJogo));
        var downloads = Relatorios.Where(relatorio => relatorio.Etapa == "Baixando atualização").ToList();
        Assert.Equal(2, downloads.Count);
        // There is one download report per file. The largest BytesBaixados equals the plan's
        // compressed total, so progress accumulates compressed bytes across files.
        Assert.Equal(plano.BytesComprimidosParaBaixar, downloads.Max(relatorio => relatorio.BytesBaixados));
    }

    [Fact]
    public async Task AtualizacaoIncremental_BaixaSoOQueMudouEApagaOQueSaiu()
    {
        await PublicarEAplicarAsync("1.0.0", Arquivos(("igual.txt", "igual"), ("mudou.txt", "antes"), ("velho/saiu.txt", "saiu")));
        // A stray file the manifest never listed. The update deletes it but keeps the marker file.
        File.WriteAllText(Path.Combine(PastaDoJogo, "desconhecido.tmp"), "sobra");
        // Clearing the log makes the later count cover only the 2.0.0 update.
        Servidor.BlobsPedidos.Clear();

        var plano = await PublicarEAplicarAsync("2.0.0", Arquivos(("igual.txt", "igual"), ("mudou.txt", "depois"), ("novo.txt", "novo")));

        // The paths are sorted first, so the check does not depend on the order of the plan.
        Assert.Equal(["mudou.txt", "novo.txt"], plano.ArquivosParaBaixar.Select(arquivo => arquivo.Caminho).Order());
        Assert.Equal(2, Servidor.BlobsPedidos.Count);
        Assert.Equal("depois", File.ReadAllText(Path.Combine(PastaDoJogo, "mudou.txt")));
        // Removing saiu.txt also removes the folder "velho", which it leaves empty.
        Assert.False(Directory.Exists(Path.Combine(PastaDoJogo, "velho")));
        Assert.False(File.Exists(Path.Combine(PastaDoJogo, "desconhecido.tmp")));
        Assert.True(File.Exists(Path.Combine(PastaDoJogo, LocalDeInstalacao.ArquivoDeMarca)));
        Assert.Equal("2.0.0", AtualizadorIncremental.LerVersaoLocal(PastaDoJogo));
        Assert.Equal(["igual.txt", "mudou.txt", "novo.txt"], AtualizadorIncremental.LerListaDeArquivosInstalados(PastaDoJogo));
    }

    [Fact]
    public async Task VerificarArquivos_IntactosNaoBaixaNada_DanificadoBaixaDeNovo()
    {
        var arquivos = Arquivos(("a.txt", "a"), ("b.txt", "b"));
        await PublicarEAplicarAsync("1.0.0", arquivos);
        Servidor.BlobsPedidos.Clear();

        // Reapplying the same version over intact files plans nothing and requests no blob, which
        // is how verification behaves.
        Assert.Empty((await PublicarEAplicarAsync("1.0.0", arquivos)).ArquivosParaBaixar);
        Assert.Empty(Servidor.BlobsPedidos);

        // Damaging one file makes the next pass plan and restore only that file.
        File.WriteAllText(Path.Combine(PastaDoJogo, "b.txt"), "x");
        var plano = await PublicarEAplicarAsync("1.0.0", arquivos);

        Assert.Equal("b.txt", Assert.Single(plano.ArquivosParaBaixar).Caminho);
        Assert.Equal("b", File.ReadAllText(Path.Combine(PastaDoJogo, "b.txt")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Desinstalar_ApagaSoOQueInstalouEEsqueceAEscolha(bool jogadorDeixouArquivo)
    {
        await PublicarEAplicarAsync("1.0.0", Arquivos(("Jogo sem nome.exe", "executável"), ("dados/mapa.pak", "mapa")));
        var pasta = PastaDoJogo;
        var doJogador = Path.Combine(pasta, "dados", "save.dat");
        if (jogadorDeixouArquivo)
        {
            File.WriteAllText(doJogador, "meu progresso");
        }

        var resultado = Desinstalador.Desinstalar(Local, "Jogo sem nome.exe");

        Assert.True(resultado.Concluida);
        // The same count of 4 is expected whether or not the player's file exists, so files left
        // behind do not change it.
        Assert.Equal(4, resultado.ArquivosApagados);
        Assert.False(File.Exists(Path.Combine(pasta, AtualizadorIncremental.ArquivoVersaoLocal)));
        if (jogadorDeixouArquivo)
        {
            Assert.Equal(doJogador, Assert.Single(resultado.ArquivosDeixados));
            Assert.True(File.Exists(doJogador));
            // While the player's save remains, the folder and its marker stay. With nothing left,
            // the whole folder is removed.
            Assert.True(File.Exists(Path.Combine(pasta, LocalDeInstalacao.ArquivoDeMarca)));
        }
        else
        {
            Assert.Empty(resultado.ArquivosDeixados);
            Assert.False(Directory.Exists(pasta));
        }

        Assert.False(Local.JaEscolheu);
        // The folder choice is forgotten both in memory and in what a new instance loads.
        Assert.False(NovoLocal().JaEscolheu);
    }

    [Fact]
    public void PasseDoLauncher_CarimboAssinadoEmHexadecimal()
    {
        var passe = PasseDoLauncher.Gerar(1_700_000_000);

        Assert.Matches("^1700000000\\.[0-9a-f]{32}$", passe);
        Assert.Equal(passe, PasseDoLauncher.Gerar(1_700_000_000));
        // The same seconds always give the same pass, while one second more changes the 32 hex
        // characters after the dot.
        Assert.NotEqual(passe[^32..], PasseDoLauncher.Gerar(1_700_000_001)[^32..]);

        var argumento = PasseDoLauncher.ArgumentoParaAgora();
        Assert.StartsWith("--pelo-launcher=", argumento);
        var segundos = long.Parse(argumento["--pelo-launcher=".Length..].Split('.')[0]);
        // The argument carries the current Unix time, within 5 seconds of the moment it is
        // checked.
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - segundos, 0, 5);
    }
}
