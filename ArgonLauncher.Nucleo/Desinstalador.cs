namespace ArgonLauncher.Nucleo;

public sealed class ResultadoDaDesinstalacao
{
    public bool Concluida { get; init; }
    public string Mensagem { get; init; } = string.Empty;
    public int ArquivosApagados { get; init; }
    /// <summary>Arquivos que estavam na pasta mas o launcher não sabia de onde vinham — deixados lá, por segurança.</summary>
    public List<string> ArquivosDeixados { get; init; } = new();
}

/// <summary>
/// Apaga só o que o próprio launcher instalou — o jogo, a versão e a lista dos
/// arquivos instalados —, nunca uma pasta qualquer. Se a pasta tiver qualquer
/// outro arquivo que o launcher não sabe de onde veio, ele apaga o que é dele,
/// conta o que deixou, e mostra o caminho da pasta para o jogador decidir o
/// resto. Um arquivo que ele não conhece é tratado como coisa do jogador.
/// </summary>
public static class Desinstalador
{
    /// <summary>
    /// Refusals return with Concluida false and touch nothing on disk.
    /// </summary>
    public static ResultadoDaDesinstalacao Desinstalar(LocalDeInstalacao local, string nomeDoExecutavel)
    {
        if (!local.JaEscolheu || local.PastaDoJogo is null)
        {
            return Recusar("O jogo não está instalado por este launcher.");
        }

        var pasta = Path.GetFullPath(local.PastaDoJogo);

        // Checked before any disk access, so a system or user folder is never even listed.
        if (PastaProtegida.EhProtegida(pasta))
        {
            return Recusar($"Por segurança, o launcher não apaga a pasta \"{pasta}\".");
        }

        if (!Directory.Exists(pasta))
        {
            local.EsquecerEscolha();
            return new ResultadoDaDesinstalacao { Concluida = true, Mensagem = "A pasta do jogo já não existia. O launcher esqueceu a instalação." };
        }

        // A marca prova que a pasta é deste aplicativo e desta instalação. Não ter a marca, ou ter uma de
        // outra instalação, é o suficiente para não apagar nada: quem não criou a instalação nao pode leva-la embora.
        var marca = Path.Combine(pasta, LocalDeInstalacao.ArquivoDeMarca);
        var marcaDaPasta = File.Exists(marca) ? File.ReadAllText(marca).Trim() : string.Empty;
        // A missing code is refused outright. That way a folder whose marker file is absent cannot
        // pass just because both values would be empty.
        if (string.IsNullOrEmpty(local.CodigoDaInstalacao) || !string.Equals(marcaDaPasta, local.CodigoDaInstalacao, StringComparison.Ordinal))
        {
            return Recusar($"A pasta \"{pasta}\" não tem a marca desta instalação. Por segurança, nada foi apagado. Se quiser, apague a pasta à mão.");
        }

        if (AtualizadorIncremental.JogoEstaEmExecucao(nomeDoExecutavel))
        {
            return Recusar("Feche o jogo antes de desinstalar.");
        }

        var sinalizados = new List<string>();
        foreach (var relativo in AtualizadorIncremental.LerListaDeArquivosInstalados(pasta))
        {
            // Listed paths go through the same resolution as downloads, so they stay tied to the
            // game folder.
            sinalizados.Add(VerificadorDeArquivos.ResolverCaminhoSeguro(pasta, relativo));
        }
        sinalizados.Add(Path.Combine(pasta, AtualizadorIncremental.ArquivoVersaoLocal));
        sinalizados.Add(Path.Combine(pasta, AtualizadorIncremental.ArquivoListaDeInstalados));
        sinalizados.Add(Path.Combine(pasta, "servidor.txt"));

        var apagados = 0;
        foreach (var caminho in sinalizados)
        {
            if (File.Exists(caminho))
            {
                // Clears read-only so that Delete does not fail on files shipped with that
                // attribute.
                File.SetAttributes(caminho, FileAttributes.Normal);
                File.Delete(caminho);
                apagados++;
            }
        }

        RemoverPastasVazias(pasta);

        // Whatever remains, except the marker, is counted as the player's and is left alone.
        var deixados = Directory.EnumerateFiles(pasta, "*", SearchOption.AllDirectories)
            .Where(arquivo => !string.Equals(Path.GetFileName(arquivo), LocalDeInstalacao.ArquivoDeMarca, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (deixados.Count == 0)
        {
            // A marca fica no fim de tudo, para que uma tentativa que não chegou ao fim possa ser repetida.
            File.SetAttributes(marca, FileAttributes.Normal);
            File.Delete(marca);
            // The folder itself goes only when nothing at all is left in it.
            if (!Directory.EnumerateFileSystemEntries(pasta).Any())
            {
                Directory.Delete(pasta);
            }
        }

        // The choice is forgotten even when files were left, since the game itself is gone.
        local.EsquecerEscolha();

        return new ResultadoDaDesinstalacao
        {
            Concluida = true,
            ArquivosApagados = apagados,
            ArquivosDeixados = deixados,
            Mensagem = deixados.Count == 0
                ? "O jogo foi desinstalado."
                : $"O jogo foi desinstalado. {deixados.Count} arquivo(s) que não eram do jogo foram deixados em \"{pasta}\"; apague à mão se quiser."
        };
    }

    private static void RemoverPastasVazias(string pasta)
    {
        foreach (var subpasta in Directory.GetDirectories(pasta))
        {
            RemoverPastasVazias(subpasta);
            if (!Directory.EnumerateFileSystemEntries(subpasta).Any())
            {
                Directory.Delete(subpasta);
            }
        }
    }

    private static ResultadoDaDesinstalacao Recusar(string mensagem) => new() { Concluida = false, Mensagem = mensagem };
}
