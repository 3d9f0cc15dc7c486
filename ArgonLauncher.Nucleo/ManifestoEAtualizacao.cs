using System.Text.Json.Serialization;

namespace ArgonLauncher.Nucleo;

/// <summary>
/// Configuração carregada do launcher.json (editável sem rebuildar).
/// Se o arquivo não existir, vale o JSON embutido no executável.
/// </summary>
public sealed class ConfiguracaoDoLauncher
{
    [JsonPropertyName("nomeJogo")]
    public string NomeJogo { get; set; } = "Jogo sem nome";

    /// <summary>Pasta pública no mesmo servidor onde manifest.json e blobs/ moram.</summary>
    [JsonPropertyName("urlBase")]
    public string UrlBase { get; set; } = "https://seu-dominio.com/atualizacoes";

    /// <summary>Endereço do servidor do jogo.</summary>
    [JsonPropertyName("servidorWs")]
    public string ServidorWs { get; set; } = string.Empty;

    /// <summary>Downloads concorrentes.</summary>
    [JsonPropertyName("conexoesParalelas")]
    public int ConexoesParalelas { get; set; } = 4;
}

/// <summary>
/// Manifesto que o servidor publica. Uma entrada por arquivo lógico do jogo:
/// tamanho, hash, tamanho comprimido e o endereço do objeto comprimido no repositório.
/// </summary>
public sealed class ManifestoRemoto
{
    /// <summary>Formato 2 = conteúdo comprimido com gzip, endereçado por SHA-256.</summary>
    [JsonPropertyName("formato")]
    public int Formato { get; set; } = 1;

    /// <summary>
    /// Stored trimmed in versao_local.txt and compared as plain text.
    /// </summary>
    [JsonPropertyName("versao")]
    public string Versao { get; set; } = "0.0.0";

    [JsonPropertyName("geradoEm")]
    public string GeradoEm { get; set; } = string.Empty;

    /// <summary>
    /// Relative to the game folder; when blank, "Jogo sem nome.exe" is used instead.
    /// </summary>
    [JsonPropertyName("executavel")]
    public string Executavel { get; set; } = "Jogo sem nome.exe";

    [JsonPropertyName("totalArquivos")]
    public int TotalArquivos { get; set; }

    [JsonPropertyName("tamanhoTotalBytes")]
    public long TamanhoTotalBytes { get; set; }
    [JsonPropertyName("tamanhoDownloadBytes")]
    public long TamanhoDownloadBytes { get; set; }

    /// <summary>O servidor do jogo que este pacote conhece.</summary>
    [JsonPropertyName("servidorWs")]
    public string ServidorWs { get; set; } = string.Empty;

    /// <summary>Nota curta do que mudou nessa versão, para o jogador ler na tela de download (opcional).</summary>
    [JsonPropertyName("notas")]
    public string Notas { get; set; } = string.Empty;

    /// <summary>
    /// Every entry is written to the installed-files list that the uninstaller deletes from.
    /// </summary>
    [JsonPropertyName("arquivos")]
    public List<ArquivoDoManifesto> Arquivos { get; set; } = new();
}

public sealed class ArquivoDoManifesto
{
    /// <summary>Caminho relativo usando sempre "/" como separador (independe do OS do PC do jogador).</summary>
    [JsonPropertyName("caminho")]
    public string Caminho { get; set; } = string.Empty;

    [JsonPropertyName("tamanho")]
    public long Tamanho { get; set; }
    /// <summary>
    /// Zero makes download progress count Tamanho instead.
    /// </summary>
    [JsonPropertyName("tamanhoComprimido")]
    public long TamanhoComprimido { get; set; }

    /// <summary>
    /// Hex SHA-256 of the decompressed content, compared ignoring case.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>Caminho relativo do objeto comprimido dentro de blobs/, ex: "blobs/3c/3c9d...a1.gz".</summary>
    [JsonPropertyName("blob")]
    public string Blob { get; set; } = string.Empty;
}

public sealed class PlanoDeAtualizacao
{
    public List<ArquivoDoManifesto> ArquivosParaBaixar { get; } = new();
    /// <summary>
    /// Used as the byte total in download progress reports.
    /// </summary>
    public long BytesComprimidosParaBaixar { get; set; }
    public int TotalArquivosManifesto { get; set; }
    public List<string> CaminhosObsoletos { get; } = new();
}

/// <summary>
/// Reported once per finished file from worker threads, so the order of reports can differ from the
/// order of the plan.
/// </summary>
public sealed class ProgressoDaAtualizacao
{
    public string Etapa { get; init; } = string.Empty;
    public int ArquivosConcluidos { get; init; }
    public int TotalArquivos { get; init; }
    public long BytesBaixados { get; init; }
    public long TotalBytes { get; init; }
    public string ArquivoAtual { get; init; } = string.Empty;
}
