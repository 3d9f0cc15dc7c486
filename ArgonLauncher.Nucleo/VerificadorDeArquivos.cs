/*
 * Builds an update plan by checking each manifest entry against the game folder. Each entry's path
 * is first confined to that folder. A file is queued for download, with its byte count added to
 * the total, unless it exists on disk with the expected size and SHA-256. After the loop, the
 * whole folder is walked, and every file whose full path matched no entry is listed as obsolete,
 * unless its name is preserved.
 */
using System.Security.Cryptography;

namespace ArgonLauncher.Nucleo;

/// <summary>
/// Calcula o SHA-256 do conteudo REAL em disco no momento da verificacao.
/// </summary>
public static class VerificadorDeArquivos
{
    /// <summary>
    /// Matched by file name alone, ignoring case, so a file with one of these names in any
    /// subfolder is never listed as obsolete.
    /// </summary>
    private static readonly HashSet<string> ArquivosPreservados = new(StringComparer.OrdinalIgnoreCase)
    {
        "servidor.txt", AtualizadorIncremental.ArquivoVersaoLocal, AtualizadorIncremental.ArquivoListaDeInstalados, LocalDeInstalacao.ArquivoDeMarca,
    };

    /// <summary>
    /// Garante que o caminho venha realmente de dentro de <paramref name="pastaRaiz"/>, mesmo
    /// que o servidor mande algo como "../coisa" ou um caminho absoluto.
    /// </summary>
    public static string ResolverCaminhoSeguro(string pastaRaiz, string caminhoRelativo)
    {
        if (string.IsNullOrWhiteSpace(caminhoRelativo))
            throw new InvalidOperationException("Caminho de arquivo vazio no manifesto.");

        // Both slash styles become the local separator, so manifests written with either resolve
        // the same way.
        var relativoNormalizado = caminhoRelativo.Replace('/', Path.DirectorySeparatorChar)
                                                  .Replace('\\', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(relativoNormalizado))
            throw new InvalidOperationException("Caminho absoluto não permitido no manifesto: " + caminhoRelativo);

        var raiz = Path.GetFullPath(pastaRaiz);
        // The trailing separator makes the prefix check strict: with root "/jogo/", the sibling
        // "/jogoX/a" fails StartsWith, while a bare "/jogo" would let it pass.
        if (!raiz.EndsWith(Path.DirectorySeparatorChar)) raiz += Path.DirectorySeparatorChar;

        // GetFullPath collapses ".." segments, so "a/../../x" resolves above the root and is
        // rejected below.
        var destino = Path.GetFullPath(Path.Combine(raiz, relativoNormalizado));
        if (!destino.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Tentativa de escapar da pasta do jogo bloqueada: " + caminhoRelativo);

        return destino;
    }

    public static async Task<string> CalcularSha256Async(string caminhoArquivo, CancellationToken cancelamento)
    {
        using var sha = SHA256.Create();
        // 1 << 16 gives a 65536-byte buffer, and FileShare.Read lets other readers open the file
        // while it is hashed.
        await using var fluxo = new FileStream(caminhoArquivo, FileMode.Open, FileAccess.Read,
                                                FileShare.Read, bufferSize: 1 << 16, useAsync: true);
        var hash = await sha.ComputeHashAsync(fluxo, cancelamento);
        // Lowercase hex, although the comparison in ArquivoLocalEstaIntegroAsync ignores case
        // anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Compara cada entrada do manifesto (existe? tamanho bate? hash bate?) e marca para
    /// download so os que falharam. Qualquer mudanca no conteudo muda o hash, o tamanho ou ambos.
    /// </summary>
    public static async Task<PlanoDeAtualizacao> MontarPlanoAsync(
        string pastaJogo,
        ManifestoRemoto manifesto,
        IProgress<ProgressoDaAtualizacao>? progresso,
        CancellationToken cancelamento)
    {
        var plano = new PlanoDeAtualizacao
        {
            TotalArquivosManifesto = manifesto.Arquivos.Count,
        };

        // Holds fully resolved paths, the same form ColetarObsoletos builds with GetFullPath, so
        // the two can be compared directly.
        var caminhosEsperados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var indice = 0; indice < manifesto.Arquivos.Count; indice++)
        {
            cancelamento.ThrowIfCancellationRequested();
            var item = manifesto.Arquivos[indice];
            // Throws on an empty, absolute or escaping path, which aborts the whole plan rather
            // than skipping the entry.
            var caminhoLocal = ResolverCaminhoSeguro(pastaJogo, item.Caminho);
            caminhosEsperados.Add(caminhoLocal);

            progresso?.Report(new ProgressoDaAtualizacao
            {
                Etapa = "Verificando arquivos",
                ArquivosConcluidos = indice + 1,
                TotalArquivos = manifesto.Arquivos.Count,
                ArquivoAtual = item.Caminho,
            });

            if (!await ArquivoLocalEstaIntegroAsync(caminhoLocal, item, cancelamento))
            {
                plano.ArquivosParaBaixar.Add(item);
                // Falls back to the plain size when the compressed size is not positive: with
                // TamanhoComprimido 0 and Tamanho 500, 500 is added.
                plano.BytesComprimidosParaBaixar += item.TamanhoComprimido > 0 ? item.TamanhoComprimido : item.Tamanho;
            }
        }

        // Runs only after the loop, because it needs every expected path.
        ColetarObsoletos(pastaJogo, caminhosEsperados, plano.CaminhosObsoletos);
        return plano;
    }

    private static async Task<bool> ArquivoLocalEstaIntegroAsync(
        string caminhoLocal,
        ArquivoDoManifesto item,
        CancellationToken cancelamento)
    {
        if (!File.Exists(caminhoLocal))
            return false;

        var info = new FileInfo(caminhoLocal);
        // Checking the cheap length first avoids hashing a file whose size already differs.
        if (info.Length != item.Tamanho)
            return false;

        var hashLocal = await CalcularSha256Async(caminhoLocal, cancelamento);
        return string.Equals(hashLocal, item.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Arquivos que ficaram no disco do jogo mas nao estao mais no manifesto sao listados como
    /// obsoletos, exceto os de ArquivosPreservados.
    /// </summary>
    private static void ColetarObsoletos(string pastaJogo, HashSet<string> caminhosEsperados, List<string> obsoletos)
    {
        // If the folder is missing, nothing is obsolete, and every entry has already failed
        // File.Exists and been queued.
        if (!Directory.Exists(pastaJogo)) return;

        foreach (var arquivo in Directory.EnumerateFiles(pastaJogo, "*", SearchOption.AllDirectories))
        {
            var nome = Path.GetFileName(arquivo);
            if (ArquivosPreservados.Contains(nome)) continue;

            var completo = Path.GetFullPath(arquivo);
            if (!caminhosEsperados.Contains(completo))
                obsoletos.Add(completo);
        }
    }
}
