/*
 * Keeps a local game folder in step with a manifest published on a server. The caller loads the
 * configuration, fetches the manifest with BuscarManifestoAsync and passes it to
 * AplicarAtualizacaoAsync. That method refuses while the game executable is running, asks
 * VerificadorDeArquivos for a plan and downloads the planned gzip blobs in parallel. It then
 * deletes obsolete files, prunes empty folders, and records the installed paths and the version.
 * Each blob is decompressed into a temporary file, checked against its SHA-256, and only then
 * moved over the real file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ArgonLauncher.Nucleo;

public sealed class AtualizadorIncremental
{
    /// <summary>
    /// Both text files live inside the game folder: the version file is read back as the installed
    /// version, and the list is what Desinstalador reads to know which files belong to the game.
    /// </summary>
    public const string ArquivoVersaoLocal = "versao_local.txt";
    public const string ArquivoListaDeInstalados = "arquivos_instalados.txt";
    /// <summary>
    /// Appended to the final path, so a download in progress never sits under the real file name.
    /// </summary>
    private const string SufixoDoArquivoTemporario = ".tmp";

    /// <summary>
    /// Shared by the manifest request and by all concurrent blob downloads.
    /// </summary>
    private readonly HttpClient clienteHttp;

    /// <param name="clienteHttpPersonalizado">
    /// Se não vier nenhum, aplica o padrão: limite de tempo de 10 minutos pra
    /// não pendurar a tela pra sempre quando o servidor ou a conexão somem no
    /// meio, e o identificador "JogoSemNomeLauncher/1.0" no cabeçalho para a
    /// hospedagem conseguir separar os pedidos do launcher no log deles.
    /// </param>
    public AtualizadorIncremental(HttpClient? clienteHttpPersonalizado = null)
    {
        clienteHttp = clienteHttpPersonalizado ?? CriarClienteHttpPadrao();
    }

    /// <summary>
    /// A configuração vem do launcher.json local, se existir, ou do JSON
    /// embutido no .exe. Manter aqui dentro do launcher.json dá pra trocar
    /// sem rebuildar nada.
    /// </summary>
    public static ConfiguracaoDoLauncher CarregarConfiguracao(string pastaDoLauncher, string? jsonEmbutido = null)
    {
        var caminhoLocal = Path.Combine(pastaDoLauncher, "launcher.json");
        // A launcher.json next to the launcher wins over the embedded JSON even when it is blank;
        // in that case the defaults are used, not the embedded text.
        var conteudo = File.Exists(caminhoLocal)
            ? File.ReadAllText(caminhoLocal)
            : jsonEmbutido;

        if (string.IsNullOrWhiteSpace(conteudo))
        {
            return new ConfiguracaoDoLauncher();
        }

        // A JSON literal null also falls back to the defaults, while malformed JSON throws from
        // the serializer.
        return JsonSerializer.Deserialize<ConfiguracaoDoLauncher>(conteudo) ?? new ConfiguracaoDoLauncher();
    }

    public static string LerVersaoLocal(string pastaJogo)
    {
        var caminho = Path.Combine(pastaJogo, ArquivoVersaoLocal);
        // A missing file reads as "0.0.0"; Trim drops surrounding whitespace such as a trailing
        // newline left by an editor.
        return File.Exists(caminho) ? File.ReadAllText(caminho).Trim() : "0.0.0";
    }

    public static void GravarVersaoLocal(string pastaJogo, string versao)
    {
        // The folder is created first so the version can be written even before any game file
        // exists.
        Directory.CreateDirectory(pastaJogo);
        File.WriteAllText(Path.Combine(pastaJogo, ArquivoVersaoLocal), versao.Trim());
    }

    /// <summary>Atualizar o jogo com ele aberto troca arquivos que ele está usando. O launcher não deixa.</summary>
    public static bool JogoEstaEmExecucao(string nomeExecutavel)
    {
        // Process names carry no extension, so "Jogo sem nome.exe" is looked up as "Jogo sem
        // nome"; a name that is blank after stripping returns false without querying processes.
        var nomeSemExtensao = Path.GetFileNameWithoutExtension(nomeExecutavel);
        return !string.IsNullOrWhiteSpace(nomeSemExtensao) && Process.GetProcessesByName(nomeSemExtensao).Length > 0;
    }

    public async Task<ManifestoRemoto> BuscarManifestoAsync(string urlBase, CancellationToken cancelamento)
    {
        // The millisecond timestamp in the query and the no-cache headers keep caches between
        // launcher and server from answering with an older manifest; the trailing slash on urlBase
        // is trimmed so the path gets exactly one slash.
        var endereco = $"{urlBase.TrimEnd('/')}/manifest.json?v={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        using var pedido = new HttpRequestMessage(HttpMethod.Get, endereco);
        pedido.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };

        // ResponseHeadersRead returns as soon as the headers arrive, and a non-success status
        // throws before the body is read.
        using var resposta = await clienteHttp.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, cancelamento);
        resposta.EnsureSuccessStatusCode();
        var texto = await resposta.Content.ReadAsStringAsync(cancelamento);
        // A body of JSON null becomes an InvalidOperationException instead of a null manifest.
        return JsonSerializer.Deserialize<ManifestoRemoto>(texto)
            ?? throw new InvalidOperationException("Manifesto remoto vazio ou inválido.");
    }

    /// <summary>
    /// Aplica o manifesto remoto na pasta local: baixa o que o plano pede,
    /// remove o que não existe mais, e só grava a versão nova depois que tudo
    /// terminou — assim, se a atualização quebrar no meio, a próxima abertura
    /// tenta de novo.
    /// </summary>
    public async Task<PlanoDeAtualizacao> AplicarAtualizacaoAsync(
        string pastaJogo,
        string urlBase,
        ManifestoRemoto manifesto,
        int conexoesParalelas,
        IProgress<ProgressoDaAtualizacao>? progresso,
        CancellationToken cancelamento)
    {
        // Only the file name of the resolved executable is kept, because the running-process check
        // matches by name and not by folder.
        var nomeDoExecutavel = Path.GetFileName(CaminhoDoExecutavel(pastaJogo, manifesto));

        if (JogoEstaEmExecucao(nomeDoExecutavel))
        {
            throw new InvalidOperationException("Feche o jogo antes de aplicar a atualização.");
        }

        Directory.CreateDirectory(pastaJogo);

        // The plan decides what to download and which paths are obsolete; every step after this
        // works only from it.
        var plano = await VerificadorDeArquivos.MontarPlanoAsync(pastaJogo, manifesto, progresso, cancelamento);

        await BaixarTodosOsArquivosAsync(pastaJogo, urlBase, plano, conexoesParalelas, progresso, cancelamento);

        // Deleting comes after all downloads succeed, so a failed download leaves the old files in
        // place.
        RemoverObsoletos(pastaJogo, plano.CaminhosObsoletos);

        // The list records every path in the manifest, not only the ones downloaded now, so it
        // describes the whole installed version.
        GravarListaDeArquivosInstalados(pastaJogo, manifesto);
        GravarVersaoLocal(pastaJogo, manifesto.Versao);

        return plano;
    }

    public static void GravarListaDeArquivosInstalados(string pastaJogo, ManifestoRemoto manifesto)
    {
        var linhas = manifesto.Arquivos.Select(arquivo => arquivo.Caminho);
        File.WriteAllLines(Path.Combine(pastaJogo, ArquivoListaDeInstalados), linhas);
    }

    public static List<string> LerListaDeArquivosInstalados(string pastaJogo)
    {
        var caminho = Path.Combine(pastaJogo, ArquivoListaDeInstalados);
        if (!File.Exists(caminho))
        {
            return new List<string>();
        }

        // Blank lines and surrounding spaces are dropped; a missing list yields an empty list, not
        // an error.
        return File.ReadAllLines(caminho)
            .Select(linha => linha.Trim())
            .Where(linha => linha.Length > 0)
            .ToList();
    }

    public static string CaminhoDoExecutavel(string pastaJogo, ManifestoRemoto manifesto)
    {
        // A blank executable name in the manifest falls back to "Jogo sem nome.exe", resolved
        // against the absolute game folder through VerificadorDeArquivos.
        var relativo = string.IsNullOrWhiteSpace(manifesto.Executavel) ? "Jogo sem nome.exe" : manifesto.Executavel;
        return VerificadorDeArquivos.ResolverCaminhoSeguro(Path.GetFullPath(pastaJogo), relativo);
    }

    private async Task BaixarTodosOsArquivosAsync(
        string pastaJogo,
        string urlBase,
        PlanoDeAtualizacao plano,
        int conexoesParalelas,
        IProgress<ProgressoDaAtualizacao>? progresso,
        CancellationToken cancelamento)
    {
        // An up-to-date folder returns here without creating the semaphore or reporting any
        // progress.
        if (plano.ArquivosParaBaixar.Count == 0)
        {
            return;
        }

        // Keeps between 1 and 8 downloads in flight: 0 or a negative value becomes 1, and 20
        // becomes 8.
        var limiteDeConexoes = Math.Clamp(conexoesParalelas, 1, 8);
        using var semaforo = new SemaphoreSlim(limiteDeConexoes);
        // Both counters change through Interlocked because several tasks can finish at the same
        // moment.
        var concluidos = 0;
        long bytesBaixados = 0;

        var tarefas = new List<Task>(plano.ArquivosParaBaixar.Count);
        foreach (var item in plano.ArquivosParaBaixar)
        {
            // Waiting before the task starts caps running downloads at the limit. Cancelling here
            // stops further items from being queued, but the started downloads are awaited first,
            // so none of them releases the semaphore after it is disposed.
            try
            {
                await semaforo.WaitAsync(cancelamento);
            }
            catch (OperationCanceledException)
            {
                await Task.WhenAll(tarefas);
                throw;
            }
            tarefas.Add(Task.Run(async () =>
            {
                try
                {
                    await BaixarEValidarComRetentativaAsync(pastaJogo, urlBase, item, cancelamento);
                    var quantoJaFoi = Interlocked.Increment(ref concluidos);
                    // Progress counts compressed bytes to match BytesComprimidosParaBaixar. An
                    // entry with no compressed size, for example 0 with Tamanho 1000, adds 1000
                    // instead.
                    var bytesDesteItem = item.TamanhoComprimido > 0 ? item.TamanhoComprimido : item.Tamanho;
                    var totalGeral = Interlocked.Add(ref bytesBaixados, bytesDesteItem);

                    progresso?.Report(new ProgressoDaAtualizacao
                    {
                        Etapa = "Baixando atualização",
                        ArquivosConcluidos = quantoJaFoi,
                        TotalArquivos = plano.ArquivosParaBaixar.Count,
                        BytesBaixados = totalGeral,
                        TotalBytes = plano.BytesComprimidosParaBaixar,
                        ArquivoAtual = item.Caminho
                    });
                }
                finally
                {
                    // Released in finally so a failed download still frees its slot for the next
                    // item.
                    semaforo.Release();
                }
            }, cancelamento));
        }

        // The first download failure surfaces here, once all started tasks have ended.
        await Task.WhenAll(tarefas);
    }

    private async Task BaixarEValidarComRetentativaAsync(string pastaJogo, string urlBase, ArquivoDoManifesto item, CancellationToken cancelamento)
    {
        Exception? ultimoErro = null;
        const int tentativas = 3;

        // Up to three attempts: after the first failure it waits 350 ms, after the second 700 ms,
        // and after the third it gives up without waiting.
        for (int tentativa = 1; tentativa <= tentativas; tentativa++)
        {
            try
            {
                await BaixarEExtrairBlobAsync(pastaJogo, urlBase, item, cancelamento);
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes straight through and is never retried.
                throw;
            }
            catch (Exception erro)
            {
                ultimoErro = erro;
                if (tentativa < tentativas)
                {
                    await Task.Delay(350 * tentativa, cancelamento);
                }
            }
        }

        // The message names the file and the last error, which is also kept as the inner
        // exception.
        throw new InvalidOperationException($"Falha ao baixar '{item.Caminho}': {ultimoErro?.Message}", ultimoErro);
    }

    private async Task BaixarEExtrairBlobAsync(string pastaJogo, string urlBase, ArquivoDoManifesto item, CancellationToken cancelamento)
    {
        // The target is resolved inside the game folder, and its parent folders are created before
        // anything is written.
        var destinoFinal = VerificadorDeArquivos.ResolverCaminhoSeguro(pastaJogo, item.Caminho);
        var pastaDoArquivoFinal = Path.GetDirectoryName(destinoFinal);
        if (!string.IsNullOrEmpty(pastaDoArquivoFinal))
        {
            Directory.CreateDirectory(pastaDoArquivoFinal);
        }

        var caminhoTemporario = destinoFinal + SufixoDoArquivoTemporario;
        // Slashes are trimmed on both sides of the join, so a base ending in "/" and a blob
        // starting with "/" still meet with exactly one.
        var enderecoDoBlob = $"{urlBase.TrimEnd('/')}/{item.Blob.TrimStart('/')}";

        try
        {
            using var resposta = await clienteHttp.GetAsync(enderecoDoBlob, HttpCompletionOption.ResponseHeadersRead, cancelamento);
            resposta.EnsureSuccessStatusCode();

            await using var fluxoDaRede = await resposta.Content.ReadAsStreamAsync(cancelamento);
            await using var fluxoDeDescompressao = new GZipStream(fluxoDaRede, CompressionMode.Decompress);

            // The hash is taken over the decompressed bytes, the same ones written to disk, so it
            // matches the manifest hash of the real file and not of the gzip.
            using var hashDoQueFoiEscrito = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            // The inner block closes the file before the hash check and the move, which both need
            // the temporary file released.
            await using (var saida = new FileStream(caminhoTemporario, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                int lidos;
                while ((lidos = await fluxoDeDescompressao.ReadAsync(buffer, cancelamento)) > 0)
                {
                    hashDoQueFoiEscrito.AppendData(buffer, 0, lidos);
                    await saida.WriteAsync(buffer.AsMemory(0, lidos), cancelamento);
                }
            }

            var hashCalculado = Convert.ToHexString(hashDoQueFoiEscrito.GetHashAndReset()).ToLowerInvariant();
            if (!string.Equals(hashCalculado, item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Hash SHA-256 inválido em {item.Caminho}.");
            }

            // The real file is replaced only after the hash matches; overwrite lets an older copy
            // be replaced in one step.
            File.Move(caminhoTemporario, destinoFinal, overwrite: true);
        }
        catch
        {
            // Any failure, including a hash mismatch or cancellation, removes the partial
            // temporary file before rethrowing, so the next attempt starts from nothing.
            if (File.Exists(caminhoTemporario))
            {
                File.Delete(caminhoTemporario);
            }

            throw;
        }
    }

    private static void RemoverObsoletos(string pastaJogo, List<string> obsoletos)
    {
        foreach (var caminho in obsoletos)
        {
            if (File.Exists(caminho))
            {
                File.Delete(caminho);
            }
        }

        LimparPastasVazias(pastaJogo);
    }

    /// <summary>
    /// Works depth-first: children are cleaned before their parent is tested, so a chain of empty
    /// folders goes away in one call, while the top folder itself is never deleted.
    /// </summary>
    private static void LimparPastasVazias(string pasta)
    {
        if (!Directory.Exists(pasta))
        {
            return;
        }

        foreach (var subpasta in Directory.GetDirectories(pasta))
        {
            LimparPastasVazias(subpasta);
            if (!Directory.EnumerateFileSystemEntries(subpasta).Any())
            {
                Directory.Delete(subpasta);
            }
        }
    }

    private static HttpClient CriarClienteHttpPadrao()
    {
        var cliente = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        cliente.DefaultRequestHeaders.UserAgent.ParseAdd("JogoSemNomeLauncher/1.0");
        return cliente;
    }
}
