using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArgonLauncher.Nucleo;

/// <summary>
/// Onde o jogo vai ficar. O jogador escolhe no primeiro uso e não tem mais o
/// launcher perguntando isso — a escolha fica guardada na pasta de dados do
/// aplicativo, fora da pasta do jogo, junto com o código desta instalação.
/// </summary>
public sealed class LocalDeInstalacao
{
    private const string NomeDoArquivo = "local.json";
    private readonly string nomeDaPasta;

    /// <summary>Marca que prova que uma pasta é do jogo. Sem ela, a pasta nunca é apagada.</summary>
    public const string ArquivoDeMarca = ".instalacao_unamed";

    /// <summary>Pasta de dados do aplicativo, onde o launcher guarda a escolha.</summary>
    public string PastaDeDados { get; }

    /// <summary>Pasta do jogo escolhida.</summary>
    public string? PastaDoJogo { get; private set; }

    /// <summary>Identifica esta instalação na marca dentro da pasta.</summary>
    public string? CodigoDaInstalacao { get; private set; }

    /// <summary>
    /// Pasta sugerida na primeira abertura: dentro da pasta de dados, para o
    /// launcher trabalhar num lugar que ele pode tocar sem pedir privilégio
    /// nenhum e sem tentar mexer em Arquivos de programas.
    /// </summary>
    public string PastaSugerida => Path.Combine(PastaDeDados, "Jogo");

    public bool JaEscolheu => !string.IsNullOrWhiteSpace(PastaDoJogo);

    public LocalDeInstalacao(string nomeJogo, string? pastaDeDados = null)
    {
        // The sanitized name serves both as the data folder name and as the subfolder the game is
        // placed in.
        nomeDaPasta = NomeDePastaSeguro(nomeJogo);
        PastaDeDados = pastaDeDados ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), nomeDaPasta);
        LerEscolhaSalva();
    }

    /// <summary>
    /// Se a pasta apontada for a sugerida, ela fica como está; se não for, o
    /// jogo vai para uma subpasta com o nome do jogo dentro da pasta apontada.
    /// </summary>
    public string PastaDoJogoDentroDe(string pastaApontada)
    {
        // Trailing separators are trimmed so that "D:\Games\" and "D:\Games" compare equal.
        var absoluta = Path.GetFullPath(pastaApontada.Trim()).TrimEnd(Path.DirectorySeparatorChar);

        if (string.Equals(absoluta, Path.GetFullPath(PastaSugerida).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            return absoluta;
        }

        // A drive root trimmed to "D:" gets its separator back. Without it, Combine would build
        // the drive-relative "D:Nome" instead of "D:\Nome".
        if (absoluta.EndsWith(Path.VolumeSeparatorChar.ToString(), StringComparison.Ordinal))
        {
            absoluta = $"{absoluta}{Path.DirectorySeparatorChar}";
        }

        // For example, "E:\Games" becomes "E:\Games\Nome".
        return Path.Combine(absoluta, nomeDaPasta);
    }

    /// <summary>Conta o que ainda impede a instalacao na pasta: a mensagem que vai para o jogador, ou null se a pasta serve como esta.</summary>
    public static string? ProblemaDaPasta(string pastaDoJogo)
    {
        try
        {
            var absoluta = Path.GetFullPath(pastaDoJogo);
            if (PastaProtegida.EhProtegida(absoluta))
            {
                return "Essa pasta é do Windows ou do seu usuário. Escolha outra.";
            }

            if (File.Exists(absoluta))
            {
                return "Já existe um arquivo com esse nome. Escolha outra pasta.";
            }

            // Only new or empty folders are accepted, so files already present are never mixed
            // with the game's own files.
            if (Directory.Exists(absoluta) && Directory.EnumerateFileSystemEntries(absoluta).Any())
            {
                return $"A pasta \"{absoluta}\" já existe e não está vazia. O jogo precisa de uma pasta nova ou vazia.";
            }

            // Writing and deleting a probe file proves write access. The folder is left created,
            // which the marker write in Escolher relies on.
            Directory.CreateDirectory(absoluta);
            var arquivoDeTeste = Path.Combine(absoluta, ".teste_de_escrita");
            File.WriteAllText(arquivoDeTeste, "ok");
            File.Delete(arquivoDeTeste);

            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return "O Windows não deixa instalar nessa pasta sem ser administrador. Escolha outra (por exemplo, em Documentos ou outro disco).";
        }
        catch (Exception erro)
        {
            return $"Não foi possível usar essa pasta: {erro.Message}";
        }
    }

    /// <summary>Guarda a pasta escolhida e grava nela a marca desta instalação: é por ela que a desinstalação só apaga o que é desta instalação.</summary>
    public void Escolher(string pastaDoJogo)
    {
        var escolhida = Path.GetFullPath(pastaDoJogo);
        // Rechecked here so that Escolher never records a folder that ProblemaDaPasta would
        // reject.
        if (ProblemaDaPasta(escolhida) is { } problema)
        {
            throw new InvalidOperationException(problema);
        }

        // A fresh code on every choice, as 32 hex digits with no hyphens ("N" format).
        var codigo = Guid.NewGuid().ToString("N");
        var conteudo = JsonSerializer.Serialize(new EscolhaSalva { PastaDoJogo = escolhida, CodigoDaInstalacao = codigo }, new JsonSerializerOptions { WriteIndented = true });

        // The marker is written before the saved choice. If saving fails afterwards, no choice is
        // recorded.
        File.WriteAllText(Path.Combine(escolhida, ArquivoDeMarca), codigo);
        Directory.CreateDirectory(PastaDeDados);
        File.WriteAllText(Path.Combine(PastaDeDados, NomeDoArquivo), conteudo);

        PastaDoJogo = escolhida;
        CodigoDaInstalacao = codigo;
    }

    /// <summary>Apaga a escolha guardada; a pasta do jogo em si fica como está.</summary>
    public void EsquecerEscolha()
    {
        var arquivo = Path.Combine(PastaDeDados, NomeDoArquivo);
        if (File.Exists(arquivo))
        {
            File.Delete(arquivo);
        }

        PastaDoJogo = null;
        CodigoDaInstalacao = null;
    }
    private void LerEscolhaSalva()
    {
        try
        {
            var arquivo = Path.Combine(PastaDeDados, NomeDoArquivo);
            if (!File.Exists(arquivo))
            {
                return;
            }

            var escolha = JsonSerializer.Deserialize<EscolhaSalva>(File.ReadAllText(arquivo));
            if (escolha is null || string.IsNullOrWhiteSpace(escolha.PastaDoJogo))
            {
                return;
            }

            PastaDoJogo = escolha.PastaDoJogo;
            // A blank code becomes null, which the uninstaller refuses.
            CodigoDaInstalacao = string.IsNullOrWhiteSpace(escolha.CodigoDaInstalacao) ? null : escolha.CodigoDaInstalacao;
        }
        catch
        {
            // um arquivo ilegível não trava o jogador: ele só escolhe de novo
        }
    }

    private static string NomeDePastaSeguro(string nomeJogo)
    {
        var nome = string.IsNullOrWhiteSpace(nomeJogo) ? "Jogo" : nomeJogo.Trim();
        foreach (var invalido in Path.GetInvalidFileNameChars())
        {
            // Each invalid file-name character becomes "_": "A:B" becomes "A_B".
            nome = nome.Replace(invalido, '_');
        }

        return nome;
    }

    private sealed class EscolhaSalva
    {
        [JsonPropertyName("pastaDoJogo")]
        public string PastaDoJogo { get; set; } = string.Empty;

        [JsonPropertyName("codigoDaInstalacao")]
        public string CodigoDaInstalacao { get; set; } = string.Empty;
    }
}
